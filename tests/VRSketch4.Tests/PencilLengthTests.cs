using System.Linq;
using Xunit;

[Collection("Engine")]
public class PencilLengthTests
{
    [Fact]
    public void SetLengthChosenWithTheTriggerGivesAnEdgeOfTheTypedLength()
    {
        Scene.LoadModel();
        // A line started at (0, 0.9, 1) in the rig, the hand 0.2 m to its right; the Pencil's
        // menu, its last row "set length..." chosen with the trigger, 0.5 typed in metres; a click
        // farther on ends the line at that length.
        Scene.ChooseTool(0.5f, 1f);
        Scene.Do("right pose 0 0.9 1\nframes 5\nright press Main\nframes 3\nright release Main\nframes 5\n" +
                 "right pose 0.2 0.9 1\nframes 5\nright press Menu\nframes 3\nright release Menu\nframes 10\n" +
                 "right press TrackpadTouch\nright touchpad 0 -0.9\nframes 5\nright press Main\nframes 10\n" +
                 "right release Main\nright release TrackpadTouch\nframes 20\n" +
                 "click DistanceKeypad/Canvas/InputField\ntype 0.5\nframes 5\nclick DistanceKeypad/Canvas/UnitsDecimal/m\nframes 10\n" +
                 "right pose 0.25 0.9 1\nframes 5\nright press Main\nframes 3\nright release Main");
        Assert.True(Scene.FramesUntilReceived("apply", "Line"));
        var edge = Scene.Received().Single(m => (string)m["cmd"] == "edit_add_edge");
        // The start, in the host's inches: the rig's (0, 0.9, 1) is (0, -4.6875, 2.34375) m.
        Assert.Equal(new[] { 0, -184.547, 92.274 }, edge["v1"].Select(v => System.Math.Round((double)v, 3)));
        Assert.Equal(new[] { 0.5 / 0.0254, -184.547, 92.274 }.Select(v => System.Math.Round(v, 3)), edge["v2"].Select(v => System.Math.Round((double)v, 3)));
    }
}
