using UnityEngine;
using Xunit;

// The engine stand-in is one static world: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

[Collection("Engine")]
public class StartTests
{
    [Fact]
    public void DesktopCameraMovesWithWAndTurnsWithArrowKeys()
    {
        Scene.Run("frames 2");
        var cam = Camera.main.transform;
        Vector3 start = cam.position;

        Scene.Run("frames 2\nkey down W\nframes 30\nkey up W\nframes 2");
        cam = Camera.main.transform;
        // 4 m/s forward for 30 frames of 1/60 s; the first frame only sees the key event at OnGUI.
        Assert.InRange(cam.position.z - start.z, 1.8f, 2.1f);
        Assert.Equal(start.y, cam.position.y, 4);

        Scene.Run("frames 2\nkey down RightArrow\nframes 30\nkey up RightArrow\nframes 2");
        cam = Camera.main.transform;
        Assert.InRange(cam.rotation.eulerAngles.y, 85f, 91f);
        Assert.Equal(start, cam.position);
    }

    [Fact]
    public void DesktopCameraPansWithTheMiddleButtonBacksWithTheWheelAndTurnsWithTheLeftButton()
    {
        Scene.Run("frames 2");
        var cam = Camera.main.transform;
        Vector3 start = cam.position;

        // The middle button dragged by (50, -20) pixels (right and up): 0.01 m a pixel, the scene follows the drag.
        Scene.Do("mouse down 2 100 100\nmouse drag 150 80\nframes 2\nmouse up 2 150 80\nframes 2");
        Assert.True(Vector3.Distance(start + new Vector3(-0.5f, -0.2f, 0), cam.position) < 1e-4f, cam.position.ToString("F3"));

        // The wheel by 2: 0.3 m a step, backwards.
        Scene.Do("scroll 2\nframes 2");
        Assert.True(Vector3.Distance(start + new Vector3(-0.5f, -0.2f, -0.6f), cam.position) < 1e-4f, cam.position.ToString("F3"));

        // The left button dragged by (100, 50) pixels (right and down): 0.3° a pixel, turning right and down.
        Vector3 before = cam.position;
        Scene.Do("mouse down 0 100 100\nmouse drag 200 150\nframes 2\nmouse up 0 200 150\nframes 2");
        Assert.True(Quaternion.Angle(Quaternion.Euler(15, 30, 0), cam.rotation) < 0.01f, cam.rotation.eulerAngles.ToString());
        Assert.Equal(before, cam.position);
    }
}
