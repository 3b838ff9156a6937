/*
 * Runs a popup keypad for entering a distance or an angle, and tracks frame by frame whether a
 * controller hovers a text hint's click zone. SetClickZone keeps hover state in the shared static
 * over_click_zone: entering the zone gives a haptic pulse, and a click on a later frame opens the
 * keypad through OpenKeypad. OpenKeypad formats the starting value with SetNumericValue and
 * selects all of it. Edits then pass through InputFieldChanged, Update and UpdateColumns, which
 * swap the visible button columns. A unit or quarter-inch button finally parses the text in
 * AcceptNumber, scales it and hands the operator and value to on_set_number before closing.
 */
using System;
using BaroqueUI;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace VRSketch4.Dialog
{
    public class DistanceKeypad : MonoBehaviour
    {
        public InputField inputField;
        public GameObject typingColumn;
        public GameObject typingColumnFeet;
        public GameObject typingColumnInches;
        public GameObject typingColumnNoUnit;
        public GameObject operationColumn;
        public GameObject quartersRow;
        /// <summary>
        /// Scale given to digitPanel whenever the length unit offers the quarters row, in place of
        /// the unit scale.
        /// </summary>
        public Vector3 digitPanelScaleWithQuartersRow;
        public Transform digitPanel;
        public Text titleText;
        public Text placeholderText;

        /// <summary>
        /// Receives the leading operator, or a space when there is none, and the parsed value
        /// multiplied by the chosen unit factor; when it is null, accepting only closes the keypad.
        /// </summary>
        RecognizeNumbers.NumberRecognized on_set_number;
        /// <summary>
        /// Read once in Awake; ChangeColNum, UpdateColumns and SetNumericValue all use this cached
        /// value.
        /// </summary>
        Model.LengthFormat length_unit;
        /// <summary>
        /// Set by OpenKeypad before the value is formatted; angles are shown as plain decimals and
        /// never show the quarters row.
        /// </summary>
        bool degrees;

        void Awake()
        {
            // over_click_zone is static, so this resets the hover tracking shared by every keypad
            // instance.
            over_click_zone.SetTime((Timed.Time)(-1.0));
            length_unit = SceneLoader.Get<Model>().length_format;
        }

        int current_colnum;

        /// <summary>
        /// Column numbers: 1 shows operationColumn, 2 typingColumn, 3 typingColumnFeet, 4
        /// typingColumnInches, and 5 and 6 typingColumnNoUnit; for 1 to 6 exactly one column ends
        /// up active.
        /// </summary>
        void ChangeColNum(int colnum)
        {
            operationColumn.SetActive(colnum == 1);
            typingColumn.SetActive(colnum == 2);
            typingColumnFeet.SetActive(colnum == 3);
            typingColumnInches.SetActive(colnum == 4);
            typingColumnNoUnit.SetActive(colnum == 5 || colnum == 6);
            current_colnum = colnum;
            if (!degrees && (length_unit == Model.LengthFormat.Architectural || length_unit == Model.LengthFormat.Fractional))
            {
                // Quarters are offered only for columns 2 to 5; column 6 and the operation column
                // hide them, but the panel keeps the smaller scale while one of these units is
                // set.
                quartersRow.SetActive(colnum > 1 && colnum < 6);
                digitPanel.localScale = digitPanelScaleWithQuartersRow;
            }
            else
            {
                quartersRow.SetActive(false);
                digitPanel.localScale = Vector3.one;
            }
        }

        void Start()
        {
            ChangeColNum(1);
        }

        /// <summary>
        /// Holds a hover mark that becomes valid only in a later frame: after SetToFutureFrame,
        /// GetTime returns PositiveInfinity for the rest of that frame, and the first query in a
        /// later frame snaps the mark to that frame's time and returns it.
        /// </summary>
        class TimeX
        {
            bool next_frame;
            Timed.Time time;

            public void SetTime(Timed.Time t)
            {
                next_frame = false;
                time = t;
            }

            public void SetToFutureFrame()
            {
                next_frame = true;
                time = Timed.time;
            }

            public Timed.Time GetTime()
            {
                if (next_frame)
                {
                    if (time < Timed.time)
                        SetTime(Timed.time);
                    else
                        return Timed.Time.PositiveInfinity;
                }
                return time;
            }
        }

        /// <summary>
        /// One mark serves all click zones; SetClickZone returns early once the mark has been set
        /// in the current frame.
        /// </summary>
        static TimeX over_click_zone = new TimeX();

        /// <summary>
        /// True in the frame after the mark was last set, e.g. marked during frame N and queried
        /// during frame N+1, because GetTime resolves a pending mark to the time of its first
        /// query.
        /// </summary>
        public static bool ControllerWasOverClickZone()
        {
            return over_click_zone.GetTime() == Timed.time;
        }

        public static bool SetClickZone(Controller other_ctrl, bool click, O_TextHint texthint, double distance,
            RecognizeNumbers.NumberRecognized on_set_number,
            char initial_op = '\0', bool for_angle = false)
        {
            Vector3 pos; Quaternion rot; Vector2 size;
            texthint.GetClickZone(out pos, out rot, out size);
            Timed.Time default_ocz_time = over_click_zone.GetTime();
            // Offset from the zone centre, rotated into the zone's own frame so that x and y run
            // along the zone and z runs across it.
            Vector3 diff = other_ctrl.position - pos;
            diff = Quaternion.Inverse(rot) * diff;
            // The controller must be within 0.05 along local z, and within size on x and y; size
            // is compared with absolute offsets, so it acts as a half-extent.
            if (Mathf.Abs(diff.z) < 0.05f && Mathf.Abs(diff.x) < size.x && Mathf.Abs(diff.y) < size.y)
            {
                // The mark was already set earlier in this frame, so nothing more is needed for
                // this frame.
                if (default_ocz_time == Timed.Time.PositiveInfinity)
                    return true;
                // Only a hover carried over from the previous frame lets a click open the keypad,
                // so a click in the same frame as entering the zone is ignored.
                if (ControllerWasOverClickZone())
                {
                    if (click)
                    {
                        DistanceKeypad.OpenKeypad(other_ctrl, 1f, distance, on_set_number, initial_op, for_angle);
                        texthint.ChangeText("");
                        return true;
                    }
                }
                else
                    other_ctrl.HapticPulse(400);
                texthint.ChangeColor(0);
                // Makes ControllerWasOverClickZone true in the next frame and makes later calls in
                // this frame return early.
                over_click_zone.SetToFutureFrame();
                return true;
            }

            return false;
        }

        public static void OpenKeypad(Controller ctrl, float move_closer, double distance,
            RecognizeNumbers.NumberRecognized on_set_number,
            char initial_op = '\0', bool for_angle = false)
        {
            // OpenDialog returns the keypad component, and every setting below is applied to that
            // instance.
            var dialog = PopupDialogsContainer.OpenDialog<DistanceKeypad>(ctrl, move_closer, null, false, true);
            // Must be set before SetNumericValue, which formats angles as plain decimals.
            dialog.degrees = for_angle;
            // The first dialog's own title and placeholder are cached in static fields, so a later
            // distance keypad can restore them after an angle keypad overwrote them.
            if (_distance_placeholder == null)
            {
                _distance_title = dialog.titleText.text;
                _distance_placeholder = dialog.placeholderText.text;
            }
            dialog.titleText.text = for_angle ? "Angle Keypad" : _distance_title;
            dialog.placeholderText.text = for_angle ? "angle..." : _distance_placeholder;
            dialog.on_set_number = on_set_number;
            dialog.SetNumericValue(distance);
            // An initial operator replaces the whole selected value with that single character,
            // and UpdateColumns then picks the column for it.
            if (initial_op != '\0')
                dialog.ClickOp(initial_op);
            ToolBase.TemporarilyHideOverlays();
        }

        static string _distance_title;
        static string _distance_placeholder;

        public static void _DebugShowDlg()
        {
            // Uses controller index 1 and a null callback, so accepting a number only logs it and
            // closes the keypad.
            var ctrl = Baroque.GetControllers()[1];

            OpenKeypad(ctrl, 0, 1.234f, null);
        }

        public static void CloseKeypad()
        {
            PopupDialogsContainer.CloseDialog<DistanceKeypad>();
        }

        /// <summary>
        /// Converts the value into the text of the current unit and shows it fully selected, so the
        /// first key typed replaces it. Example, Architectural with 1.0: 39.3700787 inches gives ft
        /// 3, text 3' and a remainder of 3.3700787, shown as 3'3.3700787; Fractional with 0.0127
        /// gives 0.5000000, trimmed and shown as 0 ½.
        /// </summary>
        void SetNumericValue(double value)
        {
            string text = "";
            bool fractions = false;
            // Angles skip unit conversion; Decimal has no case, so its value is shown as given.
            switch (degrees ? Model.LengthFormat.Decimal : length_unit)
            {
                case Model.LengthFormat.Engineering:
                    value /= 0.3048;
                    break;

                case Model.LengthFormat.Fractional:
                    value /= 0.0254;
                    fractions = true;
                    break;

                case Model.LengthFormat.Architectural:
                    value /= 0.0254;
                    // The 1e-6 lets a value that lands a hair under a whole foot after dividing,
                    // such as 11.9999999 / 12, still count as that foot.
                    var ft = (int)(value / 12 + 1e-6);
                    text = string.Format("{0}'", ft);
                    value -= ft * 12;
                    fractions = true;
                    break;
            }
            // Negative values are shown as 0.
            if (value < 0)
                value = 0;
            text += value.ToString("F7");
            // Seven decimals are printed, then trailing zeros and a bare point are removed, e.g.
            // 2.5000000 becomes 2.5 and 2.0000000 becomes 2.
            if (text.Contains("."))
            {
                while (text.EndsWith("0"))
                    text = text.Substring(0, text.Length - 1);
                if (text.EndsWith("."))
                    text = text.Substring(0, text.Length - 1);
                else if (fractions)
                {
                    // Only exact halves and quarters turn into glyphs; other fractions stay
                    // decimal.
                    if (text.EndsWith(".5"))
                        text = text.Substring(0, text.Length - 2) + " ½";
                    else if (text.EndsWith(".25"))
                        text = text.Substring(0, text.Length - 3) + " ¼";
                    else if (text.EndsWith(".75"))
                        text = text.Substring(0, text.Length - 3) + " ¾";
                }
            }
            ForceText(text, selected: true);
        }

        /// <summary>
        /// Picks the column from the text. Empty text shows the operations (1). A leading * or /,
        /// or an angle, takes a plain number (6). An apostrophe means feet and inches were typed
        /// (5). Otherwise the column depends on length_unit, and a leading + or - falls through to
        /// these unit rules.
        /// </summary>
        void UpdateColumns()
        {
            string s = inputField.text;
            int colnum;
            if (s.Length == 0)
                colnum = 1;
            else if (s[0] == '*' || s[0] == '/')
                colnum = 6;
            else if (degrees)
                colnum = 6;
            else if (s.Contains("'"))
                colnum = 5;
            else
            {
                switch (length_unit)
                {
                    case Model.LengthFormat.Engineering:
                    case Model.LengthFormat.Decimal:
                        colnum = 3;
                        break;

                    case Model.LengthFormat.Fractional:
                        colnum = 4;
                        break;

                    default:
                        colnum = 2;
                        break;
                }
            }
            // The layout changes only when the chosen column differs from the current one.
            if (current_colnum != colnum)
                ChangeColNum(colnum);
        }

        /// <summary>
        /// Keeps only the first decimal point by removing the last point until one remains, e.g.
        /// 1.2.3 becomes 1.23, then trims surrounding spaces.
        /// </summary>
        public void InputFieldChanged(string text)
        {
            while (text.IndexOf(".") != text.LastIndexOf("."))
            {
                int i = text.LastIndexOf(".");
                text = text.Substring(0, i) + text.Substring(i + 1);
            }
            text = text.Trim();
            ForceText(text, selected: false);
            UpdateColumns();
        }

        void ForceText(string text, bool selected=false)
        {
            // An unselected update with identical text is skipped, leaving the caret and selection
            // where the user put them.
            if (!selected && inputField.text == text) return;
            inputField.text = text;
            inputField.caretPosition = text.Length;
            // With selected, the anchor goes to 0 and the focus to the end, highlighting the whole
            // text; otherwise the caret sits at the end with nothing selected.
            inputField.selectionAnchorPosition = selected ? 0 : text.Length;
            inputField.selectionFocusPosition = text.Length;
            inputField.ForceLabelUpdate();
        }

        void ClickOp(char op)
        {
            ForceText(op.ToString(), selected: false);
            UpdateColumns();
        }

        /// <summary>
        /// Each frame, an operator prefix is kept out of reach of the caret and selection by moving
        /// any position 0 to 1, so typed digits go after the operator.
        /// </summary>
        void Update()
        {
            string text = inputField.text;
            if (text.Length == 0)
                return;
            switch (text[0])
            {
                case '+':
                case '-':
                case '*':
                case '/':
                    if (inputField.caretPosition == 0)
                        inputField.caretPosition = 1;
                    if (inputField.selectionAnchorPosition == 0)
                        inputField.selectionAnchorPosition = 1;
                    if (inputField.selectionFocusPosition == 0)
                        inputField.selectionFocusPosition = 1;
                    break;

                default:
                    // While any trigger is held, the columns are left unchanged.
                    foreach (var ctrl in Baroque.GetControllers())
                        if (ctrl.triggerPressed)
                            return;
                    // While the whole text is still selected, as after SetNumericValue, the
                    // columns are not updated, so the operation column set in Start stays visible
                    // until the user edits.
                    if (Mathf.Abs(inputField.selectionAnchorPosition - inputField.selectionFocusPosition) < text.Length)
                        UpdateColumns();
                    break;
            }
        }

        public void ClickDiv() { ClickOp('/'); }
        public void ClickMul() { ClickOp('*'); }
        public void ClickSub() { ClickOp('-'); }
        public void ClickAdd() { ClickOp('+'); }
        /// <summary>
        /// Each unit button passes the factor that the typed number is multiplied by.
        /// </summary>
        public void ClickM() { AcceptNumber(1); }
        public void ClickMm() { AcceptNumber(0.001); }
        public void ClickFeet() { AcceptNumber(0.3048); }
        public void ClickInches() { AcceptNumber(0.0254); }

        /// <summary>
        /// quarters indexes a four-character string holding a space, ¼, ½ and ¾, so it must be 0 to
        /// 3, and index 0 appends a space. Any earlier fraction glyph is replaced, e.g. 3 ¼ with 2
        /// becomes 3 ½; blank text starts from 0.
        /// </summary>
        public void ClickQuarterInches(int quarters)
        {
            string text = inputField.text;
            if (text.EndsWith("½") || text.EndsWith("¼") || text.EndsWith("¾"))
                text = text.Substring(0, text.Length - 1);
            if (string.IsNullOrWhiteSpace(text))
                text = "0";
            if (!text.EndsWith(" "))
                text += " ";
            text += " ¼½¾"[quarters];
            ForceText(text, selected: false);
            // The text is accepted in inches 0.2 seconds of real time later, unaffected by Unity's
            // time scale.
            StartCoroutine(_AcceptVerySoon(0.0254));
        }

        IEnumerator _AcceptVerySoon(double unit)
        {
            yield return new WaitForSecondsRealtime(0.2f);
            AcceptNumber(unit);
        }

        /// <summary>
        /// Parses the input and, when it is valid, reports it and closes the keypad. A leading
        /// operator is split off first, then a trailing fraction glyph. Text with an apostrophe is
        /// read as feet and inches and always uses inches, whatever button was pressed: 3'4 ½ gives
        /// 3*12+4 = 40, plus 0.5 = 40.5, times 0.0254. Otherwise the fraction is added in the
        /// button's own unit, so 2 ½ with ClickM gives 2.5.
        /// </summary>
        void AcceptNumber(double unit)
        {
            double number;
            string text = inputField.text;
            char op;
            if (text.StartsWith("+") || text.StartsWith("-") || text.StartsWith("*") || text.StartsWith("/"))
            {
                op = text[0];
                text = text.Substring(1);
            }
            else
                op = ' ';
            double quarters = 0;
            if (text.EndsWith("½"))
                quarters = 0.5;
            else if (text.EndsWith("¼"))
                quarters = 0.25;
            else if (text.EndsWith("¾"))
                quarters = 0.75;
            if (quarters != 0)
                text = text.Substring(0, text.Length - 1);
            text = text.TrimEnd();
            // A lone fraction glyph counts as 0 plus the fraction.
            if (text.Length == 0 && quarters != 0)
                text = "0";
            bool success;
            if (text.Contains("'"))
            {
                int apo = text.IndexOf('\'');
                string feetText = text.Substring(0, apo);
                // A missing feet part or inches part counts as 0, so both 6' and '5 parse.
                if (feetText.Length == 0)
                    feetText = "0";
                success = double.TryParse(feetText, out number);
                if (success)
                {
                    string inchesText = text.Substring(apo + 1);
                    if (inchesText.Length == 0)
                        inchesText = "0";
                    double inches;
                    success = double.TryParse(inchesText, out inches);
                    number = number * 12 + inches;
                    unit = 0.0254;
                }
            }
            else
                success = double.TryParse(text, out number);
            // Parse failures, negatives and infinity are rejected, and NaN fails the comparisons
            // too; a rejected entry only logs a warning and leaves the keypad open.
            if (success && number >= 0 && number < double.PositiveInfinity)
            {
                number += quarters;
                number *= unit;
                Debug.Log("Accept number from DistanceKeypad: " + op + " " + number);
                if (on_set_number != null)
                    on_set_number(op, number);
                CloseKeypad();
            }
            else
                Debug.LogWarning("Invalid number from DistanceKeypad: " + inputField.text);
        }
    }
}
