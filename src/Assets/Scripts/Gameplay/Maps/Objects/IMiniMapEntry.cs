using UnityEngine;

/// <summary>
/// Map object shown as a static icon on the minimap (MinimapController keys its icons by the entry).
/// </summary>
public interface IMiniMapEntry
{
    void PushToMinimap(Vector3 worldPosition, Color iconColor, float size);
    void RemoveIcon();
}
