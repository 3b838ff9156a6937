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

    /// <summary>The model and the settings dialog, opened from the tool box's configuration entry.</summary>
    static void OpenSettings()
    {
        Scene.LoadModel();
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
                 $"click {Scenes}Overview\nframes 30\nclick {Scenes}Without furniture\nframes 30\n" +
                 $"click {Scenes}Overview/Knob\nframes 20\nclick Popup Menu/Items/Item 0\nframes 20\n" +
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
        Scene.Do($"click {Scenes}AddScenes(Clone)\nframes 20");
        for (int i = 0; i < 2; i++)
        {
            if (i == 1)
                Scene.Do("head 1 1.6 0 0 90 0\nframes 5");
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
            Assert.True(Vector3.Distance(ahead[i], (Vec(added[i]["target"]) - Vec(added[i]["eye"])).normalized) < 1e-4f, $"target {i}: {added[i]["target"]}");
        }
    }
}
