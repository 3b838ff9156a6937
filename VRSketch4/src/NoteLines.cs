using System;
using System.Collections.Generic;
using UnityEngine;

namespace VRSketch4
{
    /// <summary>
    /// The 3D notes: hand-drawn polylines in model coordinates, each with a key, a colour, a tag
    /// (layer) and a width scale. The Plug sends them all ("notes") or the changes ("notes_delta":
    /// a note replaces the one with its key, a note of no point removes it); the points follow in
    /// the raw data as the CAD host's float triples. A note drawn here is shown at once (AddNewNoteLine)
    /// and hidden if it can't be sent. The notes of one colour are drawn as one mesh under the
    /// model, rebuilt when they change.
    /// </summary>
    public class NoteLines : MonoBehaviour
    {
        public Material materialPrefab;

        /// <summary>The colour of the segments about to be erased.</summary>
        public static readonly Color DELETE_COLOR = new Color(0.15f, 0.15f, 0.15f, 0.6f);

        /// <summary>Note lines are drawn this wide in the world, at the scale they were drawn at.</summary>
        internal const float BASE_WIDTH = 0.004f;

        class ColorLines
        {
            internal GameObject go;
            internal Mesh mesh;
            internal bool dirty;
        }

        readonly Dictionary<int, QNoteLine> lines = new Dictionary<int, QNoteLine>();
        readonly Dictionary<uint, ColorLines> by_color = new Dictionary<uint, ColorLines>();
        readonly System.Random random = new System.Random();
        MaterialCache material_cache;

        /// <summary>The width scale of a note drawn now: the same width in the world whatever
        /// the model's scale.</summary>
        public static float CurrentNoteScale => 1f / SceneLoader.Get<Model>().transform.lossyScale.y;

        public Material GetNoteMaterial(Color color)
        {
            if (material_cache == null)
                material_cache = new MaterialCache(materialPrefab);
            return material_cache.Get(color);
        }

        public GameObject CreateRendererLine(Mesh mesh, Color color, Transform parent)
        {
            var go = new GameObject("Note Line");
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = GetNoteMaterial(color);
            return go;
        }

        public void ClearNoteLines()
        {
            lines.Clear();
            foreach (var cl in by_color.Values)
            {
                cl.go.DestroyGameObject();
                cl.mesh.DestroyMesh();
            }
            by_color.Clear();
        }

        public void SetNoteLines(QNoteLine[] notes, byte[] rawdata)
        {
            ClearNoteLines();
            SetNoteLinesDelta(notes, rawdata);
        }

        public void SetNoteLinesDelta(QCommand command, byte[] rawdata)
        {
            SetNoteLinesDelta(command.notes, rawdata);
        }

        void SetNoteLinesDelta(QNoteLine[] notes, byte[] rawdata)
        {
            if (notes == null)
                return;
            int pos = 0;
            foreach (var qnl in notes)
            {
                if (lines.TryGetValue(qnl.key, out var old))
                    HideNoteLine(old);
                if (qnl.n <= 0)
                    continue;
                qnl.pts = new Vector3[qnl.n];
                for (int i = 0; i < qnl.n; i++, pos += 12)
                    qnl.pts[i] = QCommand.Vec3Float(BitConverter.ToSingle(rawdata, pos),
                                                    BitConverter.ToSingle(rawdata, pos + 4),
                                                    BitConverter.ToSingle(rawdata, pos + 8));
                Show(qnl);
            }
        }

        public QNoteLine AddNewNoteLine(uint color, Vector3[] pts, string layer, float scale)
        {
            int key;
            do
                key = random.Next(1, int.MaxValue);
            while (lines.ContainsKey(key));
            var qnl = new QNoteLine { key = key, color = color, newlayer = layer, scale = scale, n = pts.Length, pts = pts };
            Show(qnl);
            return qnl;
        }

        public void HideNoteLine(QNoteLine qnl)
        {
            if (lines.TryGetValue(qnl.key, out var shown) && shown == qnl)
            {
                lines.Remove(qnl.key);
                Colored(qnl.color).dirty = true;
            }
            qnl._render_broken_line = null;
        }

