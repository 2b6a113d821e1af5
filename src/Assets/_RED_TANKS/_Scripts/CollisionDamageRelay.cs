using UnityEngine;

/// <summary>
/// Устаревший компонент: урон считается <see cref="CollisionDamageAttackModule"/> по
/// пространственной сетке <see cref="SpatialEntity"/>, триггеры урон не наносят.
/// </summary>
[System.Obsolete("CollisionDamageAttackModule больше не использует физические триггеры. Удалите этот компонент и trigger-коллайдер с префаба.")]
public class CollisionDamageRelay : MonoBehaviour
{
    private CollisionDamageAttackModule _module;

    /// <summary>
    /// Only looks up the parent module. There are no trigger callbacks, so this deals no damage.
    /// </summary>
    private void Awake()
    {
        _module = GetComponentInParent<CollisionDamageAttackModule>();
    }
}
