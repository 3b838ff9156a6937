/*
 * A tool that lets the user build a path out of edges, then either copy a picked group at steps
 * along that path or sweep a tube of mitred rings around it. While hovering, the path in
 * locally_selected is rebuilt from the global selection whenever its version changes.
 * Per-controller background jobs find the path edge nearest the controller and grow a hovered edge
 * into a line, and the hover result picks one of three actions: select edges, copy a group, or
 * make a tube. A press starts a mode and stores state (spline_pts, copies, tube_sections). Drag
 * redraws a preview from that state, and accept turns it into a list of KBase operations for
 * ExecuteOp before ClearAll resets everything.
 */
using BaroqueUI;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;

namespace VRSketch4
{
    public partial class T_CopyAlongSpline : ToolBase
    {
        /// <summary>
        /// The edges that make up the path, shared by every instance and controller. They are
        /// either copied from the global selection (locally_selected_from_selection is true) or
        /// built by clicking edges with this tool.
        /// </summary>
        private static HashSet<SymEdge> locally_selected = new HashSet<SymEdge>();
        /// <summary>
        /// Per-controller state filled in through GetAdditionalData. ClearDispatchers walks it and
        /// skips null slots.
        /// </summary>
        private static Dispatchers[] dispatchers;
        /// <summary>
        /// The selection Version seen at the last resync in HandleHover. ClearDispatchers sets it
        /// to null so the next hover can rebuild locally_selected from the selection.
        /// </summary>
        private static object locally_selected_from_version;
        /// <summary>
        /// When true, the path mirrors the global selection. Hovered edges are then not added to
        /// it, picking is limited to selected items, and ChooseSplineFromSelection writes the
        /// ordered path back into the selection.
        /// </summary>
        private static bool locally_selected_from_selection;
        /// <summary>
        /// Chooses which HandleDrag and HandleAccept branch runs. Each Start method sets it and
        /// ClearAll puts it back to None.
        /// </summary>
        private Mode mode;

        /// <summary>
        /// Holds the background jobs and cached answers of one controller, so two controllers never
        /// share a pending search.
        /// </summary>
        private class Dispatchers
        {
            /// <summary>
            /// Pending search for the path edge nearest the controller. It is set to null once its
            /// answer is read, so a later hover starts a new search from the new position.
            /// </summary>
            public BkgndThread.Compute<SymEdge?> dispatcher_nearest_edge;
            /// <summary>
            /// Last answer received, used while a newer search is still running.
            /// </summary>
            public SymEdge? nearest_edge;

            /// <summary>
            /// The line of edges grown from the last hovered edge; it is highlighted and toggled as
            /// one unit.
            /// </summary>
            public HashSet<SymEdge> current_spline;
            /// <summary>
            /// Grows a hovered edge into a line on a background thread. The result lands in
            /// auto_spline under auto_spline_lock, and HandleHover takes it over into
            /// current_spline.
            /// </summary>
            public BkgndThread.Dispatcher dispatcher_auto_spline = new BkgndThread.Dispatcher();
            public object auto_spline_lock = new object();
            public HashSet<SymEdge> auto_spline;
        }

        /// <summary>
        /// Drops the path and every controller's cached search results.
        /// </summary>
        public static void DeactivateLocalSelection()
        {
            ClearDispatchers(keep_locally_selected: false);
        }

        /// <summary>
        /// The per-controller reset always runs. keep_locally_selected only decides whether the
        /// path itself survives.
        /// </summary>
        static void ClearDispatchers(bool keep_locally_selected)
        {
            if (!keep_locally_selected)
            {
                locally_selected.Clear();
                // TrimExcess gives back the memory of a large path once it is cleared.
                locally_selected.TrimExcess();
                locally_selected_from_version = null;
                locally_selected_from_selection = false;
            }
            // Nulling these fields makes the next hover start fresh searches. auto_spline is left
            // as it is.
            if (dispatchers != null)
                foreach (var disp in dispatchers)
                    if (disp != null)
                    {
                        disp.current_spline = null;
                        disp.dispatcher_nearest_edge = null;
                        disp.nearest_edge = null;
                    }
        }

        /// <summary>
        /// Resets both modes' preview state and the mode before the per-controller caches.
        /// </summary>
        void ClearAll(bool keep_locally_selected)
        {
            copies = null;
            tube_sections = null;
            copy_group = null;
            mode = Mode.None;
            ClearDispatchers(keep_locally_selected);
        }

        /// <summary>
        /// Pressing the toolbox button throws away the path as well as any work in progress.
        /// </summary>
        public override void HandleClickToolBoxButton()
        {
            ClearAll(keep_locally_selected: false);
        }

        private enum Mode { None, SelectEdges, CopyAlongSpline, Tube }

