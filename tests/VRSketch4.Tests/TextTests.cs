using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using VRSketch4;
using Xunit;

[Collection("Engine")]
public class TextTests
{
    [Fact]
    public void EditOpensWithTheTextEraserErasesItAndTheTextOnTheControllerShows()
    {
        // texts "Door" and "Window"; shown at 0.5333: the Plug's (x, y, z) m is at
        // (0.5333 x, 0.4 + 0.5333 z, 2 + 0.5333 y) in the camera rig. The "Door" text's pivot,
        // (0.5, -1.3, 0.6), is at (0.2667, 0.72, 1.3067); its body goes on to the right.
        Scene.LoadModel("voice_model.json");
        var door = new Vector3(0.2867f, 0.72f, 1.3067f);

        // The Text tool edits it: the field opens with its text, OK sends it back.
        Scene.ChooseTool(0.11f, 0f);
        Scene.Click(door);
        Scene.Do("right pose 0.2867 0.5 1.0\nframes 10");
        Assert.Equal("Door", GameObject.Find("TextNoteEdit/Articulation/Canvas/Panel/InputField").GetComponent<InputField>().text);
        Scene.Do("click TextNoteEdit/Articulation/Canvas/Panel/OK\nframes 30");
        Assert.True(Scene.FramesUntilReceived("apply", "Edit Text"), "no apply Edit Text");
        var edit = Scene.Received().Single(m => (string)m["cmd"] == "edit_move_text");
        Assert.Equal(("Door", 1, 0), ((string)edit["text"], (int)edit["settext"], (int)edit["erase"]));

        // The Eraser, pointing at the text's body, away from its loudspeaker, erases it.
        Scene.ChooseTool(0.56f, 0.5f);
        Scene.Click(door + new Vector3(0.004f, 0f, 0f));
        Assert.True(Scene.FramesUntilReceived("apply", "Erase Text"), "no apply Erase Text");
        var erase = Scene.Received().Where(m => (string)m["cmd"] == "edit_move_text").Last();
        Assert.Equal(((int)edit["id"], 1), ((int)erase["id"], (int)erase["erase"]));

        // The Plug shows a text on the controller.
        typeof(Plug.ModelEncoder).Assembly.GetType("Plug.Program").GetMethod("Send", BindingFlags.NonPublic | BindingFlags.Static)
            .Invoke(null, new object[] { new JObject { ["cmd"] = "text_on_controller", ["name"] = "Saved" }, null });
        Assert.True(Scene.FramesUntil(() => SceneLoader.Get<TextOnController>().GetComponentInChildren<Text>(true).text == "Saved", 300));
        Assert.Empty(Scene.Exceptions());
    }
}
