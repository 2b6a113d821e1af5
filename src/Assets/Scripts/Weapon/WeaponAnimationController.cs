/*
 * Plays a weapon's attack animation on a legacy Animation component and reports how long an attack
 * takes so callers can time it. When a feedback player is assigned, the feedbacks fire first and
 * the clip starts _mmfDelay seconds later. GetAnimationDuration adds that same delay to the
 * longest clip, so the reported time matches the delayed playback.
 */
using MoreMountains.Feedbacks;
using UnityEngine;

public class WeaponAnimationController : MonoBehaviour, IWeaponAnimationController
{
    [SerializeField] private Animation _animation;
    [SerializeField] private MMF_Player _mmfPlayer;
    [SerializeField] private float _mmfDelay;

    private void OnEnable()
    {
        // The Animation is looked up in children on every enable, replacing any inspector value,
        // so duration and playback both use the child component.
        _animation = GetComponentInChildren<Animation>();
    }

    public float GetAnimationDuration()
    {
        float clipLength = GetClipLength();
        if (_mmfPlayer != null)
        {
            // The clip starts only after _mmfDelay, so the delay is part of the total; for
            // example, a delay of 0.2 and a longest clip of 0.8 give 1.0.
            return _mmfDelay + clipLength;
        }
        return clipLength;
    }

    private float GetClipLength()
    {
        if (_animation == null)
        {
            return 0f;
        }

        // The longest state is taken because PlayRandomClip may pick any of them, so the duration
        // covers the slowest choice.
        float maxLength = 0f;
        foreach (AnimationState state in _animation)
        {
            if (state != null)
            {
                maxLength = Mathf.Max(maxLength, state.length);
            }
        }

        if (maxLength > 0f)
        {
            return maxLength;
        }

        // Фоллбэк на legacy clip, если прямого AnimationState нет
        if (_animation.clip != null)
        {
            return _animation.clip.length;
        }

        return 0f;
    }

    public void SetAnimationSpeed(float speed)
    {
        foreach (AnimationState state in _animation)
        {
            state.speed = speed;
        }
    }

    public void PlayAttackAnimation(IDamageable target, float range)
    {
        if (_animation == null) return;

        if (_mmfPlayer != null)
        {
            _mmfPlayer.PlayFeedbacks();
            // The feedbacks start at once, and the coroutine waits _mmfDelay before starting the
            // clip, matching the delay counted in GetAnimationDuration.
            StartCoroutine(PlayAnimationAfterDelay());
        }
        else
        {
            PlayRandomClip();
        }
    }

    private System.Collections.IEnumerator PlayAnimationAfterDelay()
    {
        yield return new WaitForSeconds(_mmfDelay);
        PlayRandomClip();
    }

    private void PlayRandomClip()
    {
        string pick = null;
        // This is a one-pass reservoir pick: the k-th state replaces the pick with chance 1/k, so
        // each of n states ends up with chance 1/n. With 3 states, the second survives with chance
        // 1/2 × 2/3 = 1/3.
        int count = 0;
        foreach (AnimationState state in _animation)
        {
            count++;
            if (Random.Range(0, count) == 0)
            {
                pick = state.name;
            }
        }

        // Случайный клип, если он есть, иначе клип по умолчанию
        if (!string.IsNullOrEmpty(pick))
        {
            _animation.Play(pick);
        }
        else
        {
            _animation.Play();
        }
    }
}