        /// <summary>
        /// Returns true only when the trigger is pressed and a mode actually starts. Every other
        /// branch only draws feedback and hints.
        /// </summary>
        protected override bool HandleHover(BaroqueUI.Controller ctrl)
        {
            // Resync with the global selection only when its Version differs from the last one
            // seen.
            if (locally_selected_from_version != selection.currently_selected.Version)
            {
                var new_locally_selected = selection.currently_selected.OfType<Selection.SelectAlongEdge>()
                    .Select(sel => sel.AsEdge()).ToArray();
                // A selection that holds edges replaces the path. An edge-free selection clears
                // the path only when the path came from the selection, so edges clicked with this
                // tool survive.
                if (new_locally_selected.Length > 0)
                {
                    locally_selected = new HashSet<SymEdge>(new_locally_selected);
                    locally_selected_from_selection = true;
                }
                else if (locally_selected_from_selection)
                {
                    locally_selected.Clear();
                    locally_selected_from_selection = false;
                }
                locally_selected_from_version = selection.currently_selected.Version;
            }

            Vector3d p_of_ctrl = GetPos(ctrl);
            // Gets this controller's Dispatchers entry, created through the ref to the static
            // array.
            var disp = ctrl.GetAdditionalData<Dispatchers>(ref dispatchers);

            // Start a search only when none is pending. The path is snapshotted into an array so
            // the background lambda never reads the shared set while hover code changes it.
            if (disp.dispatcher_nearest_edge == null && locally_selected.Count > 0)
            {
                var local_sel = locally_selected.ToArray();
                // The lambda captures the controller position at scheduling time, so its answer
                // can lag behind the controller by one search. It keeps the edge with the smallest
                // DistanceToSegment2 value.
                disp.dispatcher_nearest_edge = new BkgndThread.Compute<SymEdge?>(() =>
                {
                    SymEdge? res = null;
                    double best_dist = double.PositiveInfinity;
                    foreach (var edge in local_sel)
                    {
                        var dist = p_of_ctrl.DistanceToSegment2(edge.v1, edge.v2);
                        if (dist < best_dist)
                        {
                            best_dist = dist;
                            res = edge;
                        }
                    }
                    return res;
                });
            }
            SymEdge? nearest_edge = null;
            if (disp.dispatcher_nearest_edge != null)
            {
                // A finished answer replaces the cached edge and frees the slot for a new search.
                // Until then the older cached edge is used.
                if (disp.dispatcher_nearest_edge.TryGetAnswer(out nearest_edge))
                {
                    disp.dispatcher_nearest_edge = null;
                    disp.nearest_edge = nearest_edge;
                }
                else nearest_edge = disp.nearest_edge;
            }

            // Edges and points are pickable, with a path restricted to the selection when the
            // path came from it. Without a path, faces are picked from inside, and edges too.
            int include = IInclude.GROUPS;
            // With a path, edges and points can be picked, but only selected ones when the path
            // came from the selection. Without a path, faces are picked from inside.
            if (nearest_edge.HasValue)
            {
                include |= IInclude.ALL_EDGES | IInclude.POINTS;
                if (locally_selected_from_selection) include |= IInclude.SELECTED_ONLY;
            }
            else
            {
                include |= IInclude.FACE_PICK_INSIDE;
            }
            var find = FindClosest(ctrl, include);

            AlignmentHapticFeedback(find, ctrl, true, 0, null);

            // Clicking edges builds the path only when the path does not come from the global
            // selection.
            if (find is Selection.SelectAlongEdge find_edge && !locally_selected_from_selection)
            {
                if (disp.current_spline == null)
                    disp.current_spline = new HashSet<SymEdge>();


                var edge = find_edge.AsEdge();
                // The hovered edge is handled only if it belongs to the line already grown.
                // Otherwise the finished background result, if any, is adopted and checked again.
                bool is_valid = disp.current_spline.Contains(edge);
                if (!is_valid)
                {
                    lock (disp.auto_spline_lock)
                    {
                        if (disp.auto_spline != null)
                        {
                            disp.current_spline = disp.auto_spline;
                            disp.auto_spline = null;
                            is_valid = disp.current_spline.Contains(edge);
                        }
                    }
                }
                // No grown line holds this edge yet. A new background job is scheduled, a gray
                // marker is shown and the press is ignored.
                if (!is_valid)
                {
                    ShowLocalSelection(except_on: null);

                    var geometry = selection.geometry;
                    // The job starts from the single edge and grows it both ways. The second call
                    // passes edge.Reverse() so that forward: true walks off the other end. Access
                    // to the bounding volume hierarchy is held only inside the using block.
                    disp.dispatcher_auto_spline.Schedule(() =>
                    {
                        var auto_spline = new HashSet<SymEdge> { edge };

                        using (var bvh = geometry.WaitBVHAccess())
                        {
                            T_Select.SelectLineExtension(bvh, edge, auto_spline, forward: true);
                            T_Select.SelectLineExtension(bvh, edge.Reverse(), auto_spline, forward: true);
                        }
                        lock (disp.auto_spline_lock)
                        {
                            disp.auto_spline = auto_spline;
                        }
                    });
                    OverlayPointer(find.GetPoint(), Quaternion.identity, selection.verySmallSpherePrefab,
                        Selection.GetMaterial(Color.gray));
                    return false;
                }
                else
                {
                    // Passing current_spline skips its edges in the dim path drawing, so they show
                    // only in the add or delete color below.
                    ShowLocalSelection(disp.current_spline);

                    // Only the hovered edge decides between adding and removing. The whole grown
                    // line then follows that choice, including edges whose own state differs.
                    bool is_selected = locally_selected.Contains(find_edge.AsEdge());
                    var col = is_selected ? Selection.DELETE_COLOR : Selection.ADD_COLOR;
                    OverlayPointer(find.GetPoint(), Quaternion.identity, selection.verySmallSpherePrefab,
                        Selection.GetMaterial(col));

                    var mat = Selection.GetSelectedEdgeMaterial(col);
                    var lines = OverlayInstanced(selection.instancedThickEdgesPrefab, mat);
                    foreach (var edge2 in disp.current_spline)
                        lines.Add(edge2.v1, edge2.v2);

                    var text = disp.current_spline.Count == 1 ? "edge" : $"{disp.current_spline.Count} edges";
                    CustomHintSticky(ctrl, find, (is_selected ? "deselect " : "select ") + text);
                    // The && keeps StartSelectEdges from running unless the trigger was pressed on
                    // this hover.
                    return PressDown(ctrl) && StartSelectEdges(disp.current_spline, is_sel: is_selected);
                }
            }
            else if (nearest_edge.HasValue)
            {
                ShowLocalSelection(except_on: null);

                var find_group = find as Selection.SelectGroup;
                if (find_group != null && find_group.topggeom != null)
                {
                    FlashFlat(ctrl, find_group, Selection.ADD_COLOR);
                    OverlayPointer(find_group.GetPoint(), Quaternion.identity, selection.smallSpherePrefab,
                        greenMat);
                    CustomHintSticky(ctrl, find,
                        string.Format("copy {0} along path", find_group._GetText("")));
                    return PressDown(ctrl) && StartCopyAlongSpline(find_group);
                }
                else
                {
                    // Draws an L from the pointer to the point MoveBetweenPoints gives on the
                    // nearest edge. middle adds the part of that offset projected on the edge
                    // direction, so pointer to middle runs parallel to the edge and middle to
                    // closest covers the rest.
                    Vector3d point = find.GetPoint();
                    var e_v1 = nearest_edge.Value.v1;
                    var e_v2 = nearest_edge.Value.v2;
                    Vector3d closest = point.MoveBetweenPoints(e_v1, e_v2);
                    Vector3d middle = point + Vector3d.Project(closest - point, e_v2 - e_v1);
                    OverlayEdge(point, middle, greenMat, HALFTHICK_LINE);
                    OverlayEdge(middle, closest, greenMat, HALFTHICK_LINE);
                    // The circle pointer faces along the edge, the axis the tube would follow.
                    var rot = Quaternion.LookRotation((Vector3)(e_v2 - e_v1));
                    OverlayPointer(point, rot, circlePointer);

                    string hint = "click for a tube; or pick a component to copy";
                    if (!locally_selected_from_selection)
                        hint = "click for a tube; or pick a component; or pick more edges";
                    CustomHint(ctrl, hint);
                    return PressDown(ctrl) && StartTube(point, nearest_edge.Value);
                }
            }
            else
            {
                // No path yet, so only a plain pointer and instructions are shown.
                ShowLocalSelection(except_on: null);

                OverlayPointer(find.GetPoint(), GetRot(ctrl));
                CustomHint(ctrl, "click on edges to define the path");
                return false;
            }
        }

