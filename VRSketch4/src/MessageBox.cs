using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// What the desktop gives the program: a blocking message to the user (Show), the handle of the
/// program's own window (GetMyWindow), and the settings kept between runs ("the registry"). The
/// settings are one JSON file of names and string values in Application.persistentDataPath,
/// read once and written back on every change: at once by WriteRegistry, soon after on a pool
/// thread by WriteRegistryLazy. Callable from any thread.
/// </summary>
public static class MessageBox
{
    const string SETTINGS_FILE = "settings.json";

    static readonly object settings_lock = new object();
    static Dictionary<string, string> settings;
    static string settings_path;
    static bool lazy_save_pending;

    /// <summary>
    /// Shows the message and returns when the user has seen it: here the desktop is the console,
    /// so the message is written out.
    /// </summary>
    public static void Show(string text, string caption)
    {
        Console.WriteLine("[" + caption + "] " + text);
    }

    /// <summary>
    /// The native handle of this program's main window, which the Plug uses to send keys to it;
    /// 0 without a window.
    /// </summary>
    public static long GetMyWindow()
    {
        using (var process = Process.GetCurrentProcess())
            return process.MainWindowHandle.ToInt64();
    }

    public static string ReadRegistry(string name, string fallback)
    {
        lock (settings_lock)
            return Settings().TryGetValue(name, out var value) ? value : fallback;
    }

    public static void WriteRegistry(string name, string value)
    {
        lock (settings_lock)
        {
            Settings()[name] = value;
            Save();
        }
    }

    /// <summary>
    /// For settings that change often (sliders): the value is kept now and the file is written by
    /// a pool thread, once for all the changes made until it runs.
    /// </summary>
    public static void WriteRegistryLazy(string name, string value)
    {
        lock (settings_lock)
        {
            Settings()[name] = value;
            if (lazy_save_pending)
                return;
            lazy_save_pending = true;
        }
        ThreadPool.QueueUserWorkItem(_ =>
        {
            lock (settings_lock)
            {
                lazy_save_pending = false;
                Save();
            }
        });
    }

    static Dictionary<string, string> Settings()
    {
        if (settings == null)
        {
            settings_path = Path.Combine(Application.persistentDataPath, SETTINGS_FILE);
            settings = new Dictionary<string, string>();
            if (File.Exists(settings_path))
            {
                try
                {
                    var loaded = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(settings_path));
                    if (loaded != null)
                        settings = loaded;
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogWarning("Settings file " + settings_path + " unreadable, starting from defaults: " + e.Message);
                }
            }
        }
        return settings;
    }

    static void Save()
    {
        // Written to a side file then moved over, so a crash never leaves half a file.
        string tmp = settings_path + ".tmp";
        File.WriteAllText(tmp, JsonConvert.SerializeObject(settings, Formatting.Indented));
        if (File.Exists(settings_path))
            File.Delete(settings_path);
        File.Move(tmp, settings_path);
    }
}
