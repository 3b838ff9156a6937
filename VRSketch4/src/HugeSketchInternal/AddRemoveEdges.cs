using System.Collections.Generic;
using UnityEngine;

namespace HugeSketchInternal
{
    /// <summary>
    /// The builder of one line mesh of the huge sketch. It keeps the edges added (ids from 1),
    /// applies removals at Done(), and reports the mesh's box and whether it holds any edge; it
    /// draws nothing.
    /// </summary>
    public class AddRemoveEdges : IAdder
    {
        struct Edge
        {
            public Vector3 v1, v2;
            public byte anim;
            public bool alive, hidden;
        }

        readonly List<Edge> edges = new List<Edge> { default };     // slot 0 is never an edge
        readonly List<int> free_ids = new List<int>();
        readonly List<int> removed = new List<int>();
        readonly List<int> hidden = new List<int>();
        int hidden_show_again;
        int alive_count;
        readonly List<(bool, BVH.BBox)> pending = new List<(bool, BVH.BBox)>();

        public int AddEdge(Vector3 v1, Vector3 v2)
        {
            var edge = new Edge { v1 = v1, v2 = v2, alive = true };
            int id;
            if (free_ids.Count > 0)
            {
                id = free_ids[free_ids.Count - 1];
                free_ids.RemoveAt(free_ids.Count - 1);
                edges[id] = edge;
            }
            else
            {
                id = edges.Count;
                edges.Add(edge);
            }
            alive_count++;
            return id;
        }

        /// <summary>
        /// Takes effect at the next Done().
        /// </summary>
        public void Remove(int id) => removed.Add(id);

        public void HideTemporarily(int id) => hidden.Add(id);

        /// <summary>
        /// The edges hidden so far are shown again at the next Done().
        /// </summary>
        public void UnhideAll() => hidden_show_again = hidden.Count;

        public void SetAnimation(int id, byte anim)
        {
            var e = edges[id];
            e.anim = anim;
            edges[id] = e;
        }

        void SetHidden(int id, bool value)
        {
            var e = edges[id];
            e.hidden = value;
            edges[id] = e;
        }

        public void Done()
        {
            foreach (int id in removed)
                if (id > 0 && id < edges.Count && edges[id].alive)
                {
                    edges[id] = default;
                    free_ids.Add(id);
                    alive_count--;
                }
            removed.Clear();

            for (int i = 0; i < hidden_show_again; i++)
                SetHidden(hidden[i], false);
            hidden.RemoveRange(0, hidden_show_again);
            hidden_show_again = 0;
            foreach (int id in hidden)
                SetHidden(id, true);

            var builder = new BVH.BBoxBuilder();
            foreach (var e in edges)
                if (e.alive)
                {
                    builder.Add(e.v1);
                    builder.Add(e.v2);
                }
            lock (pending)
                pending.Add((alive_count > 0, builder.GetBBox()));
        }

        public void MainThreadFlush(Mesh mesh, ComputeBuffersUVQ cbs, ref bool nonempty, ref BVH.BBox bounding_box)
        {
            lock (pending)
            {
                foreach (var (ne, box) in pending)
                {
                    nonempty = ne;
                    bounding_box = box;
                }
                pending.Clear();
            }
        }

        /// <summary>
        /// Appends the edge's two points and the line between them (to out_stems).
        /// </summary>
        public void ExtractMeshMinimal(int id, List<Vector3> out_vectors, List<int> out_triangles, List<int> out_stems)
        {
            var e = edges[id];
            out_stems.Add(out_vectors.Count);
            out_vectors.Add(e.v1);
            out_stems.Add(out_vectors.Count);
            out_vectors.Add(e.v2);
        }

        public string _Debug_AdderInfo(ref int nb_triangles) => $"{alive_count} edges";
    }
}
