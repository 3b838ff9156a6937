using System;
using System.Collections.Generic;
using System.Linq;

namespace VRSketch4.AffineSpace
{
    /// <summary>
    /// Thrown when two subspaces that must meet do not (AffineSubspace.Intersect, and the tools'
    /// adjustments that must stay inside a restricting subspace).
    /// </summary>
    public class EmptyIntersection : Exception
    {
    }

    /// <summary>
    /// An affine subspace of 3D space: a point, a line, a plane or the whole space. Snapping uses
    /// them for "where the point may still move": intersecting them lowers the dimension, and
    /// projecting puts a point back inside. All tests allow EPSILON of distance (and of direction,
    /// on unit vectors).
    /// </summary>
    public abstract class AffineSubspace
    {
        public const double EPSILON = 1e-5;

        /// <summary>0 for a point, 1 for a line, 2 for a plane, 3 for the whole space.</summary>
        public abstract int Dimension();

        /// <summary>The closest point inside the subspace.</summary>
        public abstract Vector3d ProjectPointInside(Vector3d point);

        /// <summary>Some point of the subspace.</summary>
        protected internal abstract Vector3d AnyPoint();

        /// <summary>An orthonormal basis of the subspace's directions (Dimension() vectors).</summary>
        protected internal abstract Vector3d[] Directions();

        /// <summary>The component of 'vector' along the subspace's directions.</summary>
        public Vector3d ProjectVectorInside(Vector3d vector)
        {
            var result = Vector3d.zero;
            foreach (var d in Directions())
                result += Vector3d.Dot(vector, d) * d;
            return result;
        }

        public double AbsoluteDistanceToPoint(Vector3d point)
        {
            return Vector3d.Distance(point, ProjectPointInside(point));
        }

        public bool Contains(Vector3d point)
        {
            return AbsoluteDistanceToPoint(point) < EPSILON;
        }

        /// <summary>True if 'other' lies entirely inside this subspace.</summary>
        public bool Contains(AffineSubspace other)
        {
            if (other.Dimension() > Dimension() || !Contains(other.AnyPoint()))
                return false;
            foreach (var d in other.Directions())
                if ((d - ProjectVectorInside(d)).magnitude >= EPSILON)
                    return false;
            return true;
        }

        /// <summary>The same subspace, whatever way it is described (a plane's normal may be
        /// reversed, a line's point and direction differ).</summary>
        public bool SameAs(AffineSubspace other)
        {
            return other != null && other.Dimension() == Dimension() && Contains(other);
        }

        /// <summary>
        /// The intersection; throws EmptyIntersection if the two don't meet. When one contains
        /// the other, the smaller one itself is returned.
        /// </summary>
        public AffineSubspace Intersect(AffineSubspace other)
        {
            var result = IntersectOrNull(this, other);
            if (result == null)
                throw new EmptyIntersection();
            return result;
        }

        /// <summary>Replaces 'subspace' by its intersection with 'other', or returns false
        /// and leaves it unchanged if they don't meet.</summary>
        public static bool TryIntersect(ref AffineSubspace subspace, AffineSubspace other)
        {
            var result = IntersectOrNull(subspace, other);
            if (result == null)
                return false;
            subspace = result;
            return true;
        }

        static AffineSubspace IntersectOrNull(AffineSubspace a, AffineSubspace b)
        {
            if (a.Dimension() < b.Dimension())
            {
                var tmp = a; a = b; b = tmp;
            }
            if (a.Contains(b))
                return b;
            switch (b)
            {
                case SinglePoint _:
                    return null;
                case Line lb when a is Plane pa:
                    return IntersectLinePlane(lb, pa);
                case Line lb when a is Line la:
                    return IntersectLines(la, lb);
                case Plane pb when a is Plane pa:
                    return IntersectPlanes(pa, pb);
            }
            return null;   // unreachable: the whole space contains everything
        }

        static AffineSubspace IntersectLinePlane(Line line, Plane plane)
        {
            double dot = Vector3d.Dot(plane.normal, line.axis);
            if (Math.Abs(dot) < EPSILON)
                return null;   // parallel and not inside (Contains was false)
            double t = -plane.SignedDistanceToPoint(line.origin) / dot;
            return new SinglePoint(line.origin + t * line.axis);
        }

