using UnityEngine;

/// <summary>
/// Root of a unit's visual (the hero's view prefab): gives the renderers whose materials the unit switches.
/// </summary>
public class ViewModule : MonoBehaviour
{
    private Renderer[] _renderers;

    public Renderer[] Renderers => _renderers ??= GetComponentsInChildren<Renderer>(true);
}
