// Stand-in for TMP_Dropdown: keeps its options and chosen value; the caption shows the chosen option. The option list is never drawn; the host picks an option.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// value is clamped to the options and a change raises onValueChanged; captionText shows the chosen option's text.
    /// </summary>
    public class TMP_Dropdown : Selectable
    {
        [Serializable]
        public class OptionData
        {
            [SerializeField] private string m_Text;

            public OptionData() { }
            public OptionData(string text) { m_Text = text; }

            public string text { get => m_Text; set => m_Text = value; }
        }

        [Serializable] public class DropdownEvent : UnityEvent<int> { }

        [SerializeField] private TMP_Text m_CaptionText;
        [SerializeField] private List<OptionData> m_Options = new List<OptionData>();
        [SerializeField] private int m_Value;
        [SerializeField] private DropdownEvent m_OnValueChanged = new DropdownEvent();

        public TMP_Text captionText { get => m_CaptionText; set { m_CaptionText = value; RefreshShownValue(); } }
        public DropdownEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }

        public int value
        {
            get => m_Value;
            set => SetValue(value);
        }

        public void SetValueWithoutNotify(int input) => SetValue(input, false);

        private void SetValue(int v, bool sendCallback = true)
        {
            if (v == m_Value || m_Options.Count == 0) return;
            m_Value = Mathf.Clamp(v, 0, m_Options.Count - 1);
            RefreshShownValue();
            if (sendCallback) m_OnValueChanged.Invoke(m_Value);
        }

        protected override void Start()
        {
            base.Start();
            RefreshShownValue();
        }

        public void RefreshShownValue()
        {
            OptionData data = m_Options.Count > 0 && m_Value >= 0 ? m_Options[Mathf.Clamp(m_Value, 0, m_Options.Count - 1)] : null;
            if (m_CaptionText != null) m_CaptionText.text = data?.text ?? "";
        }

        public void AddOptions(List<string> optionList)
        {
            foreach (var s in optionList) m_Options.Add(new OptionData(s));
            RefreshShownValue();
        }

        public void ClearOptions()
        {
            m_Options.Clear();
            m_Value = 0;
            RefreshShownValue();
        }

        /// <summary>
        /// The host's choice from the open list: the option whose text is <paramref name="choice"/> (ignoring case), else the
        /// option at that index. Sets value as picking an item does (raising onValueChanged on a change). False when the
        /// dropdown is not active or interactable, or no option matches.
        /// </summary>
        internal bool Choose(string choice)
        {
            if (!IsActive() || !IsInteractable()) return false;
            int index = m_Options.FindIndex(o => string.Equals(o.text, choice, StringComparison.OrdinalIgnoreCase));
            if (index < 0 && (!int.TryParse(choice, out index) || index < 0 || index >= m_Options.Count)) return false;
            value = index;
            return true;
        }
    }
}
