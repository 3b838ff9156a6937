using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using BaroqueUI;
using VRSketch4;

namespace VRSketchCloud
{
    /// <summary>
    /// The notes drawn while viewing a cloud model (T_Note's recorders for that case). The cloud
    /// model itself is not edited: these lines belong to the viewing session, each drawn under the
    /// model like NoteLines' and shared with the other viewers as the session value "note:KEY"
    /// (colour r, g, b, a, scale, then the points; no values once erased).
    /// </summary>
    public class CloudNote
    {
        /// <summary>
        /// Each key is this prefix plus a Guid in "N" format (32 hex digits), so notes from
        /// different viewers never share a key.
        /// </summary>
        internal const string SHARED_KEY = "note:";
        /// <summary>
        /// Maps each session key to its note. Recorders, the eraser and received updates all read
        /// and write this one table.
        /// </summary>
        static readonly Dictionary<string, CloudNote> all_notes = new Dictionary<string, CloudNote>();

        readonly Color color;
        readonly float scale;
        readonly Vector3[] pts;
        readonly GameObject go;

        /// <summary>
        /// The mesh is built once, with rw: false, because a note is never edited afterwards.
        /// Erasing replaces the whole note. Parenting to the Model transform makes the note follow
        /// the model when it moves or scales.
        /// </summary>
        CloudNote(Color color, float scale, Vector3[] pts)
        {
            this.color = color;
            this.scale = scale;
            this.pts = pts;
            var mesh = new Mesh();
            go = SceneLoader.Get<NoteLines>().CreateRendererLine(mesh, color, SceneLoader.Get<Model>().transform);
            var renderer = new NoteLines.BrokenLineRenderer(mesh);
            renderer.AddBrokenLine(pts, scale);
            renderer.MakeMesh(rw: false);
        }

        /// <summary>
        /// Only the local objects are destroyed. Nothing is shared, so other viewers keep their
        /// copies.
        /// </summary>
        public static void ClearAllNotes()
        {
            foreach (var note in all_notes.Values)
                note.go.DestroyGameObject();
            all_notes.Clear();
        }

        /// <summary>
        /// An unknown key is ignored, so a repeated erase, or an erase of a note that never
        /// arrived, does nothing.
        /// </summary>
        static void Remove(string key)
        {
            if (all_notes.TryGetValue(key, out var note))
            {
                note.go.DestroyGameObject();
                all_notes.Remove(key);
            }
        }

        /// <summary>
        /// Outside multiplayer, the note stays local and nothing is sent.
        /// </summary>
        static void Share(string key, double[] values)
        {
            if (SceneLoader.Get<NetworkConn>().IsConnectedMultiplayer(out IMultiPlayerNetworking mpnet))
                mpnet.UpdateSharedData(key, values);
        }

        /// <summary>
        /// The note is stored locally before it is shared. Values are the 5 header values, then x,
        /// y, z for each point; 3 points give 5 + 9 = 14 values.
        /// </summary>
        static void AddNew(Color color, float scale, Vector3[] pts)
        {
            string key = SHARED_KEY + Guid.NewGuid().ToString("N");
            all_notes[key] = new CloudNote(color, scale, pts);
            var values = new List<double> { color.r, color.g, color.b, color.a, scale };
            foreach (var p in pts)
                values.AddRange(new double[] { p.x, p.y, p.z });
            Share(key, values.ToArray());
        }

        internal static void ReceiveSharedNote(string key, double[] values)
        {
            // Removing first makes a re-sent key replace the old note instead of leaving its
            // GameObject behind.
            Remove(key);
            if (values.Length < 11)    // erased (a note has at least two points)
                return;
            // Any trailing values that do not fill a triple are dropped. For example, 14 values
            // give (14 - 5) / 3 = 3 points.
            var pts = new Vector3[(values.Length - 5) / 3];
            for (int i = 0; i < pts.Length; i++)
                pts[i] = new Vector3((float)values[5 + 3 * i], (float)values[6 + 3 * i], (float)values[7 + 3 * i]);
            var color = new Color((float)values[0], (float)values[1], (float)values[2], (float)values[3]);
            all_notes[key] = new CloudNote(color, (float)values[4], pts);
        }

        /// <summary>
        /// t is clamped to [0, 1], so points past either end measure to that endpoint. A
        /// zero-length segment measures to a. Example: p = (2,1,0), a = origin, b = (1,0,0) gives t
        /// = 1 and distance 1.
        /// </summary>
        static float SegmentDistance(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float t = ab.sqrMagnitude > 0 ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude) : 0;
            return Vector3.Distance(p, a + t * ab);
        }


        public class NoteRecorder : T_Note.INoteRecorder
        {
            T_Note t_note;
            List<Vector3> recorded_points;
            Color drawing_color;
            Material drawing_material;
            T_Note.PositionGetter pos_getter;
            bool draw_straight_lines;

            public void StartRecording(T_Note t_note, Vector3 start_pt, Color color,
                                       T_Note.PositionGetter pos_getter, bool draw_straight_lines)
            {
                this.t_note = t_note;
                // the last point is the live tip, frozen once it is far enough from the previous one
                recorded_points = new List<Vector3> { start_pt, start_pt };
                drawing_color = color;
                drawing_material = SceneLoader.Get<NoteLines>().GetNoteMaterial(color);
                this.pos_getter = pos_getter;
                this.draw_straight_lines = draw_straight_lines;
            }

