using System.Linq;
using UnityEngine;
using VRSketch4;
using Xunit;

[Collection("Engine")]
public class TeleportTests
{
    /// <summary>The head in the last `pos` sent: position (inches, z up) and yaw (degrees).</summary>
    static (Vector3 pos, float yaw) Head()
    {
        var m = Scene.Received().Last(c => (string)c["cmd"] == "pos")["m"].Select(x => (float)x).ToArray();
        return (new Vector3(m[13], m[14], m[15]), Mathf.Atan2(m[2], m[1]) * Mathf.Rad2Deg);
    }

    [Fact]
    public void TeleportMovesTheHeadToTheAimedFloorPointNotOnAWallAndTheThumbstickSnapTurns()
    {
        Scene.LoadModel();
        Scene.ChooseTool(-0.778f, -0.5f);   // Teleport (row 4, column 1)
        // The menu's "curve of teleport arc": flat, so the arc is the controller's straight line.
        Scene.Do("right press Menu\nframes 3\nright release Menu\nframes 20\nclick Popup Menu/Items/Item 1/Choice 3\nframes 10");

        // Aim 20° down: the line from the controller meets the model's floor (z = 0).
        Scene.Do("right pose 0.2 1.1 0.3 20 0 0\nframes 5");
        var model = SceneLoader.Get<Model>().transform;
        var ctrl = BaroqueUI.Baroque.GetControllers()[1];
        Vector3 o = model.InverseTransformPoint(ctrl.position), d = model.InverseTransformDirection(ctrl.forward);
        Vector3 aimed = (o - d * (o.y / d.y)) / 0.0254f;
        Scene.Do("right press Main\nframes 30\nright release Main\nframes 60");
        var head = Head();
        // The head stands at the aimed point, at the eye height (1.6 m), at real size.
        Assert.Equal(aimed.x, head.pos.x, 1);
        Assert.Equal(aimed.z, head.pos.y, 1);
        Assert.Equal(1.6f / 0.0254f, head.pos.z, 1);
        Assert.Equal(1f, SceneLoader.Get<Model>().transform.localScale.y, 4);

        // Aim 5° down at the brick wall (y = 3 m) ahead: without it the line would reach the
        // ground 12 m away; the wall is no place to stand, so nothing moves.
        Scene.Do("right pose 0.2 1.1 0.3 5 0 0\nframes 5\nright press Main\nframes 30\nright release Main\nframes 60");
        Assert.Equal(head.pos, Head().pos);

        // The thumbstick to the right turns the view by the snap angle (30°) in place; to the left, back.
        Scene.Do("right pose 0.2 1.1 0.3\nright thumbstick 1 0\nframes 5\nright thumbstick 0 0\nframes 30");
        Assert.Equal(-30f, Head().yaw, 1);
        Assert.True(Vector3.Distance(head.pos, Head().pos) < 0.1f);
        Scene.Do("right thumbstick -1 0\nframes 5\nright thumbstick 0 0\nframes 30");
        Assert.Equal(0f, Head().yaw, 1);

        // The arc back to "regular" (a setting kept in the settings file).
        Scene.Do("right press Menu\nframes 3\nright release Menu\nframes 20\nclick Popup Menu/Items/Item 1/Choice 1\nframes 10");
    }
}