        /// <summary>
        /// Draws the path in a dimmed add color, 75% of the way from black to ADD_COLOR, leaving
        /// out edges in except_on.
        /// </summary>
        void ShowLocalSelection(HashSet<SymEdge> except_on = null)
        {
            if (locally_selected.Count > 0)
            {
                var col = Color.Lerp(Color.black, Selection.ADD_COLOR, 0.75f);
                var mat = Selection.GetSelectedEdgeMaterial(col);
                var lines = OverlayInstanced(selection.instancedThickEdgesPrefab, mat);
                foreach (var edge in locally_selected)
                    if (except_on == null || !except_on.Contains(edge))
                        lines.Add(edge.v1, edge.v2);
            }
        }

        /// <summary>
        /// Orders an unordered edge set into one chain of points. It starts at the edge nearest
        /// source_pt, calls ExtendSpline on both ends until it returns false, joins the two lists,
        /// and puts the end nearest source_pt first. With no edges it returns false and points is
        /// null.
        /// </summary>
        public static bool Th_TryFindCurrentSpline(
            Vector3d source_pt, IEnumerable<SymEdge> currently_selected_edges, out List<Vector3d> points)
        {
            HashSet<SymEdge> edges;
            Vector3Bag<SymEdge> pts_to_edge;

            edges = new HashSet<SymEdge>();
            // The lookup from endpoint to edge uses float Vector3 keys, so endpoints are matched
            // after conversion to single precision.
            pts_to_edge = new Vector3Bag<SymEdge>();
            foreach (var edge in currently_selected_edges)
            {
                edges.Add(edge);
                pts_to_edge.Add((Vector3)edge.v1, edge);
                pts_to_edge.Add((Vector3)edge.v2, edge);
            }

            SymEdge first_edge = default(SymEdge);

            if (edges.Count == 0)
            {
                points = null;
                return false;
            }

            double best_dist = double.PositiveInfinity;
            foreach (var edge in edges)
            {
                double dist = source_pt.DistanceToSegment2(edge.v1, edge.v2);
                if (dist < best_dist)
                {
                    best_dist = dist;
                    first_edge = edge;
                }
            }

            // Each end of the first edge starts its own list. The edge is removed from the set so
            // neither list can extend back over it.
            var pts1 = new List<Vector3d> { first_edge.v1 };
            var pts2 = new List<Vector3d> { first_edge.v2 };
            edges.Remove(first_edge);

            while (ExtendSpline(pts1, edges, pts_to_edge))
            {
            }
            while (ExtendSpline(pts2, edges, pts_to_edge))
            {
            }
            // If ExtendSpline appends neighbours, a chain A-B-C-D grown from edge B-C gives pts1
            // [B,A] and pts2 [C,D]. Reversing pts1 and appending pts2 gives [A,B,C,D], which is
            // reversed again when source_pt lies nearer D.
            points = pts1;
            points.Reverse();
            points.AddRange(pts2);
            if (Vector3d.Distance2(source_pt, points[0])
                > Vector3d.Distance2(source_pt, points.Last()))
                points.Reverse();

            return true;
        }

