/*
 * SetTarget places the plate at once. LateUpdate then moves it every frame after Update-driven
 * movement, keeping it at a fixed world offset from the target.
 */
using TMPro;
using UnityEngine;

/// <summary>
/// World-space name plate that follows a player's unit.
/// </summary>
public class PlayerNamePanel : MonoBehaviour
{
    [SerializeField] private TMP_Text nameText;
    [Tooltip("Offset from the target, world units")]
    [SerializeField] private Vector3 offset = new Vector3(0f, 2.5f, 0f);

    private Transform _target;

    public void SetTarget(Transform target)
    {
        _target = target;
        Follow();
    }

    public void SetName(string playerName)
    {
        if (nameText != null)
            nameText.text = playerName;
    }

    private void LateUpdate()
    {
        Follow();
    }

    private void Follow()
    {
        // With no target, the plate stays where it was last placed.
        if (_target != null)
            transform.position = _target.position + offset;
    }
}
