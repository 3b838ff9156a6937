/*
 * Stores the pose plus the world y scale, and on load multiplies the given scale by that stored
 * factor.
 */
using UnityEngine;
using VRSketch4.Deserial;
using VRSketch4.Serial;

namespace VRSketch4
{
    public class O_PointerWithScale : Overlay
    {
        internal override void SerializeOverlay(ISerialization ser)
        {
            SerializeOverlayAt(this.transform, ser);
            ser.Add(this.transform.lossyScale.y);
        }

        internal override void DeserializeOverlay(IDeserialization deser, Vector3 scale)
        {
            transform.localPosition = deser.NextVector3();
            transform.localRotation = deser.NextQuaternion();
            // Scale (1,1,1) with a stored 0.5 gives (0.5,0.5,0.5).
            transform.localScale = scale * deser.NextFloat();
        }
    }
}
