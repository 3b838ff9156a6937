/*
 * Keeps a list of triangles, filled by Add after StartAdding, that can be copied into a blinking
 * overlay after an operation is sent, and written or read as a material, a count and three points
 * per triangle; the selection variant only changes which standard material CheckInstancedMaterial
 * falls back to.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VRSketch4
{
    /// <summary>
    /// A set of triangles, in model coordinates.
    /// </summary>
    public class O_InstancedFaces : O_Instanced
    {
        public struct Triangle
        {
            public Vector3 a, b, c;
        }

        protected List<Triangle> triangles = new List<Triangle>();


        public override void StartAdding()
        {
            triangles.Clear();
        }

        public void Add(Vector3 a, Vector3 b, Vector3 c)
        {
            triangles.Add(new Triangle { a = a, b = b, c = c });
        }

        internal override void DuplicateToBlinkAfterAccept(OverlayList ovlist, ExecuteOp execute_op)
        {
            // The copy comes from the same list with this overlay as prefab and is cleared first,
            // since a reused instance may still hold an earlier frame's triangles.
            var copy = ovlist.NextOverlay(this);
            copy.StartAdding();
            copy.triangles.AddRange(triangles);
            copy.material = execute_op.GetBlinkMat(MeshTopology.Triangles, overlay_for_removal);
        }

        internal override void SerializeOverlay(ISerialization ser)
        {
            ser.AddPlainOrSilhouetteMat(material);
            // The count is sent as a float and read back by NextInt in DeserializeOverlay.
            ser.Add((float)triangles.Count);
            foreach (var t in triangles)
            {
                ser.Add(t.a);
                ser.Add(t.b);
                ser.Add(t.c);
            }
        }

        internal override void DeserializeOverlay(IDeserialization deser, Vector3 scale)
        {
            material = deser.NextPlainOrSilhouetteMat();
            StartAdding();
            int count = deser.NextInt();
            for (int i = 0; i < count; i++)
                triangles.Add(new Triangle { a = deser.NextVector3(), b = deser.NextVector3(), c = deser.NextVector3() });
        }
    }

    /// <summary>
    /// Faces of the selection, with the selected-face material of their colour.
    /// </summary>
    public class O_InstancedSelFaces : O_InstancedFaces
    {
        protected override Material GetStandardMat(Color col)
        {
            return Selection.GetSelectedFaceMaterial(col);
        }
    }
}
