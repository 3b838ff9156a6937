// Stand-in for the Unity engine (UnityEngine.UI.InputField): text, caret and selection, typing through ProcessEvent.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class InputField : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }

        [Serializable]
        public class SubmitEvent : UnityEvent<string> { }

        [Serializable]
        public class OnChangeEvent : UnityEvent<string> { }

        enum EditState { Continue, Finish }

        string m_Text = "";
        [NonSerialized] string m_OriginalText = "";
        [NonSerialized] int m_CaretPosition, m_CaretSelectPosition;   // selection anchor and focus (the caret)
        [NonSerialized] bool m_AllowInput, m_WasCanceled;

        public Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public ContentType contentType { get; set; }
        public LineType lineType { get; set; }
        public bool multiLine { get { return lineType != LineType.SingleLine; } }
        public bool readOnly { get; set; }
        public bool onFocusSelectAll { get; set; } = true;
        public bool shouldActivateOnSelect { get; set; } = true;
        public bool isFocused { get { return m_AllowInput; } }
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        public string text { get { return m_Text; } set { SetText(value, true); } }

        public void SetTextWithoutNotify(string input) { SetText(input, false); }

        public int caretPosition
        {
            get { return m_CaretSelectPosition; }
            set { selectionAnchorPosition = value; selectionFocusPosition = value; }
        }

        public int selectionAnchorPosition { get { return m_CaretPosition; } set { m_CaretPosition = ClampPos(value); } }
        public int selectionFocusPosition { get { return m_CaretSelectPosition; } set { m_CaretSelectPosition = ClampPos(value); } }

        int ClampPos(int pos) { return Mathf.Clamp(pos, 0, m_Text.Length); }

        void SetText(string value, bool sendCallback)
        {
            if (value == null)
                value = "";
            value = value.Replace("\0", "");
            if (lineType == LineType.SingleLine)
                value = value.Replace("\n", "").Replace("\t", "");
            if (m_Text == value)
                return;
            m_Text = value;
            m_CaretPosition = ClampPos(m_CaretPosition);
            m_CaretSelectPosition = ClampPos(m_CaretSelectPosition);
            if (sendCallback)
                onValueChanged.Invoke(m_Text);
            UpdateLabel();
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            UpdateLabel();
        }

        protected override void OnDisable()
        {
            DeactivateInputField();
            base.OnDisable();
        }

        public void ForceLabelUpdate() { UpdateLabel(); }

        void UpdateLabel()
        {
            if (textComponent != null)
                textComponent.text = contentType == ContentType.Password || contentType == ContentType.Pin
                    ? new string('*', m_Text.Length) : m_Text;
            if (placeholder != null)
                placeholder.enabled = m_Text.Length == 0;
        }

        // Focuses now (Unity waits for the next update); the field becomes the selected object.
        public void ActivateInputField()
        {
            if (isFocused || !IsActive() || !IsInteractable())
                return;
            m_AllowInput = true;
            m_OriginalText = m_Text;
            m_WasCanceled = false;
            if (onFocusSelectAll)
            {
                m_CaretPosition = m_Text.Length;
                m_CaretSelectPosition = 0;
            }
            var es = EventSystem.current;
            if (es.currentSelectedGameObject != gameObject && !es.alreadySelecting)
                es.SetSelectedGameObject(gameObject);
            UpdateLabel();
        }

        // Ends editing: Escape restores the text from before, then onEndEdit gets the text.
        public void DeactivateInputField()
        {
            if (!m_AllowInput)
                return;
            m_AllowInput = false;
            if (m_WasCanceled)
                text = m_OriginalText;
            m_CaretPosition = m_CaretSelectPosition = 0;
            if (IsInteractable())
                onEndEdit.Invoke(m_Text);
            UpdateLabel();
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            if (shouldActivateOnSelect)
                ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left)
                ActivateInputField();
        }

        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (IsActive() && IsInteractable())
                ActivateInputField();
        }

        // One key press; a key that finishes editing (Return on a single line, Escape) deactivates the field.
        public void ProcessEvent(Event e)
        {
            if (e.type == EventType.KeyDown && KeyPressed(e) == EditState.Finish)
                DeactivateInputField();
        }

        EditState KeyPressed(Event e)
        {
            switch (e.keyCode)
            {
                case KeyCode.Backspace:
                    Backspace();
                    return EditState.Continue;
                case KeyCode.Delete:
                    ForwardSpace();
                    return EditState.Continue;
                case KeyCode.LeftArrow:
                    // Arrow keys in this stub always collapse the selection and ignore Shift and
                    // Ctrl, unlike Unity, where Shift extends the selection and Ctrl moves by
                    // word; Ctrl shortcuts such as copy, paste and select all are not handled here
                    // either.
                    caretPosition = HasSelection() ? Math.Min(m_CaretPosition, m_CaretSelectPosition) : m_CaretSelectPosition - 1;
                    return EditState.Continue;
                case KeyCode.RightArrow:
                    caretPosition = HasSelection() ? Math.Max(m_CaretPosition, m_CaretSelectPosition) : m_CaretSelectPosition + 1;
                    return EditState.Continue;
                case KeyCode.Home:
                    caretPosition = 0;
                    return EditState.Continue;
                case KeyCode.End:
                    caretPosition = m_Text.Length;
                    return EditState.Continue;
                case KeyCode.Return:
                case KeyCode.KeypadEnter:
                    if (lineType != LineType.MultiLineNewline)
                        return EditState.Finish;
                    break;
                case KeyCode.Escape:
                    m_WasCanceled = true;
                    return EditState.Finish;
            }
            char c = e.character;
            if (!multiLine && (c == '\t' || c == '\r' || c == '\n'))
                return EditState.Continue;
            if (c == '\r' || c == (char)3)
                c = '\n';
            if (c == '\t' || c == '\n' || (c >= ' ' && c != (char)127))
                Insert(c);
            return EditState.Continue;
        }

        bool HasSelection() { return m_CaretPosition != m_CaretSelectPosition; }

        // Removes the selected text, leaving the caret at its start.
        void DeleteSelection()
        {
            int start = Math.Min(m_CaretPosition, m_CaretSelectPosition);
            int end = Math.Max(m_CaretPosition, m_CaretSelectPosition);
            m_Text = m_Text.Substring(0, start) + m_Text.Substring(end);
            m_CaretPosition = m_CaretSelectPosition = start;
        }

        /// <summary>
        /// Each character goes in without Unity's character validation or character limit, so a
        /// letter typed into an IntegerNumber field is kept here, while Unity drops it.
        /// </summary>
        void Insert(char c)
        {
            if (readOnly)
                return;
            DeleteSelection();
            m_Text = m_Text.Insert(m_CaretPosition, c.ToString());
            m_CaretPosition = m_CaretSelectPosition = m_CaretPosition + 1;
            Changed();
        }

        void Backspace()
        {
            if (readOnly)
                return;
            if (HasSelection())
                DeleteSelection();
            else if (m_CaretSelectPosition > 0)
            {
                m_Text = m_Text.Remove(m_CaretSelectPosition - 1, 1);
                m_CaretPosition = m_CaretSelectPosition = m_CaretSelectPosition - 1;
            }
            else
                return;
            Changed();
        }

        void ForwardSpace()
        {
            if (readOnly)
                return;
            if (HasSelection())
                DeleteSelection();
            else if (m_CaretSelectPosition < m_Text.Length)
            {
                m_Text = m_Text.Remove(m_CaretSelectPosition, 1);
                m_CaretPosition = m_CaretSelectPosition;
            }
            else
                return;
            Changed();
        }

        void Changed()
        {
            onValueChanged.Invoke(m_Text);
            UpdateLabel();
        }
    }
}
