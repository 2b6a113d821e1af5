/*
 * Turns the cursor's screen position into a world point and a flat facing direction. It tries a
 * physics raycast against the mask first, then a horizontal plane at the reference's height.
 */
using UnityEngine;
using UnityEngine.InputSystem;

public static class CursorWorldUtil
{
    public static bool TryGetCursorWorldPoint(Camera cam, Transform reference, LayerMask mask, float maxDistance, out Vector3 point)
    {
        // The output starts at the reference position, or the origin, so a failed call still
        // returns a usable point.
        point = reference != null ? reference.position : Vector3.zero;
        if (cam == null) return false;

        // Reads the new Input System mouse when one is present, otherwise the legacy Input
        // position.
        var mouse = Mouse.current != null ? Mouse.current.position.ReadValue() : (Vector2)Input.mousePosition;
        var ray = cam.ScreenPointToRay(mouse);
        if (Physics.Raycast(ray, out var physicsHit, maxDistance, mask, QueryTriggerInteraction.Ignore))
        {
            point = physicsHit.point;
            return true;
        }

        if (reference != null)
        {
            // If nothing is hit, the ray is intersected with a flat plane at the reference's
            // height, which keeps aiming working over empty space.
            var plane = new Plane(Vector3.up, new Vector3(0f, reference.position.y, 0f));
            if (plane.Raycast(ray, out float enter))
            {
                point = ray.GetPoint(enter);
                return true;
            }
        }

        return false;
    }

    public static Vector3 GetCursorFacingDirection(Camera cam, Transform reference, LayerMask mask, float maxDistance)
    {
        if (reference == null) return Vector3.forward;
        if (cam == null) cam = Camera.main;
        if (cam == null) return reference.forward;

        if (TryGetCursorWorldPoint(cam, reference, mask, maxDistance, out var hitPoint))
        {
            var dir = hitPoint - reference.position;
            // Y is dropped to keep the facing horizontal; a point within about 0.01 units (squared
            // length 0.0001) falls back to reference.forward.
            dir.y = 0f;
            if (dir.sqrMagnitude > 0.0001f) return dir.normalized;
        }

        return reference.forward;
    }
}
