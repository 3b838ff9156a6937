using UnityEngine;

namespace HugeSketchInternal
{
    /// <summary>
    /// Wraps one kernel of the huge sketch's compute shader: the per-mesh light-direction pass and
    /// the mesh re-extraction passes. Nothing runs on a GPU here: the light-direction pass is a
    /// renderer's and does nothing, and the re-extractions read back the data that the mesh's
    /// buffers hold.
    /// </summary>
    public class LightDirectionRecomputer
    {
        public struct ReextractedVertex
        {
            public Vector3 front_uvq, back_uvq;
        }

        public LightDirectionRecomputer(ComputeShader shader, string kernel_name)
        {
        }

        /// <summary>
        /// The shader's MRevLightDirection: the unit vector pointing towards the light, w = 0.
        /// </summary>
        public static Vector4 ComputeMRevLightDirection(Vector3 light_direction)
        {
            Vector3 rev = -light_direction.normalized;
            return new Vector4(rev.x, rev.y, rev.z, 0);
        }

        /// <summary>
        /// Resets the per-mesh "recomputed" flags for mesh_count meshes.
        /// </summary>
        public void ClearAnimFlagsBuffer(int mesh_count)
        {
        }

        /// <summary>
        /// The GPU pass that relights mesh_index's vertices for the light direction.
        /// </summary>
        public void Recompute(ComputeBuffersUVQ cbs, Vector3 light_direction, int mesh_index)
        {
        }

        static int VertexSlots(ComputeBuffersUVQ cbs) =>
            cbs != null && cbs.MNormals != null ? cbs.back_offset : 0;

        /// <summary>
        /// Per vertex slot, the front and back (u, v, q) stored in the buffers.
        /// </summary>
        public ReextractedVertex[] ReextractMesh(Mesh mesh, ComputeBuffersUVQ cbs)
        {
            int n = VertexSlots(cbs);
            var result = new ReextractedVertex[n];
            if (n == 0 || cbs.UVs == null || cbs.Qs == null)
                return result;
            var uvs = new Vector2[2 * n];
            var qs = new float[2 * n];
            cbs.UVs.GetData(uvs);
            cbs.Qs.GetData(qs);
            for (int i = 0; i < n; i++)
            {
                result[i].front_uvq = new Vector3(uvs[i].x, uvs[i].y, qs[i]);
                result[i].back_uvq = new Vector3(uvs[n + i].x, uvs[n + i].y, qs[n + i]);
            }
            return result;
        }

        /// <summary>
        /// Per vertex slot, the unit normal unpacked from the normals buffer (HugeSketch's packing:
        /// x + 0x800 in bits 0-11, the sign of z in bit 12, y in bits 20-31, |x|+|y|+|z| = 2044).
        /// </summary>
        public Vector3[] ReextractMesh2(ComputeBuffersUVQ cbs)
        {
            int n = VertexSlots(cbs);
            var result = new Vector3[n];
            if (n == 0)
                return result;
            var packed = new uint[n];
            cbs.MNormals.GetData(packed);
            for (int i = 0; i < n; i++)
            {
                uint p = packed[i];
                int x = (int)(p & 0xfff) - 0x800;
                int y = (int)p >> 20;
                int z = 2044 - Mathf.Abs(x) - Mathf.Abs(y);
                if ((p & (1u << 12)) != 0)
                    z = -z;
                result[i] = new Vector3(x, y, z).normalized;
            }
            return result;
        }
    }
}
