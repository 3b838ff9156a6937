using System.Linq;
using Xunit;

[Collection("Engine")]
public class TagApplyTests
{
    [Fact]
    public void ATagAppliedBySweepingOverTwoGroupsReachesThePlug()
    {
        // The settings dialog from the tool box; on its Tags page, the "Group" button of the
        // first tag, then the trigger held from table 500 to table 501.
        SettingsDialogTests.OpenSettings();
        Scene.Do("click SettingsDialog/Canvas/Tags\nframes 30\nclick SettingsDialog/Canvas/SettingsLayers/ScrollView/Viewport/Content/Untagged\n" +
                 "click SettingsDialog/Canvas/SettingsLayers/ScrollView/Viewport/Content/Untagged/Group\nframes 20\n" +
                 "right pose 0.32 0.9 1.5 25.5 0 0\nframes 10\nright press Main\nframes 10\n" +
                 "right pose 0.32 0.9 1.5 17.2 -39.9 0\nframes 10\nright release Main");
        Assert.True(Scene.FramesUntilReceived("apply", "Apply tag"));
        var r = Scene.Received().SkipWhile(m => (string)m["cmd"] != "edit_pick_group").ToList();
        Assert.Equal(new[] { "edit_pick_group 500", "edit_pick_group 501", "edit_change_layer Layer0 apply", "apply Apply tag" },
                     r.Take(4).Select(m => $"{m["cmd"]} {m["id"] ?? m["name"] ?? m["op_name"]}{(m["op"] != null ? " " + m["op"] : "")}"));
    }
}
