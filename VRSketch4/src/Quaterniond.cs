using System;
using UnityEngine;


namespace VRSketch4 {


    /// <summary>
    /// Double-precision rotation kept at unit length: every constructor call either normalizes or
    /// is built from the sine and cosine of one half-angle, and Inverse keeps the length.
    /// </summary>
    public struct Quaterniond {
        public readonly double x, y, z, w;

        private Quaterniond(double x, double y, double z, double w)
        { this.x = x; this.y = y; this.z = z; this.w = w; }

        /// <summary>
        /// Renormalizes in double precision; an all-zero Quaternion gives NaN components, since the
        /// length is zero.
        /// </summary>
        public static explicit operator Quaterniond(Quaternion q)
        {
            return _Normalized(q.x, q.y, q.z, q.w);
        }

        static Quaterniond _Normalized(double x, double y, double z, double w)
        {
            // When the quaternion is really long-lived, like a camera rotation, it seems like
            // multiplications, especially with "Slerp", accumulate errors more quickly than
            // Unity testing handles.  We repeatedly normalize to avoid that.  Note that we always
            // normalize at creation time, rather than risk introducing non-normalized quaternions
            // in weird places by accident.
            var inv = 1.0 / Math.Sqrt(x * x + y * y + z * z + w * w);
            return new Quaterniond(x * inv, y * inv, z * inv, w * inv);
        }

