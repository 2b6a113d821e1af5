/*
 * Ends an effect instance lifetime seconds after each enable, either by destroying its GameObject
 * or by deactivating it so it can be reused.
 */
using UnityEngine;
using UnityEngine.VFX;

public class VFXAutoDestroyTimed : MonoBehaviour
{
    [Tooltip("Время жизни экземпляра, сек")]
    public float lifetime = 1f;
    public VisualEffect vfx;
    public bool deactivateInsteadOfDestroy;

    void Awake()
    {
        if (!vfx) vfx = GetComponent<VisualEffect>();
    }

    /// <summary>
    /// Runs on every enable, so a reactivated instance gets a fresh timer; the flag is read at that
    /// moment.
    /// </summary>
    void OnEnable()
    {
        if (deactivateInsteadOfDestroy)
        {
            // Отключаем объект вместо уничтожения
            Invoke(nameof(Deactivate), lifetime);
        }
        else
        {
            // Стандартное поведение - уничтожаем объект
            Destroy(gameObject, lifetime);
        }
    }

    void Deactivate()
    {
        gameObject.SetActive(false);
    }
}
