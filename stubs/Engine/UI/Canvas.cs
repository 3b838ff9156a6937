// Stand-in for the Unity engine (UnityEngine: Canvas, CanvasGroup, CanvasRenderer, Font, TextGenerator...): values kept, text sizes estimated.
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public float scaleFactor { get; set; } = 1f;
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    public sealed class CanvasRenderer : Component
    {
        Color m_Color = Color.white;
        public Color GetColor() { return m_Color; }
        public void SetColor(Color color) { m_Color = color; }
        public void SetAlpha(float alpha) { m_Color.a = alpha; }
        /// <summary>
        /// Does nothing, since this stub keeps no mesh; in Unity, Clear removes the geometry the
        /// renderer holds.
        /// </summary>
        public void Clear() { }
    }

    public sealed class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
        public bool dynamic { get { return true; } }
        public int fontSize { get { return 0; } }
    }

    public struct TextGenerationSettings
    {
        public Font font;
        public Color color;
        public int fontSize;
        public float lineSpacing;
        public bool richText;
        public float scaleFactor;
        public FontStyle fontStyle;
        public TextAnchor textAnchor;
        public bool alignByGeometry;
        public bool resizeTextForBestFit;
        public int resizeTextMinSize;
        public int resizeTextMaxSize;
        public bool updateBounds;
        public VerticalWrapMode verticalOverflow;
        public HorizontalWrapMode horizontalOverflow;
        public Vector2 generationExtents;
        public Vector2 pivot;
        public bool generateOutOfBounds;
    }

    // No glyphs: a character is estimated 0.5 em wide and a line 1.15 em high (times lineSpacing).
    public sealed class TextGenerator
    {
        const float CharWidth = 0.5f, LineHeight = 1.15f;
        static readonly Regex richTag = new Regex(@"</?(b|i|size|color|material|quad)(=[^>]*)?>");

        public TextGenerator() { }
        public TextGenerator(int initialCapacity) { }

        public int characterCount { get; private set; }
        public int lineCount { get; private set; }
        public Rect rectExtents { get; private set; }

        public bool Populate(string str, TextGenerationSettings settings)
        {
            str = str ?? "";
            if (settings.richText)
                str = richTag.Replace(str, "");
            float scale = settings.scaleFactor > 0 ? settings.scaleFactor : 1f;
            // Best fit does not search here: the maximum size is always used, whereas Unity picks
            // the largest size between the minimum and maximum that fits the extents.
            int size = settings.resizeTextForBestFit ? settings.resizeTextMaxSize : settings.fontSize;
            float charWidth = CharWidth * size;
            float wrapWidth = settings.horizontalOverflow == HorizontalWrapMode.Wrap ? settings.generationExtents.x : 0f;
            int maxChars = wrapWidth > 0 && charWidth > 0 ? Mathf.Max(1, (int)(wrapWidth / charWidth)) : int.MaxValue;
            var lines = LineLengths(str, maxChars);
            int longest = 0;
            foreach (int n in lines)
                longest = Mathf.Max(longest, n);
            float lineSpacing = settings.lineSpacing != 0 ? settings.lineSpacing : 1f;
            float height = lines.Count * LineHeight * size * lineSpacing;
            if (settings.verticalOverflow == VerticalWrapMode.Truncate && settings.generationExtents.y > 0)
                height = Mathf.Min(height, settings.generationExtents.y);
            characterCount = str.Length;
            lineCount = lines.Count;
            rectExtents = new Rect(0, 0, longest * charWidth * scale, height * scale);
            return true;
        }

        public float GetPreferredWidth(string str, TextGenerationSettings settings)
        {
            settings.horizontalOverflow = HorizontalWrapMode.Overflow;
            settings.verticalOverflow = VerticalWrapMode.Overflow;
            Populate(str, settings);
            return rectExtents.width;
        }

        public float GetPreferredHeight(string str, TextGenerationSettings settings)
        {
            settings.verticalOverflow = VerticalWrapMode.Overflow;
            Populate(str, settings);
            return rectExtents.height;
        }

        // Lengths of the lines after word wrapping at maxChars characters.
        static List<int> LineLengths(string s, int maxChars)
        {
            var result = new List<int>();
            foreach (var para in s.Split('\n'))
            {
                if (para.Length <= maxChars)
                {
                    result.Add(para.Length);
                    continue;
                }
                int len = 0;
                foreach (var word in para.Split(' '))
                {
                    int w = word.Length;
                    int need = len == 0 ? w : len + 1 + w;
                    if (need <= maxChars)
                    {
                        len = need;
                        continue;
                    }
                    if (len > 0)
                        result.Add(len);
                    for (; w > maxChars; w -= maxChars)
                        result.Add(maxChars);
                    len = w;
                }
                result.Add(len);
            }
            return result;
        }
    }
}
