using UnityEngine;

/// <summary>
/// Minimap marker switched on and off at runtime: while the component is enabled its icon is on the minimap
/// and follows the object.
/// </summary>
[DisallowMultipleComponent]
public class MinimapDynamicIcon : MonoBehaviour, IMiniMapEntry
{
    [SerializeField] private Color iconColor = Color.white;
    [SerializeField] private float iconSize = 8f;

    private Vector3 _shownPosition;

    private void OnEnable()
    {
        PushToMinimap(transform.position, iconColor, iconSize);
    }

    private void Update()
    {
        if (transform.position != _shownPosition)
            PushToMinimap(transform.position, iconColor, iconSize);
    }

    private void OnDisable()
    {
        RemoveIcon();
    }

    // Minimap API
    public void PushToMinimap(Vector3 worldPosition, Color iconColor, float size)
    {
        _shownPosition = worldPosition;
        MinimapController.I?.AddStaticIcon(this, worldPosition, iconColor, size);
    }

    public void RemoveIcon()
    {
        MinimapController.I?.RemoveStaticIcon(this);
    }
}
