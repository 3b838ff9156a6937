/*
 * Checks the double-precision Quaterniond and Matrix4x4d types on fixed inputs, without the Engine
 * collection. The rotations A and B use axes that are not unit length. Matrices are built from
 * translation, rotation and scaling parts, and the tests cover point versus vector transforms,
 * composition order, a general inverse, the sign of the determinant and what a singular inverse
 * returns.
 */
using VRSketch4;
using Xunit;

public class OwnMathTests
{
    static void Near(Vector3d expected, Vector3d actual, double eps = 1e-9)
    {
        Assert.True(Vector3d.Distance(expected, actual) < eps, $"expected {expected}, got {actual}");
    }

    static readonly Vector3d V = new Vector3d(0.3, -1.2, 2.5);
    /// <summary>
    /// The angles are in degrees, as the 90-degree checks below show.
    /// </summary>
    static readonly Quaterniond A = Quaterniond.AngleAxis(37, new Vector3d(1, 2, -0.5));
    static readonly Quaterniond B = Quaterniond.AngleAxis(-110, new Vector3d(-0.2, 0.4, 1));

    // ---------- Quaterniond ----------

    [Fact]
    public void QuaterniondProductAppliesRightOperandFirst()
    {
        Near(A * (B * V), (A * B) * V);
        Near(B * (A * V), (B * A) * V);
        // Because A and B do not commute, the two lines above really do test the order of the
        // product.
        Assert.True(Vector3d.Distance((A * B) * V, (B * A) * V) > 0.1);
    }

    [Fact]
    public void QuaterniondInverseUndoesRotation()
    {
        // The inverses are applied in the reverse order of the rotations.
        Near(V, (Quaterniond.Inverse(B) * B) * (Quaterniond.Inverse(A) * (A * V)));
    }

    [Fact]
    public void QuaterniondAngleAxisFollowsUnityHandedness()
    {
        // This is Unity's left-handed sense: 90 degrees about up turns forward (0, 0, 1) into (1,
        // 0, 0), and 90 degrees about right turns up into forward.
        Near(new Vector3d(1, 0, 0), Quaterniond.AngleAxis(90, Vector3d.up) * Vector3d.forward);
        Near(Vector3d.forward, Quaterniond.AngleAxis(90, Vector3d.right) * Vector3d.up);
        // The axis (0, 0, 3) comes back normalized, as forward.
        Quaterniond.AngleAxis(72, new Vector3d(0, 0, 3)).ToAngleAxis(out double angle, out Vector3d axis);
        Assert.Equal(72, angle, 9);
        Near(Vector3d.forward, axis);
    }

    [Fact]
    public void QuaterniondFromToRotationTurnsOneDirectionOntoTheOther()
    {
        var from = new Vector3d(1, 2, 3);
        var to = new Vector3d(-2, 0.5, 1);
        Near(to.normalized, (Quaterniond.FromToRotation(from, to) * from).normalized);
        // Opposite directions, a case with no single rotation axis, must still give a half turn.
        Near(Vector3d.down, Quaterniond.FromToRotation(Vector3d.up, Vector3d.down) * Vector3d.up);
    }

    // ---------- Matrix4x4d ----------

    static Matrix4x4d Trs(Vector3d t, Quaterniond q, Vector3d s)
    {
        // The scaling acts first, then the rotation and the translation.
        return Matrix4x4d.GetTranslationRotationMatrix(t, q) * Matrix4x4d.GetTranslationScalingMatrix(Vector3d.zero, s);
    }

    [Fact]
    public void MatrixPointGetsTranslationVectorDoesNot()
    {
        var t = new Vector3d(5, -3, 0.25);
        var m = Matrix4x4d.GetTranslationRotationMatrix(t, A);
        Near(A * V + t, m.MultiplyPoint(V));
        Near(A * V, m.MultiplyVector(V));
        Near(V + t, Matrix4x4d.GetTranslationMatrix(t).MultiplyPoint(V));
    }

    [Fact]
    public void MatrixGeneralInverseAndComposition()
    {
        // Not affine: a projective bottom row, as in the texture solve of GeomBkgndThread.
        var m = new Matrix4x4d {
            m00 = 1, m01 = 2, m02 = 0, m03 = 1,
            m10 = 1, m11 = -1, m12 = 3, m13 = 0,
            m20 = 1, m21 = 0.5, m22 = 2, m23 = 4,
            m30 = 1, m31 = 1, m32 = 1, m33 = 2 };
        Assert.True(Near16(Matrix4x4d.identity, m * Matrix4x4d.Inverse(m)));
        Assert.True(Near16(Matrix4x4d.identity, Matrix4x4d.Inverse(m) * m));
        var a = Trs(V, A, new Vector3d(1, 2, 3));
        // The negative z scale mirrors the matrix, so its determinant is negative.
        var b = Trs(-V, B, new Vector3d(0.5, 1, -1));   // mirrored
        Near(a.MultiplyPoint(b.MultiplyPoint(V)), (a * b).MultiplyPoint(V));
        Near(V, Matrix4x4d.Inverse(b).MultiplyPoint(b.MultiplyPoint(V)));
        Assert.True(b.NegativeDet());
        Assert.False(a.NegativeDet());
        // A zero y scale makes the matrix singular, and Inverse must then return the default
        // all-zero Matrix4x4d.
        Assert.Equal(new Matrix4x4d(), Matrix4x4d.Inverse(Matrix4x4d.GetTranslationScalingMatrix(V, new Vector3d(1, 0, 1))));
    }

    static bool Near16(Matrix4x4d a, Matrix4x4d b)
    {
        // The 16 entries are compared by index, each to within 1e-9.
        for (int i = 0; i < 16; i++)
            if (System.Math.Abs(a[i] - b[i]) > 1e-9)
                return false;
        return true;
    }
}
