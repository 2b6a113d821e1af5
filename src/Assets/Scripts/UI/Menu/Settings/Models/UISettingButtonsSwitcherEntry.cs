/*
 * Lets the player step through a list of string options with left and right buttons or left/right
 * navigation, showing the current option's text and one dot per option. ApplyDefinition loads the
 * options and the starting index. Each later index change then goes through RefreshValueText
 * (which also recolors the dots) and UpdateButtonColors, is written to the binding, and raises
 * ValueChanged. The index is clamped into the option list, and each arrow is tinted by whether the
 * entry is selected and whether it can still move.
 */
using System.Collections.Generic;
using TorreTo.Audio;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UISettingButtonsSwitcherEntry : UISettingEntry
{
    [SerializeField] private Button leftButton;
    [SerializeField] private Button rightButton;
    [SerializeField] private TMP_Text valueText;
    [SerializeField] private Image dotImagePrefab;
    [SerializeField] private Transform dotCountRoot;
    [SerializeField] private Color dotSelectedColor = Color.white;
    [SerializeField] private Color dotUnselectedColor = Color.gray;
    [SerializeField] private FmodSoundEventPlayer soundEventPlayer; 

    /// <summary>
    /// Arrow tints for two states: whether the entry is selected and whether that arrow can still
    /// move; SetButtonColor picks among them.
    /// </summary>
    private static readonly Color ColorSelectedActive = Color.white;
    private static readonly Color ColorSelectedInactive = new Color(0.23921569f, 0.4392157f, 0.49803922f, 1f);
    private static readonly Color ColorNormalActive = new Color(0.8117647f, 0.6745098f, 0.40392157f, 1f);
    private static readonly Color ColorNormalInactive = Color.white;

    private readonly List<string> options = new();
    private readonly List<Image> dots = new();
    /// <summary>
    /// Index into options, kept within 0..options.Count-1 by clamping on load and by the boundary
    /// checks in the click handlers.
    /// </summary>
    private int currentIndex;

    public int Value => currentIndex;

    private void OnEnable()
    {
        if (leftButton != null)
        {
            leftButton.onClick.AddListener(OnLeftButtonClicked);
        }

        if (rightButton != null)
        {
            rightButton.onClick.AddListener(OnRightButtonClicked);
        }

        // Before ApplyDefinition runs, options is empty, so both arrows get the inactive color.
        UpdateButtonColors();
    }

    private void OnDisable()
    {
        if (leftButton != null)
        {
            leftButton.onClick.RemoveListener(OnLeftButtonClicked);
        }

        if (rightButton != null)
        {
            rightButton.onClick.RemoveListener(OnRightButtonClicked);
        }
    }

    protected override void ApplyDefinition(UISettingDefinition definition, UISettingBinding binding)
    {
        options.Clear();
        options.AddRange(definition.dropdownOptions);
        // A placeholder replaces an empty list, so options[currentIndex] stays valid without
        // further count checks.
        if (options.Count == 0)
        {
            options.Add("Option");
        }

        var maxIndex = Mathf.Max(0, options.Count - 1);
        // A bound value overrides the definition default, and both are clamped. Example: with 3
        // options, a default of 5 gives index 2 and a bound value of -1 gives index 0.
        currentIndex = Mathf.Clamp(definition.dropdownDefaultIndex, 0, maxIndex);

        if (binding != null && binding.TryGetInt(out var intValue))
        {
            currentIndex = Mathf.Clamp(intValue, 0, maxIndex);
        }

        RebuildDots();
        RefreshValueText();
        UpdateButtonColors();
    }

    private void OnLeftButtonClicked()
    {
        // The click sound plays before the boundary check, so it also plays when the index is
        // already at the end and nothing changes.
        if (soundEventPlayer)
        {
            soundEventPlayer.PlayManual();
        }
        
        if (options.Count == 0 || currentIndex <= 0)
        {
            return;
        }

        currentIndex--;
        RefreshValueText();
        UpdateButtonColors();
        // The binding is written before ValueChanged is raised, so listeners read the updated
        // stored value.
        Binding?.TrySetInt(currentIndex);
        NotifyValueChanged();
    }

    private void OnRightButtonClicked()
    {
        if (soundEventPlayer)
        {
            soundEventPlayer.PlayManual();
        }
        
        if (options.Count == 0 || currentIndex >= options.Count - 1)
        {
            return;
        }

        currentIndex++;
        RefreshValueText();
        UpdateButtonColors();
        Binding?.TrySetInt(currentIndex);
        NotifyValueChanged();
    }

    private void RefreshValueText()
    {
        if (valueText == null)
        {
            RefreshDots();
            return;
        }

        if (options.Count == 0)
        {
            valueText.text = string.Empty;
            RefreshDots();
            return;
        }

        valueText.text = options[currentIndex];
        RefreshDots();
    }

    private void RebuildDots()
    {
        dots.Clear();

        // dots is cleared before the early return, so with no root or prefab RefreshDots has
        // nothing to color.
        if (dotCountRoot == null || dotImagePrefab == null || options.Count == 0)
        {
            return;
        }

        // Existing children of the root are destroyed, walking backward, before one dot is created
        // per option.
        for (var i = dotCountRoot.childCount - 1; i >= 0; i--)
        {
            Destroy(dotCountRoot.GetChild(i).gameObject);
        }

        for (var i = 0; i < options.Count; i++)
        {
            var dot = Instantiate(dotImagePrefab, dotCountRoot);
            dots.Add(dot);
        }

        RefreshDots();
    }

    private void RefreshDots()
    {
        for (var i = 0; i < dots.Count; i++)
        {
            var dot = dots[i];
            if (dot == null)
            {
                continue;
            }

            var isSelected = i == currentIndex;
            dot.color = isSelected ? dotSelectedColor : dotUnselectedColor;
        }
    }

    protected override void OnMoveLeft()
    {
        OnLeftButtonClicked();
    }

    protected override void OnMoveRight()
    {
        OnRightButtonClicked();
    }

    protected override void OnSelectionChanged()
    {
        UpdateButtonColors();
    }

    private void UpdateButtonColors()
    {
        var isEntrySelected = IsSelected;
        var canGoLeft = currentIndex > 0;
        // Example: 3 options at index 2 gives canGoLeft true and canGoRight false.
        var canGoRight = options.Count > 0 && currentIndex < options.Count - 1;

        SetButtonColor(leftButton, isEntrySelected, canGoLeft);
        SetButtonColor(rightButton, isEntrySelected, canGoRight);
    }

    private static void SetButtonColor(Button button, bool selected, bool canChange)
    {
        if (button == null || button.targetGraphic == null)
        {
            return;
        }

        var graphic = button.targetGraphic;
        Color color;
        if (selected)
        {
            color = canChange ? ColorSelectedActive : ColorSelectedInactive;
        }
        else
        {
            color = canChange ? ColorNormalActive : ColorNormalInactive;
        }

        graphic.color = color;
    }
}
