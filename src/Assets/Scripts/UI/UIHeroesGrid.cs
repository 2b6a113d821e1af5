/*
 * Fills a content parent with hero entries for one faction, the faction entry first and then one
 * per skin, all from one prefab and all sharing the same selection callback and dev-mode flag.
 * Entries are recycled: each Initialize deactivates the previous ones into a pool and draws from
 * it before instantiating, and OnDestroy destroys what is left in the pool.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class UIHeroesGrid : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI _factionName;
    [SerializeField] private Transform _contentParent;

    /// <summary>
    /// Index 0 is the faction entry; the rest follow skinEntries order.
    /// </summary>
    private readonly List<UIUnlockableEntry> _spawnedEntries = new List<UIUnlockableEntry>();
    private readonly List<UIUnlockableEntry> _entryPool = new List<UIUnlockableEntry>();

    public IReadOnlyList<UIUnlockableEntry> SpawnedEntries => _spawnedEntries;

    public void Initialize(
        ContentEntry factionEntry,
        List<ContentEntry> skinEntries,
        UIUnlockableHeroEntry heroPrefab,
        Action<ContentEntry> onSelected,
        bool devMode)
    {
        // E.g. 4 shown entries re-initialized with 2 skins reuse 3 pooled entries and leave 1 in
        // the pool.
        ClearSpawnedEntries();

        if (_factionName != null)
            _factionName.text = factionEntry.DisplayName;

        UIUnlockableHeroEntry factionEntryInstance = GetOrCreateEntry(heroPrefab);
        factionEntryInstance.Initialize(factionEntry, onSelected);
        factionEntryInstance.SetDevMode(devMode);
        _spawnedEntries.Add(factionEntryInstance);

        foreach (ContentEntry skin in skinEntries)
        {
            UIUnlockableHeroEntry skinEntry = GetOrCreateEntry(heroPrefab);
            skinEntry.Initialize(skin, onSelected);
            skinEntry.SetDevMode(devMode);
            _spawnedEntries.Add(skinEntry);
        }
    }

    private UIUnlockableHeroEntry GetOrCreateEntry(UIUnlockableHeroEntry heroPrefab)
    {
        // Walking backward keeps indices valid across RemoveAt; destroyed entries are dropped and
        // the first live one is reused.
        for (int i = _entryPool.Count - 1; i >= 0; i--)
        {
            UIUnlockableEntry pooled = _entryPool[i];
            if (pooled == null)
            {
                _entryPool.RemoveAt(i);
                continue;
            }

            _entryPool.RemoveAt(i);
            pooled.transform.SetParent(_contentParent, false);
            // Moving to the last sibling keeps layout order equal to _spawnedEntries order.
            pooled.transform.SetAsLastSibling();
            pooled.gameObject.SetActive(true);
            return pooled as UIUnlockableHeroEntry;
        }

        return Instantiate(heroPrefab, _contentParent);
    }

    private void ClearSpawnedEntries()
    {
        foreach (UIUnlockableEntry entry in _spawnedEntries)
        {
            if (entry == null)
                continue;
            entry.gameObject.SetActive(false);
            _entryPool.Add(entry);
        }
        _spawnedEntries.Clear();
    }

    public void SetDevMode(bool devMode)
    {
        foreach (UIUnlockableEntry entry in _spawnedEntries)
        {
            entry.SetDevMode(devMode);
        }
    }

    private void OnDestroy()
    {
        foreach (UIUnlockableEntry entry in _entryPool)
        {
            if (entry != null)
                Destroy(entry.gameObject);
        }
        _entryPool.Clear();
    }
}
