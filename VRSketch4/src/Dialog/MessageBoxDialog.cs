using System;
using System.Collections.Generic;
using BaroqueUI;
using UnityEngine;
using UnityEngine.UI;

namespace VRSketch4.Dialog
{
    /// <summary>
    /// A message box: a title (red for errors), a text, and Yes/No, or OK (with Cancel when the OK
    /// text is forced), or just OK. One shows at a time.
    /// </summary>
    public class MessageBoxDialog : MonoBehaviour
    {
        public static readonly Color RED = new Color(0.8f, 0.05f, 0.05f);
        public static readonly Color BLACK = Color.black;

        public Text titleText, messageText;
        public Button yesButton, noButton, okButton, cancelButton;

        Controller owner;
        /// <summary>
        /// Boxes that must wait for the one showing to close.
        /// </summary>
        static readonly Queue<Action> waiting = new Queue<Action>();

        public static bool IsMessageBoxVisible => PopupDialogsContainer.GetDialog<MessageBoxDialog>() != null;

        /// <summary>
        /// A box for no controller in particular, in front of the user; modal unless told.
        /// </summary>
        public static void OpenInToolbar(string title, Color color, string text,
                                         Action<Controller, bool> click_yes_no = null,
                                         Action<Controller> click_ok = null,
                                         bool force_non_modal = false,
                                         string force_ok_text_with_cancel = null,
                                         Transform in_front_of = null)
        {
            Open(null, title, color, text, in_front_of, click_yes_no, click_ok, true, null,
                 !force_non_modal, force_ok_text_with_cancel);
        }

        /// <summary>
        /// A box for 'ctrl'. If a box opened for another controller shows, this one replaces it,
        /// or, with 'interrupt_if_another_ctrl' false, waits for it to close. 'executed_after_close'
        /// runs once the box is closed, whichever button closed it.
        /// </summary>
        public static void OpenMessageBoxDialog(Controller ctrl, string title, Color color, string text,
                                                Transform in_front_of = null,
                                                Action<Controller, bool> click_yes_no = null,
                                                Action<Controller> click_ok = null,
                                                bool interrupt_if_another_ctrl = true,
                                                Action executed_after_close = null)
        {
            Open(ctrl, title, color, text, in_front_of, click_yes_no, click_ok, interrupt_if_another_ctrl,
                 executed_after_close, false, null);
        }

        static void Open(Controller ctrl, string title, Color color, string text, Transform in_front_of,
                         Action<Controller, bool> click_yes_no, Action<Controller> click_ok,
                         bool interrupt, Action executed_after_close, bool modal, string ok_text)
        {
            var current = PopupDialogsContainer.GetDialog<MessageBoxDialog>();
            if (current != null && !interrupt && current.owner != ctrl)
            {
                waiting.Enqueue(() => Open(ctrl, title, color, text, in_front_of, click_yes_no, click_ok,
                                           interrupt, executed_after_close, modal, ok_text));
                return;
            }
            var box = PopupDialogsContainer.OpenDialog<MessageBoxDialog>(ctrl, 0f, in_front_of, modal);
            box.owner = ctrl;
            box.titleText.text = title;
            box.titleText.color = color;
            box.messageText.text = text;

            bool yes_no = click_yes_no != null;
            bool with_cancel = !yes_no && ok_text != null;
            box.yesButton.gameObject.SetActive(yes_no);
            box.noButton.gameObject.SetActive(yes_no);
            box.okButton.gameObject.SetActive(!yes_no);
            box.cancelButton.gameObject.SetActive(with_cancel);
            box.okButton.GetComponentInChildren<Text>(true).text = ok_text ?? "OK";

            box.yesButton.onClick.AddListener(() => box.Answer(() => click_yes_no(Clicker(ctrl), true)));
            box.noButton.onClick.AddListener(() => box.Answer(() => click_yes_no(Clicker(ctrl), false)));
            box.okButton.onClick.AddListener(() => box.Answer(() => click_ok?.Invoke(Clicker(ctrl))));
            box.cancelButton.onClick.AddListener(() => box.Answer(null));

            box.GetComponent<PopupDialog>().on_close = () =>
            {
                executed_after_close?.Invoke();
                if (waiting.Count > 0)
                    SceneLoader.OneShotEvent(waiting.Dequeue());
            };
        }

        static Controller Clicker(Controller ctrl) => ctrl != null ? ctrl : PopupDialogCanvas.most_recent_ctrl;

        /// <summary>
        /// Closes the box first, so the answer may open another one.
        /// </summary>
        void Answer(Action answer)
        {
            GetComponent<PopupDialog>().DoCloseDialog();
            answer?.Invoke();
        }
    }
}
