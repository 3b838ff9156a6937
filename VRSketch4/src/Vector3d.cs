using System;
using System.Globalization;
using UnityEngine;


namespace VRSketch4 {


    /// <summary>
    /// Double-precision 3D vector with Unity's Vector3 conventions. Equality is exact; converts
    /// implicitly to and from the float Vector3 (other than v + Vector3, mixing them needs a cast).
    /// </summary>
    public struct Vector3d : IEquatable<Vector3d> {
        public double x, y, z;

        public Vector3d(double x, double y, double z)
        { this.x = x; this.y = y; this.z = z; }

        public Vector3d(Vector3 v) { x = v.x; y = v.y; z = v.z; }

        public static implicit operator Vector3d(Vector3 v) { return new Vector3d(v.x, v.y, v.z); }
        public static implicit operator Vector3(Vector3d v) { return new Vector3((float)v.x, (float)v.y, (float)v.z); }

        public static Vector3d zero => new Vector3d(0, 0, 0);
        public static Vector3d one => new Vector3d(1, 1, 1);
        public static Vector3d up => new Vector3d(0, 1, 0);
        public static Vector3d down => new Vector3d(0, -1, 0);
        public static Vector3d right => new Vector3d(1, 0, 0);
        public static Vector3d forward => new Vector3d(0, 0, 1);

        /// <summary>The unit vector along axis 0 (x), 1 (y) or 2 (z).</summary>
        public static Vector3d FromAxis(int axis)
        {
            var v = zero;
            v[axis] = 1;
            return v;
        }

        public double this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0: return x;
                    case 1: return y;
                    case 2: return z;
                    default: throw new IndexOutOfRangeException("Invalid Vector3d index!");
                }
            }
            set
            {
                switch (index)
                {
                    case 0: x = value; break;
                    case 1: y = value; break;
                    case 2: z = value; break;
                    default: throw new IndexOutOfRangeException("Invalid Vector3d index!");
                }
            }
        }

        public double sqrMagnitude => x * x + y * y + z * z;
        public double magnitude => Math.Sqrt(x * x + y * y + z * z);

        /// <summary>
        /// Unit length, or zero for a zero vector (double precision needs no larger cut-off: tiny
        /// but non-zero vectors, like the normal of a small triangle, still normalize).
        /// </summary>
        public Vector3d normalized
        {
            get
            {
                double m = magnitude;
                return m > 0 ? new Vector3d(x / m, y / m, z / m) : zero;
            }
        }

        public static Vector3d operator +(Vector3d a, Vector3d b) { return new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3d operator -(Vector3d a, Vector3d b) { return new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3d operator -(Vector3d a) { return new Vector3d(-a.x, -a.y, -a.z); }
        public static Vector3d operator *(Vector3d a, double d) { return new Vector3d(a.x * d, a.y * d, a.z * d); }
        public static Vector3d operator *(double d, Vector3d a) { return new Vector3d(a.x * d, a.y * d, a.z * d); }
        public static Vector3d operator /(Vector3d a, double d) { return new Vector3d(a.x / d, a.y / d, a.z / d); }
        // The float overloads keep 'v * 0.5f' from being ambiguous with Vector3's operators.
        public static Vector3d operator *(Vector3d a, float d) { return a * (double)d; }
        public static Vector3d operator *(float d, Vector3d a) { return a * (double)d; }
        public static Vector3d operator /(Vector3d a, float d) { return a / (double)d; }
        // Mixing with Vector3 would otherwise be ambiguous, since both convert implicitly.
        public static Vector3d operator +(Vector3d a, Vector3 b) { return new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z); }

        public static bool operator ==(Vector3d a, Vector3d b) { return a.x == b.x && a.y == b.y && a.z == b.z; }
        public static bool operator !=(Vector3d a, Vector3d b) { return !(a == b); }
        public bool Equals(Vector3d other) { return this == other; }
        public override bool Equals(object other) { return other is Vector3d v && this == v; }
        public override int GetHashCode() { return x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2); }

        public static double Dot(Vector3d a, Vector3d b) { return a.x * b.x + a.y * b.y + a.z * b.z; }

        public static Vector3d Cross(Vector3d a, Vector3d b)
        {
            return new Vector3d(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }

        public static double Distance(Vector3d a, Vector3d b) { return (a - b).magnitude; }

        /// <summary>Squared distance.</summary>
        public static double Distance2(Vector3d a, Vector3d b) { return (a - b).sqrMagnitude; }

        public static Vector3d LerpUnclamped(Vector3d a, Vector3d b, double t)
        {
            return new Vector3d(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
        }

        /// <summary>Zero when onNormal is zero.</summary>
        public static Vector3d Project(Vector3d vector, Vector3d onNormal)
        {
            double d = Dot(onNormal, onNormal);
            return d > 0 ? onNormal * (Dot(vector, onNormal) / d) : zero;
        }

        /// <summary>The vector itself when planeNormal is zero.</summary>
        public static Vector3d ProjectOnPlane(Vector3d vector, Vector3d planeNormal)
        {
            return vector - Project(vector, planeNormal);
        }

        /// <summary>The point of segment p1-p2 closest to this point (p1 if the segment is a point).</summary>
        public Vector3d MoveBetweenPoints(Vector3d p1, Vector3d p2)
        {
            Vector3d d = p2 - p1;
            double len2 = d.sqrMagnitude;
            if (len2 == 0)
                return p1;
            double t = Dot(this - p1, d) / len2;
            return t <= 0 ? p1 : t >= 1 ? p2 : p1 + d * t;
        }

        /// <summary>Squared distance from this point to the segment p1-p2.</summary>
        public double DistanceToSegment2(Vector3d p1, Vector3d p2)
        {
            return Distance2(this, MoveBetweenPoints(p1, p2));
        }

        /// <summary>True if this point is within epsilon of the segment p1-p2.</summary>
        public bool IsBetweenPoints(Vector3d p1, Vector3d p2, double epsilon)
        {
            return DistanceToSegment2(p1, p2) <= epsilon * epsilon;
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
        }
    }
}
