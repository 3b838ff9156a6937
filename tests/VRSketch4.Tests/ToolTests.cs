using System.Linq;
using UnityEngine;
using VRSketch4;
using Xunit;

[Collection("Engine")]
public class ToolTests
{
    [Fact]
    public void PencilChosenInTheToolBoxDrawsAClosedLoopThatThePlugReceives()
    {
        Scene.LoadModel();
        // The tool box: the finger on the touchpad points at the Pencil's entry (fourth of the
        // first row), releasing ToolSelection chooses it.
        Scene.ChooseTool(0.5f, 1f);
        Assert.IsType<T_Pencil>(SceneLoader.Get<ToolSelectionUI>().GetTool(BaroqueUI.Baroque.GetControllers()[1]));

        foreach (var corner in new[] { new Vector3(0f, 0.9f, 1f), new Vector3(0.3f, 0.9f, 1f), new Vector3(0.3f, 0.9f, 1.3f), new Vector3(0f, 0.9f, 1f) })
            Scene.Click(corner);
        Assert.True(Scene.FramesUntilReceived("apply", "Line"), "no apply Line reached the Plug");
        var received = Scene.Received();
        Assert.Contains(received, m => (string)m["cmd"] == "edit_add_edge");
        // The Plug answers the operation's feedback.
        Assert.True(Scene.FramesUntil(() => Scene.Output.ToString().Contains(">> {\"cmd\":\"cancelwait\""), 300));
    }
}
