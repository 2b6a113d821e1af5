/*
 * Spawns floating DamageNumbersPro popups (damage, hero damage, gold, meta currency, level-up,
 * evade, crit, mega crit, lifesteal, barrier) at an offset above a target transform. Each public
 * or event-driven spawn method first asks TrySpawn for a slot, spawns the prefab, tags it with the
 * target's entity id and, for most kinds, makes it follow the target. TrackDespawn then hands the
 * slot back when the popup despawns. The shared _activeCount dictionary therefore caps how many
 * popups of one prefab exist at once. Level-up and meta-currency popups are driven by events
 * subscribed in OnEnable rather than by direct calls.
 */
using System.Collections.Generic;
using DamageNumbersPro;
using UnityEngine;

public class PopUpsManager : MonoBehaviour, IService
{
    [SerializeField]
    private Vector3 currencyNumberOffset = new Vector3(0f, 1.5f, 0f);

    [SerializeField]
    private Vector3 metaCurrencyNumberOffset = new Vector3(0f, 2.2f, 0f);

    [SerializeField]
    private Vector3 damageNumberOffset = new Vector3(0f, 1.5f, 0f);

    [SerializeField]
    private Vector3 levelUpTextOffset = new Vector3(0f, 1.5f, 0f);

    [SerializeField]
    private Vector3 damageToHeroNumberOffset = new Vector3(0f, 1.5f, 0f);

    [SerializeField]
    private Vector3 evadeTextOffset = new Vector3(0f, 1.5f, 0f);

    [SerializeField]
    private Vector3 critTextOffset = new Vector3(0f, 1.5f, 0f);

    [SerializeField]
    private Vector3 megaCritTextOffset = new Vector3(0f, 1.5f, 0f);

    [SerializeField]
    private Vector3 lifestealTextOffset = new Vector3(0f, 1.5f, 0f);

    [SerializeField]
    private Vector3 barrierNumberOffset = new Vector3(0f, 1.5f, 0f);

    /// <summary>
    /// Cap per prefab on popups that are alive at the same time; spawn requests beyond it are
    /// dropped, not queued.
    /// </summary>
    [SerializeField]
    private int maxActivePerType = 100;

    public DamageNumber damageNumber;

    public DamageNumber currencyNumber;

    public DamageNumber metaCurrencyNumber;

    public DamageNumber levelUpText;

    public DamageNumber damageToHeroNumber;

    public DamageNumber evadeText;

    public DamageNumber critText;

    public DamageNumber megaCritText;

    public DamageNumber lifestealText;

    public DamageNumber barrierNumber;

    /// <summary>
    /// Live popup count per prefab, keyed by the prefab's instance ID, so every popup kind has its
    /// own budget.
    /// </summary>
    private readonly Dictionary<int, int> _activeCount = new Dictionary<int, int>(8);

    /// <summary>
    /// Time.time value before which SpawnGoldNumber does nothing.
    /// </summary>
    private float _suppressGoldPopupUntil;

    public static PopUpsManager I => ServiceLocator.I.GetService<PopUpsManager>();

    /// <summary>
    /// Reserves a slot for the prefab, or returns false when its live count has reached
    /// maxActivePerType. A missing key reads as 0. With the default cap of 100 and 100 live gold
    /// popups, the 101st call returns false and no popup appears until one despawns. The slot is
    /// taken before Spawn runs, so every successful call must be paired with TrackDespawn.
    /// </summary>
    private bool TrySpawn(DamageNumber prefab, out int prefabId)
    {
        prefabId = prefab.GetInstanceID();
        _activeCount.TryGetValue(prefabId, out var count);
        if (count >= maxActivePerType)
        {
            return false;
        }
        _activeCount[prefabId] = count + 1;
        return true;
    }

    /// <summary>
    /// Decrements the prefab's count when this instance raises OnDespawn. The handler removes
    /// itself on its first run, so it decrements at most once per subscription. The count &gt; 0
    /// guard keeps the count from going below zero.
    /// </summary>
    private void TrackDespawn(DamageNumber instance, int prefabId)
    {
        System.Action handler = null;
        handler = delegate
        {
            instance.OnDespawn -= handler;
            if (_activeCount.TryGetValue(prefabId, out var count) && count > 0)
            {
                _activeCount[prefabId] = count - 1;
            }
        };
        instance.OnDespawn += handler;
    }

    /// <summary>
    /// Opens a window in which gold popups are skipped; for example, at Time.time 10 with the
    /// default 0.5, gold calls are ignored until 10.5.
    /// </summary>
    public void SuppressGoldPopup(float duration = 0.5f) => _suppressGoldPopupUntil = Time.time + duration;

    /// <summary>
    /// Both services must already be registered with the ServiceLocator when this component is
    /// enabled, because their static accessors are read here.
    /// </summary>
    private void OnEnable()
    {
        PlayerGameDataManager.I.OnLevelUp += ProcedLevelUpText;
        MetaCurrencyService.I.OnCoinGranted += SpawnMetaCurrencyPopup;
    }

    private void OnDisable()
    {
        PlayerGameDataManager.I.OnLevelUp -= ProcedLevelUpText;
        MetaCurrencyService.I.OnCoinGranted -= SpawnMetaCurrencyPopup;
    }

