/// <summary>
/// Plays a weapon's attack animation and tells how long it lasts.
/// </summary>
public interface IWeaponAnimationController
{
    float GetAnimationDuration();
    void SetAnimationSpeed(float speed);
    void PlayAttackAnimation(IDamageable target, float range);
}
