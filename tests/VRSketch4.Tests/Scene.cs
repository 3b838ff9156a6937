using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using UnityEngine;
using Newtonsoft.Json.Linq;
using Valve.VR;
using VRSketch4;
using Xunit;

/// <summary>
/// Runs the program's start in-process, one scene after another. The program only stops listening
/// for the Plug when it quits (which ends the process), so the previous scene's listener is closed
/// before a new scene starts.
/// </summary>
static class Scene
{
    public static void Run(string script)
    {
        var conn = UnityEngine.Object.FindObjectOfType<NetworkConn>(true);
        if (conn != null)
            (typeof(NetworkConn).GetField("listener", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(conn) as TcpListener)?.Stop();
        Player.Program.RunScript(script);
    }

    /// <summary>The Plug stand-in, sending the sample model, on a background thread.</summary>
    public static void StartPlug(params string[] args)
    {
        var main = typeof(Plug.ModelEncoder).Assembly.GetType("Plug.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
        if (args.Length == 0)
            args = new[] { "sample_model.json" };
        args[0] = Path.Combine(Path.GetDirectoryName(new System.Uri(typeof(Scene).Assembly.CodeBase).LocalPath), args[0]);
        new Thread(() => main.Invoke(null, new object[] { args })) { IsBackground = true }.Start();
    }

    /// <summary>What the program and the Plug printed since the last LoadModel.</summary>
    public static StringWriter Output;

    /// <summary>
    /// The program's start, then the Plug in-process with its arguments (a model file next to the
    /// tests, sample_model.json by default), until the model is loaded and the tools are activated.
    /// </summary>
    public static void LoadModel(params string[] plug_args)
    {
        Output = new StringWriter();
        Console.SetOut(TextWriter.Synchronized(Output));
        Run("frames 2");
        StartPlug(plug_args);
        // A teleport that a previous scene queued (the statics outlive it, the time restarts) delays the placement.
        Assert.True(FramesUntil(() => SceneLoader.Get<ToolSelectionUI>().tools_activated && Model.TeleportingBase.IsQueueEmpty), "the model did not load");
    }

    /// <summary>Input-script lines (README, "Input script"), run on the current scene.</summary>
    public static void Do(string script)
    {
        var command = typeof(Player.Program).GetMethod("Command", BindingFlags.NonPublic | BindingFlags.Static);
        foreach (var line in script.Split('\n'))
            Assert.Null(command.Invoke(null, new object[] { line.TrimEnd('\r'), null }));
    }

    /// <summary>The commands that the Plug received so far, in order.</summary>
    public static List<JObject> Received() =>
        Text().Split('\n').Where(l => l.StartsWith("<< {"))
              .Select(l => JObject.Parse(l.Substring(3, l.LastIndexOf('}') - 2))).ToList();

    /// <summary>Runs frames until the Plug has received the command (with the op_name, for apply).</summary>
    public static bool FramesUntilReceived(string cmd, string op_name = null, int max_frames = 300) =>
        FramesUntil(() => Received().Any(m => (string)m["cmd"] == cmd && (op_name == null || (string)m["op_name"] == op_name)), max_frames);

    /// <summary>The right hand chooses the tool-box entry that the touchpad position points at.</summary>
    public static void ChooseTool(float x, float y)
    {
        Do($"right press TrackpadTouch\nright touchpad {x.ToString(System.Globalization.CultureInfo.InvariantCulture)} {y.ToString(System.Globalization.CultureInfo.InvariantCulture)}\n" +
           "right press ToolSelection\nframes 10\nright release ToolSelection\nframes 2\nright release TrackpadTouch\nframes 10");
    }

    /// <summary>The right hand moves to the position (camera rig space) and clicks the trigger.</summary>
    public static void Click(Vector3 position)
    {
        ScriptDevice.SetPose(SteamVR_Input_Sources.RightHand, position, Quaternion.identity);
        Do("frames 5\nright press Main\nframes 3\nright release Main\nframes 10");
    }

    /// <summary>Runs frames until the condition holds; false after the given number of frames.</summary>
    public static bool FramesUntil(System.Func<bool> condition, int max_frames = 1200)
    {
        for (int i = 0; i < max_frames; i++)
        {
            if (condition())
                return true;
            EngineLoop.RunFrame();
            Thread.Sleep(5);
        }
        return condition();
    }

    /// <summary>What was printed so far, read while no other thread (the Plug's) prints.</summary>
    public static string Text()
    {
        lock (Console.Out)
            return Output.ToString();
    }
}
