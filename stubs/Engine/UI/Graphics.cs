// Stand-in for the Unity engine (UnityEngine.UI graphics: Graphic, Image, RawImage, Text, Outline): values kept, nothing drawn.
using System;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        Color m_Color = Color.white;

        public virtual Color color
        {
            get { return m_Color; }
            set
            {
                if (m_Color == value)
                    return;
                m_Color = value;
                SetVerticesDirty();
            }
        }

        public virtual Material material { get; set; }
        public RectTransform rectTransform { get { return transform as RectTransform; } }
        public Canvas canvas { get { return GetComponentInParent<Canvas>(); } }
        public CanvasRenderer canvasRenderer { get { return GetComponent<CanvasRenderer>(); } }

        protected override void OnEnable()
        {
            base.OnEnable();
            SetAllDirty();
        }

        public virtual void SetAllDirty()
        {
            SetLayoutDirty();
            SetVerticesDirty();
            SetMaterialDirty();
        }

        public virtual void SetLayoutDirty()
        {
            if (IsActive())
                LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
        }

        /// <summary>
        /// These do nothing, so no mesh or material is ever rebuilt; Unity registers the graphic
        /// with the CanvasUpdateRegistry for a rebuild.
        /// </summary>
        public virtual void SetVerticesDirty() { }
        public virtual void SetMaterialDirty() { }

        // The fade is instant: the target color goes straight to the CanvasRenderer.
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha)
        {
            CrossFadeColor(targetColor, duration, ignoreTimeScale, useAlpha, true);
        }

        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha, bool useRGB)
        {
            var cr = canvasRenderer;
            if (cr == null)
                return;
            var c = cr.GetColor();
            if (useRGB)
                c = new Color(targetColor.r, targetColor.g, targetColor.b, c.a);
            if (useAlpha)
                c.a = targetColor.a;
            cr.SetColor(c);
        }

        /// <summary>
        /// Also instant: duration and ignoreTimeScale are ignored and the alpha is set at once,
        /// where Unity tweens it over the duration.
        /// </summary>
        public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale)
        {
            var cr = canvasRenderer;
            if (cr != null)
                cr.SetAlpha(alpha);
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        float m_FillAmount = 1f;

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public float fillAmount { get { return m_FillAmount; } set { m_FillAmount = Mathf.Clamp01(value); } }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Texture mainTexture { get { return texture; } }
    }

    public class Text : MaskableGraphic, ILayoutElement
    {
        string m_Text = "";
        int m_FontSize = 14;
        [NonSerialized] TextGenerator m_Generator, m_LayoutGenerator;

        public virtual string text
        {
            get { return m_Text; }
            set
            {
                if (value == null)
                    value = "";
                if (m_Text == value)
                    return;
                m_Text = value;
                SetVerticesDirty();
                SetLayoutDirty();
            }
        }

        public int fontSize
        {
            get { return m_FontSize; }
            set
            {
                if (m_FontSize == value)
                    return;
                m_FontSize = value;
                SetLayoutDirty();
            }
        }

        public Font font { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public float lineSpacing { get; set; } = 1f;
        public bool supportRichText { get; set; } = true;
        public bool alignByGeometry { get; set; }
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }

        public float pixelsPerUnit
        {
            get
            {
                var c = canvas;
                return c == null ? 1f : c.scaleFactor;
            }
        }

        Vector2 rectSize { get { var rt = rectTransform; return rt == null ? Vector2.zero : rt.rect.size; } }

        public TextGenerator cachedTextGeneratorForLayout
        {
            get { return m_LayoutGenerator ?? (m_LayoutGenerator = new TextGenerator()); }
        }

        public TextGenerationSettings GetGenerationSettings(Vector2 extents)
        {
            return new TextGenerationSettings
            {
                generationExtents = extents,
                font = font,
                color = color,
                fontSize = m_FontSize,
                lineSpacing = lineSpacing,
                richText = supportRichText,
                scaleFactor = pixelsPerUnit,
                fontStyle = fontStyle,
                textAnchor = alignment,
                alignByGeometry = alignByGeometry,
                resizeTextForBestFit = resizeTextForBestFit,
                resizeTextMinSize = resizeTextMinSize,
                resizeTextMaxSize = resizeTextMaxSize,
                updateBounds = false,
                verticalOverflow = verticalOverflow,
                horizontalOverflow = horizontalOverflow,
                pivot = rectTransform == null ? new Vector2(0.5f, 0.5f) : rectTransform.pivot,
                generateOutOfBounds = false,
            };
        }

        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public virtual float minWidth { get { return 0; } }
        public virtual float minHeight { get { return 0; } }
        public virtual float flexibleWidth { get { return -1; } }
        public virtual float flexibleHeight { get { return -1; } }
        public virtual int layoutPriority { get { return 0; } }

        public virtual float preferredWidth
        {
            get { return cachedTextGeneratorForLayout.GetPreferredWidth(m_Text, GetGenerationSettings(Vector2.zero)) / pixelsPerUnit; }
        }

        public virtual float preferredHeight
        {
            get
            {
                var settings = GetGenerationSettings(new Vector2(rectSize.x, 0f));
                return cachedTextGeneratorForLayout.GetPreferredHeight(m_Text, settings) / pixelsPerUnit;
            }
        }
    }

    [RequireComponent(typeof(Graphic))]
    public abstract class BaseMeshEffect : UIBehaviour
    {
        public Graphic graphic { get { return GetComponent<Graphic>(); } }
    }

    /// <summary>
    /// No effect color or distance and no mesh change, whereas Unity's Shadow and Outline add
    /// copies of the vertices offset by the effect distance.
    /// </summary>
    public class Shadow : BaseMeshEffect
    {
    }

    public class Outline : Shadow { }
}
