/*
 * Turns presses of the two buttons into a skin step of -1 or +1 for the local client, which
 * LobbyFactionManager.CycleSkin applies. Listeners are added in OnEnable and removed in OnDisable,
 * so a disabled selector sends nothing and re-enabling it does not add them twice.
 */
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Кнопки смены скина локального игрока в лобби: листают разблокированные скины его фракции через LobbyFactionManager.
/// </summary>
public class LobbySkinSelector : MonoBehaviour
{
    [SerializeField] private Button previousSkinButton;
    [SerializeField] private Button nextSkinButton;

    private void OnEnable()
    {
        previousSkinButton.onClick.AddListener(OnPrevious);
        nextSkinButton.onClick.AddListener(OnNext);
    }

    private void OnDisable()
    {
        previousSkinButton.onClick.RemoveListener(OnPrevious);
        nextSkinButton.onClick.RemoveListener(OnNext);
    }

    private void OnPrevious() => Cycle(-1);

    private void OnNext() => Cycle(1);

    private void Cycle(int direction)
    {
        var factionMgr = LobbyFactionManager.I;
        // Without a faction manager or a network manager the press is dropped.
        if (factionMgr == null || NetworkManager.Singleton == null) return;

        factionMgr.CycleSkin(NetworkManager.Singleton.LocalClientId, direction);
    }
}
