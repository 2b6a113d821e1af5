using System;
using UnityEngine;

/// <summary>
/// Entry of a pool's prefab list: the prefab and how many instances to create up front.
/// </summary>
[Serializable]
public struct PoolConfigObject
{
    public GameObject Prefab;
    public int PrewarmCount;
}
