/// <summary>
/// Character controller that can be launched by a jump pad or a boss zone.
/// </summary>
public interface IPlayerLaunchReceiver
{
    bool TryApplyPlayerLaunch(PlayerLaunchData launchData);
}
