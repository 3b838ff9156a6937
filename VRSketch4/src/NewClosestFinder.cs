/*
 * Turns a controller position into a snap. FindClosest takes a BVH read access when one is
 * available, asks ClosestFinder for the nearest geometry, and lets SnapOnGeometry try a vertex, an
 * edge and a face in turn; the other Snap methods are the fallbacks, and SelectVoid is the last
 * resort. Distances are measured in model coordinates, by mapping local vertices through the
 * group's matrix, while snap positions stay local. GeometriesOf collects the faces and edges that
 * share a vertex or an edge through a tiny-box BVH query, and CompleteEdgeFEGeoms caches that
 * result per edge in a static dictionary under a lock until ClearCache runs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VRSketch4.AffineSpace;

namespace VRSketch4
{
    /// <summary>
    /// What a controller points at: the nearest geometry (ClosestFinder) turned into a snap, in
    /// this order: a vertex within the vertex distance, the midpoint of an edge, a point along an
    /// edge within the edge distance, a point on a face within the face distance. Geometry of a
    /// group other than the current one gives a SelectGroup around that snap. Failing that,
    /// depending on the 'ignore' flags (Selection.IGN_* and ACCEPT_*): the section plane, the
    /// frame around a subgroup, the model's axes; and otherwise nothing (SelectVoid). Snaps are
    /// in the coordinates of their group's definition.
    /// </summary>
    public static class NewClosestFinder
    {
        /// <summary>
        /// The faces and edges holding each edge asked by CompleteEdgeFEGeoms.
        /// </summary>
        static readonly Dictionary<SymEdge, List<AbstractGeometry>> edge_fegeoms_cache =
            new Dictionary<SymEdge, List<AbstractGeometry>>();

        /// <summary>
        /// CompleteEdgeFEGeoms never removes an entry itself, so entries stay until this is called.
        /// </summary>
        public static void ClearCache()
        {
            lock (edge_fegeoms_cache)
                edge_fegeoms_cache.Clear();
        }

        /// <summary>
        /// Fills the faces and edges of the current group that hold the edge.
        /// </summary>
        public static void CompleteEdgeFEGeoms(Geometry geometry, Selection.SelectAlongEdge sae)
        {
            // The cache key is built from the edge's two local endpoints.
            var edge = new SymEdge(sae.p1, sae.p2);
            List<AbstractGeometry> result;
            // The lock is held only for the lookup and for the store, not during the BVH search.
            // Two threads may therefore compute the same edge, and the later store wins.
            lock (edge_fegeoms_cache)
                edge_fegeoms_cache.TryGetValue(edge, out result);
            if (result == null)
            {
                using (var bvh = geometry.WaitBVHAccess())
                {
                    var group = bvh.read_access.CurrentGroup();
                    // Only p1 is searched around: any geometry containing the edge contains p1. It
                    // is mapped into model coordinates because the BVH is queried there.
                    result = GeometriesOf(bvh, group, group.matrix.MultiplyPoint(sae.p1),
                                          fedef => fedef.ContainsEdge(edge));
                }
                lock (edge_fegeoms_cache)
                    edge_fegeoms_cache[edge] = result;
            }
            sae.fegeoms = result;
        }

        /// <summary>
        /// The non-hidden geometries of 'group' near 'model_point' whose definition passes 'test'.
        /// </summary>
        static List<AbstractGeometry> GeometriesOf(Geometry.BVHAccess bvh, GroupGeometry group,
                                                   Vector3d model_point, Func<FaceEdgeDefinition, bool> test)
        {
            var result = new List<AbstractGeometry>();
            // A box 2e-4 wide around the point, in float. The point itself must lie on the
            // geometry for it to be found.
            Vector3 margin = Vector3.one * 1e-4f;
            var box = new BVH.BBox((Vector3)model_point - margin, (Vector3)model_point + margin);
            // The callback's result decides whether to descend. Leaves (AbstractGeometry) are
            // tested and return false, while inner nodes are entered only if their box touches the
            // query box.
            bvh.LocateSelect(node =>
            {
                if (node is AbstractGeometry geom)
                {
                    if (geom.group_geom == group && !geom.IsHidden && test(geom.GetFaceEdgeDefinition()))
                        result.Add(geom);
                    return false;
                }
                return node.bbox.Touches(box);
            });
            return result;
        }

        public static Selection.Select FindClosest(Selection selection, BaroqueUI.Controller ctrl, Vector3d pos,
                                                   int ignore, Dictionary<FaceEdgeDefinition, bool[]> ignore_vertices)
        {
            Selection.Select found = null;
            var geometry = selection.geometry;
            // Without geometry or a BVH access, the geometric snaps are skipped, but the section
            // plane and referential fallbacks still run.
            if (geometry != null && geometry.TryBVHAccess(out var bvh))
            {
                using (bvh)
                {
                    ClosestFinder.FaceFilterDelegate face_filter = null;
                    // With this flag, only faces whose group is not is_active_self are accepted.
                    if ((ignore & Selection.IGN_FACE_IN_CURRENT_GROUP) != 0)
                        face_filter = fgeom => !fgeom.group_geom.is_active_self;
                    var geom = ClosestFinder.SearchClosestGeometry(bvh, (Vector3)pos, ignore, face_filter);
                    if (geom != null)
                        found = SnapOnGeometry(selection, bvh, geom, pos, ignore);
                    // The kept vertices are searched only if no vertex was found. A kept vertex
                    // within range replaces an edge or face snap, and `?? found` keeps the earlier
                    // snap otherwise.
                    if (!(found is Selection.SelectVertex) && ignore_vertices != null
                            && (ignore & (Selection.IGN_VERTEX | Selection.IGN_VERTEX_ALONE)) == 0)
                        found = SnapOnKeptVertex(selection, bvh, pos, ignore_vertices) ?? found;
                    if (found == null && (ignore & Selection._ACCEPT_SUBGROUP_FRAME) != 0)
                        found = SnapOnGroupFrame(selection, bvh, pos);
                }
            }
            // These fallbacks run after the BVH access has been released, and need none.
            if (found == null && (ignore & Selection.ACCEPT_SECTIONPLANE) != 0)
                found = SnapOnSectionPlane(selection, pos);
            if (found == null && (ignore & Selection.ACCEPT_REFERENTIAL) != 0)
                found = SnapOnReferential(selection, pos);
            // The result is never null.
            return found ?? new Selection.SelectVoid { position = pos };
        }

        static Selection.Select SnapOnGeometry(Selection selection, Geometry.BVHAccess bvh, AbstractGeometry geom,
                                               Vector3d pos, int ignore)
        {
            var group = geom.group_geom;
            var to_model = group.matrix;
            var to_local = group.inverse_original;
            var fedef = geom.GetFaceEdgeDefinition();
            double vmin = selection.DistanceVertexMin();
            // With PREFER_NEARBY_EDGES the edge threshold shrinks to the vertex threshold, e.g. to
            // vmin 0.01 instead of a larger edge distance.
            double emin = (ignore & Selection.PREFER_NEARBY_EDGES) != 0 ? vmin : selection.DistanceEdgeMin();
            double fmin = selection.DistanceFaceMin();
            Selection.Select item = null;

            if ((ignore & (Selection.IGN_VERTEX | Selection.IGN_VERTEX_ALONE)) == 0)
            {
                // Starting from the threshold means only a vertex strictly closer than vmin can
                // win, and the nearest one does.
                double best = vmin;
                Vector3d? vertex = null;
                fedef.ForEachVertex(v =>
                {
                    double d = Vector3d.Distance(to_model.MultiplyPoint(v), pos);
                    if (d < best)
                    {
                        best = d;
                        vertex = v;
                    }
                });
                if (vertex.HasValue)
                {
                    var v = vertex.Value;
                    item = new Selection.SelectVertex
                    {
                        position = v,
                        fegeoms = GeometriesOf(bvh, group, to_model.MultiplyPoint(v), f => f.ContainsVertex(v)),
                    };
                }
            }

            if (item == null && (ignore & Selection.IGN_EDGE) == 0)
            {
                double best = emin;
                SymEdge? edge = null;
                fedef.ForEachEdge(e =>
                {
                    // The square root turns the result of DistanceToSegment2 into a plain
                    // distance, comparable to emin.
                    double d = Math.Sqrt(pos.DistanceToSegment2(to_model.MultiplyPoint(e.v1), to_model.MultiplyPoint(e.v2)));
                    if (d < best)
                    {
                        best = d;
                        edge = e;
                    }
                }, (ignore & Selection.IGN_HIDDEN_EDGE) != 0);
                if (edge.HasValue)
                {
                    var e = edge.Value;
                    Vector3d m1 = to_model.MultiplyPoint(e.v1), m2 = to_model.MultiplyPoint(e.v2);
                    var sae = new Selection.SelectAlongEdge
                    {
                        p1 = e.v1,
                        p2 = e.v2,
                        fegeoms = GeometriesOf(bvh, group, m1, f => f.ContainsEdge(e)),
                    };
                    // For example, with emin 0.01 and the model-space midpoint 0.006 away, the
                    // snap is fraction 0.5, marked exact. Otherwise Adjust places the point from
                    // pos converted into local coordinates.
                    if ((ignore & Selection.IGN_MIDPOINT) == 0 && Vector3d.Distance(pos, (m1 + m2) * 0.5) < emin)
                    {
                        sae.fraction = 0.5;
                        sae.exact_fraction = true;
                    }
                    else
                        sae.Adjust(to_local.MultiplyPoint(pos));
                    item = sae;
                }
            }

            if (item == null && (ignore & Selection.IGN_FACE) == 0 && geom is FaceGeometry fgeom)
            {
                var plane = fgeom.GetLocalPlane();
                // The face is kept only when pos is within fmin of its plane and lies inside the
                // face. The projected point is then converted with to_local.
                if (Math.Abs(plane.SignedDistanceToPoint(pos)) < fmin && fgeom.PointInsideFace((Vector3)pos))
                    item = selection.TurnToSelection(fgeom, to_local.MultiplyPoint(plane.ProjectPointInside(pos)));
            }

            // Snaps in the active group are returned as they are; snaps in any other group are
            // wrapped by TryTurnToSelection around that group.
            if (item == null || group.is_active_self)
                return item;
            return selection.TryTurnToSelection(group, item);
        }

        /// <summary>
        /// The vertices that stay in place in the faces and edges hidden while a tool moves
        /// them ('false' in their mask, in the order of EnumVertices) can still be snapped to.
        /// </summary>
        static Selection.Select SnapOnKeptVertex(Selection selection, Geometry.BVHAccess bvh, Vector3d pos,
                                                 Dictionary<FaceEdgeDefinition, bool[]> ignore_vertices)
        {
            // All kept vertices are mapped with the current group's matrix.
            var group = bvh.read_access.CurrentGroup();
            double best = selection.DistanceVertexMin();
            Vector3d? vertex = null;
            foreach (var kv in ignore_vertices)
            {
                int i = 0;
                foreach (var v in kv.Key.EnumVertices())
                {
                    // A true entry hides the vertex. Vertices beyond the end of the mask are
                    // skipped.
                    if (i < kv.Value.Length && !kv.Value[i])
                    {
                        double d = Vector3d.Distance(group.matrix.MultiplyPoint(v), pos);
                        if (d < best)
                        {
                            best = d;
                            vertex = v;
                        }
                    }
                    i++;
                }
            }
            if (!vertex.HasValue)
                return null;
            var vx = vertex.Value;
            return new Selection.SelectVertex
            {
                position = vx,
                fegeoms = GeometriesOf(bvh, group, group.matrix.MultiplyPoint(vx), f => f.ContainsVertex(vx)),
            };
        }

        /// <summary>
        /// With the frames around groups shown, an edge of the frame of a child of the current
        /// group picks that group.
        /// </summary>
        static Selection.Select SnapOnGroupFrame(Selection selection, Geometry.BVHAccess bvh, Vector3d pos)
        {
            var model = SceneLoader.Get<Model>();
            if (!model.frameAroundGroups)
                return null;
            // The nearest frame edge over all children wins, and it must be strictly closer than
            // the edge distance.
            double best = selection.DistanceEdgeMin();
            GroupGeometry found = null;
            foreach (var child in bvh.read_access.CurrentGroup().children)
            {
                if (!StaticGroupFrames.TryGetNABounds(child, out var nab))
                    continue;
                // dx, dy and dz are half extents: mid ± dx spans a full box edge. Each pass covers
                // the 4 edges parallel to dx, at the offsets ±dy ±dz.
                Vector3d c = nab.center, dx = nab.dx, dy = nab.dy, dz = nab.dz;
                for (int i = 0; i < 3; i++)
                {
                    for (int sy = -1; sy <= 1; sy += 2)
                        for (int sz = -1; sz <= 1; sz += 2)
                        {
                            var mid = c + sy * dy + sz * dz;
                            double d = Math.Sqrt(pos.DistanceToSegment2(mid - dx, mid + dx));
                            if (d < best)
                            {
                                best = d;
                                found = child;
                            }
                        }
                    // The roles are rotated so that the next pass covers the edges parallel to the
                    // next axis, 12 edges in all after three passes.
                    var tmp = dx; dx = dy; dy = dz; dz = tmp;
                }
            }
            return found == null ? null : selection.TryTurnToSelection(found);
        }

        static Selection.Select SnapOnSectionPlane(Selection selection, Vector3d pos)
        {
            if (!T_SectionPlane.TryGetSectionPlane(out var plane))
                return null;
            // The section plane uses the same threshold as faces.
            if (Math.Abs(plane.SignedDistanceToPoint(pos)) >= selection.DistanceFaceMin())
                return null;
            return new T_SectionPlane.SelectSectionPlane { plane = plane, position = plane.ProjectPointInside(pos) };
        }

        /// <summary>
        /// Index i names model.axes[i].
        /// </summary>
        static readonly string[] AXIS_NAMES = { "red axis", "blue axis", "green axis" };

        /// <summary>
        /// The origin of the model's axes, or a point on one of them.
        /// </summary>
        static Selection.Select SnapOnReferential(Selection selection, Vector3d pos)
        {
            var model = SceneLoader.Get<Model>();
            var origin = model.ReferentialToPosition(Vector3d.zero);
            // The origin is tested first with the vertex threshold, so near the origin it wins
            // over any axis.
            if (Vector3d.Distance(origin, pos) < selection.DistanceVertexMin())
                return new Selection.SelectSubspace
                {
                    position = origin,
                    subspace = new SinglePoint(origin),
                    select_name = "origin",
                };
            double best = selection.DistanceEdgeMin();
            Selection.SelectSubspace result = null;
            for (int i = 0; i < 3; i++)
            {
                // An infinite line through the origin, so a point beyond the visible axis still
                // snaps.
                var axis = new Line(origin, model.axes[i].normalized);
                double d = axis.AbsoluteDistanceToPoint(pos);
                if (d < best)
                {
                    best = d;
                    result = new Selection.SelectSubspace
                    {
                        position = axis.ProjectPointInside(pos),
                        subspace = axis,
                        select_name = AXIS_NAMES[i],
                    };
                }
            }
            // The nearest axis within the edge distance, or null if there is none.
            return result;
        }
    }
}
