/*
 * Checks the shadow-time control: with the sun taken from date and time, the slider holds seconds
 * of the day, and moving it relabels the slider and sends one shadow_time command with the
 * matching Unix time.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[Collection("Engine")]
public class ShadowTimeTests
{
    [Fact]
    public void MovingTheTimeSliderSendsTheShadowTimeItShows()
    {
        SettingsDialogTests.OpenSettings();   // the sample model's shadow time: 2024-06-21 15:00
        const string shadows = "SettingsDialog/Canvas/SettingsRendering/Shadows/";
        Scene.Do("click SettingsDialog/Canvas/Rendering\nframes 30");
        // "sun from date and time" on (the option outlives the scene: an earlier test may have unchecked it).
        if (!GameObject.Find("SettingsDialog/Canvas/SettingsRendering/UseTimeDate").GetComponent<Toggle>().isOn)
            Scene.Do("click SettingsDialog/Canvas/SettingsRendering/UseTimeDate\nframes 10");
        var time = GameObject.Find(shadows + "ShadowTime").GetComponent<Slider>();
        Assert.True(time.interactable);
        // The slider value counts seconds since midnight, so 15:00 is 54000.
        Assert.Equal(15 * 3600, time.value);
        Assert.Equal("jun.21", GameObject.Find(shadows + "ShadowDate").GetComponentInChildren<Text>().text);

        // 52200 seconds is 14.5 hours.
        Scene.Do($"slider {shadows}ShadowTime 52200\nframes 30");   // 14:30
        Assert.Equal("14:30", time.GetComponentInChildren<Text>().text);
        // Single fails unless exactly one shadow_time message has been received.
        var sent = Scene.Received().Single(m => (string)m["cmd"] == "shadow_time");
        // time_t counts seconds from 1970-01-01, compared here with no time zone shift.
        Assert.Equal(new DateTime(2024, 6, 21, 14, 30, 0), new DateTime(1970, 1, 1).AddSeconds((long)sent["time_t"]));
    }
}
