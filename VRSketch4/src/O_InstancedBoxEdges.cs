/*
 * Collects oriented boxes through StartAdding and Add, and writes or reads them as a material, a
 * count and four vectors per box.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VRSketch4
{
    /// <summary>
    /// The twelve edges of each of a set of boxes (the frames around groups).
    /// </summary>
    public class O_InstancedBoxEdges : O_Instanced
    {
        protected List<NotAlignedBounds> boxes = new List<NotAlignedBounds>();


        public override void StartAdding()
        {
            boxes.Clear();
        }

        public void Add(NotAlignedBounds nabounds)
        {
            boxes.Add(nabounds);
        }

        internal override void SerializeOverlay(ISerialization ser)
        {
            ser.AddPlainOrSilhouetteMat(material);
            // The count goes as a float and is read back with NextInt; each box follows as center,
            // dx, dy, dz, the order in which the constructor in DeserializeOverlay takes them.
            ser.Add((float)boxes.Count);
            foreach (var b in boxes)
            {
                ser.Add(b.center);
                ser.Add(b.dx);
                ser.Add(b.dy);
                ser.Add(b.dz);
            }
        }

        internal override void DeserializeOverlay(IDeserialization deser, Vector3 scale)
        {
            material = deser.NextPlainOrSilhouetteMat();
            // Clearing first makes the read boxes replace the current ones instead of extending
            // them.
            StartAdding();
            int count = deser.NextInt();
            for (int i = 0; i < count; i++)
                boxes.Add(new NotAlignedBounds(deser.NextVector3(), deser.NextVector3(),
                                               deser.NextVector3(), deser.NextVector3()));
        }
    }
}
