using System.Collections.Generic;
using UnityEngine;

public class UIBuildingActionPanel : MonoBehaviour, IService
{
    [SerializeField] private UIBuidingAction actionButtonPrefab;
    [SerializeField] private Transform actionButtonsContainer;

    private readonly List<UIBuidingAction> actionButtons = new List<UIBuidingAction>();

    /// <summary>
    /// Resolved through the service locator on every access, not cached.
    /// </summary>
    public static UIBuildingActionPanel I => ServiceLocator.I.GetService<UIBuildingActionPanel>();

    /// <summary>
    /// Called with the building whose actions should be listed.
    /// </summary>
    public void Show(PlayerBuilding building) { }
}
