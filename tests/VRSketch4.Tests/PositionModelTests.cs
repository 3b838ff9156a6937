using UnityEngine;
using Xunit;

[Collection("Engine")]
public class PositionModelTests
{
    const string Click = "frames 5\nright press Main\nframes 3\nright release Main\nframes 10\n";
    const string Teleport = "right pose 0.2 1.1 0.3 20 0 0\nframes 5\nright press Main\nframes 30\nright release Main\nframes 60\n";
    const string PositionModelInSpace = "right pose 0.2 1.1 0.3\nright press Menu\nframes 3\nright release Menu\nframes 20\nclick Popup Menu/Items/Item 7\nframes 10\n";

    static void Near(Vector3 expected, Vector3 actual) =>
        Assert.True(Vector3.Distance(expected, actual) < 0.1f, $"expected {expected}, got {actual}");

    [Fact]
    public void TwoGripsScaleTheModelAndTheMenuPositionsAndLocksIt()
    {
        Scene.LoadModel();
        Scene.ChooseTool(-0.778f, -0.5f);   // Teleport (row 4, column 1)
        var head = TeleportTests.Head();

        // Both grips, the hands (0.4 m apart, 0.5 m below and 0.3 m ahead of the eyes) move
        // apart to 0.8 m: the model doubles in size around the point between the hands.
        Scene.Do("left press GrabGrip\nright press GrabGrip\nframes 3\nright pose 0.3 1.1 0.3\nleft pose -0.3 1.1 0.3\nframes 3\n" +
                 "right pose 0.4 1.1 0.3\nleft pose -0.4 1.1 0.3\nframes 3\nleft release GrabGrip\nright release GrabGrip\nframes 30");
        float k = head.scale / 0.0254f;       // inches of the model per metre around the user
        var scaled = TeleportTests.Head();
        Assert.Equal(head.scale / 2, scaled.scale, 3);
        Near(head.pos + new Vector3(0, 0.3f, -0.5f) * k / 2, scaled.pos);

        // "position model in space...": the anchor where the hand is (0.6 m below, 0.5 m ahead);
        // the hand moves 0.4 m right and 0.3 m forward and the model follows; the rotation anchor
        // 0.5 m to its left; the hand swings around the anchor to its back: a quarter turn.
        k = scaled.scale / 0.0254f;
        Scene.Do(PositionModelInSpace + "right pose 0.2 1.0 0.5\n" + Click + "right pose 0.4 1.0 0.6\nframes 3\nright pose 0.6 1.0 0.8\n" + Click);
        var moved = TeleportTests.Head();
        Near(scaled.pos - new Vector3(0.4f, 0.3f, 0) * k, moved.pos);
        Scene.Do("right pose 0.1 1.0 0.8\n" + Click + "right pose 0.6 1.0 0.3\n" + Click + "frames 20");
        // The anchor is at the head + (0.6, 0.8) m in the model; the head's offset from it,
        // (-0.6, -0.8) m, turns a quarter to (-0.8, 0.6) m.
        var turned = TeleportTests.Head();
        Near(moved.pos + new Vector3(0.6f, 0.8f, 0) * k + new Vector3(-0.8f, 0.6f, 0) * k, turned.pos);
        Assert.Equal(-90f, turned.yaw, 1);
        Assert.Equal(scaled.scale, turned.scale, 3);

        // Locked in its chosen position: a teleport is refused; the menu's "lock to chosen
        // position" unlocks it and the same teleport moves the head, at real size.
        Scene.Do(Teleport);
        Assert.Equal(turned.pos, TeleportTests.Head().pos);
        Scene.Do("right pose 0.2 1.1 0.3\nright press Menu\nframes 3\nright release Menu\nframes 20\nclick Popup Menu/Items/Item 8\nframes 30\n" + Teleport);
        var after = TeleportTests.Head();
        Assert.NotEqual(turned.pos, after.pos);
        Assert.Equal(1f, after.scale, 3);

        // Positioning again, cancelled with a touchpad press after a move: the model goes back.
        Scene.Do(PositionModelInSpace + "right pose 0.2 1.0 0.5\n" + Click + "right pose 0.6 1.0 0.8\nframes 10\nright press ToolSelection\nframes 3\nright release ToolSelection\nframes 30");
        Assert.Equal(after.pos, TeleportTests.Head().pos);
    }
}
