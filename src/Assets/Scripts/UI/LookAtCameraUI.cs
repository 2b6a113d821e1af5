/*
 * Each frame copies the main camera's rotation onto this object so it faces the same way as the
 * camera.
 */
using UnityEngine;

public class LookAtCameraUI : MonoBehaviour
{
    /// <summary>
    /// Cached from Camera.main when enabled, so a main camera must exist by then.
    /// </summary>
    private Transform _camera;
    public bool lookOpposite;
    
    private void OnEnable()
    {
        _camera = Camera.main.transform;
    }
    
    private void Update()
    {
        transform.rotation = _camera.rotation;
    }
}
