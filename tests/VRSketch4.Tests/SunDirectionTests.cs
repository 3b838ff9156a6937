using UnityEngine;
using VRSketch4;
using Xunit;

[Collection("Engine")]
public class SunDirectionTests
{
    [Fact]
    public void TheSunPickedWithTheControllerShinesAlongIt()
    {
        SettingsDialogTests.OpenSettings();
        // The settings dialog's Rendering page: "sun from date and time" unchecked (the option
        // outlives the scene), then "pick
        // the sun's direction", the controller turned 45 degrees down and 30 to the right, a click.
        Scene.Do("click SettingsDialog/Canvas/Rendering\nframes 30");
        if (GameObject.Find("SettingsDialog/Canvas/SettingsRendering/UseTimeDate").GetComponent<UnityEngine.UI.Toggle>().isOn)
            Scene.Do("click SettingsDialog/Canvas/SettingsRendering/UseTimeDate\nframes 10");
        Scene.Do("click SettingsDialog/Canvas/SettingsRendering/PickSun\nframes 10\n" +
                 "right pose 0.2 1.1 0.3 45 30 0\nframes 10\nright press Main\nframes 3\nright release Main\nframes 20");
        var sun = SceneLoader.Get<Model>().sun_light_transform.forward;
        var expected = Quaternion.Euler(45, 30, 0) * Vector3.forward;
        Assert.True(Vector3.Distance(expected, sun) < 1e-4f, $"expected {expected}, got {sun}");
    }
}
