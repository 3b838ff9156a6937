using System.Linq;
using Xunit;

[Collection("Engine")]
public class TagVisibilityTests
{
    [Fact]
    public void HidingThenShowingATagSendsItsEditAndTheUntaggedToggleSendsNothing()
    {
        Scene.LoadModel();
        Scene.ChooseTool(-1f, -0.65f);   // the configuration entry opens the settings dialog
        const string content = "SettingsDialog/Canvas/SettingsLayers/ScrollView/Viewport/Content/";
        Scene.Do($"frames 30\nclick SettingsDialog/Canvas/Tags\nframes 20\nclick {content}Furniture/Visible");
        Assert.True(Scene.FramesUntil(() => Scene.Output.ToString().Contains(">> {\"cmd\":\"cancelwait\"")), "the hide was not answered");
        Scene.Do($"frames 10\nclick {content}Furniture/Visible\nframes 60\nclick {content}Untagged/Visible\nframes 30");

        var received = Scene.Received();
        Assert.Equal(new[] { "Furniture hide", "Furniture show" },
                     received.Where(m => (string)m["cmd"] == "edit_change_layer").Select(m => (string)m["name"] + " " + (string)m["op"]));
        Assert.Equal(new[] { "Hide tag", "Show tag" },
                     received.Where(m => (string)m["cmd"] == "apply").Select(m => (string)m["op_name"]).Where(op => op.EndsWith(" tag")));
    }
}
