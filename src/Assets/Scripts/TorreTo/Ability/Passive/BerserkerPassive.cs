/*
 * Gives armor that grows with team level, plus extra flat armor while the owner slides. Setup
 * happens only on the server: it subscribes to level-ups, places a zero percent armor modifier and
 * starts a per-frame coroutine. Each level-up swaps the percent modifier for one worth
 * armorPercentPerLevel times the new level. The coroutine adds or removes the flat modifier as
 * sliding movement starts or stops.
 */
using System.Collections;
using UnityEngine;

[CreateAssetMenu(menuName = "Torreto/Passive/Berserker", fileName = "BerserkerPassive")]
public class BerserkerPassive : PassiveAbilityDefinition
{
    public override PassiveAbilityRuntime CreateRuntime(Unit owner, AbilityModule abilityModule) => new Runtime(owner, abilityModule, this);

    public float flatArmor = 50f;
    public float armorPercentPerLevel = 0.02f;

    private class Runtime : PassiveAbilityRuntime
    {
        private StatsModule _stats;
        private FreeLookKinematicController _controller;
        
        private StatModifier _flatMod;
        private StatModifier _percentMod;
        private bool _isBuffActive;
        private Vector3 _lastPosition;

        private BerserkerPassive Def => (BerserkerPassive)Definition;

        public Runtime(Unit owner, AbilityModule module, BerserkerPassive def) : base(owner, module, def)
        {
            _stats = owner.GetComponent<StatsModule>();
            _controller = owner.GetComponent<FreeLookKinematicController>();

            if (!owner.IsServer) return;

            PlayerGameDataManager.I.OnLevelUp += OnLevelUp;
            _lastPosition = owner.transform.position;
            
            // A zero-valued modifier exists from the start, so OnLevelUp always has one to remove
            // before adding the next.
            _percentMod = new StatModifier(0f, StatModType.IndependentMultiplicator, source: this);
            _stats.AddStatModifier(StatType.Armor, _percentMod);

            owner.StartCoroutine(UpdateCoroutine());
        }

        private void OnLevelUp(PlayerTeam team, int newLevel)
        {
            if (!Owner.IsServer)
                return;
                
            if (Owner.Team != team) 
                return;

            _stats.RemoveStatModifier(StatType.Armor, _percentMod);
            // The modifier is replaced, not stacked: at level 5 with 0.02 per level it is worth
            // 0.1.
            _percentMod = new StatModifier(Def.armorPercentPerLevel * newLevel, StatModType.IndependentMultiplicator, source: this);
            _stats.AddStatModifier(StatType.Armor, _percentMod);
        }

        private IEnumerator UpdateCoroutine()
        {
            while (true)
            {
                yield return null;

                Vector3 currentPos = Owner.transform.position;
                Vector3 delta = currentPos - _lastPosition;
                
                // Only horizontal movement counts, and only while the controller reports sliding.
                // The squared step must exceed 0.0001, that is, more than 0.01 units in one frame.
                // Without a controller the unit never counts as moving.
                bool isMoving = (_controller != null && _controller.IsSliding) && delta.x * delta.x + delta.z * delta.z > 0.0001f;
                _lastPosition = currentPos;
                
                if (isMoving)
                {
                    // The flag stops the flat bonus from being added again every frame.
                    if (!_isBuffActive)
                        ApplyBuff();
                }
                else
                {
                    if (_isBuffActive)
                        RemoveBuff();
                }
            }
        }

        private void ApplyBuff()
        {
            _flatMod = new StatModifier(Def.flatArmor, StatModType.Flat, source: this);
            _stats.AddStatModifier(StatType.Armor, _flatMod);
            _isBuffActive = true;
        }

        private void RemoveBuff()
        {
            if (_flatMod != null)
                _stats.RemoveStatModifier(StatType.Armor, _flatMod);
            _flatMod = null;
            _isBuffActive = false;
        }
    }
}
