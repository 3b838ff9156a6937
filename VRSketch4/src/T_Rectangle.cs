using UnityEngine;

namespace VRSketch4
{
    /// <summary>
    /// The rectangle tool's edge colouring, which T_FreeHand uses for its plane marker.
    /// </summary>
    public static class T_Rectangle
    {
        /// <summary>
        /// The materials of the edges along a1 and along a2: the colour of the model axis each
        /// one follows, or gray when it follows none.
        /// </summary>
        public static void GetEdgeMaterials(Vector3d a1, Vector3d a2, out Material m1, out Material m2)
        {
            m1 = EdgeMaterial(a1);
            m2 = EdgeMaterial(a2);
        }

        static Material EdgeMaterial(Vector3d direction)
        {
            int bits = ToolBase.AlignmentOfEdge(direction, out int dim);
            return Selection.GetMaterial(Selection.COLOR_FOR_ALIGNMENT[dim == 1 ? bits : 0]);
        }
    }
}