        /// <summary>
        /// Edge selection ends as soon as the trigger is released, so HandleAccept runs right after
        /// the press.
        /// </summary>
        protected override bool AlwaysStopAfterTriggerRelease() => mode == Mode.SelectEdges;

        protected override void HandleDrag(BaroqueUI.Controller follow_ctrl, BaroqueUI.Controller other_ctrl = null)
        {
            switch (mode)
            {
                case Mode.SelectEdges:
                    ShowLocalSelection(except_on: null);
                    break;
                case Mode.CopyAlongSpline:
                    HandleDragCopyAlongSpline(follow_ctrl);
                    break;
                case Mode.Tube:
                    HandleDragTube(follow_ctrl, other_ctrl);
                    break;
            }
        }

        /// <summary>
        /// Cancel behaves like the toolbox button, clearing the path too.
        /// </summary>
        protected override void HandleCancel()
        {
            HandleClickToolBoxButton();
        }

        /// <summary>
        /// After clicking edges with this tool, the path is kept so the user can keep building it
        /// or use it. A path taken from the selection is dropped and is rebuilt from the selection
        /// on the next hover.
        /// </summary>
        protected override void HandleAccept()
        {
            bool keep_locally_selected = false;
            switch (mode)
            {
                case Mode.CopyAlongSpline:
                    AcceptCopyAlongSpline();
                    break;
                case Mode.Tube:
                    AcceptTube();
                    break;
                case Mode.SelectEdges:
                    if (!locally_selected_from_selection)
                        keep_locally_selected = true;
                    break;
            }
            ClearAll(keep_locally_selected);
        }

        /// <summary>
        /// These prebuilt apply operations are appended last to the copy and tube operation lists.
        /// </summary>
        protected override void InitializeTool()
        {
            apply_copy_along = KApplyGeometry.Prebuild("Copy Along", GetToolPrefab());
            apply_tube = KApplyGeometry.Prebuild("Tube", GetToolPrefab());
        }

        /// <summary>
        /// is_sel true means the hovered edge was already in the path, so the whole line is
        /// removed; otherwise it is added.
        /// </summary>
        private bool StartSelectEdges(HashSet<SymEdge> current_spline, bool is_sel)
        {
            if (is_sel)
            {
                foreach (var edge in current_spline)
                    locally_selected.Remove(edge);
            }
            else
            {
                locally_selected.UnionWith(current_spline);
            }
            mode = Mode.SelectEdges;
            return true;
        }

        /// <summary>
        /// Pointer position when the copy or tube began. Copy matrices are built relative to it.
        /// </summary>
        Vector3d controller_click_pt;
        List<Vector3d> spline_pts;
        List<Matrix4x4d> copies;
        bool remove_original;
        double total_length;
        NotAlignedBounds selected_nabounds;
        Selection.SelectGroup copy_group;
        /// <summary>
        /// Caps the number of copies and sets the minimum spacing to total_length divided by this
        /// value.
        /// </summary>
        public int maximumNumberOfCopies;
        public Material greenEdgesMat;
        public Material futureRadiusMat;
        public Material greenMat;
        public O_Pointer circlePointer;

        /// <summary>
        /// Orders the path from point0 and replaces locally_selected with the edges of that chain
        /// only, so unconnected edges are dropped. It also sums total_length. When the path came
        /// from the selection, the selection is rewritten to the same edges.
        /// </summary>
        bool ChooseSplineFromSelection(Vector3d point0, out List<Vector3d> pts)
        {
            this.controller_click_pt = point0;
            if (!Th_TryFindCurrentSpline(controller_click_pt, locally_selected, out pts))
                return false;

            locally_selected.Clear();
            total_length = 0;
            for (int i = 1; i < pts.Count; i++)
            {
                total_length += Vector3d.Distance(pts[i - 1], pts[i]);
                locally_selected.Add(new SymEdge(pts[i - 1], pts[i]));
            }
            if (locally_selected_from_selection)
            {
                selection.ClearSelection();
                foreach (var edge in locally_selected)
                    selection.AddToSelection(edge.v1, edge.v2);
            }
            return true;
        }

        enum RotationMode
        {
            Free, AvoidTwist, XYPlane, NoRotation
        }

        /// <summary>
        /// Rotation mode, read once from the registry and then cached for every instance.
        /// </summary>
        static RotationMode? _rotation_mode = null;

        /// <summary>
        /// Text that does not parse as an integer gives AvoidTwist. The cast does not check the
        /// range, and a value outside the enum falls into the default branch, free rotation, in
        /// HandleDragCopyAlongSpline.
        /// </summary>
        static RotationMode GetRotationMode()
        {
            if (!_rotation_mode.HasValue)
            {
                string registry = MessageBox.ReadRegistry("unity_copy_along_rot", fallback: "");
                if (!int.TryParse(registry, out int value))
                    value = (int)RotationMode.AvoidTwist;
                _rotation_mode = (RotationMode)value;
            }
            return _rotation_mode.Value;
        }

