using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// StateMachineBehaviour, который на входе/выходе состояния временно блокирует позицию и/или поворот игрока (TopDownController).
/// Применение счётчиков — безопасно при перекрывающихся стейтах (state machines / параллельные состояния).
/// Можно также сбросить путь NavMeshAgent при входе, чтобы избежать "take over" агента.
/// </summary>
public class PositionLockBehaviour : StateMachineBehaviour
{
    [Header("Lock Flags")]
    public bool lockPosition = true;
    public bool lockRotation = true;

    [Header("Options")]
    [Tooltip("Сбрасывать путь NavMeshAgent при входе (если есть), чтобы исключить дрейф.")]
    public bool resetAgentPathOnEnter = true;

    [Tooltip("Явная ссылка на NavMeshAgent, если он не на том же объекте что Animator. Если не задано – будет найден вверх по иерархии (GetComponentInParent).")]
    public NavMeshAgent agentOverride;

    // per-instance tracking — позволяет корректно работать при кросс-фейдах и нескольких стейтах
    private int _appliedMoveLock = 0;
    private int _appliedRotationLock = 0;
    private TopDownController _controller;
    private NavMeshAgent _agent;

    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        // lazy resolve controller (выгодно, потому что StateMachineBehaviour часто создаётся на сервере/клиенте)
        if (_controller == null)
            _controller = animator.GetComponentInParent<TopDownController>();

        // Each lock taken here is counted, so OnStateExit releases only a lock this instance
        // actually added.
        if (lockPosition && _controller != null)
        {
            _controller.AddMovementLock();
            _appliedMoveLock++;
        }

        if (lockRotation && _controller != null)
        {
            _controller.AddRotationLock();
            _appliedRotationLock++;
        }

        // The path is reset only when some lock flag is set, even if no controller was found.
        if (resetAgentPathOnEnter && (lockPosition || lockRotation))
        {
            // The agent is resolved once and cached; agentOverride takes precedence over the
            // hierarchy search.
            if (_agent == null)
                _agent = agentOverride != null ? agentOverride : animator.GetComponentInParent<NavMeshAgent>();
            // ResetPath is guarded by enabled and isOnNavMesh, because NavMeshAgent path calls
            // need an active agent placed on a NavMesh.
            if (_agent != null && _agent.enabled && _agent.isOnNavMesh && _agent.hasPath)
                _agent.ResetPath();
        }
    }

    public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        if (_controller == null)
            _controller = animator.GetComponentInParent<TopDownController>();

        if (_controller != null)
        {
            // An exit without a matching counted enter removes nothing.
            if (_appliedMoveLock > 0)
                _controller.RemoveMovementLock();
            if (_appliedRotationLock > 0)
                _controller.RemoveRotationLock();
        }

        // The counters are clamped at zero, so repeated exits never drive them negative.
        _appliedMoveLock = Mathf.Max(0, _appliedMoveLock - 1);
        _appliedRotationLock = Mathf.Max(0, _appliedRotationLock - 1);
    }
}
