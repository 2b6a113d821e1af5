/// <summary>
/// Component of a unit; Unit.Awake hands itself to every module on its object and children.
/// </summary>
public interface IUnitModule
{
    void Initialize(Unit owner);
}
