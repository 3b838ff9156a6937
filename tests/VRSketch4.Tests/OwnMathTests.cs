using UnityEngine;
using VRSketch4;
using Xunit;

public class OwnMathTests
{
    static void Near(Vector3d expected, Vector3d actual, double eps = 1e-9)
    {
        Assert.True(Vector3d.Distance(expected, actual) < eps, $"expected {expected}, got {actual}");
    }

    static readonly Vector3d V = new Vector3d(0.3, -1.2, 2.5);
    static readonly Quaterniond A = Quaterniond.AngleAxis(37, new Vector3d(1, 2, -0.5));
    static readonly Quaterniond B = Quaterniond.AngleAxis(-110, new Vector3d(-0.2, 0.4, 1));

    // ---------- Quaterniond ----------

    [Fact]
    public void QuaterniondProductAppliesRightOperandFirst()
    {
        Near(A * (B * V), (A * B) * V);
        Near(B * (A * V), (B * A) * V);
        Assert.True(Vector3d.Distance((A * B) * V, (B * A) * V) > 0.1);
    }

    [Fact]
    public void QuaterniondInverseUndoesRotation()
    {
        Near(V, Quaterniond.Inverse(A) * (A * V));
        Near(V, (Quaterniond.Inverse(B) * B) * V);
    }

    [Fact]
    public void QuaterniondAngleAxisFollowsUnityHandedness()
    {
        Near(new Vector3d(1, 0, 0), Quaterniond.AngleAxis(90, Vector3d.up) * Vector3d.forward);
        Near(Vector3d.forward, Quaterniond.AngleAxis(90, Vector3d.right) * Vector3d.up);
        Quaterniond.AngleAxis(72, new Vector3d(0, 0, 3)).ToAngleAxis(out double angle, out Vector3d axis);
        Assert.Equal(72, angle, 9);
        Near(Vector3d.forward, axis);
    }

    [Fact]
    public void QuaterniondFromFloatQuaternionRotatesLikeIt()
    {
        Quaternion q = Quaternion.Euler(20, -75, 130);
        var v = new Vector3(0.5f, 2f, -1f);
        Near(q * v, (Quaterniond)q * v, 1e-5);
        Quaternion r = Quaternion.AngleAxis(40, new Vector3(1, 1, 0));
        Near(Quaternion.Inverse(r) * (q * v), Quaterniond.Inverse((Quaterniond)r) * ((Quaterniond)q * v), 1e-5);
    }

    [Fact]
    public void QuaterniondFromToRotationTurnsOneDirectionOntoTheOther()
    {
        var from = new Vector3d(1, 2, 3);
        var to = new Vector3d(-2, 0.5, 1);
        Near(to.normalized, (Quaterniond.FromToRotation(from, to) * from).normalized);
        Near(Vector3d.down, Quaterniond.FromToRotation(Vector3d.up, Vector3d.down) * Vector3d.up);
    }

    // ---------- Matrix4x4d ----------

    static Matrix4x4d Trs(Vector3d t, Quaterniond q, Vector3d s)
    {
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
    public void MatrixInverseOfScaledRotatedTranslation()
    {
        var m = Trs(new Vector3d(1, 2, 3), B, new Vector3d(2, 0.5, -3));
        var inv = Matrix4x4d.Inverse(m);
        var id = inv * m;
        for (int r = 0; r < 4; r++)
            for (int c = 0; c < 4; c++)
                Assert.Equal(r == c ? 1.0 : 0.0, id[r, c], 9);
        Near(V, inv.MultiplyPoint(m.MultiplyPoint(V)));
        Near(V, inv.MultiplyVector(m.MultiplyVector(V)));
        Assert.True(m.NegativeDet());
        Assert.False(Trs(V, A, new Vector3d(2, 0.5, 3)).NegativeDet());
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
        var b = Trs(-V, B, new Vector3d(0.5, 1, 1));
        Near(a.MultiplyPoint(b.MultiplyPoint(V)), (a * b).MultiplyPoint(V));
        Assert.Equal(new Matrix4x4d(), Matrix4x4d.Inverse(Matrix4x4d.GetTranslationScalingMatrix(V, new Vector3d(1, 0, 1))));
    }

    static bool Near16(Matrix4x4d a, Matrix4x4d b)
    {
        for (int i = 0; i < 16; i++)
            if (System.Math.Abs(a[i] - b[i]) > 1e-9)
                return false;
        return true;
    }

    [Fact]
    public void MatrixConvertsToAndFromFloatMatrix()
    {
        var m = Trs(new Vector3d(1, -2, 3), A, new Vector3d(2, 1, 0.5));
        var f = (Matrix4x4)m;
        var p = new Vector3(0.5f, 1.5f, -2f);
        Near(m.MultiplyPoint(p), f.MultiplyPoint(p), 1e-5);
        Assert.Equal(f, (Matrix4x4)(Matrix4x4d)f);
        var back = (Matrix4x4d)Matrix4x4.TRS(new Vector3(1, 2, 3), Quaternion.Euler(10, 20, 30), new Vector3(1, 1, 1));
        Near(new Vector3d(1, 2, 3), back.MultiplyPoint(Vector3d.zero), 1e-6);
        Near(Quaternion.Euler(10, 20, 30) * Vector3.forward, back.MultiplyVector(Vector3d.forward), 1e-6);
        Assert.True(Quaternion.Angle(Quaternion.Euler(10, 20, 30), back.ExtractRotation()) < 0.01f);
    }

    // ---------- VersionedList ----------

    [Fact]
    public void VersionedListVersionChangesOnlyWithContents()
    {
        var list = new VersionedList<int>();
        object v0 = list.Version;
        Assert.Same(v0, list.Version);
        list.Clear();                           // already empty: nothing changed
        Assert.Same(v0, list.Version);
        list.Add(1);
        list.Add(2);
        object v1 = list.Version;
        Assert.NotSame(v0, v1);
        Assert.Same(v1, list.Version);
        list[0] = 5;
        object v2 = list.Version;
        Assert.NotSame(v1, v2);
        list.RemoveAt(1);
        object v3 = list.Version;
        Assert.NotSame(v2, v3);
        Assert.Equal(new[] { 5 }, list.ToArray());
        list.Clear();
        Assert.NotSame(v3, list.Version);
        Assert.Equal(0, list.Count);
    }
}
