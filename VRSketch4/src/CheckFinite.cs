using System;
using System.Collections.Generic;
using UnityEngine;

namespace VRSketch4 {

/// <summary>
/// Guards against NaN and infinities before values reach meshes, transforms or the network.
/// IsFinite answers; Check throws an ArithmeticException on a non-finite value.
/// </summary>
public static class CheckFinite
{
    /// <summary>
    /// NaN fails every comparison, so range checks alone would let it through; both NaN and either
    /// infinity are tested explicitly here.
    /// </summary>
    public static bool IsFinite(float f) => !float.IsNaN(f) && !float.IsInfinity(f);
    public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
    public static bool IsFinite(Vector2 v) => IsFinite(v.x) && IsFinite(v.y);
    public static bool IsFinite(Vector3 v) => IsFinite(v.x) && IsFinite(v.y) && IsFinite(v.z);
    public static bool IsFinite(Vector3d v) => IsFinite(v.x) && IsFinite(v.y) && IsFinite(v.z);
    public static bool IsFinite(Quaternion q) => IsFinite(q.x) && IsFinite(q.y) && IsFinite(q.z) && IsFinite(q.w);

    /// <summary>
    /// An empty array counts as finite. The scan stops at the first non-finite element.
    /// </summary>
    public static bool IsFinite(float[] values)
    {
        foreach (var f in values)
            if (!IsFinite(f))
                return false;
        return true;
    }

    public static bool IsFinite(double[] values)
    {
        foreach (var d in values)
            if (!IsFinite(d))
                return false;
        return true;
    }

    /// <summary>
    /// The value's ToString goes into the message, so the log shows which component failed.
    /// </summary>
    static void Fail(object value)
    {
        throw new ArithmeticException("value is not finite: " + value);
    }

    public static void Check(float f) { if (!IsFinite(f)) Fail(f); }
    public static void Check(double d) { if (!IsFinite(d)) Fail(d); }
    public static void Check(Vector2 v) { if (!IsFinite(v)) Fail(v); }
    public static void Check(Vector3 v) { if (!IsFinite(v)) Fail(v); }
    public static void Check(Vector3d v) { if (!IsFinite(v)) Fail(v); }
    public static void Check(Quaternion q) { if (!IsFinite(q)) Fail(q); }
    /// <summary>
    /// There is no IsFinite overload for Quaterniond, so its four components are tested inline.
    /// </summary>
    public static void Check(VRSketch4.Quaterniond q) { if (!(IsFinite(q.x) && IsFinite(q.y) && IsFinite(q.z) && IsFinite(q.w))) Fail(q); }

    /// <summary>
    /// Throws at the first bad element. An empty sequence passes.
    /// </summary>
    public static void Check(IEnumerable<Vector2> values) { foreach (var v in values) Check(v); }
    public static void Check(IEnumerable<Vector3> values) { foreach (var v in values) Check(v); }
}
}
