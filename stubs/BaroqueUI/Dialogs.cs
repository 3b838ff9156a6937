// Stand-in for the BaroqueUI library (PopupDialogCanvas, Dialog, KeyboardVRInput): written from its callers.
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BaroqueUI
{
    /* The canvas of a popup dialog, which the controllers point at with their lasers. */
    public class PopupDialogCanvas : MonoBehaviour
    {
        internal static Controller last_pressing_ctrl;

        /* The controller that acted on a dialog last: the one whose trigger went down last, else the right one. */
        public static Controller most_recent_ctrl
        {
            get
            {
                if (last_pressing_ctrl)
                    return last_pressing_ctrl;
                var ctrls = Baroque.GetControllers();
                return ctrls.Length > 0 ? ctrls[ctrls.Length - 1] : null;
            }
        }

        /* Drops the UI selection (the focused button or field). */
        public static void Deselect()
        {
            EventSystem.current.SetSelectedGameObject(null);
        }

        /* The object that 'ctrl' presses in this dialog: the dialog's selected object (the one last
         * clicked), while 'ctrl' is the controller whose trigger went down last and still holds it. */
        public GameObject CurrentlyPressing(Controller ctrl)
        {
            if (ctrl != last_pressing_ctrl || !ctrl.triggerPressed)
                return null;
            var selected = EventSystem.current.currentSelectedGameObject;
            return selected != null && selected.transform.IsChildOf(transform) ? selected : null;
        }

        /* Hides the laser cursor of 'ctrl' over this dialog; no cursor is drawn here. */
        public void HideCursor(Controller ctrl)
        {
        }
    }

    /* A world-space dialog rendered to a texture when its content changes; nothing is drawn here. */
    public class Dialog : MonoBehaviour
    {
        public void ScheduleRendering()
        {
        }
    }

    /* The VR keyboard's editing of an InputField: the selection as [start, end). */
    public static class KeyboardVRInput
    {
        public static void GetBounds(InputField inputField, out int start, out int end)
        {
            start = Mathf.Min(inputField.selectionAnchorPosition, inputField.selectionFocusPosition);
            end = Mathf.Max(inputField.selectionAnchorPosition, inputField.selectionFocusPosition);
        }

        public static void SetBounds(InputField inputField, int start, int end)
        {
            inputField.selectionAnchorPosition = start;
            inputField.selectionFocusPosition = end;
        }
    }
}
