/// <summary>
/// Базовый рантайм пассивной способности. Создается на сервере для конкретного Unit.
/// </summary>
/// 
public abstract class PassiveAbilityRuntime
{
    /// <summary>
    /// Readonly link back to the asset this runtime was built from.
    /// </summary>
    public readonly PassiveAbilityDefinition Definition;
    protected Unit Owner;
    protected AbilityModule Module;
    /// <summary>
    /// Stack counters default to 0 and can be set only by subclasses.
    /// </summary>
    public int CurrentStacks { get; protected set; } = 0;
    public int MaxStacks { get; protected set; } = 0;

    /// <summary>
    /// Protected, so runtimes are constructed only through subclasses.
    /// </summary>
    protected PassiveAbilityRuntime(Unit owner, AbilityModule module, PassiveAbilityDefinition def)
    {
        Owner = owner;
        Module = module;
        Definition = def;
    }

    /// <summary>
    /// No-op event hooks; a subclass overrides only the ones it reacts to.
    /// </summary>
    public virtual void OnActiveAbilityCast(AbilityDefinition ability) { }
    public virtual void OnSuccessfulAttack(IDamageable target) { }
    public virtual void OnOwnerDamaged(float amount, Unit source) { }
    public virtual void OnOwnerKilled(Unit killed) { }
    public virtual void UpdateTime(float deltaTime) { }
}
