/*
 * Lets the user set one animation amount for a single group by dragging, either as a translation
 * along one of the group's three local axes or as a rotation about one of them.
 * StartEditingAnimation stores the group's center, rotation and rulers and enters WaitAxis mode.
 * While hovering there, HandleWaitAxis decides from where the pointer sits whether a drag will
 * rotate (on a ruler ring) or translate (anywhere else). When ContinueDragAfterAccept runs in
 * WaitAxis it switches to DragAxis and creates a shadow copy of the group, which HandleDragAxis
 * moves live. HandleAccept turns the final distance or angle into a KSetAnimation operation and
 * executes it together with the animation tool's apply operation.
 */
using BaroqueUI;
using System;
using System.Collections.Generic;
using UnityEngine;
using VRSketch4.AffineSpace;
using static VRSketch4.CircularRuler;

namespace VRSketch4 {
    public class T_EditAnimation : ToolBase {
        /// <summary>
        /// Pointer shown instead of the rotate pointer when a rotation about the chosen axis is
        /// refused.
        /// </summary>
        static O_Pointer cantDoThat { get { return selection.cantUseToolPrefab; } }

        public O_Pointer movePointer, rotatePointer;
        public Material groupAnimMat;
        public MeshFilter groupsAnimMeshPrefab;

        T_Animation t_animation;
        GroupGeometry animate_ggeom;
        Vector3 animate_center;
        Quaternion animate_rot;
        /// <summary>
        /// One ruler per local axis; index j matches bit 1 &lt;&lt; j in mask_rotations and
        /// mask_nonzero_rotations.
        /// </summary>
        RulerOrientation[] ruler_orientations;
        /// <summary>
        /// Bit j is set when the pointer lies on the ring of ruler j, that is near the plane
        /// through the center whose normal is local axis j. Zero means the drag translates instead
        /// of rotating.
        /// </summary>
        int mask_rotations;
        int current_direction;
        /// <summary>
        /// Bit j is set when the group definition's original matrix already turns local axis j;
        /// HandleDragAxis refuses rotations about such an axis.
        /// </summary>
        int mask_nonzero_rotations;
        /// <summary>
        /// Stays true until the pointer leaves the drag start by more than DistanceVertexMin. While
        /// it is true, the axis is chosen again on each frame; after that the axis is locked.
        /// </summary>
        bool current_direction_near_start_point;
        InputPoint drag_inputpoint;
        /// <summary>
        /// Rotation in degrees. Because of the unwrapping in HandleDragAxis it stays within
        /// -540..540.
        /// </summary>
        double rotation_angle;
        double initial_angle;
        /// <summary>
        /// current_distance is the length shown next to the translation arrow. fixed_distance is a
        /// typed length, where 0 means no typed value.
        /// </summary>
        double current_distance, fixed_distance;
        /// <summary>
        /// True when the translation points toward the negative local axis; HandleAccept negates
        /// current_distance with it.
        /// </summary>
        bool neg_distance;
        GameObject shadow_go;
        Bounds shadow_bounds;

        /// <summary>
        /// Saves the group and its frame, turns off the playing animations, builds the three rulers
        /// and precomputes which axes can no longer be rotated about. Always returns true.
        /// </summary>
        public bool StartEditingAnimation(T_Animation t_animation, GroupGeometry animate_ggeom) {
            this.t_animation = t_animation;
            this.animate_ggeom = animate_ggeom;
            T_Animation.DeactivateAnimations(no_visibility: false, must_ask: false);

            animate_center = animate_ggeom.matrix.ExtractPosition();
            animate_rot = animate_ggeom.matrix.ExtractRotation();
            ruler_orientations = new RulerOrientation[3];
            // Local axes of the group in world space, taken from the rotation part of its matrix.
            var axis_x = (Vector3d)(animate_rot * new Vector3(1, 0, 0));
            var axis_y = (Vector3d)(animate_rot * new Vector3(0, 1, 0));
            var axis_z = (Vector3d)(animate_rot * new Vector3(0, 0, 1));
            ruler_orientations[0].SetOrientation(axis_x, axis_z);
            ruler_orientations[1].SetOrientation(axis_y, axis_x);
            ruler_orientations[2].SetOrientation(axis_z, axis_y);

            drag_inputpoint = new InputPoint(selection);

            mode = Mode.WaitAxis;

            // Example: with an identity original matrix, v2 equals v1, the cross product is 0 and
            // the dot product is 1, so no bit is set. With a 90° turn about z, x maps to y and y
            // to -x, so bits 0 and 1 are set and bit 2 is not. The dot test also catches a 180°
            // flip, where the cross product is zero.
            mask_nonzero_rotations = 0;
            for (int j = 0; j < 3; j++) {
                var v1 = Vector3d.zero; v1[j] = 1;
                var v2 = animate_ggeom.gdef.original_matrix.MultiplyVector(v1);
                if (Vector3d.Cross(v1, v2).sqrMagnitude > EPSILON || Vector3d.Dot(v1, v2) < EPSILON) {
                    mask_nonzero_rotations |= 1 << j;
                }
            }
            return true;
        }

