/*
 * Popup dialog for editing a text note's content. The static Start opens the dialog, binds it to
 * the display, places it at the note (shifted sideways for notes with a leader) and rescales its
 * canvas around the dialog position. The instance Start then hides the note's renderer, copies its
 * text and tilts the dialog down when it is high up. Enter inserts a newline, or commits when
 * pressed right after a trailing newline. OK applies the text through T_Text.ChangeText, and
 * closing restores the note's renderer.
 */
using System;
using UnityEngine;
using UnityEngine.UI;


namespace VRSketch4
{
    public class TextNoteEdit : MonoBehaviour
    {
        public InputField inputField;
        public Transform articulation;
        TextNoteDisplay dpy;

        void Start()
        {
            // The dialog closes at once if no display was assigned after opening.
            if (dpy == null)
            {
                CloseDialog();
                return;
            }
            dpy.GetComponent<MeshRenderer>().enabled = false;

            inputField.text = dpy.mesh.text;

            // Pitch down the dialog if it is high up
            float angleFromDown = (transform.position.y - 1.5f) * 90f;
            if (angleFromDown>0f)
            {
                Vector3 e = articulation.localRotation.eulerAngles;
                e.x -= angleFromDown;
                if (e.x < 0) e.x = 0;
                articulation.localRotation = Quaternion.Euler(e);
            }
        }

        void OnDestroy()
        {
            if (dpy != null)
                dpy.GetComponent<MeshRenderer>().enabled = true;
        }

        public void OnPressedEnter(object arg)
        {
            BaroqueUI.KeyboardVRInput.GetBounds(inputField, out int cstart, out int cend);

            string s = inputField.text;
            // Commits when there is no selection, the caret follows a '\n' and only whitespace
            // comes after it. For example, "hello\n" with the caret at the end becomes "hello" and
            // is submitted.
            if (cstart == cend && cend > 0 && s[cend - 1] == '\n' && string.IsNullOrWhiteSpace(s.Substring(cend)))
            {
                inputField.text = s.Substring(0, cend - 1);
                ClickOK();
            }
            else
            {
                // Otherwise the selection is replaced by a newline and the caret is placed just
                // after it.
                s = s.Substring(0, cstart) + "\n" + s.Substring(cend);
                inputField.text = s;

                cstart = cend = cstart + 1;
                BaroqueUI.KeyboardVRInput.SetBounds(inputField, cstart, cend);
            }
        }

        public void ClickOK()
        {
            // Trailing newlines are trimmed; the displayed text is updated only when ChangeText
            // returns true, and the dialog closes either way.
            string s = inputField.text.TrimEnd('\n');
            if (T_Text.ChangeText(dpy, s))
                dpy.mesh.text = s;
            CloseDialog();
        }

        public void ClickCancel()
        {
            CloseDialog();
        }

        public static void Start(BaroqueUI.Controller ctrl, TextNoteDisplay dpy)
        {
            var textedit = VRSketch4.Dialog.PopupDialogsContainer.OpenDialog<TextNoteEdit>(ctrl, delay: 0);
            textedit.dpy = dpy;

            textedit.transform.SetPositionAndRotation(dpy.transform.position, dpy.transform.rotation);

            // if it's an arrow pointing elsewhere, we shift it sideways taking into account 'sideextra',
            // because the text continues after its leader
            if (dpy.sideextra > 0)
            {
                // Takes the larger of ten times the text width in metres and the editor's minimum
                // width, then shifts by a thousandth of it. For example, a minimum of 300 moves
                // the dialog 0.3 units to the left.
                float need_width = Mathf.Max(dpy.text_size.x * 10, textedit.GetComponentInChildren<TextNoteEditText>().minimumSize.x);
                textedit.transform.position -= textedit.transform.right * (need_width * 0.001f);
            }

            // we adjust the center of scaling in x and y to be at the given point
            var dialogtransform = textedit.transform;
            var dialogpos = dialogtransform.position;
            var canvasparent = textedit.inputField.transform.parent;
            // Keeps the dialog's anchor fixed while scaling: the anchor's local point is recorded,
            // the canvas is scaled, and the canvas is moved back by however far that point
            // drifted.
            Vector3 localpos = canvasparent.InverseTransformPoint(dialogpos);
            canvasparent.localScale = Vector3.one * TextNotes.GetClampedGlobalScale();
            Vector3 newdialogpos = canvasparent.TransformPoint(localpos);
            canvasparent.position += (dialogpos - newdialogpos);

            // A note without sound loses its loudspeaker pointer while it is being edited.
            if (!dpy.has_sound)
                dpy.ActivateLoudspeaker(false);
        }

        void CloseDialog()
        {
            // Closing is deferred through a one-shot event rather than done immediately.
            SceneLoader.OneShotEvent(VRSketch4.Dialog.PopupDialogsContainer.CloseDialog<TextNoteEdit>);
        }
    }
}
