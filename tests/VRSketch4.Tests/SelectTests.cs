/*
 * Drives the Select tool in the sample model and checks results through the commands the Plug
 * received, using FramesUntil waits because the Plug answers asynchronously. Clicks on faces grow
 * and shrink the selection. A pencil line becomes a history entry that the common menu can undo
 * and redo. Double clicks open a group and close it again.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using VRSketch4;
using Xunit;

[Collection("Engine")]
public class SelectTests
{
    // The right hand's positions (camera rig space) touching the sample model's faces.
    static readonly Vector3 Floor1008 = new Vector3(0.42667f, 0.4f, 1.57333f), Wall1012 = new Vector3(0f, 0.66667f, 2.64f);
    const string DoubleClick = "frames 10\nright press Main\nframes 3\nright release Main\nframes 6\nright press Main\nframes 3\nright release Main";

    /// <summary>
    /// Flattens each selection command to its comma-joined ids, in the order received; an empty
    /// id_list gives an empty string.
    /// </summary>
    static string[] Selections() =>
        Scene.Received().Where(m => (string)m["cmd"] == "selection").Select(m => string.Join(",", m["id_list"])).ToArray();

    /// <summary>Opens the common menu with the Menu button; the text of each item.</summary>
    static string[] OpenMenu()
    {
        Scene.Do("right press Menu\nframes 3\nright release Menu\nframes 20");     // it takes clicks after 0.2 s
        return GameObject.Find("Popup Menu/Items").transform.Cast<Transform>()
                         .Select(row => row.GetComponentInChildren<Text>()?.text).ToArray();
    }

    [Fact]
    public void TouchedFacesAreSelectedAndDeselectedAndTheMenuUndoesAndRedoesALine()
    {
        Scene.LoadModel();
        Scene.ChooseTool(-0.78f, 1f);     // Select
        Scene.Click(Floor1008);
        Scene.Click(Wall1012);
        Scene.Do("frames 60");            // not a double-click
        Scene.Click(Wall1012);
        Assert.True(Scene.FramesUntil(() => Selections().Length == 3, 300));
        // The second click on Wall1012 deselects it: the list goes 1008, then 1008 with 1012, then
        // back to 1008.
        Assert.Equal(new[] { "1008", "1008,1012", "1008" }, Selections());

        // A pencil line; the host's history then holds it and the menu offers to undo it.
        Scene.ChooseTool(0.5f, 1f);
        Scene.Click(new Vector3(0f, 0.9f, 1f));
        Scene.Click(new Vector3(0.3f, 0.9f, 1f));
        Assert.True(Scene.FramesUntilReceived("apply", "Line"));
        Scene.Do("right press ToolSelection\nframes 5\nright release ToolSelection\nframes 20");
        // The first two rows carry the operation's name on whichever of undo or redo has something
        // to act on; a bare "undo" or "redo" means nothing to act on.
        Assert.Equal(new[] { "undo Line", "redo" }, OpenMenu().Take(2));
        Scene.Do("click Popup Menu/Items/Item 0");
        Assert.True(Scene.FramesUntilReceived("undo"));
        // Waiting for the model's undone_operations to reach 1 makes sure the undo has been
        // applied before the menu is read again.
        Assert.True(Scene.FramesUntil(() => SceneLoader.Get<Model>().undone_operations == 1, 300));
        Assert.Equal(new[] { "undo", "redo Line" }, OpenMenu().Take(2));
    }

    [Fact]
    public void DoubleClickOpensTheTableGroupAndDoubleClickInEmptySpaceClosesIt()
    {
        Scene.LoadModel();
        Scene.ChooseTool(-0.78f, 1f);     // Select
        var geometry = SceneLoader.Get<Model>().geometry;
        Scene.Do("right pose 0.32 0.56 2.21333\n" + DoubleClick);
        Assert.True(Scene.FramesUntilReceived("edit_open_group"));
        Assert.Equal(500, (int)Scene.Received().Single(m => (string)m["cmd"] == "edit_open_group")["id"]);
        Assert.True(Scene.FramesUntil(() => !geometry.CurrentGroupIsTopLevel(), 300), "the group did not open");
        Scene.Do("frames 60\nright press Main\nframes 3\nright release Main\nframes 10");     // inside: the table top's face
        Assert.True(Scene.FramesUntil(() => Selections().LastOrDefault() == "1024", 300));

        Scene.Do("right pose 0 1.25333 1.78667\n" + DoubleClick);
        Assert.True(Scene.FramesUntilReceived("edit_close_group"));
        Assert.True(Scene.FramesUntil(() => geometry.CurrentGroupIsTopLevel(), 300), "the group did not close");
    }
}
