using Unity.Netcode.Components;
using UnityEngine;

/// <summary>
/// Animator with client authority - server doesn't control it.
/// Values are synced from owner.
/// </summary>
public class OwnerNetworkAnimator : NetworkAnimator
{
    /// <summary>
    /// The child Animator is looked up before base.Awake runs, so the base initialisation sees it
    /// when the field is left empty.
    /// </summary>
    private void Awake()
    {
        if(Animator == null)
            Animator = GetComponentInChildren<Animator>();

        base.Awake();
    }

    /// <summary>
    /// False makes the owning client, not the server, the writer of animator state.
    /// </summary>
    protected override bool OnIsServerAuthoritative()
    {
        return false; // Клиент владеет анимацией
    }
}
