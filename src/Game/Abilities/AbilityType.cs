/// <summary>
/// How an ability is cast; INSTANT abilities act at once when cast.
/// </summary>
public enum AbilityType
{
    /// <summary>
    /// The only member, so it is also the default (zero) value.
    /// </summary>
    INSTANT
}
