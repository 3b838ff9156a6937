/*
 * A tool that tags groups with a layer. StartTool stores the layer and resets the collected set.
 * Each drag frame ray-traces from the controller and adds the pointed unlocked subgroup's
 * top-level geometry to selected_groups. The set is cleared on every frame without the trigger, so
 * it holds only the hovered group while hovering and builds up while the trigger is held. If a
 * newly added group is together with the current selection, every unlocked selected group is
 * pulled in as well. On accept it builds an operation list of group picks, a layer "apply" change
 * and a follow-up selection op, then executes it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VRSketch4.Dialog
{
    class T_ApplyLayer : ToolBase
    {
        public Material applyMat, cantApplyMat, hoverMat, changeMat;

        Model.Layer layer;
        internal Action reenable;
        /// <summary>
        /// Top-level group geometries to tag. It is null after HandleCancel until StartTool runs
        /// again.
        /// </summary>
        HashSet<GroupGeometry> selected_groups;
        /// <summary>
        /// Set once the current selection has been merged in. It stays set until the next StartTool
        /// and decides whether accept uses the KeepSelected variant.
        /// </summary>
        bool selected_the_current_selection;

        public void StartTool(Model.Layer layer)
        {
            this.layer = layer;
            // Cleared at each start so that ray tracing does not reuse results from an earlier
            // tool session.
            LaserFinder.ClearCache();

            selected_groups = new HashSet<GroupGeometry>();
            selected_the_current_selection = false;
        }

        public override bool EnableMenuButton()
        {
            return false;    // visible
        }

        protected override bool HandleHover(BaroqueUI.Controller controller)
        {
            throw new Exception("should not be used");
        }

        protected override void HandleDrag(BaroqueUI.Controller follow_ctrl, BaroqueUI.Controller other_ctrl = null)
        {
            Ray ray;
            float max_length;
            Selection.Select pointed_at;
            LaserFinder.RayTrace(follow_ctrl, out ray, out max_length, out pointed_at);

            Material ray_mat = cantApplyMat;
            string hint = "pick a group to tag";

            if (pointed_at != null && pointed_at.IsSubgroup(false))
            {
                var p = (Selection.SelectGroup)pointed_at;
                string not_locked_reason = hint;
                // A locked group is not collected, and its lock reason replaces the hint.
                if (p.IsLocked(ref not_locked_reason))
                {
                    hint = not_locked_reason;
                }
                else
                {
                    if (selected_groups.Add(p.topggeom) && follow_ctrl.triggerPressed)
                        if (!selected_the_current_selection && selection.IsTogetherWithSelection(p))
                        {
                            selected_the_current_selection = true;
                            foreach (var crt in T_Select.GetUnlockedSelection())
                                if (crt is Selection.SelectGroup)
                                    selected_groups.Add(((Selection.SelectGroup)crt).topggeom);
                        }

                    ray_mat = applyMat;
                    hint = string.Format("apply tag '{0}'", layer.DisplayName);
                }
            }

            // Drawing happens before the clear below, so a hover frame still outlines the single
            // pointed group with hoverMat.
            DrawSelection(hover: !follow_ctrl.triggerPressed);

            if (!follow_ctrl.triggerPressed)
                selected_groups.Clear();

            CustomHint(follow_ctrl, hint);
            OverlayRay(ray, max_length, ray_mat);
        }

        void DrawSelection(bool hover)
        {
            if (selected_groups.Count > 0)
            {
                using (var gref = model.geometry.WaitReadAccess())
                {
                    foreach (var ggeom in selected_groups)
                    {
                        // Bounds come from the group definition's content and are then oriented by
                        // the geometry's rotated matrix, so the box follows the placed instance.
                        Bounds b = gref.ComputeBounds(ggeom.gdef.cdef);
                        NotAlignedBounds nab = new NotAlignedBounds(b, ggeom.GetRotatedGDefMatrix(), 0);
                        OverlayBox(nab, hover ? hoverMat : changeMat);
                    }
                }
            }
        }

        protected override void HandleCancel()
        {
            reenable();
            selected_groups = null;
        }

        protected override void HandleAccept()
        {
            DrawSelection(hover: false);

            // The reference is kept because HandleCancel sets the field to null.
            var copy_selected_groups = selected_groups;

            // Runs reenable before any operation executes, and leaves the field null.
            HandleCancel();

            // With nothing collected, no operations are sent.
            if (copy_selected_groups.Count == 0)
                return;

            NativeTransform transform = ExecuteOp.GetNativeGroupTransform();
            var ops = new List<KBase>();

            foreach (GroupGeometry ggeom in copy_selected_groups)
            {
                // The list is ordered as one pick per group, then the layer change, then the
                // selection follow-up.
                ops.Add(new T_Move.KPickGroup { id = ggeom.gdef.group_id });
            }

            ops.Add(new SettingsLayers.KChangeLayer
            {
                name = layer.name,
                op = "apply",
            });

            var apply_layer_op =
                FindTool<T_Select>().apply_layer;

            // The KeepSelected variant is used when the current selection was merged into the
            // tagged groups.
            ops.Add(
                selected_the_current_selection
                    ? apply_layer_op.KeepSelected
                    : apply_layer_op);

            ExecuteOp.ExecuteOperations(transform, ops);
        }
    }
}
