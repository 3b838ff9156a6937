using VRSketch4.Dialog;
using Xunit;

[Collection("Engine")]
public class EntityInfoTests
{
    [Fact]
    public void EntityInfoShowsNoSelectionThenTheTableThenTheFloorsArea()
    {
        Scene.LoadModel();
        // The Select tool's menu (Menu button), "entity info...".
        Scene.Do("right press Menu\nframes 3\nright release Menu\nframes 20\nclick Popup Menu/Items/Item 8\nframes 30");
        var dlg = PopupDialogsContainer.GetDialog<EntityInfoDlg>();
        Assert.Equal(("no selection", ""), (dlg.titleText.text, dlg.entityInfoText.text));

        // The table's top (component instance 500), then the floor added to the selection.
        Scene.Do("right pose 0.32 0.565 2.21\nframes 10\nright press Main\nframes 3\nright release Main\nframes 30");
        Assert.True(Scene.FramesUntil(() => dlg.titleText.text == "component", 300), dlg.titleText.text);
        Scene.Do("right pose 0 0.405 1.7\nframes 10\nright press Main\nframes 3\nright release Main\nframes 30");
        Assert.True(Scene.FramesUntil(() => dlg.titleText.text == "2 selected", 300), dlg.titleText.text);
        // The floor: 6 m x 6 m less its 1 m x 1 m hole.
        Assert.Equal("1 component\n1 face\n    area: 35.000 m²", dlg.entityInfoText.text);
    }
}
