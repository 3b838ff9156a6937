using System;
using VRSketch4.AffineSpace;

namespace VRSketch4
{
    /// <summary>
    /// A point that offers alignment guides to the tools: the starting point of a drag, or a point
    /// that the controller rested on (Selection.input_points). Its regular guides are the lines
    /// through it along the three model axes, or only its forced line or plane if it has one. An
    /// input point made from an edge or a face also offers remote guides from another origin: the
    /// line parallel to the edge, or the line along the face's normal.
    /// </summary>
    public class InputPoint
    {
        [Flags]
        public enum EInputPointGuide
        {
            None = 0,
            Regular = 1,
            Remote = 2,
        }

        readonly Selection selection;
        Vector3d position;
        /// <summary>What the point is on, for containment between input points.</summary>
        AffineSubspace subspace;
        /// <summary>The edge line or face plane giving the remote guides, if any.</summary>
        AffineSubspace remote;

        /// <summary>The only guide of a guide line (a unit direction).</summary>
        public Vector3d? forced_line_direction;
        /// <summary>The only guide of a guide plane through the point (a unit normal).</summary>
        public Vector3d? forced_plane_normal;

        public Selection.Select single_selection { get; private set; }

        public InputPoint(Selection selection)
        {
            this.selection = selection;
            single_selection = new Selection.SelectVoid();
            subspace = WholeSpace.singleton;
        }

        public Vector3d GetPosition()
        {
            return position;
        }

        public void SetPosition(Vector3d position)
        {
            this.position = position;
            single_selection = new Selection.SelectVoid { position = position };
            subspace = new SinglePoint(position);
            remote = null;
        }

        /// <summary>
        /// At the point of 'closest'. 'subspace', if given, is what that point lies on (the
        /// vertex, the edge's line, the face's plane): an edge or face then gives remote guides.
        /// </summary>
        public void SetPosition(Selection.Select closest, AffineSubspace subspace = null)
        {
            position = closest.GetPoint();
            single_selection = closest;
            this.subspace = subspace ?? new SinglePoint(position);
            remote = subspace != null && (subspace.Dimension() == 1 || subspace.Dimension() == 2) ? subspace : null;
        }

        public bool HasForcedLineDirection(out Vector3d direction)
        {
            direction = forced_line_direction ?? Vector3d.zero;
            return forced_line_direction.HasValue;
        }

        public bool HasForcedPlaneDirection()
        {
            return forced_plane_normal.HasValue;
        }

        AffineSubspace[] RegularGuides()
        {
            if (forced_line_direction.HasValue)
                return new AffineSubspace[] { new Line(position, forced_line_direction.Value) };
            if (forced_plane_normal.HasValue)
                return new AffineSubspace[] { Plane.FromPointAndNormal(position, forced_plane_normal.Value) };
            var axes = SceneLoader.Get<Model>().axes;
            return new AffineSubspace[] {
                new Line(position, axes[0].normalized),
                new Line(position, axes[1].normalized),
                new Line(position, axes[2].normalized),
            };
        }

        /// <summary>
        /// Among 'guides', the one whose intersection with 'subspace' is smaller than 'subspace'
        /// and nearest to 'point', within the vertex snapping distance; false if none.
        /// </summary>
        bool BestGuide(AffineSubspace[] guides, Vector3d point, ref AffineSubspace subspace,
                       ToolBase.IgnoreSnaps ignore_snaps)
        {
            AffineSubspace best = null;
            double best_distance = selection.DistanceVertexMin();
            foreach (var guide in guides)
            {
                if (ToolBase.IgnoreSnaps.Snap(ignore_snaps, guide))
                    continue;
                var result = subspace;
                if (!AffineSubspace.TryIntersect(ref result, guide) || result.Dimension() >= subspace.Dimension())
                    continue;
                double d = result.AbsoluteDistanceToPoint(point);
                if (d < best_distance)
                {
                    best_distance = d;
                    best = result;
                }
            }
            if (best == null)
                return false;
            subspace = best;
            return true;
        }

        /// <summary>
        /// Narrows 'final_subspace' with the guide of this input point nearest to 'point', then
        /// with a remote guide from 'fixed_distance_origin'. The caller checks that the narrowed
        /// point is near enough, and undoes it otherwise.
        /// </summary>
        public EInputPointGuide AddAlignment(Vector3d point, ref AffineSubspace final_subspace,
                                             ToolBase.IgnoreSnaps ignore_snaps, Vector3d? fixed_distance_origin)
        {
            var result = EInputPointGuide.None;
            if (BestGuide(RegularGuides(), point, ref final_subspace, ignore_snaps))
                result |= EInputPointGuide.Regular;

            if (remote != null && fixed_distance_origin.HasValue
                    && Vector3d.Distance(fixed_distance_origin.Value, position) > Selection.EPSILON)
            {
                var origin = fixed_distance_origin.Value;
                Vector3d direction = remote is Line line ? line.axis : ((Plane)remote).normal;
                var guides = new AffineSubspace[] { new Line(origin, direction.normalized) };
                if (BestGuide(guides, point, ref final_subspace, ignore_snaps))
                    result |= EInputPointGuide.Remote;
            }
            return result;
        }

        /// <summary>
        /// A snap that the tool said to ignore is dropped (true: the caller gives it up), unless
        /// it is this input point itself.
        /// </summary>
        public bool RemoveAlignment(ref Selection.Select closest, ToolBase.IgnoreSnaps ignore_snaps)
        {
            if (closest is Selection.SelectVoid)
                return false;
            var p = closest.GetPoint();
            return ToolBase.IgnoreSnaps.Snap(ignore_snaps, p) && Vector3d.Distance(p, position) > Selection.EPSILON;
        }

        /// <summary>
        /// Draws the edge or face the remote guide comes from, and the guide from 'origin'.
        /// </summary>
        public void OverlayRemoteSingleSelection(Vector3d origin, Vector3d final_position)
        {
            single_selection.Flash(Selection.REMOTE_ALIGN_COLOR);
            ToolBase.OverlayEdge(origin, final_position,
                                 Selection.GetThickDashedLineMaterial(Selection.REMOTE_ALIGN_COLOR), 0, use_uv: true);
        }

        /// <summary>
        /// Same place, and what 'other' lies on is inside what this one lies on.
        /// </summary>
        public bool ContainsInputPoint(InputPoint other)
        {
            return Vector3d.Distance(position, other.position) < Selection.EPSILON
                && subspace.Contains(other.subspace);
        }

        /// <summary>
        /// This newer point replaces 'older': it keeps its own data and takes what it lacks.
        /// </summary>
        public void MergeWithOlder(InputPoint older)
        {
            if (remote == null)
                remote = older.remote;
            if (!forced_line_direction.HasValue && !forced_plane_normal.HasValue)
            {
                forced_line_direction = older.forced_line_direction;
                forced_plane_normal = older.forced_plane_normal;
            }
        }

        /// <summary>
        /// This older point stays in place of 'newer' and takes its newer data.
        /// </summary>
        public void MergeWithNewer(InputPoint newer)
        {
            if (!(newer.single_selection is Selection.SelectVoid))
                single_selection = newer.single_selection;
            if (newer.remote != null)
                remote = newer.remote;
            if (newer.forced_line_direction.HasValue || newer.forced_plane_normal.HasValue)
            {
                forced_line_direction = newer.forced_line_direction;
                forced_plane_normal = newer.forced_plane_normal;
            }
        }
    }
}
