using System;
using UnityEngine;

/// <summary>
/// Шаблон пассивки (что отображается в UI и как создаётся рантайм)
/// </summary>
/// 
public abstract class PassiveAbilityDefinition : ScriptableObject
{
    public Sprite icon;
    public string displayName;
    [TextArea]
    public string description;

    [Header("Meta")]
    public string passiveId = System.Guid.NewGuid().ToString();

    public abstract PassiveAbilityRuntime CreateRuntime(Unit owner, AbilityModule abilityModule);
    public virtual void CreateRuntimeClient(Unit owner, AbilityModule abilityModule){}
}
