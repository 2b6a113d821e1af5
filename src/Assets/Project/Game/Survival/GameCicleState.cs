/// <summary>
/// Segment of the day/night cycle that DayNightController is in.
/// </summary>
public enum GameCicleState
{
    Day,
    Night
}
