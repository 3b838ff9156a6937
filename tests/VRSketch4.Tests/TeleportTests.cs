using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using VRSketch4;
using Xunit;

[Collection("Engine")]
public class TeleportTests
{
    static List<JObject> Pos()
    {
        lock (Console.Out)          // the Plug's thread writes to it meanwhile
            return Scene.Received().Where(c => (string)c["cmd"] == "pos").ToList();
    }

    /// <summary>The head in the model, from a `pos` sent from now on: position (inches, z up),
    /// yaw (degrees) and scale (model units per metre around the user).</summary>
    internal static (Vector3 pos, float yaw, float scale) Head()
    {
        // With no frame running, the program sends nothing: once the count holds still, the Plug
        // has printed every `pos` sent so far.
        int sent;
        do
        {
            sent = Pos().Count;
            System.Threading.Thread.Sleep(100);
        } while (Pos().Count != sent);
        Assert.True(Scene.FramesUntil(() => Pos().Count > sent, 60));
        var m = Pos().Last()["m"].Select(x => (float)x).ToArray();
        return (new Vector3(m[13], m[14], m[15]), Mathf.Atan2(m[2], m[1]) * Mathf.Rad2Deg, new Vector3(m[1], m[2], m[3]).magnitude);
    }

    [Fact]
    public void TeleportMovesTheHeadToTheAimedFloorPointNotOnAWallAndTheThumbstickOrASwipeSnapTurns()
    {
        Scene.LoadModel();
        Scene.ChooseTool(-0.778f, -0.5f);   // Teleport (row 4, column 1)
        // Aim 20° down. The teleport arc ("regular" curve): thrown at 8 m/s along the controller,
        // falling at 9.81 m/s², in steps of 0.02 s, until it meets the model's floor (z = 0).
        Scene.Do("right pose 0.2 1.1 0.3 20 0 0\nframes 5");
        var model = SceneLoader.Get<Model>().transform;
        var ctrl = BaroqueUI.Baroque.GetControllers()[1];
        Vector3 p = ctrl.position, step = ctrl.forward * (8 * 0.02f);
        for (; p.y + step.y > model.position.y; step.y -= 9.81f * 0.02f * 0.02f)
            p += step;
        Vector3 aimed = model.InverseTransformPoint(p + step * ((model.position.y - p.y) / step.y)) / 0.0254f;
        Scene.Do("right press Main\nframes 30\nright release Main\nframes 60");
        var head = Head();
        // The head stands at the aimed point, at the eye height (1.6 m), at real size.
        Assert.Equal(aimed.x, head.pos.x, 1);
        Assert.Equal(aimed.z, head.pos.y, 1);
        Assert.Equal(1.6f / 0.0254f, head.pos.z, 1);
        Assert.Equal(1f, head.scale, 4);

        // Aim 10° up at the brick wall (y = 3 m, 3.8 m ahead): without it the arc would land on the
        // ground 5 m away; the wall is no place to stand, so nothing moves.
        Scene.Do("right pose 0.2 1.1 0.3 -10 0 0\nframes 5\nright press Main\nframes 30\nright release Main\nframes 60");
        Assert.Equal(head.pos, Head().pos);

        // The thumbstick to the right turns the view by the snap angle (30°) in place; to the left, back.
        Scene.Do("right pose 0.2 1.1 0.3\nright thumbstick 1 0\nframes 5\nright thumbstick 0 0\nframes 30");
        Assert.Equal(-30f, Head().yaw, 1);
        Assert.True(Vector3.Distance(head.pos, Head().pos) < 0.1f);
        Scene.Do("right thumbstick -1 0\nframes 5\nright thumbstick 0 0\nframes 30");
        Assert.Equal(0f, Head().yaw, 1);
        // A touchpad swipe to the right turns it too.
        Scene.Do("right press TrackpadTouch\nright touchpad -0.6 0\nframes 1\nright touchpad 0 0\nframes 1\nright touchpad 0.6 0\nframes 1\n" +
                 "right release TrackpadTouch\nframes 30");
        Assert.Equal(-30f, Head().yaw, 1);
    }
}
