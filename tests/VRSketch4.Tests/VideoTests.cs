using System;
using System.IO;
using System.Linq;
using UnityEngine;
using VRSketch4;
using Xunit;

[Collection("Engine")]
public class VideoTests
{
    const string Menu = "right press Menu\nframes 3\nright release Menu\nframes 20\n";

    /// <summary>Runs with the data folder in a new temporary folder; the usual one is back after.</summary>
    static void WithDataFolder(Action<string> run)
    {
        var old = Environment.GetEnvironmentVariable("VRSKETCH4_DATA");
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "video-" + Guid.NewGuid())).FullName;
        Environment.SetEnvironmentVariable("VRSKETCH4_DATA", dir);
        try
        {
            run(Application.persistentDataPath);
        }
        finally
        {
            Environment.SetEnvironmentVariable("VRSKETCH4_DATA", old);
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void PhotoAndVideoFoldersThatCannotBeMadeShowTheErrors()
    {
        Scene.LoadModel();
        WithDataFolder(data =>
        {
            File.WriteAllText(Path.Combine(data, "Photos"), "");
            File.WriteAllText(Path.Combine(data, "Videos"), "");
            // The Photo tool: "video" in its menu, a click starts no recording; then "photo", a click saves none.
            Scene.ChooseTool(1f, 0f);
            Scene.Do(Menu + "click Popup Menu/Items/Item 6\nframes 10");
            Scene.Click(new Vector3(0.2f, 1.2f, 0.3f));
            var frame = UnityEngine.Object.FindObjectOfType<PhotoImageFrame>();
            Assert.Equal("recording error", frame.label.text);
            Assert.Null(PhotoImageFrame.video_recording);
            Scene.Do(Menu + "click Popup Menu/Items/Item 5\nframes 10");
            Scene.Click(new Vector3(0.2f, 1.2f, 0.3f));
            Assert.Equal("the photo could not be saved", frame.label.text);
        });
        Assert.Empty(Scene.Exceptions());
    }
}
