using UnityEngine;

/// <summary>
/// Something that produces over time (a building's repair, a hold interaction, a barracks); UIProductionPanel follows it.
/// </summary>
public interface IProductionProgress
{
    PlayerTeam Team { get; }
    bool IsProducing { get; }
    /// <summary>
    /// Completed share of the run, 0 to 1; times TotalDurationSeconds gives seconds done.
    /// </summary>
    float Progress01 { get; }
    Transform WorldTransform { get; }
    float TotalDurationSeconds { get; }
}
