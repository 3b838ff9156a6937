// Stand-in for the Unity player (the host): creates the start object, runs the frames from an input script, quits.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Player
{
    public static partial class Program
    {
        public static int Main(string[] args)
        {
            string script = null, dir = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--script" && i + 1 < args.Length)
                {
                    var file = args[++i];
                    script = File.ReadAllText(file);
                    dir = Path.GetDirectoryName(Path.GetFullPath(file));
                }
                else if (args[i] == "--frames" && i + 1 < args.Length && int.TryParse(args[i + 1], out int n))
                    script = (script ?? "") + "\nframes " + args[++i];
                else
                {
                    Console.WriteLine("usage: VRSketch4 [--script FILE] [--frames N]");
                    return 2;
                }
            }
            return Run(script ?? "", dir, true);
        }

        // Runs the script in-process on a freshly reset engine; throws if the script has an error.
        // Unless the script says `quit`, the scene stays until the next run, to be looked at.
        public static void RunScript(string scriptText)
        {
            if (Run(scriptText, null, false, false) != 0)
                throw new InvalidOperationException("the script has an error (see the output)");
        }

        // The engine's start, then the script's commands; returns the exit code (2: error in the script).
        public static int Run(string scriptText, string baseDir, bool realTime, bool quitAtEnd = true)
        {
            EngineLoop.Reset();
            Valve.VR.ScriptDevice.Reset();
            EngineLoop.realTime = realTime;
            last_mouse = Vector2.zero;
            last_button = 0;
            WarehouseStandIn.WarehouseServer.Start();   // the web service is up before the scene starts
            new GameObject("SceneLoader").AddComponent<SceneLoader>();
            var lines = scriptText.Split('\n');
            int code = 0;
            for (int i = 0; i < lines.Length && code == 0 && !EngineLoop.quitRequested; i++)
            {
                string error = Command(lines[i].TrimEnd('\r'), baseDir);
                if (error == "quit")
                {
                    quitAtEnd = true;
                    break;
                }
                if (error != null)
                {
                    Console.WriteLine("script error: line " + (i + 1) + ": " + error);
                    code = 2;
                }
            }
            if (quitAtEnd || code != 0)
            {
                // Written first: the program's own OnApplicationQuit may end the process.
                AudioSource.WriteOutputWav();
                AudioSource.outputWavFile = Microphone.inputWavFile = null;
                EngineLoop.Quit();
            }
            EngineLoop.realTime = false;
            return code;
        }

        static Vector2 last_mouse;
        static int last_button;

        // Applies one line; returns null, "quit", or an error message.
        static string Command(string line, string baseDir)
        {
            var trimmed = line.Trim();
            if (trimmed.StartsWith("type "))
                return Type(line.TrimStart().Substring(5));
            int hash = trimmed.IndexOf('#');
            if (hash >= 0)
                trimmed = trimmed.Substring(0, hash).Trim();
            if (trimmed.Length == 0)
                return null;
            var w = trimmed.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            var f = new float[w.Length];
            for (int i = 1; i < w.Length; i++)
                float.TryParse(w[i], NumberStyles.Float, CultureInfo.InvariantCulture, out f[i]);
            bool Nums(int from, int count)
            {
                for (int i = from; i < from + count; i++)
                    if (i >= w.Length || !float.TryParse(w[i], NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                        return false;
                return true;
            }
            switch (w[0])
            {
                case "frames":
                    if (w.Length != 2 || !int.TryParse(w[1], out int n))
                        return "usage: frames N";
                    EngineLoop.RunFrames(n);
                    return null;
                case "quit":
                    return "quit";
                case "head":
                    if (!(w.Length == 4 && Nums(1, 3) || w.Length == 7 && Nums(1, 6)))
                        return "usage: head X Y Z [RX RY RZ]";
                    var cam = Camera.main;
                    if (cam == null)
                        return "head: no main camera";
                    cam.transform.localPosition = new Vector3(f[1], f[2], f[3]);
                    if (w.Length == 7)
                        cam.transform.localEulerAngles = new Vector3(f[4], f[5], f[6]);
                    return null;
                case "key":
                    if (w.Length != 3 || w[1] != "down" && w[1] != "up" || !Enum.TryParse(w[2], out KeyCode key))
                        return "usage: key down|up KEYCODE";
                    EngineLoop.QueueEvent(new Event { type = w[1] == "down" ? EventType.KeyDown : EventType.KeyUp, keyCode = key });
                    return null;
                case "mouse":
                    if (w.Length == 5 && (w[1] == "down" || w[1] == "up") && Nums(2, 3))
                    {
                        last_button = (int)f[2];
                        last_mouse = new Vector2(f[3], f[4]);
                        EngineLoop.QueueEvent(new Event
                        {
                            type = w[1] == "down" ? EventType.MouseDown : EventType.MouseUp,
                            button = last_button, mousePosition = last_mouse, clickCount = 1,
                        });
                        return null;
                    }
                    if (w.Length == 4 && w[1] == "drag" && Nums(2, 2))
                    {
                        var pos = new Vector2(f[2], f[3]);
                        EngineLoop.QueueEvent(new Event { type = EventType.MouseDrag, button = last_button, mousePosition = pos, delta = pos - last_mouse });
                        last_mouse = pos;
                        return null;
                    }
                    return "usage: mouse down|up B X Y, mouse drag X Y";
                case "scroll":
                    if (w.Length != 2 || !Nums(1, 1))
                        return "usage: scroll DY";
                    EngineLoop.QueueEvent(new Event { type = EventType.ScrollWheel, delta = new Vector2(0f, f[1]), mousePosition = last_mouse });
                    return null;
                case "click":
                    if (w.Length < 2)
                        return "usage: click PATH";
                    return Click(trimmed.Substring(6).Trim());
                case "slider":
                    if (w.Length < 3 || !Nums(w.Length - 1, 1))
                        return "usage: slider PATH VALUE";
                    return SliderDrag(trimmed.Substring(7, trimmed.LastIndexOf(' ') - 7).Trim(), f[w.Length - 1]);
                case "left":
                case "right":
                    return ControllerLine(w);
                case "mic":
                    if (w.Length < 2)
                        return "usage: mic FILE.wav";
                    var wav = trimmed.Substring(4).Trim();
                    Microphone.inputWavFile = baseDir != null ? Path.Combine(baseDir, wav) : Path.GetFullPath(wav);
                    return null;
                case "speaker":
                    if (w.Length < 2)
                        return "usage: speaker FILE.wav";
                    var outwav = trimmed.Substring(8).Trim();
                    AudioSource.outputWavFile = baseDir != null ? Path.Combine(baseDir, outwav) : Path.GetFullPath(outwav);
                    return null;
                default:
                    return "unknown command '" + w[0] + "'";
            }
        }

        // Pointer enter, down, up and click on the active object at this path, as a user's click does.
        static string Click(string path)
        {
            var go = GameObject.Find(path);
            if (go == null)
                return "click: no active object '" + path + "'";
            var data = new PointerEventData(EventSystem.current);
            // Unity's input module reaches an object by raycast, runs the down and click handlers
            // it finds up the parent chain, and also sends initializePotentialDrag; these calls do
            // none of that and reach only handlers on the object at this path.
            ExecuteEvents.Execute(go, data, ExecuteEvents.pointerEnterHandler);
            ExecuteEvents.Execute(go, data, ExecuteEvents.pointerDownHandler);
            ExecuteEvents.Execute(go, data, ExecuteEvents.pointerUpHandler);
            ExecuteEvents.Execute(go, data, ExecuteEvents.pointerClickHandler);
            return null;
        }

        // A controller drag that brings the slider at this path to the value (clamped to its range):
        // onValueChanged fires if the value changes; a slider that is not interactable does not move.
        static string SliderDrag(string path, float value)
        {
            var slider = GameObject.Find(path)?.GetComponent<Slider>();
            if (slider == null)
                return "slider: no active Slider '" + path + "'";
            if (slider.IsActive() && slider.IsInteractable())
                slider.value = value;
            return null;
        }

        // Types into the selected InputField, one KeyDown event per character; "\n" is Enter.
        static string Type(string text)
        {
            var selected = EventSystem.current.currentSelectedGameObject;
            var field = selected != null ? selected.GetComponent<InputField>() : null;
            if (field == null)
                return "type: no InputField selected";
            text = text.Replace("\\n", "\n");
            foreach (char c in text)
                field.ProcessEvent(new Event { type = EventType.KeyDown, character = c, keyCode = c == '\n' ? KeyCode.Return : KeyCode.None });
            return null;
        }
    }
}
