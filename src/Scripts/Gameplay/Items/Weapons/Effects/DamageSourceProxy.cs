using UnityEngine;

/// <summary>
/// Легковесная реализация IDamageSource для случаев, когда нужно передать
/// информацию о источнике урона без создания полноценного объекта оружия.
/// Используется, например, для эффектов на попадание (On Hit Effects).
/// Реализует IDamageSource без лишних аллокаций памяти.
/// </summary>
public struct DamageSourceProxy : IDamageSource
{
    /// <summary>
    /// Имя источника урона (например, название эффекта: "Explosion Hazzard")
    /// </summary>
    private readonly string _sourceName;
    
    /// <summary>
    /// Юнит, выступающий источником урона
    /// </summary>
    private readonly Unit _sourceUnit;
    
    /// <summary>
    /// Команда источника урона (для определения дружественного огня)
    /// </summary>
    private readonly PlayerTeam _team;

    /// <summary>
    /// Создает новый прокси-источник урона
    /// </summary>
    /// <param name="sourceName">Имя источника урона</param>
    /// <param name="sourceUnit">Юнит-источник урона</param>
    /// <param name="team">Команда юнита</param>
    public DamageSourceProxy(string sourceName, Unit sourceUnit, PlayerTeam team)
    {
        // The team is passed in separately and is not read from sourceUnit, so the two can differ.
        _sourceName = sourceName;
        _sourceUnit = sourceUnit;
        _team = team;
    }

    /// <summary>
    /// Имя источника урона (например, название эффекта)
    /// </summary>
    public string SourceName => _sourceName;
    
    /// <summary>
    /// Юнит, который нанес урон
    /// </summary>
    public Unit SourceUnit => _sourceUnit;
    
    /// <summary>
    /// Команда юнита (для определения дружественного огня)
    /// </summary>
    public PlayerTeam Team => _team;
    
    /// <summary>
    /// Воспроизводит звук атаки (пустая реализация, т.к. прокси не имеет прямого доступа к звуковой системе)
    /// </summary>
    public void PlayAttackSound()
    {
    }
    
    /// <summary>
    /// Воспроизводит звук попадания (пустая реализация)
    /// </summary>
    public void PlayHitSound(Vector3? position = null)
    {
    }
}