        /// <summary>
        /// Indents the label by four spaces and prefixes a check mark for the active mode. For
        /// example, with AvoidTwist active, RotationModeLabel(1, "no twist") gives "✓    no twist".
        /// </summary>
        internal static string RotationModeLabel(int num, string text)
        {
            text = "    " + text;
            if (num == (int)GetRotationMode())
                text = "✓" + text;
            return text;
        }

        /// <summary>
        /// Updates the cache first, so the next drag uses the new mode, then stores it.
        /// </summary>
        private static void SetRotationMode(int value)
        {
            _rotation_mode = (RotationMode)value;
            MessageBox.WriteRegistry("unity_copy_along_rot", value.ToString());
        }

        /// <summary>
        /// Measures the group's bounds, taken from its definition and the rotated definition
        /// matrix, under read access, then orders the path from the group's point. If either step
        /// fails, mode stays unchanged and false is returned.
        /// </summary>
        bool StartCopyAlongSpline(Selection.SelectGroup selected_group)
        {
            if (selected_group == null || selected_group.topggeom == null)
                return false;       // only groups for now

            using (var key = selection.geometry.WaitReadAccess())
            {
                var topggeom = selected_group.topggeom;
                var bounds = key.ComputeBounds(topggeom.gdef.cdef);
                var gdef_matrix = (Matrix4x4)topggeom.GetRotatedGDefMatrix();
                selected_nabounds = new NotAlignedBounds(bounds, gdef_matrix);
            }

            if (!ChooseSplineFromSelection(selected_group.GetPoint(), out spline_pts))
                return false;

            copies = null;
            this.copy_group = selected_group;
            mode = Mode.CopyAlongSpline;
            remove_original = false;
            return true;
        }

        /// <summary>
        /// Rebuilds the copy matrices on every drag. The spacing is the distance from the
        /// controller to the path start, raised to at least total_length / maximumNumberOfCopies.
        /// </summary>
        void HandleDragCopyAlongSpline(BaroqueUI.Controller follow_ctrl)
        {
            double dist = Vector3d.Distance(GetPos(follow_ctrl), spline_pts[0]);

            // Example: a path (0,0,0)-(4,0,0)-(4,6,0) has length 10, so with 5 copies the minimum
            // spacing is 2. A controller 3 away gives dist 3, and copies are placed at arc lengths
            // 3, 6 and 9.
            dist = Math.Max(dist, total_length / maximumNumberOfCopies);

            OverlayPointer(spline_pts[0], Quaternion.identity, selection.verySmallSpherePrefab,
                        Selection.GetMaterial(Color.gray));
            OverlayPointer(GetPos(follow_ctrl), Quaternion.identity, selection.verySmallSpherePrefab,
                        Selection.GetMaterial(Color.gray));
            OverlayEdge(spline_pts[0], GetPos(follow_ctrl), futureRadiusMat, 0);

            Quaterniond rot = Quaterniond.identity;
            Quaterniond cur_rot = Quaterniond.identity;
            var pts = spline_pts;

            // current_dist is the distance still to travel before the next copy. prev_pos is the
            // last copy or vertex passed.
            var prev_pos = pts[0];
            double current_dist = dist;

            int index_pos = 1;

            if (copies == null)
                copies = new List<Matrix4x4d>();
            else
                copies.Clear();

            var rotmode = GetRotationMode();
            // The first copy is a plain translation moving the click point onto the path start. If
            // that move is shorter than 13% of the longest of dx, dy and dz, remove_original is
            // set so that copy is treated as a move of the original. Moves under 1e-5 add no copy.
            var first_move = prev_pos - controller_click_pt;
            remove_original = false;
            if (first_move.sqrMagnitude > 1e-5 * 1e-5)
            {
                copies.Add(Matrix4x4d.GetTranslationMatrix(first_move));
                float max_sqr_length = Mathf.Max(
                    selected_nabounds.dx.sqrMagnitude,
                    selected_nabounds.dy.sqrMagnitude,
                    selected_nabounds.dz.sqrMagnitude);
                if (first_move.sqrMagnitude < max_sqr_length * 0.13f * 0.13f)
                    remove_original = true;
            }

            Vector3d? current_other_axis = null;

            while (index_pos < pts.Count)
            {
                var this_pos = pts[index_pos];
                var last_dist = Vector3d.Distance(prev_pos, this_pos);

                // The next copy falls inside this segment. The 0.000005 slack lets a copy land on
                // a vertex or path end despite rounding.
                if (current_dist <= last_dist + 0.000005)
                {
                    var last_dir = (pts[index_pos] - pts[index_pos - 1]).normalized;
                    Vector3d new_pos = prev_pos + last_dir * current_dist;

                    // Moves the click point to the origin, applies the current rotation, then puts
                    // it at new_pos, so every copy keeps the click point on the path.
                    copies.Add(Matrix4x4d.GetTranslationRotationMatrix(new_pos, rot)
                               * Matrix4x4d.GetTranslationMatrix(-this.controller_click_pt));

                    if (copies.Count >= maximumNumberOfCopies)
                        break;

                    prev_pos = new_pos;
                    current_dist = dist;
                }
                else
                {
                    // The copy point lies past this vertex. Move to the vertex, subtract the
                    // segment length, and add the corner's turn (incoming direction to outgoing)
                    // to cur_rot. The last vertex has no outgoing segment, so no turn is added
                    // there.
                    var v = pts[index_pos];
                    if (index_pos + 1 < pts.Count)
                    {
                        var w = pts[index_pos + 1];
                        var delta_q = Quaterniond.FromToRotation(v - pts[index_pos - 1], w - v);
                        cur_rot = delta_q * cur_rot;
                        switch (rotmode)
                        {
                            // Uses a horizontal axis at right angles to the first edge: (z,0,-x),
                            // so an edge along +x gives (0,0,-1). After each turn the rotated axis
                            // is brought back into the horizontal plane, so a bar along it never
                            // tilts.
                            case RotationMode.AvoidTwist:
                                if (!current_other_axis.HasValue)
                                {
                                    var first_edge_dir = pts[1] - pts[0];
                                    current_other_axis = new Vector3d(first_edge_dir.z, 0, -first_edge_dir.x);
                                }
                                var main_axis = (cur_rot * current_other_axis.Value);
                                var main_axis_xz = new Vector3d(main_axis.x, 0, main_axis.z);
                                rot = Quaterniond.FromToRotation(main_axis, main_axis_xz) * cur_rot;
                                break;
                            case RotationMode.XYPlane:
                                // Brings the rotated up vector back to up, so copies only turn
                                // about the vertical.
                                rot = Quaterniond.FromToRotation(cur_rot * Vector3d.up, Vector3d.up) * cur_rot;
                                break;
                            case RotationMode.NoRotation:
                                rot = Quaterniond.identity;
                                break;
                            default:
                                rot = cur_rot;
                                break;
                        }
                    }
                    prev_pos = v;
                    index_pos += 1;
                    current_dist -= last_dist;
                }
            }

            // Shows each copy as the group's bounds box moved by its matrix.
            var instanced = OverlayInstanced(selection.instancedEdgesPrefab, greenEdgesMat);

            foreach (Matrix4x4d m in copies)
            {
                var box = new NotAlignedBounds(selected_nabounds, (Matrix4x4)m);
                OverlayBoxEdges(instanced, box);
            }
        }

