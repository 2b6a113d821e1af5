/*
 * Drives a numeric settings row: a slider shows and edits the value, two buttons and left/right
 * navigation step it, and a text label shows it formatted. ApplyDefinition loads the range and
 * starting value from the definition and binding while the change listener is detached. After
 * that, every slider change, whether dragged or stepped, passes through OnSliderValueChanged. That
 * handler writes back to the binding, refreshes the label and button tints, and raises the change
 * notification. Button tints depend on whether the row is selected and whether the value can still
 * move in that button's direction.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// Settings row that reads/writes a numeric binding through a slider,
/// with decrement/increment buttons stepping the value by stepSize.
/// </summary>
public class UISettingSliderEntry : UISettingEntry
{
    /// <summary>
    /// Tints for the step buttons, chosen by whether the row is selected and whether that button
    /// can still move the value.
    /// </summary>
    private static readonly Color ColorSelectedActive = Color.white;
    private static readonly Color ColorSelectedInactive = new Color(0.23921569f, 0.43921569f, 0.49803922f);
    private static readonly Color ColorNormalActive = new Color(0.81176472f, 0.67450982f, 0.40392157f);
    private static readonly Color ColorNormalInactive = Color.white;

    [SerializeField] private Slider slider;
    [SerializeField] private Button decrementButton;
    [SerializeField] private Button incrementButton;
    [SerializeField] private TMP_Text valueText;
    [SerializeField] private string valueFormat = "0";
    [SerializeField] private float stepSize = 1f;

    /// <summary>
    /// Makes OnSliderValueChanged return early, so range and value changes made while loading a
    /// definition are not written back to the binding.
    /// </summary>
    private bool isApplyingDefinition;
    /// <summary>
    /// Tracks the slider listener so that OnEnable, OnDisable and ApplyDefinition never add it
    /// twice or remove it when it is absent.
    /// </summary>
    private bool isSliderCallbackRegistered;

    public float Value
    {
        get
        {
            if (slider == null)
            {
                return 0f;
            }

            return slider.value;
        }
    }

    private void OnEnable()
    {
        if (slider != null && !isSliderCallbackRegistered)
        {
            slider.onValueChanged.AddListener(OnSliderValueChanged);
            isSliderCallbackRegistered = true;
        }

        decrementButton?.onClick.AddListener(OnDecrementClicked);
        incrementButton?.onClick.AddListener(OnIncrementClicked);
        UpdateButtonColors();
    }

    private void OnDisable()
    {
        if (slider != null && isSliderCallbackRegistered)
        {
            slider.onValueChanged.RemoveListener(OnSliderValueChanged);
            isSliderCallbackRegistered = false;
        }

        decrementButton?.onClick.RemoveListener(OnDecrementClicked);
        incrementButton?.onClick.RemoveListener(OnIncrementClicked);
    }

    protected override void ApplyDefinition(UISettingDefinition definition, UISettingBinding binding)
    {
        if (slider == null)
        {
            return;
        }

        // The listener is detached before the range changes, because setting minValue or maxValue
        // can clamp the slider's current value and fire onValueChanged. The finally block
        // reattaches it only if it was attached on entry.
        bool removedCallback = isSliderCallbackRegistered;
        if (removedCallback)
        {
            slider.onValueChanged.RemoveListener(OnSliderValueChanged);
            isSliderCallbackRegistered = false;
        }

        isApplyingDefinition = true;
        try
        {
            // Min and max are put in order so a reversed definition still works: sliderMin 10 and
            // sliderMax 0 give the range 0 to 10.
            float min = Mathf.Min(definition.sliderMin, definition.sliderMax);
            float max = Mathf.Max(definition.sliderMin, definition.sliderMax);
            slider.minValue = min;
            slider.maxValue = max;
            slider.wholeNumbers = definition.sliderWholeNumbers;

            float currentValue;
            // Float storage is tried first, then int, then the definition default, and each is
            // clamped to the range. For example, an int binding returning 15 with range 0 to 10
            // shows 10. The clamped value is not written back to storage here.
            if (binding != null && binding.TryGetFloat(out currentValue))
            {
                currentValue = Mathf.Clamp(currentValue, min, max);
            }
            else
            {
                int currentIntValue;
                float fallbackValue = Mathf.Clamp(definition.sliderDefaultValue, min, max);
                if (binding != null && binding.TryGetInt(out currentIntValue))
                {
                    fallbackValue = Mathf.Clamp(currentIntValue, min, max);
                }

                currentValue = fallbackValue;
            }

            // Sets the value without raising the event, so loading a definition alone does not
            // count as a user change.
            slider.SetValueWithoutNotify(currentValue);
            UpdateValueText(currentValue);
            UpdateButtonColors();
        }
        finally
        {
            isApplyingDefinition = false;
            if (removedCallback)
            {
                slider.onValueChanged.AddListener(OnSliderValueChanged);
                isSliderCallbackRegistered = true;
            }
        }
    }

    private void OnSliderValueChanged(float newValue)
    {
        if (isApplyingDefinition)
        {
            return;
        }

        // A binding without a float setter receives the value rounded to an int, so 2.6 becomes 3.
        // A null Binding is skipped, but the label still updates and the change is still notified.
        if (Binding != null && !Binding.TrySetFloat(newValue))
        {
            Binding.TrySetInt(Mathf.RoundToInt(newValue));
        }

        UpdateValueText(newValue);
        UpdateButtonColors();
        NotifyValueChanged();
    }

    private void UpdateValueText(float value)
    {
        if (valueText == null)
        {
            return;
        }

        // valueFormat is a numeric format string. With the default "0", the value 7.6 is shown as
        // 8.
        valueText.text = value.ToString(valueFormat);
    }

    private void OnDecrementClicked()
    {
        StepValue(-stepSize);
    }

    private void OnIncrementClicked()
    {
        StepValue(stepSize);
    }

    private void StepValue(float delta)
    {
        if (slider == null)
        {
            return;
        }

        // Clamps to the slider range, then rounds when wholeNumbers is on. For example, value 9
        // plus step 1 with max 10 gives 10, and a further step stays at 10. Assigning slider.value
        // raises onValueChanged, which performs the write to the binding.
        float newValue = Mathf.Clamp(slider.value + delta, slider.minValue, slider.maxValue);
        if (slider.wholeNumbers)
        {
            newValue = Mathf.Round(newValue);
        }

        slider.value = newValue;
    }

    protected override void OnMoveLeft()
    {
        StepValue(-stepSize);
    }

    protected override void OnMoveRight()
    {
        StepValue(stepSize);
    }

    protected override void OnSelectionChanged()
    {
        UpdateButtonColors();
    }

    private void UpdateButtonColors()
    {
        if (slider == null)
        {
            return;
        }

        bool selected = IsSelected;
        // Each direction counts as active only while the value is strictly inside the range on
        // that side. So at the minimum, the decrement button takes the inactive tint.
        bool canDecrement = slider.value > slider.minValue;
        bool canIncrement = slider.value < slider.maxValue;

        SetButtonColor(decrementButton, selected, canDecrement);
        SetButtonColor(incrementButton, selected, canIncrement);
    }

    private static void SetButtonColor(Button button, bool selected, bool canChange)
    {
        // A button without a target graphic keeps its current color.
        if (button == null || button.targetGraphic == null)
        {
            return;
        }

        Graphic graphic = button.targetGraphic;
        Color targetColor;

        if (selected)
        {
            targetColor = canChange ? ColorSelectedActive : ColorSelectedInactive;
        }
        else
        {
            targetColor = canChange ? ColorNormalActive : ColorNormalInactive;
        }

        graphic.color = targetColor;
    }
}
