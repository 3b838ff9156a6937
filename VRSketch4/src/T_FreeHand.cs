/*
 * Records a freehand curve while the trigger is held and, on Accept, submits it as an add-curve
 * operation followed by a prebuilt geometry operation. During hover, the chosen snap mode decides
 * a plane normal: none, the closest face or section plane, or a model axis. A press then turns
 * that normal into a plane through the snapped start point, and every dragged position is
 * projected onto it. Points are sampled by both elapsed time and distance. The snap mode is stored
 * in the registry and read lazily.
 */
using System.Collections.Generic;
using System.Linq;
using BaroqueUI;
using UnityEngine;
using UnityEngine.Events;

namespace VRSketch4 {
    public class T_FreeHand : ToolBase {
        
        public Material newCurveMat;
        /// <summary>
        /// A new point is recorded only when at least this time and this distance have both passed
        /// since the last one.
        /// </summary>
        public float recordIntervalTime = 0.1f;
        public float recordIntervalDistance = 0.005f;
        
        List<Vector3d> recorded_points;
        Timed.Time prev_time;
        /// <summary>
        /// Latest dragged position, already projected; Accept appends it so the curve ends where
        /// the controller is.
        /// </summary>
        Vector3d snapped_position;
        /// <summary>
        /// Null when no plane snapping applies; it is set on each press.
        /// </summary>
        AffineSpace.Plane forced_plane;
        /// <summary>
        /// Built once in InitializeTool and sent after each add-curve operation.
        /// </summary>
        KApplyGeometry apply_freehand;

        /// <summary>
        /// Among the face geometries of the selection, returns the normal of the face with the
        /// smallest squared distance from inside the face. It returns zero if there is none, and it
        /// may switch closest and hint to the section plane.
        /// </summary>
        Vector3d FindBestFaceNormal(Vector3d ctrl_pos, ref Selection.Select closest, ref string hint)
        {
            var pos = (Vector3)ctrl_pos;
            var normal = Vector3d.zero;
            var best_dsqr = Mathf.Infinity;
            var groups = closest.GetAbstractGeometries(true);
            if (groups != null)
                foreach (var topgg in groups) {
                    if (topgg is FaceGeometry fgg) {
                        var tmp = fgg.SqrDistanceToPointFromInsideFace(pos);
                        if (tmp < best_dsqr) {
                            best_dsqr = tmp;
                            normal = fgg.GetLocalPlane().normal;
                        }
                    }
                }

            // force the plane geometry too if we're close to it
            if (T_SectionPlane.TryGetSectionPlane(out var section)) {
                var dsqr = section.SignedDistanceToPoint(ctrl_pos);
                // Squared so that it can be compared with best_dsqr.
                dsqr *= dsqr;
                if (dsqr < selection.DistanceFaceMin() && dsqr < best_dsqr) {
                    // Changes closest through ref, so the hover point and the plane origin snap
                    // onto the section plane.
                    closest = new T_SectionPlane.SelectSectionPlane();
                    closest.Adjust(ctrl_pos);
                    normal = section.normal;
                    hint = "draw freehand on section plane";
                }
            }
            
            return normal;
        }

        protected override bool HandleHover(Controller ctrl) {
            var closest = ClosestWithFaceLowPriority(ctrl);
            AutoAdjust(ref closest, new AdjustOpt { hovering = true, follow_ctrl = ctrl });
            string hint = "draw freehand" + closest.GetText(" from ");
            
            FlashFlat(ctrl, closest, Selection.SELECTED_COLOR);
            closest.FlashSnatchIcon(true);
            OverlayPointer(closest.GetPoint(), GetRot(ctrl));

            /* Determine the forced drawing plane, if any
             */
            var force_plane_normal = 
                SnapToPlane switch {
                    0 => Vector3d.zero,
                    1 => FindBestFaceNormal(GetPos(ctrl), ref closest, ref hint),
                    2 => model.axes[4],
                    3 => model.axes[5],
                    4 => model.axes[3],
                    _ => Vector3d.zero,
                };
            // force_plane_normal is zero for mode 0 and unknown modes, the nearest face or
            // section-plane normal for mode 1, and a model axis for modes 2 to 4.
            CustomHintAndInputPoint(ctrl, closest, hint);

            /* Overlay the drawing plane
             */
            if (force_plane_normal.sqrMagnitude > 1e-10) {
                force_plane_normal = force_plane_normal.normalized;
                // a1 is a horizontal vector perpendicular to the normal. For a vertical normal
                // such as (0,1,0) it comes out zero, so it is rebuilt from x and y as (1,0,0).
                var a1 = new Vector3d(force_plane_normal.z, 0, -force_plane_normal.x);
                if (a1.sqrMagnitude < 1e-10) a1 = new Vector3d(force_plane_normal.y, -force_plane_normal.x, 0);
                a1 = a1.normalized;
                var a2 = Vector3d.Cross(force_plane_normal, a1);
                // Divided by the model scale so the square keeps a fixed world size: with
                // lossyScale.y of 0.5, the half-side is 0.12 local, which is 0.06 in the world.
                var size = 0.06 / model.transform.lossyScale.y;
                a1 *= size;
                a2 *= size;
                var pos = closest.GetPoint();
                // Draws the square's four sides, alternating the two materials between a1-parallel
                // and a2-parallel edges.
                T_Rectangle.GetEdgeMaterials(a1, a2, out var m1, out var m2);
                OverlayEdge(pos - a1 - a2, pos - a1 + a2, m2, HALFTHICK_LINE);
                OverlayEdge(pos - a1 + a2, pos + a1 + a2, m1, HALFTHICK_LINE);
                OverlayEdge(pos + a1 + a2, pos + a1 - a2, m2, HALFTHICK_LINE);
                OverlayEdge(pos + a1 - a2, pos - a1 - a2, m1, HALFTHICK_LINE);
            }
            else
                force_plane_normal = Vector3d.zero;
            
            if (PressDown(ctrl)) {
                // A zero normal means free drawing; otherwise the plane passes through the snapped
                // start point.
                forced_plane = force_plane_normal == Vector3d.zero ? null 
                    : AffineSpace.Plane.FromPointAndNormal(closest.GetPoint(), force_plane_normal);
                StartFreeHand(closest);
                return true;
            }
            return false;
        }
        
