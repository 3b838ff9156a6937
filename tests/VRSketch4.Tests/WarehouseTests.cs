using System.Linq;
using System.Reflection;
using UnityEngine;
using VRSketch4;
using Xunit;

[Collection("Engine")]
public class WarehouseTests
{
    [Fact]
    public void SearchedModelsArePlacedAtTheController()
    {
        const string Page = "SettingsDialog/Canvas/SettingsWarehouse/";
        SettingsDialogTests.OpenSettings();
        // An empty search asks the warehouse nothing and lists nothing.
        Scene.Do($"click SettingsDialog/Canvas/Warehouse\nframes 30\nclick {Page}Keyboard/Enter\nframes 60");
        var searches = (System.Collections.IDictionary)typeof(WarehouseData).GetField("results", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        Assert.False(searches.Contains(("", false)));
        Assert.Equal(0, GameObject.Find(Page + "Results/Viewport/Content").transform.childCount);

        var model = SceneLoader.Get<Model>().transform;
        var places = new[] { ("chair", "Wooden chair", new Vector3(0f, 0.7f, 1.7f)), ("table", "Round table", new Vector3(-0.2f, 0.7f, 1.6f)) };
        foreach (var (search, name, pose) in places)
        {
            Scene.Do($"click {Page}Search/SearchField\nframes 5\nclick {Page}Search/SearchField\ntype {search}\nframes 10\nclick {Page}Keyboard/Enter");
            // (the process's first web requests, started together, wait for the runtime's set-up: seconds)
            Assert.True(Scene.FramesUntil(() => GameObject.Find($"{Page}Results/Viewport/Content/{name}") != null, 4000), name + " not listed");
            // "load more" (or the wait icon while more is loading) lies below the list: its y (the
            // button's top edge) is at or below every row's y (a row's lower edge).
            var listed = GameObject.Find(Page + "Results/Viewport/Content").transform.Cast<Transform>().ToList();
            var more = listed.Single(t => t.name == "LoadMore(Clone)" || t.name == "Wait(Clone)");
            var rows = listed.Where(t => t != more).Select(t => t.localPosition.y).ToList();
            Assert.True(rows.All(y => more.localPosition.y <= y), $"{more.name} at y {more.localPosition.y}, not below the rows at {string.Join(", ", rows)}");
            Scene.Do($"click {Page}Results/Viewport/Content/{name}\nframes 10\n" +
                     System.FormattableString.Invariant($"right pose {pose.x} {pose.y} {pose.z} 90 0 0\nframes 10\nright press Main\nframes 3\nright release Main"));
        }
        Assert.True(Scene.FramesUntil(() => Scene.Received().Count(m => (string)m["op_name"] == "Place model") == 2), "not both placed");
        var placed = Scene.Received().Where(m => (string)m["cmd"] == "edit_download_model").ToList();
        Assert.Equal(new[] { "http://127.0.0.1:17353/model/chair", "http://127.0.0.1:17353/model/table" }, placed.Select(m => (string)m["model_url"]));
        for (int i = 0; i < 2; i++)
        {
            // The controller's position (the camera rig stands at z = -2), in the Plug's inches.
            var p = model.InverseTransformPoint(places[i].Item3 + new Vector3(0f, 0f, -2f));
            var center = placed[i]["center"];
            Assert.True(Vector3.Distance(new Vector3(p.x, p.z, p.y) / 0.0254f, new Vector3((float)center[0], (float)center[1], (float)center[2])) < 0.5f, $"{center}");
        }
    }
}
