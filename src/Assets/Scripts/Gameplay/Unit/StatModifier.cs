using System;
using UnityEngine;

/// <summary>
/// Immutable once built. Without an explicit order, Order is the numeric value of Type, so
/// modifiers group by type when sorted.
/// </summary>
[Serializable]
public class StatModifier
{
    /// <summary>Значение модификатора.</summary>
    public readonly float Value;
    /// <summary>Тип модификатора.</summary>
    public readonly StatModType Type;
    /// <summary>Порядок применения (по умолчанию — числовое значение типа).</summary>
    public readonly int Order;
    /// <summary>Источник модификатора для группового удаления.</summary>
    public readonly object Source;

    /// <param name="value">Значение модификатора.</param>
    /// <param name="type">Тип модификатора.</param>
    /// <param name="order">Порядок применения.</param>
    /// <param name="source">Источник для RemoveAllModifiersFromSource.</param>
    public StatModifier(float value, StatModType type, int order, object source)
    {
        Value = value;
        Type = type;
        Order = order;
        Source = source;
    }

    public StatModifier(float value, StatModType type) : this(value, type, (int) type, null)
    {
    }

    public StatModifier(float value, StatModType type, int order) : this(value, type, order, null)
    {
    }

    public StatModifier(float value, StatModType type, object source) : this(value, type, (int)type, source)
    {
    }
}