        /// <summary>
        /// Turns the copies into operations: pick the group, then one copying KMove per copy, with
        /// a pick of the last copied entities before every move after the first. If remove_original
        /// holds, copies[0] is skipped in the loop and a non-copying move with copies[0] comes
        /// last.
        /// </summary>
        void AcceptCopyAlongSpline()
        {
            if (copies == null || copies.Count == 0)
                return;

            var native_transform = ExecuteOp.GetNativeGroupTransform();

            int pick_id = this.copy_group.topggeom.gdef.group_id;

            var operations = new List<KBase>{
                new T_Move.KPickGroup { id = pick_id }
            };

            bool need_pick_last = false;
            // A locked group never has its original moved; every copy is a duplicate.
            remove_original &= !copy_group.IsLocked();
            for (int i = remove_original ? 1 : 0; i < copies.Count; i++)
            {
                if (need_pick_last)
                    operations.Add(new KSimpleCommand("edit_pick_last_copied_entities"));
                operations.Add(new T_Move.KMove { copy = 1, delta = native_transform.Matrix16a(copies[i]) });
                need_pick_last = true;
            }
            if (remove_original)
            {
                if (need_pick_last)
                    operations.Add(new KSimpleCommand("edit_pick_last_copied_entities"));
                operations.Add(new T_Move.KMove { copy = 0, delta = native_transform.Matrix16a(copies[0]) });
            }
            operations.Add(apply_copy_along);

            ExecuteOp.ExecuteOperations(native_transform, operations);
        }

        /// <summary>
        /// tube_range_start and tube_range_stop give the sections that become geometry. A closed
        /// ring's extra padding sections fall outside this range.
        /// </summary>
        List<TubeSection> tube_sections;
        int tube_range_start, tube_range_stop;
        Vector3d tube_start_direction;
        SymEdge tube_nearest_edge;
        bool tube_valid;
        /// <summary>
        /// Changed from the menu. tube_point reallocates any ring whose length no longer matches.
        /// </summary>
        int tube_n_sides = 24;
        /// <summary>
        /// current_distance is the radius the keypad last showed. fixed_distance is a radius typed
        /// by the user, and 0 means the radius follows the controller.
        /// </summary>
        double current_distance;
        double fixed_distance;
        KApplyGeometry apply_copy_along, apply_tube;

        /// <summary>
        /// A struct, so tube_point must store the changed copy back into tube_sections.
        /// </summary>
        struct TubeSection
        {
            public Vector3d center, edge_direction;
            public VRSketch4.AffineSpace.Plane split_plane;
            public Vector3d[] points;
        }

        /// <summary>
        /// Returns the ring array of one section, replacing it when it is missing or its length
        /// differs from tube_n_sides.
        /// </summary>
        Vector3d[] tube_point(int index)
        {
            var tube = tube_sections[index];
            var points = tube.points;
            if (points == null || points.Length != tube_n_sides)
            {
                tube.points = points = new Vector3d[tube_n_sides];
                tube_sections[index] = tube;
            }
            return points;
        }

