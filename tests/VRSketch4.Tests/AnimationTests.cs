using System.Linq;
using System.Reflection;
using UnityEngine;
using VRSketch4;
using Xunit;

[Collection("Engine")]
public class AnimationTests
{
    [Fact]
    public void ClicksOnTheDoorWithTheTeleportToolTurnItOpenThenClosed()
    {
        // As at a new start of the program, no animation is stepping (an earlier scene's stopped with it).
        typeof(T_Animation).GetField("stepping", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        Scene.LoadModel("door_model.json");
        // The door (group 502, hinged at (2, -2, 0)) turns around its z axis, from 0 to 90 degrees.
        var model = SceneLoader.Get<Model>();
        GroupGeometry door;
        using (model.geometry.WaitReadAccess())
            door = model.geometry.topggeom.children.Single(g => g.gdef.group_id == 502);
        // Where the renderer shows the door's point (x, y, z) (metres, z up): its animation
        // slot's matrix, as uploaded to the GPU.
        Vector3 Shown(float x, float y, float z)
        {
            var rows = new Vector4[3];
            ((GraphicsBuffer)typeof(HugeSketch).GetField("gb_small_shared_stuff", BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(door.GetLargeSketch())).GetData(rows, 0, door._hs_anim * 3, 3);
            var p = new Vector4(x, z, y, 1);
            return new Vector3(Vector4.Dot(rows[0], p), Vector4.Dot(rows[2], p), Vector4.Dot(rows[1], p));
        }

        // The Teleport tool, its controller on the door: a click turns it open in 1.5 s.
        Scene.ChooseTool(-0.778f, -0.5f);
        Scene.Do(EditAnimationTests.At(2.45f, -2f, 1f) + "\nframes 5\nright press Main\nframes 3\nright release Main\nframes 120");
        Assert.True(Vector3.Distance(new Vector3(2f, -1.1f, 2f), Shown(2.9f, -2f, 2f)) < 1e-4f, Shown(2.9f, -2f, 2f).ToString("F4"));
        // A click on it where it now stands turns it closed.
        Scene.Do(EditAnimationTests.At(2f, -1.55f, 1f) + "\nframes 5\nright press Main\nframes 3\nright release Main\nframes 120");
        Assert.True(Vector3.Distance(new Vector3(2.9f, -2f, 2f), Shown(2.9f, -2f, 2f)) < 1e-4f, Shown(2.9f, -2f, 2f).ToString("F4"));
    }
}
