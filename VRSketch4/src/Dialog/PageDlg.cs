using System.Collections;
using System.Collections.Generic;
using BaroqueUI;
using UnityEngine;

namespace VRSketch4.Dialog
{
    /// <summary>
    /// A dialog whose content is built in code, row by row.
    /// </summary>
    public class PopulationDlg : MonoBehaviour
    {
        /// <summary>
        /// Removes all the rows built in 'content' (at the end of the frame, as Destroy does).
        /// </summary>
        public static void DestroyContent(Transform content)
        {
            for (int i = content.childCount - 1; i >= 0; i--)
                content.GetChild(i).gameObject.DestroyGameObject();
        }
    }


    /// <summary>
    /// One page of the settings dialog. SettingsDialog shows one page at a time, under the name
    /// 'pageName', and calls PreparePanel each time a page is shown.
    /// </summary>
    public abstract class PageDlg : PopulationDlg
    {
        public string pageName;
        public bool pageActive;

        public abstract void PreparePanel();

        /// <summary>
        /// Shows the popup menu for the controller that acted on the dialog last, one frame later,
        /// so the press that asked for it is over.
        /// </summary>
        protected IEnumerator ShowMenuCoroutine(List<PopupMenuItem> items)
        {
            var ctrl = PopupDialogCanvas.most_recent_ctrl;
            yield return null;
            if (ctrl == null)
                yield break;
            PopupMenu.ShowPopup(ctrl, items, 0f, true, transform);
            var canvas = GetComponentInParent<PopupDialogCanvas>();
            if (canvas != null)
                canvas.HideCursor(ctrl);
        }

        /// <summary>
        /// Opens the text keypad, one frame later, to edit 'text'; Enter calls 'on_set_text'.
        /// </summary>
        protected IEnumerator ShowTextKeypadCoroutine(Controller ctrl, string title, string text,
                                                      TextKeypad.TextEntered on_set_text)
        {
            yield return null;
            if (ctrl == null)
                yield break;
            TextKeypad.OpenKeypad(ctrl, title, text, on_set_text, transform);
        }
    }
}
