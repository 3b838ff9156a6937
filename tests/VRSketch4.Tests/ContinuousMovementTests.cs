using System.Collections.Generic;
using System.Linq;
using Xunit;

[Collection("Engine")]
public class ContinuousMovementTests
{
    /// <summary>The head's translation in each `pos` message.</summary>
    static List<double[]> Heads()
    {
        return Scene.Received().Where(m => (string)m["cmd"] == "pos").Select(m => m["m"].Skip(13).Take(3).Select(v => (double)v).ToArray()).ToList();
    }

    [Fact]
    public void ThumbstickForwardForOneSecondWalksTheHeadForward()
    {
        Scene.LoadModel();
        // Teleport chosen; the thumbstick held forward for one second walks at 2.1 m/s along the
        // head's and the controller's forward, the host's +y. The model is seen at 1/4.6875 scale,
        // so the head moves 2.1 * 4.6875 m in the model.
        Scene.ChooseTool(-0.778f, -0.5f);
        Assert.True(Scene.FramesUntil(() => Heads().Count > 0));
        var first = Heads().Last();
        Scene.Do("right thumbstick 0 1\nframes 60\nright thumbstick 0 0\nframes 30");
        int sent = Heads().Count;
        Assert.True(Scene.FramesUntil(() => Heads().Count > sent));
        var last = Heads().Last();
        Assert.Equal(first[0], last[0], 3);
        Assert.Equal(first[2], last[2], 3);
        Assert.Equal(2.1 * 4.6875 / 0.0254, last[1] - first[1], 0);
    }
}
