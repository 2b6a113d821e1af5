/*
 * On the server, pays the owner's team coins for each positive hit the owner takes, without
 * changing the damage.
 */
using UnityEngine;

[CreateAssetMenuAttribute(menuName = "Torreto/Passive/DamageToGoldPassive", fileName = "DamageToGoldPassive")]
public class DamageToGoldPassive : PassiveAbilityDefinition
{
    public override PassiveAbilityRuntime CreateRuntime(Unit owner, AbilityModule abilityModule) => new Runtime(owner, abilityModule, this);

    [Tooltip("Доля входящего урона, конвертируемая в золото (0.1 = 10%)")]
    public float goldPerDamageRatio = 0.1f;

    private class Runtime : PassiveAbilityRuntime, IIncomingDamageListener
    {
        private readonly float _ratio;

        public Runtime(Unit owner, AbilityModule module, DamageToGoldPassive def) : base(owner, module, def)
        {
            _ratio = def.goldPerDamageRatio;
            owner.Damageable?.AddIncomingDamageListener(this);
        }

        float IIncomingDamageListener.OnIncomingDamage(float amount, Unit source, Unit target)
        {
            if (!Owner.IsServer || amount <= 0f)
                return amount;

            // Coins are rounded down per hit. At a ratio of 0.1, 25 damage gives 2 coins and any
            // hit under 10 damage gives none.
            int gold = Mathf.FloorToInt(amount * _ratio);
            if (gold > 0)
            {
                PlayerCoinCounter.I?.AddCoins(Owner.Team, gold);
            }

            return amount;
        }
    }
}
