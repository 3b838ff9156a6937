/*
 * Lets the user move the photo pose stored for T_Photo's initial controller, by hovering and
 * pressing or by gripping with a controller. Starting a drag records the saved pose and its offset
 * from the dragging controller in static fields. DragNow reapplies that offset to the controller's
 * current pose and stores the result through T_Photo.SavePosition. Cancel restores the recorded
 * pose. Highlight materials occupy the last material slot of each mesh, and a frame overlay shows
 * the hover or drag highlight.
 */
using PopupOverlay;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VRSketch4
{
    class PhotoDragCamera : ToolBase
    {
        public Material thinHighlightMaterial;
        public Material hoverHighlightMaterial;
        public Material dragHighlightMaterial;
        /// <summary>
        /// Controller whose saved pose is moved; when it is gone, hovering reports it and dragging
        /// cancels.
        /// </summary>
        BaroqueUI.Controller initial_ctrl;

        public const float SHIFT_FRAME_UPWARDS = 0.10f;


        public void SetInitialControllerAndHighlight(BaroqueUI.Controller initial_ctrl, Material highlight_material = null)
        {
            this.initial_ctrl = initial_ctrl;
            SetHighlight(highlight_material);
        }

        void SetHighlight(Material highlight_material = null)
        {
            if (highlight_material == null)
                highlight_material = thinHighlightMaterial;

            foreach (var mesh in GetComponentsInChildren<MeshRenderer>())
            {
                var mats = mesh.sharedMaterials;
                // The array grows only when the last slot is not already a highlight, so repeated
                // calls swap the highlight instead of stacking them.
                var last = mats[mats.Length - 1];
                if (last != thinHighlightMaterial
                    && last != hoverHighlightMaterial
                    && last != dragHighlightMaterial)
                    Array.Resize(ref mats, mats.Length + 1);

                mats[mats.Length - 1] = highlight_material;
                mesh.sharedMaterials = mats;
            }
        }

        void AddOverlay(Material highlight_material)
        {
            Vector3d position;
            Quaternion rotation;
            T_Photo.FetchSavedPosition(initial_ctrl, out position, out rotation);
            position = ShiftUpwards(position, rotation, SHIFT_FRAME_UPWARDS);
            FindTool<T_Photo>().AddImageFrameOverlay(initial_ctrl, position, rotation, highlight_material);
        }

        protected override bool HandleHover(BaroqueUI.Controller controller)
        {
            if (initial_ctrl == null)
            {
                CustomHint(controller, "other controller disappeared");
                return false;
            }

            // The hover overlay is added again on every hover call; dragging starts only once
            // PressDown reports a press.
            AddOverlay(hoverHighlightMaterial);
            CustomHint(controller, "move camera");

            return PressDown(controller) && StartDragging(controller);
        }

        /// <summary>
        /// Drag state shared by all instances, so only one drag offset exists at a time.
        /// </summary>
        static Vector3d saved_position;
        static Quaternion saved_rotation;
        static Vector3 origin_position;
        static Quaternion origin_rotation;

        bool StartDragging(BaroqueUI.Controller controller)
        {
            var position = GetPos(controller);
            var direction = GetRot(controller);
            T_Photo.FetchSavedPosition(initial_ctrl, out saved_position, out saved_rotation);
            // Stores the saved pose relative to the controller; DragNow inverts this, so on the
            // first drag rotation = saved_rotation and delta = position + (saved_position -
            // position) = saved_position, with no jump.
            origin_rotation = Quaternion.Inverse(direction) * saved_rotation;
            origin_position = Quaternion.Inverse(saved_rotation) * (Vector3)(saved_position - position);
            tsel_ui.SetUpdateEvent(ToolSelectionUI.UpdateEventNum.POPUPDLGTOOL, null);
            return true;
        }

        static void DragNow(BaroqueUI.Controller initial_ctrl, BaroqueUI.Controller follow_ctrl)
        {
            var position = GetPos(follow_ctrl);
            var direction = GetRot(follow_ctrl);
            Quaternion rotation = direction * origin_rotation;
            Vector3d delta = position + (Vector3d)(rotation * origin_position);
            T_Photo.SavePosition(initial_ctrl, delta, rotation);
        }

        protected override bool AlwaysStopAfterTriggerRelease()
        {
            return true;
        }

        protected override void HandleDrag(BaroqueUI.Controller follow_ctrl, BaroqueUI.Controller other_ctrl=null)
        {
            if (initial_ctrl == null)
            {
                Cancel();
                return;
            }

            DragNow(initial_ctrl, follow_ctrl);
            AddOverlay(dragHighlightMaterial);
        }

        protected override void HandleCancel()
        {
            // Puts back the pose recorded by StartDragging.
            T_Photo.SavePosition(initial_ctrl, saved_position, saved_rotation);
            PhotoImageFrame.hack_dont_show_up_next_frame = true;
        }

        protected override void HandleAccept()
        {
            PhotoImageFrame.hack_dont_show_up_next_frame = true;
        }

        class Track
        {
            internal BaroqueUI.Controller currently_gripping;
        }
        static Track[] tracks;

        public override bool LocalToolGripDown(BaroqueUI.Controller ctrl)
        {
            // Per-controller state; a grip from a controller already holding initial_ctrl changes
            // nothing.
            var track = ctrl.GetAdditionalData(ref tracks);

            if (track.currently_gripping == initial_ctrl)
                return true;

            // Only one controller grips at a time: every track is cleared before this one takes
            // initial_ctrl.
            foreach (var t in tracks)
                if (t.currently_gripping != null)
                    t.currently_gripping = null;

            track.currently_gripping = initial_ctrl;
            StartDragging(ctrl);
            // Registers DraggingTracker as the DRAGCAMERA update event until no grip is held.
            tsel_ui.SetUpdateEvent(ToolSelectionUI.UpdateEventNum.DRAGCAMERA, DraggingTracker);
            return true;
        }

        static void DraggingTracker(BaroqueUI.Controller[] active_controllers)
        {
            bool dragging = false;
            // A controller keeps dragging while its grip is pressed; releasing clears its track,
            // and once none is dragging the tracker unregisters itself.
            foreach (var ctrl in BaroqueUI.Baroque.GetControllers())
            {
                var track = ctrl.GetAdditionalData(ref tracks);
                if (track.currently_gripping != null && ctrl.gripPressed)
                {
                    DragNow(track.currently_gripping, ctrl);
                    dragging = true;
                }
                else
                    track.currently_gripping = null;
            }
            if (!dragging)
                tsel_ui.SetUpdateEvent(ToolSelectionUI.UpdateEventNum.DRAGCAMERA, null);
        }

        public override IEnumerable<PopupMenuItem> ToolMenuCommands(BaroqueUI.Controller ctrl)
        {
            return T_Photo.CommonMenuCommands(ctrl);
        }
    }
}
