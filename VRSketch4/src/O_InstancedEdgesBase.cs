/*
 * Keeps a list of segments, filled by Add after StartAdding, that can be copied into a blinking
 * overlay after an operation is sent, and written or read as a material, a count and two points
 * per segment.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VRSketch4
{
    /// <summary>
    /// A set of line segments, in model coordinates.
    /// </summary>
    public abstract class O_InstancedEdgesBase : O_Instanced
    {
        public struct Edge
        {
            public Vector3 p1, p2;
        }

        protected List<Edge> positions = new List<Edge>();


        public override void StartAdding()
        {
            positions.Clear();
        }

        public void Add(Vector3d p1, Vector3d p2)
        {
            // The Vector3d ends are stored as single-precision Vector3.
            positions.Add(new Edge { p1 = p1, p2 = p2 });
        }

        internal override void DuplicateToBlinkAfterAccept(OverlayList ovlist, ExecuteOp execute_op)
        {
            // Using this overlay as the prefab gives an instance from the list; StartAdding clears
            // what a reused instance held before this frame's segments are copied.
            var copy = ovlist.NextOverlay(this);
            copy.StartAdding();
            copy.positions.AddRange(positions);
            // The copy's material is the ExecuteOp's blink material for lines, chosen by whether
            // this overlay draws something removed.
            copy.material = execute_op.GetBlinkMat(MeshTopology.Lines, overlay_for_removal);
        }

        internal override void SerializeOverlay(ISerialization ser)
        {
            ser.AddPlainOrSilhouetteMat(material);
            ser.Add((float)positions.Count);
            foreach (var e in positions)
            {
                ser.Add(e.p1);
                ser.Add(e.p2);
            }
        }

        internal override void DeserializeOverlay(IDeserialization deser, Vector3 scale)
        {
            material = deser.NextPlainOrSilhouetteMat();
            StartAdding();
            int count = deser.NextInt();
            for (int i = 0; i < count; i++)
                positions.Add(new Edge { p1 = deser.NextVector3(), p2 = deser.NextVector3() });
        }
    }

    /// <summary>
    /// Thin lines.
    /// </summary>
    public class O_InstancedEdges : O_InstancedEdgesBase
    {
    }

    /// <summary>
    /// Segments drawn as thick cylinders.
    /// </summary>
    public class O_InstancedCylinders : O_InstancedEdges
    {
    }
}
