/*
 * Adds one material shared by all child renderers, stored after the base pointer data.
 */
using UnityEngine;
using VRSketch4.Deserial;
using VRSketch4.Serial;

namespace VRSketch4
{
    public class O_PointerWithMat : O_Pointer
    {
        public void SetMaterial(Material mat)
        {
            // Assigns only to renderers whose material differs.
            foreach (var r in GetComponentsInChildren<Renderer>())
                if (r.sharedMaterial != mat)
                    r.sharedMaterial = mat;
        }

        internal override void SerializeOverlay(ISerialization ser)
        {
            base.SerializeOverlay(ser);
            // Only the first child's material is saved; on load, SetMaterial gives it to all
            // children.
            ser.AddPlainOrSilhouetteMat(GetComponentInChildren<Renderer>().sharedMaterial);
        }

        internal override void DeserializeOverlay(IDeserialization deser, Vector3 scale)
        {
            base.DeserializeOverlay(deser, scale);
            SetMaterial(deser.NextPlainOrSilhouetteMat());
        }
    }
}
