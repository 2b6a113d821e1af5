/*
 * A MonoBehaviour whose Start and Update hooks contain no code.
 */
using Pathfinding;
using Pathfinding.RVO;
using UnityEngine;

public class PlayerBaseTerritory : MonoBehaviour
{
    void Start()
    {
        
    }

    void Update()
    {
        
    }
}
