/*
 * Drives one ability slot icon. Setup binds it to an ability, shows the icon and hides the
 * cooldown overlay. After that, every AbilityUsed event for the same ability id from the local
 * player's team swaps the slot between the primary and secondary icon. SetCooldownOverlay sets the
 * overlay fill from a fraction.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class UIAbility : MonoBehaviour
{
    [SerializeField] private Image hotkeySprite;
    [SerializeField] private List<Sprite> hotkeys;
    [SerializeField] private Image abilitySprite;
    [SerializeField] private Image cooldownSprite;

    [SerializeField] private AbilityDefinition sourceAbility;

    /// <summary>
    /// Guards UpdateIcon so events that arrive before Setup are ignored.
    /// </summary>
    [SerializeField] private bool isInitialized;

    private void OnEnable()
    {
        AbilitiesManager.AbilityUsed += UpdateIcon;
    }

    private void OnDisable()
    {
        AbilitiesManager.AbilityUsed -= UpdateIcon;
    }

    public void Setup(AbilityDefinition ability, int hotkey)
    {
        sourceAbility = ability;
        abilitySprite.sprite = ability.icon;
        abilitySprite.enabled = true;
        cooldownSprite.fillAmount = 1;
        cooldownSprite.sprite = ability.icon;
        cooldownSprite.enabled = false;
        gameObject.SetActive(true);
        isInitialized = true;
    }

    private void UpdateIcon(PlayerTeam team, AbilityDefinition ability)
    {
        // Events from other teams, or before Setup has run, are ignored.
        if (team != PlayerGameDataManager.I.localPlayerTeam || !isInitialized) return;
        if (ability.abilityId != sourceAbility.abilityId) return;

        // Toggles icons by comparing against the primary one. Showing the primary switches to the
        // secondary, and anything else switches back to the primary.
        if (ability.icon == abilitySprite.sprite)
        {
            abilitySprite.sprite = ability.secondaryIcon;
            cooldownSprite.sprite = ability.secondaryIcon;
        }
        else
        {
            abilitySprite.sprite = ability.icon;
            cooldownSprite.sprite = ability.icon;
        }
    }

    /// <summary>
    /// Fill is 1 - f clamped. For example, f = 0.25 gives 0.75, f at 1 or above gives 0, and f at 0
    /// or below gives a full overlay.
    /// </summary>
    public void SetCooldownOverlay(float f)
    {
        if (f <= 0)
        {
            cooldownSprite.enabled = true;
            cooldownSprite.fillAmount = 1;
        }
        else
        {
            cooldownSprite.enabled = true;
            cooldownSprite.fillAmount = 1 - Mathf.Clamp01(f);
        }
    }
}
