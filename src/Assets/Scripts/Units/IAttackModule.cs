using System;

/// <summary>
/// Attack of a unit (Unit.Attack).
/// </summary>
public interface IAttackModule
{
    event Action<IDamageable> AttackPerformed;

    float Range { get; }
    bool CanAttack { get; }
    bool IsAttacking { get; }

    void Attack(IDamageable target);
}
