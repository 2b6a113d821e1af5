/*
 * Fills a single ability slot and keeps its cooldown overlay current. SetupAbilities either binds
 * the slot or hides it when no ability is given, then enables per-frame polling. Each frame it
 * asks AbilitiesManager for the local team's cooldown fraction and passes it to the slot.
 */
using UnityEngine;

public class UIAbilitiesPanel : MonoBehaviour
{
    [Header("Ability Slots (UI)")]
    [SerializeField] private UIAbility abilitySlot1;

    [Header("Hotkeys")]
    [SerializeField] private int hotkey1 = 1;
    [SerializeField] private int hotkey2 = 2;

    private PlayerGameDataManager playerGameDataManager;

    [SerializeField] private bool initialized;
    private AbilityDefinition _ability1;

    public void Awake()
    {
        // The manager is cached in Awake and used for the local team on every Update.
        playerGameDataManager = PlayerGameDataManager.I;
    }

    public void SetupAbilities(AbilityDefinition ability1)
    {
        if (ability1 != null)
            abilitySlot1.Setup(ability1, hotkey1);
        else
            abilitySlot1.gameObject.SetActive(false);

        _ability1 = ability1;
        initialized = true;
    }

    private void Update()
    {

        // No cooldown work is done until SetupAbilities has run.
        if (!initialized) return;

        // The returned fraction goes straight to SetCooldownOverlay, which shows 1 - fraction as
        // fill.
        float cooldownFraction = AbilitiesManager.I.GetCooldownFraction(playerGameDataManager.localPlayerTeam, _ability1);
        abilitySlot1.SetCooldownOverlay(cooldownFraction);
    }
}
