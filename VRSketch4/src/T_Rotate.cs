/*
 * Rotates faces, edges, unlocked subgroups or a section plane around a picked center, with an
 * option to make several rotated copies or to split the angle into equal steps. A press in
 * HandleHover starts the drag: GoToStep1 fixes the center, and FindWhatToMove collects what moves,
 * with per-vertex flags. HandleDrag runs HandleStep2 until the first accept fixes an initial
 * direction in ContinueDragAfterAccept. After that, HandleStep3 reads the angle from the cursor on
 * a circular ruler, rebuilds rotation_matrix and previews every copy. On the final accept,
 * HandleAccept calls RotateAccept, which turns the state into T_Move operations for ExecuteOp, and
 * then HandleCancel resets the state. The shared ncopies field means a plain move at 0, that many
 * copies when positive, and an angle divided into that many steps when below -1.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using System.Linq;
using System;


namespace VRSketch4
{
    /// <summary>
    /// Per-drag state lives in instance fields. GoToStep1 sets it, HandleStep2 and HandleStep3
    /// update it, and HandleCancel clears it. The static helpers take their inputs explicitly, so
    /// they can run without a tool instance.
    /// </summary>
    public class T_Rotate : ToolBase
    {
        /// <summary>
        /// moveMat draws the preview when ncopies is 0 and copyMat when copying. blackMat outlines
        /// fully rotated faces. newEdgeMat draws the guide lines when an angle was typed in.
        /// </summary>
        public Material moveMat, copyMat, blackMat;
        public Material newEdgeMat;
        /// <summary>
        /// Prefabs for the single shadow object that stands in for all moving subgroups: the move
        /// one hides the originals, the copy one keeps them visible.
        /// </summary>
        public MeshFilter groupsMoveMeshPrefab, groupsCopyMeshPrefab;
        /// <summary>
        /// In step 2, rotate2Prefab or rotate2CopyPrefab is shown at a valid direction and
        /// rotate2DisabledPrefab while the cursor is still on the center. copyIcon serves as the
        /// hover pointer when copying by default and as the icon of the "Rotate copy" operation.
        /// </summary>
        public O_Pointer rotate2Prefab, rotate2DisabledPrefab, rotate2CopyPrefab, copyIcon;

        /// <summary>
        /// Set at the rotation center in GoToStep1; its position is the center passed to the loop
        /// overlays.
        /// </summary>
        InputPoint start_input_point;
        InputPoint rotation_initial_input_point;
        /// <summary>
        /// Center of rotation; it also becomes frame.p1 in HandleStep3.
        /// </summary>
        Vector3d source_position;
        /// <summary>
        /// Vector from the center to the cursor in step 2. Zero means no usable direction yet, so
        /// an accept does not advance.
        /// </summary>
        Vector3d rotation_initial_vector;
        /// <summary>
        /// Once true, HandleDrag runs HandleStep3 instead of HandleStep2, and the wheel changes
        /// copy counts instead of toggling.
        /// </summary>
        bool rotation_initial_vector_picked;
        /// <summary>
        /// point_moves holds one flag per vertex in EnumVertices order: the outer loop first, then
        /// each hole in turn for a face, or two flags for an edge.
        /// </summary>
        internal struct MoveFaceOrEdge { internal FaceEdgeDefinition fedef; internal bool[] point_moves; };
        List<MoveFaceOrEdge> move_faces_or_edges;
        List<GroupGeometry> move_subgroups;
        /// <summary>
        /// Rotation by the current angle around source_position; in step mode it is a single step,
        /// and copy i gets it applied i times.
        /// </summary>
        Matrix4x4d rotation_matrix;
        /// <summary>
        /// True when the drag started with a selection, so RotateAccept uses the KeepSelected form
        /// of the apply operation.
        /// </summary>
        bool keep_selected;
        /// <summary>
        /// 0 is a plain move, and n &gt; 0 makes n copies at 1..n times the angle. -n with n &gt;=
        /// 2 divides the angle into n steps and also makes n copies. The value -1 behaves as one
        /// copy.
        /// </summary>
        int ncopies;
        /// <summary>
        /// False for section planes, which makes ChangeNCopies a no-op and keeps ncopies at 0.
        /// </summary>
        bool can_ever_copy;
        /// <summary>
        /// Hover-time choice between moving and copying, remembered across drags by HandleCancel.
        /// </summary>
        bool default_will_be_copy;
        /// <summary>
        /// Non-null while rotating a section plane; geometry lists are then ignored and the plane's
        /// own handle methods are called instead.
        /// </summary>
        T_SectionPlane.SelectSectionPlane drag_section_plane;

        int groups_shadows_hidden;   // <0: neither; 0: showing copies; 1: hiding moved geometry
        /// <summary>
        /// The first entry comes from TransferTemporarilyGroups; HandleStep3 clones it so that each
        /// copy has its own shadow.
        /// </summary>
        List<GameObject> groups_shadows;

        /// <summary>
        /// Bounds applied by the scroll wheel; a count picked from the menu digits is not clamped
        /// by these.
        /// </summary>
        const int NCOPIES_MIN = -100;
        const int NCOPIES_MAX = 100;

        /*** Global Overlay options ***/
        ToolBase.IgnoreSnaps ignore_snaps;

        /*** Rotation step1: Angle options ***/
        double current_angle;
        /// <summary>
        /// Zero means the angle follows the cursor, so typing 0 cannot fix an angle.
        /// </summary>
        double fixed_angle;      // angle entered manually
        /// <summary>
        /// Set by menu commands and typed angles so the next HandleStep2 tries to accept the
        /// current direction at once and jump to step 3.
        /// </summary>
        bool force_step3;

        /*** Rotation step2: Ruler orientation options ***/
        CircularRuler.RulerOrientation ruler_orientation;
        /// <summary>
        /// Computed once, when the direction is accepted; entry 0 is the ruler's starting plane.
        /// </summary>
        AffineSpace.Plane[] snap_ruler_to_planes;
        /// <summary>
        /// Ruler plane kept from frame to frame when no better plane is found, and compared against
        /// to trigger a haptic pulse on change.
        /// </summary>
        AffineSpace.Plane previous_plane;

        /*** Angle tracking options ***/
        double old_angle;
        /// <summary>
        /// Angle of the previous frame, compared to give a haptic pulse only when the snapped angle
        /// changes.
        /// </summary>
        double old_angle_for_haptics;

        /// <summary>
        /// Each switch to this tool starts in move mode, not copy mode.
        /// </summary>
        public override void SwitchToToolOnController(BaroqueUI.Controller ctrl)
        {
            default_will_be_copy = false;
        }

        /// <summary>
        /// Also runs after every accept through the finally in HandleAccept. It restores hidden
        /// geometry and drops the drag state. Outside section-plane drags it also makes the next
        /// hover default to copying if this drag copied.
        /// </summary>
        protected override void HandleCancel()
        {
            move_faces_or_edges = null;
            move_subgroups = null;
            ShowAllGeometry();
            ToolBase.RemoveTextOnControllers();
            start_input_point = null;
            rotation_initial_input_point = null;
            snap_ruler_to_planes = null;
            previous_plane = null;

            if (drag_section_plane != null)
                drag_section_plane.MoveHandleCancel();
            else
                default_will_be_copy = (ncopies != 0);
        }

        /// <summary>
        /// Runs each frame while not dragging: it finds and snaps the hovered item, shows the hint
        /// and the pointer (the copy icon when copying), and tints or flashes what would be
        /// rotated. A press starts the drag only if GoToStep1 finds something to rotate.
        /// </summary>
        protected override bool HandleHover(BaroqueUI.Controller ctrl)
        {
            ProcessDefaultControllerWheelOnHover(ctrl);

            bool selected = ToolBase.selection.HasSelection();

            int ignore = 160;
            if (!selected) ignore |= 256;   // if no initial selection
            var closest = ToolBase.FindClosest(ctrl, ignore);

            ToolBase.AutoAdjust(ref closest, new ToolBase.AdjustOpt { hovering = true, follow_ctrl = ctrl }, null, null);

            string rotate_hint = "rotate ";
            ToolBase.CustomHintAndInputPoint(ctrl, closest, selected ? rotate_hint + "selection" : closest.GetText(rotate_hint), null);

            // The copy default is dropped when the hovered item can never be copied, that is, a
            // section plane.
            bool default_is_copy = default_will_be_copy && CanEverCopy(closest);

            // With a selection, the copy intent is shown by recoloring the selection overlay, but
            // only if another color has not already replaced the normal one this frame.
            if (selected && default_is_copy)
            {
                if (ToolBase.overlay_selection_color == Selection.SELECTION_COLOR)
                    ToolBase.overlay_selection_color = Selection.ADD_COLOR;
            }
            // With no selection, the hovered item itself is flashed, in the add color when
            // copying.
            if (!selected)
            {
                Color c = default_is_copy ? Selection.ADD_COLOR : Selection.SELECTED_COLOR;
                FlashFlat(ctrl, closest, c);
            }

            closest.FlashSnatchIcon(true);

            O_Pointer icon = default_is_copy ? copyIcon : GetComponent<GrayTool>().toolPrefab;
            ToolBase.OverlayPointer(closest.GetPoint(), ToolBase.GetRotConstrained(ctrl, closest.GetSubspace()), icon, O_Pointer.EMirror.None);

            ///////////////////////////////////////////////////////////////////
            return ToolBase.PressDown(ctrl)
                && GoToStep1(closest, selected, default_is_copy);
        }

        /// <summary>
        /// Vertices of every non-subgroup item in the selection, or of the hovered item alone,
        /// become border points; unlocked subgroups are collected whole and locked ones are
        /// skipped. Each face and edge that the BVH finds near those points gets one flag per
        /// vertex telling whether it coincides, within EPSILON2 squared distance, with a border
        /// point. For example, one edge of a square face gives the edge [T,T] and the face two true
        /// flags at those corners, since other faces sharing the edge move partially too.
        /// </summary>
        internal static void FindWhatToMove(Selection.Select closest,
                                            out List<MoveFaceOrEdge> move_faces_or_edges,
                                            out List<GroupGeometry> move_subgroups)
        {
            move_subgroups = new List<GroupGeometry>();
            var border_ps = new List<Vector3d>();
            foreach (var s in ToolBase.selection.SelectionOrSingle(closest))
            {
                if (!s.IsSubgroup(false))
                    border_ps.AddRange(s.EnumVertices());
                else if (!s.IsLocked())
                    move_subgroups.Add(((Selection.SelectGroup)s).topggeom);
            }

            move_faces_or_edges = new List<MoveFaceOrEdge>();
            // One buffer reused for every face; ToArray gives each MoveFaceOrEdge its own array.
            var point_moves = new List<bool>();
            // The BVH access is held only for the query and this loop, and released when the using
            // block ends.
            using (var bvh = ToolBase.selection.geometry.WaitBVHAccess())
            {
                var facesedges = bvh.AllCurrentFacesAndEdgesNear(border_ps);
                foreach (var fedef in facesedges)
                {
                    if (fedef is FaceDefinition)
                    {
                        var fdef = (FaceDefinition)fedef;
                        int nmoves = 0;
                        point_moves.Clear();
                        foreach (var p in fdef.EnumVertices())
                        {
                            bool issel = false;
                            // Each vertex is checked against every border point, so the cost grows
                            // with vertices times border points.
                            foreach (var bp in border_ps)
                                if (Vector3d.Distance2(p, bp) < EPSILON2)
                                { issel = true; nmoves++; break; }
                            point_moves.Add(issel);
                        }
                        // Faces near the border points but touching none of them are not moved.
                        if (nmoves == 0)
                            continue;
                        move_faces_or_edges.Add(new MoveFaceOrEdge { fedef = fdef, point_moves = point_moves.ToArray() });
                    }
                    else if (fedef is EdgeDefinition)
                    {
                        var edef = (EdgeDefinition)fedef;
                        bool m0 = false, m1 = false;
                        foreach (var bp in border_ps)
                        {
                            m0 |= Vector3d.Distance2(edef.v1, bp) < EPSILON2;
                            m1 |= Vector3d.Distance2(edef.v2, bp) < EPSILON2;
                        }
                        // An edge is kept if either end moves; the flags say which.
                        if (m0 || m1)
                            move_faces_or_edges.Add(new MoveFaceOrEdge
                            { fedef = edef, point_moves = new bool[] { m0, m1 } });
                    }
                }
            }
        }

        /// <summary>
        /// Returns false only when the target is not a section plane and nothing is movable, in
        /// which case the press does not start a drag. ChangeNCopies runs last because it needs
        /// can_ever_copy set; since no direction is picked yet, it shows no text and hides nothing.
        /// </summary>
        bool GoToStep1(Selection.Select closest, bool selected, bool default_is_copy)
        {
            source_position = closest.GetPoint();
            // Snaps to ignore are taken at the center and reused by step 2's AutoAdjust.
            ignore_snaps = ToolBase.IgnoreSnaps.AtPoint(source_position);



            /*** Find what to move ***/
            List<MoveFaceOrEdge> move_faces_or_edges;
            List<GroupGeometry> move_subgroups;
            FindWhatToMove(closest, out move_faces_or_edges, out move_subgroups);

            // A section plane starts a drag even though the geometry lists are empty.
            drag_section_plane = null;
            if (closest is T_SectionPlane.SelectSectionPlane)
                drag_section_plane = (T_SectionPlane.SelectSectionPlane)closest;
            else if (move_faces_or_edges.Count == 0 && move_subgroups.Count == 0)
                return false;

            start_input_point = new InputPoint(selection);
            start_input_point.SetPosition(closest, null);
            this.move_subgroups = move_subgroups;
            this.move_faces_or_edges = move_faces_or_edges;
            rotation_initial_vector_picked = false;
            rotation_initial_vector = Vector3d.zero;
            keep_selected = selected;
            ncopies = 0;
            current_angle = 0.0;
            fixed_angle = 0.0;
            force_step3 = false;
            can_ever_copy = CanEverCopy(closest);

            ChangeNCopies(default_is_copy ? 1 : 0, false);
            return true;
        }

        bool CanEverCopy(Selection.Select closest)
        {
            /*** Section planes can never be copied ***/
            return !(closest is T_SectionPlane.SelectSectionPlane);
        }

        /// <summary>
        /// During a drag before the direction is picked, the wheel only toggles between 0 and 1
        /// copy. After that it steps ncopies through 0 into negative values: from 1, down gives 0
        /// (move), then -1 ("1 copy"), then -2 ("2 steps"). Outside a drag it flips the hover
        /// default.
        /// </summary>
        protected override void MoveScrollWheel(bool up)
        {
            if (CurrentlyUsingThisTool)
            {
                int new_ncopies = ncopies;

                if (!rotation_initial_vector_picked)
                    new_ncopies = new_ncopies == 0 ? 1 : 0;   // toggle copying or not copying, toggle undecided
                else
                {
                    if (up && new_ncopies < NCOPIES_MAX) new_ncopies++;
                    if (!up && new_ncopies > NCOPIES_MIN) new_ncopies--;
                }

                ChangeNCopies(new_ncopies, false);
            }
            else
            {
                default_will_be_copy = !default_will_be_copy;
            }
        }

        /// <summary>
        /// step3 is passed by menu commands so that changing copies also pushes the drag past step
        /// 2 with the current direction.
        /// </summary>
        void ChangeNCopies(int n, bool step3)
        {
            if (!can_ever_copy)
                return;

            this.ncopies = n;
            UpdateTextOnControllers();
            HideOrShowTemporarily();

            if (step3) force_step3 = true;
        }

        /// <summary>
        /// Shows no text until the direction is picked. Counts below -1 are shown as steps, for
        /// example -3 as "3 steps"; -1 and 1 both read as one copy.
        /// </summary>
        void UpdateTextOnControllers()
        {
            if (!can_ever_copy)
            {
                RemoveTextOnControllers();
                return;
            }

            string s;
            if (!rotation_initial_vector_picked)
                s = null;
            else if (ncopies == 0)
                s = "no\ncopy";
            else if (ncopies == 1 || ncopies == -1)
                s = "<size=180>1</size>\ncopy";
            else if (ncopies > 1)
                s = string.Format("<size=180>{0}</size>\n<size=90>copies</size>", ncopies);
            else
                s = string.Format("<size=180>{0}</size>\n<size=90>steps</size>", -ncopies);
            SetTextOnControllersWithWheel(s);
        }


        protected override bool DragClickBothControllers()
        {
            /* Until the first rotation vector is picked with secondary controller, rotation loads *only* the other controller (hooked on the ruler) */
            return !rotation_initial_vector_picked;
        }

        protected override string GetStatToolName()
        {
            if (drag_section_plane != null)
                return "T_RotateSectionPlane";
            else
                return "T_Rotate";
        }

        /// <summary>
        /// The same drag handles both phases; ContinueDragAfterAccept moves it from step 2 to step
        /// 3.
        /// </summary>
        protected override void HandleDrag(BaroqueUI.Controller follow_ctrl,
                                           BaroqueUI.Controller other_ctrl = null)
        {
            if (!rotation_initial_vector_picked)
                HandleStep2(follow_ctrl);
            else
                HandleStep3(follow_ctrl, other_ctrl);
        }

        /// <summary>
        /// The shadow objects are destroyed before the base method restores the hidden geometry.
        /// </summary>
        void ShowAllGeometry()
        {
            if (groups_shadows != null)
            {
                foreach (var gob in groups_shadows)
                    DestroyExtensions.DestroyGameObjectImmediate(gob);
                groups_shadows = null;
            }

            ToolBase.ShowAllGeometry();
        }

        /// <summary>
        /// Creates one shadow object for all moving subgroups; with no subgroups, groups_shadows
        /// stays as it was.
        /// </summary>
        void TransferTemporarilyGroups(MeshFilter groups_prefab, bool hide)
        {
            if (move_subgroups.Count > 0)
            {
                GameObject gob = TransferTemporarilyAllContent(move_subgroups, groups_prefab, 100000, hide);
                if (gob != null)
                    groups_shadows = new List<GameObject> { gob };
            }
        }

        /// <summary>
        /// Does nothing before the direction is picked. groups_shadows_hidden records the current
        /// mode, so the rebuild happens only on a switch. Copying keeps the originals visible with
        /// copy-colored shadows. Moving hides the moved faces and edges, except their fixed
        /// vertices, and hides the group originals.
        /// </summary>
        void HideOrShowTemporarily()
        {
            if (rotation_initial_vector_picked)
            {
                if (this.ncopies != 0)
                {
                    if (groups_shadows_hidden != 0)
                    {
                        ShowAllGeometry();
                        TransferTemporarilyGroups(groupsCopyMeshPrefab, false);
                        groups_shadows_hidden = 0;
                    }
                }
                else
                {
                    if (groups_shadows_hidden != 1)
                    {
                        ShowAllGeometry();
                        HashSet<FaceEdgeDefinition> hidden_set = new HashSet<FaceEdgeDefinition>();
                        foreach (var moveme in move_faces_or_edges)
                        {
                            hidden_set.Add(moveme.fedef);
                            HideTemporarilyIgnoreVertices(moveme.fedef, moveme.point_moves);
                        }
                        HideTemporarily(hidden_set);
                        TransferTemporarilyGroups(groupsMoveMeshPrefab, true);
                        groups_shadows_hidden = 1;
                    }
                }
            }
        }

        /// <summary>
        /// Lazy sequence of candidate ruler planes. It first gives faces of the start selection
        /// whose plane contains the line through the center along the initial vector. It then gives
        /// planes through the center with normal cross(vector, axis), for axes[1], axes[2] and
        /// axes[0] in that order, because dir % 3 maps 1, 2, 3 to 1, 2, 0. An axis parallel to the
        /// vector gives no plane.
        /// </summary>
        IEnumerable<AffineSpace.Plane> ComputeSnapRulerToPlanes()
        {
            /* Planes that could be preferred for the snap ruler to align on */

            var fegeoms = start_input_point.single_selection.GetAbstractGeometries(true);
            if (fegeoms != null)
            {
                var source_line = new AffineSpace.Line(source_position, rotation_initial_vector.normalized);

                /* Start by planes passing by both source_position and rotation_initial_vector, and part of the source selection */
                foreach (var fegeom in fegeoms)
                    if (fegeom is FaceGeometry)
                    {
                        var plane = ((FaceGeometry)fegeom).GetLocalPlane();
                        if (plane.Contains(source_line))
                            yield return plane;
                    }
            }

            /* Then planes tangent to source_position, perpendicular to one of the x, y, and z directions */
            int dir = 1;
            while (dir <= 3)
            {
                Vector3d axis = ToolBase.model.axes[dir % 3];
                Vector3d normal = Vector3d.Cross(rotation_initial_vector, axis);
                if (normal.sqrMagnitude < EPSILON2)
                { /* not significant */ }
                else
                    yield return AffineSpace.Plane.FromPointAndNormal(source_position, normal.normalized);
                dir++;
            }
        }

        /// <summary>
        /// The first accept with a non-zero direction does not end the drag. It fixes the
        /// direction, builds the ruler planes, starts the ruler on the first one, resets angle
        /// tracking and returns true to continue into step 3. Any other accept returns false, which
        /// ends the drag.
        /// </summary>
        protected override bool ContinueDragAfterAccept(BaroqueUI.Controller follow_ctrl,
                                                        BaroqueUI.Controller other_ctrl = null)
        {
            if (!rotation_initial_vector_picked && rotation_initial_vector != Vector3d.zero)
            {
                rotation_initial_vector_picked = true;
                rotation_initial_input_point = new InputPoint(selection);
                rotation_initial_input_point.SetPosition(source_position + rotation_initial_vector);
                snap_ruler_to_planes = ComputeSnapRulerToPlanes().ToArray();
                previous_plane = snap_ruler_to_planes[0];
                ruler_orientation.SetOrientation(snap_ruler_to_planes[0].normal, rotation_initial_vector);
                old_angle = 0.0;
                old_angle_for_haptics = 0.0;

                // -1 matches neither mode, so the next call always builds the hidden or shadow
                // state for the current ncopies.
                groups_shadows_hidden = -1;
                HideOrShowTemporarily();
                UpdateTextOnControllers();
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Compares squared distances, so the threshold is EPSILON in plain distance.
        /// </summary>
        bool FarEnough(Selection.Select closest)
        {
            return Vector3d.Distance2(closest.GetPoint(), source_position) > EPSILON2;
        }

        /// <summary>
        /// The forced path runs when a menu command or typed angle asked for step 3. If the current
        /// direction can be accepted, this frame goes straight to HandleStep3. Otherwise the
        /// request and any typed angle are dropped.
        /// </summary>
        void HandleStep2(BaroqueUI.Controller follow_ctrl)
        {
            /* rotation_initial_vector is not selected yet.  The cursor picks the
             * initial direction, starting from the center of rotation.
             */
            if (force_step3)
            {
                if (ContinueDragAfterAccept(follow_ctrl))
                    if (rotation_initial_vector_picked)
                    {
                        HandleStep3(follow_ctrl);
                        return;
                    }
                fixed_angle = 0.0;
                force_step3 = false;
            }

            var closest = ToolBase.FindClosest(follow_ctrl, 64);
            // Gives AutoAdjust the center as the origin for distance snapping.
            var adjopt = new ToolBase.AdjustOpt
            {
                follow_ctrl = follow_ctrl,
                fixed_distance_origin = source_position,
                ignore_snaps = ignore_snaps,
            };
            ToolBase.AutoAdjust(ref closest, adjopt, start_input_point, null);

            if (FarEnough(closest))
            {
                ToolBase.CustomHintSticky(follow_ctrl, closest, "initial direction");
                ToolBase.OverlayEdgeForAlignment(closest.GetPoint(), source_position, THICK_LINE);
                // The direction is taken from the snapped cursor, so it can follow snaps on
                // geometry.
                rotation_initial_vector = closest.GetPoint() - source_position;
                // The pointer is turned to face back toward the center.
                var rot = Quaternion.LookRotation(-(Vector3)rotation_initial_vector);
                ToolBase.OverlayPointer(closest.GetPoint(), rot,
                    ncopies == 0 ? rotate2Prefab : rotate2CopyPrefab, O_Pointer.EMirror.None);
                FlashFlat(follow_ctrl, closest, Selection.SELECTION_COLOR);
            }
            else
            {
                ToolBase.CustomHint(follow_ctrl, "↔ pick initial direction", false, false);
                ToolBase.OverlayPointer(closest.GetPoint(), ToolBase.GetRot(follow_ctrl), rotate2DisabledPrefab, O_Pointer.EMirror.None);
                // Reset to zero so a release near the center cannot accept a degenerate direction,
                // and the "enter angle" menu stays disabled.
                rotation_initial_vector = Vector3d.zero;
            }
            closest.FlashSnatchIcon(false);

            if (ncopies != 0 && ToolBase.overlay_selection_color == Selection.SELECTION_COLOR)
                ToolBase.overlay_selection_color = Selection.ADD_COLOR;
        }

        /// <summary>
        /// Instance form that fills in the copy mode from ncopies and the center from
        /// start_input_point.
        /// </summary>
        void OverlayRotLoop(O_InstancedEdges oi_thick, O_InstancedEdges oi_thin,
                            IEnumerable<Vector3d> loop, MoveFaceOrEdge move_face, in Matrix4x4d mat,
                            ref int ii)
        {
            OverlayRotLoop(oi_thick, oi_thin, loop, move_face, in mat,
                ref ii, ncopies != 0, start_input_point.GetPosition());
        }

        /// <summary>
        /// ii is the running offset into point_moves and advances by the loop length, so the outer
        /// loop and then each hole read their own flags. Only moved vertices are transformed; thin
        /// lines link the transformed center to them. The loop is closed, starting with the edge
        /// from the last vertex to the first. For a square with flags [T,T,F,F], copying draws only
        /// edge 0-1, while moving draws all four edges, joining moved to fixed corners.
        /// </summary>
        internal static void OverlayRotLoop(
            O_InstancedEdges oi_thick, O_InstancedEdges oi_thin,
            IEnumerable<Vector3d> loop, MoveFaceOrEdge move_face, in Matrix4x4d mat,
            ref int ii, bool copying, Vector3d center)
        {
            var ploop = loop.ToArray();
            center = mat.MultiplyPoint(center);

            for (int i = 0; i < ploop.Length; i++)
                if (move_face.point_moves[ii + i])
                {
                    /* first overlay the edges from the rotated center to each moved point */
                    var p = ploop[i];
                    p = mat.MultiplyPoint(p);
                    ploop[i] = p;
                    ToolBase.OverlayEdge(oi_thin, center, p);
                }

            int j = ploop.Length - 1;       // the edge (j, i)
            for (int i = 0; i < ploop.Length; i++)
            {
                bool black = true;
                if (copying)
                {
                    /* when copying, only the edges whose both ends move are drawn */
                    bool a = move_face.point_moves[ii + j];
                    bool b = move_face.point_moves[ii + i];
                    black = a && b;
                }
                if (black)
                    ToolBase.OverlayEdge(oi_thick, ploop[j], ploop[i]);
                j = i;
            }
            ii += ploop.Length;
        }

        /// <summary>
        /// Transforms every point whatever its flags, since it is used only for fully moved faces,
        /// and still advances ii by the loop length.
        /// </summary>
        static FaceDefinition.Loop ShiftLoop(FaceDefinition.Loop loop, in Matrix4x4d delta,
                                             ref int ii)
        {
            var r = new Vector3d[loop.Length];
            int i = ii;
            int j = 0;
            for (int k = 0; k < loop.Length; k++)
            {
                var p = loop[k];
                p = delta.MultiplyPoint(p);
                r[j++] = p;
                i++;
            }
            ii = i;
            return new FaceDefinition.Loop(r, null, null);
        }

        /// <summary>
        /// Builds a stand-alone preview face: the outer loop and holes are transformed, and the
        /// normal is rotated with MultiplyVector. The plane passes through the first rotated point,
        /// with id 0 and the default material on both sides.
        /// </summary>
        internal static FaceDefinition GetRotatedFace(FaceDefinition source_face, in Matrix4x4d cdelta)
        {
            int ii = 0;     // index in point_moves
            var loop = ShiftLoop(source_face.loop, cdelta, ref ii);
            FaceDefinition.Loop[] holes = null;
            if (source_face.holes != null)
            {
                holes = new FaceDefinition.Loop[source_face.holes.Length];
                for (int i = 0; i < source_face.holes.Length; i++)
                    holes[i] = ShiftLoop(source_face.holes[i], cdelta, ref ii);
            }
            var norm = source_face.plane.normal;
            norm = cdelta.MultiplyVector(norm);
            AffineSpace.Plane plane = AffineSpace.Plane.FromPointAndNormal(loop[0], norm);
            SourceMaterial front = ToolBase.model.materials.GetDefaultMaterial();
            return new FaceDefinition(0, loop, holes, plane, front, front);
        }

        /// <summary>
        /// Each frame it picks a ruler plane, measures or snaps the angle, and draws the ruler and
        /// guides. It then builds rotation_matrix and previews every copy or step, and positions
        /// the group shadows.
        /// </summary>
        void HandleStep3(BaroqueUI.Controller ctrl,
                         BaroqueUI.Controller other_ctrl = null)
        {
            // The selection overlay is hidden during step 3 because the preview shows the moved
            // geometry.
            ToolBase.overlay_selection_color = Color.clear;

            /* rotation_initial_vector and ruler_orientation are selected.
             * The cursor position determines the angle.
             */
            var closest = ToolBase.FindClosest(ctrl, 64);
            Vector3d closest_point = closest.GetPoint();

            // A typed angle disables plane snapping; otherwise a plane from the candidates aligned
            // with the hovered item is used, or null if none fits.
            var newplane = fixed_angle != 0.0 ? null
                : CircularRuler.FindCommonPlaneToAlignTo(snap_ruler_to_planes, closest, previous_plane);
            bool can_snap = (newplane != null);
            bool snapped = false;

            if (newplane != null)
            {
                if (newplane != previous_plane)
                {
                    previous_plane = newplane;
                    // A haptic pulse marks each switch to another ruler plane; with no match the
                    // previous plane is kept.
                    SendHapticPulse(ctrl, false);
                }
            }
            else
                newplane = previous_plane;

            AngleFrame frame;
            frame.p1 = this.source_position;

            /* Make sure to take into account the direction info */
            closest_point = closest.GetPoint();
            // The angle is measured from the cursor projected into the ruler plane.
            Vector3d cp = newplane.ProjectPointInside(closest_point);

            /* Overlay the ruler */
            this.ruler_orientation.SetOrientation(newplane.normal, rotation_initial_vector);
            // The returned ruler size is also the snapping radius and the minimum length of the
            // drawn direction lines.
            var rsize_f = CircularRuler.OverlayRuler(frame.p1, this.ruler_orientation, 0.2f);
            var v_initial = rotation_initial_vector;
            // A short initial direction is drawn out to the ruler radius: with radius 0.2 and a
            // vector of length 0.05, it is scaled by 4.
            if (v_initial.sqrMagnitude < (double)rsize_f * rsize_f)
                v_initial *= rsize_f / v_initial.magnitude;
            ToolBase.OverlayEdgeForAlignment(source_position + v_initial, source_position, THICK_LINE,
                                             false, false);

            double closest_distance = Vector3d.Distance(frame.p1, cp);
            CheckFinite.Check(closest_distance);
            // SignedAngleInFrame measures the signed angle of a point around the axis, from v_x towards
            // v_y, in the frame set up here.
            frame.v_x = ruler_orientation.start;
            frame.v_y = Vector3d.Cross(ruler_orientation.axis, ruler_orientation.start);
            double angle;
            Quaterniond rot;
            // Only the sign of a typed angle comes from the cursor: with a typed 30 and the cursor
            // at -50°, the angle becomes -30. The guide runs along the rotated start for at least
            // the ruler radius, or further if the cursor projects beyond it. A thin line then goes
            // to the cursor.
            if (fixed_angle != 0.0)
            {
                /* If an angle is entered manually, just use it rather than recomputing */
                angle = fixed_angle;
                /* override the projected point */
                cp = closest_point;
                closest = closest.GiveUpSelection(closest_point);
                if (SignedAngleInFrame(cp, ref frame) < -1e-5) angle = -angle;
                rot = Quaterniond.AngleAxis(angle, ruler_orientation.axis);
                CheckFinite.Check(rot);
                var dest = (rot * ruler_orientation.start).normalized;
                double p = Vector3d.Dot(dest, cp - frame.p1);
                p = Math.Max(p, rsize_f);
                dest *= p;
                ToolBase.OverlayEdge(frame.p1, frame.p1 + dest, newEdgeMat, THICK_LINE);
                ToolBase.OverlayEdge(frame.p1 + dest, cp, newEdgeMat, 0.0f);
            }
            else if (closest_distance < EPSILON)
            {
                angle = 0.0;
                rot = Quaterniond.identity;
            }
            else
            {
                string hint = "rotate";
                // Inside the ruler radius, and only if a plane could be snapped, the angle rounds
                // to 15° within two thirds of the radius and to 5° beyond. A raw 37.4° gives
                // round(2.49)*15 = 30° in the inner zone and round(7.48)*5 = 35° in the outer. The
                // point is then moved onto the snapped ray at the same distance, within what the
                // hovered item allows.
                if (closest_distance < rsize_f && can_snap)
                {
                    /* If we're close enough to the center, then snap to 15° or
                     * 5° angles, depending on the distance to the center. */
                    var pl = AffineSpace.Plane.FromPointAndNormal(frame.p1, ruler_orientation.axis);
                    AffineSpace.AffineSubspace subspace = pl;
                    // If the hovered item's subspace cannot meet the ruler plane, the item is
                    // released and only the point is kept.
                    if (!AffineSpace.AffineSubspace.TryIntersect(ref subspace, closest.GetSubspace()))
                        closest = closest.GiveUpSelection(closest_point);

                    angle = SignedAngleInFrame(closest_point, ref frame);
                    double snap = closest_distance < rsize_f * 0.666 ? 15.0 : 5.0;
                    angle = Math.Round(angle / snap) * snap;
                    Vector3d v = (frame.v_x * Math.Cos(angle * Math.PI / 180)
                                  + frame.v_y * Math.Sin(angle * Math.PI / 180));
                    CheckFinite.Check(v);
                    var line = new AffineSpace.Line(frame.p1, v);
                    if (AffineSpace.AffineSubspace.TryIntersect(ref subspace, line))
                    {
                        Vector3d pbar = frame.p1 + v * closest_distance;
                        pbar = subspace.ProjectPointInside(pbar);
                        closest.Adjust(pbar);
                        if (angle != old_angle_for_haptics)
                            SendHapticPulse(ctrl, true);
                        hint = $"rotate by {Math.Abs(angle):F0}°";
                        cp = closest_point = closest.GetPoint();
                        snapped = true;
                    }
                    else
                    {
                        /* This presumably shouldn't happen but just in case */
                        angle = SignedAngleInFrame(cp, ref frame);
                    }
                }
                else
                {
                    angle = SignedAngleInFrame(cp, ref frame);
                }

                if (Vector3d.Distance2(frame.p1, cp) < EPSILON2)
                {
                    /* cp is at the center: the rotation doesn't make sense and
                     * the quaternion would be NaN.  Just set the rotation to identity
                     */
                    angle = 0.0;
                    rot = Quaterniond.identity;
                }
                else
                {
                    ToolBase.CustomHintSticky(ctrl, closest, hint);
                    // The rotation is built from the direction of cp, not from the angle value;
                    // the angle only feeds the text, step division and haptics.
                    rot = Quaterniond.FromToRotationAlongAxis(ruler_orientation.start, cp - frame.p1, ruler_orientation.axis);
                    CheckFinite.Check(rot);
                }
            }

            CheckFinite.Check(angle);
            // Kept for the next frame's haptic comparison.
            old_angle_for_haptics = angle;

            // When the cursor drives the angle, a gray line and a small sphere show any gap
            // between the cursor and the projected or snapped point.
            if (fixed_angle == 0.0)
            {
                /* If no angle is fixed manually, check if closest, snapped, != actual */
                if (Vector3d.Distance2(cp, closest_point) > EPSILON2)
                {
                    Material lineMat = Selection.GetMaterial(Color.gray);
                    ToolBase.OverlayEdge(closest_point, cp, lineMat, 0.0f);
                    ToolBase.OverlayPointer(cp, Quaternion.identity,
                        ToolBase.selection.verySmallSpherePrefab,
                        ncopies == 0 ? moveMat : copyMat, O_Pointer.EMirror.None);
                    closest.FlashSnatchIcon(true);
                }
                else if (snapped || !(closest is Selection.SelectVoid))
                    /* Otherwise, if it is snapping or there is something under
                     * the cursor, flash its icon */
                    closest.FlashSnatchIcon(true);
                else
                    ToolBase.OverlayPointer(closest_point, Quaternion.identity,
                        ToolBase.selection.verySmallSpherePrefab,
                        ncopies == 0 ? moveMat : copyMat, O_Pointer.EMirror.None);

                // A snapped direction line is drawn only out to the ruler radius.
                if (snapped)
                    cp = (cp - frame.p1).normalized * rsize_f + frame.p1;
                ToolBase.OverlayEdgeForAlignment(cp, source_position, THICK_LINE);
            }

            // Kept unsigned as the starting value for the keypad and for RecognizeNumbers.
            current_angle = Math.Abs(angle);

            // In step mode the angle is divided by n, and the step angle (one of n values 360/n
            // apart) nearest old_angle is chosen, then wrapped into [-180, 180]. For n=4 and a
            // total of 120°, the raw step is 30°. With old_angle 100, round(70/90) = 1 gives 120°,
            // and four steps of 120° still total 120° modulo 360. rot is rebuilt from this angle.
            if (ncopies < -1)
            {
                /* Possibly several copies */
                int divisor = -ncopies;
                angle /= divisor;
                double snap = 360.0 / divisor;
                double prev_n_well_finite = Math.Round((old_angle - angle) / snap);
                angle += snap * prev_n_well_finite;
                if (angle > 180.0)
                    angle -= 360.0;
                if (angle < -180.0)
                    angle += 360.0;
                CheckFinite.Check(angle);
                old_angle = angle;
                rot = Quaterniond.AngleAxis(angle, ruler_orientation.axis);
                CheckFinite.Check(rot);
            }

            angle = Math.Abs(angle);    // negative angles don't make sense in the rest

            string angle_as_text;
            // Whole degrees print as "45°" and exact tenths as "22.5°"; anything else, such as
            // 22.53, prints as "~ 22.5°".
            if (Math.Abs(angle - Math.Round(angle)) < EPSILON)
                angle_as_text = string.Format("{0:F0}°", angle);
            else if (Math.Abs(angle * 10.0 - Math.Round(angle * 10.0)) < EPSILON)
                angle_as_text = string.Format("{0:F1}°", angle);
            else
                angle_as_text = string.Format("~ {0:F1}°", angle);

            // In step mode the label shows the step angle times the count, for example "30°×4".
            if (ncopies < -1)
                angle_as_text = string.Format("{0}×{1}", angle_as_text, -ncopies);

            Vector3d hint_shift = rsize_f * 0.02 * ruler_orientation.start;    /* normalized */
            CheckFinite.Check(hint_shift);
            // The label sits slightly off the center, between the start direction and its rotated
            // position.
            var hint_obj = ToolBase.OverlayTextHint(frame.p1 + hint_shift, frame.p1 + rot * hint_shift,
                                                    false, angle_as_text);
            // Clicking the label with the other controller sends the typed value to OnNumberTyped,
            // with the current angle as the base.
            ToolBase.AddClickZone(hint_obj, other_ctrl, OnNumberTyped, current_angle);


            /* Compute the final rotation */
            var rotmat1 = Matrix4x4d.GetTranslationMatrix(-frame.p1);
            var rotmat2 = Matrix4x4d.GetTranslationRotationMatrix(frame.p1, rot);
            this.rotation_matrix = rotmat2 * rotmat1;

            /* Overlay the final move */
            Matrix4x4d cdelta = this.rotation_matrix;

            // Copy i is drawn with rotation_matrix applied i times. In move mode jMax is 0, so the
            // loop still runs once and then stops at the check i < jMax. A section plane gets its
            // handle moved once and nothing else.
            int i = 1;
            int jMax = this.ncopies >= 0 ? this.ncopies : -this.ncopies;
            Material material = ncopies == 0 ? moveMat : copyMat;

            var oi_black = ToolBase.OverlayInstanced<O_InstancedEdges>(
                ToolBase.selection.instancedEdgesPrefab, blackMat, false);
            var oi_edges = ToolBase.OverlayInstanced<O_InstancedEdges>(
                ToolBase.selection.instancedEdgesPrefab, material, false);
            var oi_cylinders = ToolBase.OverlayInstanced<O_InstancedCylinders>(
                ToolBase.selection.instancedCylindersPrefab, material, false);
            var oi_faces = ToolBase.OverlayInstanced<O_InstancedFaces>(
                ToolBase.selection.instancedFacesPrefab, material, false);
            while (true)
            {
                if (drag_section_plane != null)
                {
                    drag_section_plane.MoveHandleDrag(cdelta);
                    break;
                }

                foreach (var move_face in move_faces_or_edges)
                {
                    int ii = 0;     // index in point_moves

                    if (move_face.fedef is FaceDefinition)
                    {
                        FaceDefinition source_face = (FaceDefinition)move_face.fedef;
                        // A face whose vertices all move is drawn as a filled, outlined polygon; a
                        // partly moved face is drawn loop by loop with stretched edges.
                        if (!move_face.point_moves.Contains(false))
                        {
                            /* all points are moved */
                            FaceDefinition face = GetRotatedFace(source_face, cdelta);
                            ToolBase.OverlayGeneralPolygon(oi_faces, oi_black, face);
                        }
                        else
                        {
                            this.OverlayRotLoop(oi_cylinders, oi_edges, source_face.loop.EnumVertices(),
                                                        move_face, cdelta, ref ii);
                            if (source_face.holes != null)
                                for (int h = 0; h < source_face.holes.Length; h++)
                                    this.OverlayRotLoop(oi_cylinders, oi_edges, source_face.holes[h].EnumVertices(),
                                                        move_face, cdelta, ref ii);
                        }
                    }
                    else
                    {
                        IEnumerable<Vector3d> loop = move_face.fedef.EnumVertices();
                        this.OverlayRotLoop(oi_cylinders, oi_edges, loop,
                                                    move_face, cdelta, ref ii);
                    }
                }

                // Each moving subgroup shows its bounds as a transformed box.
                if (move_subgroups.Count > 0)
                {
                    using (var access = selection.geometry.WaitReadAccess())
                    {
                        foreach (var ggeom in move_subgroups)
                        {
                            var source_bounds = access.ComputeBounds(ggeom.gdef.cdef);
                            var b = new NotAlignedBounds(source_bounds, cdelta * ggeom.GetRotatedGDefMatrix(), 0.0);
                            ToolBase.OverlayBoxEdges(oi_cylinders, b);
                        }
                    }

                    if (groups_shadows != null)
                    {
                        // Shadow i-1 belongs to copy i; a new clone of the first shadow is made
                        // only when just one is missing and the first has a mesh.
                        int ii = i - 1;
                        if (ii == groups_shadows.Count
                            && groups_shadows[0].GetComponent<MeshFilter>().sharedMesh != null)
                        {
                            groups_shadows.Add(
                                UnityEngine.Object.Instantiate<GameObject>(groups_shadows[0],
                                                                           groups_shadows[0].transform.parent));
                        }
                        if (ii < groups_shadows.Count)
                        {
                            var p = cdelta.ExtractPosition();
                            var r = cdelta.ExtractRotation();
                            groups_shadows[ii].transform.SetLocalPositionAndRotation(p, r);
                        }
                    }
                }


                if (i < jMax)
                {
                    i++;
                    cdelta = this.rotation_matrix * cdelta;
                }
                else
                {
                    break;
                }
            }

            // Drops shadows left over from frames with more copies than were drawn in this one.
            if (groups_shadows != null)
                while (groups_shadows.Count > i)
                    groups_shadows.Pop().DestroyGameObjectImmediate();
        }

        /// <summary>
        /// If the drag ended before a direction was picked, only the hidden geometry is restored.
        /// The finally makes HandleCancel run even when RotateAccept throws.
        /// </summary>
        protected override void HandleAccept()
        {
            /* finish this operation */

            if (!rotation_initial_vector_picked)
            {
                ShowAllGeometry();
                return;
            }

            try
            {
                RotateAccept();
            }
            finally
            {
                HandleCancel();
            }
        }

        /// <summary>
        /// Builds pick operations in native coordinates from the move flags. Fully moved faces are
        /// picked by id and fully moved edges as new edges. When moving, a partly moved item
        /// becomes the flattened coordinates of its moved vertices. When copying, a partly moved
        /// face gives new edges where both ends move, and a partly moved edge gives nothing.
        /// Subgroups are added last by group id.
        /// </summary>
        internal static List<KBase> PickFacesOrEdgesOrGroups(
            NativeTransform nat, List<MoveFaceOrEdge> move_faces_or_edges,
            List<GroupGeometry> move_subgroups, bool copying)
        {
            var list = new List<KBase>();
            foreach (var face in move_faces_or_edges)
            {
                int face_id = face.fedef.entity_id;
                if (!face.point_moves.Contains(false))
                {
                    /* all points are moved */
                    if (face.fedef is FaceDefinition)
                        list.Add(new T_Move.KPickFace { id = face_id });
                    else
                    {
                        var fdef = face.fedef as EdgeDefinition;
                        if (fdef != null)
                            list.Add(new T_Move.KPickNewEdge { v1 = nat.Point3a(fdef.v1),
                                                               v2 = nat.Point3a(fdef.v2) });
                    }
                    continue;
                }

                if (!copying)
                {
                    var lv = new List<double>();
                    int ii = 0;
                    foreach (var v in face.fedef.EnumVertices())
                    {
                        if (face.point_moves[ii++])
                            lv.AddRange(nat.Point3a(v));
                    }
                    list.Add(new T_Move.KPickVertices { id = face_id, v_list = lv.ToArray() });
                    continue;
                }

                /* The remaining case is copying a face (or one of its holes)
                 * partially.  We generate new edges for the edges whose both
                 * ends move.
                 */
                if (face.fedef is FaceDefinition)
                {
                    var fdef = (FaceDefinition)face.fedef;
                    int ii = 0;
                    int ih = 0;
                    var loop = fdef.loop;
                    // Walks the outer loop and then each hole. ii is advanced by the finished
                    // loop's length so it points at the next loop's flags, and each loop is closed
                    // from its last vertex to its first.
                    while (true) {
                        int jj = loop.Length - 1;
                        for (int j = 0; j < loop.Length; j++)
                        {
                            bool m0 = face.point_moves[ii + jj];
                            bool m1 = face.point_moves[ii + j];
                            if (m0 && m1)
                            {
                                list.Add(new T_Move.KPickNewEdge {
                                    v1 = nat.Point3a(loop[jj]),
                                    v2 = nat.Point3a(loop[j]) });
                            }
                            jj = j;
                        }
                        if (fdef.holes == null || ih >= fdef.holes.Length)
                            break;
                        ii += loop.Length;
                        loop = fdef.holes[ih++];
                    }
                }
            }

            foreach (var ggeom in move_subgroups)
                list.Add(new T_Move.KPickGroup { id = ggeom.gdef.group_id });
            return list;
        }

        /// <summary>
        /// A section plane is handed back to its own accept. A rotation equal to the identity
        /// records nothing. Otherwise the picks, the move with its copy count and the apply
        /// operation run as one batch.
        /// </summary>
        void RotateAccept()
        {
            if (drag_section_plane != null)
            {
                drag_section_plane.MoveHandleAccept();
                return;
            }

            if (rotation_matrix == Matrix4x4d.identity)
                return;

            NativeTransform nat = ExecuteOp.GetNativeGroupTransform();
            var list = PickFacesOrEdgesOrGroups(nat, move_faces_or_edges, move_subgroups, this.ncopies != 0);

            // Step mode -n and copy mode n both ask for n copies.
            int ncopies = this.ncopies >= 0 ? this.ncopies : -this.ncopies;

            BlinkingWhileWaitingOverlays(ncopies);

            /* Register the final move */
            list.Add(new T_Move.KMove { delta = nat.Matrix16a(rotation_matrix), copy = ncopies });
            KApplyGeometry apply;
            if (this.ncopies == 0)
                apply = apply_rotate;
            else
                apply = apply_rotate_copy;
            list.Add(keep_selected ? apply.KeepSelected : apply);

            ExecuteOp.ExecuteOperations(nat, list, ExecuteOp.BlinkSelected.Ignore, null);
        }


        /*** Rotate operation ***/

        KApplyGeometry apply_rotate;
        KApplyGeometry apply_rotate_copy;

        /// <summary>
        /// Both apply operations are built once, named with the move icon or the copy icon.
        /// </summary>
        protected override void InitializeTool()
        {
            apply_rotate = KApplyGeometry.Prebuild("Rotate", GetToolPrefab());
            apply_rotate_copy = KApplyGeometry.Prebuild("Rotate copy", copyIcon.gameObject);
        }

        /// <summary>
        /// Outlines the original faces, edges and groups as being removed, for move mode.
        /// </summary>
        internal static void BlinkingWhileWaitingOverlayMove(List<MoveFaceOrEdge> move_faces_or_edges,
                                                             List<GroupGeometry> move_subgroups,
                                                             Material moveMat)
        {
            foreach (var moveme in move_faces_or_edges)
            {
                if (moveme.fedef is FaceDefinition)
                {
                    var fdef = (FaceDefinition)moveme.fedef;
                    ToolBase.OverlayGeneralPolygonBorder(fdef, moveMat, 0.0f, for_removal: true);
                }
                else
                {
                    IEnumerable<Vector3d> loop = moveme.fedef.EnumVertices();
                    ToolBase.OverlayLoop(loop, moveMat, closed: false, 0.0f, for_removal: true);
                }
            }
            T_Move.BlinkingWhileWaitingOverlaySimpleGroups(move_subgroups, for_removal: true);
        }

        /// <summary>
        /// Same rotated outlines as the live preview, drawn into one edge set with one shared
        /// offset into the flags per item.
        /// </summary>
        internal static void BlinkingWhileWaitingOverlaysNew(O_InstancedEdges oi,
                Matrix4x4d cdelta, bool copying, Vector3d center,
                List<MoveFaceOrEdge> move_faces_or_edges)
        {
            foreach (var move_face in move_faces_or_edges)
            {
                int ii = 0;     // index in point_moves

                if (move_face.fedef is FaceDefinition)
                {
                    FaceDefinition source_face = (FaceDefinition)move_face.fedef;
                    OverlayRotLoop(oi, oi, source_face.loop.EnumVertices(),
                                                move_face, cdelta, ref ii, copying, center);
                    if (source_face.holes != null)
                        for (int h = 0; h < source_face.holes.Length; h++)
                            OverlayRotLoop(oi, oi, source_face.holes[h].EnumVertices(),
                                                move_face, cdelta, ref ii, copying, center);
                }
                else
                {
                    IEnumerable<Vector3d> loop = move_face.fedef.EnumVertices();
                    OverlayRotLoop(oi, oi, loop,
                                                move_face, cdelta, ref ii, copying, center);
                }
            }
        }

        /// <summary>
        /// In move mode the originals are also marked for removal, and the rotated result is drawn
        /// as one copy. Otherwise copy i is drawn after i rotations, together with its group
        /// shadow.
        /// </summary>
        void BlinkingWhileWaitingOverlays(int total_copies)
        {
            if (total_copies == 0)
            {
                BlinkingWhileWaitingOverlayMove(move_faces_or_edges, move_subgroups, moveMat);
                total_copies = 1;
            }
            Matrix4x4d cdelta = this.rotation_matrix;
            var material = ncopies == 0 ? moveMat : copyMat;

            var oi = ToolBase.OverlayInstanced<O_InstancedEdges>(
                ToolBase.selection.instancedEdgesPrefab, material, false);

            for (int i = 1; i <= total_copies; i++)
            {
                BlinkingWhileWaitingOverlaysNew(oi, cdelta, ncopies != 0, start_input_point.GetPosition(),
                                                move_faces_or_edges);
                T_Move.BlinkingWhileWaitingOverlayGroups(move_subgroups, groups_shadows,
                                                         i, (Matrix4x4)cdelta);
                cdelta = this.rotation_matrix * cdelta;
            }
        }


        /// <summary>
        /// RecognizeNumbers combines the operation, the current angle and the typed value into
        /// fixed_angle. A non-zero result forces step 3 so it is applied at once.
        /// </summary>
        void OnNumberTyped(char operation, double value1)
        {
            RecognizeNumbers.Apply(operation, current_angle, value1, out fixed_angle);
            if (fixed_angle != 0.0)
                force_step3 = true;
        }

        /// <summary>
        /// During a copyable drag, the digit menu sets the count but keeps the sign, so step mode
        /// stays in step mode. "divide angle in steps" turns 5 into -5 and -5 into 5, and any of
        /// -1, 0 or 1 into -2. Outside a drag only the hover default is offered. "enter angle"
        /// needs a drag with a non-zero direction.
        /// </summary>
        public override IEnumerable<PopupMenuItem> ToolMenuCommands(BaroqueUI.Controller ctrl)
        {
            bool enable_all = CurrentlyUsingThisTool;

            var result = new List<PopupMenuItem>();
            if (enable_all && can_ever_copy)
            {
                int[][] digits = new int[][]{
                    new int[]{ 1, 2, 3, 4, 5, 6, 7, 8, },
                    new int[]{ 9, 10, 12, 15, 16, 18, 20, 24, },
                    new int[]{ 25, 27, 30, 32, 36, 40, 45, 48, },
                };
                AddDigitsMenu(result, "number of copies", digits,
                              ncopies >= 0 ? ncopies : -ncopies, n =>
                {
                    if (ncopies < 0)
                        n = -n;
                    ChangeNCopies(n, step3: true);
                });
                result.Add(new PopupMenuItem(
                    "divide angle in steps", PopupMenuItem.CheckedIf(ncopies < -1), () =>
                    {
                        int n = -ncopies;
                        if (ncopies >= -1 && ncopies <= 1)
                            n = -2;
                        ChangeNCopies(n, step3: true);
                    }));
                result.Add(PopupMenuItem.separator);
            }
            if (!enable_all)
            {
                result.Add(new PopupMenuItem("copy", PopupMenuItem.BulletIf(default_will_be_copy),
                                             () => default_will_be_copy = true));
                result.Add(new PopupMenuItem("rotate without copy", PopupMenuItem.BulletIf(!default_will_be_copy),
                                             () => default_will_be_copy = false));
            }
            else
            {
                result.Add(new PopupMenuItem("copy", PopupMenuItem.BulletIf(ncopies != 0),
                                             PopupMenuItem.ActionIf(can_ever_copy, () => ChangeNCopies(ncopies == 0 ? 1 : ncopies, step3: true))));
                result.Add(new PopupMenuItem("rotate without copy", PopupMenuItem.BulletIf(ncopies == 0),
                                             () => ChangeNCopies(0, step3: true)));
            }
            result.Add(new PopupMenuItem("enter angle...",
                PopupMenuItem.ActionIf(CurrentlyUsingThisTool && this.rotation_initial_vector != Vector3d.zero,
                    () => { VRSketch4.Dialog.DistanceKeypad.OpenKeypad(ctrl, 0.1f, current_angle, OnNumberTyped); })));
            return result;
        }


        /* since we draw in the plane orthogonal to the rotation axis anyway, we can leave the rotation axis alone */
        struct AngleFrame
        {
            /// <summary>
            /// p1 is the center, and v_x and v_y are the axes in which the angle is measured.
            /// </summary>
            public Vector3d v_x, p1, v_y;
        }
        /// <summary>
        /// Returns degrees in (-180, 180] from the point's coordinates along v_x and v_y: a point
        /// along v_x gives 0 and one along v_y gives 90.
        /// </summary>
        static double SignedAngleInFrame(Vector3d closest_point, ref AngleFrame frame)
        {
            double x = Vector3d.Dot(frame.v_x, closest_point - frame.p1);
            double y = Vector3d.Dot(frame.v_y, closest_point - frame.p1);
            /* atan2 is okay even if source_position == closest_point */
            double angle = Math.Atan2(y, x);
            angle *= 180.0 / Math.PI;
            return angle;
        }
    }
}
