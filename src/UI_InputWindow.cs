/*
 * Keeps a TMP input field's text within a set of characters and a length, and passes the filtered
 * text to callbacks. ConfigureInline must run first. It detaches the listeners, writes the
 * filtered initial text silently and then reattaches them, so the initial text fires no callback.
 * Each later edit is filtered again and written back silently only if filtering changed it.
 * onChange gets the text only when notifyOnChange is set, while ending the edit always sends it to
 * onSubmit.
 */
using System;
using System.Text;
using TMPro;
using UnityEngine;

/// <summary>
/// Окно ввода строки, встроенное в UI: оставляет только разрешённые символы (не длиннее maxLength),
/// сообщает об изменениях и о завершении ввода.
/// </summary>
public class UI_InputWindow : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI titleText;
    [SerializeField] private TMP_InputField inputField;

    private string _allowedChars;
    private int _maxLength;
    private Action<string> _onSubmit;
    private Action<string> _onChange;
    private bool _notifyOnChange;

    public void ConfigureInline(string title, string initial, string allowedChars, int maxLength,
        Action<string> onSubmit, Action<string> onChange, bool notifyOnChange)
    {
        _allowedChars = allowedChars;
        _maxLength = maxLength;
        _onSubmit = onSubmit;
        _onChange = onChange;
        _notifyOnChange = notifyOnChange;

        if (titleText != null) titleText.text = title;
        if (inputField == null) return;

        inputField.onValueChanged.RemoveListener(OnValueChanged);
        inputField.onEndEdit.RemoveListener(OnEndEdit);
        inputField.SetTextWithoutNotify(Filter(initial));
        inputField.onValueChanged.AddListener(OnValueChanged);
        inputField.onEndEdit.AddListener(OnEndEdit);
    }

    private void OnValueChanged(string value)
    {
        string filtered = Filter(value);
        if (filtered != value) inputField.SetTextWithoutNotify(filtered);
        if (_notifyOnChange) _onChange?.Invoke(filtered);
    }

    private void OnEndEdit(string value)
    {
        string filtered = Filter(value);
        if (filtered != value) inputField.SetTextWithoutNotify(filtered);
        _onSubmit?.Invoke(filtered);
    }

    private string Filter(string value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        var sb = new StringBuilder(value.Length);
        foreach (char c in value)
        {
            // A maxLength of 0 or less means no limit. With maxLength 3, "abcde" becomes "abc".
            if (_maxLength > 0 && sb.Length >= _maxLength) break;
            // A null or empty allowedChars lets every character through. Rejected characters do
            // not count toward the length: with allowed "01" and maxLength 2, "a0b1 1" gives "01".
            if (string.IsNullOrEmpty(_allowedChars) || _allowedChars.IndexOf(c) >= 0) sb.Append(c);
        }
        return sb.ToString();
    }
}
