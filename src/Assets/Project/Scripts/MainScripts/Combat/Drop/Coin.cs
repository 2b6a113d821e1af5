/*
 * Activate stores the value and adds the coin to the spatial grid. ForceCollect then takes it out
 * of the grid and starts a coroutine that moves the coin toward the collector each frame. When the
 * coroutine ends, it reports the value and returns the object to the pool. The _registered flag
 * keeps Register and Unregister paired, whether the coin leaves the grid by being collected or by
 * being disabled.
 */
using System.Collections;
using UnityEngine;

/// <summary>
/// Pooled coin of the local peer (CoinDropService). Activated with its value, it lies in CoinSpatialManager's grid;
/// once collected it flies to the collector, reports its value to the collector's CoinPickupModule (given only
/// on the hero's owner) and goes back to the pool.
/// </summary>
[DisallowMultipleComponent]
public class Coin : MonoBehaviour
{
    [Tooltip("Offset of the point the coin flies to from the collector's position")]
    [SerializeField] private Vector3 collectTargetOffset = new Vector3(0f, 1f, 0f);
    [Tooltip("Minimum flight speed, m/s")]
    [SerializeField] private float flySpeed = 12f;
    [Tooltip("Catch-up: the speed grows with the distance left (speed = distance × factor)")]
    [SerializeField] private float catchUpFactor = 6f;
    [Tooltip("Distance to the target point at which the coin counts as collected, m")]
    [SerializeField] private float collectCompleteDistance = 0.25f;

    private int _value;
    private bool _collected;
    /// <summary>
    /// Marks whether the coin counts as being in the grid, so a pooled coin that is reused does not
    /// call Register or Unregister twice in a row.
    /// </summary>
    private bool _registered;

    public bool IsCollected => _collected;

    public void Activate(int value)
    {
        _value = value;
        _collected = false;
        if (!_registered)
        {
            CoinSpatialManager.I?.Register(this);
            _registered = true;
        }
    }

    public void ForceCollect(Transform collector, CoinPickupModule module)
    {
        // A second collector's call does nothing, so the value is reported once per activation.
        if (_collected) return;
        _collected = true;
        Unregister();
        StartCoroutine(FlyToCollector(collector, module));
    }

    private IEnumerator FlyToCollector(Transform collector, CoinPickupModule module)
    {
        while (collector != null)
        {
            Vector3 target = collector.position + collectTargetOffset;
            float distance = Vector3.Distance(transform.position, target);
            // Speed is the larger of the floor and distance times the factor. With factor 6, a
            // coin 4 m away moves at 24 m/s; at 1 m the product is 6, so the 12 m/s floor applies.
            float speed = Mathf.Max(flySpeed, distance * catchUpFactor);
            transform.position = Vector3.MoveTowards(transform.position, target, speed * Time.deltaTime);
            // Squared distances avoid a square root; the 0.25 m threshold becomes 0.0625.
            if ((target - transform.position).sqrMagnitude <= collectCompleteDistance * collectCompleteDistance)
                break;
            yield return null;
        }

        // If the collector is destroyed mid-flight, the loop exits and the coin goes straight to
        // the report and pool steps without reaching it.
        if (module != null)
            module.OnCoinCollected(_value);

        GameObjectPool.I.ReturnObject(gameObject);
    }

    private void OnDisable()
    {
        // Covers coins disabled without being collected, so an inactive coin does not stay in the
        // grid.
        Unregister();
    }

    private void Unregister()
    {
        if (!_registered) return;
        _registered = false;
        CoinSpatialManager.I?.Unregister(this);
    }
}
