/*
 * Runs in a new data folder: it picks the Photo tool, checks that the controller holds T_Photo,
 * and clicks once. Exactly one file must then be in Photos, with a PNG signature and the default
 * resolution, and no engine exception may occur.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using VRSketch4;
using Xunit;

[Collection("Engine")]
public class PhotoTests
{
    [Fact]
    public void APhotoWritesAPngFileInThePhotosFolder()
    {
        SettingsDialogTests.WithNewDataFolder(_ =>
        {
            Scene.LoadModel();
            var folder = Path.Combine(Application.persistentDataPath, "Photos");
            // The Photo entry: third row, last column.
            Scene.ChooseTool(1f, 0f);
            Assert.IsType<T_Photo>(SceneLoader.Get<ToolSelectionUI>().GetTool(BaroqueUI.Baroque.GetControllers()[1]));
            Scene.Click(new Vector3(0.2f, 1.2f, 0.3f));

            // A PNG file at the default photo resolution, 1920 x 1080.
            var header = File.ReadAllBytes(Directory.GetFiles(folder).Single()).Take(24).ToArray();
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, header.Take(4));
            // In a PNG, bytes 16 to 23 are the IHDR chunk's width and height, each a big-endian
            // 32-bit integer.
            Assert.Equal(new byte[] { 0, 0, 0x07, 0x80, 0, 0, 0x04, 0x38 }, header.Skip(16));
        });
        Assert.Empty(Scene.Exceptions());
    }
}
