// Stand-in for BAPointCloudRenderer: loads a Potree 1.x cloud through an IPointCloudReader and keeps its points; draws nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using BAPointCloudRenderer.ObjectCreation;
using Newtonsoft.Json.Linq;
using UnityEngine;
using VRSketch4;

namespace BAPointCloudRenderer.CloudController
{
    /// <summary>Paths are relative to the cloud's folder, e.g. "cloud.js" or "data/r/r0.bin".</summary>
    public interface IPointCloudReader
    {
        byte[] ReadAllBytes(string path, bool ping_only = false);
        void GotData(string basepath, string path, byte[] rawdata);
    }

    public class DynamicPointCloudSet : MonoBehaviour
    {
        public bool moveCenterToTransformPosition = true;
        public uint pointBudget = 1000000;
        public uint cacheSizeInPoints = 1000000;
        public Camera userCamera;
    }

    /// <summary>
    /// From Start, reads the cloud on a background thread (a network reader blocks until the main thread
    /// hands it the data): cloud.js, the hierarchy (.hrc files), then the nodes' points (.bin files),
    /// coarse levels first, up to the set's point budget, into the ComputeBufMeshConfiguration beside it.
    /// </summary>
    public class PointCloudLoader : MonoBehaviour
    {
        public IPointCloudReader cloudReader;

        volatile bool stopped;

        static readonly Dictionary<string, int> attribute_sizes = new Dictionary<string, int> {
            { "POSITION_CARTESIAN", 12 }, { "COLOR_PACKED", 4 }, { "RGBA_PACKED", 4 }, { "RGB_PACKED", 3 },
            { "NORMAL_FLOATS", 12 }, { "NORMAL", 12 }, { "NORMAL_SPHEREMAPPED", 2 }, { "NORMAL_OCT16", 2 },
            { "INTENSITY", 2 }, { "CLASSIFICATION", 1 }, { "RETURN_NUMBER", 1 }, { "NUMBER_OF_RETURNS", 1 },
            { "SOURCE_ID", 2 }, { "GPS_TIME", 8 }, { "SPACING", 4 },
        };

        void Start()
        {
            var config = GetComponent<ComputeBufMeshConfiguration>();
            var set = GetComponent<DynamicPointCloudSet>();
            var reader = cloudReader;
            bool center = set == null || set.moveCenterToTransformPosition;
            long budget = set == null ? long.MaxValue : set.pointBudget;
            new Thread(() => {
                try
                {
                    Load(reader, config, center, budget);
                }
                catch (Exception e)
                {
                    Debug.LogError("Point cloud not loaded: " + e.Message);
                }
            }) { IsBackground = true, Name = "PointCloudLoader" }.Start();
        }

        void OnDestroy()
        {
            stopped = true;
        }