        /// <summary>
        /// Hamilton product: (a * b) * v equals a * (b * v), so b is applied first.
        /// </summary>
        public static Quaterniond operator *(Quaterniond a, Quaterniond b)
        {
            return _Normalized(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
                a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        /// <summary>
        /// Expands q v q^-1 into a rotation matrix, which holds only for a unit quaternion.
        /// </summary>
        public static Vector3d operator *(Quaterniond rotation, Vector3d point)
        {
            // From http://stackoverflow.com/questions/5255806/how-to-rotate-a-3d-vector-using-a-quaternion

            double num1 = rotation.x * 2.0;
            double num2 = rotation.y * 2.0;
            double num3 = rotation.z * 2.0;
            double num4 = rotation.x * num1;
            double num5 = rotation.y * num2;
            double num6 = rotation.z * num3;
            double num7 = rotation.x * num2;
            double num8 = rotation.x * num3;
            double num9 = rotation.y * num3;
            double num10 = rotation.w * num1;
            double num11 = rotation.w * num2;
            double num12 = rotation.w * num3;
            return new Vector3d(
                ((1.0 - (num5 + num6)) * point.x + (num7 - num12) * point.y + (num8 + num11) * point.z),
                ((num7 + num12) * point.x + (1.0 - (num4 + num6)) * point.y + (num9 - num10) * point.z),
                ((num8 - num11) * point.x + (num9 + num10) * point.y + (1.0 - (num4 + num5)) * point.z)
                );
        }

        /// <summary>
        /// The same as rotation * (1, 0, 0) with the zero terms dropped, giving the rotated x axis.
        /// </summary>
        public readonly Vector3d _MultiplyRight()
        {
            // Return the result of multiplying this rotation with [1, 0, 0]
            // From http://stackoverflow.com/questions/5255806/how-to-rotate-a-3d-vector-using-a-quaternion

            double num3 = y * 2.0;
            double num4 = z * 2.0;
            double num5 = y * num3;
            double num6 = z * num4;
            double num8 = x * num3;
            double num9 = x * num4;
            double num10 = w * num3;
            double num11 = w * num4;
            return new Vector3d(1.0 - (num5 + num6), num8 + num11, num9 - num10);
        }

        public readonly Vector3d _MultiplyUp()
        {
            // Return the result of multiplying this rotation with [0, 1, 0]
            // From http://stackoverflow.com/questions/5255806/how-to-rotate-a-3d-vector-using-a-quaternion

            double num2 = x * 2.0;
            double num3 = y * 2.0;
            double num4 = z * 2.0;
            double num5 = x * num2;
            double num6 = z * num4;
            double num8 = x * num3;
            double num9 = y * num4;
            double num10 = w * num2;
            double num11 = w * num4;
            return new Vector3d(num8 - num11, 1.0 - (num5 + num6), num9 + num10);
        }

        public readonly Vector3d _MultiplyForward()
        {
            // Return the result of multiplying this rotation with [0, 0, 1]
            // From http://stackoverflow.com/questions/5255806/how-to-rotate-a-3d-vector-using-a-quaternion

            double num2 = x * 2.0;
            double num3 = y * 2.0;
            double num4 = z * 2.0;
            double num5 = x * num2;
            double num6 = y * num3;
            double num8 = x * num4;
            double num9 = y * num4;
            double num10 = w * num2;
            double num11 = w * num3;
            return new Vector3d(num8 + num11, num9 - num10, 1.0 - (num5 + num6));
        }

        public static Quaterniond AngleAxis(double angle, Vector3d axis)
        {
            // 0.0087266... is pi/360, turning degrees into half-angle radians: 90 gives 0.785.
            double num1 = angle * 0.008726646259971648;     // half the angle, in radians
            double d = axis.magnitude;
            // A zero axis gives identity instead of dividing by zero.
            if (d == 0.0)
                return identity;
            axis *= System.Math.Sin(num1) / d;
            return new Quaterniond(axis.x, axis.y, axis.z, System.Math.Cos(num1));
        }

        public static double Dot(Quaterniond a, Quaterniond b)
        {
            return a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
        }

        /// <summary>
        /// |w| is the cosine of the half-angle: 1 for identity, falling towards 0 as the angle
        /// nears 180; the absolute value makes q and -q agree.
        /// </summary>
        public readonly double DotIdentity()
        {
            return System.Math.Abs(this.w);
        }

        public static Quaterniond FromToRotation(
            Vector3d fromDirection, Vector3d toDirection)
        {
            // This version always converts pi-ish angles without preference between the two possible solutions.
            // For example, for FromToRotation(Vector3d.up, Vector3d.down), the result can be either for example
            //      Quaterniond(axis = (-1, 0, 0), angle = 180)
            // or
            //      Quaterniond(axis = (0.89, -0.44, 0), angle = 180)

            Vector3d axis = Vector3d.Cross(fromDirection, toDirection);
            // A squared length below 1e-16 means a cross product shorter than 1e-8, so the
            // directions are parallel or opposite.
            if (axis.sqrMagnitude < 1e-16)
            {
                // For near-zero angles, there are several possibilities for the rotation axis.
                // In this case, if the angle is near zero, just assume the initial and final
                // directions are equal.
                if (Vector3d.Dot(fromDirection, toDirection) > -1e-12)
                    return identity;

                // Otherwise, find any plausible axis, taking the longer of two candidates.
                var axis1 = Vector3d.Cross(fromDirection, Vector3d.forward);
                var axis2 = Vector3d.Cross(fromDirection, Vector3d.up);
                axis = (axis1.sqrMagnitude > axis2.sqrMagnitude) ? axis1 : axis2;
            }
            fromDirection = fromDirection.normalized;
            toDirection = toDirection.normalized;

            return _FromRotationCosAxis(Vector3d.Dot(fromDirection, toDirection), axis);
        }

        static Quaterniond _FromRotationCosAxis(double cos_angle, Vector3d axis)
        {
            // At cos 1 the sine term would be zero, so identity is returned directly.
            if (cos_angle >= 1)
                return identity;
            // this is possible on some platforms due to precision errors
            if (cos_angle < -1)
                cos_angle = -1;

            // Half-angle identities: cos 0 (90 degrees) gives s = w = 0.7071.
            double s = System.Math.Sqrt((1.0 - cos_angle) * 0.5);
            double w = System.Math.Sqrt((1.0 + cos_angle) * 0.5);
            // Scales the axis to length s; a zero axis here would divide by zero.
            axis *= s / axis.magnitude;
            return new Quaterniond(axis.x, axis.y, axis.z, w);
        }

        public static Quaterniond FromToRotationAlongAxis(
            Vector3d fromDirection, Vector3d toDirection, Vector3d axis)
        {
            // Flip 'axis' if needed, so that the rotation from 'fromDirection' to 'toDirection'
            // goes around 'axis' by an angle between 0 and 180 degrees.

            fromDirection = fromDirection.normalized;
            toDirection = toDirection.normalized;

            // Makes the turn from fromDirection to toDirection positive about the axis, so the
            // angle from the cosine (0..180) is applied in the right direction.
            if (Vector3d.Dot(axis, Vector3d.Cross(fromDirection, toDirection)) < 0)
                axis = -axis;

            return _FromRotationCosAxis(Vector3d.Dot(fromDirection, toDirection), axis);
        }

        public static Quaterniond Inverse(Quaterniond rotation)
        {
            // The conjugate equals the inverse only at unit length, which this type keeps.
            return new Quaterniond(-rotation.x, -rotation.y, -rotation.z, rotation.w);
        }

        public static Quaterniond SlerpUnclamped(
            Quaterniond a, Quaterniond b, double t)
        {
            double num = Quaterniond.Dot(a, b);
            // q and -q are the same rotation; flipping one makes the blend take the shorter arc.
            if (num < 0.0)
            {
                a = new Quaterniond(-a.x, -a.y, -a.z, -a.w);
                num = -num;
            }
            double num2, num3;
            // Nearly parallel inputs fall back to a renormalized linear blend, avoiding division
            // by the sine of a tiny angle.
            if (num > 0.9995)
            {
                num2 = 1.0 - t;
                num3 = t;
            }
            else
            {
                double num5 = System.Math.Acos(num);
                double d = num5 * t;
                num3 = System.Math.Sin(d) / System.Math.Sin(num5);
                // This equals sin((1 - t) * angle) / sin(angle), written with the sine already
                // computed.
                num2 = System.Math.Cos(d) - num * num3;
            }
            return Quaterniond._Normalized(
                num2 * a.x + num3 * b.x,
                num2 * a.y + num3 * b.y,
                num2 * a.z + num3 * b.z,
                num2 * a.w + num3 * b.w);
        }

        public readonly void ToAngleAxis(out double angle, out Vector3d axis)
        {
            // From http://en.wikipedia.org/wiki/Conversion_between_quaternions_and_Euler_angles
            // corrected for any sign issues

            var vec = new Vector3d(x, y, z);
            // atan2(|xyz|, w) gives the half-angle; 114.59... is 360/pi, giving the full angle in
            // degrees, from 0 to 360 because w may be negative.
            double real_part = Math.Atan2(vec.magnitude, w);
            angle = real_part * 114.59155902616465;     // twice the half-angle, in degrees
            double div = Math.Sin(real_part);
            // With a near-zero half-angle the axis is undefined, so a zero axis is returned;
            // ToString then prints 0,0,0.
            if (Math.Abs(div) < 1E-10)
                axis = Vector3d.zero;
            else
                axis = vec / div;
        }

        public override string ToString()
        {
            ToAngleAxis(out double angle, out var axis);
            return string.Format("Q(angle={0:F1}, axis={1:F2},{2:F2},{3:F2})",
                new object[] { angle, axis.x, axis.y, axis.z });
        }

        /// <summary>
        /// Fails, leaving identity, when the horizontal part of direction is shorter than epsilon.
        /// </summary>
        public static bool TryLookRotation(Vector3d direction, double epsilon, out Quaterniond result)
        {
            // First a rotation around (0, 1, 0) towards the horizontal projection of 'direction',
            // then a tilt around (1, 0, 0) so that the result looks towards 'direction'.

            if (!TryLookRotationHorizontal(direction, epsilon, out result))
                return false;

            // Sine of the elevation; the cosine is clamped at 0 so rounding cannot take a root of
            // a negative number.
            double sin = direction.y / direction.magnitude;
            double cos = Math.Sqrt(Math.Max(1 - sin * sin, 0));

            var tilt_side = FromToRotationAlongAxis(
                                Vector3d.forward,
                                new Vector3d(0, sin, cos),
                                Vector3d.right);

            // Right-multiplied, so the tilt is about the yawed local x axis.
            result = result * tilt_side;
            return true;
        }

        public static bool TryLookRotationHorizontal(Vector3d direction, double epsilon,
                                                     out Quaterniond result)
        {
            // Rotation around the "up" vector only, towards the horizontal projection
            // of 'direction'.

            Vector3d v = direction;
            v.y = 0;
            // Comparing squared lengths avoids a square root.
            if (v.sqrMagnitude < epsilon * epsilon)
            {
                result = identity;
                return false;
            }

            // The axis is flipped to plus or minus up as needed, so every horizontal heading is
            // reachable with an angle of 0..180.
            result = FromToRotationAlongAxis(Vector3d.forward, v, Vector3d.up);
            return true;
        }

        // ---------- constants ----------

        public static readonly Quaterniond identity = new Quaterniond(0, 0, 0, 1);
    }
}
