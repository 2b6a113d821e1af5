/*
 * ScriptableObject asset that maps each SoundEvent to an FMOD event path. GetPath answers lookups
 * from a dictionary built lazily from the serialized entries. SyncWithEnum, also reached through
 * Rebuild, regenerates the entry list from the enum, carries paths over by name and discards that
 * dictionary so the next lookup rebuilds it.
 */
using System.Collections.Generic;
using FMODUnity;
using UnityEngine;

namespace TorreTo.Audio
{
    [CreateAssetMenu(fileName = "SoundEventDatabase", menuName = "Torreto/Audio/Sound Event Database")]
    public class SoundEventDatabase : ScriptableObject
    {
        [System.Serializable]
        public class Entry
        {
            public SoundEvent eventType;
            /// <summary>
            /// Hidden in the Inspector and written by SyncWithEnum; it is the key used to carry a
            /// path across syncs.
            /// </summary>
            [HideInInspector] public string name;
            public string fmodEventPath;
        }

        [SerializeField]
        private List<Entry> entries = new List<Entry>();
        
        public IReadOnlyList<Entry> Entries => entries;

        private Dictionary<SoundEvent, string> cache;

        public string GetPath(SoundEvent evt)
        {
            // Built once, so later edits to entries are not seen until SyncWithEnum clears the
            // cache. When two entries share an eventType, the first one wins.
            if (cache == null)
            {
                cache = new Dictionary<SoundEvent, string>(entries.Count);
                foreach (var e in entries)
                {
                    if (!cache.ContainsKey(e.eventType))
                        cache.Add(e.eventType, e.fmodEventPath);
                }
            }

            // Returns null for an event with no entry; an entry with an empty path returns the
            // empty string.
            return cache.TryGetValue(evt, out var path) ? path : null;
        }

        public void SyncWithEnum()
        {
            // Сохраняем старые настройки пути, если вдруг имя совпало (хотя мы идем по порядку)
            var oldMap = new Dictionary<string, string>(System.StringComparer.Ordinal);
            foreach (var e in entries)
            {
                // An entry with no stored name is keyed by its eventType's name instead.
                var key = string.IsNullOrEmpty(e.name) ? e.eventType.ToString() : e.name;
                if (!oldMap.ContainsKey(key))
                    oldMap.Add(key, e.fmodEventPath);
            }

            var newEntries = new List<Entry>();

            // Проходим по всем событиям в enum в строгом порядке объявления
            var values = System.Enum.GetValues(typeof(SoundEvent));
            // Iterates in the order Enum.GetValues returns, producing exactly one entry per
            // returned value.
            foreach (SoundEvent eventType in values)
            {
                var eventName = eventType.ToString();
                
                // Example: the old entries are name A with path P and name C with path Q, and the
                // enum now has A and B. The result is A with P, B with an empty path, and C's path
                // is dropped, so a renamed enum member loses its path.
                oldMap.TryGetValue(eventName, out var oldPath);

                newEntries.Add(new Entry
                {
                    eventType = eventType,
                    name = eventName,
                    fmodEventPath = oldPath ?? string.Empty
                });
            }

            entries = newEntries;
            cache = null;
        }

        public void Rebuild()
        {
            SyncWithEnum();
        }

    }
}
