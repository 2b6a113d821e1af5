/*
 * When the owner dies, this spawns the resurrection interactable at the owner's position and
 * rotation, then passes the owner's team to it through a client RPC.
 */
using UnityEngine;
using Unity.Netcode;

public class ResurrectionModule : NetworkBehaviour
{
	public Unit Owner;
	public GameObject InteractableResurrectionPrefab;

	public void Start()
	{
		Owner.Damageable.Died += OnDied;
	}

	public void OnDied(IDamageable iDamageable)
	{
		var interactableResurrection = GameObjectSpawner.I.SpawnObject(InteractableResurrectionPrefab, Owner.transform.position, Owner.transform.rotation, true);
		interactableResurrection.GetComponent<InteractableResurrection>().SetOwnerTeamClientRpc(Owner.Team);
	}
}
