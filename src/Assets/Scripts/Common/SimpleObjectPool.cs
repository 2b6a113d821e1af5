using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Простейший сетевой пул (только для сервера):
/// - Дочерние объекты пула спавнятся и привязываются к пулу.
/// - Get() возвращает активный объект и автоматически помещает его на сервере.
/// - Return(go) удаляет объект (Destroy) чтобы репликация убрала его на клиентах.
/// </summary>
public class SimpleObjectPool : NetworkBehaviour
{
    [Header("Setup")]
    [SerializeField] private GameObject prefab;
    /// <summary>
    /// Number of instances created by WarmUp; Min(0) keeps it non-negative in the inspector.
    /// </summary>
    [SerializeField, Min(0)] private int initialSize = 10;
    [SerializeField] private bool expandable = true;

    private readonly Queue<GameObject> _pool = new Queue<GameObject>();
    /// <summary>
    /// Makes WarmUp run only once. A call that fails for lack of a prefab leaves it false, so it
    /// can be retried.
    /// </summary>
    private bool _warmedUp;

    private void Awake()
    {
        // Обычно прогрев выполняется в спавнере после назначения префаба.
    }

    public void WarmUp()
    {
        if (_warmedUp) return;

        if (prefab == null)
        {
            Debug.LogError("[SimpleObjectPool] Prefab is not assigned on " + name);
            return;
        }

        for (int i = 0; i < initialSize; i++)
        {
            var go = CreateInstance();
            go.SetActive(false);
            _pool.Enqueue(go);
        }

        _warmedUp = true;
    }

    /// <summary>
    /// Вернуть объект из пула (только на сервере). Если пуст и расширяемый — создать.
    /// </summary>
    public GameObject Get(Transform parent = null)
    {
        if (!IsServer)
        {
            Debug.LogWarning("[SimpleObjectPool] Get() вызван на клиенте. Пул авторитетен на сервере.");
            return null;
        }

        GameObject go = null;

        // Queued instances are used first. Only an expandable pool creates more, so an empty fixed
        // pool returns null.
        if (_pool.Count > 0)
        {
            go = _pool.Dequeue();
        }
        else if (expandable)
        {
            go = CreateInstance();
        }

        if (go == null)
        {
            Debug.LogWarning("[SimpleObjectPool] Pool is empty and not expandable on " + name);
            return null;
        }

        if (parent != null)
        {
            // false keeps the local position, rotation and scale instead of preserving the world
            // pose.
            go.transform.SetParent(parent, false);
        }

        var networkObject = go.GetComponent<NetworkObject>();
        // Spawned only once; an instance that is already spawned is reused as is.
        if (networkObject != null && !networkObject.IsSpawned)
        {
            networkObject.Spawn();
        }

        go.SetActive(true);

        return go;
    }

    /// <summary>
    /// Вернуть объект из пула с мгновенной установкой позиции/ротации (только на сервере).
    /// </summary>
    public GameObject Get(Vector3 position, Quaternion rotation, Transform parent = null)
    {
        if (!IsServer)
        {
            Debug.LogWarning("[SimpleObjectPool] Get(position, rotation) вызван на клиенте. Пул авторитетен на сервере.");
            return null;
        }

        GameObject go = null;

        if (_pool.Count > 0)
        {
            go = _pool.Dequeue();
        }
        else if (expandable)
        {
            go = CreateInstance();
        }

        if (go == null)
        {
            Debug.LogWarning("[SimpleObjectPool] Pool is empty and not expandable on " + name);
            return null;
        }

        if (parent != null)
        {
            go.transform.SetParent(parent, false);
        }

        // The pose is set before Spawn, so replication carries this position.
        go.transform.SetPositionAndRotation(position, rotation);

        var networkObject = go.GetComponent<NetworkObject>();
        if (networkObject != null && !networkObject.IsSpawned)
        {
            networkObject.Spawn();
        }

        go.SetActive(true);
        return go;
    }

    /// <summary>
    /// Вернуть объект в пул (только на сервере). На клиенте — игнор.
    /// </summary>
    public void Return(GameObject instance)
    {
        if (instance == null) return;
        if (!IsServer)
        {
            Debug.LogWarning("[SimpleObjectPool] Return() вызван на клиенте. Игнор.");
            return;
        }
        // Destroyed rather than re-queued, so the queue only ever receives instances from WarmUp.
        Destroy(instance);
    }

    /// <summary>
    /// Очистить (уничтожить) все объекты в пуле — опционально.
    /// </summary>
    public void Clear()
    {
        // Only idle queued instances are destroyed; ones handed out by Get are untouched.
        while (_pool.Count > 0)
        {
            var go = _pool.Dequeue();
            if (go)
            {
                if (Application.isPlaying)
                    Destroy(go);
                else
                    DestroyImmediate(go);
            }
        }
    }

    private GameObject CreateInstance()
    {
        // Parented under the pool and tagged with a PooledObject that points back here, so the
        // instance can return itself.
        var obj = Instantiate(prefab, transform);
        var tag = obj.GetComponent<PooledObject>();
        if (tag == null) tag = obj.AddComponent<PooledObject>();
        tag.Pool = this;
        return obj;
    }
}
