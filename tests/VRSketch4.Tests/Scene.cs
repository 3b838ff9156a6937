using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using UnityEngine;
using VRSketch4;

/// <summary>
/// Runs the program's start in-process, one scene after another. The program only stops listening
/// for the Plug when it quits (which ends the process), so the previous scene's listener is closed
/// before a new scene starts.
/// </summary>
static class Scene
{
    public static void Run(string script)
    {
        var conn = Object.FindObjectOfType<NetworkConn>(true);
        if (conn != null)
            (typeof(NetworkConn).GetField("listener", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(conn) as TcpListener)?.Stop();
        Player.Program.RunScript(script);
    }

    /// <summary>The Plug stand-in, sending the sample model, on a background thread.</summary>
    public static void StartPlug()
    {
        var main = typeof(Plug.ModelEncoder).Assembly.GetType("Plug.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
        var model = Path.Combine(Path.GetDirectoryName(new System.Uri(typeof(Scene).Assembly.CodeBase).LocalPath), "sample_model.json");
        new Thread(() => main.Invoke(null, new object[] { new[] { model } })) { IsBackground = true }.Start();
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
}