        static AffineSubspace IntersectLines(Line a, Line b)
        {
            var w = a.origin - b.origin;
            double dab = Vector3d.Dot(a.axis, b.axis);
            double denom = 1 - dab * dab;
            if (Vector3d.Cross(a.axis, b.axis).magnitude < EPSILON)
                return null;   // parallel and distinct
            double da = Vector3d.Dot(a.axis, w), db = Vector3d.Dot(b.axis, w);
            var pa = a.origin + ((dab * db - da) / denom) * a.axis;
            var pb = b.origin + ((db - dab * da) / denom) * b.axis;
            if (Vector3d.Distance(pa, pb) >= EPSILON)
                return null;   // skew lines
            return new SinglePoint((pa + pb) * 0.5);
        }

        static AffineSubspace IntersectPlanes(Plane a, Plane b)
        {
            var u = Vector3d.Cross(a.normal, b.normal);
            double u2 = u.sqrMagnitude;
            if (Math.Sqrt(u2) < EPSILON)
                return null;   // parallel and distinct
            // the point of both planes closest to the origin: n1.x = -d1 and n2.x = -d2
            var p = (-a.distance * Vector3d.Cross(b.normal, u) - b.distance * Vector3d.Cross(u, a.normal)) / u2;
            return new Line(p, u);
        }

        /// <summary>The image of the subspace by the matrix (lower dimension if it flattens it).
        /// A plane's normal follows the cross product of its transformed directions, so a
        /// mirroring matrix turns it to the other side.</summary>
        public AffineSubspace Transform(Matrix4x4d matrix)
        {
            return FromSpan(matrix.MultiplyPoint(AnyPoint()),
                            Directions().Select(d => matrix.MultiplyVector(d)));
        }

        /// <summary>The orthogonal projection of 'other' into this subspace.</summary>
        public AffineSubspace ProjectSubspaceInside(AffineSubspace other)
        {
            return FromSpan(ProjectPointInside(other.AnyPoint()),
                            other.Directions().Select(ProjectVectorInside));
        }

        /// <summary>
        /// The point of the subspace at 'distance' from 'center' that is closest to 'point', or
        /// null if the subspace does not come that close to 'center' (or, for a single point, if
        /// it is not at that distance).
        /// </summary>
        public Vector3d? AdjustAtDistance(Vector3d center, Vector3d point, double distance)
        {
            var foot = ProjectPointInside(center);
            double h = Vector3d.Distance(center, foot);
            if (Dimension() == 0)
                return Math.Abs(h - distance) < EPSILON ? foot : (Vector3d?)null;
            if (h > distance + EPSILON)
                return null;
            double r = Math.Sqrt(Math.Max(0, distance * distance - h * h));
            var dir = ProjectPointInside(point) - foot;
            if (dir.magnitude < EPSILON * EPSILON)
                dir = Directions()[0];
            return foot + r * dir.normalized;
        }

        /// <summary>A plane containing this subspace: the plane itself, or one picked among those
        /// through a line or a point (a transformation may have flattened a face's plane).</summary>
        public Plane GrowRandomlyToPlane()
        {
            if (this is Plane plane)
                return plane;
            var dirs = Directions();
            var normal = dirs.Length == 0 ? Vector3d.up : AnyPerpendicular(dirs[0]);
            return Plane.FromPointAndNormal(AnyPoint(), normal);
        }

        /// <summary>The smallest subspace containing all the points (within EPSILON), or null
        /// if there are none.</summary>
        public static AffineSubspace UnionOfPoints(IEnumerable<Vector3d> points)
        {
            var list = points.ToList();
            if (list.Count == 0)
                return null;
            AffineSubspace result = new SinglePoint(list[0]);
            while (result.Dimension() < 3)
            {
                // grow towards the farthest point, which gives the best-defined directions
                double best = EPSILON;
                Vector3d? farthest = null;
                foreach (var p in list)
                {
                    double d = result.AbsoluteDistanceToPoint(p);
                    if (d >= best)
                    {
                        best = d;
                        farthest = p;
                    }
                }
                if (farthest == null)
                    break;
                var origin = result.AnyPoint();
                result = FromSpan(origin, result.Directions().Append(farthest.Value - origin));
            }
            return result;
        }

        /// <summary>The subspace through 'origin' spanned by 'vectors' (Gram-Schmidt; vectors
        /// shorter than EPSILON once orthogonalized add nothing).</summary>
        internal static AffineSubspace FromSpan(Vector3d origin, IEnumerable<Vector3d> vectors)
        {
            var basis = new List<Vector3d>();
            foreach (var v in vectors)
            {
                var w = v;
                for (int pass = 0; pass < 2; pass++)
                    foreach (var b in basis)
                        w -= Vector3d.Dot(w, b) * b;
                if (w.magnitude >= EPSILON && basis.Count < 3)
                    basis.Add(w.normalized);
            }
            switch (basis.Count)
            {
                case 0: return new SinglePoint(origin);
                case 1: return new Line(origin, basis[0]);
                case 2: return Plane.FromPointAndNormal(origin, Vector3d.Cross(basis[0], basis[1]));
                default: return WholeSpace.singleton;
            }
        }

