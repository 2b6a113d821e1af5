/*
 * Ties a rally point to the SquadController on the same GameObject, filling the squad field when
 * it is left empty.
 */
using UnityEngine;

[RequireComponent(typeof(SquadController))]
public class PlayerRallyPoint : MonoBehaviour
{
    [Header("Rally Squad")]
    public SquadController squad;

    void Reset()
    {
        if (squad == null) squad = GetComponent<SquadController>();
    }
    private void Awake()
    {
        if (squad == null) squad = GetComponent<SquadController>();
    }
}
