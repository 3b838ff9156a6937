using System.Collections.Generic;
using BaroqueUI;
using UnityEngine;

namespace VRSketch4
{
    /// <summary>
    /// The section plane tool: a click on a face puts the model's single section plane on that
    /// face's plane, cutting away the side of the viewer. The plane is local to this program (in
    /// model coordinates); Move, Rotate and MoveFreehand drag it through SelectSectionPlane, the
    /// Eraser and the menu remove it.
    /// </summary>
    public class T_SectionPlane : ToolBase
    {
        static AffineSpace.Plane section_plane;
        /// <summary>While a tool drags the plane, the plane as it is being shown.</summary>
        static AffineSpace.Plane dragged_plane;

        /// <summary>Model units per world metre, for sizes meant in world metres.</summary>
        static double WorldToModel => 1.0 / model.transform.localScale.y;

        static AffineSpace.Plane ShownPlane => dragged_plane ?? section_plane;

        public static bool TryGetSectionPlane(out AffineSpace.Plane plane)
        {
            plane = ShownPlane;
            return plane != null;
        }

        protected override bool HandleHover(Controller ctrl)
        {
            var closest = FindClosest(ctrl, Selection.ONLY_FACE);
            var plane = closest.GetSubspace() as AffineSpace.Plane;
            if (plane == null)
            {
                CustomHint(ctrl, "point at a face");
                OverlayPointer(GetPos(ctrl), GetRot(ctrl), GetMirror(ctrl));
                return false;
            }
            /* the side of the head is the one cut away */
            if (plane.SignedDistanceToPoint(GetHeadPosition()) < 0)
                plane = plane.Reverse();
            var position = closest.GetPoint();
            OverlaySquareOnPlane(position, plane.normal, 0.3 * WorldToModel,
                                 Selection.GetMaterial(Selection.SELECTED_COLOR), HALFTHICK_LINE);
            OverlayPointer(position, GetRotConstrained(ctrl, plane), GetMirror(ctrl));
            CustomHint(ctrl, section_plane == null ? "place section plane" : "move section plane here");

            if (PressDown(ctrl))
            {
                section_plane = plane;
                UpdateCutPlaneEffect(false);
            }
            return false;
        }

        public override (bool, bool) EditToolMode() => (false, true);

        public static void EraseSectionPlane()
        {
            EraseSectionPlaneNoImmediateUpdate();
            UpdateCutPlaneEffect(false);
        }

        /// <summary>For a new model: the effect is updated once the model is in place.</summary>
        public static void EraseSectionPlaneNoImmediateUpdate()
        {
            section_plane = null;
            dragged_plane = null;
        }

        /// <summary>
        /// Hands the cut to the renderer as a world-space plane (xyz = normal, w = distance;
        /// everything on the positive side is cut away); without a plane, w is a huge negative
        /// value so nothing is cut. 'redraw_model' is for a model just rebuilt: the huge sketches
        /// re-read their materials.
        /// </summary>
        public static void UpdateCutPlaneEffect(bool redraw_model)
        {
            var plane = ShownPlane;
            Vector4 world = new Vector4(0, 1, 0, -1e30f);
            if (plane != null)
            {
                var tr = model.transform;
                Vector3 point = tr.TransformPoint((Vector3)(-plane.distance * plane.normal));
                Vector3 normal = tr.TransformDirection((Vector3)plane.normal).normalized;
                world = new Vector4(normal.x, normal.y, normal.z, -Vector3.Dot(normal, point));
            }
            Shader.SetGlobalVector("_VRSketchSectionPlane", world);
            if (redraw_model && model.geometry != null)
                foreach (var hs in model.geometry.large_sketches)
                    hs.MaterialsHaveBeenUpdated();
        }

        /// <summary>
        /// Shows the section plane as a square (0.6 m wide) around the point nearest to the
        /// controller, or to the head without one.
        /// </summary>
        public static void OverlaySectionPlanePointer(Controller ctrl)
        {
            var plane = ShownPlane;
            if (plane == null)
                return;
            var center = plane.ProjectPointInside(ctrl != null ? GetPos(ctrl) : GetHeadPosition());
            OverlaySquareOnPlane(center, plane.normal, 0.6 * WorldToModel,
                                 Selection.GetThickDashedLineMaterial(Color.gray));
        }

        public static void AddSectionPlaneCommands(List<PopupMenuItem> cmds)
        {
            if (section_plane != null)
                cmds.Add(new PopupMenuItem("remove section plane", EraseSectionPlane));
        }

        /// <summary>
        /// The section plane as something the tools snap to and drag: the point moves on the
        /// plane, and a drag transforms the whole plane, shown as it goes and kept on accept.
        /// </summary>
        public class SelectSectionPlane : Selection.Select
        {
            public AffineSpace.Plane plane = ShownPlane;
            public Vector3d position;

            public override Vector3d GetPoint() { return position; }
            public override string _GetText(string prefix = "") { return prefix + "section plane"; }
            public override AffineSpace.AffineSubspace GetSubspace() { return plane; }
            public override void Adjust(Vector3d target) { position = plane.ProjectPointInside(target); }
            public override bool CanRoundToCmScale() { return false; }

            public override bool SameAs(Selection.Select other) { return other is SelectSectionPlane; }

            public override void Flash(Color color)
            {
                OverlaySquareOnPlane(position, plane.normal, 0.6 * WorldToModel,
                                     Selection.GetMaterial(color), HALFTHICK_LINE);
            }

            /// <summary>'delta' is the matrix from the plane at the start of the drag.</summary>
            public void MoveHandleDrag(Matrix4x4d delta)
            {
                var p0 = -plane.distance * plane.normal;
                dragged_plane = AffineSpace.Plane.FromPointAndNormal(delta.MultiplyPoint(p0),
                                                                     delta.MultiplyVector(plane.normal));
                UpdateCutPlaneEffect(false);
                OverlaySectionPlanePointer(null);
            }

            public void MoveHandleDrag(Vector3d delta)
            {
                MoveHandleDrag(Matrix4x4d.GetTranslationMatrix(delta));
            }

            public void MoveHandleAccept()
            {
                if (dragged_plane != null && section_plane != null)
                    section_plane = dragged_plane;
                dragged_plane = null;
                UpdateCutPlaneEffect(false);
            }

            public void MoveHandleCancel()
            {
                dragged_plane = null;
                UpdateCutPlaneEffect(false);
            }
        }
    }
}
