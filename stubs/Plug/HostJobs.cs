// Stand-in for the CAD host's part in voice notes, point clouds and the tutorial (the Plug's side
// of AudioDlgPlayer, PointCloudStarter and LessonManager1): keeps the recorded voice notes of the
// texts and plays them back, names the model file's point cloud after the load, and starts a
// lesson and its recording when the command line asks (--tutorial N, --tutorial-video FILE).
// Also the host's answers that other jobs wait for: tag visibility, scenes, the model file's name,
// 3D notes, material copies, the private models and the material library (ModelEncoder below).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Plug
{
    static partial class Program
    {
        internal static int tutorial_lesson = -1;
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
            {
                // Recorded when its pages file was last written.
                var file = Path.Combine(model.dir, (string)t.Value.text["voice_note"]);
                voice_notes[t.Key] = ((File.GetLastWriteTimeUtc(file) - new DateTime(1970, 1, 1)).TotalSeconds, ReadPages(file));
            }
            if (model.model["point_cloud"] is JObject cloud)
                Send(new JObject { ["cmd"] = "point_cloud",
                                   ["name"] = Path.GetFullPath(Path.Combine(model.dir, (string)cloud["folder"])),
                                   ["v"] = new JArray((double?)cloud["budget"] ?? 1000000, (double?)cloud["radius"] ?? 0.01,
                                                      (bool?)cloud["keep_position"] ?? false ? 1 : 0) });
            if (tutorial_lesson >= 0)
                Send(new JObject { ["cmd"] = "start_tutorial", ["id"] = tutorial_lesson });
            if (tutorial_video != null)
                Send(new JObject { ["cmd"] = "start_tutorial_video" }, File.ReadAllBytes(tutorial_video));
            tutorial_lesson = -1;     // once: a Plug run again in this process starts no lesson
            tutorial_video = null;
            // The model file's full path and guid (the model file's, or one made from its path).
            string guid = (string)model.model["guid"] ??
                new Guid(System.Security.Cryptography.MD5.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes(model_file))).ToString();
            Send(new JObject { ["cmd"] = "model_filename", ["name"] = model_file, ["names"] = new JArray(guid) });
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
            else if (cmd == "change_to_scene" && encoder.SceneLocation((int)msg["index"]) is double[] v)
                Send(new JObject { ["cmd"] = "teleport", ["v"] = new JArray(v) });
            else if (cmd == "edit_change_layer")
                encoder.ChangeLayer((string)msg["name"], (string)msg["op"] == "show");
            else if (cmd == "edit_set_note")
                encoder.SetNote(msg);
            else if (cmd == "edit_layer_transfer_notes")
            {
                var (json, bytes) = encoder.TransferNotes((string)msg["old_layer"], (string)msg["new_layer"]);
                Send(json, bytes);
            }
            else if (cmd == "edit_new_material")
                foreach (var (json, bytes) in encoder.CopyMaterial((string)msg["name"]))
                    Send(json, bytes);
            else if (cmd == "private_warehouse")
                Send(PrivateModels((int)msg["page"]));
        }

        /// <summary>
        /// The update that answers `apply`: the layers again and the definitions holding entities on
        /// a tag shown or hidden since the last apply, if any.
        /// </summary>
        static List<(JObject json, byte[] raw)> HostPatch()
        {
            var patch = encoder.LayerPatch();
            if (patch.Count > 0)
                Send(encoder.Layers());
            return patch;
        }

        /// <summary>
        /// `private_warehouse_reply` for page `page` (12 a page) of the model files in the model
        /// file's folder: `names` = name (the model's `name`), author (its `author`), address (the
        /// file's path) per model, `v` = their sizes in bytes.
        /// </summary>
        static JObject PrivateModels(int page)
        {
            var names = new JArray();
            var sizes = new JArray();
            var models = Directory.GetFiles(encoder.dir, "*.json").OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                                  .Select(f => (file: f, m: JObject.Parse(File.ReadAllText(f)))).Where(x => x.m["definitions"] != null);
            foreach (var (file, m) in models.Skip(page * 12).Take(12))
            {
                names.Add((string)m["name"] ?? Path.GetFileNameWithoutExtension(file));
                names.Add((string)m["author"] ?? "");
                names.Add(file);
                sizes.Add(new FileInfo(file).Length);
            }
            return new JObject { ["cmd"] = "private_warehouse_reply", ["names"] = names, ["v"] = sizes };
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

        /* ---- tags ---- */

        readonly HashSet<string> changed_layers = new HashSet<string>();

        /// <summary>`layers`: the tags' names and visibility (bit 1), `v` = [0]: the host's own tags.</summary>
        internal JObject Layers() => Cmd("layers", new {
            names = layers.Select(l => (string)l["name"]).ToArray(),
            id_list = layers.Select(l => (bool?)l["visible"] ?? true ? 1 : 0).ToArray(),
            v = new double[] { 0 } });   // 0: the host's own layers (1 would be a cloud session's)

        /// <summary>An instance is sent only while its tag is visible.</summary>
        bool LayerVisible(JObject inst) =>
            (bool?)layers.FirstOrDefault(l => (string)l["name"] == (string)inst["layer"])?["visible"] ?? true;

        internal void ChangeLayer(string name, bool visible)
        {
            var layer = layers.FirstOrDefault(l => (string)l["name"] == name);
            if (layer == null)
                return;
            layer["visible"] = visible;
            changed_layers.Add(name);
        }

        /// <summary>
        /// For each definition with instances on a tag changed since the last call: `addentities`
        /// removing those on a hidden tag, sending again those on a visible one.
        /// </summary>
        internal List<(JObject json, byte[] raw)> LayerPatch()
        {
            var patch = new List<(JObject, byte[])>();
            foreach (var def in definitions)
            {
                var insts = (def["instances"] ?? new JArray()).Cast<JObject>().Where(i => changed_layers.Contains((string)i["layer"])).ToList();
                if (insts.Count == 0)
                    continue;
                var ms = new MemoryStream();
                var w = new BinaryWriter(ms);
                var removed = insts.Where(i => !LayerVisible(i) && i["id"] != null).ToList();   // those sent before
                w.Write((double)removed.Count);
                foreach (var i in removed)
                    w.Write((double)(int)i["id"]);
                foreach (var i in insts.Where(LayerVisible))
                    Instance(w, i);
                int def_id = (int)def["id"];
                patch.Add((Cmd("addentities", new { id = def_id, name = (string)def["name"], transform = own_bounds[def_id] }), ms.ToArray()));
            }
            changed_layers.Clear();
            return patch;
        }

        /* ---- scenes ---- */

        /// <summary>Scene i's `set_scene` v: eye (inches), direction, 0 0 0 0 0; null for no such scene.</summary>
        internal double[] SceneLocation(int i)
        {
            var scenes = List("scenes");
            if (i < 0 || i >= scenes.Count)
                return null;
            return P(scenes[i]["eye"]).Concat(scenes[i]["direction"].Select(x => (double)x)).Concat(new double[5]).ToArray();
        }

        /* ---- 3D notes ---- */

        readonly Dictionary<int, (uint color, string layer, float scale, float[] pts)> notes =
            new Dictionary<int, (uint, string, float, float[])>();

        /// <summary>
        /// `notes` (or `notes_delta`): per note its key, colour (r | g << 8 | b << 16), tag, scale and
        /// point count `n` (0: removed); raw data = the points, float x y z in inches.
        /// </summary>
        (JObject, byte[]) NotesCmd(string cmd, IEnumerable<int> keys)
        {
            var list = new JArray();
            var raw = new List<byte>();
            foreach (int key in keys)
            {
                var found = notes.TryGetValue(key, out var n);
                list.Add(new JObject { ["key"] = key, ["color"] = n.color, ["newlayer"] = n.layer, ["scale"] = n.scale,
                                       ["n"] = found ? n.pts.Length / 3 : 0 });
                foreach (var f in n.pts ?? new float[0])
                    raw.AddRange(BitConverter.GetBytes(f));
            }
            return (Cmd(cmd, new { notes = list }), raw.ToArray());
        }

        /// <summary>
        /// The model file's notes (`key`, `color` [r, g, b], `tag`, `scale`, `points` in metres), all
        /// sent in the load sequence.
        /// </summary>
        internal (JObject, byte[]) LoadNotes()
        {
            foreach (JObject n in model["notes"] ?? new JArray())
            {
                var c = n["color"].Select(x => (uint)x).ToArray();
                notes[(int)n["key"]] = (c[0] | (c[1] << 8) | (c[2] << 16), (string)n["tag"], (float?)n["scale"] ?? 1,
                                        n["points"].SelectMany(p => P(p)).Select(x => (float)x).ToArray());
            }
            return NotesCmd("notes", notes.Keys);
        }

        /// <summary>`edit_set_note {key, erase, color, layer, pts, scale}`: the note kept, or removed (erase 1).</summary>
        internal void SetNote(JObject msg)
        {
            if ((int?)msg["erase"] == 1)
                notes.Remove((int)msg["key"]);
            else
                notes[(int)msg["key"]] = ((uint)msg["color"], (string)msg["layer"], (float)msg["scale"], msg["pts"].Select(x => (float)x).ToArray());
        }

        /// <summary>The notes on tag `from` get tag `to`: `notes_delta` with them.</summary>
        internal (JObject, byte[]) TransferNotes(string from, string to)
        {
            var moved = notes.Where(n => n.Value.layer == from).Select(n => n.Key).ToList();
            foreach (int key in moved)
                notes[key] = (notes[key].color, to, notes[key].scale, notes[key].pts);
            return NotesCmd("notes_delta", moved);
        }

        /* ---- materials ---- */

        /// <summary>
        /// `edit_new_material {name}`: a copy of the material (a white one for no name) under a free
        /// name, "Brick1", "Brick2"... ("Material" for the default material); answered with
        /// `materials`, the copy's `material` (and `texture`), then `new_mat {name}`.
        /// </summary>
        internal List<(JObject, byte[])> CopyMaterial(string name)
        {
            var src = materials.FirstOrDefault(m => (string)m["name"] == name);
            var copy = (JObject)src?.DeepClone() ?? new JObject();
            copy.Remove("display_name");
            string stem = src == null ? "Material" : name;
            int k = src == null ? 0 : 1;
            while (materials.Any(m => (string)m["name"] == stem + (k == 0 ? "" : k.ToString())))
                k++;
            copy["name"] = stem + (k == 0 ? "" : k.ToString());
            materials.Add(copy);
            var msgs = new List<(JObject, byte[])> {
                (Cmd("materials", new { names = materials.Select(m => (string)m["name"]).ToArray(), transform = IDENTITY }), null),
                (Cmd("material", new { name = (string)copy["name"], material_def = MaterialDef(copy) }), null) };
            if (copy["texture"] != null)
                msgs.Add((Cmd("texture", new { name = (string)copy["name"], material_def = MaterialDef(copy) }), TextureBytes(copy["texture"])));
            msgs.Add((Cmd("new_mat", new { name = (string)copy["name"] }), null));
            return msgs;
        }
    }
}
