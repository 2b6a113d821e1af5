/*
 * On the server, raises the global enemy difficulty by difficultyPerStack every time the owner's
 * team levels up.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Torreto/Passive/Difficulty", fileName = "DifficultyPassive")]
public class DifficultyPassive : PassiveAbilityDefinition
{
    public override PassiveAbilityRuntime CreateRuntime(Unit owner, AbilityModule abilityModule) => new Runtime(owner, abilityModule, this);

    public int maxStacks = 1000;
    public float difficultyPerStack = 1f;

    private class Runtime : PassiveAbilityRuntime
    {
        private DifficultyPassive Def => (DifficultyPassive)Definition;

        public Runtime(Unit owner, AbilityModule module, DifficultyPassive def) : base(owner, module, def)
        {
            MaxStacks = def.maxStacks;
            
            if (owner.IsServer)
            {
                // Each copy subscribes on its own, so two copies raise the difficulty twice per
                // level-up.
                PlayerGameDataManager.I.OnLevelUp += OnLevelUp;
            }
        }

        private void OnLevelUp(PlayerTeam team, int newLevel)
        {
            if (!Owner.IsServer) return;
            if (Owner.Team != team) return;
            
            EnemyBuffService.I.IncreaseDifficulty(Def.difficultyPerStack);
        }
    }
}
