// Stand-in for the CAD host's part in voice notes, point clouds and the tutorial (the Plug's side
// of AudioDlgPlayer, PointCloudStarter and LessonManager1): keeps the recorded voice notes of the
// texts and plays them back, names the model file's point cloud after the load, and starts a
// lesson and its recording when the command line asks (--tutorial N, --tutorial-video FILE).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Plug
{
    static partial class Program
    {
        static int tutorial_lesson = -1;
        static string tutorial_video;
        static readonly Dictionary<int, (double date, List<byte[]> pages)> voice_notes = new Dictionary<int, (double, List<byte[]>)>();
        static List<byte[]> recording = new List<byte[]>(), playing = new List<byte[]>();

        static bool HostOption(string[] args, ref int i)
        {
            if (args[i] == "--tutorial" && i + 1 < args.Length) tutorial_lesson = int.Parse(args[++i]);
            else if (args[i] == "--tutorial-video" && i + 1 < args.Length) tutorial_video = args[++i];
            else return false;
            return true;
        }

        /// <summary>
        /// After the load sequence: the texts' voice notes from the model file (pages files next
        /// to it), its point cloud, then the lesson and its recording that the command line asks.
        /// </summary>
        static void HostAfterLoad()
        {
            var model = encoder;
            voice_notes.Clear();
            foreach (var t in model.texts.Where(t => t.Value.text["voice_note"] != null))
                voice_notes[t.Key] = (1, ReadPages(Path.Combine(model.dir, (string)t.Value.text["voice_note"])));
            if (model.model["point_cloud"] is JObject cloud)
                Send(new JObject { ["cmd"] = "point_cloud",
                                   ["name"] = Path.GetFullPath(Path.Combine(model.dir, (string)cloud["folder"])),
                                   ["v"] = new JArray((double?)cloud["budget"] ?? 1000000, (double?)cloud["radius"] ?? 0.01,
                                                      (bool?)cloud["keep_position"] ?? false ? 1 : 0) });
            if (tutorial_lesson >= 0)
                Send(new JObject { ["cmd"] = "start_tutorial", ["id"] = tutorial_lesson });
            if (tutorial_video != null)
                Send(new JObject { ["cmd"] = "start_tutorial_video" }, File.ReadAllBytes(tutorial_video));
        }

        /// <summary>A voice note's pages: each an int32 length (little-endian), then its bytes.</summary>
        static List<byte[]> ReadPages(string path)
        {
            var pages = new List<byte[]>();
            using (var r = new BinaryReader(File.OpenRead(path)))
                while (r.BaseStream.Position < r.BaseStream.Length)
                    pages.Add(r.ReadBytes(r.ReadInt32()));
            return pages;
        }

        /// <summary>
        /// Voice notes: `audio {subcmd: rec}` pages make the recording, `edit_move_text {record: 1}`
        /// stores it as the text's note (and marks the text), `record: -1` drops the note;
        /// `audio {subcmd: play}` answers the note's recdata header, `audio {p}` its page p.
        /// </summary>
        static void HostAnswer(JObject msg, byte[] raw)
        {
            string cmd = (string)msg["cmd"];
            int record = (int?)msg["record"] ?? 0;
            if (cmd == "audio" && (string)msg["subcmd"] == "rec")
                recording.Add(raw);
            else if (cmd == "edit_move_text" && record != 0 && encoder.texts.ContainsKey((int)msg["id"]))
            {
                int id = (int)msg["id"];
                if (record > 0)
                    voice_notes[id] = ((DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds, recording);
                else
                    voice_notes.Remove(id);
                recording = new List<byte[]>();
                foreach (var (json, patch) in encoder.TextPatch(id, record > 0))
                    Send(json, patch);
            }
            else if (cmd == "audio" && (string)msg["subcmd"] == "play")
            {
                int id = (int?)msg["text_id"] ?? 0;
                var note = voice_notes.TryGetValue(id, out var n) ? n : (0, new List<byte[]>());
                playing = note.pages;
                Send(new JObject { ["cmd"] = "recdata", ["v"] = new JArray(id, note.date, 1, note.pages.Count),
                                   ["id_list"] = new JArray((int?)msg["cdef_id"] ?? 0) });
            }
            else if (cmd == "audio" && msg["p"] != null && (int)msg["p"] >= 0 && (int)msg["p"] < playing.Count)
                Send(new JObject { ["cmd"] = "recdata", ["id"] = (int)msg["p"] }, playing[(int)msg["p"]]);
        }
    }

    public partial class ModelEncoder
    {
        /// <summary>Each text of the model: its definition, its model-file entry, flags and entries.</summary>
        internal readonly Dictionary<int, (JObject def, JObject text, int flags, List<double> entries)> texts =
            new Dictionary<int, (JObject, JObject, int, List<double>)>();

        /// <summary>
        /// The update that sends the text again, with or without its voice-note flag (256):
        /// start_update of its definition, addentities (no removed ids, the text), updatecomplete.
        /// </summary>
        internal List<(JObject, byte[])> TextPatch(int id, bool voice)
        {
            var (def, _, flags, entries) = texts[id];
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(0.0);
            Entity(w, T_TEXT, flags | (voice ? 256 : 0), id, entries);
            int def_id = (int)def["id"];
            return new List<(JObject, byte[])> {
                (Cmd("start_update", new { transform = IDENTITY, id_list = new[] { def_id }, v = Program.group_path,
                                            history = Program.history, undone_ops = Program.undone_ops }), null),
                (Cmd("addentities", new { id = def_id, name = (string)def["name"], transform = own_bounds[def_id] }), ms.ToArray()),
                (Cmd("updatecomplete"), null) };
        }
    }
}
