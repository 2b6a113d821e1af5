/*
 * Shows or hides a list of lobby objects together; the enum overload and the index method both
 * route to one private method.
 */
using System.Collections.Generic;
using UnityEngine;

public class LobbyStateSwitcher : MonoBehaviour
{
    public enum LobbyElementWindowState
    {
        Active,
        Inactive
    }

    public List<GameObject> activeStateGameObjects;

    public void SetLobbyState(LobbyElementWindowState state)
    {
        int stateIndex = (state == LobbyElementWindowState.Active) ? 0 : 1;
        SetLobbyState(stateIndex);
    }

    public void SetLobbyStateByIndex(int stateIndex)
    {
        SetLobbyState(stateIndex);
    }

    private void SetLobbyState(int stateIndex)
    {
        // Index 0 shows every listed object; any other index, such as 1 or -1, hides them all.
        bool showState = stateIndex == 0;
        for (int i = 0; i < activeStateGameObjects.Count; i++)
        {
            activeStateGameObjects[i].SetActive(showState);
        }
    }
}
