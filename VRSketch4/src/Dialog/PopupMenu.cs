using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace VRSketch4.Dialog
{
    /// <summary>
    /// The popup menu of a controller: one row per item under 'itemsParent' ("Item N", N being
    /// the item's index; a row of several choices has "Choice K" children). While it is open the
    /// tools are suspended. With that controller, the finger on the touchpad points at a row (top
    /// of the touchpad = first row) and, in a row of choices, at a choice (left to right); the
    /// trigger chooses it when released; the Menu button or a touchpad press closes the menu.
    /// Clicking an item's button does the same. Grayed items (no action) and titles can't be chosen.
    /// </summary>
    public class PopupMenu : MonoBehaviour
    {
        public RectTransform itemsParent;
        public Text tooltipText;

        BaroqueUI.Controller ctrl;
        List<PopupMenuItem> items;
        object saved_update;
        int highlight = -1, column;
        bool prev_trigger, prev_menu, prev_touchpad;
        int last_frame = -2;

        public static void ShowPopup(BaroqueUI.Controller ctrl, IEnumerable<PopupMenuItem> items,
                                     float move_closer = 0f, bool modal = false, Transform in_front_of = null)
        {
            var menu = PopupDialogsContainer.OpenDialog<PopupMenu>(ctrl, move_closer, in_front_of, modal);
            menu.ctrl = ctrl;
            menu.items = items.ToList();
            menu.saved_update = ToolBase.SuspendControllersUpdate();
            var dialog = menu.GetComponent<PopupDialog>();
            dialog.on_close += () => ToolBase.RestoreControllersUpdate(menu.saved_update);
            menu.BuildRows();
        }

        static string CheckboxPrefix(PopupMenuItem.ECheckbox checkbox)
        {
            switch (checkbox)
            {
                case PopupMenuItem.ECheckbox.Checked: return "\u2713 ";
                case PopupMenuItem.ECheckbox.Unchecked: return "\u2003 ";
                case PopupMenuItem.ECheckbox.Bullet: return "\u25cf ";
                case PopupMenuItem.ECheckbox.NoBullet: return "\u25cb ";
                default: return "";
            }
        }

        static Text AddText(Transform parent, string text, TextAnchor alignment)
        {
            var go = new GameObject("Text", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var t = go.AddComponent<Text>();
            t.text = text;
            t.alignment = alignment;
            return t;
        }

        static GameObject AddRow(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go;
        }

        void BuildRows()
        {
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                int index = i;
                var row = AddRow(itemsParent, "Item " + i);
                if (item.IsSeparator)
                    continue;
                if (item.texts.Length == 1)
                {
                    string text = CheckboxPrefix(item.checkbox) + item.texts[0];
                    if (item.right_text != null)
                        text += "  " + item.right_text;
                    AddText(row.transform, text, item.checkbox == PopupMenuItem.ECheckbox.Centered
                                                 ? TextAnchor.MiddleCenter : TextAnchor.MiddleLeft);
                    if (item.IsEnabled)
                        row.AddComponent<Button>().onClick.AddListener(() => Choose(index, 0));
                }
                else
                {
                    for (int k = 0; k < item.texts.Length; k++)
                    {
                        int choice = k;
                        var cell = AddRow(row.transform, "Choice " + k);
                        AddText(cell.transform, item.texts[k], TextAnchor.MiddleCenter);
                        if (item.IsEnabled)
                            cell.AddComponent<Button>().onClick.AddListener(() => Choose(index, choice));
                    }
                }
            }
            SetHighlight(-1, 0);
        }

        void SetHighlight(int index, int col)
        {
            highlight = index;
            column = col;
            if (tooltipText != null)
                tooltipText.text = index >= 0 ? items[index].tooltip ?? "" : "";
        }

        /// <summary>
        /// Runs the item's action after closing the menu, so that what the action opens comes
        /// after the tools are restored.
        /// </summary>
        public void Choose(int index, int choice)
        {
            if (items == null || index < 0 || index >= items.Count || !items[index].IsEnabled)
                return;
            var item = items[index];
            Close();
            item.action(choice);
        }

        void Close()
        {
            var dialog = GetComponent<PopupDialog>();
            items = null;
            if (dialog != null)
                dialog.DoCloseDialog();
        }

        void Update()
        {
            // Without a controller, only the buttons choose.
            if (items == null || ReferenceEquals(ctrl, null))
                return;
            if (!ctrl || !ctrl.isActiveAndEnabled)
            {
                Close();
                return;
            }
            // Buttons already held when the menu opens are not presses.
            bool continuous = last_frame == Time.frameCount - 1;
            last_frame = Time.frameCount;
            bool trigger_up = continuous && !ctrl.triggerPressed && prev_trigger;
            bool menu_down = continuous && ctrl.menuPressed && !prev_menu;
            bool touchpad_down = continuous && ctrl.touchpadPressed && !prev_touchpad;
            prev_trigger = ctrl.triggerPressed;
            prev_menu = ctrl.menuPressed;
            prev_touchpad = ctrl.touchpadPressed;

            if (ctrl.touchpadTouched)
                PointWithTouchpad(ctrl.touchpadPosition);

            if (trigger_up)
            {
                if (highlight >= 0)
                    Choose(highlight, column);
            }
            else if (menu_down || touchpad_down)
                Close();
        }

        void PointWithTouchpad(Vector2 touch)
        {
            var rows = Enumerable.Range(0, items.Count).Where(i => !items[i].IsSeparator).ToArray();
            if (rows.Length == 0)
                return;
            int r = Mathf.Clamp((int)((1f - touch.y) * 0.5f * rows.Length), 0, rows.Length - 1);
            int n = items[rows[r]].texts.Length;
            int c = Mathf.Clamp((int)((touch.x + 1f) * 0.5f * n), 0, n - 1);
            SetHighlight(rows[r], c);
        }

        /// <summary>
        /// The dialog's view: an inactive "Popup Menu" with its canvas, the "Items" parent of the
        /// rows and the "Tooltip" text.
        /// </summary>
        public static GameObject BuildView()
        {
            var root = new GameObject("Popup Menu", typeof(RectTransform));
            root.SetActive(false);
            root.AddComponent<Canvas>().renderMode = RenderMode.WorldSpace;
            root.AddComponent<CanvasGroup>();
            root.AddComponent<BaroqueUI.PopupDialogCanvas>();
            root.AddComponent<PopupDialog>();
            var menu = root.AddComponent<PopupMenu>();
            menu.itemsParent = (RectTransform)AddRow(root.transform, "Items").transform;
            var tooltip = AddRow(root.transform, "Tooltip");
            menu.tooltipText = tooltip.AddComponent<Text>();
            return root;
        }
    }
}
