/*
 * Adds a color that is applied to every child renderer through a property block and stored after
 * the base pointer data.
 */
using UnityEngine;
using VRSketch4.Deserial;
using VRSketch4.Serial;

namespace VRSketch4
{
    public class O_PointerWithColor : O_Pointer
    {
        static int prop_color = Shader.PropertyToID("_Color");
        Color _color;

        public Color color
        {
            get
            {
                // An all-zero color counts as not set yet, so the first child's shared material
                // color is read instead.
                if (_color == default(Color))
                    _color = GetComponentInChildren<Renderer>().sharedMaterial.color;
                return _color;
            }
            set
            {
                _color = value;
                // A property block leaves the shared material unchanged.
                var mpb = new MaterialPropertyBlock();
                mpb.SetColor(prop_color, value);
                foreach (var r in GetComponentsInChildren<Renderer>())
                    r.SetPropertyBlock(mpb);
            }
        }

        internal override void SerializeOverlay(ISerialization ser)
        {
            base.SerializeOverlay(ser);
            // Written after the base data and read back in the same order.
            ser.Add(color);
        }

        internal override void DeserializeOverlay(IDeserialization deser, Vector3 scale)
        {
            base.DeserializeOverlay(deser, scale);
            color = deser.NextColor();
        }
    }
}
