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
        Assert.NotNull(cam.GetComponent<CameraDefaultKeys>());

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
}
