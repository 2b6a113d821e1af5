using DG.Tweening;
using MoreMountains.Feedbacks;
using UnityEngine;

#if UNITY_EDITOR
using UnityEditor;
#endif

public class UnitViewInternalVFXContainer : MonoBehaviour
{
    public MMF_Player deathVFX;
    public MMF_Player spawnVFX;
    public MMF_Player despawnVFX;

    [Header("Это отображение урона ЧЕРЕЗ FEEl")]
    public MMF_Player hitVFX;

    public MMF_Player levelUpVFX;

    public GameObject unitVisual;

    public bool debugMode;

    private void OnEnable()
    {
        var unit = GetComponentInParent<Unit>();
        unit?.UpdateVFXModule();

        if (deathVFX != null)
        {
            deathVFX.RestoreInitialValues();
        }
    }

    /// <summary>
    /// Воспроизводит эффект смерти юнита
    /// </summary>
    public void PlayDeathVFX()
    {
        if (deathVFX != null)
        {
            deathVFX.PlayFeedbacks();
            DOVirtual.DelayedCall(5f, () =>
            {
                if (deathVFX != null)
                {
                    deathVFX.StopFeedbacks();
                }
            });
        }
    }

    /// <summary>
    /// Воспроизводит эффект спавна юнита
    /// </summary>
    public void PlaySpawnVFX()
    {
        if (unitVisual != null)
        {
            unitVisual.SetActive(true);
        }

        if (spawnVFX != null)
        {
            spawnVFX.PlayFeedbacks();
        }
    }

    /// <summary>
    /// Воспроизводит эффект получения урона
    /// </summary>
    public void PlayHitVFX()
    {
        if (hitVFX != null)
        {
            hitVFX.PlayFeedbacks();
        }
    }

    public void PlayLevelUpVFX()
    {
        if (levelUpVFX != null)
        {
            levelUpVFX.PlayFeedbacks();
        }
    }

    /// <summary>
    /// Воспроизводит эффект деспавна юнита
    /// </summary>
    public void PlayDespawnVFX()
    {
        if (despawnVFX != null)
        {
            despawnVFX.PlayFeedbacks();
        }
    }
}
