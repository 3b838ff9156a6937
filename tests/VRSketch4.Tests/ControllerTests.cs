using System.Collections.Generic;
using BaroqueUI;
using UnityEngine;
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
