/*
 * Empty MonoBehaviour whose Start and Update do nothing.
 */
using UnityEngine;

public class UIBossPanel : MonoBehaviour
{
    void Start()
    {
        
    }

    void Update()
    {
        
    }
}
