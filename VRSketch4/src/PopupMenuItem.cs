using UnityEngine;
using UnityEngine.Events;

namespace VRSketch4
{
    /// <summary>
    /// One line of a popup menu: a text (or a row of texts, each a choice), maybe a checkbox or
    /// bullet in front, an icon, a text at the right, a tooltip, and the action run when it is
    /// chosen. An item without action is shown grayed. 'separator' is a line between groups.
    /// </summary>
    public class PopupMenuItem
    {
        public enum ECheckbox
        {
            None,
            Unchecked,
            Checked,
            NoBullet,
            Bullet,
            Centered,      // a title: centered text, never an action
        }

        public readonly string[] texts;
        public readonly string right_text;
        public readonly Sprite[] icons;
        public readonly Color icon_color;
        public readonly ECheckbox checkbox;
        public readonly string tooltip;
        /// <summary>Called with the index of the chosen text in the row (0 for a single text).</summary>
        public readonly UnityAction<int> action;

        public static readonly PopupMenuItem separator = new PopupMenuItem();

        public bool IsSeparator => texts == null;
        public bool IsEnabled => action != null;

        PopupMenuItem()
        {
        }

        PopupMenuItem(string[] texts, string right_text, Sprite[] icons, Color icon_color,
                      ECheckbox checkbox, UnityAction<int> action, string tooltip)
        {
            this.texts = texts;
            this.right_text = right_text;
            this.icons = icons;
            this.icon_color = icon_color;
            this.checkbox = checkbox;
            this.action = checkbox == ECheckbox.Centered ? null : action;
            this.tooltip = tooltip;
        }

        static UnityAction<int> Single(UnityAction action)
        {
            if (action == null)
                return null;
            return index => action();
        }

        public PopupMenuItem(string text, UnityAction action, string tooltip = null)
            : this(new[] { text }, null, null, Color.white, ECheckbox.None, Single(action), tooltip) { }

        // Callers name the tooltip either way.
        public PopupMenuItem(string text, ECheckbox checkbox, UnityAction action = null, string tooltip = null, string help_popup = null)
            : this(new[] { text }, null, null, Color.white, checkbox, Single(action), tooltip ?? help_popup) { }

        public PopupMenuItem(string text, string right_text, UnityAction action, string help_popup = null)
            : this(new[] { text }, right_text, null, Color.white, ECheckbox.None, Single(action), help_popup) { }

        public PopupMenuItem(string text, Sprite icon, Color icon_color, UnityAction action, string tooltip = null)
            : this(new[] { text }, null, new[] { icon }, icon_color, ECheckbox.None, Single(action), tooltip) { }

        public PopupMenuItem(string[] texts, UnityAction<int> action, string tooltip = null)
            : this(texts, null, null, Color.white, ECheckbox.None, action, tooltip) { }

        public PopupMenuItem(string[] texts, Sprite[] icons, Color icon_color, UnityAction<int> action, string tooltip = null)
            : this(texts, null, icons, icon_color, ECheckbox.None, action, tooltip) { }

        public static ECheckbox CheckedIf(bool condition)
        {
            return condition ? ECheckbox.Checked : ECheckbox.Unchecked;
        }

        public static ECheckbox BulletIf(bool condition)
        {
            return condition ? ECheckbox.Bullet : ECheckbox.NoBullet;
        }

        /// <summary>
        /// The action, or null (a grayed item) when the condition is false.
        /// </summary>
        public static UnityAction ActionIf(bool condition, UnityAction action)
        {
            return condition ? action : null;
        }
    }
}