        protected override bool HandleHover(Controller controller) {
            // Hovering is never routed here; in this tool the WaitAxis phase is handled through
            // HandleDrag.
            throw new Exception("should not be used");
        }

        protected override void HandleDrag(Controller follow_ctrl, Controller other_ctrl = null) {
            switch (mode) {
                case Mode.WaitAxis:
                    HandleWaitAxis(follow_ctrl, other_ctrl); break;
                case Mode.DragAxis:
                    HandleDragAxis(follow_ctrl, other_ctrl); break;
            }
        }

        /// <summary>
        /// Called on the accepting click. In WaitAxis it resets all drag state before the first
        /// DragAxis frame; in any other mode it returns false and the drag does not continue.
        /// </summary>
        protected override bool ContinueDragAfterAccept(Controller follow_ctrl, Controller other_ctrl = null) {
            switch (mode) {
                case Mode.WaitAxis:
                    current_direction_near_start_point = true;
                    rotation_angle = 0;
                    mode = Mode.DragAxis;
                    current_distance = fixed_distance = 0;
                    // The typed-number listener is started only for translations, because a typed
                    // value replaces a distance and not an angle.
                    if (mask_rotations == 0) StartListening(OnNumbersRecognized);
                    using (var read = selection.geometry.WaitReadAccess()) { 
                        // Bounds of the group's content before its matrix is applied;
                        // HandleDragAxis transforms them by the moved matrix to draw the preview
                        // box.
                        shadow_bounds = read.ComputeBounds(animate_ggeom.gdef.cdef);
                    }
                    shadow_go = TransferTemporarilyAllContent(new GroupGeometry[] { animate_ggeom }, groupsAnimMeshPrefab);
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Serialized command that sets one animation variable of a group. The M_ constants are bit
        /// flags for mask, and HandleAccept only uses M_SET_AMOUNT. varindex is 0..2 for
        /// translations and 3..5 for rotations.
        /// </summary>
        [Serializable]
        public class KSetAnimation : KBase {
            public const int M_SET_AMOUNT = 0x01;
            public const int M_SET_SPEED = 0x02;
            public const int M_REMOVE = 0x04;

            public string cmd = "edit_set_animation";
            public int group_id;
            public int mask;
            public int varindex;
            public double amount;
            public double speed;
            public double easein;
            public double easeout;
        }

        void OnNumbersRecognized(char operation, double value1) {
            // Combines the typed operation and value with the current distance into
            // fixed_distance, which then overrides the dragged length.
            RecognizeNumbers.Apply(operation, current_distance, value1, out fixed_distance);
        }
        /// <summary>
        /// Draws a box around the group's content, placed with the group's matrix and widened by
        /// the selection border.
        /// </summary>
        void OverlayGroup(GroupGeometry ggeom, Color color) {
            var border = Selection.SelectGroup.GetTightFittingExpand();
            NotAlignedBounds bounds;
            using (var read = model.geometry.WaitReadAccess()) {
                var b = read.ComputeBounds(ggeom.gdef.cdef);
                bounds = new NotAlignedBounds(b, ggeom.matrix, border);
            }
            OverlayBox(bounds, Selection.GetMaterial(color));
        }

        /// <summary>
        /// Hover phase, run before the drag is accepted. It snaps the point onto the ring plane or
        /// planes when the pointer is inside the ruler band, sets mask_rotations, and draws the
        /// pointer, rulers and hints for the mode that a click would start.
        /// </summary>
        void HandleWaitAxis(Controller follow_ctrl, Controller other_ctrl = null) {
            int mask = 80;
            var sel = FindClosest(follow_ctrl, mask);
            AddOtherInputPoints(other_ctrl);

            // The band accepted as "on a ring" runs from ScaleDistance(0.096) - 0.3*epsilon to
            // ScaleDistance(0.12) + epsilon, which brackets the 0.12 ruler radius.
            double epsilon = selection.DistanceFaceMin();
            double max_distance = selection.ScaleDistance(0.12f) + epsilon;
            double min_distance = selection.ScaleDistance(0.096f) - 0.30f * epsilon;
            var v = (Vector3)sel.GetPoint() - animate_center;
            float sqrdist = v.sqrMagnitude;
            AffineSubspace rot_space = null;
            mask_rotations = 0;
            if (sqrdist < max_distance * max_distance && sqrdist > min_distance * min_distance) {
                rot_space = WholeSpace.singleton;
                // Into the group's local frame, so that v[j] is the offset from the plane of ring
                // j.
                v = Quaternion.Inverse(animate_rot) * v;
                for (int j = 0; j < 3; j++)
                    if (Math.Abs(v[j]) < epsilon) {
                        var u = Vector3.zero; u[j] = 1;
                        if (AffineSubspace.TryIntersect(ref rot_space,
                                AffineSpace.Plane.FromPointAndNormal(animate_center, animate_rot * u))) {
                            mask_rotations |= 1 << j;
                            current_direction = j;
                        }
                    }
                // Dimension 3 means no plane matched. Dimension 0 means all three planes met at a
                // single point. Both cancel rotation, so rotation is offered only on one ring (a
                // plane) or where two rings cross (a line).
                if (rot_space.Dimension() == 3 || rot_space.Dimension() == 0) {
                    rot_space = null;
                    mask_rotations = 0;
                }
            }

            if (rot_space == null) {
                AutoAdjust(ref sel, new AdjustOpt { follow_ctrl = follow_ctrl, hovering = true });
            }
            else {
                Vector3d sel_position = sel.GetPoint();
                // Pulls the pointer exactly onto the ring plane or planes, and
                // AlignmentHapticFeedback signals the snap.
                sel_position = rot_space.ProjectPointInside(sel_position);
                sel.Adjust(sel_position);

                AlignmentHapticFeedback(rot_space, follow_ctrl, true);
            }
            // Records the snapped point; it becomes the start of the drag once it is accepted.
            drag_inputpoint.SetPosition(sel.GetPoint());

            T_Animation.ActivateAnimationForEdit(follow_ctrl, animate_ggeom);

            if (rot_space == null) {
                OverlayPointer(sel.GetPoint(), GetRot(follow_ctrl), movePointer);
                CustomHint(follow_ctrl, "move");
            }
            else {
                v = animate_center - (Vector3)sel.GetPoint();
                OverlayPointer(sel.GetPoint(), Quaternion.LookRotation(v), rotatePointer);
                CustomHint(follow_ctrl, "rotate");
            }

            // Rings that can be grabbed use color index 1 << i. The others use its complement, for
            // example axis 0 off gives index 6.
            for (int i = 0; i < 3; i++) {
                bool on = (mask_rotations & (1 << i)) != 0;
                int mask2 = (1 << i) ^ (on ? 0 : 7);
                Color maincolor = Selection.COLOR_FOR_ALIGNMENT[mask2];
                OverlayRuler(animate_center, ruler_orientations[i], 0.12f,
                    on ? 0 : 1, forced_color: maincolor);
            }

            // In move mode, three axis-colored arrows of length 2 * max_distance are drawn through
            // the pointer along the group's local axes.
            if (rot_space == null) {
                for (int i = 0; i < 3; i++) {
                    v = Vector3.zero; v[i] = (float)max_distance;
                    v = animate_rot * v;
                    var arrow = (Vector3d)v;
                    var material = Selection.GetMaterial(Selection.COLOR_FOR_ALIGNMENT[1 << i]);
                    OverlayEdge(sel.GetPoint() - arrow, sel.GetPoint() + arrow, material, 0);
                }
            }
        }
        /// <summary>
        /// Drag phase. It computes a preview translation, or a rotation about animate_center,
        /// updates the shadow copy and the box, and leaves current_distance, neg_distance or
        /// rotation_angle for HandleAccept.
        /// </summary>
        void HandleDragAxis(Controller follow_ctrl, Controller other_ctrl = null) {
            int mask = 80;
            if (fixed_distance > 0) mask |= 1;
            var sel = FindClosest(follow_ctrl, mask);
            AddOtherInputPoints(other_ctrl);

            Vector3 translate = Vector3.zero;
            Quaternion rotate = Quaternion.identity;
            
            if (mask_rotations == 0) {
                var ar = new AdjustOpt { follow_ctrl = follow_ctrl };
                var token = AutoAdjustStart(ref sel, ar, drag_inputpoint);

                // Displacement from the drag start, expressed in local axes.
                Vector3d sel_point0 = drag_inputpoint.GetPosition();
                Vector3d sel_point1 = sel.GetPoint();
                var v = (Vector3)(sel_point1 - sel_point0);
                v = Quaternion.Inverse(animate_rot) * v;

                if (current_direction_near_start_point) {
                    float ax = Mathf.Abs(v.x);
                    float ay = Mathf.Abs(v.y);
                    float az = Mathf.Abs(v.z);
                    // Picks the dominant local component. Example: v = (0.02, -0.05, 0.01) gives
                    // ax=0.02, ay=0.05, az=0.01, so axis 1 is chosen.
                    current_direction = ax > ay ? (ax > az ? 0 : 2) : (ay > az ? 1 : 2);
                }
                double epsilon = selection.DistanceVertexMin();
                current_direction_near_start_point = v.sqrMagnitude < epsilon * epsilon;

                int d = current_direction;
                Vector3 translate_partial = Vector3.zero;
                // Keeps only the component along the chosen axis, which makes the motion
                // one-dimensional.
                translate_partial[d] = v[d];
                bool movement = Math.Abs(translate_partial[d]) > EPSILON;
                if (movement) {
                    // A typed distance replaces the dragged length but keeps the sign of the drag.
                    if (fixed_distance != 0) {
                        translate_partial[d] = Mathf.Sign(translate_partial[d]) * (float)fixed_distance;
                    }
                    else {
                        // When the snapped subspace contains the axis line and the pointer is
                        // within edge distance of it, the length is rounded on the cm scale and
                        // the point is pinned there.
                        Line d_line = new Line(sel_point0, Vector3d.FromAxis(d));
                        if (token.subspace.Contains(d_line) && d_line.AbsoluteDistanceToPoint(sel_point1)
                                < selection.DistanceEdgeMin()) {
                            double f = Vector3d.Dot(d_line.axis, sel_point1 - sel_point0);
                            if (TryRoundDistanceToCmScale(ref f)) {
                                sel_point1 = sel_point0 + f * d_line.axis;
                                sel.Adjust(sel_point1);
                                token.subspace = new SinglePoint(sel_point1);
                                v = (Vector3)(sel_point1 - sel_point0);
                                v = Quaternion.Inverse(animate_rot) * v;
                                translate_partial[d] = v[d];
                            }
                        }
                    }
                }
                // Back to world space for drawing and for the shadow transform.
                translate_partial = animate_rot * translate_partial;

                AutoAdjustDone(sel, token);

                Vector3d arrow_end = sel_point0 + translate_partial;
                current_distance = OverlayDistanceKeypad(other_ctrl, sel_point0, arrow_end,
                    highlighted: fixed_distance != 0,
                    on_set_number: OnNumbersRecognized);
                // The sign is read in local axes, since current_distance carries no direction.
                neg_distance = (Quaternion.Inverse(animate_rot) * translate_partial)[d] < 0;
                translate = translate_partial;

                // With motion, the pointer is oriented using the plane perpendicular to the arrow;
                // with none, it is unconstrained.
                AffineSubspace direction = movement ?
                     AffineSpace.Plane.FromPointAndNormal(sel_point1, translate_partial.normalized) :
                     (AffineSubspace)WholeSpace.singleton;
                OverlayPointer(sel_point1, GetRotConstrained(follow_ctrl, direction), movePointer);

                if (movement) {
                    var dim1 = Selection.GetMaterial(Selection.COLOR_FOR_ALIGNMENT[1 << d]);
                    var dim2 = Selection.GetMaterial(Selection.COLOR_FOR_ALIGNMENT[(1 << d) ^ 7]);
                    OverlayPointer(arrow_end, Quaternion.identity,
                        selection.verySmallSpherePrefab, dim1);
                    OverlayEdge(sel_point0, arrow_end, dim1, THICK_LINE);
                    OverlayEdge(sel_point1, arrow_end, dim2, 0);
                }
            }
            else {
                var ar = new AdjustOpt { follow_ctrl = follow_ctrl };
                AutoAdjust(ref sel, ar);
                Debug.Assert((mask_rotations & (1 << current_direction)) != 0);

                Vector3 v0 = (Vector3)sel.GetPoint() - animate_center;
                v0 = Quaternion.Inverse(animate_rot) * v0;

                // Angle in degrees of p around current_direction, using the cyclic pairs (y,z),
                // (z,x), (x,y). Example for axis 0: p = (0,0,1) gives atan2(1,0) = 90.
                Func<Vector3, double> GetAngleFrom2 = p => {
                    double x, y;
                    switch (current_direction) {
                        case 0: x = p.y; y = p.z; break;
                        case 1: x = p.z; y = p.x; break;
                        default: x = p.x; y = p.y; break;
                    }
                    return Math.Atan2(y, x) * (180 / Math.PI); 
                };

                // Near the start, the allowed ring closest to the pointer (smallest local offset)
                // becomes the axis, and the reference angle is measured from the drag start.
                if (current_direction_near_start_point) {
                    float mindirectional = float.PositiveInfinity;
                    for (int j = 0; j < 3; j++)
                        if ((mask_rotations & (1 << j)) != 0 && Math.Abs(v0[j]) < mindirectional) {
                            mindirectional = Math.Abs(v0[j]);
                            current_direction = j;
                        }
                    Vector3 v1 = (Vector3)drag_inputpoint.GetPosition() - animate_center;
                    v1 = Quaternion.Inverse(animate_rot) * v1;
                    initial_angle = GetAngleFrom2(v1);
                }
                double sqrdist = Vector3d.Distance2(sel.GetPoint(), drag_inputpoint.GetPosition());
                double epsilon = selection.DistanceVertexMin();
                current_direction_near_start_point = sqrdist < epsilon * epsilon;

                double old_rot_angle = rotation_angle;
                // Returning to the start point resets the angle only while it is below 90°, so a
                // large turn that comes back near the start is still kept.
                if (current_direction_near_start_point && Math.Abs(rotation_angle) < 90) {
                    for (int j = 0; j < 3; j++)
                        if ((mask_rotations & (1 << j)) != 0)
                            OverlayRuler(animate_center, ruler_orientations[j], 0.12f, 0,
                                Selection.COLOR_FOR_ALIGNMENT[(1 << j) ^ 7]);
                    rotation_angle = 0;
                }
                else if ((mask_nonzero_rotations & (1 << current_direction)) != 0) {
                    OverlayPointer(GetPos(follow_ctrl), GetRot(follow_ctrl), cantDoThat);
                    CustomHint(follow_ctrl, "can't rotate along this axis: component already rotated along other axes");
                }
                else {
                    // Unwrapping: xdelta is brought into [-180,180], then the multiple of 360
                    // closest to the previous angle, capped at one turn, is added. Example:
                    // previous 170, xdelta -175 gives round(345/360) = 1, so the angle becomes
                    // 185.
                    double xdelta = GetAngleFrom2(v0) - initial_angle;
                    if (xdelta < -180) xdelta += 360;
                    else if (xdelta > 180) xdelta -= 360;
                    double d = Math.Round((rotation_angle - xdelta) / 360);
                    d = Math.Max(-1, Math.Min(1, d));
                    rotation_angle = xdelta + 360 * d;

                    double min_distance = selection.ScaleDistance(0.12f);
                    sqrdist = Vector3d.Distance2(sel.GetPoint(), animate_center);
                    // Inside the ruler radius the angle snaps to 15° steps, for example 37 becomes
                    // 30, with a haptic pulse on each new step.
                    if (sqrdist < min_distance * min_distance) {
                        rotation_angle = Math.Round(rotation_angle / 15) * 15;
                        if (rotation_angle != old_rot_angle)
                            SendHapticPulse(follow_ctrl, false);
                    }

                    OverlayRuler(animate_center, ruler_orientations[current_direction], 0.12f, 0,
                        Selection.COLOR_FOR_ALIGNMENT[1 << current_direction]);

                    var material = Selection.GetMaterial(Selection.COLOR_FOR_ALIGNMENT[1 << current_direction]);
                    // Draws a wedge: one line from the center to the start point, an arc of
                    // nsteps2 segments, and one line back. For example 90° gives 3 + 7 = 10
                    // segments.
                    var instanced_cyl = ToolBase.OverlayInstanced<O_InstancedCylinders>(
                                                selection.instancedCylindersPrefab, material);
                    Vector3 a = (Vector3)drag_inputpoint.GetPosition();
                    Vector3 v_center_a = a - animate_center;
                    instanced_cyl.Add(animate_center, a);
                    Vector3 dir = Vector3.zero;
                    dir[current_direction] = 1;
                    dir = animate_rot * dir;
                    Quaternion q = Quaternion.identity;
                    int nsteps2 = 3 + (int)(Math.Abs(rotation_angle) / 12);
                    for (int step = 1; step <= nsteps2; step++) {
                        q = Quaternion.AngleAxis((float)(rotation_angle * step / nsteps2), dir);
                        Vector3 u = animate_center + q * v_center_a;
                        instanced_cyl.Add(a, u);
                        a = u;
                    }
                    instanced_cyl.Add(a, animate_center);

                    // Gray lines show the pointer projected onto the rotation plane and joined to
                    // the center.
                    a = (Vector3)sel.GetPoint() - animate_center;
                    var b = Vector3.ProjectOnPlane(a, dir);
                    material = Selection.GetMaterial(Color.gray);
                    OverlayEdge(animate_center + a, animate_center + b, material, 0);
                    OverlayEdge(animate_center + b, animate_center, material, 0);

                    // q ends as the full-angle rotation. Choosing translate = c - q*c makes
                    // TRS(translate, q) leave animate_center fixed.
                    rotate = q;
                    translate = animate_center - q * animate_center;
                }
            }

            var innermatrix = (Matrix4x4)animate_ggeom.matrix;
            // The delta is applied on top of the group's matrix, so the preview box follows the
            // group's current placement.
            var matrix = Matrix4x4.TRS(translate, rotate, Vector3.one) * innermatrix;
            var bounds = new NotAlignedBounds(shadow_bounds, matrix);
            OverlayBoxEdges(bounds, groupAnimMat, HALFTHICK_LINE);

            if (shadow_go != null) {
                // The shadow copy receives only the delta, not the whole group matrix.
                shadow_go.transform.localPosition = translate;
                shadow_go.transform.localRotation = rotate;
            }
        }
        /// <summary>
        /// Removes the shadow copy; HandleAccept also calls this before it commits.
        /// </summary>
        protected override void HandleCancel() {
            if (shadow_go != null)
                DestroyExtensions.DestroyGameObjectImmediate(shadow_go);
        }
        /// <summary>
        /// Commits the drag as one animation amount. Translation uses varindex 0..2 and the
        /// distance; rotation uses 3..5 and the negated angle. A near-zero amount sends nothing.
        /// </summary>
        protected override void HandleAccept() {
            if (mode != Mode.DragAxis)
                return;
            HandleCancel();

            // Local axis 1 maps to variable index 2 and axis 2 maps to 1; axis 0 stays 0.
            int a = current_direction;
            switch (a) {
                case 1: a = 2; break;
                case 2: a = 1; break;
            }
            var translate = ExecuteOp.GetNativeGroupTransform();
            double x;
            if (mask_rotations == 0) {
                x = current_distance;
                if (neg_distance) x = -x;
                Vector3 u = Vector3.zero;
                u[current_direction] = (float)x;
                u = animate_rot * u;
                // The signed local translation is taken back through the group's inverse original
                // matrix and then measured along the axis in the native group transform.
                u = ((Matrix4x4)animate_ggeom.inverse_original).MultiplyVector(u);
                x = translate.Vector3aAlongAxis(u, current_direction);
            }
            else {
                x = -rotation_angle;
                // Rotation variables follow the three translation ones, so a rotation about local
                // y (a = 2) becomes index 5.
                a += 3;
            }
            if (Math.Abs(x) < EPSILON)
                return;

            // Prepares the animation tool to respond when the model update for this group arrives.
            t_animation.model_was_updated = false;
            t_animation.auto_click_when_model_updated = animate_ggeom.gdef.group_id;
            // The amount is set first, then the animation tool's own apply operation runs in the
            // same batch.
            var operations = new List<KBase> { new KSetAnimation {
                group_id = animate_ggeom.gdef.group_id,
                mask = KSetAnimation.M_SET_AMOUNT,
                varindex = a,
                amount = x,
            }, t_animation.apply_set_animation };
            ExecuteOp.ExecuteOperations(translate, operations, ExecuteOp.BlinkSelected.Ignore);
        }

        public override IEnumerable<PopupMenuItem> ToolMenuCommands(Controller ctrl) {
            // The typed-distance entry is enabled only while a translation drag is in progress.
            return new[] {
                DistanceMenuItem("set distance...", ctrl, current_distance,
                    new RecognizeNumbers.NumberRecognized(OnNumbersRecognized),
                    active: mode == Mode.DragAxis && mask_rotations == 0),
            };
        }

        enum Mode {
            WaitAxis, DragAxis,
        }
        Mode mode;

        const float RULER_SCALE = 1.6f;
    }
}
