using UnityEngine;

/// <summary>
/// Object a player can interact with (buildings, spots, chests).
/// </summary>
public interface IInteractable
{
    PlayerInteract playerInteract { get; set; }
    bool isEnabled { get; }
    Transform Transform { get; }
    HouseType housePrefabType { get; }

    void Interact(PlayerInteract interactor);
}