        void StartFreeHand(Selection.Select closest)
        {
            var point = closest.GetPoint();
            // The curve starts at the snapped hover point, not at the raw controller position.
            recorded_points = new List<Vector3d> { point };
            prev_time = Timed.time;
        }

        Selection.Select ClosestWithFaceLowPriority(Controller ctrl) {
            return FindClosest(ctrl, 64);
        }
        
        protected override void HandleDrag(Controller follow_ctrl, Controller other_ctrl = null) {
            var pos = GetPos(follow_ctrl);
            if (forced_plane != null) {
                var prev_pos = pos;
                pos = forced_plane.ProjectPointInside(pos);
                // A gray line shows the gap between the raw controller position and its
                // projection.
                OverlayEdge(prev_pos, pos, Selection.GetMaterial(Color.gray), 0);
            }
            snapped_position = pos;
            // Example with the defaults: a point is added once 0.1 time units have passed and it
            // is at least 0.005 from the last recorded point.
            if (Timed.time - prev_time >= recordIntervalTime
                && Vector3d.Distance(recorded_points.Last(), pos) >= recordIntervalDistance) {
                recorded_points.Add(pos);
                prev_time = Timed.time;
            }

            // Redraws the whole recorded polyline every frame.
            for (int i = 1; i < recorded_points.Count; i++)
                OverlayEdge(recorded_points[i - 1], recorded_points[i], newCurveMat, 0);
        }

        [System.Serializable]
        public class KAddCurve : KBase {
            public double[] v_list;
            
            public string cmd = "edit_add_curve";
        }

        protected override void HandleAccept() {
            // A single point makes no curve, so nothing is submitted.
            if (recorded_points.Count <= 1)
                return;
            
            /* Snap the end to the last position, rather than to the end of the last
             * segment which has been added.
             */
            if (snapped_position != recorded_points.Last())
                recorded_points.Add(snapped_position);
            
            for (int i = 1; i < recorded_points.Count; i++)
                OverlayEdge(recorded_points[i - 1], recorded_points[i], null, 0);

            // Both operations run together in one ExecuteOperations call, with the points
            // converted through the group transform g.
            var g = ExecuteOp.GetNativeGroupTransform();
            var ops = new List<KBase>
            {
                new KAddCurve { v_list=g.Point3a(recorded_points) },
                apply_freehand
            };
            ExecuteOp.ExecuteOperations(g, ops);
            // Cleared so that a later drag needs a new StartFreeHand.
            recorded_points = null;
        }

        protected override void InitializeTool() {
            apply_freehand = KApplyGeometry.Prebuild("Freehand curve", GetToolPrefab());
        }

        static int? _snap_to_plane = null;
        /// <summary>
        /// Read from the registry on first use, defaulting to 1 when the value is missing or not an
        /// integer; the setter updates both the cache and the registry.
        /// </summary>
        static int SnapToPlane {
            get {
                if (_snap_to_plane == null) {
                    string setting = MessageBox.ReadRegistry("unity_freehand_snap_to_plane", "1");
                    int val;
                    if (!int.TryParse(setting, out val))
                        val = 1;
                    _snap_to_plane = val;
                }
                return _snap_to_plane.Value;
            }
            set {
                _snap_to_plane = value;
                MessageBox.WriteRegistry("unity_freehand_snap_to_plane", value.ToString());
            }
        }

        public override IEnumerable<PopupMenuItem> ToolMenuCommands(Controller ctrl) {
            // Puts a check mark in front of the entry that matches the current mode.
            string Dec(int num, string text) {
                if (num == SnapToPlane) text = "✓" + text;
                return text;
            }
            yield return new PopupMenuItem("snap to plane", PopupMenuItem.ECheckbox.Centered);
            // Entry indices 0 to 4 match the snap modes used in HandleHover, so the chosen index
            // is stored directly.
            yield return new PopupMenuItem(new[] { Dec(0, "off"), Dec(1, "face"), Dec(2, "XY"), 
                                                   Dec(3, "XZ"), Dec(4, "YZ") }, (int index) => SnapToPlane = index,
                "Force drawn line to be inside a plane.\nThe 'face' mode also snaps to section plane,\nwhen enabled.");
        }
    }
}
