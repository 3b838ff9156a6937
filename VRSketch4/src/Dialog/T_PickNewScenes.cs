/*
 * A tool that adds scenes taken from the user's current view. Each drag frame shows a
 * camera-shaped pointer just above the controller, aimed at a point 3 units in front of the head,
 * with a hint. On accept it reads the head position and forward direction in model space. It then
 * sends an add-scene command followed by the teleport tool's follow-up op, and plays a short white
 * flash. Dragging continues after each accept, and the hint switches to "add more scenes".
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BaroqueUI;
using UnityEngine;

namespace VRSketch4.Dialog
{
    class T_PickNewScenes : ToolBase
    {
        public O_Pointer captureScenePointer;
        [Serializable]
        public class KAddScene : KBase
        {
            public string cmd = "edit_add_scene";
            public double[] eye, target;
        }

        /// <summary>
        /// Once ContinueDragAfterAccept sets this, nothing in this class clears it.
        /// </summary>
        internal bool more;

        public override bool EnableMenuButton()
        {
            return false;   // visible
        }

        protected override bool HandleHover(Controller controller)
        {
            throw new Exception("should not be used");
        }

        protected override void HandleDrag(Controller follow_ctrl, Controller other_ctrl = null)
        {
            Vector3d pos = ShiftUpwards(GetPos(follow_ctrl), GetRot(follow_ctrl), 0.02f);
            Transform head = Baroque.GetHeadTransform();
            // Despite the name, this converts the model-local pointer position into world space so
            // that it can be compared with the world-space head.
            Vector3 model_space_head_pos = model.transform.TransformPoint((Vector3)pos);
            Vector3 camera_target = head.position + 3 * head.forward;
            Quaternion target_rot = Quaternion.LookRotation(camera_target - model_space_head_pos);
            // The world-space aim rotation is brought back into model space, because the pointer
            // is placed with model-local coordinates.
            OverlayPointer(pos, Quaternion.Inverse(model.transform.rotation) * target_rot, captureScenePointer, O_Pointer.EMirror.None);
            CustomHint(follow_ctrl, more ? "add more scenes at your view position" : "add scene at your view position");
        }

        protected override void HandleAccept()
        {
            // capture your current view position
            Transform head = BaroqueUI.Baroque.GetHeadTransform();
            Vector3d eye_pos = (Vector3d)model.transform.InverseTransformPoint(head.position);
            // InverseTransformVector includes the model scale, so this direction is not unit
            // length when the model is scaled.
            Vector3d eye_dir = (Vector3d)model.transform.InverseTransformVector(head.forward);

            double[] eye = KApplyGeometry.Vec3a(eye_pos);
            // The target lies 16 direction-lengths ahead of the eye; for example, an eye at
            // (0,1.6,0) with direction (0,0,1) gives a target of (0,1.6,16).
            double[] target = KApplyGeometry.Vec3a(eye_pos + eye_dir * 16);

            var ops = new List<KBase>();

            NativeTransform transform = ExecuteOp.GetNativeGroupTransform();
            ops.Add(new KAddScene
                    {
                        eye = eye,
                        target = target,
                    });
            ops.Add(FindTool<T_Teleport>().
                    apply_add_scene);
            ExecuteOp.ExecuteOperations(transform, ops);

            SceneLoader.StartCustomCoroutine(Flash());
        }

        static IEnumerator Flash()
        {
            Baroque.FadeToColor(new Color(1.0f, 1.0f, 1.0f, 0.5f), 0.05f);
            // Waiting 0.01 s longer than the 0.05 s fade-in lets it finish before the fade-out
            // starts.
            yield return new WaitForSeconds(0.05f + 0.01f);
            Baroque.FadeToColor(Color.clear, 0.2f);
        }

        protected override bool ContinueDragAfterAccept(Controller follow_ctrl, Controller other_ctrl = null)
        {
            more = true;
            return true;
        }
    }
}
