using UnityEngine;

namespace HugeSketchInternal
{
    /// <summary>
    /// The per-vertex GPU buffers of one face mesh: compact vertices, packed normals, and the
    /// front and back texture coordinates (UVs) and q values (Qs), the back ones stored from index
    /// back_offset on.
    /// </summary>
    public class ComputeBuffersUVQ
    {
        public ComputeBuffer MCompactVertices;
        public ComputeBuffer MNormals;
        public ComputeBuffer UVs;
        public ComputeBuffer Qs;
        public int back_offset;

        public void Release()
        {
            MCompactVertices?.Release();
            MNormals?.Release();
            UVs?.Release();
            Qs?.Release();
            MCompactVertices = MNormals = UVs = Qs = null;
            back_offset = 0;
        }
    }
}