        public bool FetchQNoteLine(int key, out QNoteLine qnl)
        {
            return lines.TryGetValue(key, out qnl);
        }

        /// <summary>Points as the Plug takes them: the CAD host's (x, y, z) float triples, in inches.</summary>
        public static float[] Vec3aFloat(QNoteLine qnl)
        {
            var pts = qnl.pts ?? new Vector3[0];
            var result = new float[pts.Length * 3];
            float inv = (float)(1 / QCommand.SCALE);
            for (int i = 0; i < pts.Length; i++)
            {
                result[i * 3] = pts[i].x * inv;
                result[i * 3 + 1] = pts[i].z * inv;
                result[i * 3 + 2] = pts[i].y * inv;
            }
            return result;
        }

        /// <summary>Calls 'found' for each segment of a shown note within 'radius' of 'position',
        /// with its squared distance.</summary>
        public void HoverOverSegments(Vector3d position, double radius, Action<NodeLinePoint, float> found)
        {
            float r2 = (float)(radius * radius);
            Vector3 p = position;
            foreach (var qnl in new List<QNoteLine>(lines.Values))
                for (int i = 0; i + 1 < qnl.pts.Length; i++)
                {
                    float d2 = (ClosestOnSegment(p, qnl.pts[i], qnl.pts[i + 1]) - p).sqrMagnitude;
                    if (d2 <= r2)
                        found(new NodeLinePoint(qnl.key, i, qnl.pts[i], qnl.pts[i + 1]), d2);
                }
        }

        /// <summary>The closest point of the shown notes, if one is within 'distance'.</summary>
        public bool HoverOverNodeLine(Vector3d position, double distance, out Vector3d closest)
        {
            Vector3 p = position;
            float best = (float)(distance * distance);
            bool any = false;
            closest = position;
            foreach (var qnl in lines.Values)
                for (int i = 0; i + 1 < qnl.pts.Length; i++)
                {
                    Vector3 c = ClosestOnSegment(p, qnl.pts[i], qnl.pts[i + 1]);
                    float d2 = (c - p).sqrMagnitude;
                    if (d2 <= best)
                    {
                        best = d2;
                        closest = c;
                        any = true;
                    }
                }
            return any;
        }

