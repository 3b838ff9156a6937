/*
 * Exercises the settings dialog, opened from the tool box's configuration entry, through its
 * scenes, options, tags and rendering pages. Input scripts click UI object paths, and the checks
 * read either the commands the Plug received or the settings file that was written. Tests that
 * write settings run inside WithNewDataFolder. It points VRSKETCH4_DATA at a fresh temporary
 * folder and calls NextStart before and after, so cached settings from one run never reach the
 * next. SessionTests reuses WithNewDataFolder for its server setting.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using VRSketch4;
using VRSketch4.Dialog;
using Xunit;

[Collection("Engine")]
public class SettingsDialogTests
{
    const string Scenes = "SettingsDialog/Canvas/SettingsScenes/ScrollView/Viewport/Content/";
    const string Tags = "SettingsDialog/Canvas/SettingsLayers/ScrollView/Viewport/Content/";

    /// <summary>
    /// The model (the Plug's arguments, the sample model by default), once the tools work (after its arrival teleport), and the settings dialog,
    /// opened from the tool box's configuration entry.
    /// </summary>
    internal static void OpenSettings(params string[] plug_args)
    {
        Scene.LoadModel(plug_args);
        // The touchpad point (-1, -0.65) picks the configuration entry, and the 30 frames give the
        // dialog time to appear before the first click.
        Scene.ChooseTool(-1f, -0.65f);
        Scene.Do("frames 30");
    }

    /// <summary>A point of the model in the Plug's inches, z up.</summary>
    static Vector3 Inches(Vector3 model_point) => new Vector3(model_point.x, model_point.z, model_point.y) / 0.0254f;

    static Vector3 Vec(Newtonsoft.Json.Linq.JToken a) => new Vector3((float)a[0], (float)a[1], (float)a[2]);

    [Fact]
    public void ScenesChangeRenameDeleteAndAddTheHeadsViews()
    {
        OpenSettings();
        Scene.Do("click SettingsDialog/Canvas/Scenes\nframes 30\n" +
                 $"click {Scenes}Overview\nframes 30\nclick {Scenes}Without furniture\nframes 30");
        // The Plug's teleport to the second scene's eye, (-4, -4) m.
        Assert.True(Scene.FramesUntil(() => Scene.Output.ToString().Split('\n').Count(l => l.StartsWith(">> {\"cmd\":\"teleport\"")) == 2, 300), "no teleport");
        Scene.Do("frames 10");
        Assert.True(Scene.FramesUntil(() => Model.TeleportingBase.IsQueueEmpty, 600));
        var head = TeleportTests.Head();
        // An eye at -4 m becomes -4 / 0.0254, about -157.48 inches, on both x and y. Precision 0
        // rounds both sides to whole numbers before comparing.
        Assert.Equal(-4f / 0.0254f, head.pos.x, 0);
        Assert.Equal(-4f / 0.0254f, head.pos.y, 0);
        // The knob menu's item 0 renames the row through the text keypad (here to Front), and item
        // 3 deletes it, as the edit_rename_scene and edit_delete_scene checks below confirm.
        Scene.Do($"click {Scenes}Overview/Knob\nframes 20\nclick Popup Menu/Items/Item 0\nframes 20\n" +
                 "click TextKeypad/Canvas/InputField\ntype Front\nclick TextKeypad/Canvas/Enter\nframes 30\n" +
                 $"click {Scenes}Overview\nclick SettingsDialog/Canvas/SettingsScenes/ScrollView/Scrollbar\n" +
                 $"click {Scenes}Overview/Knob\nframes 20\nclick Popup Menu/Items/Item 3\nframes 30");
        Assert.True(Scene.FramesUntilReceived("apply", "Delete scene"));
        var r = Scene.Received();
        Assert.Equal(new[] { 0, 1 }, r.Where(m => (string)m["cmd"] == "change_to_scene").Take(2).Select(m => (int)m["index"]));
        var rename = r.Single(m => (string)m["cmd"] == "edit_rename_scene");
        Assert.Equal((0, "Overview", "Front"), ((int)rename["index"], (string)rename["old_name"], (string)rename["new_name"]));
        var delete = r.Single(m => (string)m["cmd"] == "edit_delete_scene");
        Assert.Equal((0, "Overview"), ((int)delete["index"], (string)delete["old_name"]));

        // Adding: each trigger click adds the head's view (eye, and a target straight ahead).
        var model = SceneLoader.Get<Model>().transform;
        var eyes = new Vector3[2];
        // After AddScenes(Clone), each Main press in the loop sends one edit_add_scene carrying
        // the head's current eye and a target.
        Scene.Do($"click {Scenes}AddScenes(Clone)\nframes 20");
        for (int i = 0; i < 2; i++)
        {
            if (i == 1)
                Scene.Do("head 1 1.6 0 0 90 0\nframes 5");
            // The eye is taken before the press: the camera's world position goes into the model's
            // local space, then into the Plug's inches with y and z swapped.
            eyes[i] = Inches(model.InverseTransformPoint(Camera.main.transform.position));
            Scene.Do("right press Main\nframes 3\nright release Main\nframes 20");
        }
        Scene.Do("right press ToolSelection\nframes 3\nright release ToolSelection");
        Assert.True(Scene.FramesUntil(() => Scene.Received().Count(m => (string)m["cmd"] == "edit_add_scene") == 2));
        var added = Scene.Received().Where(m => (string)m["cmd"] == "edit_add_scene").ToList();
        // The head moved 1 m along x between the two views (model scale), and turned from ahead
        // (+y in the model) to the right (+x).
        Assert.Equal(1f / 0.0254f / model.lossyScale.x, eyes[1].x - eyes[0].x, 1);
        var ahead = new[] { new Vector3(0, 1, 0), new Vector3(1, 0, 0) };
        for (int i = 0; i < 2; i++)
        {
            Assert.True(Vector3.Distance(eyes[i], Vec(added[i]["eye"])) < 0.1f, $"eye {i}: {added[i]["eye"]}");
            // Only the normalised eye-to-target direction is compared, so the target's distance
            // ahead does not matter.
            Assert.True(Vector3.Distance(ahead[i], (Vec(added[i]["target"]) - Vec(added[i]["eye"])).normalized) < 1e-4f, $"target {i}: {added[i]["target"]}");
        }
    }

    /// <summary>
    /// What a new start of the program reads again: the settings file and the options cached
    /// from it.
    /// </summary>
    static void NextStart()
    {
        typeof(MessageBox).GetField("settings", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        // Literal and readonly fields are left alone. Every other static field gets its type's
        // default: Activator.CreateInstance gives 0 or false for value types, and reference types
        // get null.
        foreach (var f in typeof(SettingsOptions).GetFields(BindingFlags.NonPublic | BindingFlags.Static))
            if (!f.IsLiteral && !f.IsInitOnly)
                f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
    }

    /// <summary>Runs with the settings file in a new data folder; the usual one is back after.</summary>
    internal static void WithNewDataFolder(Action<string> run)
    {
        var old = Environment.GetEnvironmentVariable("VRSKETCH4_DATA");
        // A GUID-named folder under the system temp path keeps each run apart. The settings file
        // is expected at persistent/settings.json inside it.
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "vrsketch4-" + Guid.NewGuid())).FullName;
        Environment.SetEnvironmentVariable("VRSKETCH4_DATA", dir);
        NextStart();
        try
        {
            run(Path.Combine(dir, "persistent", "settings.json"));
        }
        finally
        {
            // The variable is restored before NextStart, so later tests read the usual folder
            // again. The temporary folder is then deleted recursively.
            Environment.SetEnvironmentVariable("VRSKETCH4_DATA", old);
            NextStart();
            Directory.Delete(dir, true);
        }
    }

    /// <summary>
    /// Gives null when the file has not been written yet or has no such key, so a wait on a value
    /// keeps polling until the program saves.
    /// </summary>
    static string Setting(string file, string name) =>
        File.Exists(file) ? (string)Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(file))[name] : null;

    [Fact]
    public void OptionsAreSavedInTheSettingsFileAndReadBackAtTheNextStart()
    {
        const string Options = "SettingsDialog/Canvas/SettingsOptions/";
        WithNewDataFolder(file =>
        {
            OpenSettings();
            Scene.Do($"click SettingsDialog/Canvas/Options\nframes 30\nclick {Options}ToolboxFixed\nframes 10\n" +
                     $"click {Options}ShowAllTools\nframes 10\nclick {Options}RoundAlongAxes\nframes 10");
            // Off, off and on by default: each click turned one over.
            Assert.True(Scene.FramesUntil(() => Setting(file, "unity_snap_round_distance") == "0"));
            Assert.Equal("1", Setting(file, "unity_toolbox_fixed"));
            Assert.Equal("1", Setting(file, "unity_show_all_tools"));

            // After the simulated restart the toggles must come back from the file as on, on, off.
            // One more click then writes ToolboxFixed back to 0 while ShowAllTools stays 1.
            NextStart();
            OpenSettings();
            Scene.Do("click SettingsDialog/Canvas/Options\nframes 30");
            Assert.Equal(new[] { true, true, false }, new[] { "ToolboxFixed", "ShowAllTools", "RoundAlongAxes" }.Select(
                name => GameObject.Find(Options + name).GetComponent<Toggle>().isOn));
            Scene.Do($"click {Options}ToolboxFixed\nframes 10");
            Assert.True(Scene.FramesUntil(() => Setting(file, "unity_toolbox_fixed") == "0"));
            Assert.Equal("1", Setting(file, "unity_show_all_tools"));
        });
    }

    static bool Shown(int def_id, int instance_id)
    {
        var geometry = SceneLoader.Get<Model>().geometry;
        // The lookup runs under the read access that WaitReadAccess returns, released at the end
        // of the using block. The result is true while instance_id is a subgroup of the definition
        // def_id.
        using (geometry.WaitReadAccess())
            return geometry.Th_FindComponentDefinitionFromId(def_id, default(ComponentDefinitionReadyFlag)).subgroups.ContainsKey(instance_id);
    }

    [Fact]
    public void TagsHiddenShownAddedRenamedAndDeleted()
    {
        OpenSettings();
        // Selects the row, opens its knob menu and clicks the given item. For tag rows, item 0
        // renames, and items 1 and 2 delete with remove_geometry 0 and 1, as the expected edits
        // show.
        string Knob(string row, int item) => $"click {Tags}{row}\nclick {Tags}{row}/Knob\nframes 20\nclick Popup Menu/Items/Item {item}\nframes 20\n";
        // Furniture hidden then shown: the Plug's updates remove its table (instance 500) and send it
        // again; the first tag (Untagged) can't be hidden, renamed nor deleted.
        Scene.Do($"click SettingsDialog/Canvas/Tags\nframes 30\nclick {Tags}Furniture/Visible");
        Assert.True(Scene.FramesUntilReceived("apply", "Hide tag"));
        Assert.True(Scene.FramesUntil(() => !Shown(0, 500), 300), "the table stays");
        Scene.Do($"click {Tags}Furniture/Visible");
        Assert.True(Scene.FramesUntilReceived("apply", "Show tag"));
        Assert.True(Scene.FramesUntil(() => Shown(0, 500), 300), "the table was not shown");
        // The clicks on Untagged produce no edits: the expected list holds only Furniture's edits
        // plus one edit_add_layer for each of the two AddTag clicks.
        Scene.Do($"click {Tags}Untagged/Visible\nframes 20\nclick {Tags}AddTag(Clone)\nframes 20\nclick {Tags}AddTag(Clone)\nframes 20\n" +
                 Knob("Furniture", 0) + "click TextKeypad/Canvas/InputField\ntype Chairs\nclick TextKeypad/Canvas/Enter\nframes 20\n" +
                 Knob("Furniture", 1) + Knob("Furniture", 2) + Knob("Untagged", 0) + "click Popup Menu/Items/Item 1\nframes 20");
        // Seven applies match the seven edit lines: hide, show, two adds, a rename and two
        // deletes. The extra 30 frames let any further command arrive before the exact list is
        // compared.
        Assert.True(Scene.FramesUntil(() => Scene.Received().Count(m => (string)m["cmd"] == "apply") == 7));
        Scene.Do("frames 30");
        var edits = Scene.Received().Where(m => ((string)m["cmd"]).StartsWith("edit_") && (string)m["cmd"] != "edit_set_ctx")
                         .Select(m => m.ToString(Newtonsoft.Json.Formatting.None));
        Assert.Equal(new[] {
            "{\"cmd\":\"edit_change_layer\",\"name\":\"Furniture\",\"op\":\"hide\"}",
            "{\"cmd\":\"edit_change_layer\",\"name\":\"Furniture\",\"op\":\"show\"}",
            "{\"cmd\":\"edit_add_layer\",\"folder_id\":0}",
            "{\"cmd\":\"edit_add_layer\",\"folder_id\":0}",
            "{\"cmd\":\"edit_rename_layer\",\"name\":\"Furniture\",\"new_name\":\"Chairs\"}",
            "{\"cmd\":\"edit_delete_layer\",\"name\":\"Furniture\",\"remove_geometry\":0}",
            "{\"cmd\":\"edit_delete_layer\",\"name\":\"Furniture\",\"remove_geometry\":1}" }, edits);
        Assert.Equal(new[] { "Hide tag", "Show tag" }, Scene.Received().Where(m => (string)m["cmd"] == "apply").Select(m => (string)m["op_name"]).Take(2));
    }

    [Fact]
    public void SkyImagePickedAndTurnedBy60DegreesIsSaved()
    {
        WithNewDataFolder(file =>
        {
            // The file dialog opens in the pictures folder, here a new one with a 32 x 16 image.
            var pictures = Path.GetDirectoryName(Path.GetDirectoryName(file));
            // The pictures folder is the new data folder itself, two levels above settings.json,
            // so it is deleted along with it.
            var image = Path.Combine(pictures, "grass.png");
            File.WriteAllBytes(image, new Texture2D(32, 16).EncodeToPNG());
            var old = Environment.GetEnvironmentVariable("XDG_PICTURES_DIR");
            Environment.SetEnvironmentVariable("XDG_PICTURES_DIR", pictures);
            try
            {
                OpenSettings();
                Scene.Do("click SettingsDialog/Canvas/Rendering\nframes 30\nclick SettingsDialog/Canvas/SettingsRendering/SkyImage\nframes 30\n" +
                         "click FileOpenDialog/Canvas/Files/Viewport/Content/grass.png\nframes 30");
                // Picking the image writes four semicolon-separated fields ahead of the image
                // path. This is the value right after picking.
                Assert.True(Scene.FramesUntil(() => Setting(file, "unity_skybox") == "0;0;0;1;" + image));
                // The sky grabbed with the trigger held while the hand turns by 60 degrees.
                Scene.Do("click SettingsDialog/Canvas/SettingsRendering/SkyOrientation\nframes 10\nright pose 0.2 1.1 0.3 0 0 0\nframes 5\n" +
                         "right press Main\nframes 5\nright pose 0.2 1.1 0.3 0 30 0\nframes 5\nright pose 0.2 1.1 0.3 0 60 0\nframes 45\n" +
                         "right release Main\nframes 10\nright press ToolSelection\nframes 3\nright release ToolSelection\nframes 10");
                // Waiting for the value to change means the turned sky was saved. Its second field
                // then holds 60 to two decimals, and the other fields keep their earlier values.
                Assert.True(Scene.FramesUntil(() => Setting(file, "unity_skybox") != "0;0;0;1;" + image));
                var words = Setting(file, "unity_skybox").Split(';');
                Assert.Equal(60f, float.Parse(words[1], System.Globalization.CultureInfo.InvariantCulture), 2);
                Assert.Equal(new[] { "0", "0", "1", image }, new[] { words[0], words[2], words[3], words[4] });
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_PICTURES_DIR", old);
            }
        });
    }
}
