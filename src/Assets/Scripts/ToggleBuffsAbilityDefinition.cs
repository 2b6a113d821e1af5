/*
 * Scans the owner's active buffs from BuffService once, then swaps buffA for buffB or the reverse.
 * The chosen side is mirrored to clients as a bool animator parameter: true while buffB is
 * applied, false while buffA is.
 */
using UnityEngine;

/// <summary>
/// Toggle-способность: если на цели есть buffA — снимает его и накладывает buffB;
/// если есть buffB — снимает его и накладывает buffA; если нет ни одного — просто применяет buffA.
/// Работает только на сервере. Кулдаун читается из базового AbilityDefinition.
/// </summary>
[CreateAssetMenu(fileName = "ToggleBuffsAbility", menuName = "Torreto/Abilities/Toggle Buffs")]
public class ToggleBuffsAbilityDefinition : AbilityDefinition
{
    [Header("Toggle Buffs Settings")]
    [Tooltip("Первый бафф (вариант A)")]
    public BuffDefinition buffA;

    [Tooltip("Второй бафф (вариант B)")]
    public BuffDefinition buffB;

    [SerializeField]
    private string animatorChangeParam = "";
    public override bool ServerExecute(Unit owner)
    {
        if (owner == null || owner.IsDead || !owner.IsServer)
            return false;

        if (buffA == null || buffB == null)
            return false;

        if (BuffService.I == null)
            return false;

        // Определяем, какой из баффов уже активен
        var activeBuffs = BuffService.I.GetActiveBuffs(owner);
        // Stops early once both are found. If both buffs are present, the hasA branch wins: buffA
        // is removed and buffB is applied without the existing buffB being removed first.
        bool hasA = false, hasB = false;
        for (int i = 0; i < activeBuffs.Count; i++)
        {
            var def = activeBuffs[i].Definition;
            if (!hasA && def == buffA) hasA = true;
            if (!hasB && def == buffB) hasB = true;
            if (hasA && hasB) break;
        }
        
        if (hasA)
        {
            BuffService.I.RemoveBuffs(owner, null, buffA);
            BuffService.I.ApplyBuff(owner, buffB, this);
            if (!string.IsNullOrEmpty(animatorChangeParam))
            {
                owner.animatorUnitModule.SetBoolClientRPC(animatorChangeParam, true);
            }
        }
        else
        {
            // With neither buff active, only buffA is applied and the animator bool is set to
            // false.
            if (hasB)
                BuffService.I.RemoveBuffs(owner, null, buffB);
            BuffService.I.ApplyBuff(owner, buffA, this);
            if (!string.IsNullOrEmpty(animatorChangeParam))
            {
                owner.animatorUnitModule.SetBoolClientRPC(animatorChangeParam, false);
            }
        }

        return true;
    }

    /// <summary>
    /// Editor defaults, applied when the asset is created or reset in the Inspector.
    /// </summary>
    private void Reset()
    {
        displayName = "Переключение баффов";
        cooldownSeconds = 1f;
        abilityType = AbilityType.INSTANT;
    }

    private void OnValidate()
    {
        // Clamps a negative cooldown to zero on every Inspector edit.
        if (cooldownSeconds < 0f) cooldownSeconds = 0f;
    }
}
