/*
 * Ties a link effect between this object and the owner of a SeekingAuraProjectile. Each frame it
 * places Point1 1.2 units above the owner, turns toward the owner, writes the distance to the
 * projectile's boxScaleZ and calls InitializeZoneGeometry. Its sound plays while the object is
 * enabled.
 */
using TorreTo.Audio;
using UnityEngine;
using UnityEngine.VFX;

public class DoubleSoulLink : MonoBehaviour
{
    public SeekingAuraProjectile SeekingAuraProjectile;
    public Transform Point1;
    public VisualEffect VisualEffect;
    public FmodSoundEventPlayer FmodSoundEventPlayer;
    
    private bool _isInit;

    private void OnEnable()
    {
        // Cleared on every enable, so the next Update sets Duration again.
        _isInit = false;
        FmodSoundEventPlayer.PlayManagedManual();
    }

    private void OnDisable()
    {
        FmodSoundEventPlayer.StopManual(true);
    }

    private void Update()
    {
        if (!_isInit)
        {
            _isInit = true;
            // Example: with EndTime 12 and Time.time 10, Duration is 2.
            VisualEffect.SetFloat("Duration", SeekingAuraProjectile.EndTime - Time.time);
        }

        Point1.transform.position = SeekingAuraProjectile.Owner.transform.position + Vector3.up * 1.2f;

        transform.LookAt(SeekingAuraProjectile.Owner.transform, Vector3.up);

        var dir = SeekingAuraProjectile.Owner.transform.position - transform.position;
        float dist = dir.magnitude;

        SeekingAuraProjectile.boxScaleZ = dist;
        SeekingAuraProjectile.InitializeZoneGeometry();
    }
}
