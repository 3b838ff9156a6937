using System;
using System.Linq;
using UnityEngine;
using Xunit;
using static ToolTests;

[Collection("Engine")]
public class DrawToolTests
{
    [Fact]
    public void OffsetOnAWallSendsTheInsetRectangle()
    {
        Scene.LoadModel();
        Scene.ChooseTool(0f, 0.5f);
        // The wall x=3 (id 1015, 6 m by 2.5 m) hovered at model (3, 0, 0.3) m, near its bottom
        // edge, then the hand goes up to z=0.8 m: the offset is 0.8 m from that edge.
        Scene.Click(new Vector3(0.64f, 0.464f, 2f));
        Scene.Click(new Vector3(0.64f, 0.570667f, 2f));
        Assert.True(Scene.FramesUntilReceived("apply", "Offset"), "no apply Offset reached the Plug");
        var edges = Scene.Received().Where(m => (string)m["cmd"] == "edit_add_edge").ToList();
        Assert.Equal(4, edges.Count);
        var corners = new[] { (2.2, 1.7), (2.2, 0.8), (-2.2, 0.8), (-2.2, 1.7) };
        for (int i = 0; i < 4; i++)
        {
            var (y1, z1) = corners[i];
            var (y2, z2) = corners[(i + 1) % 4];
            AssertAt(edges[i]["v1"], 0, 3, y1, z1);
            AssertAt(edges[i]["v2"], 0, 3, y2, z2);
        }
    }

    [Fact]
    public void PushPullSendsTheFaceAndTheSignedDistanceOfTheDrag()
    {
        Scene.LoadModel();
        Scene.ChooseTool(-0.5f, 0.5f);
        // The floor (id 1008, normal +z) at model (2, -2, 0) pulled up 0.1 m of the hand =
        // 0.46875 m, rounded to 0.45 m; then the wall x=3 (id 1015, normal -x) pulled out 0.05 m
        // along +x = -0.234375 m, rounded to -0.25 m. Both have free edges: the face is kept.
        Scene.Click(new Vector3(0.426667f, 0.4f, 1.573333f));
        Scene.Click(new Vector3(0.426667f, 0.5f, 1.573333f));
        Scene.Click(new Vector3(0.64f, 0.613333f, 2f));
        Scene.Click(new Vector3(0.69f, 0.613333f, 2f));
        Assert.True(Scene.FramesUntil(() => Scene.Received().Count(m => (string)m["op_name"] == "Push/Pull") == 2), "not two apply Push/Pull");
        var pushes = Scene.Received().Where(m => (string)m["cmd"] == "edit_push_pull").ToList();
        Assert.Equal(2, pushes.Count);
        Assert.Equal(1008, (int)pushes[0]["id"]);
        Assert.Equal(0.45, (double)pushes[0]["distance"] * 0.0254, 4);
        Assert.Equal(1015, (int)pushes[1]["id"]);
        Assert.Equal(-0.25, (double)pushes[1]["distance"] * 0.0254, 4);
        Assert.All(pushes, m => Assert.Equal(1, (int)m["copy"]));
    }

    [Fact]
    public void FreehandSendsACurveThroughThePositionsOfTheHand()
    {
        Scene.LoadModel();
        Scene.ChooseTool(1f, 0.5f);
        // The trigger held from rig (0, 1, 1), the hand moving 0.04 m along x at each step,
        // with a bend in y.
        float[] ys = { 1f, 1f, 1.02f, 1.04f, 1.04f, 1.02f, 1f, 1f };
        Scene.Do("right pose 0 1 1\nframes 5\nright press Main\nframes 8");
        for (int i = 1; i < ys.Length; i++)
            Scene.Do(FormattableString.Invariant($"right pose {0.04f * i} {ys[i]} 1\nframes 8"));
        Scene.Do("right release Main\nframes 10");
        Assert.True(Scene.FramesUntilReceived("apply", "Freehand curve"), "no apply Freehand curve reached the Plug");
        var points = Scene.Received().Single(m => (string)m["cmd"] == "edit_add_curve")["v_list"];
        Assert.Equal(3 * ys.Length, points.Count());
        for (int i = 0; i < ys.Length; i++)
            AssertAt(points, i, 0.1875 * i, -4.6875, ys[i] * 4.6875 - 1.875);
    }
}