        static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float len2 = ab.sqrMagnitude;
            if (len2 < 1e-20f)
                return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len2);
        }

        void Show(QNoteLine qnl)
        {
            lines[qnl.key] = qnl;
            Colored(qnl.color).dirty = true;
        }

        ColorLines Colored(uint color)
        {
            if (!by_color.TryGetValue(color, out var cl))
            {
                cl = new ColorLines { mesh = new Mesh() };
                cl.go = CreateRendererLine(cl.mesh, QCommand.ColRGB(color), SceneLoader.Get<Model>().transform);
                by_color[color] = cl;
            }
            return cl;
        }

        void LateUpdate()
        {
            foreach (var kv in by_color)
            {
                if (!kv.Value.dirty)
                    continue;
                kv.Value.dirty = false;
                var renderer = new BrokenLineRenderer(kv.Value.mesh);
                foreach (var qnl in lines.Values)
                    if (qnl.color == kv.Key)
                    {
                        qnl._render_broken_line = renderer;
                        qnl._render_first_index = renderer.AddBrokenLine(qnl.pts, qnl.scale);
                    }
                renderer.MakeMesh(rw: false);
            }
        }

        /// <summary>
        /// Builds a mesh of polylines for the note shader, which widens each segment into a band
        /// facing the viewer: each segment gives 4 vertices (its ends, twice), uv = (side -1 or
        /// +1, width), uv2 = the segment's other end, and two triangles.
        /// </summary>
        public class BrokenLineRenderer
        {
            readonly Mesh mesh;
            readonly List<Vector3> vertices = new List<Vector3>();
            readonly List<Vector2> uv = new List<Vector2>();
            readonly List<Vector3> uv2 = new List<Vector3>();
            readonly List<int> triangles = new List<int>();

            public BrokenLineRenderer(Mesh mesh)
            {
                this.mesh = mesh;
            }

            public bool IsEmpty => triangles.Count == 0;

            /// <summary>
            /// Adds the segments of 'pts' (only the one starting at 'only_segment' if given), with
            /// the note's width scale (0: the current one). Returns the index of its first vertex.
            /// </summary>
            public int AddBrokenLine(Vector3[] pts, float scale, int only_segment = -1)
            {
                int first = vertices.Count;
                float width = BASE_WIDTH * (scale != 0 ? scale : CurrentNoteScale);
                int start = only_segment >= 0 ? only_segment : 0;
                int end = only_segment >= 0 ? Math.Min(only_segment + 1, pts.Length - 1) : pts.Length - 1;
                for (int i = start; i < end; i++)
                {
                    int v = vertices.Count;
                    vertices.Add(pts[i]); uv.Add(new Vector2(-1, width)); uv2.Add(pts[i + 1]);
                    vertices.Add(pts[i]); uv.Add(new Vector2(+1, width)); uv2.Add(pts[i + 1]);
                    vertices.Add(pts[i + 1]); uv.Add(new Vector2(+1, width)); uv2.Add(pts[i]);
                    vertices.Add(pts[i + 1]); uv.Add(new Vector2(-1, width)); uv2.Add(pts[i]);
                    triangles.Add(v); triangles.Add(v + 1); triangles.Add(v + 2);
                    triangles.Add(v); triangles.Add(v + 2); triangles.Add(v + 3);
                }
                return first;
            }

            /// <summary>rw: the mesh stays readable (it is read back, e.g. to be serialized).</summary>
            public void MakeMesh(bool rw)
            {
                mesh.Clear();
                MeshMaker.SetVerticesAndIndexFormat(mesh, vertices);
                mesh.SetUVs(0, uv);
                mesh.SetUVs(1, uv2);
                mesh.SetTriangles(triangles, 0);
                mesh.RecalculateBounds();
                mesh.UploadMeshData(!rw);
            }

            /// <summary>The polylines of a mesh made here, as line segments (2 indices each).</summary>
            public static void GetSkeletonLine(Mesh mesh, out Vector3[] vertices, out int[] triangles)
            {
                Vector3[] v = mesh.vertices;
                int segments = v.Length / 4;
                vertices = new Vector3[segments * 2];
                triangles = new int[segments * 2];
                for (int s = 0; s < segments; s++)
                {
                    vertices[2 * s] = v[4 * s];
                    vertices[2 * s + 1] = v[4 * s + 2];
                    triangles[2 * s] = 2 * s;
                    triangles[2 * s + 1] = 2 * s + 1;
                }
            }
        }

        /// <summary>One segment of a shown note: the note's key, its index and its two ends.</summary>
        public struct NodeLinePoint : IEquatable<NodeLinePoint>
        {
            public readonly int line_key;
            readonly int index;
            readonly Vector3 p1, p2;

            public NodeLinePoint(int line_key, int index, Vector3 p1, Vector3 p2)
            {
                this.line_key = line_key;
                this.index = index;
                this.p1 = p1;
                this.p2 = p2;
            }

            public void GetSegment(out Vector3 p1, out Vector3 p2)
            {
                p1 = this.p1;
                p2 = this.p2;
            }

            /// <summary>The segment's index in the note as it is now, if the note still has it.</summary>
            public bool TryGetSegmentIndexInside(QNoteLine qnl, out int segment_index)
            {
                var pts = qnl.pts;
                if (index + 1 < pts.Length && pts[index] == p1 && pts[index + 1] == p2)
                {
                    segment_index = index;
                    return true;
                }
                for (int i = 0; i + 1 < pts.Length; i++)
                    if (pts[i] == p1 && pts[i + 1] == p2)
                    {
                        segment_index = i;
                        return true;
                    }
                segment_index = -1;
                return false;
            }

            public bool Equals(NodeLinePoint other) =>
                line_key == other.line_key && index == other.index && p1 == other.p1 && p2 == other.p2;
            public override bool Equals(object obj) => obj is NodeLinePoint other && Equals(other);
            public override int GetHashCode() => line_key * 31 + index;
        }
    }
}
