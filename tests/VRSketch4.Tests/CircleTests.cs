using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

[Collection("Engine")]
public class CircleTests
{
    const double INCH = 1 / 0.0254;

    // edit_circle: its delta holds the axes (radius long) then the centre, in inches with z up.
    static void AssertCircle(JObject m, int numsegs, int smooth, double[] centre, double[] radius_axis)
    {
        var d = m["delta"].ToObject<double[]>();
        Assert.Equal(numsegs, (int)m["numsegs"]);
        Assert.Equal(smooth, (int)m["smooth"]);
        for (int i = 0; i < 3; i++)
        {
            Assert.Equal(centre[i] * INCH, d[12 + i], 0.01);
            Assert.Equal(radius_axis[i] * INCH, d[i], 0.01);
        }
    }

    [Fact]
    public void TwoCirclesThenAPolygonOfEightSidesChosenInItsMenu()
    {
        Scene.LoadModel();
        // The sample model is shown at 1/4.6875: the Plug's point (x, y, z) m is at
        // (x, z + 1.875, y + 9.375) / 4.6875 in the camera rig.
        Scene.ChooseTool(1f, 1f);
        // On the floor: centre (2, -2, 0), radius 0.5 m along x.
        Scene.Click(new Vector3(0.426667f, 0.4f, 1.573333f));
        Scene.Click(new Vector3(0.533333f, 0.4f, 1.573333f));
        // In the air: centre (0, -4.6875, 2.8125), radius 0.46875 m along x, rounded to the 5 cm
        // step of this scale.
        Scene.Click(new Vector3(0f, 1f, 1f));
        Scene.Click(new Vector3(0.1f, 1f, 1f));
        Assert.True(Scene.FramesUntil(() => Scene.Received().Count(m => (string)m["op_name"] == "Circle") == 2), "two circles not applied");
        Assert.True(Scene.FramesUntilAnswered());

        // Polygon; its menu's "number of sides" row 3..10: the touchpad points at 8.
        Scene.ChooseTool(-1f, 0.5f);
        Scene.Do("right press Menu\nframes 3\nright release Menu\nframes 10\nright press TrackpadTouch\nright touchpad 0.35 0\nframes 5\n" +
                 "right press Main\nframes 3\nright release Main\nright release TrackpadTouch\nframes 10");
        // Centred on the line's vertex (-2, -2, 0.01), radius to the floor at (-2, -1.5, 0).
        Scene.Click(new Vector3(-0.426667f, 0.4f, 1.573333f));
        Scene.Click(new Vector3(-0.426667f, 0.4f, 1.68f));
        // A click without radius sends nothing.
        Scene.Click(new Vector3(0f, 1.1f, 1.2f));
        Scene.Click(new Vector3(0f, 1.1f, 1.2f));
        Assert.True(Scene.FramesUntilReceived("apply", "Polygon"), "no polygon applied");
        Scene.FramesUntil(() => false, 60);

        var received = Scene.Received();
        var circles = received.Where(m => (string)m["cmd"] == "edit_circle").ToList();
        Assert.Equal(3, circles.Count);
        AssertCircle(circles[0], 24, 1, new[] { 2, -2, 0.0 }, new[] { 0.5, 0, 0 });
        AssertCircle(circles[1], 24, 1, new[] { 0, -4.6875, 2.8125 }, new[] { 0.45, 0, 0 });
        AssertCircle(circles[2], 8, 0, new[] { -2, -2, 0.01 }, new[] { 0, 0.5, -0.01 });
        Assert.Equal(new[] { "Circle", "Circle", "Polygon" }, received.Where(m => (string)m["cmd"] == "apply").Select(m => (string)m["op_name"]));
    }
}