            public void Drag(Controller follow_ctrl)
            {
                // The tip is overwritten on every Drag. With straight lines no point is ever
                // added, so the line is just the start and the tip.
                int last = recorded_points.Count - 1;
                recorded_points[last] = (Vector3)pos_getter(follow_ctrl);
                float world_scale = SceneLoader.Get<Model>().transform.lossyScale.y;
                // The model-space distance is multiplied by the model's y scale before comparing
                // with the interval. Example: interval 0.01 at scale 2, with points 0.006 apart,
                // gives 0.012, so the tip is frozen and a new tip appended.
                if (!draw_straight_lines && Vector3.Distance(recorded_points[last], recorded_points[last - 1])
                                            * world_scale >= t_note.recordIntervalDistance)
                    recorded_points.Add(recorded_points[last]);

                // The preview is rebuilt from scratch on every Drag.
                var renderer = new NoteLines.BrokenLineRenderer(ToolBase.OverlayMesh(drawing_material));
                renderer.AddBrokenLine(recorded_points.ToArray(), 0);
                renderer.MakeMesh(true);
            }

            public void Accept()
            {
                // The scale is read at accept time; the preview used 0.
                AddNew(drawing_color, NoteLines.CurrentNoteScale, recorded_points.ToArray());
            }

            public void Cancel()
            {
                // the line being drawn is only an overlay of the current frame: nothing to remove
            }
        }


        /// <summary>
        /// Erases the segments of the session's notes that the controller passes near; what is
        /// left of each note stays as new notes.
        /// </summary>
        public class NoteEraser : T_Note.INoteRecorder
        {
            T_Note.PositionGetter pos_getter;
            /// <summary>
            /// Holds, per note, the indexes i of the marked segments pts[i]–pts[i+1]. Marks
            /// accumulate across Drag calls until Accept or Cancel.
            /// </summary>
            readonly Dictionary<CloudNote, HashSet<int>> erase_segments = new Dictionary<CloudNote, HashSet<int>>();

            public void StartRecording(T_Note t_note, Vector3 start_pt, Color color,
                                       T_Note.PositionGetter pos_getter, bool draw_straight_lines)
            {
                this.pos_getter = pos_getter;
            }

            public void Drag(Controller follow_ctrl)
            {
                Vector3d pos = pos_getter(follow_ctrl);
                double radius = SceneLoader.Get<Selection>().DistanceVertexMin();
                foreach (var note in all_notes.Values)
                {
                    // A note with n points has n - 1 segments.
                    for (int i = 0; i + 1 < note.pts.Length; i++)
                    {
                        if (SegmentDistance((Vector3)pos, note.pts[i], note.pts[i + 1]) > radius)
                            continue;
                        if (!erase_segments.TryGetValue(note, out var segments))
                            erase_segments[note] = segments = new HashSet<int>();
                        segments.Add(i);
                    }
                }

                var nlm = SceneLoader.Get<NoteLines>();
                var renderer = new NoteLines.BrokenLineRenderer(
                    ToolBase.OverlayMesh(nlm.GetNoteMaterial(NoteLines.DELETE_COLOR)));
                foreach (var kv in erase_segments)
                    foreach (int i in kv.Value)
                        renderer.AddBrokenLine(kv.Key.pts, kv.Key.scale, i);
                // MakeMesh is skipped while nothing is marked.
                if (!renderer.IsEmpty)
                    renderer.MakeMesh(true);
                ToolBase.OverlaySphereAtRadius(pos, radius);
            }

            public void Accept()
            {
                foreach (var kv in erase_segments)
                {
                    CloudNote note = kv.Key;
                    // Notes do not store their key, so the table is scanned by reference. A note
                    // replaced by ReceiveSharedNote is a new object, so the lookup finds no key.
                    string key = all_notes.FirstOrDefault(n => n.Value == note).Key;
                    if (key == null)
                        continue;    // replaced or erased meanwhile by another viewer
                    Remove(key);
                    // An empty array tells other viewers the note is gone, since it has fewer than
                    // 11 values.
                    Share(key, new double[0]);
                    // Each run of segments not erased becomes a new note; the last point ends the
                    // final run.
                    int run_start = 0;
                    // Example: 5 points with segment 1 erased. At i = 1, points 0 and 1 become a
                    // note and run_start becomes 2. At i = 4, points 2 to 4 become a note. A run
                    // with no whole segment produces nothing.
                    for (int i = 0; i < note.pts.Length; i++)
                    {
                        if (i < note.pts.Length - 1 && !kv.Value.Contains(i))
                            continue;
                        if (i > run_start)
                            AddNew(note.color, note.scale, note.pts.Skip(run_start).Take(i + 1 - run_start).ToArray());
                        run_start = i + 1;
                    }
                }
                // Cleared so the next stroke starts with no marks.
                erase_segments.Clear();
            }

            public void Cancel()
            {
                erase_segments.Clear();
            }
        }
    }
}
