/*
 * Opens the settings' Components page and checks its rows: one per component definition of the
 * sample model, each with a 32-pixel thumbnail whose first pixel has its material's colour, after
 * component_image requests for cdef ids 1 and 2. The Table row is then chosen and placed with a
 * trigger click in the air. The edit_add_component message must carry cdef 1 and a centre at the
 * controller.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using VRSketch4;
using Xunit;

[Collection("Engine")]
public class ComponentTests
{
    [Fact]
    public void ThePageListsTheComponentsWithTheirThumbnailsAndPlacesOneAtTheController()
    {
        SettingsDialogTests.OpenSettings();
        const string content = "SettingsDialog/Canvas/SettingsComponents/ScrollView/Viewport/Content";
        Scene.Do("click SettingsDialog/Canvas/Components\nframes 90");

        // The sample model's component definitions, by name; each thumbnail is asked for and
        // answered in the colour of the component's material (Brick, Wood).
        var rows = GameObject.Find(content).transform.Cast<Transform>().ToList();
        // The names are sorted, so the rows' order is not part of the check.
        Assert.Equal(new[] { "Chair", "Table" }, rows.Select(r => r.GetComponentInChildren<Text>().text).OrderBy(n => n));
        Assert.Equal(new[] { 1, 2 }, Scene.Received().Where(m => (string)m["cmd"] == "component_image").Select(m => (int)m["cdef_id"]).OrderBy(i => i));
        foreach (var (name, rgb) in new[] { ("Chair", new Color32(170, 74, 58, 255)), ("Table", new Color32(150, 105, 60, 255)) })
        {
            var icon = (Texture2D)rows.Single(r => r.GetComponentInChildren<Text>().text == name).Find("RawImage").GetComponent<RawImage>().texture;
            Assert.Equal(32, icon.width);
            Assert.Equal(rgb, (Color32)icon.GetPixels()[0]);
        }

        // Placing the Table: press on its row, then click with the controller in the air.
        Scene.Do($"click {content}/Table\nframes 10\nright pose 0 0.7 1.7 90 0 0\nframes 10\nright press Main\nframes 3\nright release Main");
        // The controller's position in the model's local frame, in inches; index 1 is the
        // controller that "right pose" moves, as in EditAnimationTests.At.
        var at = SceneLoader.Get<Model>().transform.InverseTransformPoint(BaroqueUI.Baroque.GetControllers()[1].position) / 0.0254f;
        Assert.True(Scene.FramesUntilReceived("apply", "Place component"));
        var add = Scene.Received().Single(m => (string)m["cmd"] == "edit_add_component");
        Assert.Equal(1, (int)add["cdef_id"]);
        var center = add["center"].Select(x => (float)x).ToArray();
        // Local y and z are swapped because the message's centre is z up; the tolerance is 0.01
        // inch.
        Assert.True(Vector3.Distance(new Vector3(at.x, at.z, at.y), new Vector3(center[0], center[1], center[2])) < 0.01f, $"center {string.Join(",", center)}, controller at {at}");
    }
}
