using System.Linq;
using Xunit;
using static ToolTests;

[Collection("Engine")]
public class TextLabelTests
{
    [Fact]
    public void TextsArePlacedMovedAndRestyledAndAnEmptyTextSendsNothing()
    {
        Scene.LoadModel();
        // The Text tool: third row, middle of the tool box.
        Scene.ChooseTool(0.11f, 0f);
        // Text 1 on the loose edge (-3, -3, 0)-(-3, -3, 2.5) at z 1.25 m, dragged to its place;
        // text 2 on the floor (6 m by 6 m with a 1 m hole) at (2, -2, 0), dragged up.
        Scene.Do("right pose -0.64 0.6667 1.36\nframes 20\nright press Main\nframes 3\nright pose -0.64 0.85 1.25\nframes 10\nright release Main\nframes 60");
        Scene.Do("right pose 0.426667 0.4 1.573333\nframes 20\nright press Main\nframes 3\nright pose 0.426667 0.6 1.573333\nframes 10\nright release Main\nframes 60");
        Assert.True(Scene.FramesUntil(() => Scene.Received().Count(m => (string)m["op_name"] == "Text") == 2), "not two apply Text");
        var added = Scene.Received().Where(m => (string)m["cmd"] == "edit_add_text").ToList();
        Assert.Equal(new[] { "2.50 m", "35.000 m²" }, added.Select(m => (string)m["text"]));
        AssertAt(added[0]["arrowend"], 0, -3, -3, 1.25);
        AssertAt(added[0]["textpivot"], 0, -3, (1.25 - 2) * 4.6875, 0.85 * 4.6875 - 1.875);
        AssertAt(added[1]["arrowend"], 0, 2, -2, 0);
        AssertAt(added[1]["textpivot"], 0, 2, -2, 0.6 * 4.6875 - 1.875);

        // The model's "Entrance" text, its pivot at model (0, -3.6, 1.2) m: its arrow style from
        // the Menu near it, "dot" (items: undo, redo, save, -, tape player, -, arrow style, open
        // arrow, dot...).
        Scene.Do("right pose 0.01 0.656 1.232\nframes 10\nright press Menu\nframes 3\nright release Menu\nframes 20\nclick Popup Menu/Items/Item 8\nframes 30");
        Assert.True(Scene.FramesUntilReceived("apply", "Text Arrow style"), "no apply Text Arrow style");
        var styled = Scene.Received().Single(m => (string)m["cmd"] == "edit_move_text");
        int id = (int)styled["id"];
        Assert.Equal(166, (int)styled["flags"]);

        // The text edited and left empty: nothing is sent.
        int count = Scene.Received().Count(m => (string)m["cmd"] != "pos");
        Scene.Do("right pose 0.01 0.656 1.232\nframes 20\nright press Main\nframes 3\nright release Main\nright pose 0.11 0.5 1.0\nframes 10\n" +
                 "click TextNoteEdit/Articulation/Canvas/Panel/InputField\ntype \\n\nframes 2\nclick TextNoteEdit/Articulation/Canvas/Panel/OK\nframes 60");
        Assert.Equal(count, Scene.Received().Count(m => (string)m["cmd"] != "pos"));

        // Taken from just left of its pivot (the loudspeaker is further left, the text body
        // right) and moved to the hand.
        Scene.Do("right pose -0.003 0.656 1.232\nframes 20\nright press Main\nframes 3\nright pose 0.1 0.75 1.2\nframes 10\nright release Main\nframes 60");
        Assert.True(Scene.FramesUntilReceived("apply", "Move Text"), "no apply Move Text");
        var moved = Scene.Received().Where(m => (string)m["cmd"] == "edit_move_text").Last();
        Assert.Equal(id, (int)moved["id"]);
        AssertAt(moved["textpivot"], 0, 0.46875, -3.75, 0.75 * 4.6875 - 1.875);
        Assert.Empty(moved["arrowend"]);
    }
}
