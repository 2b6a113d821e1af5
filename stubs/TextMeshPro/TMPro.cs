// Stand-in for TextMeshPro (TMPro): text components, font assets, input field and dropdown (state only, no text layout).
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public enum AtlasPopulationMode { Static = 0, Dynamic = 1, DynamicOS = 2 }

    public class TMP_FontAsset : ScriptableObject
    {
        public List<TMP_FontAsset> fallbackFontAssetTable = new List<TMP_FontAsset>();
        [field: SerializeField] public AtlasPopulationMode atlasPopulationMode { get; set; }
        [field: SerializeField] public Font sourceFontFile { get; set; }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] protected string m_text = "";
        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public float alpha { get => color.a; set { Color c = color; c.a = value; color = c; } }
        /// <summary>
        /// Empty here, whereas TextMeshPro regenerates the text mesh at once.
        /// </summary>
        public void ForceMeshUpdate() { }
    }

    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [SerializeField] private string m_Text = "";
        [field: SerializeField] public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        [field: SerializeField] public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public string text { get => m_Text; set { string v = value ?? ""; if (v == m_Text) return; m_Text = v; onValueChanged.Invoke(v); } }
        public void SetTextWithoutNotify(string input) => m_Text = input ?? "";
    }

    public class TMP_Dropdown : Selectable
    {
        [Serializable]
        public class OptionData
        {
            [field: SerializeField] public string text { get; set; }
            public OptionData() { }
            public OptionData(string text) { this.text = text; }
        }
        [Serializable] public class DropdownEvent : UnityEvent<int> { }

        [SerializeField] private List<OptionData> m_Options = new List<OptionData>();
        [SerializeField] private int m_Value;
        [field: SerializeField] public TMP_Text captionText { get; set; }
        [field: SerializeField] public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();

        public List<OptionData> options { get => m_Options; set { m_Options = value; RefreshShownValue(); } }
        public int value { get => m_Value; set => Set(value, true); }
        public void SetValueWithoutNotify(int input) => Set(input, false);

        private void Set(int input, bool notify)
        {
            int v = Mathf.Clamp(input, 0, Mathf.Max(0, m_Options.Count - 1));
            if (v == m_Value) return;
            m_Value = v;
            RefreshShownValue();
            if (notify) onValueChanged.Invoke(v);
        }

        public void AddOptions(List<OptionData> options) { m_Options.AddRange(options); RefreshShownValue(); }
        public void ClearOptions() { m_Options.Clear(); m_Value = 0; RefreshShownValue(); }
        public void RefreshShownValue()
        {
            if (captionText != null) captionText.text = m_Value < m_Options.Count ? m_Options[m_Value]?.text ?? "" : "";
        }
    }
}
