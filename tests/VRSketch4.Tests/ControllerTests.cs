using System.Collections.Generic;
using BaroqueUI;
using UnityEngine;
using Valve.VR;
using VRSketch4;
using Xunit;

[Collection("Engine")]
public class ControllerTests
{
    // Runs the script; after each frame (when the main camera renders) 'probe' looks at the controllers.
    static void RunWithProbe(string script, System.Action probe)
    {
        Camera.CameraCallback hook = cam => { if (cam == Camera.main) probe(); };
        Camera.onPostRender += hook;
        try
        {
            Scene.Run(script);
        }
        finally
        {
            Camera.onPostRender -= hook;
        }
    }

    [Fact]
    public void ScriptMovesRightControllerAndPressesMain()
    {
        var pressed = new List<bool>();
        RunWithProbe("right pose 0.5 1.2 0.4 0 90 0\nframes 2\nright press Main\nframes 2\nright release Main\nframes 2\n",
                     () => pressed.Add(Baroque.GetControllers()[1].triggerPressed));

        Assert.Equal(new[] { false, false, true, true, false, false }, pressed);
        var ctrls = Baroque.GetControllers();
        Assert.Equal(2, ctrls.Length);
        Assert.Equal(1, ctrls[1].index);
        Assert.False(ctrls[0].triggerPressed);
        // The camera rig stands at z = -2; the pose is in the rig's space, as 002_ValveVR's Pose action reports it.
        Assert.True(Vector3.Distance(new Vector3(0.5f, 1.2f, 0.4f), SteamVR_Actions.default_Pose.GetLocalPosition(SteamVR_Input_Sources.RightHand)) < 1e-5f);
        Assert.True(Vector3.Distance(new Vector3(0.5f, 1.2f, -1.6f), ctrls[1].position) < 1e-5f);
        Assert.True(Vector3.Distance(Vector3.right, ctrls[1].forward) < 1e-5f);
        Assert.True(ctrls[1].isReady);
    }

    [Fact]
    public void TouchpadSwipeAndThumbstickFlickAreTurns()
    {
        SwipeDetection.DeactivateOverlays();
        var turns = new List<int>();
        RunWithProbe("right press TrackpadTouch\n" +
                     "right touchpad -0.6 0\nframes 1\nright touchpad -0.2 0\nframes 1\n" +
                     "right touchpad 0.2 0\nframes 1\nright touchpad 0.6 0\nframes 1\n" +
                     "right release TrackpadTouch\nframes 1\nright thumbstick -0.9 0\nframes 2\n",
                     () => turns.Add(SwipeDetection.TrackController(Baroque.GetControllers()[1])));

        Assert.Equal(new[] { 0, 0, 1, 0, 0, -1, 0 }, turns);
    }
}
