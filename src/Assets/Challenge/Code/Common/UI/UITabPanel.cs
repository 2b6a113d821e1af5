/*
 * Switches between tab pages, each entry pairing a UITabButton with a content object. Clicks on
 * the tabs' Buttons, the public NextTab and PrevTab, and the gamepad bumper actions all lead to
 * SelectTab. SelectTab activates one content object, updates every button's visuals and then fires
 * the chosen button's click. That click reaches the listener from BindButtons, which calls
 * SelectTab again, and the _selecting flag turns that nested call into a no-op. Bumper input is
 * ignored while a key rebind is waiting.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public class UITabPanel : MonoBehaviour
{
    [System.Serializable]
    public class TabEntry
    {
        public UITabButton button;
        public GameObject content;
    }

    [Header("Gamepad Input")]
    [Tooltip("Действие RB / правый бампер — следующая вкладка")]
    [SerializeField] private InputActionReference nextTabAction;

    [Tooltip("Действие LB / левый бампер — предыдущая вкладка")]
    [SerializeField] private InputActionReference prevTabAction;

    private int _activeIndex;
    /// <summary>
    /// Reentrancy guard held during SelectTab.
    /// </summary>
    private bool _selecting;

    [SerializeField] private bool selectFirstTabOnEnable = true;
    [SerializeField] private List<TabEntry> tabs = new List<TabEntry>();

    private void OnEnable()
    {
        BindButtons();

        if (selectFirstTabOnEnable)
        {
            int first = FindFirstSelectableTabIndex();
            if (first >= 0)
                SelectTab(first);
        }
    }

    private int FindFirstSelectableTabIndex()
    {
        for (int i = 0; i < tabs.Count; i++)
        {
            var btn = tabs[i].button;
            // An entry without a button counts as selectable here, whereas IsTabSwitchable skips
            // it.
            if (btn == null) return i;
            if (!btn.gameObject.activeInHierarchy) continue;
            var uiButton = btn.GetComponent<Button>();
            if (uiButton == null || uiButton.interactable) return i;
        }
        return -1;
    }

    private void BindButtons()
    {
        for (int i = 0; i < tabs.Count; i++)
        {
            if (tabs[i].button == null) continue;
            var btn = tabs[i].button.GetComponent<Button>();
            if (btn == null) continue;

            // Clears every listener on the Button, so each enable leaves exactly one SelectTab
            // handler per tab.
            btn.onClick.RemoveAllListeners();
            // Copies the index so each lambda keeps its own value instead of the loop variable's
            // final one.
            int captured = i;
            btn.onClick.AddListener(() => SelectTab(captured));
        }
    }

    private void Update()
    {
        // Only listen for RB/LB when nothing is waiting for a key rebind
        bool rebinding = UIAnyKeyPanel.I != null && UIAnyKeyPanel.I.IsWaitingForKey;
        if (rebinding) return;

        // RB / правый бампер
        if (nextTabAction != null && nextTabAction.action.WasPressedThisFrame())
            NextTab();

        // LB / левый бампер
        if (prevTabAction != null && prevTabAction.action.WasPressedThisFrame())
            PrevTab();
    }

    public void NextTab()
    {
        if (tabs.Count <= 1) return;
        int start = _activeIndex;
        for (int i = 0; i < tabs.Count; i++) {
            // Example: with 4 tabs and tab 3 active, candidates are 0, 1, 2, 3; the last candidate
            // is the current tab, so with nothing else switchable it is reselected.
            int candidate = (start + 1 + i) % tabs.Count;
            if (IsTabSwitchable(candidate)) { SelectTab(candidate); return; }
        }
    }

    public void PrevTab()
    {
        if (tabs.Count <= 1) return;
        int start = _activeIndex;
        for (int i = 0; i < tabs.Count; i++) {
            // Adding Count keeps the operand non-negative: with tab 0 active among 4, candidates
            // are 3, 2, 1, 0.
            int candidate = (start - 1 - i + tabs.Count) % tabs.Count;
            if (IsTabSwitchable(candidate)) { SelectTab(candidate); return; }
        }
    }

    public void SelectTab(int index)
    {
        if (tabs.Count == 0 || _selecting)
            return;

        _selecting = true;

        // Out-of-range indices are clamped, e.g. 7 with 3 tabs selects tab 2.
        _activeIndex = Mathf.Clamp(index, 0, tabs.Count - 1);

        for (int i = 0; i < tabs.Count; i++)
        {
            bool isActive = i == _activeIndex;

            tabs[i].button?.SetState(isActive);

            if (tabs[i].content != null)
                tabs[i].content.SetActive(isActive);
        }

        // Fires after visuals and content are set, so other listeners on the button see the new
        // tab already active.
        tabs[_activeIndex].button?.Click();

        _selecting = false;
    }

    private bool IsTabSwitchable(int index)
    {
        if (index < 0 || index >= tabs.Count) return false;
        var btn = tabs[index].button;
        if (btn == null) return false;
        if (!btn.gameObject.activeInHierarchy) return false;
        var uiBtn = btn.GetComponent<Button>();
        return uiBtn == null || uiBtn.interactable;
    }
}
