using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Minimap: static icons of map objects, placed over the map image by their position inside the terrain bounds.
/// </summary>
public class MinimapController : MonoBehaviour, IService
{
    public static MinimapController I => ServiceLocator.I.GetService<MinimapController>();

    [Tooltip("Map image; icons are children of it")]
    [SerializeField] private RectTransform mapRect;
    [Tooltip("Icon template")]
    [SerializeField] private Image iconPrefab;

    private readonly Dictionary<IMiniMapEntry, Image> _staticIcons = new Dictionary<IMiniMapEntry, Image>();

    /// <summary>Shows (or moves) the entry's icon; size is the icon's size on the map in pixels.</summary>
    public void AddStaticIcon(IMiniMapEntry entry, Vector3 worldPosition, Color color, float size)
    {
        if (entry == null || mapRect == null || iconPrefab == null) return;

        if (!_staticIcons.TryGetValue(entry, out Image icon) || icon == null)
        {
            icon = Instantiate(iconPrefab, mapRect);
            _staticIcons[entry] = icon;
        }

        icon.color = color;
        icon.rectTransform.sizeDelta = new Vector2(size, size);
        icon.rectTransform.anchoredPosition = WorldToMap(worldPosition);
    }

    public void RemoveStaticIcon(IMiniMapEntry entry)
    {
        if (entry == null || !_staticIcons.TryGetValue(entry, out Image icon)) return;

        _staticIcons.Remove(entry);
        if (icon != null)
            Destroy(icon.gameObject);
    }

    /// <summary>Position on the map (from its centre) of a world position inside the terrain bounds.</summary>
    private Vector2 WorldToMap(Vector3 worldPosition)
    {
        TerrainBoundsProvider bounds = TerrainBoundsProvider.I;
        if (bounds == null || !bounds.TryGetBounds(out _)) return Vector2.zero;

        Vector2 size = bounds.SizeXZ;
        float u = size.x > 0f ? (worldPosition.x - bounds.MinXZ.x) / size.x : 0.5f;
        float v = size.y > 0f ? (worldPosition.z - bounds.MinXZ.y) / size.y : 0.5f;
        Vector2 mapSize = mapRect.rect.size;
        return new Vector2((u - 0.5f) * mapSize.x, (v - 0.5f) * mapSize.y);
    }
}
