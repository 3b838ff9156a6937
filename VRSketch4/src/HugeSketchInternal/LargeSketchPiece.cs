using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace HugeSketchInternal
{
    /// <summary>
    /// All triangles of one material, extracted from the face meshes: a plain indexed mesh with a
    /// normal and a texture (u, v, q) per vertex. Vertices are looked up by the caller's key, so
    /// shared corners are stored once.
    /// </summary>
    public class LargeSketchPiece : HugeSketch.ILargeSketchPiece
    {
        readonly HugeSketch.HSMaterial hsmat;
        readonly Dictionary<int, int> by_key = new Dictionary<int, int>();
        readonly List<Vector3> positions = new List<Vector3>();
        readonly List<Vector3> normals = new List<Vector3>();
        readonly List<Vector3> uvqs = new List<Vector3>();
        readonly List<int> triangles = new List<int>();

        public LargeSketchPiece(HugeSketch.HSMaterial hsmat)
        {
            this.hsmat = hsmat;
        }

        public HugeSketch.HSMaterial GetHSMaterial() => hsmat;

        public bool TryGetVertex(int key, out int index) => by_key.TryGetValue(key, out index);

        public int AddVertex(int key, Vector3 position, Vector3 normal, Vector3 uvq)
        {
            int index = positions.Count;
            positions.Add(position);
            normals.Add(normal);
            uvqs.Add(uvq);
            by_key[key] = index;
            return index;
        }

        public void AddTriangle(int v1, int v2, int v3)
        {
            triangles.Add(v1);
            triangles.Add(v2);
            triangles.Add(v3);
        }

        /// <summary>
        /// Writes the piece in the record format that HugeSketch.LoadLargeSketchMesh reads:
        /// vertices (0x103), normals (0x203), uvq (0x303), triangles (0x810), then a 0 tag.
        /// </summary>
        public void DumpVisibleFaces(BinaryWriter bw)
        {
            void WriteVectors(int tag, List<Vector3> list)
            {
                bw.Write(tag);
                bw.Write(list.Count);
                foreach (var v in list)
                {
                    bw.Write(v.x);
                    bw.Write(v.y);
                    bw.Write(v.z);
                }
            }
            WriteVectors(0x103, positions);
            WriteVectors(0x203, normals);
            WriteVectors(0x303, uvqs);
            bw.Write(0x810);
            bw.Write(triangles.Count);
            foreach (int t in triangles)
                bw.Write(t);
            bw.Write(0);
        }
    }
}
