/*
 * Animator state hook. On state entry it looks for a UnitVFXModule on the animator's object, or
 * failing that in its parents, and records whether a looping effect was marked as started for this
 * state. On exit it clears that mark, but only when the effect is a loop, stopping on exit is
 * enabled and the mark was set.
 */
using UnityEngine;

public class VFXBehaviour : StateMachineBehaviour
{
    [Header("VFX Settings")]
    [Tooltip("Id эффекта в UnitVFXModule.effects")]
    [SerializeField]
    private int vfxId;

    [Tooltip("Вызывать Play при входе в стейт")]
    [SerializeField]
    private bool playOnEnter = true;

    [Tooltip("Отметьте, если соответствующий VFXEntry помечен как loop в UnitVFXModule, чтобы корректно остановить его на выходе")]
    [SerializeField]
    private bool isLoopEffect = false;

    [Tooltip("Останавливать loop при выходе из стейта (игнорируется для one-shot)")]
    [SerializeField]
    private bool stopLoopOnExit = true;

    /// <summary>
    /// Set only on entry, and only when playOnEnter is on, a module is found and isLoopEffect is
    /// true. Exit checks it, so an entry that found no module also skips the exit path.
    /// </summary>
    private bool _loopStartedThisState;

    // Разрешаем UnitVFXModule на том же объекте или на родителе (например, если аниматор на дочернем объекте)
    private UnitVFXModule ResolveModule(Animator animator)
    {
        if (animator == null) return null;
        // Looks on the animator's own object first, then falls back to GetComponentInParent, which
        // also checks that object before walking up the hierarchy.
        var module = animator.GetComponent<UnitVFXModule>();
        if (module == null)
            module = animator.GetComponentInParent<UnitVFXModule>();
        return module;
    }

    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        // Cleared on every entry so a value left from an earlier entry of this state never carries
        // into the current one.
        _loopStartedThisState = false;
        if (!playOnEnter) return;
        var module = ResolveModule(animator);
        if (module == null)
        {
            return;
        }
        if (isLoopEffect)
        {
            _loopStartedThisState = true;
        }
    }

    public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        if (!isLoopEffect || !stopLoopOnExit || !_loopStartedThisState) return;
        var module = ResolveModule(animator);
        if (module == null) return;
        _loopStartedThisState = false;
    }
}
