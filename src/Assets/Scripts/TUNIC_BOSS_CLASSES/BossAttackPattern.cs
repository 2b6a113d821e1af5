/*
 * One configurable boss attack. On a cooldown measured in session time, it optionally starts the
 * boss's pattern animation. It then starts a coroutine on the owner that spawns BossDamageZone
 * objects, visiting players in turn. Each player gets burstCount zones, burstInterval seconds
 * apart, aimed at the player, at a predicted point, or at the boss itself, depending on targeting.
 * BossModule calls Initialize before UpdateMe so that the first use waits for firstUseDelay.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
class BossAttackPattern
{
    public string patternName;
    public float cooldown;
    float nextAllowedTime;
    public BossDamageZone attackEffect;
    public float firstUseDelay;
    public int burstCount;
    public float burstInterval;

    [Tooltip("Время предсказания позиции цели (сек)")]
    public float predictionTime = 2f;

    public enum TargetingMode
    {
        PlayerPosition,
        InFrontPredicted,
        OnItsOwnPosition
    }

    [Tooltip("Остановить босса и проигрывать анимацию способности во время паттерна")]
    public bool playAnimation;
    [Tooltip("Индекс слота способности для аниматора/legacy (обычно 0)")]
    public int animationIndex;
    [Tooltip("Явная длительность анимации (сек). 0 = взять длину ability-клипа из LegacyAnimationHelper, если он есть")]
    public float animationDurationOverride;

    [Tooltip("Способ выбора точки атаки")]
    public TargetingMode targeting;

    public void Initialize()
    {
        nextAllowedTime = firstUseDelay;
    }

    public void Initialize(float currentTime)
    {
        nextAllowedTime = currentTime + firstUseDelay;
    }

    public void UpdateMe(Unit owner, List<Unit> playerCharacters, float currentTime, BossModule boss)
    {
        if (currentTime >= nextAllowedTime)
        {
            // The cooldown restarts when the attack starts, not when its coroutine ends, so bursts
            // longer than the cooldown can run alongside the next one.
            nextAllowedTime = currentTime + cooldown;

            if (playAnimation && boss != null && owner != null)
            {
                // The override length is used when positive, otherwise the ability clip length; a
                // result of 0 skips the animation but the attack still fires.
                float animDuration = GetAnimationDuration(owner);
                if (animDuration > 0f)
                {
                    boss.StartPatternAnimation(animationIndex, animDuration, currentTime);
                }
            }

            owner.StartCoroutine(ExecuteAttackCoroutine(owner, playerCharacters, boss));
        }
    }

    private float GetAnimationDuration(Unit owner)
    {
        if (animationDurationOverride > 0f)
            return animationDurationOverride;

        if (owner != null)
        {
            var helper = owner.GetComponentInChildren<LegacyAnimationHelper>();
            if (helper != null && helper.abilityClip != null)
                return helper.abilityClip.length;
        }

        return 0f;
    }

    private IEnumerator ExecuteAttackCoroutine(Unit owner, List<Unit> playerCharacters, BossModule boss)
    {
        // Players are served one after another: with burstCount 3 and burstInterval 0.5, the first
        // player's zones spawn at about 0, 0.5 and 1 seconds, and the second player's first zone
        // spawns in that same last frame.
        foreach (var target in playerCharacters)
        {
            if (owner == null || owner.IsDead) break;
            if (target == null || target.IsDead) continue;

            // A burstCount of 0 or less spawns nothing.
            for (int i = 0; i < burstCount; i++)
            {
                if (owner.IsDead) yield break;

                Vector3 attackPosition = target.transform.position;

                if (targeting == TargetingMode.InFrontPredicted)
                {
                    if (boss != null)
                    {
                        attackPosition = boss.GetPredictedTargetPosition(owner, target, predictionTime);
                    }
                }
                else if (targeting == TargetingMode.OnItsOwnPosition)
                {
                    attackPosition = owner.transform.position;
                }

                bool ignoreUnit = targeting == TargetingMode.InFrontPredicted;
                // Each zone gets the boss as owner and the boss's current Damage stat.
                GameObjectSpawner.I.SpawnObject(attackEffect.gameObject, attackPosition, Quaternion.identity, ignoreUnit)
                    .GetComponent<BossDamageZone>().Initialize(owner, owner.stats.Damage);

                if (i < burstCount - 1)
                {
                    float elapsed = 0f;
                    // The wait uses frame time, not session time, and ends the whole coroutine if
                    // the boss dies during it.
                    while (elapsed < burstInterval)
                    {
                        if (owner.IsDead) yield break;
                        elapsed += Time.deltaTime;
                        yield return null;
                    }
                }
            }
        }
    }
}
