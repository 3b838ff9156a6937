/*
 * Checks the common menu's save entry with the Select tool active. The first save command goes to
 * the Plug with an empty name. The host then shows a confirmation box, and its OK sends a second
 * save naming the model's file. The controller's text finally reads "saved" and the model records
 * that file as its filename.
 */
using System.IO;
using System.Linq;
using UnityEngine.UI;
using VRSketch4;
using Xunit;

[Collection("Engine")]
public class SaveTests
{
    [Fact]
    public void MenuSaveConfirmedInTheMessageBoxSavesInTheModelsFile()
    {
        Scene.LoadModel();
        Scene.ChooseTool(-0.78f, 1f);     // Select
        // The menu takes clicks 0.2 s after it opens.
        Scene.Do("right press Menu\nframes 3\nright release Menu\nframes 20\nclick Popup Menu/Items/Item 2");
        Assert.True(Scene.FramesUntilReceived("save"));
        Assert.Equal("", (string)Scene.Received().Single(m => (string)m["cmd"] == "save")["name"]);

        // The host asks to confirm its model file's name; OK saves there.
        Assert.True(Scene.FramesUntil(() => UnityEngine.GameObject.Find("MessageBoxDialog/Canvas/OK") != null, 300));
        Scene.Do("frames 20\nclick MessageBoxDialog/Canvas/OK");
        Assert.True(Scene.FramesUntil(() => Scene.Received().Count(m => (string)m["cmd"] == "save") == 2, 300));
        // StartPlug builds this same path for the default sample model, so the second save must
        // name exactly the file that was loaded.
        string file = Path.Combine(Path.GetDirectoryName(new System.Uri(typeof(Scene).Assembly.CodeBase).LocalPath), "sample_model.json");
        Assert.Equal(file, (string)Scene.Received().Last(m => (string)m["cmd"] == "save")["name"]);
        Assert.True(Scene.FramesUntil(() => SceneLoader.Get<TextOnController>().GetComponentInChildren<Text>(true).text == "saved", 300));
        Assert.Equal(file, SceneLoader.Get<Model>().filename);
    }
}
