using System.Linq;
using Xunit;
using static ToolTests;

[Collection("Engine")]
public class TexturePositionTests
{
    [Fact]
    public void DraggingTheOriginHandleSendsTheMovedTexturePosition()
    {
        Scene.LoadModel();
        // Teleport (fourth row, first) forward: the model at real size.
        Scene.ChooseTool(-0.778f, -0.5f);
        Scene.Do("right pose 0.2 1.1 0.3 20 0 0\nframes 5\nright press Main\nframes 30\nright release Main\nframes 60");
        // The paint bucket (third row, second), its menu's "texture position", then the tiled
        // floor (id 1008, 1 m tiles) clicked with the laser pointing down.
        Scene.Do("right pose 0.2 1.1 0.3 0 0 0");
        Scene.ChooseTool(-0.333f, 0f);
        Scene.Do("right pose 0.2 1.1 0.3 -80 0 0\nframes 5\nright press Menu\nframes 3\nright release Menu\nframes 20\nclick Popup Menu/Items/Item 5\nframes 10\n" +
                 "right pose 0.2 1.1 0.3 90 0 0\nframes 5\nright press Main\nframes 3\nright release Main\nframes 10");
        // The origin handle, at the tile corner model (1, -1) m, dragged 0.2 m along x and y,
        // then a click away from the handles commits.
        Scene.Do("right pose 0.063 0.03 0.107 90 0 0\nframes 5\nright press Main\nframes 3\nright pose 0.163 0.03 0.207 90 0 0\nframes 3\n" +
                 "right pose 0.263 0.03 0.307 90 0 0\nframes 5\nright release Main\nframes 5\nright pose 0.6 1.1 0.6 90 0 0\nframes 5\nright press Main\nframes 3\nright release Main");
        Assert.True(Scene.FramesUntilReceived("apply", "Texture position"), "no apply Texture position reached the Plug");
        var uv = Scene.Received().Single(m => (string)m["cmd"] == "edit_setuv");
        Assert.Equal(1008, (int)uv["id"]);
        Assert.Equal(1, (int)uv["front"]);
        // The origin, then one tile along u and along v from it.
        AssertAt(uv["v_list"], 0, 1.2, -0.8, 0);
        AssertAt(uv["v_list"], 1, 2.2, -0.8, 0);
        AssertAt(uv["v_list"], 2, 1.2, 0.2, 0);
    }
}
