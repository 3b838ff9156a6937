/*
 * A tool that turns the custom skybox by dragging the controller's ray across the sky. Each drag
 * frame draws a ground grid at world height 0 and a long ray from the controller. While the
 * trigger is up, it only hovers and resets the drag state. The first frame with the trigger down
 * records the skybox orientation and the sky angles the ray points at. Later frames shift the
 * orientation by how far those angles have moved. Cancel restores the recorded orientation, while
 * accept saves it through SkyboxPicker.SaveInRegistry, and dragging continues after accept.
 */
using System;
using UnityEngine;

namespace VRSketch4.Dialog
{
    class T_PickSkyOrientation : ToolBase
    {
        public Material hoverLineMat;
        public Material dragLineMat;
        public Material groundLineMat;

        internal Action reenable;

        /// <summary>
        /// True while a trigger-held drag has a baseline recorded. Setup and any trigger-up frame
        /// reset it.
        /// </summary>
        bool direction_picked;
        /// <summary>
        /// initial_position is the skybox orientation at press time, and initial_click_at is the
        /// yaw/pitch the ray pointed at then.
        /// </summary>
        Vector2 initial_position, initial_click_at;

        public void Setup()
        {
            direction_picked = false;
        }

        public override (bool, bool) EditToolMode() => (false, false);

        public override bool EnableMenuButton()
        {
            return false;   // visible
        }

        protected override bool HandleHover(BaroqueUI.Controller controller)
        {
            throw new Exception("should not be used");
        }

        protected override void HandleDrag(BaroqueUI.Controller follow_ctrl, BaroqueUI.Controller other_ctrl = null)
        {
            // -------------------------- drawing the ground map --------------------------

            for (int decal = -5; decal <= 5; decal++)
            {
                // decal runs from -5 to 5, so lines sit at -15, -12, ..., 15. The centre pair are
                // 5000-long axes, and the others span only -15 to 15.
                float face = decal * 3f;
                float radius = decal == 0 ? 5000 : 15;

                // The grid is specified in world coordinates and converted into model space, so it
                // stays flat at world height 0 whatever the model transform.
                Vector3d p1 = (Vector3d)model.transform.InverseTransformPoint(new Vector3(-radius, 0, face));
                Vector3d p2 = (Vector3d)model.transform.InverseTransformPoint(new Vector3(+radius, 0, face));
                OverlayEdge(p1, p2, groundLineMat, 0);

                p1 = (Vector3d)model.transform.InverseTransformPoint(new Vector3(face, 0, -radius));
                p2 = (Vector3d)model.transform.InverseTransformPoint(new Vector3(face, 0, +radius));
                OverlayEdge(p1, p2, groundLineMat, 0);
            }

            for (int q = 0; q < 4; q++)
            {
                // The two bits of q choose signs: q=0 gives (+1,+1), q=1 gives (-1,+1), q=2 gives
                // (+1,-1) and q=3 gives (-1,-1).
                int sign1 = ((q & 0x1) == 0 ? +1 : -1), sign2 = ((q & 0x2) == 0 ? +1 : -1);
                // For example, q=0 draws from (5000,0,5000) to (5000,0,-5000) and q=2 draws from
                // (5000,0,5000) to (-5000,0,5000). Together the four edges outline a square with
                // corners at ±5000.
                Vector3d p1 = (Vector3d)model.transform.InverseTransformPoint(new Vector3(sign1 * 5000, 0, sign1 * 5000));
                Vector3d p2 = (Vector3d)model.transform.InverseTransformPoint(new Vector3(sign1 * sign2 * 5000, 0, -sign1 * sign2 * 5000));
                OverlayEdge(p1, p2, groundLineMat, 0);
            }

            // -------------------------- computing the direction --------------------------

            Vector3d point = GetPos(follow_ctrl);
            Vector3d direction = 5000 * (Vector3d)(GetRot(follow_ctrl) * Vector3.forward);

            if (!follow_ctrl.triggerPressed)
            {
                OverlayEdge(point, point + direction, hoverLineMat, THICK_LINE);
                CustomHint(follow_ctrl, null, touchpad_hint: "done");
                // Releasing the trigger clears the baseline, so the next press records a fresh
                // one.
                direction_picked = false;
                return;
            }

            // The ray goes back to world space so that the sky angles do not depend on the model's
            // rotation.
            Vector3 world_direction_v3 = model.transform.TransformVector((Vector3)direction);

            if (!direction_picked)
            {
                initial_position = SkyboxPicker.GetCustomSkyboxOrientation();
                initial_click_at = GetSkyboxPosition(world_direction_v3);
                direction_picked = true;
            }
            else
            {
                // The drag is relative: with an initial orientation of (30,0), a first click at
                // (100,10) and the ray now at (110,15), the orientation becomes (40,5).
                SkyboxPicker.SetCustomSkyboxOrientation(initial_position - initial_click_at + GetSkyboxPosition(world_direction_v3));
            }

            OverlayEdge(point, point + direction, dragLineMat, THICK_LINE);
        }

        Vector2 GetSkyboxPosition(Vector3 forward)
        {
            Quaternion q = Quaternion.LookRotation(forward);
            Vector3 euler = q.eulerAngles;
            // eulerAngles.x is in 0..360, so pitch is wrapped to -180..180. Looking 10° up gives
            // 350, which becomes -10 and is then returned negated as +10.
            if (euler.x >= 180) euler.x -= 360;
            return new Vector2(euler.y, -euler.x);
        }

        protected override void HandleCancel()
        {
            // The orientation is restored only if a drag was in progress, because otherwise
            // initial_position may be stale.
            if (direction_picked)
                SkyboxPicker.SetCustomSkyboxOrientation(initial_position);
            reenable();
        }

        protected override void HandleAccept()
        {
            if (direction_picked)
               SceneLoader.OneShotEvent(SkyboxPicker.SaveInRegistry);
        }

        protected override bool ContinueDragAfterAccept(BaroqueUI.Controller follow_ctrl, BaroqueUI.Controller other_ctrl = null)
        {
            return true;
        }
    }
}