        /// <summary>A unit vector perpendicular to the unit vector 'v'.</summary>
        internal static Vector3d AnyPerpendicular(Vector3d v)
        {
            var other = Math.Abs(v.x) < 0.6 ? Vector3d.right : Vector3d.up;
            return Vector3d.Cross(v, other).normalized;
        }
    }

    /// <summary>The whole 3D space: no restriction at all.</summary>
    public class WholeSpace : AffineSubspace
    {
        public static readonly AffineSubspace singleton = new WholeSpace();

        static readonly Vector3d[] axes = { Vector3d.right, Vector3d.up, Vector3d.forward };

        WholeSpace() { }

        public override int Dimension() { return 3; }
        public override Vector3d ProjectPointInside(Vector3d point) { return point; }
        protected internal override Vector3d AnyPoint() { return Vector3d.zero; }
        protected internal override Vector3d[] Directions() { return axes; }
    }

    public class SinglePoint : AffineSubspace
    {
        public readonly Vector3d position;

        public SinglePoint(Vector3d position) { this.position = position; }

        public override int Dimension() { return 0; }
        public override Vector3d ProjectPointInside(Vector3d point) { return position; }
        protected internal override Vector3d AnyPoint() { return position; }
        protected internal override Vector3d[] Directions() { return Array.Empty<Vector3d>(); }
    }

    /// <summary>The line through 'origin' along the unit vector 'axis'.</summary>
    public class Line : AffineSubspace
    {
        public readonly Vector3d origin;
        public readonly Vector3d axis;

        public Line(Vector3d origin, Vector3d axis)
        {
            this.origin = origin;
            this.axis = axis.normalized;
        }

        public override int Dimension() { return 1; }

        public override Vector3d ProjectPointInside(Vector3d point)
        {
            return origin + Vector3d.Dot(point - origin, axis) * axis;
        }

        protected internal override Vector3d AnyPoint() { return origin; }
        protected internal override Vector3d[] Directions() { return new[] { axis }; }
    }

    /// <summary>
    /// The plane of points x with Dot(normal, x) + distance == 0 (the engine's Plane convention),
    /// 'normal' being a unit vector.
    /// </summary>
    public class Plane : AffineSubspace
    {
        public readonly Vector3d normal;
        public readonly double distance;

        public Plane(Vector3d normal, double distance)
        {
            this.normal = normal;
            this.distance = distance;
        }

        public static Plane FromPointAndNormal(Vector3d point, Vector3d normal)
        {
            normal = normal.normalized;
            return new Plane(normal, -Vector3d.Dot(normal, point));
        }

        /// <summary>Positive on the side the normal points to.</summary>
        public double SignedDistanceToPoint(Vector3d point)
        {
            return Vector3d.Dot(normal, point) + distance;
        }

        /// <summary>The same plane with the normal turned to the other side.</summary>
        public Plane Reverse()
        {
            return new Plane(-normal, -distance);
        }

        public override int Dimension() { return 2; }

        public override Vector3d ProjectPointInside(Vector3d point)
        {
            return point - SignedDistanceToPoint(point) * normal;
        }

        protected internal override Vector3d AnyPoint() { return -distance * normal; }

        protected internal override Vector3d[] Directions()
        {
            var d1 = AnyPerpendicular(normal);
            return new[] { d1, Vector3d.Cross(normal, d1) };   // d1 x d2 == normal
        }

        /// <summary>
        /// Clips the closed polygon 'points' to the half-space on the normal's side (the plane
        /// included): the border of the part of the polygon that is in the half-space.
        /// </summary>
        public IEnumerable<Vector3d> BoundaryInHalfSpace(IEnumerable<Vector3d> points)
        {
            var poly = points.ToList();
            var result = new List<Vector3d>();
            for (int i = 0; i < poly.Count; i++)
            {
                Vector3d a = poly[i], b = poly[(i + 1) % poly.Count];
                double da = SignedDistanceToPoint(a), db = SignedDistanceToPoint(b);
                if (da >= 0)
                    result.Add(a);
                if ((da >= 0) != (db >= 0))
                    result.Add(a + (da / (da - db)) * (b - a));
            }
            return result;
        }
    }
}
