/*
 * Maps string keys to UI icon sprites. The serialized key/sprite list is copied into a
 * case-insensitive dictionary when the asset is enabled, when it is edited in the inspector, or on
 * the first lookup. A key that is not found falls back to a single default sprite.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "IconDatabase", menuName = "Torreto/UI/Icon Database")]
public class IconDatabase : ScriptableObject
{
    [System.Serializable]
    private class IconEntry
    {
        public string key;
        public Sprite sprite;
    }

    [SerializeField] private List<IconEntry> icons = new List<IconEntry>();
    [SerializeField] private Sprite defaultIcon;

    private Dictionary<string, Sprite> _iconsByKey;

    private void OnEnable()
    {
        RebuildCache();
    }

    private void OnValidate()
    {
        RebuildCache();
    }

    /// <summary>
    /// Returns true whenever a sprite is handed back, including the default, so true does not mean
    /// the key itself matched; it returns false only when the key misses and defaultIcon is unset.
    /// </summary>
    public bool TryGetIcon(string key, out Sprite sprite)
    {
        EnsureCache();

        if (!string.IsNullOrWhiteSpace(key) &&
            _iconsByKey.TryGetValue(key, out sprite) &&
            sprite != null)
        {
            return true;
        }

        sprite = defaultIcon;
        return sprite != null;
    }

    public Sprite GetIconOrDefault(string key)
    {
        TryGetIcon(key, out Sprite sprite);
        return sprite;
    }

    private void EnsureCache()
    {
        if (_iconsByKey == null)
            RebuildCache();
    }

    private void RebuildCache()
    {
        _iconsByKey = new Dictionary<string, Sprite>(System.StringComparer.OrdinalIgnoreCase);

        for (int i = 0; i < icons.Count; i++)
        {
            IconEntry entry = icons[i];

            if (entry == null)
                continue;

            if (string.IsNullOrWhiteSpace(entry.key))
                continue;

            if (entry.sprite == null)
                continue;

            // Keys compare ignoring case, so "Damage" and "damage" share one slot and the later
            // list entry wins.
            _iconsByKey[entry.key] = entry.sprite;
        }
    }
}
