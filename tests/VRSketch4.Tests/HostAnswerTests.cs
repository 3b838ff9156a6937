/*
 * Each test drives the UI with scripted clicks and controller poses on host_model.json or the
 * settings dialog, then waits frame by frame for the host's answers. The tests cover four cases.
 * The model's remembered location is restored when the Plug restarts in a new data folder. Stored
 * notes are shown and moved between tags. Private models are found through the warehouse search
 * and placed. A library material is taken and painted, and its file path goes out with edit_paint.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using VRSketch4;
using VRSketch4.Dialog;
using Xunit;

/// <summary>The host's answers that jobs wait for (stubs/Plug/HostJobs.cs), each job from the start.</summary>
[Collection("Engine")]
public class HostAnswerTests
{
    const string Tags = "SettingsDialog/Canvas/SettingsLayers/ScrollView/Viewport/Content/";

    [Fact]
    public void TheModelsLocationIsRestoredOnReload()
    {
        // The whole scenario runs within a new data folder.
        SettingsDialogTests.WithNewDataFolder(file =>
        {
            // host_model.json: entered at real size (initial_scale 1), so its location is remembered.
            SettingsDialogTests.OpenSettings("host_model.json");
            Scene.Do("click SettingsDialog/Canvas/Options\nframes 20\nclick SettingsDialog/Canvas/SettingsOptions/RememberLocation\nframes 10\n" +
                     "right press ToolSelection\nframes 3\nright release ToolSelection\nframes 10");
            Scene.ChooseTool(-0.778f, -0.5f);   // Teleport
            Scene.Do("right pose 0.2 1.1 0.3 20 0 0\nframes 5\nright press Main\nframes 30\nright release Main\nframes 60");
            var model = SceneLoader.Get<Model>();
            // Waits for the teleport queue to drain, so at holds the location reached and not one
            // taken mid-move.
            Assert.True(Scene.FramesUntil(() => Model.TeleportingBase.IsQueueEmpty));
            var at = model.transform.position;
            var geometry = model.geometry;
            Scene.StartPlug("host_model.json");
            // A new geometry object and activated tools show that the reload has happened. The
            // position then has up to 600 frames to come back within 1 mm.
            Assert.True(Scene.FramesUntil(() => model.geometry != geometry && SceneLoader.Get<ToolSelectionUI>().tools_activated));
            Assert.True(Scene.FramesUntil(() => (model.transform.position - at).magnitude < 1e-3f, 600), $"at {model.transform.position}, not {at}");
            // The model's filename is the absolute path under the test's base directory.
            Assert.Equal(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "host_model.json"), model.filename);
        });
    }

    [Fact]
    public void StoredNotesAreShownAndMovedToAnotherTag()
    {
        SettingsDialogTests.OpenSettings("host_model.json");
        var notes = SceneLoader.Get<NoteLines>();
        WaitForNote(notes, 7, out var red);
        Assert.Equal("Sketch", red.newlayer);
        // Its second point: [1, 0, 1] m, in inches.
        var pts = NoteLines.Vec3aFloat(red);
        Assert.Equal(9, pts.Length);
        Assert.True(new Vector3(pts[3] - 1 / 0.0254f, pts[4], pts[5] - 1 / 0.0254f).magnitude < 1e-3f, string.Join(" ", pts));
        // Untagged becomes the notes' tag, then Sketch's menu moves its notes there.
        Scene.Do($"click SettingsDialog/Canvas/Tags\nframes 20\nclick {Tags}Untagged/Notes\nframes 20\n" +
                 $"click {Tags}Sketch\nclick {Tags}Sketch/Knob\nframes 20\nclick Popup Menu/Items/Item 4\nframes 20");
        // Afterwards note 7's tag reads Layer0, the name behind the Untagged row, while note 8 in
        // Ideas is left where it was.
        Assert.True(Scene.FramesUntil(() => notes.FetchQNoteLine(7, out var moved) && moved.newlayer == "Layer0", 300), "the note was not moved");
        Assert.True(notes.FetchQNoteLine(8, out var blue) && blue.newlayer == "Ideas");
    }

    /// <summary>
    /// A lambda cannot assign an out parameter, so the note is caught in a local and copied out
    /// after the wait.
    /// </summary>
    static void WaitForNote(NoteLines notes, int key, out QNoteLine note)
    {
        QNoteLine found = null;
        Assert.True(Scene.FramesUntil(() => notes.FetchQNoteLine(key, out found), 300), $"note {key} not shown");
        note = found;
    }

    /// <summary>The paint bucket's menu: "materials...".</summary>
    static void OpenMaterials()
    {
        Scene.ChooseTool(-0.333f, 0f);
        Scene.Do("right press Menu\nframes 3\nright release Menu\nframes 20\nclick Popup Menu/Items/Item 4\nframes 30");
    }

    [Fact]
    public void PrivateModelsAreListedAndPlaced()
    {
        const string Page = "SettingsDialog/Canvas/SettingsWarehouse/";
        SettingsDialogTests.OpenSettings();
        Scene.Do($"click SettingsDialog/Canvas/Warehouse\nframes 30\nclick {Page}Search/SearchField\nframes 5\nclick {Page}Search/SearchField\n" +
                 $"type private models ⌂\nframes 10\nclick {Page}Keyboard/Enter");
        // The model files next to sample_model.json, by file name: door, host, sample, voice.
        Assert.True(Scene.FramesUntil(() => GameObject.Find($"{Page}Results/Viewport/Content/host-model") != null));
        var names = GameObject.Find($"{Page}Results/Viewport/Content").transform.Cast<Transform>().Select(t => t.name).ToList();
        // Four rows end in "model", one per model file listed.
        Assert.Equal(4, names.Count(n => n.EndsWith("model")));
        Scene.Do($"click {Page}Results/Viewport/Content/host-model\nframes 10\nright pose 0 0.7 1.7 90 0 0\nframes 10\nright press Main\nframes 3\nright release Main");
        Assert.True(Scene.FramesUntilReceived("apply", "Place model"));
        // The download carries the local absolute path of the chosen file.
        Assert.Equal(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "host_model.json"),
                     (string)Scene.Received().Single(m => (string)m["cmd"] == "edit_download_model")["model_url"]);
    }

    [Fact]
    public void TheLibrarysMaterialsAreShownTakenAndPainted()
    {
        const string Library = "MaterialsDialog/Canvas/LibraryPage/Viewport/Content/";
        Scene.LoadModel("host_model.json");
        OpenMaterials();
        Scene.Do("click MaterialsDialog/Canvas/Library\nframes 30");
        // The library lists Marble before anything is taken.
        Assert.NotNull(GameObject.Find(Library + "Marble"));
        // Oak, taken, paints the lawn: the paint carries its file for the host to bring in.
        Scene.Do($"click {Library}Oak\nframes 20\nclick MaterialsDialog/Canvas/Close\nframes 20\n" +
                 "right pose 0 1.0 0.5 90 0 0\nframes 10\nright press Main\nframes 3\nright release Main\nframes 10");
        Assert.True(Scene.FramesUntilReceived("apply", "Paint"));
        var paint = Scene.Received().Single(m => (string)m["cmd"] == "edit_paint");
        // external_file_name points at Oak.skm in the library folder beside the binaries.
        Assert.Equal(("Oak", Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "library", "Oak.skm")),
                     ((string)paint["name"], (string)paint["external_file_name"]));
    }
}
