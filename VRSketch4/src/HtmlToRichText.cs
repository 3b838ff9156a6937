using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using HtmlAgilityPack;

namespace VRSketch4.DynComp
{
    /// <summary>
    /// Turns the HTML of dynamic component attributes into the rich text of UI texts: bold,
    /// italics, font sizes (HTML levels 1 to 7, level 3 being the given size), colours, line
    /// breaks and paragraphs; other tags keep only their text. Plain text is escaped so that it
    /// never reads as a tag.
    /// </summary>
    public static class HtmlToRichText
    {
        // HTML font size levels 1..7 relative to level 3 (10, 13, 16, 18, 24, 32 and 48 px).
        static readonly float[] LEVEL_FACTOR = { 10 / 16f, 13 / 16f, 1f, 18 / 16f, 24 / 16f, 32 / 16f, 48 / 16f };

        /// <summary>The text shown as it is: a zero-width space after '&lt;' stops any tag.</summary>
        public static string Escape(string text)
        {
            return (text ?? "").Replace("<", "<\u200B");
        }

        /// <summary>Rich text in the given defaults: HTML size level, bold, italics.</summary>
        public static string AddForcedDefaults(string rich_text, int html_size, bool bold, bool italics, float size)
        {
            var sb = new StringBuilder();
            sb.Append("<size=").Append(LevelSize(html_size, size)).Append('>');
            if (bold) sb.Append("<b>");
            if (italics) sb.Append("<i>");
            sb.Append(rich_text);
            if (italics) sb.Append("</i>");
            if (bold) sb.Append("</b>");
            sb.Append("</size>");
            return sb.ToString();
        }

        public static string HtmlWithForcedDefaults(string html, int html_size, bool bold, bool italics, float size)
        {
            var doc = new HtmlDocument();
            doc.LoadHtml(html ?? "");
            var sb = new StringBuilder();
            Convert(doc.DocumentNode, sb, html_size, size);
            return AddForcedDefaults(sb.ToString().TrimEnd('\n'), html_size, bold, italics, size);
        }

        static int LevelSize(int level, float size)
        {
            level = Math.Max(1, Math.Min(7, level));
            return (int)Math.Round(size * LEVEL_FACTOR[level - 1]);
        }

        static void Convert(HtmlNode node, StringBuilder sb, int level, float size)
        {
            foreach (var child in node.ChildNodes)
            {
                switch (child.NodeType)
                {
                    case HtmlNodeType.Text:
                        string text = HtmlEntity.DeEntitize(((HtmlTextNode)child).Text);
                        sb.Append(Escape(Regex.Replace(text, @"\s+", " ")));
                        break;
                    case HtmlNodeType.Element:
                        ConvertElement(child, sb, level, size);
                        break;
                }
            }
        }

        static void ConvertElement(HtmlNode e, StringBuilder sb, int level, float size)
        {
            switch (e.Name)
            {
                case "br":
                    sb.Append('\n');
                    break;
                case "b":
                case "strong":
                    Wrap(e, sb, level, size, "<b>", "</b>");
                    break;
                case "i":
                case "em":
                    Wrap(e, sb, level, size, "<i>", "</i>");
                    break;
                case "p":
                case "div":
                    NewLine(sb);
                    Convert(e, sb, level, size);
                    sb.Append('\n');
                    break;
                case "li":
                    NewLine(sb);
                    sb.Append("• ");
                    Convert(e, sb, level, size);
                    sb.Append('\n');
                    break;
                case "h1": case "h2": case "h3": case "h4": case "h5": case "h6":
                    int h_level = 7 - (e.Name[1] - '0');    // h1 is level 6, h6 level 1
                    NewLine(sb);
                    sb.Append("<b><size=").Append(LevelSize(h_level, size)).Append('>');
                    Convert(e, sb, h_level, size);
                    sb.Append("</size></b>\n");
                    break;
                case "font":
                    ConvertFont(e, sb, level, size);
                    break;
                case "script":
                case "style":
                    break;
                default:
                    Convert(e, sb, level, size);
                    break;
            }
        }

        /// <summary>Blocks start on a line of their own.</summary>
        static void NewLine(StringBuilder sb)
        {
            if (sb.Length > 0 && sb[sb.Length - 1] != '\n')
                sb.Append('\n');
        }

        static void Wrap(HtmlNode e, StringBuilder sb, int level, float size, string open, string close)
        {
            sb.Append(open);
            Convert(e, sb, level, size);
            sb.Append(close);
        }

        /// <summary>size="n", "+n" or "-n" (relative to the current level); color="#rgb" or a name.</summary>
        static void ConvertFont(HtmlNode e, StringBuilder sb, int level, float size)
        {
            string closing = "";
            string size_attr = e.GetAttributeValue("size", "").Trim();
            if (int.TryParse(size_attr, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int n))
            {
                level = Math.Max(1, Math.Min(7, size_attr[0] == '+' || size_attr[0] == '-' ? level + n : n));
                sb.Append("<size=").Append(LevelSize(level, size)).Append('>');
                closing = "</size>";
            }
            string color = e.GetAttributeValue("color", "").Trim();
            if (Regex.IsMatch(color, @"^(#[0-9A-Fa-f]{3,8}|[A-Za-z]+)$"))
            {
                sb.Append("<color=").Append(color).Append('>');
                closing = "</color>" + closing;
            }
            Convert(e, sb, level, size);
            sb.Append(closing);
        }
    }
}
