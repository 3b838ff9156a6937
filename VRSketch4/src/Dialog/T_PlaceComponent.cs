/*
 * A tool that places an external component. Each drag frame snaps to the closest input point,
 * shows a hint, and computes target_position so that the component's insertion point lands on that
 * point. It then outlines the component's bounds there. On accept it runs reenable and draws the
 * box edges. It then sends an add-component command with the component id and the transformed
 * position, followed by the selection tool's KeepSelected place-component op.
 */
using BaroqueUI;
using System;
using UnityEngine;

namespace VRSketch4.Dialog
{
    class T_PlaceComponent : ToolBase
    {
        public Material copyMat;

        /// <summary>
        /// The component being placed; its id, insertion_point and bounds drive the command and the
        /// preview.
        /// </summary>
        internal Model.ExternalComponent comp;
        internal Action reenable;

        Vector3d target_position;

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
            const int NO_SNATCH = 80;
            var pointed_at = FindClosest(follow_ctrl, NO_SNATCH);
            AddOtherInputPointsLockable(other_ctrl, ref pointed_at);

            var auto_adjust = new AdjustOpt { follow_ctrl = follow_ctrl };
            AutoAdjust(ref pointed_at, auto_adjust);

            CustomHintAndInputPoint(follow_ctrl, pointed_at,
                hint: "place component" + pointed_at.GetText(" on "));
            pointed_at.FlashSnatchIcon(false);

            // Offsets by the insertion point, for example a point (2,0,3) with insertion_point
            // (0.5,0,0.5) gives (1.5,0,2.5).
            target_position = pointed_at.GetPoint() - comp.insertion_point;

            // The overlay material is derived from copyMat's colour in the style used for group
            // selection.
            var groupSelectionOverlayMat =
                Selection.SelectGroup.GetMaterialForGroupSelection(copyMat.color);
            OverlayBox(GetNABounds(), groupSelectionOverlayMat);
        }

        NotAlignedBounds GetNABounds()
        {
            // The preview is only translated; the component keeps its own orientation, with no
            // rotation applied.
            var pos_mat = Matrix4x4.Translate((Vector3)target_position);
            var nab = new NotAlignedBounds(comp.bounds, pos_mat);
            return nab;
        }

        protected override void HandleCancel()
        {
            reenable();
        }

        [Serializable]
        public class KAddComponent1 : KBase
        {
            public string cmd = "edit_add_component";
            public int cdef_id;
            public double[] center;
        }

        protected override void HandleAccept()
        {
            reenable();
            OverlayBoxEdges(GetNABounds(), null, 0);

            NativeTransform transform = ExecuteOp.GetNativeGroupTransform();
            var ops = new System.Collections.Generic.List<KBase>();

            ops.Add(new KAddComponent1
            {
                cdef_id = comp.id,
                center = transform.Point3a(target_position),
            });

            ops.Add(FindTool<T_Select>().
                    apply_place_component.KeepSelected);

            ExecuteOp.ExecuteOperations(transform, ops);
        }
    }
}
