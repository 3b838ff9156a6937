/*
 * Erases the loose vertical edge of the sample model by clicking its middle, then checks the
 * picked endpoints and that edit_delete and apply follow the pick directly. Next, tables 500 and
 * 501 are each selected with the laser tool before the eraser's menu runs hide then unhide all on
 * the first, and cut then paste in place on the second. Every edit command must be followed at
 * once by its apply.
 */
using System.Linq;
using Xunit;

[Collection("Engine")]
public class EraserTests
{
    const string Click = "frames 10\nright press Main\nframes 3\nright release Main\nframes 60";

    static void Menu(int item) =>
        Scene.Do($"right pose 0.32 2.5 1.5\nframes 10\nright press Menu\nframes 3\nright release Menu\nframes 10\nclick Popup Menu/Items/Item {item}\nframes 30");

    [Fact]
    public void EraserErasesALooseEdgeAndItsMenuHidesUnhidesCutsAndPastes()
    {
        Scene.LoadModel();
        // The eraser at the middle of the loose edge (-3,-3,0)-(-3,-3,2.5) m of the sample model.
        Scene.ChooseTool(0.56f, 0.5f);
        Scene.Do("right pose -0.64 0.66667 1.36\n" + Click);
        Assert.True(Scene.FramesUntilReceived("apply", "Erase"));
        var r = Scene.Received();
        var pick = r.Single(m => (string)m["cmd"] == "edit_pick_new_edge");
        // -3 m / 0.0254 = -118.110 in and 2.5 m = 98.425 in, compared after rounding to three
        // decimals.
        Assert.Equal(new[] { -118.110, -118.110, 0 }, pick["v1"].Select(v => System.Math.Round((double)v, 3)));
        Assert.Equal(new[] { -118.110, -118.110, 98.425 }, pick["v2"].Select(v => System.Math.Round((double)v, 3)));
        int at = r.IndexOf(pick);
        Assert.Equal(new[] { "edit_delete", "apply" }, r.Skip(at + 1).Take(2).Select(m => (string)m["cmd"]));

        // Table 500 laser-selected, then the eraser's menu: hide selection, unhide all; table 501
        // laser-selected, then cut and paste in place.
        int before = r.Count;
        // Each pair holds the rotation appended to the selecting pose, then the eraser menu items:
        // 7 hide, 8 unhide all; 4 cut, 5 paste in place.
        foreach (var (pose, items) in new[] { ("25.5 0 0", new[] { 7, 8 }), ("17.2 -39.9 0", new[] { 4, 5 }) })
        {
            Scene.ChooseTool(0.11f, -0.5f);
            Scene.Do($"right pose 0.32 0.9 1.5 {pose}\n" + Click);
            Scene.ChooseTool(0.56f, 0.5f);
            foreach (int item in items)
                Menu(item);
        }
        Assert.True(Scene.FramesUntilReceived("apply", "Paste in place"));
        // A command with neither id nor op_name ends in a space, hence the trailing spaces
        // searched below. Each search starts from the previous match, so the order of the commands
        // is checked too.
        var cmds = Scene.Received().Skip(before).Select(m => m["cmd"] + " " + (m["id"] ?? m["op_name"])).ToList();
        int Find(string c, int from) => cmds.IndexOf(c, from);
        int hide = Find("edit_hide ", Find("edit_pick_group 500", 0));
        Assert.True(hide > 0 && cmds[hide + 1] == "apply Hide", string.Join("\n", cmds));
        int unhide = Find("edit_unhide_all ", hide);
        Assert.True(unhide > 0 && cmds[unhide + 1] == "apply Unhide all");
        int cut = Find("edit_clipboard_cut ", Find("edit_pick_group 501", unhide));
        Assert.True(cut > 0 && cmds[cut + 1] == "apply Erase");
        int paste = Find("edit_clipboard_paste_in_place ", cut);
        Assert.True(paste > 0 && cmds[paste + 1] == "apply Paste in place");
    }
}
