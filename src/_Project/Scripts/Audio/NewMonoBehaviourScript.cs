/*
 * Logs an error naming the object whenever this component is disabled.
 */
using UnityEngine;

public class NewMonoBehaviourScript : MonoBehaviour
{
    private void OnDisable()
    {
        Debug.LogError("OnDisable called on " + gameObject.name);
    }
}
