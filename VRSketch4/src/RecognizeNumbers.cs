/*
 * Turns keyboard input into an operator and one or two values in metres. OnGUI runs only while a
 * listener is set; it collects accepted characters in the typed buffer, and Enter calls Accept.
 * Accept removes a leading operator, splits the text into at most two parts, converts each part
 * with TryParseLength and calls the listener once if every part parses. StartListening and
 * StopListening both clear the buffer, so text typed under one listener never reaches another.
 * Callers can use Apply to combine a value with their current one.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace VRSketch4
{
    /// <summary>
    /// Numbers typed on the keyboard while a tool works, like the CAD host's measurements box: an
    /// optional operator (+ - * /) in front, one number or two separated by ',' or 'x', then
    /// Enter. Lengths are in the model's length format (metres, feet, or inches for the
    /// architectural and fractional formats), unless they end in mm, cm, m, ' or "; ' followed by
    /// inches gives feet and inches. The result goes, in metres, to the listener. Backspace
    /// removes the last key, Escape forgets what was typed.
    /// </summary>
    public class RecognizeNumbers : MonoBehaviour
    {
        public delegate void NumberRecognized(char operation, double value);
        public delegate void NumbersRecognized(char operation, double value1, double value2);

        NumbersRecognized listener;
        /// <summary>
        /// Holds the accepted characters. It is cleared on Escape and by every Accept, even when
        /// parsing fails.
        /// </summary>
        string typed = "";

        public void StartListening(NumbersRecognized callback)
        {
            listener = callback;
            typed = "";
        }

        public void StopListening()
        {
            listener = null;
            typed = "";
        }

        /// <summary>
        /// Combines a typed value with the current one: ' ' replaces it, the other operators
        /// apply to it. Example: '*' with current 0.5 and value 3 gives 1.5.
        /// </summary>
        public static void Apply(char operation, double current, double value, out double result)
        {
            switch (operation)
            {
                case '+': result = current + value; break;
                case '-': result = current - value; break;
                case '*': result = current * value; break;
                // Dividing by zero leaves the current value unchanged: current 2, value 0 gives 2.
                case '/': result = value != 0 ? current / value : current; break;
                // Covers ' ' (no operator) and any other character, which all replace the current
                // value.
                default: result = value; break;
            }
        }

        static char KeyChar(Event e)
        {
            // The event's own text character is used first; the keyCode table below is used only
            // when there is none.
            if (e.character != '\0')
                return e.character;
            var k = e.keyCode;
            if (k >= KeyCode.Alpha0 && k <= KeyCode.Alpha9)
                return (char)('0' + (k - KeyCode.Alpha0));
            if (k >= KeyCode.Keypad0 && k <= KeyCode.Keypad9)
                return (char)('0' + (k - KeyCode.Keypad0));
            switch (k)
            {
                case KeyCode.Period: case KeyCode.KeypadPeriod: return '.';
                case KeyCode.Comma: return ',';
                case KeyCode.Plus: case KeyCode.KeypadPlus: return '+';
                case KeyCode.Minus: case KeyCode.KeypadMinus: return '-';
                case KeyCode.Asterisk: case KeyCode.KeypadMultiply: return '*';
                case KeyCode.Slash: case KeyCode.KeypadDivide: return '/';
                case KeyCode.Quote: return '\'';
                case KeyCode.DoubleQuote: return '"';
                case KeyCode.Space: return ' ';
                case KeyCode.Return: case KeyCode.KeypadEnter: return '\n';
                case KeyCode.Backspace: return '\b';
                case KeyCode.Escape: return '\x1b';
            }
            // These letters let the 'x' separator and the mm, cm and m suffixes be typed when the
            // event has no character.
            switch (k)
            {
                case KeyCode.X: return 'x';
                case KeyCode.M: return 'm';
                case KeyCode.C: return 'c';
            }
            return '\0';
        }

        void OnGUI()
        {
            var e = Event.current;
            // Other events return early without being used, so other GUI code still receives them.
            if (listener == null || e == null || e.type != EventType.KeyDown)
                return;
            char c = KeyChar(e);
            switch (c)
            {
                case '\0':
                    return;
                case '\b':
                    if (typed.Length > 0)
                        typed = typed.Substring(0, typed.Length - 1);
                    break;
                case '\x1b':
                    typed = "";
                    break;
                case '\n':
                case '\r':
                    Accept();
                    break;
                default:
                    // A character outside this set returns before e.Use, so the key event is not
                    // consumed.
                    if ("0123456789.,;+-*/'\" xmc".IndexOf(c) < 0)
                        return;
                    typed += c;
                    break;
            }
            // Consumes the key so that later GUI handlers don't act on it again.
            e.Use();
        }

        void Accept()
        {
            string text = typed.Trim();
            // The buffer is cleared before parsing, so an invalid entry is discarded rather than
            // kept for editing.
            typed = "";
            char op = ' ';
            if (text.Length > 0 && "+-*/".IndexOf(text[0]) >= 0)
            {
                op = text[0];
                text = text.Substring(1).Trim();
            }
            // "-2,3m" gives op '-' and the parts "2" and "3m". Empty text gives one empty part,
            // which fails to parse, so pressing Enter with nothing typed calls no listener.
            string[] parts = text.Split(new[] { ',', 'x', ';' });
            if (parts.Length > 2)
                return;
            // v2 stays 0 when only one number was typed.
            double v1, v2 = 0;
            // After '*' or '/' the number is a factor, not a length.
            bool factor = op == '*' || op == '/';
            // In factor mode no unit is applied, and a suffix such as "2m" fails to parse.
            if (!TryParseLength(parts[0], factor, out v1))
                return;
            if (parts.Length == 2 && !TryParseLength(parts[1], factor, out v2))
                return;
            listener?.Invoke(op, v1, v2);
        }

        static bool TryParseLength(string text, bool factor, out double result)
        {
            text = text.Trim();
            double unit = 1;
            if (!factor)
            {
                var model = SceneLoader.Get<Model>();
                // With no Model the format counts as Decimal, so a bare number is in metres. A
                // suffix below overrides this unit.
                switch (model != null ? model.length_format : Model.LengthFormat.Decimal)
                {
                    case Model.LengthFormat.Engineering: unit = 0.3048; break;
                    case Model.LengthFormat.Architectural:
                    case Model.LengthFormat.Fractional: unit = 0.0254; break;
                }
                // "mm" and "cm" are checked before "m"; otherwise "5mm" would lose one 'm' and
                // "5m" would fail to parse.
                if (text.EndsWith("mm")) { unit = 0.001; text = text.Substring(0, text.Length - 2); }
                else if (text.EndsWith("cm")) { unit = 0.01; text = text.Substring(0, text.Length - 2); }
                else if (text.EndsWith("m")) { unit = 1; text = text.Substring(0, text.Length - 1); }
                else if (text.EndsWith("\"")) { unit = 0.0254; text = text.Substring(0, text.Length - 1); }
                // The apostrophe branch ignores the unit chosen above. "5'6" gives (5*12+6)*0.0254
                // = 1.6764, and "5'" gives 1.524.
                int apo = text.IndexOf('\'');
                if (apo >= 0)
                {
                    double feet, inches = 0;
                    string rest = text.Substring(apo + 1).Trim();
                    result = 0;
                    if (!double.TryParse(text.Substring(0, apo).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out feet))
                        return false;
                    if (rest.Length > 0 && !double.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out inches))
                        return false;
                    result = (feet * 12 + inches) * 0.0254;
                    return true;
                }
            }
            // NaN and infinities are rejected. NumberStyles.Float with the invariant culture
            // accepts a sign, '.' and an exponent.
            if (!double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out result)
                    || double.IsNaN(result) || double.IsInfinity(result))
                return false;
            // "3cm" gives 3 * 0.01 = 0.03 metres.
            result *= unit;
            return true;
        }
    }
}
