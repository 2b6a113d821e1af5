/*
 * Copies the player's purchased bonus levels into a per-session lookup and answers level and
 * effect queries from that copy. Awake publishes the instance through I. Start reads each database
 * entry's level from BonusService and then raises OnSessionBonusesLoaded, so listeners must
 * subscribe before Start. Later purchases change the stored levels but not this dictionary.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Applies meta bonuses as a frozen snapshot at session start.
/// Purchases made after the snapshot do NOT affect the current session.
/// </summary>
public class BonusApplicator : MonoBehaviour
{
    public static BonusApplicator I { get; private set; }

    [Tooltip("База данных всех бонусов.")]
    [SerializeField] private BonusDatabase _database;

    /// <summary>
    /// Holds only bonuses with a level above zero, so a missing id reads as level 0.
    /// </summary>
    private Dictionary<string, int> _sessionSnapshot = new();

    public event Action<IReadOnlyDictionary<string, int>> OnSessionBonusesLoaded;


    private void Awake()
    {
        I = this;
    }

    private void Start()
    {
        BuildSnapshot();
        OnSessionBonusesLoaded?.Invoke(_sessionSnapshot);
    }

    private void OnDestroy()
    {
        // Clears the static only while it still points here, so an instance that replaced it in
        // its own Awake is kept.
        if (I == this)
            I = null;
    }


    public int GetLevel(BonusDefinition bonus)
    {
        if (bonus == null) return 0;
        return _sessionSnapshot.TryGetValue(bonus.BonusId, out int level) ? level : 0;
    }

    public float GetValue(BonusDefinition bonus)
    {
        int level = GetLevel(bonus);
        if (level <= 0) return 0f;
        // Levels are 1-based. Level 2 reads levels[1].effectValue, and a level past the defined
        // data yields 0.
        return bonus.GetLevelData(level)?.effectValue ?? 0f;
    }

    public bool IsActive(BonusDefinition bonus) => GetLevel(bonus) > 0;

    private void BuildSnapshot()
    {
        _sessionSnapshot.Clear();

        if (_database == null)
        {
            Debug.LogError("[BonusApplicator] BonusDatabase не назначена в инспекторе!");
            return;
        }

        foreach (BonusDefinition bonus in _database.All)
        {
            if (bonus == null) continue;
            int level = BonusService.I.GetLevel(bonus);
            if (level > 0)
                _sessionSnapshot[bonus.BonusId] = level;
        }

        if (Application.isEditor)
            Debug.Log($"[BonusApplicator] Снимок бонусов: {_sessionSnapshot.Count} активных.");
    }
}