        void Load(IPointCloudReader reader, ComputeBufMeshConfiguration config, bool center, long budget)
        {
            var meta = JObject.Parse(Encoding.UTF8.GetString(reader.ReadAllBytes("cloud.js")));
            string octree_dir = (string)meta["octreeDir"] ?? "data";
            int step = (int?)meta["hierarchyStepSize"] ?? 5;
            double scale = (double)meta["scale"];
            var bb = meta["boundingBox"];
            double[] bmin = { (double)bb["lx"], (double)bb["ly"], (double)bb["lz"] };
            double[] bsize = { (double)bb["ux"] - bmin[0], (double)bb["uy"] - bmin[1], (double)bb["uz"] - bmin[2] };
            var attributes = meta["pointAttributes"].Select(a => (string)a).ToList();
            if (attributes[0] != "POSITION_CARTESIAN")
                throw new FormatException("pointAttributes must start with POSITION_CARTESIAN");
            int record = attributes.Sum(a => attribute_sizes[a]);
            // Potree is z-up, the engine y-up: (x, y, z) becomes (x, z, y), around the box's center if asked.
            var shift = center ? new Vector3((float)(bmin[0] + bsize[0] / 2), (float)(bmin[2] + bsize[2] / 2), (float)(bmin[1] + bsize[1] / 2)) : Vector3.zero;

            // Node "r" is the root, "r3" its child in octant 3 (bit 4: upper x, 2: upper y, 1: upper z), and so
            // on. Each hierarchy file lists `step` levels below its node, breadth first, 5 bytes a node: the
            // mask of its children and its point count (unused here).
            string NodePath(string name)
            {
                var path = new StringBuilder(octree_dir).Append("/r");
                for (int i = 1; i + step <= name.Length; i += step)
                    path.Append('/').Append(name, i, step);
                return path.Append('/').Append(name).ToString();
            }
            var nodes = new List<string> { "r" };
            var hierarchy_roots = new Queue<string>();
            hierarchy_roots.Enqueue("r");
            while (hierarchy_roots.Count > 0 && !stopped)
            {
                string root = hierarchy_roots.Dequeue();
                byte[] hrc = reader.ReadAllBytes(NodePath(root) + ".hrc");
                var queue = new Queue<(string name, int mask)>();
                queue.Enqueue((root, hrc[0]));
                int offset = 5;
                while (queue.Count > 0)
                {
                    var (name, mask) = queue.Dequeue();
                    for (int i = 0; i < 8 && offset + 5 <= hrc.Length; i++)
                    {
                        if ((mask & (1 << i)) == 0)
                            continue;
                        string child = name + i;
                        int child_mask = hrc[offset];
                        offset += 5;
                        nodes.Add(child);
                        if (child.Length - root.Length < step)
                            queue.Enqueue((child, child_mask));
                        else if (child_mask != 0)
                            hierarchy_roots.Enqueue(child);
                    }
                }
            }

            nodes = nodes.OrderBy(n => n.Length).ToList();
            long total = 0;
            for (int k = 0; k < nodes.Count && total < budget && !stopped; k++)
            {
                if (k + 1 < nodes.Count)
                    reader.ReadAllBytes(NodePath(nodes[k + 1]) + ".bin", ping_only: true);
                byte[] bin = reader.ReadAllBytes(NodePath(nodes[k]) + ".bin");
                // Positions are integers in units of `scale` from the node's box corner.
                double[] nmin = (double[])bmin.Clone(), nsize = (double[])bsize.Clone();
                foreach (char c in nodes[k].Substring(1))
                {
                    for (int axis = 0; axis < 3; axis++)
                    {
                        nsize[axis] /= 2;
                        if (((c - '0') & (4 >> axis)) != 0)
                            nmin[axis] += nsize[axis];
                    }
                }
                int count = (int)Math.Min(bin.Length / record, budget - total);
                var points = new Vector3[count];
                for (int i = 0; i < count; i++)
                {
                    double x = BitConverter.ToUInt32(bin, i * record) * scale + nmin[0];
                    double y = BitConverter.ToUInt32(bin, i * record + 4) * scale + nmin[1];
                    double z = BitConverter.ToUInt32(bin, i * record + 8) * scale + nmin[2];
                    points[i] = new Vector3((float)x, (float)z, (float)y) - shift;
                }
                config.AddPoints(points);
                total += count;
            }
        }
    }
}

namespace BAPointCloudRenderer.ObjectCreation
{
    /// <summary>
    /// Holds the loaded points, in the object's local space, and whether each is shown. Points loaded later
    /// start as PointsAreVisibleByDefault says. Safe to call from any thread.
    /// </summary>
    public class ComputeBufMeshConfiguration : MonoBehaviour
    {
        public float pointRadius = 5;

        public bool PointsAreVisibleByDefault { get; private set; } = true;

        readonly List<Vector3> positions = new List<Vector3>();
        readonly List<bool> visible = new List<bool>();

        internal void AddPoints(Vector3[] points)
        {
            lock (positions)
            {
                positions.AddRange(points);
                visible.AddRange(Enumerable.Repeat(PointsAreVisibleByDefault, points.Length));
            }
        }

        /// <summary>
        /// Hides the points inside a box given in the parent's (the model's) space (its center and
        /// three orthogonal half-axes). A flat box hides nothing.
        /// </summary>
        public void HidePointsInBounds(NotAlignedBounds bounds)
        {
            Vector3 center = bounds.center;
            Vector3[] axes = { bounds.dx, bounds.dy, bounds.dz };
            if (axes.Any(a => a.sqrMagnitude == 0))
                return;
            Matrix4x4 to_parent = Matrix4x4.TRS(transform.localPosition, transform.localRotation, transform.localScale);
            lock (positions)
            {
                for (int i = 0; i < positions.Count; i++)
                {
                    Vector3 d = to_parent.MultiplyPoint3x4(positions[i]) - center;
                    if (axes.All(a => Mathf.Abs(Vector3.Dot(d, a)) <= a.sqrMagnitude))
                        visible[i] = false;
                }
            }
        }

        public void InvertAllPoints()
        {
            lock (positions)
            {
                PointsAreVisibleByDefault = !PointsAreVisibleByDefault;
                for (int i = 0; i < visible.Count; i++)
                    visible[i] = !visible[i];
            }
        }

        public void ShowAllPoints()
        {
            lock (positions)
            {
                PointsAreVisibleByDefault = true;
                for (int i = 0; i < visible.Count; i++)
                    visible[i] = true;
            }
        }
    }
}
