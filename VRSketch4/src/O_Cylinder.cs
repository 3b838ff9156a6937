/*
 * Stretches a cylinder overlay between two model-space points at a fixed world thickness, and
 * sends or restores its pose, scale and material in one order that both serialize methods must
 * keep.
 */
using UnityEngine;

namespace VRSketch4
{
    /// <summary>
    /// A thick edge: a cylinder mesh along its local y axis, of height 2 and diameter 1.
    /// </summary>
    public class O_Cylinder : Overlay
    {
        public void SetMaterial(Material mat)
        {
            foreach (var r in GetComponentsInChildren<Renderer>())
                if (r.sharedMaterial != mat)
                    r.sharedMaterial = mat;
        }

        /// <summary>
        /// From p1 to p2 (model coordinates), 'thickness' metres wide whatever the model scale.
        /// </summary>
        public void SetPosition(Vector3 p1, Vector3 p2, float thickness)
        {
            var tr = transform;
            Vector3 axis = p2 - p1;
            tr.localPosition = (p1 + p2) * 0.5f;
            // FromToRotation turns the mesh's local y onto the segment; when p1 == p2 the identity
            // is used and the length scale becomes 0.
            tr.localRotation = axis == Vector3.zero ? Quaternion.identity
                                                    : Quaternion.FromToRotation(Vector3.up, axis);
            float width = thickness;
            // With the model at scale 0.5, thickness 0.01 becomes a local width of 0.02, so the
            // world width stays 0.01.
            if (tr.parent != null)
                width /= tr.parent.lossyScale.y;
            // The mesh is 2 high, so the y scale is half the length: ends 4 apart give a y scale
            // of 2.
            tr.localScale = new Vector3(width, axis.magnitude * 0.5f, width);
        }

        internal override void SerializeOverlay(ISerialization ser)
        {
            SerializeOverlayAt(transform, ser);
            ser.Add(transform.localScale);
            var r = GetComponentInChildren<Renderer>();
            ser.AddPlainOrSilhouetteMat(r != null ? r.sharedMaterial : null);
        }

        internal override void DeserializeOverlay(IDeserialization deser, Vector3 scale)
        {
            transform.localPosition = deser.NextVector3();
            transform.localRotation = deser.NextQuaternion();
            transform.localScale = deser.NextVector3();
            SetMaterial(deser.NextPlainOrSilhouetteMat());
        }
    }
}
