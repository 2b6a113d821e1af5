/*
 * Empty abstract MonoBehaviour base with no members of its own.
 */
using Unity.Netcode;
using UnityEngine;

public abstract class NetworkVFXContainerBase : MonoBehaviour
{
}
