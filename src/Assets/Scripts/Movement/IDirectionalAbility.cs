/// <summary>
/// Ability aimed in a direction; its area is shown as a box of this length and width while targeting.
/// </summary>
public interface IDirectionalAbility
{
    float EffectLength { get; }
    float EffectWidth { get; }
}