    /// <summary>
    /// Level-up handler: places the popup above the hero unit of the team that levelled up and
    /// keeps it following that hero.
    /// </summary>
    private void ProcedLevelUpText(PlayerTeam team, int level)
    {
        if (!TrySpawn(levelUpText, out var prefabId))
        {
            return;
        }
        Transform transform = PlayerGameDataManager.I.GetTeamHeroUnit(team).transform;
        DamageNumber damageNumber = levelUpText.Spawn(transform.position + levelUpTextOffset);
        // Popups spawned over the same object share a spam group named after that object's entity
        // id.
        damageNumber.spamGroup = transform.gameObject.GetEntityId().ToString();
        damageNumber.SetFollowedTarget(transform);
        TrackDespawn(damageNumber, prefabId);
    }

    public void SpawnDamageToHero(Transform transform, float amount)
    {
        if (!TrySpawn(damageToHeroNumber, out var prefabId))
        {
            return;
        }
        DamageNumber damageNumber = damageToHeroNumber.Spawn(transform.position + damageToHeroNumberOffset, amount);
        damageNumber.spamGroup = transform.gameObject.GetEntityId().ToString();
        damageNumber.SetFollowedTarget(transform);
        TrackDespawn(damageNumber, prefabId);
    }

    /// <summary>
    /// Unlike most kinds, plain damage numbers and barrier numbers never call SetFollowedTarget, so
    /// nothing here ties them to the target after they spawn.
    /// </summary>
    public void SpawnDamageNumber(Transform transform, float amount)
    {
        if (!TrySpawn(this.damageNumber, out var prefabId))
        {
            return;
        }
        DamageNumber damageNumber = this.damageNumber.Spawn(transform.position + damageNumberOffset, amount);
        damageNumber.spamGroup = transform.gameObject.GetEntityId().ToString();
        TrackDespawn(damageNumber, prefabId);
    }

    public void SpawnLifestealText(Transform transform, float amount)
    {
        if (!TrySpawn(lifestealText, out var prefabId))
        {
            return;
        }
        DamageNumber damageNumber = lifestealText.Spawn(transform.position + lifestealTextOffset, amount);
        damageNumber.spamGroup = transform.gameObject.GetEntityId().ToString();
        damageNumber.SetFollowedTarget(transform);
        TrackDespawn(damageNumber, prefabId);
    }

    public void SpawnGoldNumber(Transform transform, float amount)
    {
        // The suppression check runs before TrySpawn, so a suppressed call does not reserve a slot
        // that no despawn would give back.
        if (Time.time < _suppressGoldPopupUntil)
        {
            return;
        }
        if (!TrySpawn(currencyNumber, out var prefabId))
        {
            return;
        }
        DamageNumber damageNumber = currencyNumber.Spawn(transform.position + currencyNumberOffset, amount);
        damageNumber.spamGroup = transform.gameObject.GetEntityId().ToString();
        damageNumber.SetFollowedTarget(transform);
        TrackDespawn(damageNumber, prefabId);
    }

    private void SpawnMetaCurrencyPopup(int amount)
    {
        if (!TrySpawn(metaCurrencyNumber, out var prefabId))
        {
            return;
        }
        // Meta-currency grants carry no target, so the popup is placed above the local player's
        // unit.
        Transform transform = PlayerGameDataManager.I.GetLocalPlayerUnit().transform;
        DamageNumber damageNumber = metaCurrencyNumber.Spawn(transform.position + metaCurrencyNumberOffset, amount);
        damageNumber.spamGroup = transform.gameObject.GetEntityId().ToString();
        damageNumber.SetFollowedTarget(transform);
        TrackDespawn(damageNumber, prefabId);
    }

    public void SpawnBarrierNumber(Transform transform, float amount)
    {
        // The barrier prefab is optional; when it is not assigned, this returns before TrySpawn
        // and no slot is counted.
        if (barrierNumber == null || !TrySpawn(barrierNumber, out var prefabId))
        {
            return;
        }
        DamageNumber damageNumber = barrierNumber.Spawn(transform.position + barrierNumberOffset, amount);
        damageNumber.spamGroup = transform.gameObject.GetEntityId().ToString();
        TrackDespawn(damageNumber, prefabId);
    }

    public void SpawnEvadeText(Transform transform)
    {
        if (!TrySpawn(evadeText, out var prefabId))
        {
            return;
        }
        DamageNumber damageNumber = evadeText.Spawn(transform.position + evadeTextOffset);
        damageNumber.spamGroup = transform.gameObject.GetEntityId().ToString();
        damageNumber.SetFollowedTarget(transform);
        TrackDespawn(damageNumber, prefabId);
    }

    public void SpawnCritText(Transform transform)
    {
        if (!TrySpawn(critText, out var prefabId))
        {
            return;
        }
        DamageNumber damageNumber = critText.Spawn(transform.position + critTextOffset);
        damageNumber.spamGroup = transform.gameObject.GetEntityId().ToString();
        damageNumber.SetFollowedTarget(transform);
        TrackDespawn(damageNumber, prefabId);
    }

    public void SpawnMegaCritText(Transform transform)
    {
        if (!TrySpawn(megaCritText, out var prefabId))
        {
            return;
        }
        DamageNumber damageNumber = megaCritText.Spawn(transform.position + megaCritTextOffset);
        damageNumber.spamGroup = transform.gameObject.GetEntityId().ToString();
        damageNumber.SetFollowedTarget(transform);
        TrackDespawn(damageNumber, prefabId);
    }
}
