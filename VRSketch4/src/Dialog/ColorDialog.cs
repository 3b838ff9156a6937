/*
 * Opens a colour picker and keeps a caller's preview in step with it. OpenColorDialog fills the
 * fields and wires the sliders, hex field and OK button; every edit then goes through SetColor,
 * which redraws the preview and hex text, calls 'changing' at once and leaves 'changed' to
 * LateUpdate. OnDestroy uses the same two callbacks to put the initial colour back when OK did not
 * set 'accepted'.
 */
using System;
using System.Globalization;
using BaroqueUI;
using UnityEngine;
using UnityEngine.UI;

namespace VRSketch4.Dialog
{
    /// <summary>
    /// Picks a colour with red, green and blue sliders (or its "#RRGGBB" typed in the hex field).
    /// Each change is previewed through 'changing', followed once per frame by 'changed'; OK
    /// accepts the colour, any other way of closing puts the initial colour back.
    /// </summary>
    public class ColorDialog : MonoBehaviour
    {
        public Text titleText;
        public Slider redSlider, greenSlider, blueSlider;
        public Image preview;
        public InputField hexField;
        public Button okButton;

        Color initial, current;
        Action<Color> changing;
        Action changed;
        bool pending_changed, accepted;

        public static void OpenColorDialog(Controller ctrl, string title, Color initial_color,
                                           Action<Color> accept_color, Action<Color> changing_color,
                                           Action changed_color, Transform in_front_of)
        {
            var dlg = PopupDialogsContainer.OpenDialog<ColorDialog>(ctrl, 0f, in_front_of);
            dlg.titleText.text = title;
            dlg.initial = dlg.current = initial_color;
            dlg.changing = changing_color;
            dlg.changed = changed_color;
            // Set without notify, so that opening the dialog fires no 'changing' call.
            dlg.redSlider.SetValueWithoutNotify(initial_color.r);
            dlg.greenSlider.SetValueWithoutNotify(initial_color.g);
            dlg.blueSlider.SetValueWithoutNotify(initial_color.b);
            dlg.ShowColor();
            foreach (var slider in new[] { dlg.redSlider, dlg.greenSlider, dlg.blueSlider })
                slider.onValueChanged.AddListener(_ => dlg.SetColor(new Color(dlg.redSlider.value,
                    dlg.greenSlider.value, dlg.blueSlider.value, dlg.initial.a)));
            dlg.hexField.onEndEdit.AddListener(dlg.HexEntered);
            dlg.okButton.onClick.AddListener(() =>
            {
                // Set before closing, so that OnDestroy, if the close destroys the dialog, sees
                // the colour as accepted and does not revert it.
                dlg.accepted = true;
                dlg.GetComponent<PopupDialog>().DoCloseDialog();
                accept_color?.Invoke(dlg.current);
            });
        }

        void ShowColor()
        {
            preview.color = current;
            // Each channel is rounded to 0..255 and written as two hex digits: a red of 0.2 gives
            // 51, written '33'.
            hexField.SetTextWithoutNotify("#" + ((int)Mathf.Round(current.r * 255)).ToString("X2")
                + ((int)Mathf.Round(current.g * 255)).ToString("X2") + ((int)Mathf.Round(current.b * 255)).ToString("X2"));
        }

        void SetColor(Color color)
        {
            // Stops repeated callbacks when a slider or the hex field yields the colour already
            // shown.
            if (color == current)
                return;
            current = color;
            ShowColor();
            changing?.Invoke(color);
            pending_changed = true;
        }

        void HexEntered(string text)
        {
            text = text.Trim().TrimStart('#');
            // Exactly six hex digits are needed, '#' and spaces aside; anything else just restores
            // the shown text. '#FF8000' gives red 1, green 128/255 (about 0.502) and blue 0.
            if (text.Length != 6 || !int.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int rgb))
            {
                ShowColor();
                return;
            }
            redSlider.SetValueWithoutNotify(((rgb >> 16) & 255) / 255f);
            greenSlider.SetValueWithoutNotify(((rgb >> 8) & 255) / 255f);
            blueSlider.SetValueWithoutNotify((rgb & 255) / 255f);
            SetColor(new Color(redSlider.value, greenSlider.value, blueSlider.value, initial.a));
        }

        void LateUpdate()
        {
            // Many slider moves in one frame end in a single 'changed' call.
            if (pending_changed)
            {
                pending_changed = false;
                changed?.Invoke();
            }
        }

        void OnDestroy()
        {
            if (!accepted && current != initial)
            {
                // 'changed' is called directly here, since LateUpdate will not run again for this
                // dialog.
                changing?.Invoke(initial);
                changed?.Invoke();
            }
        }
    }
}
