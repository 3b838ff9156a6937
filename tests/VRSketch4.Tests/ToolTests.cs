using System;
using System.IO;
using UnityEngine;
using Valve.VR;
using VRSketch4;
using Xunit;

[Collection("Engine")]
public class ToolTests
{
    const SteamVR_Input_Sources RIGHT = SteamVR_Input_Sources.RightHand;

    static void Frames(int n) { for (int i = 0; i < n; i++) EngineLoop.RunFrame(); }

    static void Click(Vector3 position)
    {
        ScriptDevice.SetPose(RIGHT, position, Quaternion.identity);
        Frames(5);
        ScriptDevice.SetBoolean("Main", RIGHT, true);
        Frames(3);
        ScriptDevice.SetBoolean("Main", RIGHT, false);
        Frames(10);
    }

    [Fact]
    public void PencilChosenInTheToolBoxDrawsAClosedLoopThatThePlugReceives()
    {
        var plug_output = new StringWriter();
        var stdout = Console.Out;
        Console.SetOut(TextWriter.Synchronized(plug_output));
        try
        {
            Scene.Run("frames 2");
            Scene.StartPlug();
            Assert.True(Scene.FramesUntil(() => SceneLoader.Get<ToolSelectionUI>().tools_activated), "the model did not load");

            // The tool box: the finger on the touchpad points at the Pencil's entry (fourth of the
            // first row), releasing ToolSelection chooses it.
            ScriptDevice.SetBoolean("TrackpadTouch", RIGHT, true);
            ScriptDevice.SetVector2("TrackpadPosition", RIGHT, new Vector2(0.5f, 1f));
            ScriptDevice.SetBoolean("ToolSelection", RIGHT, true);
            Frames(10);
            ScriptDevice.SetBoolean("ToolSelection", RIGHT, false);
            Frames(2);
            ScriptDevice.SetBoolean("TrackpadTouch", RIGHT, false);
            Frames(10);
            Assert.IsType<T_Pencil>(SceneLoader.Get<ToolSelectionUI>().GetTool(BaroqueUI.Baroque.GetControllers()[1]));

            foreach (var corner in new[] { new Vector3(0f, 0.9f, 1f), new Vector3(0.3f, 0.9f, 1f), new Vector3(0.3f, 0.9f, 1.3f), new Vector3(0f, 0.9f, 1f) })
                Click(corner);
            Assert.True(Scene.FramesUntil(() => plug_output.ToString().Contains("\"op_name\":\"Line\""), 300), "no apply Line reached the Plug");
        }
        finally
        {
            Console.SetOut(stdout);
        }
        string sent = plug_output.ToString();
        Assert.Contains("<< {\"cmd\":\"edit_add_edge\"", sent);
        Assert.Contains(">> {\"cmd\":\"cancelwait\"", sent);   // the Plug answered the operation's feedback
    }
}
