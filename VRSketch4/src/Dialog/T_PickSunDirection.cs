/*
 * A tool that aims the sun with the controller, previewing each direction live. Each drag frame
 * draws a 500-unit ray and a light pointer, then applies the direction right away through
 * ChangeSunDirection. Cancel restores the rotation given to Setup. Accept publishes the last
 * direction as shared multiplayer data. SetSharedSunDirection applies a shared direction from
 * elsewhere, but asks for a retry while this tool is in use so that a local drag is not
 * overwritten.
 */
using UnityEngine;

namespace VRSketch4.Dialog
{
    class T_PickSunDirection : ToolBase
    {
        public Material forwardLineMat;
        public Material reverseLineMat;
        public O_Pointer lightOutgoing;
        public O_Pointer lightIncoming;

        Quaternion saved_original_sun_direction;
        Vector3 new_model_local_direction;

        public void Setup(Quaternion original_sun_direction)
        {
            saved_original_sun_direction = original_sun_direction;
        }

        public override (bool, bool) EditToolMode() => (false, false);

        public override bool EnableMenuButton()
        {
            return false;   // visible
        }

        protected override bool HandleHover(BaroqueUI.Controller controller)
        {
            throw new System.Exception("should not be used");
        }

        protected override void HandleDrag(BaroqueUI.Controller follow_ctrl, BaroqueUI.Controller other_ctrl = null)
        {
            Vector3d point = GetPos(follow_ctrl);
            Vector3d direction = (Vector3d)(GetRot(follow_ctrl) * Vector3.forward);
            // Pointing upward means aiming at the sun, so the ray and pointer switch to the
            // incoming style and the direction is flipped below. For example, (0,0.5,0.87) is
            // stored as (0,-0.5,-0.87), so the stored direction always has y ≤ 0.
            bool reverse = direction.y > 0;

            Material material = reverse ? reverseLineMat : forwardLineMat;
            OverlayEdge(point, point + 500 * direction, material, THICK_LINE);

            O_Pointer pointer = reverse ? lightIncoming : lightOutgoing;
            OverlayPointer(point, GetRot(follow_ctrl), pointer, O_Pointer.EMirror.None);

            Vector3 model_local_direction = (Vector3)direction;
            if (reverse)
                model_local_direction = -model_local_direction;

            // Kept for HandleAccept, which publishes the last previewed direction.
            new_model_local_direction = model_local_direction;
            ChangeSunDirection(model_local_direction);
        }

        static void ChangeSunDirection(Vector3 model_local_direction)
        {
            Quaternion q = Quaternion.LookRotation(model_local_direction);
            // When the sun does not turn with the model, the model-local rotation is turned into a
            // world rotation by applying the model's rotation. Otherwise the model-local rotation
            // is passed as is.
            if (!SettingsRendering.GetOptionSunTurnsWithModel())
                q = model.transform.rotation * q;
            SettingsRendering.SetupSunDirectionManual(q);
            // Shadow info is refreshed after each change so the preview updates every frame.
            model.SetShadowInfo();
        }

        protected override void HandleCancel()
        {
            SettingsRendering.SetupSunDirectionManual(saved_original_sun_direction);
            model.SetShadowInfo();
        }

        protected override void HandleAccept()
        {
            VRSketchCloud.IMultiPlayerNetworking networking;
            if (SceneLoader.Get<NetworkConn>().IsConnectedMultiplayer(out networking))
            {
                Vector3d mld = (Vector3d)new_model_local_direction;
                networking.UpdateSharedData("sun_direction", KApplyGeometry.Vec3a(mld));
            }
        }

        public static void SetSharedSunDirection(double[] parameters, out bool retry)
        {
            if (GetCurrentlyUsedTool() is T_PickSunDirection)
            {
                // retry tells the caller to deliver the value again later, after this tool is no
                // longer active.
                retry = true;
                return;
            }

            retry = false;
            // Input that is null or shorter than 3 is dropped without a retry.
            if (parameters == null || parameters.Length < 3)
                return;

            Vector3d mld = QCommand.Vec3d(parameters);
            ChangeSunDirection((Vector3)mld);
        }
    }
}
