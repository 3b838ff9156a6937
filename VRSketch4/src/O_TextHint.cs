/*
 * Shows one text in two Text components, a normal one and a see-through one, laid along the
 * segment from p1 to p2 and turned toward the headset. SetPositionAndText sets the text and color,
 * scales the label by its distance to the head, and measures the text for GetClickZone. It then
 * positions and orients the label. The text is stored as its length and one value per character,
 * followed by the color. FreeResources detaches the canvas and lets it destroy itself one Update
 * later.
 */
using UnityEngine;
using UnityEngine.UI;
using VRSketch4.Deserial;
using VRSketch4.Serial;
using BaroqueUI;
using System.Text;

namespace VRSketch4
{
    public class O_TextHint : Overlay
    {
        /// <summary>
        /// Destroys its own GameObject at its first Update.
        /// </summary>
        class DestroyMe : MonoBehaviour
        {
            void Update()
            {
                gameObject.DestroyGameObject();
            }
        }

        public Text ui_seethrough_text;
        public Text ui_text;
        public Color[] colors;
        /// <summary>
        /// World-space size of the text, updated by SetPositionAndText only when the overlay has a
        /// parent.
        /// </summary>
        Vector2 text_extents;

        public void GetClickZone(out Vector3 center, out Quaternion orientation, out Vector2 extents)
        {
            /* for now share it with the ui_text child */
            var tr = ui_text.transform;
            center = tr.position;
            orientation = tr.rotation;
            extents = text_extents;
        }

        public void SetPositionAndText(Vector3 p1, Vector3 p2, int color_index, string text,
                                       Vector3? pcenter = null,
                                       bool from_near_headset = false)
        {
            CheckFinite.Check(p1);
            CheckFinite.Check(p2);
            if (pcenter != null)
                CheckFinite.Check(pcenter.Value);

            if (from_near_headset)
                text = new string(' ', text.Length * 2) + text;

            ChangeText(text);
            ChangeColor(color_index);

            Vector3 direction = p2 - p1;

            if (transform.parent != null)
            {
                // From here on, direction is in world space.
                direction = transform.parent.TransformVector(direction);

                Vector3 vec = transform.parent.TransformPoint(p1) - Baroque.GetHeadTransform().position;
                // Distance from the head to the line through p1 along direction.
                float dist_to_head = Vector3.ProjectOnPlane(vec, direction).magnitude;  /* post-parent-transform distance */
                const float text_to_depth_ratio = 1.8f;   /* height of chars over distance to the head */
                // Labels grow with distance but never drop below base size: 3.6 away gives 2, 0.9
                // gives 1; dividing by the parent's y scale makes this the world size.
                float upscale = dist_to_head / text_to_depth_ratio;
                if (upscale < 1)
                    upscale = 1;
                float my_scale = transform.parent.lossyScale.y;
                transform.localScale = Vector3.one * (upscale / my_scale);
                transform.rotation = Quaternion.identity;

                /* computation of the extents of the text */
                var settings = ui_text.GetGenerationSettings(new Vector2(2000f, 1000f));
                var text_gen = new TextGenerator();
                text_extents.x = text_gen.GetPreferredWidth(text, settings) * ui_text.transform.lossyScale.x;
                text_extents.y = text_gen.GetPreferredHeight(text, settings) * ui_text.transform.lossyScale.y;
            }

            // Centered between p1 and p2 unless pcenter is given.
            transform.localPosition = pcenter ?? .5f * (p1 + p2);
            Vector3 up_vec, grav_vec, head_vec = Baroque.GetHeadTransform().position - transform.position;

            // up is perpendicular to both the head vector and the segment; grav is perpendicular
            // to the segment, in the plane of the segment and the head vector, and LookRotation
            // makes it the forward axis.
            up_vec = Vector3.Cross(head_vec, direction);
            grav_vec = Vector3.Cross(up_vec, direction);

            if (from_near_headset)
            {
                /* ensure that the text's first character is always at a reasonable position, even if
                 * it moves away from the user when standing on top of it */
                float my_scale = transform.parent.lossyScale.y;

                // Keeps the label within 1/my_scale local units of p1: with a parent scale of 0.5
                // the limit is 2.
                if (Vector3.Distance(p1, transform.localPosition) > 1 / my_scale)
                    transform.localPosition = p1 + (transform.localPosition - p1).normalized * 1 / my_scale;

                /* make the text continue in the direction of 'p2 - p1' */
                grav_vec = direction;
                // The text runs along the segment with world up.
                up_vec = Vector3.up;
            }
            else if (up_vec.y < -0.001)
            {
                /* keep the text flat in world coordinates when possible */
                up_vec = -up_vec;
            }

            // Happens when the segment points at the head or has zero length; the label then faces
            // away from the head, upright.
            if (grav_vec == Vector3.zero)
            {
                grav_vec = -head_vec;
                up_vec = Vector3.up;
            }

            transform.rotation = Quaternion.LookRotation(grav_vec, up_vec);
        }

        public void ChangeText(string text)
        {
            ui_text.text = text;
            ui_seethrough_text.text = text;
        }

        public void ChangeColor(int color_index)
        {
            ChangeColor(colors[color_index]);
        }

        void ChangeColor(Color color)
        {
            ui_text.color = color;
            ui_seethrough_text.color = color;

        }

        internal override void SerializeOverlay(ISerialization ser)
        {
            ser.Add(transform.localPosition);
            ser.Add(transform.localRotation);
            string text = ui_text.text;
            // Length first, then one value per UTF-16 char, then the color; DeserializeOverlay
            // reads them in this order.
            ser.Add((float)text.Length);
            foreach (char c in text)
                ser.Add((float)c);
            ser.Add(ui_text.color);
        }

        internal override void DeserializeOverlay(IDeserialization deser, Vector3 scale)
        {
            transform.localPosition = deser.NextVector3();
            transform.localRotation = deser.NextQuaternion();
            transform.localScale = scale;
            int textlen = deser.NextInt();
            StringBuilder text = new StringBuilder(textlen);
            for (int i = 0; i < textlen; i++)
                text.Append((char)deser.NextInt());
            ChangeText(text.ToString());
            ChangeColor(deser.NextColor());
        }

        internal override void FreeResources()
        {
            // Only when active: the canvas moves to the parent, so it outlives this overlay until
            // DestroyMe removes it at its next Update.
            if (gameObject.activeSelf)
            {
                var canvas = GetComponentInChildren<Canvas>().transform;
                canvas.SetParent(this.transform.parent);
                canvas.gameObject.AddComponent<DestroyMe>();
            }
        }
    }
}
