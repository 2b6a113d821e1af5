using UnityEngine;

/// <summary>
/// Where a hit comes from: its name for the statistics, the unit and team behind it, and its sounds.
/// </summary>
public interface IDamageSource
{
    string SourceName { get; }
    Unit SourceUnit { get; }
    PlayerTeam Team { get; }

    void PlayAttackSound();
    void PlayHitSound(Vector3? position = null);
}
