/*
 * Gives weapons two inspector-set sound events, both None by default: attack plays through the
 * base Play, and impact can be placed at a world position.
 */
using TorreTo.Audio;
using UnityEngine;



public class WeaponsSoundPlayer : SoundEventPlayer
{


	[SerializeField] private SoundEvent AttackEvent = SoundEvent.None;
	[SerializeField] private SoundEvent ImpactEvent = SoundEvent.None;

	public void PlayAttack() => Play(AttackEvent);
	public void PlayImpact(Vector3? position = null) => Play(ImpactEvent, position);

}
