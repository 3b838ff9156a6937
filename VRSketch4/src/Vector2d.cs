/*
 * Double-precision 2D vector whose float Vector2 inputs convert implicitly, so only addition,
 * subtraction and division by a scalar are defined.
 */
using UnityEngine;


namespace VRSketch4 {


    /// <summary>
    /// Double-precision 2D vector (UV arithmetic); converts implicitly from the float Vector2.
    /// </summary>
    public struct Vector2d {
        public double x, y;

        public Vector2d(double x, double y) { this.x = x; this.y = y; }

        /// <summary>
        /// Widening each float to double is exact, so this conversion loses nothing.
        /// </summary>
        public static implicit operator Vector2d(Vector2 v) { return new Vector2d(v.x, v.y); }

        public static Vector2d operator +(Vector2d a, Vector2d b) { return new Vector2d(a.x + b.x, a.y + b.y); }
        public static Vector2d operator -(Vector2d a, Vector2d b) { return new Vector2d(a.x - b.x, a.y - b.y); }
        /// <summary>
        /// Dividing by zero follows double arithmetic, giving infinities or NaN instead of
        /// throwing.
        /// </summary>
        public static Vector2d operator /(Vector2d a, double d) { return new Vector2d(a.x / d, a.y / d); }
    }
}
