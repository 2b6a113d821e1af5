using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Результат попадания атаки — передаётся от снаряда в IDamageable.OnHit()
/// и от IDamageable обратно в WeaponDefinitionBase.OnServerHit() для показа урона.
/// </summary>
public struct HitResult : INetworkSerializable
{
    /// <summary>Итоговый урон после брони, уклонения и баффов</summary>
    public float FinalDamage;
    
    /// <summary>Тип результата попадания (FullHit, Dodged, Blocked)</summary>
    public HitResultType Type;
    
    /// <summary>Количество лайфстилла (вампиризма), которое восстановится атакующему</summary>
    public float LifestealAmount;

    /// <summary>
    /// Конструктор структуры HitResult с обязательными параметрами
    /// </summary>
    /// <param name="damage">Итоговый урон после обработки всех модификаторов брони и баффов</param>
    /// <param name="type">Тип результата попадания (от полного до заблокированного/уклонившегося)</param>
    /// <param name="lifesteal">Количество жизни, которое получит атакующий при вампиризме (по умолчанию 0)</param>
    public HitResult(float damage, HitResultType type, float lifesteal = 0f)
    {
        // lifesteal defaults to 0 for hits that heal nothing.
        FinalDamage = damage;
        Type = type;
        LifestealAmount = lifesteal;
    }

    /// <summary>
    /// The same method both writes and reads. The field order here is the wire layout, so
    /// reordering or adding a field changes the format for both ends.
    /// </summary>
    public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
    {
        serializer.SerializeValue(ref FinalDamage);
        serializer.SerializeValue(ref Type);
        serializer.SerializeValue(ref LifestealAmount);
    }
}
