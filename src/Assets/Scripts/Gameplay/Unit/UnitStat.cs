using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class UnitStat 
{
    public StatType statType;
    
    public float BaseValue;
    
    [SerializeField] private List<StatModifier> statModifiers;
    /// <summary>
    /// A read-only view over the same list, so it reflects every add and remove.
    /// </summary>
    public readonly System.Collections.ObjectModel.ReadOnlyCollection<StatModifier> StatModifiers;

    protected float _value;
    /// <summary>
    /// Starting at float.MinValue with isDirty set forces a calculation on the first read.
    /// </summary>
    protected float lastBaseValue = float.MinValue;
    protected bool isDirty = true;

    public UnitStat(StatType statType)
    {
        this.statType = statType;
        statModifiers = new List<StatModifier>();
        StatModifiers = statModifiers.AsReadOnly();
    }

    public UnitStat(StatType statType,float baseValue) : this(statType)
    {
        this.statType = statType;
        BaseValue = baseValue;
    }

    /// <summary>
    /// Вычисленное финальное значение статы (с учётом модификаторов).
    /// Кэшируется и пересчитывается только при изменении BaseValue или модификаторов.
    /// </summary>
    public virtual float Value
    {
        get
        {
            // Writing BaseValue directly is picked up here by comparing it with the base used for
            // the cached value.
            if (isDirty || lastBaseValue != BaseValue)
            {
                lastBaseValue = BaseValue;
                _value = CalculateFinalValue();
                isDirty = false;
            }
            return _value;
        }
    }

    /// <summary>
    /// Добавить модификатор к стате. После добавления Value будет пересчитан при следующем обращении.
    /// </summary>
    /// <param name="mod">Модификатор.</param>
    public virtual void AddModifier(StatModifier mod)
    {
        // A zero non-Flat modifier changes nothing, so it is not stored. RemoveModifier on it
        // later returns false.
        if (mod.Value == 0 && mod.Type != StatModType.Flat)
        {
            return;
        }
        isDirty = true;
        statModifiers.Add(mod);
        // List.Sort is unstable, so modifiers with equal Order have no guaranteed relative order.
        statModifiers.Sort(CompareModifierOrder);
    }

    /// <summary>
    /// Сравнение модификаторов для сортировки.
    /// </summary>
    protected virtual int CompareModifierOrder(StatModifier a, StatModifier b)
    {
        return a.Order.CompareTo(b.Order);
    }

    /// <summary>
    /// Удалить модификатор из статы.
    /// </summary>
    /// <param name="mod">Модификатор для удаления.</param>
    /// <returns>true, если модификатор был найден и удалён; иначе false.</returns>
    public virtual bool RemoveModifier(StatModifier mod)
    {
        if (statModifiers.Remove(mod))
        {
            isDirty = true;
            return true;
        }
        return false;
    }

    public bool IsContainsMoifier(StatModifier modifier) => statModifiers.Contains(modifier);

    /// <summary>
    /// Удалить все модификаторы, источник которых равен данному объекту.
    /// </summary>
    /// <param name="source">Источник модификаторов.</param>
    /// <returns>true, если был удалён хотя бы один модификатор.</returns>
    public virtual bool RemoveAllModifiersFromSource(object source)
    {
        bool removed = false;
        // Iterates backwards so RemoveAt does not shift unvisited items.
        for (int i = statModifiers.Count - 1; i >= 0; i--)
        {
            // Sources are compared by reference. A null source matches every modifier added
            // without one.
            if (statModifiers[i].Source == source)
            {
                isDirty = true;
                removed = true;
                statModifiers.RemoveAt(i);
            }
        }
        return removed;
    }

    /// <summary>
    /// Симуляция значения статы с дополнительным модификатором (без изменения текущего состояния).
    /// </summary>
    /// <param name="modValue">Значение модификатора.</param>
    /// <param name="modType">Тип модификатора.</param>
    /// <returns>Результирующее значение статы.</returns>
    public float SimulateValue(float modValue, StatModType modType)
    {
        // The temporary modifier is added and removed without touching isDirty, so the cached
        // Value is unaffected.
        StatModifier mod = new StatModifier(modValue, modType);
        statModifiers.Add(mod);
        statModifiers.Sort(CompareModifierOrder);
        float finalValue = CalculateFinalValue();
        statModifiers.Remove(mod);
        return finalValue;
    }

    /// <summary>
    /// Вычисляет итоговое значение статы по базовому значению и всем модификаторам.
    /// 
    /// Алгоритм вычисления (для каждого модификатора по порядку):
    /// 1. Flat — складывается с финальным значением
    /// 2. PercentAdd — накапливается в сумме процентов; после последнего PercentAdd значение домножается на (1 + сумма)
    /// 3. PercentMult — домножается на (1 + значение), мультипликативные бонусы перемножают финальное значение
    /// 4. IndependentMultiplicator — накапливается в сумме; после вычисления финального значения оно умножается на (1 + сумма)
    /// 
    /// Для кастомизации переопределите этот метод.
    /// </summary>
    /// <returns>Финальное значение статы (округлено до 4 знаков).</returns>
    protected virtual float CalculateFinalValue()
    {
        float finalValue = BaseValue;
        float addSum = 0f;
        float indepMultSum = 0f;

        for (int i = 0; i < statModifiers.Count; i++)
        {
            StatModifier mod = statModifiers[i];

            if (mod.Type == StatModType.Flat)
            {
                finalValue += mod.Value;
            }
            else if (mod.Type == StatModType.PercentAdd)
            {
                addSum += mod.Value;
                // Применить накопленный бонус после последнего PercentAdd (или в конце списка)
                if (i + 1 >= statModifiers.Count || statModifiers[i + 1].Type != StatModType.PercentAdd)
                {
                    finalValue *= 1f + addSum;
                    addSum = 0f;
                }
            }
            else if (mod.Type == StatModType.PercentMult)
            {
                finalValue *= 1f + mod.Value;
            }
            else if (mod.Type == StatModType.IndependentMultiplicator)
            {
                indepMultSum += mod.Value;
            }
        }

        // Applied once at the end regardless of sort position. Example: 130 with independent 0.5
        // and 0.5 becomes 260.
        if (indepMultSum != 0f)
            finalValue *= 1f + indepMultSum;

        // Math.Round rounds midpoints to even at 4 decimals. For example, 1.23456 becomes 1.2346.
        return (float)Math.Round(finalValue, 4);
    }
}
