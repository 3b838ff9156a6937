/*
 * Offsets a planar chain of edges sideways within its own plane. The chain is either a face's
 * border loop or a path of selected coplanar edges. While hovering, ComputeSelection fills
 * s_vertices, s_vertices_plane and s_closed_loop, and HandleHover picks the nearest edge and a
 * start point on it. A press calls StartOffset, which fixes a move line perpendicular to that edge
 * inside the plane. HandleDrag measures a signed distance along that line, or uses a typed one,
 * and rebuilds new_vertices. HandleAccept turns consecutive new vertices into edge-adding
 * operations followed by the prebuilt "Offset" step.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using VRSketch4.AffineSpace;
using Plane = VRSketch4.AffineSpace.Plane;

namespace VRSketch4
{
    public class T_Offset : ToolBase
    {
        public Material newSegmentMat;
        public Material lineToEdgeMat;
        public Material lineToLineMat;

        /// <summary>
        /// Ordered vertices of the source chain, null when there is nothing to offset. For a closed
        /// loop the first vertex is not repeated at the end.
        /// </summary>
        List<Vector3d> s_vertices;           // optional
        Plane s_vertices_plane;
        bool s_closed_loop;
        Vector3d s_ctrl_position;
        Vector3d start_point;
        /// <summary>
        /// One offset vertex per source vertex, rebuilt on every drag frame. It stays null until
        /// the first drag, which makes HandleAccept do nothing.
        /// </summary>
        List<Vector3d> new_vertices;
        /// <summary>
        /// Passes through start_point with a unit axis perpendicular to the picked edge, inside the
        /// plane. All offset distances are measured along this axis.
        /// </summary>
        Line move_line;
        IgnoreSnaps ignore_snaps;
        /// <summary>
        /// current_distance is the last displayed length, used as the base for typed arithmetic. A
        /// nonzero fixed_distance overrides the controller's distance.
        /// </summary>
        double current_distance, fixed_distance;

        KApplyGeometry apply_offset;

        

        static O_Pointer cantDoThat { get { return ToolBase.selection.cantUseToolPrefab; } }

        
        protected override bool HandleHover(BaroqueUI.Controller ctrl)
        {
            // Cleared every frame so a stale chain from the previous frame is never used.
            // ComputeSelection refills it only when something offsettable is found.
            s_vertices = null;

            string reason = ComputeSelection(ctrl);
            if (reason != null)
            {
                CustomHint(ctrl, reason);
                OverlayPointer(GetPos(ctrl), GetRot(ctrl), cantDoThat);
                return false;
            }

            Vector3d edge_dir = Vector3d.zero;
            if (s_vertices != null)
            {
                SymEdge edge = ClosestEdge(s_ctrl_position);
                edge_dir = edge.v2 - edge.v1;
                // Perpendicular foot of the controller position on the line through the closest
                // edge. For example, edge (0,0,0)-(2,0,0) and position (0.5,1,0) give (0.5,0,0).
                start_point = Vector3d.Project(s_ctrl_position - edge.v1, edge_dir) + edge.v1;
                // If the foot is not between the edge's ends within EPSILON, the chain is dropped
                // and only the plain pointer is drawn.
                if (!start_point.IsBetweenPoints(edge.v1, edge.v2, EPSILON))
                    s_vertices = null;
            }

            if (s_vertices != null)
            {
                OverlayPointer(s_ctrl_position, GetRotConstrained(ctrl, s_vertices_plane));
                // Guide path from the controller down to the plane, then over to the start point
                // on the edge.
                Vector3d proj = s_vertices_plane.ProjectPointInside(s_ctrl_position);
                OverlayEdge(s_ctrl_position, proj, lineToLineMat, 0);
                OverlayEdge(proj, start_point, lineToEdgeMat, 0);
                OverlayPointer(start_point, Quaternion.identity, selection.verySmallSpherePrefab, lineToEdgeMat);
                if (PressDown(ctrl))
                {
                    StartOffset(edge_dir);
                    return true;    // so that it is not reset
                }
            }
            else
            {
                OverlayPointer(GetPos(ctrl), GetRot(ctrl));
            }
            return false;
        }

        /// <summary>
        /// Uses the face border as a closed loop and the face's plane. When the face was found by
        /// hovering and snapped, the snapped point replaces the raw controller position.
        /// </summary>
        void FoundSelectionFace(BaroqueUI.Controller ctrl, Selection.SelectOnFace closest_face, bool face_snapped)
        {
            FaceDefinition face = closest_face.face;
            IEnumerable<Vector3d> border = face.loop.EnumVertices();

            s_vertices = new List<Vector3d>(border);
            s_vertices_plane = face.plane;
            s_closed_loop = true;

            s_ctrl_position = face_snapped ? closest_face.GetPoint()
                                           : GetPos(ctrl);
            CustomHintSticky(ctrl, closest_face, "offset");
            FlashFlat(ctrl, closest_face, Selection.ADD_COLOR);
        }

        /// <summary>
        /// Returns null when no error applies, possibly with s_vertices still null, or a hint text
        /// explaining the refusal. An explicit selection takes precedence over hovering.
        /// </summary>
        string ComputeSelection(BaroqueUI.Controller ctrl)
        {
            if (selection.HasSelection())
            {
                Selection.SelectOnFace closest_face = null;            
                List<SymEdge> all_selected_edges = new List<SymEdge>();
                foreach (Selection.Select sel in selection.currently_selected)
                {
                    if (sel is Selection.SelectOnFace)
                    {
                        if (closest_face == null)
                            closest_face = (Selection.SelectOnFace)sel;
                        else
                            return "must select one face, or several edges";
                    }
                    else if (sel is Selection.SelectAlongEdge)
                        all_selected_edges.Add(
                            ((Selection.SelectAlongEdge)sel).AsEdge());
                    else
                        return "can't offset" + sel.GetText(" ");
                }

                // Edges may accompany a face only if they lie on it, and even then the whole face
                // border is offset.
                if (closest_face != null)
                {
                    foreach (SymEdge e in all_selected_edges)
                        if (!closest_face.face.ContainsEdge(e))
                            return "must select one face, or several edges";

                    FoundSelectionFace(ctrl, closest_face, false);
                    return null;
                }


                List<Vector3d> points = new List<Vector3d>();
                foreach (SymEdge e in all_selected_edges)
                {
                    points.Add(e.v1);
                    points.Add(e.v2);
                }
                // Dimension 2 is required; 3 means the edges are not coplanar, and less gives no
                // plane. If aff is null, the code falls through to the hover search below.
                AffineSubspace aff = AffineSubspace.UnionOfPoints(points);
                if (aff != null)
                {
                    switch (aff.Dimension())
                    {
                    case 3:
                        return "selected edges are not coplanar";
                    case 2:
                        break;
                    default:
                        return "must select one face, or several edges";
                    }

                    bool closed_loop = false;
                    if (!ReorderSimplyConnected(all_selected_edges))
                        return "selected edges must form a path";
                    // Chains the reordered edges into vertices. For example, A-B, B-C, C-A give
                    // A,B,C,A; since the last equals the first, the trailing A is popped and the
                    // loop is marked closed.
                    s_vertices = new List<Vector3d> { all_selected_edges[0].v1 };
                    foreach (SymEdge e in all_selected_edges)
                        s_vertices.Add(e.v2);
                    if (s_vertices.Last() == s_vertices[0])
                    {
                        s_vertices.Pop();
                        closed_loop = true;
                    }
                    s_vertices_plane = (Plane)aff;
                    s_ctrl_position = GetPos(ctrl);
                    s_closed_loop = closed_loop;
                    return null;
                }
            }

            // With no usable explicit selection, only a hovered face yields a chain. Groups get a
            // refusal, and anything else returns null with s_vertices still null.
            Selection.Select closest = FindClosest(ctrl, 35);
            AlignmentHapticFeedback(closest, ctrl, true);
            if (closest is Selection.SelectOnFace)
                FoundSelectionFace(ctrl, (Selection.SelectOnFace)closest, true);
            else if (closest is Selection.SelectGroup)
                return "can't offset" + closest.GetText(" ");

            return null;
        }

        /// <summary>
        /// Greedily grows the chain edges[0..j-1] by finding any later edge whose end matches the
        /// chain's last vertex, flipping it if needed, and swapping it into slot j. At the first
        /// dead end, the built chain is reversed so growth continues from its other side; a second
        /// dead end means no single path exists. Trace for B-C, A-B, C-D: C-D joins; at D the chain
        /// becomes D-C, C-B; then A-B is flipped to B-A. Vertices are compared with exact equality.
        /// </summary>
        bool ReorderSimplyConnected(List<SymEdge> edges, int j = 1, bool swapped = false)
        {
            /* Rearranges the edges in-place so that they are in a loop.
               Some edges may be reversed.  Returns False if this is
               not possible.
             */
            while (j < edges.Count)
            {

                Vector3d last = edges[j - 1].v2;
                int match_index = -1;
                for (int s = j; s < edges.Count; s++)
                {
                    if (edges[s].v1 == last)
                    {
                        match_index = s;
                        break;
                    }
                    if (edges[s].v2 == last)
                    {
                        edges[s] = new SymEdge(edges[s].v2, edges[s].v1);
                        match_index = s;
                        break;
                    }
                }
                if (match_index >= 0)
                {
                    SymEdge tmp = edges[j];
                    edges[j] = edges[match_index];
                    edges[match_index] = tmp;
                    ++j;
                    continue;
                }
                if (swapped)
                    return false;

                // Flips every edge of the built chain, then the loop below reverses their order.
                // Together these turn start-to-end into end-to-start.
                for (int s = 0; s < j; s++)
                    edges[s] = new SymEdge(edges[s].v2, edges[s].v1);
                for (int s = 0; s < j - 1 - s; s++)
                {
                    SymEdge tmp = edges[s];
                    edges[s] = edges[j - 1 - s];
                    edges[j - 1 - s] = tmp;
                }
                return ReorderSimplyConnected(edges, j, true);
            }
            return true;
        }

        /// <summary>
        /// Scans consecutive vertex pairs. For a closed loop the first pair is (last, first); for
        /// an open path at_start skips that wrap-around pair. With no pair, the default SymEdge is
        /// returned.
        /// </summary>
        SymEdge ClosestEdge(Vector3d target_point)
        {
            double closest_dist = double.PositiveInfinity;
            SymEdge closest_edge = new SymEdge();
            Vector3d prev_v = s_vertices.Last();
            bool at_start = !s_closed_loop;
            foreach (Vector3d v in s_vertices)
            {
                if (!at_start)
                {
                    double dist = target_point.DistanceToSegment2(prev_v, v);
                    if (dist < closest_dist)
                    {
                        closest_edge = new SymEdge(prev_v, v);
                        closest_dist = dist;
                    }
                }
                else at_start = false;
                prev_v = v;
            }
            return closest_edge;
        }

        void StartOffset(Vector3d edge_dir)
        {
            // The cross product of the edge direction and the plane normal lies in the plane and
            // is perpendicular to the edge, so moving along it shifts the edge sideways.
            move_line = new Line(start_point, Vector3d.Cross(edge_dir, s_vertices_plane.normal).normalized);
            // The ignore_snaps passed to every drag adjustment covers the plane through
            // start_point normal to move_line.
            ignore_snaps = IgnoreSnaps.InSubspace(Plane.FromPointAndNormal(start_point, move_line.axis));
            new_vertices = null;
            current_distance = 0;
            fixed_distance = 0;

            StartListening(new RecognizeNumbers.NumberRecognized(OnNumbersRecognized));
        }

        /// <summary>
        /// Combines the typed operation and value with current_distance and stores the result in
        /// fixed_distance.
        /// </summary>
        void OnNumbersRecognized(char operation, double value1)
        {
            RecognizeNumbers.Apply(operation, current_distance, value1, out fixed_distance);
        }

        protected override void HandleDrag(BaroqueUI.Controller follow_ctrl, BaroqueUI.Controller other_ctrl = null)
        {
            /* Points of s_vertices:
            
                    .....O---S---E...           S, E are "prev" and "next"
                        /
                       O (V)
                      /
                     /
                    X

               Pick two vertices, previous and next, to compute their normalized corresponding
               vectors S-O and E-O.  Make a vector O-X along (S-O+E-O).  Offset it so that
               its projection on (S-O) and (E-O) over (S-O+E-O) is constant.
             */

            AddOtherInputPoints(other_ctrl);

            Selection.Select closest = FindClosest(follow_ctrl, 80);
            AdjustOpt opt = new AdjustOpt
            {
                max_inputpoints = 1,
                follow_ctrl = follow_ctrl,
                ignore_snaps = ignore_snaps,
            };
            AdjustToken token = AutoAdjustStart(ref closest, opt);
            // Only without a typed distance, and only when snapping still allows motion along the
            // move line, the distance may be rounded. When rounding applies, the point is pinned
            // to that spot on the line.
            if (fixed_distance == 0 && token.subspace.Contains(move_line))
            {
                double distance = Vector3d.Dot(move_line.axis, closest.GetPoint() - start_point);
                if (TryRoundDistanceToCmScale(ref distance))
                {
                    Vector3d new_point = start_point + distance * move_line.axis;
                    closest.Adjust(new_point);      // project on the line
                    token.subspace = new SinglePoint(new_point);
                }
            }
            AutoAdjustDone(closest, token);
            CustomHintAndInputPoint(follow_ctrl, closest, null);

            double offset_distance;
            // Without a typed distance, the point is dropped onto the plane, then onto the move
            // line, and its signed coordinate is used. For example, axis (0,1,0), start (0.5,0,0)
            // and proj (0.5,0.3,0) give 0.3. With a typed distance, the controller only chooses
            // the side.
            if (fixed_distance == 0)
            {
                OverlayPointer(start_point, Quaternion.identity, selection.verySmallSpherePrefab, lineToEdgeMat);
                closest.FlashSnatchIcon(true);

                Vector3d pos = closest.GetPoint();

                // pos --> proj --> start_point:  the 90-90-n path used for implicit snapping
                pos = s_vertices_plane.ProjectPointInside(pos);
                OverlayEdge(closest.GetPoint(), pos, lineToLineMat, 0);
                Vector3d proj = move_line.ProjectPointInside(pos);
                OverlayEdge(pos, proj, lineToLineMat, 0);

                offset_distance = Vector3d.Dot(move_line.axis, proj - start_point);
            }
            else
            {
                offset_distance = Vector3d.Dot(move_line.axis, closest.GetPoint() - start_point) >= 0 ? fixed_distance : -fixed_distance;
            }

            /* Draw the figure.  Note that the left and right angles have to be redone
               here, as opposed to cached during HandleHover().
             */
            Vector3d vert1 = start_point;
            Vector3d vert2 = start_point + offset_distance * move_line.axis;
            OverlayEdge(vert1, vert2, lineToEdgeMat, 0);

            current_distance = OverlayDistanceKeypad(other_ctrl, vert1, vert2, fixed_distance != 0,
                                                     OnNumbersRecognized);

            new_vertices = new List<Vector3d>();
            // For each vertex prev_v, prev_prev_v is its predecessor and v its successor. At the
            // ends of an open path, these repeat the vertex itself.
            Vector3d prev_prev_v = s_vertices[s_closed_loop ? s_vertices.Count - 1 : 0];
            Vector3d prev_v = s_vertices[0];
            for (int iv = 1; iv <= s_vertices.Count; ++iv)
            {
                Vector3d v = s_vertices[iv < s_vertices.Count ? iv : (s_closed_loop ? 0 : iv - 1)];
                // vp and vn are in-plane normals of the incoming and outgoing edges, using the
                // same cross-product convention as move_line. A positive offset_distance therefore
                // shifts the picked edge toward the controller.
                Vector3d vp = Vector3d.Cross(prev_v - prev_prev_v, s_vertices_plane.normal);
                Vector3d vn = Vector3d.Cross(v - prev_v, s_vertices_plane.normal);
                // A zero normal comes from a repeated endpoint of an open path. Reusing the other
                // edge's normal moves that end straight sideways.
                if (vp == Vector3d.zero) vp = vn;
                if (vn == Vector3d.zero) vn = vp;
                vp = vp.normalized;
                vn = vn.normalized;
                Vector3d vsum = vp + vn;
                // Scaling vsum so its component along vp equals offset_distance keeps both
                // adjacent new edges at that distance. At a right corner, vsum=(1,1) with
                // projection 1 moves the corner by (d,d). On a straight run, 2vp with projection 2
                // moves it by d·vp. Near a full fold-back, projection ≤ EPSILON leaves vsum
                // unscaled.
                double projection = Vector3d.Dot(vsum, vp);
                if (projection > EPSILON)
                    vsum *= offset_distance / projection;
                new_vertices.Add(prev_v + vsum);
                prev_prev_v = prev_v;
                prev_v = v;
            }

            // Draws the new chain, skipping the wrap-around segment for open paths in the same way
            // as ClosestEdge.
            prev_v = new_vertices.Last();
            bool at_start = !s_closed_loop;
            for (int i = 0; i < new_vertices.Count; i++)
            {
                Vector3d v = new_vertices[i];
                if (!at_start)
                    OverlayEdge(prev_v, v, newSegmentMat, THICK_LINE);
                else
                    at_start = false;
                prev_v = v;
            }
        }
        
        /// <summary>
        /// Returns early if no drag frame ran. Otherwise n offset vertices become n edges for a
        /// loop or n-1 for a path, in group coordinates, queued before apply_offset.
        /// </summary>
        protected override void HandleAccept()
        {
            if (new_vertices == null)
                return;

            NativeTransform group = ExecuteOp.GetNativeGroupTransform();
            List<KBase> all_ops = new List<KBase>();

            Vector3d prev_v = new_vertices.Last();
            bool at_start = !s_closed_loop;
            for (int i = 0; i < new_vertices.Count; i++)
            {
                Vector3d v = new_vertices[i];
                if (!at_start)
                {
                    all_ops.Add(new T_Pencil.KAddEdge
                    {
                        v1 = group.Point3a(prev_v),
                        v2 = group.Point3a(v),
                    });
                    OverlayEdge(prev_v, v, null, 0);
                }
                else
                    at_start = false;
                prev_v = v;
            }

            all_ops.Add(apply_offset);
            ExecuteOp.ExecuteOperations(group, all_ops);
        }

        protected override void InitializeTool()
        {
            apply_offset = KApplyGeometry.Prebuild("Offset", GetToolPrefab());
        }

        /// <summary>
        /// Lets the offset distance be typed through the same handler as the keypad.
        /// </summary>
        public override IEnumerable<PopupMenuItem> ToolMenuCommands(BaroqueUI.Controller ctrl)
        {
            List<PopupMenuItem> answer = new List<PopupMenuItem>();
            answer.Add(DistanceMenuItem("set distance...", ctrl, current_distance, OnNumbersRecognized));
            return answer;
        }
    }
}
