using System;
using System.IO;
using System.Linq;
using UnityEngine;
using VRSketch4;
using VRSketchTutorial;
using Xunit;

[Collection("Engine")]
public class TutorialTests
{
    [Fact]
    public void ALessonAtRealSizeShowsItsPageAndTheRecordingsGhostHeadAndATeleportHidesTheStand()
    {
        // host_model.json is entered at real size; tutorial.vrrec: four frames 0.5 s apart, the head
        // at (0.5 k, 1.6, 0) in the model.
        Scene.LoadModel("host_model.json", "--tutorial", "2", "--tutorial-video",
                        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tutorial.vrrec"));
        var stand = SceneLoader.Get<TutorialStand>();
        Assert.True(Scene.FramesUntil(() => stand.gameObject.activeSelf, 300), "no lesson shown");
        Assert.Equal(new[] { "Lesson 2" }, stand.transform.Cast<Transform>().Where(t => t.gameObject.activeSelf).Select(t => t.name));
        var head = BaroqueUI.Baroque.GetHeadTransform().position;
        Assert.Equal(1.2f, new Vector2(stand.transform.position.x - head.x, stand.transform.position.z - head.z).magnitude, 3);

        // The ghost head reaches each recorded position, the last one too, before the video ends.
        Transform ghost = null;
        foreach (int k in Enumerable.Range(0, 4))
            Assert.True(Scene.FramesUntil(() => (ghost = SceneLoader.Get<Model>().transform.Cast<Transform>().FirstOrDefault(t => t.name.StartsWith("ghostHeadset"))) != null
                                                && (ghost.localPosition - new Vector3(0.5f * k, 1.6f, 0)).magnitude < 1e-4f, 120), "frame " + k);

        Scene.ChooseTool(-0.778f, -0.5f);   // Teleport
        Scene.Do("right pose 0.2 1.1 0.3 20 0 0\nframes 5\nright press Main\nframes 30\nright release Main\nframes 60");
        Assert.True(Scene.FramesUntil(() => !stand.gameObject.activeSelf, 300), "the stand stays");
    }
}
