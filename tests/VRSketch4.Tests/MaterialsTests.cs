using System;
using System.IO;
using System.Linq;
using UnityEngine;
using VRSketch4;
using Xunit;

[Collection("Engine")]
public class MaterialsTests
{
    [Fact]
    public void MaterialsNewRenamedColouredTexturedAndDeleted()
    {
        const string Content = "MaterialsDialog/Canvas/ModelPage/Viewport/Content/";
        string Knob(string row, int item) => $"click {Content}{row}\nframes 10\nclick {Content}{row}/Highlight(Clone)/Knob\nframes 20\nclick Popup Menu/Items/Item {item}\nframes 20\n";
        // The file dialog opens in the pictures folder, here a new one with brick.png.
        var pictures = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pictures-" + Guid.NewGuid())).FullName;
        File.WriteAllBytes(Path.Combine(pictures, "brick.png"), new Texture2D(16, 16).EncodeToPNG());
        var old = Environment.GetEnvironmentVariable("XDG_PICTURES_DIR");
        Environment.SetEnvironmentVariable("XDG_PICTURES_DIR", pictures);
        try
        {
            Scene.LoadModel();
            // The paint bucket (tool box, third row, second column), its menu: "materials...".
            Scene.ChooseTool(-0.333f, 0f);
            Scene.Do("right press Menu\nframes 3\nright release Menu\nframes 20\nclick Popup Menu/Items/Item 4\nframes 30\n" +
                     $"click {Content}Default/Highlight(Clone)/ButtonPlus\nframes 20\n" + Knob("Brick", 0));
            // The copy, with Brick's colour, is taken, and the open page shows it as the current material.
            var materials = SceneLoader.Get<Materials>();
            Assert.True(Scene.FramesUntil(() => materials.GetSelectedMaterial().name == "Brick1" && GameObject.Find(Content + "Brick1/Current(Clone)") != null, 300), "no copy taken");
            Assert.Equal((Color)new Color32(170, 74, 58, 255), materials.GetSelectedMaterial().color);
            // Renaming Brick takes it; a click on the copy takes the copy again.
            Scene.Do(Knob("Brick", 3) + "click TextKeypad/Canvas/InputField\ntype Red brick\nclick TextKeypad/Canvas/Enter\nframes 20");
            Assert.Equal("Brick", materials.GetSelectedMaterial().name);
            Scene.Do($"click {Content}Brick1\nframes 20");
            Assert.Equal("Brick1", materials.GetSelectedMaterial().name);
            Scene.Do(Knob("Wood", 4) + "click ColorDialog/Canvas/Hex\ntype zz\\n\nframes 5");
            // A malformed hex colour is refused: the field shows Wood's colour again; #3366CC is taken.
            Assert.Equal("#96693C", GameObject.Find("ColorDialog/Canvas/Hex").GetComponent<UnityEngine.UI.InputField>().text);
            Scene.Do("click ColorDialog/Canvas/Hex\ntype 3366CC\\n\nframes 5\nclick ColorDialog/Canvas/OK\nframes 20\n" +
                     Knob("Wood", 5) + "click FileOpenDialog/Canvas/Files/Viewport/Content/brick.png\nframes 20\n" +
                     // Tiles has a texture: "change color..." is grayed; "remove texture", then Tiles and Wood deleted.
                     Knob("Tiles", 4) + "click Popup Menu/Items/Item 6\nframes 20\n" + Knob("Tiles", 1) + Knob("Wood", 1));
            Assert.True(Scene.FramesUntil(() => Scene.Received().Count(m => (string)m["cmd"] == "apply") == 8));
            Scene.Do("frames 30");
            var edits = Scene.Received().Where(m => ((string)m["cmd"]).StartsWith("edit_")).Select(m => m.ToString(Newtonsoft.Json.Formatting.None));
            Assert.Equal(new[] {
                "{\"name\":\"\",\"cmd\":\"edit_new_material\"}",
                "{\"name\":\"Brick\",\"cmd\":\"edit_new_material\"}",
                "{\"name\":\"Brick\",\"new_display_name\":\"Red brick\",\"cmd\":\"edit_rename_material\"}",
                // r | g << 8 | b << 16 of #3366CC
                "{\"name\":\"Wood\",\"color\":13395507,\"alpha\":1.0,\"cmd\":\"edit_color_material\"}",
                "{\"name\":\"Wood\",\"texture_file_name\":" + Newtonsoft.Json.JsonConvert.ToString(Path.Combine(pictures, "brick.png")) + ",\"cmd\":\"edit_set_material_texture\"}",
                "{\"name\":\"Tiles\",\"texture_file_name\":\"\",\"cmd\":\"edit_set_material_texture\"}",
                "{\"name\":\"Tiles\",\"cmd\":\"edit_delete_material\"}",
                "{\"name\":\"Wood\",\"cmd\":\"edit_delete_material\"}" }, edits);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_PICTURES_DIR", old);
            Directory.Delete(pictures, true);
        }
    }
}