        /// <summary>
        /// Builds one section per path point, each with the edge direction coming into it and a
        /// mitre plane. Numbers typed from here on set the radius.
        /// </summary>
        bool StartTube(Vector3d point0, SymEdge nearest_edge)
        {
            List<Vector3d> pts;

            if (!ChooseSplineFromSelection(point0, out pts))
                return false;
            // In a closed ring the second-to-last and second points are added as padding. For
            // example, [A,B,C,A] becomes [C,A,B,C,A,B], and sections 1 to 4 (A,B,C,A) get mitred
            // joints at both ends.
            bool is_closed_ring = Vector3d.Distance2(pts[0], pts.Last()) < EPSILON * EPSILON;
            if (is_closed_ring)
            {
                var pts0 = pts[pts.Count - 2];
                var pts1 = pts[1];
                pts.Insert(0, pts0);
                pts.Add(pts1);
            }

            tube_start_direction = (pts[1] - pts[0]).normalized;

            tube_sections = new List<TubeSection>();
            Vector3d previous_direction = Vector3d.zero;

            for (int i = 0; i < pts.Count; i++)
            {
                Vector3d direction = i == pts.Count - 1 ? Vector3d.zero : (pts[i + 1] - pts[i]).normalized;
                var c = pts[i];

                // Adding the incoming and outgoing unit directions gives the bisector normal. At
                // an open end one of them is zero, so the plane is square to the single edge.
                var split_normal = (previous_direction + direction).normalized;

                tube_sections.Add(new TubeSection
                {
                    center = c,
                    edge_direction = i > 0 ? (pts[i] - pts[i - 1]).normalized : Vector3d.zero,
                    split_plane = VRSketch4.AffineSpace.Plane.FromPointAndNormal(c, split_normal),
                });
                previous_direction = direction;
            }
            fixed_distance = 0.0;
            tube_nearest_edge = nearest_edge;
            tube_valid = false;

            if (is_closed_ring)
            {
                tube_range_start = 1;
                tube_range_stop = tube_sections.Count - 1;
            }
            else
            {
                tube_range_start = 0;
                tube_range_stop = tube_sections.Count;
            }

            // An open one-edge path gives exactly two sections. locally_selected has already been
            // replaced by ChooseSplineFromSelection when this returns false.
            if (tube_range_stop < tube_range_start + 2)
                return false;       // need at least two sections

            current_distance = 0;
            fixed_distance = 0.0;
            ToolBase.StartListening(new RecognizeNumbers.NumberRecognized(OnNumbersRecognized));
            mode = Mode.Tube;
            return true;
        }

        /// <summary>
        /// Combines the typed value with the current radius according to the operation and stores
        /// the result as the fixed radius.
        /// </summary>
        void OnNumbersRecognized(char operation, double value1)
        {
            RecognizeNumbers.Apply(operation, current_distance, value1, out fixed_distance);
        }

        /// <summary>
        /// Builds the first ring as a circle square to the start direction, with its first point
        /// along the radius vector projected onto that square plane. Each later ring comes from
        /// lines through the previous ring's points along the section's edge direction, cut by its
        /// mitre plane. It fails when the projected radius is near zero or a line does not meet a
        /// plane in one point.
        /// </summary>
        bool FixRadius(double tube_radius, Vector3d tube_radius_v)
        {
            var points = tube_point(0);

            Vector3d prev_center = tube_sections[0].center;
            double angle_step = 2 * Math.PI / tube_n_sides;
            Vector3d horizontal = Vector3d.ProjectOnPlane(tube_radius_v, tube_start_direction);
            double horizontal_length = horizontal.magnitude;
            if (horizontal_length < EPSILON)
                return false;
            horizontal *= tube_radius / horizontal_length;
            Vector3d horizontal2 = Vector3d.Cross(tube_start_direction, horizontal);

            for (int i = 0; i < tube_n_sides; i++)
            {
                double angle = i * angle_step;
                points[i] = prev_center
                            + horizontal * Math.Cos(angle)
                            + horizontal2 * Math.Sin(angle);
            }
            for (int j = 1; j < tube_sections.Count; j++)
            {
                var newpoints = tube_point(j);
                var ts = tube_sections[j];
                for (int i = 0; i < points.Length; i++)
                {
                    var line = new VRSketch4.AffineSpace.Line(points[i], ts.edge_direction);
                    VRSketch4.AffineSpace.AffineSubspace result = line;
                    if (!VRSketch4.AffineSpace.AffineSubspace.TryIntersect(ref result, ts.split_plane))
                        return false;
                    if (!(result is VRSketch4.AffineSpace.SinglePoint r))
                        return false;
                    newpoints[i] = r.position;
                }
                points = newpoints;
            }
            return true;
        }

        /// <summary>
        /// Draws each ring as a closed loop (index 0 joins the last point to the first) plus
        /// lengthwise edges joining matching points of consecutive rings.
        /// </summary>
        void DrawTubePreview(List<TubeSection> sections, int start, int stop)
        {
            var oie = OverlayInstanced(selection.instancedEdgesPrefab, greenEdgesMat);
            Vector3d[] prev_points = null;
            for (int j = start; j < stop; j++)
            {
                var pts = sections[j].points;
                for (int i = 0; i < pts.Length; i++)
                    OverlayEdge(oie, pts[(i == 0 ? pts.Length : i) - 1], pts[i]);
                if (prev_points != null)
                {
                    for (int i = 0; i < pts.Length; i++)
                        OverlayEdge(oie, prev_points[i], pts[i]);
                }
                prev_points = pts;
            }
        }

