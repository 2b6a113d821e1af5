/// <summary>
/// Interactable chest: shows its panel while focused and has a secondary action.
/// </summary>
public interface IChestInteractable : IInteractable
{
    void ShowPanel(bool show);
    void SecondaryInteract();
}
