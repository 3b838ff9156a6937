using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

public class EngineMathTests
{
    static void Near(Vector3 expected, Vector3 actual, float tol = 1e-4f)
    {
        Assert.True((expected - actual).magnitude < tol, $"expected {expected.ToString("F5")}, got {actual.ToString("F5")}");
    }

    [Fact]
    public void EulerAppliesZThenXThenY_AndRoundTrips()
    {
        Near(Vector3.right, Quaternion.Euler(0, 90, 0) * Vector3.forward);
        Near(Vector3.down, Quaternion.Euler(90, 0, 0) * Vector3.forward);
        Near(Vector3.down, Quaternion.Euler(90, 90, 0) * Vector3.forward);   // x before y
        Near(Vector3.forward, Quaternion.Euler(0, 90, 90) * Vector3.up);     // z before y
        Near(new Vector3(330, 0, 0), Quaternion.Euler(-30, 0, 0).eulerAngles);
        foreach (var e in new[] { new Vector3(10, 20, 30), new Vector3(300, 200, 100), new Vector3(80, 350, 5), new Vector3(275, 1, 359) })
        {
            Near(e, Quaternion.Euler(e).eulerAngles, 1e-2f);
            Assert.True(Quaternion.Euler(Quaternion.Euler(e).eulerAngles) == Quaternion.Euler(e));
        }
        // gimbal lock still gives back the same rotation
        var g = Quaternion.Euler(90, 30, 40);
        Assert.True(Quaternion.Angle(g, Quaternion.Euler(g.eulerAngles)) < 0.05f);
    }

    [Fact]
    public void LookRotationPointsForwardAndKeepsUp()
    {
        Assert.True(Quaternion.LookRotation(Vector3.forward) == Quaternion.identity);
        var dir = new Vector3(1, 2, -3);
        var q = Quaternion.LookRotation(dir, Vector3.up);
        Near(dir.normalized, q * Vector3.forward);
        Assert.Equal(0f, Vector3.Dot(q * Vector3.right, Vector3.up), 4);
        Assert.True((q * Vector3.up).y > 0);
        Near(Vector3.down, Quaternion.LookRotation(Vector3.down, Vector3.up) * Vector3.forward);
        Near(new Vector3(0, 1, -1).normalized, Quaternion.FromToRotation(Vector3.forward, new Vector3(0, 1, -1)) * Vector3.forward);
        Assert.Equal(90f, Quaternion.Angle(Quaternion.identity, Quaternion.AngleAxis(90, new Vector3(1, 1, 0))), 3);
    }

    [Fact]
    public void TrsMatrixMatchesQuaternionAndInverts()
    {
        var p = new Vector3(1, -2, 3);
        var q = Quaternion.Euler(20, 130, -40);
        var s = new Vector3(2, 0.5f, -1);
        var m = Matrix4x4.TRS(p, q, s);
        var v = new Vector3(0.3f, 4, -5);
        Near(p + q * Vector3.Scale(s, v), m.MultiplyPoint(v));
        Near(p + q * Vector3.Scale(s, v), m.MultiplyPoint3x4(v));
        Near(q * Vector3.Scale(s, v), m.MultiplyVector(v));
        Near(v, m.inverse.MultiplyPoint(m.MultiplyPoint(v)));
        Near(v, Quaternion.Inverse(q) * (q * v));
        Assert.True((m * m.inverse).isIdentity);
        Assert.Equal(p.x, m[0, 3]);
        Assert.Equal(p.z, m[14]);
        Assert.Equal(-1f, m.determinant, 4);
        Assert.Equal(Matrix4x4.zero, new Matrix4x4().inverse);
    }

    [Fact]
    public void BoundsEncapsulateAndContain()
    {
        var b = new Bounds(Vector3.zero, Vector3.zero);
        b.Encapsulate(new Vector3(1, 2, 3));
        b.Encapsulate(new Bounds(new Vector3(-1, 0, 0), new Vector3(2, 2, 2)));
        Near(new Vector3(-2, -1, -1), b.min);
        Near(new Vector3(1, 2, 3), b.max);
        Assert.True(b.Contains(new Vector3(1, 2, 3)));
        Assert.True(b.Contains(new Vector3(-2, 0, 0)));
        Assert.False(b.Contains(new Vector3(1.01f, 0, 0)));
        b.Expand(2);
        Assert.True(b.Contains(new Vector3(2, 3, 4)));
        Assert.Equal(1f, b.SqrDistance(new Vector3(0, 0, 5)), 4);
    }

    [Fact]
    public void PlaneRaycastGivesSignedDistance()
    {
        var plane = new Plane(new Vector3(0, 2, 0), new Vector3(5, 1, 5));
        Assert.Equal(-1f, plane.distance);
        Assert.True(plane.Raycast(new Ray(Vector3.zero, new Vector3(0, 3, 0)), out float enter));
        Assert.Equal(1f, enter, 5);
        Assert.False(plane.Raycast(new Ray(Vector3.zero, Vector3.down), out enter));
        Assert.Equal(-1f, enter, 5);
        Assert.False(plane.Raycast(new Ray(Vector3.zero, Vector3.right), out enter));
        Near(new Vector3(3, 1, 4), plane.ClosestPointOnPlane(new Vector3(3, 7, 4)));
    }

    [Serializable]
    public class Inner { public int n = 7; public string s; }

    public class Msg
    {
        public string cmd = "pos";
        public float[] m;
        public List<int> ids = new List<int> { 1 };
        public Vector3 v = new Vector3(1, 2, 3);
        public Inner inner;
        [SerializeField] int kept = 5;
        int hidden = 6;
        [NonSerialized] public int skipped = 8;
        public int Prop { get; set; } = 9;
        public int Kept => kept;
    }

    [Fact]
    public void JsonUtilityFollowsEngineFieldRules()
    {
        var json = JsonUtility.ToJson(new Msg());
        Assert.Equal("{\"cmd\":\"pos\",\"m\":[],\"ids\":[1],\"v\":{\"x\":1.0,\"y\":2.0,\"z\":3.0},\"inner\":{\"n\":7,\"s\":\"\"},\"kept\":5}", json);

        var back = JsonUtility.FromJson<Msg>("{\"cmd\":\"spawn\",\"kept\":11,\"hidden\":12,\"Prop\":13,\"inner\":{\"s\":\"a\"},\"m\":[1,2.5]}");
        Assert.Equal("spawn", back.cmd);
        Assert.Equal(11, back.Kept);
        Assert.Equal(9, back.Prop);
        Assert.Equal(new[] { 1f, 2.5f }, back.m);
        Assert.Equal(7, back.inner.n);
        Assert.Equal("a", back.inner.s);

        var o = new Msg { cmd = "keep" };
        JsonUtility.FromJsonOverwrite("{\"v\":{\"y\":5},\"ids\":[3,4]}", o);
        Assert.Equal("keep", o.cmd);
        Assert.Equal(new Vector3(1, 5, 3), o.v);
        Assert.Equal(new List<int> { 3, 4 }, o.ids);
        Assert.Null(o.inner);
    }
}
