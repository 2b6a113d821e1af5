using UnityEngine;

/// <summary>
/// Помечает экземпляр, созданный через SimpleObjectPool,
/// вспомогательным компонентом чтобы уметь вернуть себя в пул.
/// </summary>
public class PooledObject : MonoBehaviour
{
    public SimpleObjectPool Pool { get; set; }

    /// <summary>
    /// Вернуть объект в пул (если доступно). Клиент ничего не делает.
    /// </summary>
    public void ReturnToPool()
    {
        // With no owning pool the object is destroyed, and outside play mode this happens
        // immediately, since Destroy is only for play mode.
        if (Pool != null)
        {
            Pool.Return(gameObject);
        }
        else
        {
            if (Application.isPlaying)
                Destroy(gameObject);
            else
                DestroyImmediate(gameObject);
        }
    }
}
