using System.Linq;
using Xunit;
using static ToolTests;

[Collection("Engine")]
public class NoteTests
{
    [Fact]
    public void TwoNotesDrawnAreSentWithTheirPointsAndTheErasedOneIsErased()
    {
        Scene.LoadModel();
        // The 3D note tool: third row, fourth entry of the tool box.
        Scene.ChooseTool(0.56f, 0f);
        // Note 1: a horizontal stroke at rig y 1.0, z 0.8 (model y -5.625 m, z 2.8125 m);
        // note 2: a rising stroke above it.
        Scene.Do("right pose -0.1 1.0 0.8\nframes 10\nright press Main\nframes 2\nright pose -0.05 1.0 0.8\nframes 2\n" +
                 "right pose 0.0 1.0 0.8\nframes 2\nright pose 0.05 1.0 0.8\nframes 2\nright pose 0.1 1.0 0.8\nframes 2\nright release Main\nframes 30");
        Scene.Do("right pose -0.1 1.1 0.8\nframes 10\nright press Main\nframes 2\nright pose 0.0 1.15 0.8\nframes 2\n" +
                 "right pose 0.1 1.2 0.8\nframes 2\nright release Main\nframes 30");
        Assert.True(Scene.FramesUntil(() => Scene.Received().Count(m => (string)m["op_name"] == "Draw note") == 2), "not two apply Draw note");
        var notes = Scene.Received().Where(m => (string)m["cmd"] == "edit_set_note").ToList();
        Assert.Equal(2, notes.Count);
        var strokes = new[] { new[] { (-0.1, 1.0), (-0.05, 1.0), (0.0, 1.0), (0.05, 1.0), (0.1, 1.0) },
                              new[] { (-0.1, 1.1), (0.0, 1.15), (0.1, 1.2) } };
        for (int n = 0; n < 2; n++)
        {
            var pts = notes[n]["pts"];
            Assert.Equal(0, (int)notes[n]["erase"]);
            Assert.Equal(4.6875, (double)notes[n]["scale"], 4);
            // A point for each position of the hand, the last one kept as the line's end.
            for (int i = 0; i < strokes[n].Length; i++)
                AssertAt(pts, i, strokes[n][i].Item1 * 4.6875, -5.625, strokes[n][i].Item2 * 4.6875 - 1.875);
            AssertAt(pts, pts.Count() / 3 - 1, 0.1 * 4.6875, -5.625, strokes[n].Last().Item2 * 4.6875 - 1.875);
        }

        // The Eraser (second row, fourth) rubs note 1: it is erased, note 2 is not.
        Scene.ChooseTool(0.56f, 0.5f);
        Scene.Do("right pose 0.0 1.0 0.8\nframes 20\nright press Main\nframes 3\nright pose 0.01 1.0 0.8\nframes 3\n" +
                 "right pose 0.0 1.0 0.8\nframes 3\nright release Main");
        Assert.True(Scene.FramesUntilReceived("apply", "Erase note"), "no apply Erase note reached the Plug");
        var erased = Scene.Received().Where(m => (string)m["cmd"] == "edit_set_note" && (int)m["erase"] == 1).ToList();
        Assert.Equal((int)notes[0]["key"], (int)Assert.Single(erased)["key"]);
    }
}
