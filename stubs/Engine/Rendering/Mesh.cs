// Stand-in for the Unity engine (UnityEngine.Mesh and its UnityEngine.Rendering types): keeps what is set, draws nothing.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public sealed class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0];
        Vector3[] _normals = new Vector3[0];
        Color[] _colors = new Color[0];
        readonly Vector4[][] _uvs = new Vector4[8][];
        int[] _ib = new int[0];   // one index buffer; submeshes are ranges of it, as in the engine
        readonly List<SubMeshDescriptor> _subs = new List<SubMeshDescriptor> { new SubMeshDescriptor() };

        public Mesh() { }

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public GraphicsBuffer.Target indexBufferTarget { get; set; } = GraphicsBuffer.Target.Index;
        public Bounds bounds { get; set; }
        public bool isReadable { get; private set; } = true;
        public int vertexCount => _vertices.Length;

        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set { _vertices = Copy(value); RecalculateBounds(); }
        }
        public Vector3[] normals { get => (Vector3[])_normals.Clone(); set => _normals = Copy(value); }
        public Color[] colors { get => (Color[])_colors.Clone(); set => _colors = Copy(value); }
        public Vector2[] uv { get => GetUV2(0); set => SetUVs(0, value); }
        public Vector2[] uv2 { get => GetUV2(1); set => SetUVs(1, value); }
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                for (int i = 0; i < _subs.Count; i++)
                    all.AddRange(GetTriangles(i));
                return all.ToArray();
            }
            set { subMeshCount = 1; SetTriangles(value, 0); }
        }

        static T[] Copy<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();

        Vector2[] GetUV2(int ch)
        {
            var src = _uvs[ch] ?? new Vector4[0];
            var r = new Vector2[src.Length];
            for (int i = 0; i < src.Length; i++)
                r[i] = new Vector2(src[i].x, src[i].y);
            return r;
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;
        public void SetNormals(List<Vector3> inNormals) => _normals = inNormals.ToArray();
        public void SetNormals(Vector3[] inNormals) => normals = inNormals;
        public void SetUVs(int channel, Vector2[] uvs) => _uvs[channel] = Array.ConvertAll(uvs ?? new Vector2[0], v => new Vector4(v.x, v.y, 0f, 0f));
        public void SetUVs(int channel, Vector3[] uvs) => _uvs[channel] = Array.ConvertAll(uvs ?? new Vector3[0], v => new Vector4(v.x, v.y, v.z, 0f));
        public void SetUVs(int channel, Vector4[] uvs) => _uvs[channel] = Copy(uvs);
        public void SetUVs(int channel, List<Vector2> uvs) => SetUVs(channel, uvs.ToArray());
        public void SetUVs(int channel, List<Vector3> uvs) => SetUVs(channel, uvs.ToArray());
        public void SetUVs(int channel, List<Vector4> uvs) => SetUVs(channel, uvs.ToArray());

        public int subMeshCount
        {
            get => _subs.Count;
            set
            {
                while (_subs.Count > value)
                    _subs.RemoveAt(_subs.Count - 1);
                while (_subs.Count < value)
                    _subs.Add(new SubMeshDescriptor(_ib.Length, 0));
            }
        }

        public SubMeshDescriptor GetSubMesh(int index) => _subs[index];
        public MeshTopology GetTopology(int submesh) => _subs[submesh].topology;

        public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            if (index >= _subs.Count)
                subMeshCount = index + 1;
            _subs[index] = desc;
            if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0)
                RecalculateBounds();
        }

        public int[] GetIndices(int submesh, bool applyBaseVertex = true)
        {
            var d = _subs[submesh];
            var r = new int[d.indexCount];
            for (int i = 0; i < r.Length; i++)
                r[i] = _ib[d.indexStart + i] + (applyBaseVertex ? d.baseVertex : 0);
            return r;
        }

        public int[] GetTriangles(int submesh, bool applyBaseVertex = true)
        {
            int[] idx = GetIndices(submesh, applyBaseVertex);
            switch (_subs[submesh].topology)
            {
                case MeshTopology.Triangles:
                    return idx;
                case MeshTopology.Quads:
                    var r = new List<int>();
                    for (int i = 0; i + 3 < idx.Length; i += 4)
                        r.AddRange(new[] { idx[i], idx[i + 1], idx[i + 2], idx[i], idx[i + 2], idx[i + 3] });
                    return r.ToArray();
                default:
                    return new int[0];
            }
        }

        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            if (submesh >= _subs.Count)
                subMeshCount = submesh + 1;
            var parts = new int[_subs.Count][];
            for (int i = 0; i < parts.Length; i++)
                parts[i] = i == submesh ? (int[])indices.Clone() : GetIndices(i, false);
            var ib = new List<int>();
            for (int i = 0; i < parts.Length; i++)
            {
                var d = _subs[i];
                d.indexStart = ib.Count;
                d.indexCount = parts[i].Length;
                if (i == submesh)
                {
                    d.topology = topology;
                    d.baseVertex = baseVertex;
                    d.firstVertex = 0;
                    d.vertexCount = _vertices.Length;
                }
                _subs[i] = d;
                ib.AddRange(parts[i]);
            }
            _ib = ib.ToArray();
            if (calculateBounds)
                RecalculateBounds();
        }
        public void SetIndices(List<int> indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0) =>
            SetIndices(indices.ToArray(), topology, submesh, calculateBounds, baseVertex);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true, int baseVertex = 0) =>
            SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true, int baseVertex = 0) =>
            SetIndices(triangles.ToArray(), MeshTopology.Triangles, submesh, calculateBounds, baseVertex);

        public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes)
        {
            // The attribute list is ignored: only positions and normals are resized, unlike Unity,
            // where this sets the vertex layout and the size of every stream.
            Array.Resize(ref _vertices, vertexCount);
            Array.Resize(ref _normals, vertexCount);
        }

        public void SetIndexBufferParams(int indexCount, IndexFormat format)
        {
            indexFormat = format;
            Array.Resize(ref _ib, indexCount);
        }

        // Offsets and counts are in elements of T, as in the engine; the bytes are read as 16- or 32-bit indices.
        public void SetIndexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count,
            MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            int es = Marshal.SizeOf(typeof(T));
            var bytes = new byte[count * es];
            RawData.ToBytes(data, dataStart, count, bytes, 0);
            int isz = indexFormat == IndexFormat.UInt16 ? 2 : 4;
            int first = meshBufferStart * es / isz, n = bytes.Length / isz;
            if (first + n > _ib.Length)
                Array.Resize(ref _ib, first + n);
            for (int i = 0; i < n; i++)
                _ib[first + i] = isz == 2 ? BitConverter.ToUInt16(bytes, i * 2) : BitConverter.ToInt32(bytes, i * 4);
        }

        public GraphicsBuffer GetIndexBuffer()
        {
            // Each call makes a new buffer with a 4-byte stride holding a copy of the indices,
            // unlike Unity, where the stride follows indexFormat (2 bytes for UInt16) and the
            // buffer refers to the mesh's own index data.
            var gb = new GraphicsBuffer(indexBufferTarget, Math.Max(_ib.Length, 1), 4);
            gb.SetData(_ib);
            return gb;
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0)
            {
                bounds = new Bounds();
                return;
            }
            Vector3 mn = _vertices[0], mx = _vertices[0];
            foreach (var v in _vertices)
            {
                mn = Vector3.Min(mn, v);
                mx = Vector3.Max(mx, v);
            }
            bounds = new Bounds((mn + mx) * 0.5f, mx - mn);
        }

        // Area-weighted face normals summed per vertex, over the triangle submeshes.
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            for (int s = 0; s < _subs.Count; s++)
            {
                int[] t = GetTriangles(s);
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 a = _vertices[t[i]], b = _vertices[t[i + 1]], c = _vertices[t[i + 2]];
                    Vector3 f = Vector3.Cross(b - a, c - a);
                    n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
                }
            }
            for (int i = 0; i < n.Length; i++)
                n[i] = n[i].normalized;
            _normals = n;
        }

        public void Clear(bool keepVertexLayout = true)
        {
            _vertices = new Vector3[0];
            _normals = new Vector3[0];
            _colors = new Color[0];
            Array.Clear(_uvs, 0, _uvs.Length);
            _ib = new int[0];
            _subs.Clear();
            _subs.Add(new SubMeshDescriptor());
            bounds = new Bounds();
        }

        /// <summary>
        /// Only the flag changes here; the arrays stay and the getters still return them, unlike
        /// Unity, where the CPU copy is freed and reading it afterwards fails.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }

        internal Mesh CloneMesh()
        {
            var m = new Mesh { name = name + " Instance", indexFormat = indexFormat, bounds = bounds };
            m._vertices = Copy(_vertices);
            m._normals = Copy(_normals);
            m._colors = Copy(_colors);
            for (int i = 0; i < _uvs.Length; i++)
                m._uvs[i] = _uvs[i] == null ? null : Copy(_uvs[i]);
            m._ib = Copy(_ib);
            m._subs.Clear();
            m._subs.AddRange(_subs);
            return m;
        }
    }

    // Byte copies between arrays of blittable structs, for meshes and GPU buffers.
    static class RawData
    {
        public static int ElementSize(Array a) => Marshal.SizeOf(a.GetType().GetElementType());

        public static void ToBytes(Array src, int start, int count, byte[] dst, int dstOffset)
        {
            int es = ElementSize(src);
            var h = GCHandle.Alloc(src, GCHandleType.Pinned);
            try { Marshal.Copy(h.AddrOfPinnedObject() + start * es, dst, dstOffset, count * es); }
            finally { h.Free(); }
        }

        public static void FromBytes(byte[] src, int srcOffset, Array dst, int start, int count)
        {
            int es = ElementSize(dst);
            var h = GCHandle.Alloc(dst, GCHandleType.Pinned);
            try { Marshal.Copy(src, srcOffset, h.AddrOfPinnedObject() + start * es, count * es); }
            finally { h.Free(); }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }

    [Flags]
    public enum MeshUpdateFlags
    {
        Default = 0, DontValidateIndices = 1, DontResetBoneBounds = 2, DontNotifyMeshUsers = 4, DontRecalculateBounds = 8
    }

    public enum VertexAttribute { Position, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3 }
    public enum VertexAttributeFormat { Float32, Float16, UNorm8, SNorm8, UNorm16, SNorm16, UInt8, SInt8, UInt16, SInt16, UInt32, SInt32 }

    public struct VertexAttributeDescriptor
    {
        public VertexAttribute attribute { get; set; }
        public VertexAttributeFormat format { get; set; }
        public int dimension { get; set; }
        public int stream { get; set; }

        public VertexAttributeDescriptor(VertexAttribute attribute = VertexAttribute.Position,
            VertexAttributeFormat format = VertexAttributeFormat.Float32, int dimension = 3, int stream = 0)
        {
            this.attribute = attribute; this.format = format; this.dimension = dimension; this.stream = stream;
        }
    }

    public struct SubMeshDescriptor
    {
        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public MeshTopology topology { get; set; }
        public int baseVertex { get; set; }
        public int firstVertex { get; set; }
        public int vertexCount { get; set; }
        public Bounds bounds { get; set; }

        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles)
        {
            this.indexStart = indexStart; this.indexCount = indexCount; this.topology = topology;
            baseVertex = 0; firstVertex = 0; vertexCount = 0; bounds = new Bounds();
        }
    }
}
