// Stand-in for TMP_InputField: keeps its text and rules; the host's typing goes through the content type's character validation and the character limit.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// Setting <see cref="text"/> from code takes the string as is (as TMP does) and raises onValueChanged. Typing
    /// (<see cref="TypeText"/>, used by the host) focuses the field (onSelect; the first character replaces the whole
    /// text, TMP's select-all on focus), adds each character that the content type's validation and the character limit
    /// allow (onValueChanged per change), and on Enter submits: onSubmit, then onEndEdit and onDeselect as the field lets go.
    /// </summary>
    public class TMP_InputField : Selectable
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }

        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public class SelectionEvent : UnityEvent<string> { }

        private const string EmailSpecialCharacters = "!#$%&'*+-/=?^_`{|}~";

        [SerializeField] private ContentType m_ContentType = ContentType.Standard;
        [SerializeField] private LineType m_LineType = LineType.SingleLine;
        [SerializeField] private int m_CharacterLimit;
        [SerializeField] protected string m_Text = "";
        [SerializeField] private SubmitEvent m_OnEndEdit = new SubmitEvent();
        [SerializeField] private SubmitEvent m_OnSubmit = new SubmitEvent();
        [SerializeField] private SelectionEvent m_OnSelect = new SelectionEvent();
        [SerializeField] private SelectionEvent m_OnDeselect = new SelectionEvent();
        [SerializeField] private OnChangeEvent m_OnValueChanged = new OnChangeEvent();

        [NonSerialized] private bool _focused, _selectAllOnType, _finishing, _refocus;

        public string text
        {
            get => m_Text;
            set => SetText(value);
        }

        private void SetText(string value)
        {
            if (m_Text == value) return;
            m_Text = (value ?? "").Replace("\0", string.Empty);
            m_OnValueChanged.Invoke(m_Text);
        }

        public int characterLimit { get => m_CharacterLimit; set => m_CharacterLimit = Math.Max(0, value); }

        /// <summary>As TMP enforces it: every content type but Standard, Autocorrected and Custom is single-line.</summary>
        public ContentType contentType
        {
            get => m_ContentType;
            set
            {
                m_ContentType = value;
                if (value != ContentType.Standard && value != ContentType.Autocorrected && value != ContentType.Custom) m_LineType = LineType.SingleLine;
            }
        }

        public SubmitEvent onSubmit { get => m_OnSubmit; set => m_OnSubmit = value; }

        protected override void OnDisable()
        {
            DeactivateInputField();
            base.OnDisable();
        }

        /// <summary>Gives the field focus (onSelect); while a submit is being handled, focus comes back once the field has let go.</summary>
        public void ActivateInputField()
        {
            if (!IsActive() || !IsInteractable()) return;
            if (_finishing) { _refocus = true; return; }
            if (_focused) return;
            _focused = true;
            _selectAllOnType = true;
            m_OnSelect.Invoke(m_Text);
        }

        /// <summary>Takes focus away: onEndEdit, then onDeselect.</summary>
        public void DeactivateInputField()
        {
            if (!_focused) return;
            _focused = false;
            _selectAllOnType = false;
            m_OnEndEdit.Invoke(m_Text);
            m_OnDeselect.Invoke(m_Text);
        }

        /// <summary>
        /// The host's typing: focuses the field and types <paramref name="input"/>; a newline is Enter (a new line only in a
        /// MultiLineNewline field). With <paramref name="pressEnter"/> the typing ends with Enter. False when the field is
        /// not active or not interactable.
        /// </summary>
        internal bool TypeText(string input, bool pressEnter)
        {
            if (!IsActive() || !IsInteractable()) return false;
            ActivateInputField();
            foreach (char c in input ?? "")
            {
                if (!_focused) break;
                if ((c == '\n' || c == '\r') && m_LineType != LineType.MultiLineNewline) { Submit(); return true; }
                if (c == '\r') continue;
                Append(c);
            }
            if (pressEnter && _focused) Submit();
            return true;
        }

        private void Append(char c)
        {
            string current = _selectAllOnType ? "" : m_Text;
            if (m_CharacterLimit > 0 && current.Length >= m_CharacterLimit) return;
            char v = Validate(current, current.Length, c);
            if (v == '\0') return;
            _selectAllOnType = false;
            SetText(current + v);
        }

        private void Submit()
        {
            _finishing = true;
            try
            {
                m_OnSubmit.Invoke(m_Text);
                DeactivateInputField();
            }
            finally { _finishing = false; }
            if (_refocus) { _refocus = false; ActivateInputField(); }
        }

        /// <summary>TMP's per-character validation for the content type; '\0' rejects the character.</summary>
        private char Validate(string t, int pos, char ch)
        {
            switch (m_ContentType)
            {
                case ContentType.IntegerNumber:
                case ContentType.DecimalNumber:
                    if (ch >= '0' && ch <= '9') return ch;
                    if (ch == '-' && pos == 0 && !t.StartsWith("-")) return ch;
                    if ((ch == '.' || ch == ',') && m_ContentType == ContentType.DecimalNumber && t.IndexOf('.') < 0 && t.IndexOf(',') < 0) return ch;
                    return '\0';
                case ContentType.Pin:
                    return ch >= '0' && ch <= '9' ? ch : '\0';
                case ContentType.Alphanumeric:
                    return ch >= 'A' && ch <= 'Z' || ch >= 'a' && ch <= 'z' || ch >= '0' && ch <= '9' ? ch : '\0';
                case ContentType.Name:
                    char before = pos > 0 ? t[pos - 1] : ' ';
                    if (char.IsLetter(ch))
                    {
                        if (char.IsLower(ch) && before == ' ') return char.ToUpper(ch);
                        if (char.IsUpper(ch) && pos > 0 && before != ' ' && before != '\'') return char.ToLower(ch);
                        return ch;
                    }
                    if (ch == '\'' && !t.Contains("'") && (pos == 0 || before != ' ' && before != '\'')) return ch;
                    if (ch == ' ' && pos > 0 && before != ' ' && before != '\'') return ch;
                    return '\0';
                case ContentType.EmailAddress:
                    if (ch >= 'A' && ch <= 'Z' || ch >= 'a' && ch <= 'z' || ch >= '0' && ch <= '9') return ch;
                    if (ch == '@' && t.IndexOf('@') < 0) return ch;
                    if (EmailSpecialCharacters.IndexOf(ch) >= 0) return ch;
                    if (ch == '.' && (pos == 0 || t[pos - 1] != '.')) return ch;
                    return '\0';
                default:
                    return ch;
            }
        }
    }
}
