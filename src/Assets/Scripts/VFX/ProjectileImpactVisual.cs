using System.Collections;
using MoreMountains.Feedbacks;
using UnityEngine;

/// <summary>
/// Projectile impact visual: on impact hides <see cref="visual"/>, plays the
/// <see cref="impactVfx"/> feedback and destroys this object once the feedback
/// has finished. Optionally triggers itself from OnTriggerEnter.
/// </summary>
[DisallowMultipleComponent]
public class ProjectileImpactVisual : MonoBehaviour {
    [Header("References")]
    [SerializeField] private GameObject visual;
    [SerializeField] private MMF_Player impactVfx;
    [Header("Behaviour")]
    [SerializeField] private bool autoTriggerOnTriggerEnter;

    private bool _impacted;

    /// <summary>
    /// Triggers the impact VFX: hides the projectile visual and plays
    /// <see cref="impactVfx"/>. Waits for the feedback's total duration
    /// before destroying this object so the VFX is not cut short. Guarded so
    /// repeated calls (e.g. multiple intersecting target colliders) only
    /// fire once.
    /// </summary>
    public void Impact() {
        if( _impacted ) {
            return;
        }
        _impacted = true;
        if( visual != null ) {
            visual.SetActive( false );
        }
        if( impactVfx != null ) {
            impactVfx.PlayFeedbacks();
            // Destruction is delayed by the feedback's total duration so the effect is not cut
            // off.
            StartCoroutine( DestroyAfter( impactVfx.TotalDuration ) );
        } else {
            // With no feedback assigned there is nothing to wait for, so the object goes at once.
            Destroy( gameObject );
        }
    }

    private IEnumerator DestroyAfter( float delay ) {
        if( delay > 0f ) {
            yield return new WaitForSeconds( delay );
        } else {
            // A zero or negative duration falls back to polling IsPlaying, capped at 240 frames
            // (about 4 seconds at 60 fps), so the object is still destroyed if playback never
            // reports stopping.
            int frameGuard = 240;
            // Stops waiting early if the feedback player has already been destroyed.
            while( impactVfx != null && impactVfx.IsPlaying && frameGuard-- > 0 ) {
                yield return null;
            }
        }
        // Runs only while this component stays enabled, because Unity stops its coroutines on
        // deactivation.
        Destroy(gameObject);
    }

    private void OnTriggerEnter( Collider other ) {
        if( !autoTriggerOnTriggerEnter ) {
            return;
        }
        if( _impacted ) {
            return;
        }
        Impact();
    }

    private void OnDisable() {
        // Re-arms the guard and re-shows the visual so a re-enabled instance can impact again; any
        // pending DestroyAfter has already been stopped by deactivation.
        _impacted = false;
        if( visual != null ) {
            visual.SetActive( true );
        }
    }
}
