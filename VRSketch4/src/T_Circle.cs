/*
 * Lets the user draw a circle or regular polygon in the VR sketch model by pressing on a snapped
 * start point, which becomes the centre, and dragging out a radius. While hovering, the tool looks
 * for a press; StartDrawingCircle then records the centre and a list of candidate planes. During
 * the drag, HandleDrag snaps the pointer onto the chosen plane, honours a typed radius and
 * rebuilds the closed vertex loop. HandleAccept turns that loop into operations for ExecuteOp:
 * either one KCircle command or one edge per side, followed by the prebuilt apply step. The side
 * count comes from the scroll wheel or the popup menu, clamped to NSIDES_MIN..NSIDES_MAX.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using BaroqueUI;
using System.Linq;
using UnityEngine.Events;

namespace VRSketch4
{
    public class T_Circle : ToolBase
    {
        public Material newEdgeMat;
        public string hintName;
        public string operationName;
        public bool smoothed;
        public int nsides;
        private const int NSIDES_MIN = 3;
        private const int NSIDES_MAX = 120;

        [Serializable]
        public class KCircle : KBase
        {
            /// <summary>
            /// Serialized command sent when groups are not opened natively; smooth is 1 or 0 from
            /// the smoothed field, and delta holds the placement matrix produced by tr.Matrix16a.
            /// </summary>
            public string cmd = "edit_circle";
            public int numsegs, smooth;
            public double[] delta;
        }

        /// <summary>
        /// Centre-to-first-vertex vector; in circumscribed mode it differs from the drawn vector in
        /// both length and angle.
        /// </summary>
        private Vector3d circle_radius_vector;
        private InputPoint start_input_point;
        /// <summary>
        /// Closed loop of nsides+1 points whose last entry repeats the first; null means nothing
        /// valid can be accepted.
        /// </summary>
        private Vector3d[] planar_curve;
        /// <summary>
        /// Radius typed by the user; 0 means no fixed radius.
        /// </summary>
        private double fixed_radius;
        /// <summary>
        /// Last radius shown on the keypad overlay, used as the left operand when a typed number is
        /// applied.
        /// </summary>
        private double current_radius;
        private AffineSpace.Plane[] snap_ruler_to_planes;
        private AffineSpace.Plane circle_plane;
        private ToolBase.IgnoreSnaps ignore_snaps;
        private KApplyGeometry apply_circle_or_polygon;


        //
        // hover
        //

        protected override string GetStatToolName()
        {
            // N.B. we need both T_Circle and T_CircleForPolygon within this one entry
            if (smoothed)
                return "T_Circle";
            else
                return "T_CircleForPolygon";
        }

        protected override bool HandleHover(BaroqueUI.Controller ctrl)
        {
            // On press, the snapped hover point becomes the centre and the drag begins; returning
            // true reports the press as handled.
            Selection.Select closest = ToolBase.FindClosest(ctrl, 80);
            ToolBase.AutoAdjust(ref closest, new ToolBase.AdjustOpt() { hovering = true, follow_ctrl = ctrl });
            ToolBase.CustomHintAndInputPoint(ctrl, closest, hintName + closest.GetText(" from "), null);
            closest.FlashSnatchIcon(true);
            OverlayPointer(closest.GetPoint(), GetRotConstrained(ctrl, closest.GetSubspace()), O_Pointer.EMirror.None);
            if (PressDown(ctrl))
            {
                StartDrawingCircle(closest);
                return true;
            }
            return false;
        }


        //
        // Circle drawing
        //

        private IEnumerable<AffineSpace.Plane> ComputeSnapRulerToPlanes()
        {
            // Planes of faces under the start point come first, so a face plane wins over the axis
            // planes as the initial circle plane.
            var fegeoms = start_input_point.single_selection.GetAbstractGeometries(true);
            if (fegeoms != null)
            {
                foreach (var fegeom in fegeoms)
                    if (fegeom is FaceGeometry)
                        yield return ((FaceGeometry)fegeom).GetLocalPlane();
            }
            for (int dir = 1; dir <= 3; dir++)
            {
                // dir % 3 visits axes[1], axes[2], axes[0]; the three axis planes always follow,
                // so the resulting array is never empty.
                Vector3d axis = model.axes[dir % 3];
                yield return AffineSpace.Plane.FromPointAndNormal(start_input_point.GetPosition(), axis);
            }
        }

        private void StartDrawingCircle(Selection.Select closest)
        {
            start_input_point = new InputPoint(selection);
            start_input_point.SetPosition(closest);
            // Keeps the centre from snapping to itself during the drag.
            ignore_snaps = IgnoreSnaps.AtPoint(start_input_point.GetPosition());
            snap_ruler_to_planes = ComputeSnapRulerToPlanes().ToArray();
            // With no face under the start point this is the plane normal to axes[1].
            circle_plane = snap_ruler_to_planes[0];
            planar_curve = null;
            fixed_radius = 0;
            current_radius = 0;
            UpdateTextOnControllers();
            StartListening(new RecognizeNumbers.NumberRecognized(OnNumbersRecognized));
        }

        void OnNumbersRecognized(char operation, double value1)
        {
            // Combines the typed operation and number with current_radius; the result becomes the
            // fixed radius used by later drags.
            RecognizeNumbers.Apply(operation, current_radius, value1, out fixed_radius);
        }


        protected override void HandleDrag(BaroqueUI.Controller follow_ctrl,
                                           BaroqueUI.Controller other_ctrl = null)
        {
            Selection.Select closest = ToolBase.FindClosest(follow_ctrl, 64);
            AffineSpace.Plane newplane = CircularRuler.FindCommonPlaneToAlignTo(snap_ruler_to_planes, closest, circle_plane);
            var optional_plane_or_null = newplane;
            // A null result keeps the previous plane for drawing but leaves AutoAdjust
            // unconstrained by a plane.
            if (newplane != null)
            {
                // Reference comparison so the haptic pulse fires only when the plane actually
                // switches, not on every frame.
                if (!object.ReferenceEquals(newplane, circle_plane))
                {
                    circle_plane = newplane;
                    ToolBase.SendHapticPulse(follow_ctrl, false);
                }
            }
            else
            {
                newplane = circle_plane;
            }

            Vector3d center = start_input_point.GetPosition();
            AddOtherInputPoints(other_ctrl);
            ToolBase.AdjustOpt opt = new ToolBase.AdjustOpt()
            {
                follow_ctrl = follow_ctrl,
                fixed_distance_origin = center,
                fixed_distance = optional_plane_or_null != null ? fixed_radius : 0,
                ignore_snaps = ignore_snaps,
            };
            try
            {
                ToolBase.AutoAdjust(ref closest, opt, start_input_point, optional_plane_or_null);
            }
            catch (AffineSpace.EmptyIntersection)
            {
                // No snap exists on the plane, so treat the point as unconstrained and fall back
                // to AdjustAtDistance below.
                optional_plane_or_null = null;
            }
            Vector3d finalpoint = newplane.ProjectPointInside(closest.GetPoint());
            if (fixed_radius != 0 && optional_plane_or_null == null)
            {
                // If no point at fixed_radius can be found, the projected point is kept and the
                // radius follows the pointer.
                Vector3d? res = newplane.AdjustAtDistance(center, finalpoint, fixed_radius);
                if (res.HasValue)
                    finalpoint = res.Value;
            }

            Vector3d vect = finalpoint - center;
            double dist = vect.magnitude;
            // Clearing the curve here also makes a later HandleAccept do nothing for a zero-size
            // circle.
            if (dist < EPSILON)
            {
                ToolBase.OverlayPointer(center, Quaternion.identity, selection.smallSpherePrefab, newEdgeMat, O_Pointer.EMirror.None);
                planar_curve = null;
                return;
            }

            ToolBase.CustomHintAndInputPoint(follow_ctrl, closest, "draw " + hintName, start_input_point);
            ToolBase.OverlayPointer(finalpoint, Quaternion.identity,
                                selection.verySmallSpherePrefab, newEdgeMat, mirror: O_Pointer.EMirror.None);
            closest.FlashSnatchIcon(true);

            // Draw line from the pointed position to its projection on the plane
            var material = Selection.GetMaterial(Color.gray);
            ToolBase.OverlayEdge(closest.GetPoint(), finalpoint, material, 0f, false, false);

            // Draw center of circle
            ToolBase.OverlayPointer(center, Quaternion.identity,
                                selection.smallSpherePrefab, Selection.GetMaterial(Color.black), O_Pointer.EMirror.None);

            // Draw the curve
            bool circumscribed = GetCircumscribed(follow_ctrl);
            if (!circumscribed) {
                circle_radius_vector = vect;
            }
            else {
                // Circumscribed mode: the drawn point is an edge midpoint, so the vertex radius is
                // dist / cos(pi/n), rotated by half a side. For n=4 and dist 1, cos(45°)=0.707,
                // giving vertex radius 1.414 at 45° from the drawn direction.
                var inner_rad_fraction = InnerTangentRadiusFraction();
                var cc = Quaterniond.AngleAxis(180.0 / nsides, newplane.normal);
                circle_radius_vector = cc * vect / inner_rad_fraction;
                dist /= inner_rad_fraction;
            }

            var radvect = vect;
            // For odd n, the point opposite the drawn one lies at a different distance. Inscribed,
            // with n=3 and radius 1, the opposite edge midpoint is at 0.5; circumscribed, the
            // opposite vertex is at dist / cos(pi/n). That makes the guide line span the full
            // polygon.
            if ((nsides & 1) == 1)
                radvect *= circumscribed ? 1 / InnerTangentRadiusFraction() : InnerTangentRadiusFraction();
            ToolBase.OverlayEdgeForAlignment(center + vect, center - radvect, HALFTHICK_LINE, false, false);

            // Rotation mapping the z-axis to the radius vector and the y-axis to the plane normal
            Quaternion rot = Quaternion.LookRotation(circle_radius_vector, newplane.normal);

            // Construct the whole curve
            if (planar_curve == null || planar_curve.Length != nsides + 1)
                planar_curve = new Vector3d[nsides + 1];
            for (int i = 0; i < nsides; i++)
            {
                // Angle 0 gives local (0,0,1), which rot maps onto circle_radius_vector, so vertex
                // 0 lies on that vector and the others follow at equal steps around the normal.
                float angle = (float)(Math.PI * 2) * i / nsides;
                Vector3 planarvect = new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle));
                Vector3 planarvect2 = rot * planarvect;
                planar_curve[i] = center + dist * (Vector3d)planarvect2;
            }
            // Closing the loop lets the edge loops below and in HandleAccept index i+1 without
            // wrapping.
            planar_curve[nsides] = planar_curve[0];

            // Guess its axis-alignment
            int alignment = ToolBase.AlignmentOfEdge(vect, out int lineup);
            var color = Selection.COLOR_FOR_ALIGNMENT[alignment];
            var curve_mat = Selection.GetMaterial(color);
            for (int i = 0; i < nsides; i++)
                ToolBase.OverlayEdge(planar_curve[i], planar_curve[i + 1], curve_mat, THICK_LINE, false, false);

            // The returned radius feeds OnNumbersRecognized as the base for the next typed number.
            current_radius = ToolBase.OverlayDistanceKeypad(other_ctrl,
                                center, finalpoint, fixed_radius != 0,   // also_line
                                new RecognizeNumbers.NumberRecognized(OnNumbersRecognized));
        }

        /// <summary>
        /// Ratio of a regular n-gon's edge-midpoint distance to its vertex distance, e.g. 0.5 for
        /// n=3 and about 0.707 for n=4.
        /// </summary>
        private double InnerTangentRadiusFraction()
        {
            return Math.Cos(Math.PI / nsides);
        }

        protected override void HandleAccept()
        {
            // Read before HandleCancel, which sets circle_plane to null.
            var normal = circle_plane.normal;
            HandleCancel();
            // Guards against a drag that never produced a curve and against nsides having changed
            // since the loop was built, which would break Take(nsides) and the i+1 indexing.
            if (planar_curve == null || planar_curve.Length != nsides + 1)
                return;
            ToolBase.OverlayConvexPolygon(planar_curve.Take(nsides).ToArray(), normal, newEdgeMat);

            var center = start_input_point.GetPosition();
            var vx = circle_radius_vector;
            var vz = normal;
            var vy = Vector3d.Cross(circle_radius_vector, normal);
            NativeTransform tr = ExecuteOp.GetNativeGroupTransform();
            var ops = new List<KBase>();

            if (!SceneLoader.Get<NetworkConn>().OpenGroupsNatively)
            {
                /* scale the three base vectors so that each has the length
                 * of the radius, expressed in inches */
                double scaleFactorSquared = circle_radius_vector.sqrMagnitude * 1550.0031000062002;
                vx *= 39.37007874015748;
                vz *= Math.Sqrt(scaleFactorSquared / vz.sqrMagnitude);
                vy *= Math.Sqrt(scaleFactorSquared / vy.sqrMagnitude);

                Matrix4x4d Mpos = Matrix4x4d.GetTranslationMatrix(center);
                Matrix4x4d Mdir = Matrix4x4d.GetMatrixFrom3x3(vx, vz, vy);
                ops.Add(new KCircle
                {
                    numsegs = nsides,
                    smooth = smoothed ? 1 : 0,
                    delta = tr.Matrix16a(Mpos * Mdir),
                });
            }
            else
            {
                // Native groups get the polygon as nsides separate edges taken from the closed
                // loop.
                for (int i = 0; i < nsides; i++)
                {
                    ops.Add(new T_Pencil.KAddEdge
                    {
                        v1 = tr.Point3a(planar_curve[i]),
                        v2 = tr.Point3a(planar_curve[i + 1]),
                    });
                }
            }
            // The prebuilt apply step always runs last, after the geometry has been added; it
            // comes from InitializeTool, so that must have run first.
            ops.Add(apply_circle_or_polygon);
            ExecuteOp.ExecuteOperations(tr, ops, ExecuteOp.BlinkSelected.Ignore);
        }

        protected override void InitializeTool()
        {
            apply_circle_or_polygon = KApplyGeometry.Prebuild(operationName, GetToolPrefab());
        }

        protected override void HandleCancel()
        {
            // Clearing circle_plane is why HandleAccept reads the normal before calling this.
            snap_ruler_to_planes = null;
            circle_plane = null;
            ToolBase.RemoveTextOnControllers();
        }

        void UpdateTextOnControllers()
        {
            string text = string.Format("<size=180>{0}</size>\nsides", nsides);
            SetTextOnControllersWithWheel(text);
        }

        protected override void MoveScrollWheel(bool up)
        {
            // The wheel clamps to 3..120; the menu below sets nsides directly, and all of its
            // entries fall inside that range.
            if (up && nsides < NSIDES_MAX)
                nsides++;
            if (!up && nsides > NSIDES_MIN)
                nsides--;
            UpdateTextOnControllers();
        }

        bool GetCircumscribed(BaroqueUI.Controller ctrl)
        {
            // Always false for the smoothed tool; the ctrl argument is not used.
            return !smoothed && setting_circumscribed;
        }
        void SwitchCircumscribed(BaroqueUI.Controller ctrl)
        {
            setting_circumscribed = !setting_circumscribed;
        }
        bool setting_circumscribed = false;

        public override IEnumerable<PopupMenuItem> ToolMenuCommands(BaroqueUI.Controller ctrl)
        {
            var menu = new List<PopupMenuItem>();

            int[][] table_of_nums = new int[][] {
                new int[] { 3, 4, 5, 6, 7, 8, 9, 10 },
                new int[] { 12, 15, 16, 18, 20, 24, 25, 27 },
                new int[] { 30, 32, 36, 40, 45, 48, 50, 60 },
            };
            // The chosen count applies to the next circle drawn and also to a drag in progress on
            // its next frame.
            AddDigitsMenu(menu, "number of sides", table_of_nums, nsides, (int n) =>
            {
                nsides = n;
                UpdateTextOnControllers();
            });
            menu.Add(PopupMenuItem.separator);
            // Uses the same callback as the keypad, so a radius typed here becomes the fixed
            // radius too.
            menu.Add(DistanceMenuItem("set radius...", ctrl, current_radius, new RecognizeNumbers.NumberRecognized(OnNumbersRecognized), true));

            if (!smoothed)
            {
                bool old_circumscribed = GetCircumscribed(ctrl);
                menu.Add(new PopupMenuItem("circumscribed", PopupMenuItem.CheckedIf(old_circumscribed),
                    () => SwitchCircumscribed(ctrl),
                    "Inscribed: the radius you draw ends on\na vertex of the new polygon.\nCircumscribed: the radius ends on\nthe middle of an edge instead."));
            }

            return menu;
        }
    }
}
