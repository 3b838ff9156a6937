using System.Linq;
using VRSketch4;
using Xunit;

[Collection("Engine")]
public class GuidePointTests
{
    const string Trigger = "frames 3\nright press Main\nframes 3\nright release Main\nframes 3";

    /// <summary>A pencil line on the floor along y = -2 m, from x = 2.5 m to about 0.85 m; the end point the Plug receives.</summary>
    static double[] PencilLine(int count)
    {
        Scene.ChooseTool(0.5f, 1f);
        Scene.Do("right pose 0.53333 0.4 1.57333\n" + Trigger + "\nright pose 0.42667 0.4 1.57333\nframes 6\nright pose 0.32 0.4 1.57333\nframes 6\n" +
                 "right pose 0.21333 0.4 1.57333\nframes 6\nright pose 0.18133 0.4 1.57333\n" + Trigger);
        Assert.True(Scene.FramesUntil(() => Scene.Received().Count(m => (string)m["cmd"] == "edit_add_edge") == count, 300));
        Scene.Do("right pose 0 1.68 1.78667\nframes 10\nright press ToolSelection\nframes 5\nright release ToolSelection\nframes 20");  // ends the chain
        var edge = Scene.Received().Last(m => (string)m["cmd"] == "edit_add_edge");
        Assert.Equal(new[] { 98.425, -78.741, 0 }, edge["v1"].Select(x => System.Math.Round((double)x, 3)));
        return edge["v2"].Select(x => (double)x).ToArray();
    }

    [Fact]
    public void GuidePointSetWithTheTapeMeasureAlignsAPencilLineUntilRemoved()
    {
        Scene.LoadModel();
        // The tape measure from the floor corner (3, -3, 0) to about (0.82, -1.24, 0) leaves a guide point there.
        Scene.ChooseTool(-1f, 0f);
        Scene.Do("right pose 0.64 0.4 1.36\n" + Trigger + "\nright pose 0.53333 0.4 1.46667\nframes 6\nright pose 0.32 0.4 1.616\nframes 6\n" +
                 "right pose 0.192 0.4 1.72267\nframes 6\nright pose 0.17493 0.4 1.73547\n" + Trigger + "\nright pose 0 1.68 1.78667\nframes 10");
        Assert.NotNull(ToolBase.explicit_guide_point);
        var guide = ToolBase.explicit_guide_point.GetPosition();     // the front-end's metres, y up
        Assert.Equal(new[] { 0.82, 0, -1.24 }, new[] { guide.x, guide.y, guide.z }.Select(c => System.Math.Round(c, 2)));

        // The line's end is aligned with the guide point: its x, in inches.
        var end = PencilLine(1);
        Assert.Equal(guide.x / 0.0254, end[0], 6);
        Assert.Equal(-78.741, end[1], 3);

        // The pencil's menu: "remove guide point"; the next line ends where the hand is (0.85 m).
        Scene.Do("right press Menu\nframes 3\nright release Menu\nframes 20\nclick Popup Menu/Items/Item 0\nframes 10");
        Assert.Null(ToolBase.explicit_guide_point);
        Assert.Equal(33.464, PencilLine(2)[0], 3);
    }
}
