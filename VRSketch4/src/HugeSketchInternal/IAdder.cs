using System.Collections.Generic;
using UnityEngine;

namespace HugeSketchInternal
{
    /// <summary>
    /// What HugeSketch asks of each of its big meshes' builders (AddRemoveFaces for faces,
    /// AddRemoveEdges for lines). Ids are the "id1" part of a geometry's huge-sketch ids; 0 is
    /// never a valid id. The background thread adds, removes and calls Done(); the main thread
    /// then applies the collected changes with MainThreadFlush.
    /// </summary>
    public interface IAdder
    {
        void Remove(int id);
        void HideTemporarily(int id);
        void UnhideAll();
        void SetAnimation(int id, byte anim);
        void Done();
        /// <summary>
        /// Applies what Done() prepared; nonempty and bounding_box are left unchanged when nothing
        /// was pending.
        /// </summary>
        void MainThreadFlush(Mesh mesh, ComputeBuffersUVQ cbs, ref bool nonempty, ref BVH.BBox bounding_box);
        void ExtractMeshMinimal(int id, List<Vector3> out_vectors, List<int> out_triangles, List<int> out_stems);
        string _Debug_AdderInfo(ref int nb_triangles);
    }
}

/// <summary>
/// MainThreadFlush with out results (false and an empty box when nothing was pending), as
/// HugeSketch calls it.
/// </summary>
public static class IAdderExtension
{
    public static void MainThreadFlush(this HugeSketchInternal.IAdder adder, Mesh mesh,
                                       HugeSketchInternal.ComputeBuffersUVQ cbs,
                                       out bool nonempty, out BVH.BBox bounding_box)
    {
        nonempty = false;
        bounding_box = default;
        adder.MainThreadFlush(mesh, cbs, ref nonempty, ref bounding_box);
    }
}
