using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

[Collection("Engine")]
public class CopyAlongTests
{
    /// <summary>The hand hovers there a moment (the path is found on a background thread), then clicks.</summary>
    static void Click(params string[] poses)
    {
        foreach (var pose in poses)
        {
            Scene.Do("right pose " + pose);
            Scene.FramesUntil(() => false, 60);
            Scene.Do("right press Main\nframes 3\nright release Main\nframes 10");
        }
    }

    static Vector3 Inches(double x, double y, double z) => new Vector3((float)(x / 0.0254), (float)(y / 0.0254), (float)(z / 0.0254));
    static Vector3 At(JToken v, int i) => new Vector3((float)v[i], (float)v[i + 1], (float)v[i + 2]);

    [Fact]
    public void ACopiedComponentAndATubeFollowThePolyline()
    {
        Scene.LoadModel();
        // The polyline (-2,-2)-(-1.5,-2.2)-(-1,-2)-(-0.5,-2.2) m at z 0.01 is 1.6155 m long. Its
        // first segment is the path; table 501 is copied along it, 0.5 m apart (the hand 0.5 m
        // from the path start): a copy at the start, at 0.5, 1.0 and 1.5 m.
        Scene.ChooseTool(0.56f, -0.5f);
        Click("-0.37333 0.40213 1.552", "-0.384 0.56 2.34133", "-0.42667 0.40213 1.68");
        Assert.True(Scene.FramesUntilReceived("apply", "Copy Along"), string.Join(" ", Scene.Received().Select(m => (string)m["op_name"] ?? (string)m["cmd"])));
        var moves = Scene.Received().Where(m => (string)m["cmd"] == "edit_move" && (int)m["copy"] == 1)
                         .Select(m => m["delta"]).ToList();
        Assert.Equal(4, moves.Count);
        // The first and last copies are not turned: they are 1.5 m apart along the path; the
        // copy at 1.0 m, past the first bend, is turned by that bend (cos = 21/29).
        Assert.True(Vector3.Distance(Inches(0.4642, -0.1857, 0), At(moves[1], 12) - At(moves[0], 12)) < 0.01f);
        Assert.True(Vector3.Distance(Inches(1.3928, -0.1571, 0), At(moves[3], 12) - At(moves[0], 12)) < 0.01f);
        Assert.Equal(21.0 / 29, (double)moves[2][0], 6);

        // Again, the hand on the path start: the least spacing, a 60th of the path, puts copy 20
        // on the first bend (a whole segment), and copy 21, past it, is turned by that bend.
        int seen = Scene.Received().Count;
        Click("-0.37333 0.40213 1.552", "-0.384 0.56 2.34133", EditAnimationTests.At(-2f, -2f, 0.01f).Replace("right pose ", ""));
        Assert.True(Scene.FramesUntil(() => Scene.Received().Count(m => (string)m["op_name"] == "Copy Along") == 2) && Scene.FramesUntilAnswered());
        moves = Scene.Received().Skip(seen).Where(m => (string)m["cmd"] == "edit_move" && (int)m["copy"] == 1).Select(m => m["delta"]).ToList();
        Assert.Equal(60, moves.Count);
        Assert.True(Vector3.Distance(Inches(0.5, -0.2, 0), At(moves[20], 12) - At(moves[0], 12)) < 0.01f, "copy 20 is not on the bend");
        Assert.Equal(21.0 / 29, (double)moves[21][0], 6);

        // A tube: the path, a point beside it, then 0.1 m out: 24 quads along each of the three
        // segments; the ring at the path start has a radius of 0.1 m.
        Click("-0.37333 0.40213 1.552", "-0.26667 0.464 1.552", "-0.26667 0.42347 1.552");
        Assert.True(Scene.FramesUntilReceived("apply", "Tube"));
        var quads = Scene.Received().Where(m => (string)m["cmd"] == "edit_add_face").Select(m => m["v_list"]).ToList();
        Assert.Equal(72, quads.Count);
        Assert.All(quads.Take(24), q => Assert.Equal(0.1 / 0.0254, Vector3.Distance(Inches(-2, -2, 0.01), At(q, 0)), 2));
    }
}