        /// <summary>
        /// Works out the radius from the pointer and the path edge saved at the start of the tube.
        /// Here closest and middle are that edge's two endpoints.
        /// </summary>
        void HandleDragTube(BaroqueUI.Controller follow_ctrl, BaroqueUI.Controller other_ctrl)
        {
            const int select_flags = 80;

            var find = FindClosest(follow_ctrl, select_flags);
            AddOtherInputPointsLockable(other_ctrl, ref find, null);
            Vector3d point = find.GetPoint();
            OverlayPointer(point, Quaternion.identity, selection.smallSpherePrefab,
                            Selection.GetMaterial(Color.gray));

            Vector3d closest = tube_nearest_edge.v1;
            Vector3d middle = tube_nearest_edge.v2;

            Vector3d edge_middle = point.MoveBetweenPoints(closest, middle);
            Vector3d edge_direction = middle - closest;
            // tube_center is the pointer shifted by the along-edge part of its offset to
            // edge_middle, so the radius is the distance straight out from the edge.
            Vector3d tube_center = point + Vector3d.Project(edge_middle - point, edge_direction);
            double tube_radius = Vector3d.Distance(edge_middle, tube_center);
            if (tube_radius < EPSILON)
            {
                tube_valid = false;
                return;
            }

            // fix the distance if set

            if (fixed_distance > EPSILON)
            {
                // A typed radius slides the center along the same perpendicular. For example, a
                // measured radius of 0.2 and a fixed 0.05 give a lerp factor of 0.25 from
                // edge_middle.
                var new_tube_center = Vector3d.LerpUnclamped(edge_middle, tube_center, fixed_distance / tube_radius);
                var new_point = point + (new_tube_center - tube_center);
                OverlayEdge(point, new_point, futureRadiusMat, HALFTHICK_LINE, false, false);
                tube_radius = fixed_distance;
                point = new_point;
                tube_center = new_tube_center;
            }

            OverlayEdge(point, tube_center, futureRadiusMat, HALFTHICK_LINE, false, false);
            OverlayEdge(tube_center, edge_middle, futureRadiusMat, HALFTHICK_LINE, false, false);

            current_distance = OverlayDistanceKeypad(other_ctrl, tube_center, edge_middle,
                                                     fixed_distance != 0, OnNumbersRecognized);

            // The radius vector points from the path out to the pointer, which sets where the
            // first ring starts.
            tube_valid = FixRadius(tube_radius, tube_center - edge_middle);
            if (!tube_valid)
                return;

            DrawTubePreview(tube_sections, tube_range_start, tube_range_stop);
        }

        /// <summary>
        /// Emits one four-point face for each pair of neighbouring sides between consecutive rings
        /// in range. k1 trails k and starts at the last index, so with 4 sides the pairs are (0,3),
        /// (1,0), (2,1) and (3,2), which closes the loop.
        /// </summary>
        void AcceptTube()
        {
            if (!tube_valid)
                return;

            var native_transform = ExecuteOp.GetNativeGroupTransform();
            var operations = new List<KBase>();
            var points = new List<Vector3d> { Vector3d.zero, Vector3d.zero, Vector3d.zero, Vector3d.zero };

            for (int j = tube_range_start + 1; j < tube_range_stop; j++)
            {
                var points1 = tube_sections[j - 1].points;
                var points2 = tube_sections[j].points;
                int k1 = points1.Length - 1;
                for (int k = 0; k < points1.Length; k++)
                {
                    points[0] = points1[k]; points[1] = points1[k1];
                    points[2] = points2[k1]; points[3] = points2[k];
                    operations.Add(new T_Extrude.KAddFace { v_list = native_transform.Point3a(points) });
                    k1 = k;
                }
            }

            operations.Add(apply_tube);
            ExecuteOp.ExecuteOperations(native_transform, operations);
        }

        /// <summary>
        /// Side counts, a radius entry that feeds OnNumbersRecognized, and the rotation choice. The
        /// four labels are listed in the order of the RotationMode values, so the index
        /// SetRotationMode receives matches the enum.
        /// </summary>
        public override IEnumerable<PopupMenuItem> ToolMenuCommands(BaroqueUI.Controller ctrl)
        {
            var result = new List<PopupMenuItem>();
            var counts = new[] {
                new[] { 3, 4, 5, 6, 7, 8, 9, 10 },
                new[] { 12, 15, 16, 18, 20, 24, 25, 27 },
                new[] { 30, 32, 36, 40, 45, 48, 50, 60 } };
            AddDigitsMenu(result, "tube: number of sides", counts, tube_n_sides, (int n) =>
            {
                tube_n_sides = n;
            });
            result.Add(DistanceMenuItem("tube radius...", ctrl, current_distance,
              OnNumbersRecognized));

            result.Add(PopupMenuItem.separator);
            result.Add(new PopupMenuItem("copy component rotation", PopupMenuItem.ECheckbox.Centered));
            result.Add(new PopupMenuItem(
                new[] { RotationModeLabel(0, "free 3D"), RotationModeLabel(1, "no twist"),
                    RotationModeLabel(2, "XY plane"), RotationModeLabel(3, "none") },
                SetRotationMode,
                "component copies are rotated:\n" +
                "• free 3D: rotate freely\n" +
                "• no twist: draw a horizontal bar and keep it horizontal\n" +
                "• XY plane: keep the vertical\n" +
                "• none: no rotation"));

            return result;
        }
    }
}
