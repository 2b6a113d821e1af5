/*
 * Plays and stops one serialized activation feedback player on top of the base unit VFX container,
 * and does nothing when the player is not assigned.
 */
using UnityEngine;
using MoreMountains.Feedbacks;

/// <summary>
/// VFX-контейнер для Светоча: проигрывает и останавливает эффект активации.
/// </summary>
public class SvetochViewInternalVFXContainer : UnitViewInternalVFXContainer
{
    [SerializeField]
    private MMF_Player svetochActivationVFX;

    public void PlayActivationVFX()
    {
        if (svetochActivationVFX != null)
        {
            svetochActivationVFX.PlayFeedbacks();
        }
    }

    public void StopActivationVFX()
    {
        if (svetochActivationVFX != null)
        {
            svetochActivationVFX.StopFeedbacks();
        }
    }
}
