/// <summary>
/// Marker for the scene services that ServiceLocator registers and hands out by type.
/// </summary>
public interface IService
{
}
