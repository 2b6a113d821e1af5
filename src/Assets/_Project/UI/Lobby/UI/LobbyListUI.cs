/*
 * Declares a MonoBehaviour component with no fields or methods.
 */
using Unity.Services.Authentication;
using Unity.Services.Lobbies.Models;
using UnityEngine;
using UnityEngine.Serialization;

public class LobbyListUI : MonoBehaviour
{
   
}
