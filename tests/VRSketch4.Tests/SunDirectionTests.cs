using System.Reflection;
using UnityEngine;
using VRSketch4;
using VRSketch4.Dialog;
using Xunit;

[Collection("Engine")]
public class SunDirectionTests
{
    [Fact]
    public void TheSunPickedWithTheControllerShinesAlongIt()
    {
        SettingsDialogTests.OpenSettings();
        // The settings dialog's Rendering page: "sun from date and time" on, with no manual direction
        // set yet, as at a fresh start (the options outlive the scene). Unchecking it keeps the sun
        // computed from date and time (seen once out of the warehouse, whose sun is fixed).
        Scene.Do("click SettingsDialog/Canvas/Rendering\nframes 30");
        if (!GameObject.Find("SettingsDialog/Canvas/SettingsRendering/UseTimeDate").GetComponent<UnityEngine.UI.Toggle>().isOn)
            Scene.Do("click SettingsDialog/Canvas/SettingsRendering/UseTimeDate\nframes 10");
        typeof(SettingsRendering).GetField("option_sun_direction_manual", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, default(Quaternion));
        var computed = (Quaternion)typeof(SettingsRendering).GetField("option_sun_direction", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null) * Vector3.forward;
        Scene.Do("click SettingsDialog/Canvas/SettingsRendering/UseTimeDate\nframes 10");
        SceneLoader.Get<Model>().TeleportOutOfWarehouseNow();
        Assert.True(Scene.FramesUntil(() => Model.TeleportingBase.IsQueueEmpty, 600), "still teleporting out of the warehouse");
        var kept = SceneLoader.Get<Model>().sun_light_transform.forward;
        Assert.True(Vector3.Distance(computed, kept) < 1e-4f, $"date and time unchecked: expected the sun computed from them {computed}, got {kept}");
        // Then "pick the sun's direction", the controller turned 45 degrees down and 30 to the right, a click.
        Scene.Do("click SettingsDialog/Canvas/SettingsRendering/PickSun\nframes 10\n" +
                 "right pose 0.2 1.1 0.3 45 30 0\nframes 10\nright press Main\nframes 3\nright release Main\nframes 20");
        var sun = SceneLoader.Get<Model>().sun_light_transform.forward;
        var expected = Quaternion.Euler(45, 30, 0) * Vector3.forward;
        Assert.True(Vector3.Distance(expected, sun) < 1e-4f, $"expected {expected}, got {sun}");
    }
}
