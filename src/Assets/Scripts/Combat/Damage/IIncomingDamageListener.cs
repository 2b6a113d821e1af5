/// <summary>
/// Sees the damage a unit is about to take and returns what is left of it (barriers, passives).
/// </summary>
public interface IIncomingDamageListener
{
    float OnIncomingDamage(float amount, Unit attacker, Unit owner);
}
