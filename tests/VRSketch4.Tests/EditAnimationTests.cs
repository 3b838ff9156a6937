using System.Globalization;
using System.Linq;
using UnityEngine;
using VRSketch4;
using Xunit;

[Collection("Engine")]
public class EditAnimationTests
{
    /// <summary>The right controller's pose line at a point of the model (metres, z up).</summary>
    internal static string At(float x, float y, float z)
    {
        var world = SceneLoader.Get<Model>().transform.TransformPoint(new Vector3(x, z, y));
        var rig = BaroqueUI.Baroque.GetControllers()[1].transform.parent.InverseTransformPoint(world);
        return string.Format(CultureInfo.InvariantCulture, "right pose {0} {1} {2}", rig.x, rig.y, rig.z);
    }

    [Fact]
    public void EditingTheAnimatedDoorSendsTheDraggedAmount()
    {
        Scene.LoadModel("door_model.json");
        // The door (group 502, hinged at (2, -2, 0)) turns around its z axis, from 0 to 90 degrees.
        var geometry = SceneLoader.Get<Model>().geometry;
        GroupDefinition door;
        using (geometry.WaitReadAccess())
            door = geometry.topggeom.children.Single(g => g.gdef.group_id == 502).gdef;
        Assert.Equal(GroupDefinition.Animation.EVariable.RotZ, door.animation.variable);
        Assert.Equal(new[] { 0.0, 0.0, 90.0 }, new[] { door.animation.current, door.animation.minimum, door.animation.maximum });

        // Teleport forward (the model at real size), then select the door with the Select tool.
        Scene.ChooseTool(-0.778f, -0.5f);
        Scene.Do("right pose 0.2 1.1 0.3 20 0 0\nframes 5\nright press Main\nframes 30\nright release Main\nframes 60\nright pose 0.2 1.1 0.3 0 0 0");
        Scene.ChooseTool(-0.778f, 1f);
        Scene.Do(At(2.45f, -2f, 1f) + "\nframes 5\nright press Main\nframes 3\nright release Main\nframes 30");
        // The menu's "edit animation...", then a drag on the door 0.4 m along its x axis.
        Scene.Do("right pose 0.2 1.5 0.3\nframes 5\nright press Menu\nframes 3\nright release Menu\nframes 20\nclick Popup Menu/Items/Item 9\nframes 10");
        Scene.Do(At(2.45f, -2f, 1f) + "\nframes 5\nright press Main\nframes 3\n" + At(2.65f, -2f, 1f) + "\nframes 3\n" +
                 At(2.85f, -2f, 1f) + "\nframes 5\nright release Main");
        Assert.True(Scene.FramesUntilReceived("apply", "Set animation"), "no Set animation reached the Plug");
        var set = Scene.Received().Single(m => (string)m["cmd"] == "edit_set_animation");
        Assert.Equal(502, (int)set["group_id"]);
        Assert.Equal(1, (int)set["mask"]);       // the amount
        Assert.Equal(0, (int)set["varindex"]);   // along x
        Assert.Equal(0.4 / 0.0254, (double)set["amount"], 3);

        // The shutter (group 503 at (-1, 1, 0), turned 180 degrees about z: its x axis is the world's -x),
        // selected and dragged 0.4 m along its own x axis: the amount is positive.
        Scene.Do(At(-1.45f, 1f, 1f) + "\nframes 5\nright press Main\nframes 3\nright release Main\nframes 30");
        Scene.Do("right pose 0.2 1.5 0.3\nframes 5\nright press Menu\nframes 3\nright release Menu\nframes 20\nclick Popup Menu/Items/Item 9\nframes 10");
        Scene.Do(At(-1.45f, 1f, 1f) + "\nframes 5\nright press Main\nframes 3\n" + At(-1.65f, 1f, 1f) + "\nframes 3\n" +
                 At(-1.85f, 1f, 1f) + "\nframes 5\nright release Main");
        Assert.True(Scene.FramesUntil(() => Scene.Received().Count(m => (string)m["cmd"] == "edit_set_animation") == 2), "no second Set animation");
        set = Scene.Received().Last(m => (string)m["cmd"] == "edit_set_animation");
        Assert.Equal(503, (int)set["group_id"]);
        Assert.Equal(0, (int)set["varindex"]);   // along its x
        Assert.Equal(0.4 / 0.0254, (double)set["amount"], 3);
    }
}
