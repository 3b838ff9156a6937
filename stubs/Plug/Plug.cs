// Stand-in for the CAD host and its extension, "the Plug": it connects to the
// front-end on TCP (retrying until it listens), sends the model described in a JSON file, prints
// every command it receives as one line (and what it sends, prefixed ">>"), and answers each
// batch's "feedback" with "cancelwait" and "component_image" with a thumbnail; it keeps the undo
// history (apply, undo, redo) and the open groups' path, and answers save (HostJobs.cs: voice
// notes, point clouds, the tutorial, tags, scenes, 3D notes, material copies, private models).
// It applies no edit to its model.
//   dotnet run --project stubs/Plug -- MODEL.json [--host ADDRESS] [--port N] [--tutorial N] [--tutorial-video FILE]
// The address may also come from the environment variable VRSKETCH_HOST (default 127.0.0.1).
// With --serve HOST:PORT it is the session server instead, and --remote NAME asks the front-end to
// load a session's or cloud model (Session.cs).
// Messages are a JSON object, a NUL byte, then `rawlength` raw bytes. Model files: see
// sample_model.json (metres, z up); the entity stream they are encoded in: README, "Entity stream".
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Plug
{
    static partial class Program
    {
        static NetworkStream stream;
        static readonly object send_lock = new object();
        [ThreadStatic] static ModelEncoder encoder;     // per thread: the Plug's, or the session server's (Session.cs)

        static int Main(string[] args)
        {
            string path = null, host = Environment.GetEnvironmentVariable("VRSKETCH_HOST") ?? "127.0.0.1";
            int port = 17352;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--host" && i + 1 < args.Length) host = args[++i];
                else if (args[i] == "--port" && i + 1 < args.Length) port = int.Parse(args[++i]);
                else if (!HostOption(args, ref i) && !SessionOption(args, ref i)) path = args[i];
            }
            if (path == null)
            {
                Console.Error.WriteLine("usage: Plug MODEL.json [--host ADDRESS] [--port N] [--tutorial N] [--tutorial-video FILE]");
                Console.Error.WriteLine("       Plug MODEL.json --serve HOST:PORT | --remote multiedit:CODE|URL");
                return 2;
            }
            model_file = Path.GetFullPath(path);
            encoder = new ModelEncoder(JObject.Parse(File.ReadAllText(path)),
                                       Path.GetDirectoryName(model_file));
            var messages = encoder.LoadSequence();
            if (serve != null)
                return Serve(messages);
            TcpClient client;
            while (true)
            {
                try { client = new TcpClient(host, port); break; }
                catch (SocketException) { Thread.Sleep(500); }
            }
            Console.WriteLine($"connected to {host}:{port}");
            stream = client.GetStream();
            var got_window = new ManualResetEvent(false);
            var (model, session) = (encoder, remote);
            var reader = new Thread(() => { (encoder, remote) = (model, session); ReadLoop(got_window); }) { IsBackground = true };
            reader.Start();
            if (!got_window.WaitOne(30000))
                Console.WriteLine("no my_window received; sending the model anyway");
            foreach (var (json, raw) in messages)
                Send(json, raw);
            HostAfterLoad();
            reader.Join();
            return 0;
        }

        static void Send(JObject json, byte[] raw = null)
        {
            if (raw != null)
                json["rawlength"] = raw.Length;
            string text = json.ToString(Formatting.None);
            var bytes = new List<byte>(Encoding.UTF8.GetBytes(text)) { 0 };
            if (raw != null)
                bytes.AddRange(raw);
            lock (send_lock)
            {
                (session_client ?? stream).Write(bytes.ToArray(), 0, bytes.Count);
                Console.WriteLine(">> " + text);
            }
        }

        static void ReadLoop(ManualResetEvent got_window)
        {
            var input = new BufferedStream(session_client ?? stream);
            var text = new MemoryStream();
            while (true)
            {
                int b = input.ReadByte();
                if (b < 0)
                    break;
                if (b != 0)
                {
                    text.WriteByte((byte)b);
                    continue;
                }
                string line = Encoding.UTF8.GetString(text.ToArray());
                text.SetLength(0);
                JObject msg;
                try { msg = JObject.Parse(line); }
                catch (JsonException) { Console.WriteLine("<< (not JSON) " + line); continue; }
                int rawlength = (int?)msg["rawlength"] ?? 0;
                var raw = new byte[rawlength];
                for (int i = 0, n; i < rawlength && (n = input.Read(raw, i, rawlength - i)) > 0; i += n) { }
                Console.WriteLine("<< " + msg.ToString(Formatting.None) + (rawlength > 0 ? $" (+{rawlength} raw bytes)" : ""));
                string cmd = (string)msg["cmd"];
                if (cmd == "my_window")
                    got_window.Set();
                else if (cmd == "feedback")
                    Send(new JObject { ["cmd"] = "cancelwait", ["id"] = (int?)msg["id"] ?? 0 });
                else if (cmd == "component_image" && encoder.Thumbnail((int)msg["cdef_id"]) is byte[] png)
                    Send(new JObject { ["cmd"] = "component_thumbnail", ["id"] = (int)msg["cdef_id"] }, png);
                else if (cmd == "pos")
                    SendRemoteModel();
                HostAnswer(msg, raw);
                SessionAnswer(cmd, msg, raw);
                AnswerHistory(cmd, msg);
            }
            Console.WriteLine("disconnected");
        }

        /* ---- the host's undo history, saving and the open group ---- */

        internal static readonly List<string> history = new List<string>();
        internal static int undone_ops;
        internal static readonly JArray group_path = new JArray();
        static string model_file;

        /// <summary>
        /// Each operation applied joins the undo history (dropping the undone ones), undo and redo
        /// move the undone count, open and close group change the open group's path; each is
        /// answered with start_update carrying them, then updatecomplete. Nothing is applied to the
        /// model. save without a name asks to confirm the model file's name, with one it is saved.
        /// </summary>
        static void AnswerHistory(string cmd, JObject msg)
        {
            if (cmd == "my_window")     // a new window: the model is sent again, with an empty history
            {
                history.Clear();
                undone_ops = 0;
                group_path.Clear();
                return;
            }
            if (cmd == "apply")
            {
                history.RemoveRange(history.Count - undone_ops, undone_ops);
                history.Add((string)msg["op_name"] ?? "");
                undone_ops = 0;
            }
            else if (cmd == "undo" && undone_ops < history.Count)
                undone_ops++;
            else if (cmd == "redo" && undone_ops > 0)
                undone_ops--;
            else if (cmd == "edit_open_group")
                group_path.Add((int)msg["id"]);
            else if (cmd == "edit_close_group")
                for (int i = (int)msg["levels"]; i > 0 && group_path.Count > 0; i--)
                    group_path.RemoveAt(group_path.Count - 1);
            else if (cmd == "save")
            {
                string name = (string)msg["name"];
                Send(new JObject { ["cmd"] = "model_filename_save", ["id"] = string.IsNullOrEmpty(name) ? -1 : 1,
                                   ["name"] = string.IsNullOrEmpty(name) ? model_file : name, ["names"] = new JArray() });
                return;
            }
            else if (cmd != "undo" && cmd != "redo")
                return;
            var patch = cmd == "apply" ? HostPatch() : new List<(JObject json, byte[] raw)>();
            Send(new JObject { ["cmd"] = "start_update", ["transform"] = new JArray(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1),
                               ["id_list"] = new JArray(patch.Select(p => p.json["id"])), ["v"] = new JArray(group_path),
                               ["history"] = new JArray(history), ["undone_ops"] = undone_ops });
            foreach (var (json, raw) in patch)
                Send(json, raw);
            Send(new JObject { ["cmd"] = "updatecomplete" });
        }
    }

    /// <summary>
    /// Turns the JSON model into the load sequence: clearmodel, setconfig allowed_actions,
    /// materials, material..., layers, start_update, setentities per definition, modelcomplete,
    /// scenes, set_scene..., texture..., texturescomplete, components, shadow_info, notes.
    /// </summary>
    public partial class ModelEncoder
    {
        const double INCH = 0.0254;
        const int T_LINE = 1, T_INSTANCE = 3, T_FACE = 5, T_TEXT = 6, T_POLYLINE = 8;
        static readonly double[] IDENTITY = { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };

        internal readonly JObject model;
        internal readonly string dir;
        readonly List<JObject> materials, layers, definitions;
        int next_id = 1000;
        readonly Dictionary<int, double[]> own_bounds = new Dictionary<int, double[]>();

        public ModelEncoder(JObject model, string dir)
        {
            this.model = model;
            this.dir = dir;
            materials = List("materials");
            layers = List("layers");
            definitions = List("definitions");
        }

        List<JObject> List(string key) => (model[key] as JArray)?.Cast<JObject>().ToList() ?? new List<JObject>();

        static JObject Cmd(string cmd, object fields = null)
        {
            var o = fields == null ? new JObject() : JObject.FromObject(fields);
            o.AddFirst(new JProperty("cmd", cmd));
            return o;
        }

        /// <summary>
        /// A point of the model file (metres) in the Plug's units (inches).
        /// </summary>
        static double[] P(JToken t) => t.Select(x => (double)x / INCH).ToArray();

        int MaterialIndex(JToken name) =>
            name == null || name.Type == JTokenType.Null ? -1 : materials.FindIndex(m => (string)m["name"] == (string)name);

        public List<(JObject, byte[])> LoadSequence()
        {
            var msgs = new List<(JObject, byte[])>();
            var streams = new List<(JObject, byte[], double[])>();
            foreach (var def in definitions)
            {
                var raw = Encode(def, out var bounds);
                own_bounds[(int)def["id"]] = bounds;
                streams.Add((def, raw, bounds));
            }
            double[] world = WorldBounds(definitions.Count > 0 ? (int)definitions[0]["id"] : 0, IDENTITY, 0);
            if (world[0] > world[3])
                world = new double[6];

            // No temporary model id (history[0]): a repeated one makes the front-end only clear the
            // geometry of the model it shows instead of loading a new one.
            msgs.Add((Cmd("clearmodel", new {
                id = 230000, history = new string[0], transform = world,
                v = new double[] { definitions.Count, Program.tutorial_lesson >= 0 ? 1 : 0, 23, (double?)model["initial_scale"] ?? 0, 3 } }), null));
            // What the user may do (Model.AA_* indices): teleporting (0), moving and rotating the
            // model (1), editing (2) and saving (11); no names: every tool of the tool box.
            var allowed = new double[14];
            foreach (int i in new[] { 0, 1, 2, 11 })
                allowed[i] = 1;
            msgs.Add((Cmd("setconfig", new { name = "allowed_actions", v = allowed }), null));
            msgs.Add((Cmd("materials", new { names = materials.Select(m => (string)m["name"]).ToArray(), transform = IDENTITY }), null));
            foreach (var m in materials)
                msgs.Add((Cmd("material", new { name = (string)m["name"], material_def = MaterialDef(m) }), null));
            msgs.Add((Layers(), null));
            msgs.Add((Cmd("start_update", new {
                transform = IDENTITY, id_list = definitions.Select(d => (int)d["id"]).ToArray(),
                v = new double[0], history = new string[0], undone_ops = 0 }), null));
            foreach (var (def, raw, bounds) in streams)
                msgs.Add((Cmd("setentities", new { id = (int)def["id"], name = (string)def["name"], v = new double[] { 0 }, transform = bounds }), raw));
            var textured = materials.Where(m => m["texture"] != null).ToList();
            msgs.Add((Cmd("modelcomplete", new { v = new double[] { textured.Count } }), null));

            var scenes = List("scenes");
            msgs.Add((Cmd("scenes", new { names = scenes.Select(s => (string)s["name"]).ToArray() }), null));
            for (int i = 0; i < scenes.Count; i++)
            {
                var s = scenes[i];
                var v = SceneLocation(i);
                var hidden = (s["hidden_layers"] ?? new JArray()).Select(n => layers.FindIndex(l => (string)l["name"] == (string)n)).ToArray();
                msgs.Add((Cmd("set_scene", new { id = i, v, id_list = hidden }), null));
            }
            foreach (var m in textured)
                msgs.Add((Cmd("texture", new { name = (string)m["name"], material_def = MaterialDef(m) }), TextureBytes(m["texture"])));
            var library = (string)model["material_library"];
            msgs.Add((Cmd("texturescomplete", new { names = library == null ? new string[0] : new[] { Path.GetFullPath(Path.Combine(dir, library)) } }), null));
            msgs.AddRange(ComponentsAndShadowInfo());
            msgs.Add(LoadNotes());
            return msgs;
        }

        /* ---- components, their thumbnails, shadow info ---- */

        /// <summary>
        /// `components`: the component definitions (all but the model, except those used only as
        /// plain groups), sorted by name, with `transform` = per component its box min, max
        /// (inches, with nested instances) and insertion point (its origin). `shadow_info` from the
        /// model file: `v` = the direction towards the sun, 0, the shadow time (seconds since 1970).
        /// </summary>
        List<(JObject, byte[])> ComponentsAndShadowInfo()
        {
            var instances = definitions.SelectMany(d => (d["instances"] ?? new JArray()).Cast<JObject>()).ToList();
            var comps = definitions.Skip(1).Where(d => instances.All(i => (int)i["definition"] != (int)d["id"])
                || instances.Any(i => (int)i["definition"] == (int)d["id"] && ((bool?)i["component"] ?? false)))
                .OrderBy(d => (string)d["name"], StringComparer.OrdinalIgnoreCase).ToList();
            var boxes = comps.Select(d => WorldBounds((int)d["id"], IDENTITY, 0)).Select(b => b[0] > b[3] ? new double[6] : b);
            var msgs = new List<(JObject, byte[])> { (Cmd("components", new {
                names = comps.Select(d => (string)d["name"]).ToArray(), id_list = comps.Select(d => (int)d["id"]).ToArray(),
                transform = boxes.SelectMany(b => b.Concat(new double[3])).ToArray() }), null) };
            if (model["shadow_info"] is JObject shadow)
            {
                var time = DateTime.Parse((string)shadow["time"], System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal);
                var v = shadow["sun_direction"].Select(x => (double)x).Concat(new[] { 0, (time - new DateTime(1970, 1, 1)).TotalSeconds });
                msgs.Add((Cmd("shadow_info", new { v = v.ToArray() }), null));
            }
            return msgs;
        }

        /// <summary>
        /// The answer to `component_image`: a 32-pixel square PNG in the colour of the definition's
        /// first face's material (white: the default material); null for an unknown definition.
        /// </summary>
        public byte[] Thumbnail(int cdef_id)
        {
            var def = definitions.FirstOrDefault(d => (int)d["id"] == cdef_id);
            if (def == null)
                return null;
            int m = MaterialIndex(def["faces"]?.FirstOrDefault()?["material"]);
            var rgb = (m >= 0 ? materials[m]["color"] : null)?.Select(x => (byte)(int)x).ToArray() ?? new byte[] { 255, 255, 255 };
            var raw = new MemoryStream();
            for (int y = 0; y < 32; y++)
            {
                raw.WriteByte(0);
                for (int x = 0; x < 32; x++)
                    raw.Write(rgb, 0, 3);
            }
            return Png(32, 32, raw.ToArray());
        }

        static object MaterialDef(JObject m)
        {
            var c = m["color"]?.Select(x => (uint)x).ToArray() ?? new uint[] { 255, 255, 255 };
            var size = m["texture_size"]?.Select(x => (double)x / 0.3048).ToArray() ?? new double[] { 0, 0 };
            bool tex = m["texture"] != null;
            return new {
                display_name = (string)m["display_name"] ?? (string)m["name"],
                alpha = (float?)m["alpha"] ?? 1f,
                color = c[0] | (c[1] << 8) | (c[2] << 16),
                width = tex ? size[0] : 0, height = tex ? size[1] : 0,
                pixel_width = tex ? 64 : 0, pixel_height = tex ? 64 : 0,
            };
        }

        /* ---- entity stream ---- */

        static void Entity(BinaryWriter w, int type, int flags, int id, List<double> entries)
        {
            w.Write(type);
            w.Write(flags);
            w.Write(id);
            w.Write(entries.Count * 8);
            foreach (var d in entries)
                w.Write(d);
        }

        static double[] Sub(double[] a, double[] b) => new[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] };
        static double[] Cross(double[] a, double[] b) =>
            new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };
        static double[] Unit(double[] a)
        {
            double n = Math.Sqrt(a[0] * a[0] + a[1] * a[1] + a[2] * a[2]);
            return n == 0 ? new double[3] : a.Select(x => x / n).ToArray();
        }

        /// <summary>
        /// The texture mapping of a face side: (u, v, q) at the origin and at one inch along X, Y
        /// and Z, u and v in tiles, planar along the face's first edge.
        /// </summary>
        double[] FaceUV(int mat, List<double[]> outer, double[] normal)
        {
            var size = materials[mat]["texture_size"].Select(x => (double)x / INCH).ToArray();
            var ua = Unit(Sub(outer[1], outer[0]));
            var va = Unit(Cross(normal, ua));
            var uv = new List<double> { 0, 0, 1 };
            for (int axis = 0; axis < 3; axis++)
                uv.AddRange(new[] { ua[axis] / size[0], va[axis] / size[1], 1 });
            return uv.ToArray();
        }

        /// <summary>
        /// The definition's entity stream, and its own points' box (inches: min xyz, max xyz).
        /// </summary>
        byte[] Encode(JObject def, out double[] bounds)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            var points = new List<double[]>();
            var edges = new Dictionary<string, (int id, double[] a)>();
            string Key(double[] a) => string.Join(",", a.Select(x => x.ToString("R")));

            int Edge(double[] a, double[] b, int flags)
            {
                if (edges.TryGetValue(Key(a) + ";" + Key(b), out var e)) return e.id;
                if (edges.TryGetValue(Key(b) + ";" + Key(a), out e)) return -e.id;
                int id = next_id++;
                edges[Key(a) + ";" + Key(b)] = (id, a);
                Entity(w, T_LINE, flags, id, a.Concat(b).ToList());
                points.Add(a);
                points.Add(b);
                return id;
            }

            foreach (JObject face in def["faces"] ?? new JArray())
            {
                var loops = face["loops"].Select(l => l.Select(P).ToList()).ToList();
                var outer = loops[0];
                var normal = new double[3];
                for (int i = 0; i < outer.Count; i++)       // Newell's method
                {
                    var c = Cross(outer[i], outer[(i + 1) % outer.Count]);
                    for (int k = 0; k < 3; k++) normal[k] += c[k];
                }
                normal = Unit(normal);
                int m1 = MaterialIndex(face["material"]), m2 = MaterialIndex(face["back_material"]);
                var entries = new List<double>(normal) { m1, m2 };
                int flags = 0;
                if (m1 >= 0 && materials[m1]["texture"] != null) { flags |= 32; entries.AddRange(FaceUV(m1, outer, normal)); }
                if (m2 >= 0 && materials[m2]["texture"] != null) { flags |= 64; entries.AddRange(FaceUV(m2, outer, normal)); }
                for (int l = 0; l < loops.Count; l++)
                {
                    var loop = loops[l];
                    entries.Add(l == loops.Count - 1 ? -loop.Count : loop.Count);
                    for (int i = 0; i < loop.Count; i++)
                        entries.Add(Edge(loop[i], loop[(i + 1) % loop.Count], 64));
                }
                Entity(w, T_FACE, flags, next_id++, entries);
            }
            foreach (var e in def["edges"] ?? new JArray())
                Edge(P(e[0]), P(e[1]), 0);
            foreach (var pl in def["polylines"] ?? new JArray())
            {
                var pts = pl.Select(P).ToList();
                points.AddRange(pts);
                Entity(w, T_POLYLINE, 0, next_id++, new List<double> { -pts.Count }.Concat(pts.SelectMany(p => p)).ToList());
            }
            foreach (JObject inst in def["instances"] ?? new JArray())
                if (LayerVisible(inst))
                    Instance(w, inst);
            foreach (JObject text in def["texts"] ?? new JArray())
            {
                var p = P(text["point"]);
                var entries = p.Concat(text["text_position"] != null ? P(text["text_position"]) : p).ToList();
                var chars = ((string)text["text"]).Select(ch => (double)ch).ToList();
                entries.Add(chars.Count);
                entries.AddRange(chars);
                string leader = (string)text["leader"] ?? "none";
                int flags = leader == "none" ? 0 : leader == "dot" ? 32 | 128 : leader == "arrow" ? 32 | 64 : 32;
                texts[next_id] = (def, text, flags, entries);
                Entity(w, T_TEXT, flags | (text["voice_note"] != null ? 256 : 0), next_id++, entries);
                points.Add(p);
            }
            var min = new double[3];
            var max = new double[3];
            for (int k = 0; k < 3; k++)
            {
                min[k] = points.Count > 0 ? points.Min(p => p[k]) : 0;
                max[k] = points.Count > 0 ? points.Max(p => p[k]) : 0;
            }
            bounds = min.Concat(max).ToArray();
            return ms.ToArray();
        }

        /// <summary>
        /// An instance (group or component) of the model file, with its id (given one if it has none).
        /// </summary>
        void Instance(BinaryWriter w, JObject inst)
        {
            inst["id"] = inst["id"] ?? next_id++;
            var entries = new List<double> { (int)inst["definition"], MaterialIndex(inst["material"]) };
            entries.AddRange(InstanceMatrix(inst));
            int flags = ((bool?)inst["component"] ?? false ? 32 : 0) | ((bool?)inst["locked"] ?? false ? 256 : 0);
            if (inst["animation"] is JObject animation) { flags |= 64; entries.AddRange(Animation(animation)); }
            if (inst["layer"] != null)
            {
                flags |= 128;
                entries.Add(layers.FindIndex(l => (string)l["name"] == (string)inst["layer"]));
            }
            Entity(w, T_INSTANCE, flags, (int)inst["id"], entries);
        }

        /// <summary>
        /// An instance's animation (flag 64): `variable` (x, z, y, rotx, rotz, roty: 0 to 5, the
        /// host's axes of the group), `current`, `min`, `max` (metres, or degrees for rotations),
        /// `speed` (seconds), `ease_in`, `ease_out` (percent), `sequence` (values).
        /// </summary>
        static List<double> Animation(JObject a)
        {
            int v = Array.IndexOf(new[] { "x", "z", "y", "rotx", "rotz", "roty" }, (string)a["variable"]);
            double s = v < 3 ? 1 / INCH : 1;
            var seq = (a["sequence"] ?? new JArray()).Select(x => (double)x * s).ToList();
            var entries = new List<double> { v, (double)a["current"] * s, (double)a["min"] * s, (double)a["max"] * s,
                (double?)a["speed"] ?? 0, (double?)a["ease_in"] ?? 0, (double?)a["ease_out"] ?? 100, seq.Count };
            entries.AddRange(seq);
            return entries;
        }

        /// <summary>
        /// Column-major, translation in inches: origin (metres), rotation_z (degrees), scale.
        /// </summary>
        static double[] InstanceMatrix(JObject inst)
        {
            double a = ((double?)inst["rotation_z"] ?? 0) * Math.PI / 180, s = (double?)inst["scale"] ?? 1;
            var o = inst["origin"] != null ? P(inst["origin"]) : new double[3];
            return new[] { Math.Cos(a) * s, Math.Sin(a) * s, 0, 0, -Math.Sin(a) * s, Math.Cos(a) * s, 0, 0,
                           0, 0, s, 0, o[0], o[1], o[2], 1 };
        }

        static double[] Mul(double[] m, double[] n)
        {
            var r = new double[16];
            for (int c = 0; c < 4; c++)
                for (int row = 0; row < 4; row++)
                    for (int k = 0; k < 4; k++)
                        r[c * 4 + row] += m[k * 4 + row] * n[c * 4 + k];
            return r;
        }

        /// <summary>
        /// The whole model's box (inches), following the instances.
        /// </summary>
        double[] WorldBounds(int def_id, double[] m, int depth)
        {
            var def = definitions.FirstOrDefault(d => (int)d["id"] == def_id);
            var box = new double[] { double.MaxValue, double.MaxValue, double.MaxValue, double.MinValue, double.MinValue, double.MinValue };
            if (def == null || depth > 16)
                return box;
            var own = own_bounds[def_id];
            for (int i = 0; i < 8; i++)
            {
                var p = new[] { own[(i & 1) != 0 ? 3 : 0], own[(i & 2) != 0 ? 4 : 1], own[(i & 4) != 0 ? 5 : 2] };
                for (int k = 0; k < 3; k++)
                {
                    double x = m[k] * p[0] + m[4 + k] * p[1] + m[8 + k] * p[2] + m[12 + k];
                    box[k] = Math.Min(box[k], x);
                    box[3 + k] = Math.Max(box[3 + k], x);
                }
            }
            foreach (JObject inst in def["instances"] ?? new JArray())
            {
                var child = WorldBounds((int)inst["definition"], Mul(m, InstanceMatrix(inst)), depth + 1);
                for (int k = 0; k < 3; k++)
                {
                    box[k] = Math.Min(box[k], child[k]);
                    box[3 + k] = Math.Max(box[3 + k], child[3 + k]);
                }
            }
            return box;
        }

        /* ---- textures ---- */

        /// <summary>
        /// A file name (next to the model file) or {"checker": [[r,g,b],[r,g,b]], "cells": n,
        /// "pixels": n}, generated as a PNG.
        /// </summary>
        byte[] TextureBytes(JToken spec)
        {
            if (spec.Type == JTokenType.String)
                return File.ReadAllBytes(Path.Combine(dir, (string)spec));
            var colors = spec["checker"].Select(c => c.Select(x => (byte)(int)x).ToArray()).ToArray();
            int size = (int?)spec["pixels"] ?? 64, cells = (int?)spec["cells"] ?? 8;
            var raw = new MemoryStream();
            for (int y = 0; y < size; y++)
            {
                raw.WriteByte(0);
                for (int x = 0; x < size; x++)
                    raw.Write(colors[(x * cells / size + y * cells / size) % 2], 0, 3);
            }
            return Png(size, size, raw.ToArray());
        }

        static byte[] Png(int width, int height, byte[] scanlines)
        {
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            void Chunk(string type, byte[] data)
            {
                var body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
                png.Write(BigEndian((uint)data.Length), 0, 4);
                png.Write(body, 0, body.Length);
                png.Write(BigEndian(Crc32(body)), 0, 4);
            }
            Chunk("IHDR", BigEndian((uint)width).Concat(BigEndian((uint)height)).Concat(new byte[] { 8, 2, 0, 0, 0 }).ToArray());
            var z = new MemoryStream();
            z.WriteByte(0x78);
            z.WriteByte(0x01);
            using (var deflate = new DeflateStream(z, CompressionMode.Compress, true))
                deflate.Write(scanlines, 0, scanlines.Length);
            uint s1 = 1, s2 = 0;
            foreach (byte b in scanlines) { s1 = (s1 + b) % 65521; s2 = (s2 + s1) % 65521; }
            z.Write(BigEndian((s2 << 16) | s1), 0, 4);
            Chunk("IDAT", z.ToArray());
            Chunk("IEND", new byte[0]);
            return png.ToArray();
        }

        static byte[] BigEndian(uint v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };

        static uint Crc32(byte[] data)
        {
            uint crc = 0xffffffff;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? 0xedb88320 ^ (crc >> 1) : crc >> 1;
            }
            return ~crc;
        }
    }
}
