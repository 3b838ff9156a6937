using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using VRSketch4;
using Xunit;

[Collection("Engine")]
public class ToolTests
{
    /// <summary>
    /// The point at index i of a flat list of inches equals the model point (x, y, z) in metres.
    /// The sample model is shown at 1/4.6875: rig (X, Y, Z) is model (4.6875 X, 4.6875 (Z - 2),
    /// 4.6875 Y - 1.875) m.
    /// </summary>
    internal static void AssertAt(JToken list, int i, double x, double y, double z)
    {
        for (int k = 0; k < 3; k++)
            Assert.Equal(new[] { x, y, z }[k], (double)list[3 * i + k] * 0.0254, 1e-4);
    }

    [Fact]
    public void PencilChosenInTheToolBoxDrawsEdgesThroughTheClickedPoints()
    {
        Scene.LoadModel();
        // The tool box: the finger on the touchpad points at the Pencil's entry (fourth of the
        // first row), releasing ToolSelection chooses it.
        Scene.ChooseTool(0.5f, 1f);
        Assert.IsType<T_Pencil>(SceneLoader.Get<ToolSelectionUI>().GetTool(BaroqueUI.Baroque.GetControllers()[1]));

        // A polyline A, B, C; hand lengths 0.3 m are 1.40625 m of the model, rounded to 1.4 m.
        foreach (var corner in new[] { new Vector3(0f, 0.9f, 1f), new Vector3(0.3f, 0.9f, 1f), new Vector3(0.3f, 0.9f, 1.3f) })
            Scene.Click(corner);
        // Ended with the touchpad; then a zero-length click at F (nothing sent), then F -> G.
        Scene.Do("right press ToolSelection\nframes 3\nright release ToolSelection\nframes 10");
        Scene.Click(new Vector3(-0.1f, 1.05f, 0.9f));
        Scene.Click(new Vector3(-0.1f, 1.05f, 0.9f));
        Scene.Click(new Vector3(-0.1f, 1.05f, 0.9f));
        Scene.Click(new Vector3(-0.1f, 1.05f, 0.7f));
        Assert.True(Scene.FramesUntil(() => Scene.Received().Count(m => (string)m["cmd"] == "apply" && (string)m["op_name"] == "Line") == 3), "not three apply Line");
        var edges = Scene.Received().Where(m => (string)m["cmd"] == "edit_add_edge").Select(m => new JArray(((JArray)m["v1"]).Concat((JArray)m["v2"]))).ToList();
        Assert.Equal(3, edges.Count);
        AssertAt(edges[0], 0, 0, -4.6875, 2.34375);
        AssertAt(edges[0], 1, 1.4, -4.6875, 2.34375);
        // The polyline goes on from B.
        AssertAt(edges[1], 0, 1.4, -4.6875, 2.34375);
        AssertAt(edges[1], 1, 1.4, -4.6875 + 1.4, 2.34375);
        // F -> G: 0.2 m of the hand = 0.9375 m, rounded to 0.95 m.
        AssertAt(edges[2], 0, -0.46875, -5.15625, 3.046875);
        AssertAt(edges[2], 1, -0.46875, -5.15625 - 0.95, 3.046875);
    }
}
