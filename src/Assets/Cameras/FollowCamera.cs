/*
 * Copies the target camera's projection and clip settings once in Awake, then each LateUpdate
 * gives its own camera the target's position, rotation and field of view, so both render from one
 * viewpoint.
 */
using UnityEngine;

/// <summary>
/// Keeps a separate overlay camera in sync with the gameplay camera.
/// </summary>
public class FollowCamera : MonoBehaviour
{
    [SerializeField]
    private Camera target;

    private Camera self;

    private Transform targetTransform;

    private Transform selfTransform;

    private void Awake()
    {
        self = GetComponent<Camera>();
        targetTransform = target.transform;
        selfTransform = transform;
        self.orthographic = target.orthographic;
        self.fieldOfView = target.fieldOfView;
        self.orthographicSize = target.orthographicSize;
        self.nearClipPlane = target.nearClipPlane;
        self.farClipPlane = target.farClipPlane;
    }

    /// <summary>
    /// LateUpdate runs after every Update, so the pose copied is the one gameplay scripts set this
    /// frame.
    /// </summary>
    private void LateUpdate()
    {
        if (target == null)
        {
            return;
        }

        selfTransform.position = targetTransform.position;
        selfTransform.rotation = targetTransform.rotation;
        self.fieldOfView = target.fieldOfView;
    }
}
