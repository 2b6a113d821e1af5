/*
 * Runtime record of one applied buff stack, holding its definition, stack index, expiry time,
 * source and applied modifiers. For periodic-damage buffs it also schedules the first damage tick.
 */
using System;
using System.Collections.Generic;

public class BuffInstance
{
    public BuffDefinition Definition { get; }
    public int StackIndex { get; }          // индекс стака (0..maxStacks-1)
    public double EndTime { get; }       // >0 — до какого времени жив; <=0 — бесконечно
    public object Source { get; }         // кто наложил (опционально)

    public List<AppliedModifier> Applied = new();
    public BuffInstance(BuffDefinition def, int stackIndex, double endTime, object source)
    {
        Definition = def; StackIndex = stackIndex; EndTime = endTime; Source = source;
        if (def is IPeriodicDamageBuff psi)
        {
            // Uses the network server time when a NetworkManager exists, and local game time
            // otherwise. For example, with now = 10 and an interval of 1, NextTickTime is 11; an
            // interval of 0 gives 10.01.
            double now = Unity.Netcode.NetworkManager.Singleton != null ? Unity.Netcode.NetworkManager.Singleton.ServerTime.Time : UnityEngine.Time.timeAsDouble;
            NextTickTime = now + Math.Max(0.01, psi.TickIntervalSeconds);   // первый тик — через интервал
        }
    }
    public double NextTickTime;
}
