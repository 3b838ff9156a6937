// Stand-in for TextMesh Pro (TMPro.TextMeshPro): the text and its settings are kept, nothing drawn.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260,
        Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        string m_Text = "";
        float m_FontSize = 36f;

        public virtual string text
        {
            get { return m_Text; }
            set
            {
                if (m_Text == value)
                    return;
                m_Text = value;
                SetVerticesDirty();
                SetLayoutDirty();
            }
        }

        /// <summary>
        /// Only the layout is marked dirty, even for an unchanged size; TextMesh Pro also marks the
        /// vertices dirty.
        /// </summary>
        public float fontSize { get { return m_FontSize; } set { m_FontSize = value; SetLayoutDirty(); } }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool richText { get; set; } = true;
    }

    [RequireComponent(typeof(MeshRenderer))]
    public class TextMeshPro : TMP_Text { }
}
