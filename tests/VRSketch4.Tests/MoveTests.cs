using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// The sample model is shown at 1/4.6875: the Plug's point (x, y, z) m is at
/// (x, z + 1.875, y + 9.375) / 4.6875 in the camera rig. Table 500 stands at (1.5, 1, 0), its
/// top at 0.75 m; table 501 at (-1.8, 1.6, 0).
/// </summary>
[Collection("Engine")]
public class MoveTests
{
    const double INCH = 1 / 0.0254;
    static readonly Vector3 TABLE_500_TOP = new Vector3(0.32f, 0.56f, 2.21333f);
    static readonly Vector3 TABLE_501_TOP = new Vector3(-0.384f, 0.56f, 2.34133f);

    static void AssertDelta(double[] expected_inches, double[] delta)
    {
        Assert.Equal(expected_inches.Length, delta.Length);
        for (int i = 0; i < delta.Length; i++)
            Assert.Equal(expected_inches[i], delta[i], 0.01);
    }

    [Fact]
    public void MoveSendsTheGroupAndItsDeltaAndAZeroLengthMoveSendsNothing()
    {
        Scene.LoadModel();
        Scene.ChooseTool(-0.33f, 1f);
        // Table 500 picked on its top and moved 0.5 m along x.
        Scene.Click(TABLE_500_TOP);
        Scene.Do("right pose 0.37333 0.56 2.21333\nframes 10");
        Scene.Click(TABLE_500_TOP + new Vector3(0.10667f, 0f, 0f));
        Assert.True(Scene.FramesUntilReceived("apply", "Move"), "no apply Move");
        // Table 501 picked and dropped at the same place.
        Scene.Click(TABLE_501_TOP);
        Scene.Click(TABLE_501_TOP);
        Scene.FramesUntil(() => false, 60);

        var received = Scene.Received().Where(m => ((string)m["cmd"]).StartsWith("edit_") || (string)m["cmd"] == "apply").ToList();
        Assert.Equal(new[] { "edit_set_ctx", "edit_pick_group", "edit_move", "apply" }, received.Select(m => (string)m["cmd"]));
        Assert.Equal(500, (int)received[1]["id"]);
        Assert.Equal(0, (int)received[2]["copy"]);
        AssertDelta(new[] { 0.5 * INCH, 0, 0 }, received[2]["delta"].ToObject<double[]>());
        Assert.Equal("Move", (string)received[3]["op_name"]);
        // The moved group's shadow mesh was made (its prefab's renderer found).
        Assert.Empty(Scene.Exceptions());
    }

    [Fact]
    public void RotateTurnsTheGroupAQuarterTurnAboutThePivot()
    {
        Scene.LoadModel();
        Scene.ChooseTool(0.11f, 1f);
        // Pivot on table 500's top centre (1.5, 1, 0.75), from direction +x to direction +y.
        Scene.Click(TABLE_500_TOP);
        Scene.Do("right pose 0.37333 0.56 2.21333\nframes 10");
        Scene.Click(TABLE_500_TOP + new Vector3(0.10667f, 0f, 0f));
        Scene.Do("right pose 0.37333 0.56 2.26667\nframes 10");
        Scene.Click(TABLE_500_TOP + new Vector3(0f, 0f, 0.10667f));
        Assert.True(Scene.FramesUntilReceived("apply", "Rotate"), "no apply Rotate");

        var received = Scene.Received();
        Assert.Equal(500, (int)received.Single(m => (string)m["cmd"] == "edit_pick_group")["id"]);
        // Column by column: x turns to y, y to -x; the pivot stays: (1.5, 1) + (1, -1.5).
        AssertDelta(new[] { 0, 1, 0, 0, -1, 0, 0, 0, 0, 0, 1, 0, 2.5 * INCH, -0.5 * INCH, 0, 1 },
                    received.Single(m => (string)m["cmd"] == "edit_move")["delta"].ToObject<double[]>());
    }

    [Fact]
    public void MoveFreehandDragSendsTheTranslation()
    {
        Scene.LoadModel();
        Scene.ChooseTool(1f, -0.5f);
        // Table 500 held on its top and dragged 0.5 m along x.
        Scene.Do("right pose 0.32 0.56 2.21333\nframes 10\nright press Main\nframes 5\nright pose 0.34133 0.56 2.21333\nframes 10\n" +
                 "right pose 0.384 0.56 2.21333\nframes 10\nright pose 0.42667 0.56 2.21333\nframes 10\nright release Main\nframes 10");
        Assert.True(Scene.FramesUntilReceived("apply", "Move freehand"), "no apply Move freehand");

        var received = Scene.Received();
        Assert.Equal(500, (int)received.Single(m => (string)m["cmd"] == "edit_pick_group")["id"]);
        AssertDelta(new[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0.5 * INCH, 0, 0, 1 },
                    received.Single(m => (string)m["cmd"] == "edit_move")["delta"].ToObject<double[]>());
        Assert.Empty(Scene.Exceptions());
    }

    [Fact]
    public void RepeatedFreehandCopiesEndWithATouchpadPress()
    {
        Scene.LoadModel();
        Scene.ChooseTool(1f, -0.5f);
        // "copy" in the tool's menu (below undo, redo, save); table 500 dragged 0.5 m along x, then a click places a second copy.
        Scene.Do("right pose 0.2 1.5 0.3\nframes 5\nright press Menu\nframes 3\nright release Menu\nframes 20\nclick Popup Menu/Items/Item 4\nframes 10\n" +
                 "right pose 0.32 0.56 2.21333\nframes 10\nright press Main\nframes 5\nright pose 0.384 0.56 2.21333\nframes 10\n" +
                 "right pose 0.42667 0.56 2.21333\nframes 10\nright release Main\nframes 10");
        Assert.True(Scene.FramesUntilReceived("apply"), "no copy applied");
        Scene.Do("right press Main\nframes 3\nright release Main\nframes 10");
        Assert.True(Scene.FramesUntil(() => Scene.Received().Count(m => (string)m["cmd"] == "apply") == 2, 300), "the copies did not go on");
        // A touchpad press ends the copies (the tool shows its scroll wheel); the next click sends nothing.
        Scene.Do("right press ToolSelection\nframes 3\nright release ToolSelection\nframes 10\nright press Main\nframes 3\nright release Main");
        Scene.FramesUntil(() => false, 60);
        var copies = Scene.Received().Where(m => (string)m["cmd"] == "edit_move").ToList();
        Assert.Equal(2, copies.Count);
        Assert.All(copies, m => Assert.Equal(1, (int)m["copy"]));
        AssertDelta(new[] { 1.0 * INCH, 0, 0 }, copies[1]["delta"].ToObject<double[]>().Skip(12).Take(3).ToArray());
        Assert.Empty(Scene.Exceptions());
    }
}
