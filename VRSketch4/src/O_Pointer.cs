/*
 * Places a pointer model at a local pose, optionally mirrored on X, keeping the world size implied
 * by the scale it had at InitResources.
 */
using UnityEngine;
using VRSketch4.Deserial;
using VRSketch4.Serial;

namespace VRSketch4
{
    public class O_Pointer : Overlay
    {
        public enum EMirror { None, X }

        Vector3 original_scale;

        internal override void InitResources()
        {
            original_scale = transform.localScale;
            foreach (var r in GetComponentsInChildren<Renderer>())
                r.receiveShadows = false;
        }

        public void SetPosition(Vector3d position, Quaternion rotation, EMirror mirror=EMirror.None)
        {
            // Only the sign of x changes and its size comes from the first scale, so repeated
            // calls do not compound.
            float x0 = Mathf.Abs(original_scale.x);
            original_scale.x = mirror == EMirror.X ? -x0 : x0;

            var tr = transform;
            tr.localPosition = (Vector3)position;
            tr.localRotation = rotation;
            // Dividing by the parent's y scale keeps the world size fixed: a parent scaled by 2
            // halves the local scale.
            tr.localScale = original_scale / tr.parent.lossyScale.y;
        }

        internal override void SerializeOverlay(ISerialization ser)
        {
            SerializeOverlayAt(this.transform, ser);
        }

        internal override void DeserializeOverlay(IDeserialization deser, Vector3 scale)
        {
            // The scale comes from the caller, not from the stream.
            transform.localPosition = deser.NextVector3();
            transform.localRotation = deser.NextQuaternion();
            transform.localScale = scale;
        }
    }
}
