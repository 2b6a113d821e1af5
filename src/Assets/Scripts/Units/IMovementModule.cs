using UnityEngine;

/// <summary>
/// Movement of a unit (Unit.Movement); a unit without one is a building.
/// </summary>
public interface IMovementModule
{
    bool IsMoving { get; }
    float BaseMoveSpeed { get; }
    float SprintMoveSpeed { get; }
    float CurrentSpeed { get; }

    void MoveTo(Vector3 destination);
    void Follow(Transform target, Vector3 offset);
    void Stop();
    void Teleport(Vector3 position);
    void LockRotation(Quaternion rotation);
    void UnlockRotation();
    void ApplyKnockback(Vector3 direction, float force);
    void ApplyPull(Vector3 center, float force, float duration);
}
