/*
 * A popup dialog for typing text. OpenKeypad opens it through PopupDialogsContainer, sets the
 * title and callback, fills in the initial text fully selected, and hides tool overlays. On Enter,
 * the callback, if any, receives the text and the dialog closes.
 */
using UnityEngine;
using UnityEngine.UI;
using BaroqueUI;

namespace VRSketch4.Dialog
{
    public class TextKeypad : MonoBehaviour
    {
        public InputField inputField;
        public Text titleText;

        public delegate void TextEntered(string text);
        TextEntered on_set_text;

        public static void OpenKeypad(
            Controller ctrl, string title_text, string initial_text,
            TextEntered on_set_text, Transform in_front_of)
        {
            var dialog = PopupDialogsContainer.OpenDialog<TextKeypad>(ctrl, 0, in_front_of);
            dialog.titleText.text = title_text;
            dialog.on_set_text = on_set_text;
            // initial_text must not be null, because SetText reads its Length.
            dialog.SetText(initial_text);
            ToolBase.TemporarilyHideOverlays();
        }

        void SetText(string s)
        {
            inputField.text = s;
            // The caret goes to the end and the whole text is selected, so the first keystroke
            // replaces it.
            inputField.caretPosition = s.Length;
            inputField.selectionAnchorPosition = 0;
            inputField.selectionFocusPosition = s.Length;
            inputField.ForceLabelUpdate();
        }

        public void OnPressedEnter()
        {
            if (on_set_text != null)
                on_set_text(inputField.text);
            PopupDialogsContainer.CloseDialog<TextKeypad>();
        }
    }
}
