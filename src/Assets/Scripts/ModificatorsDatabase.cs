/*
 * Holds the buff presets that the lobby modifier grid loads when the preset service returns none.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(menuName = "Torreto/Modificators Database", fileName = "ModificatorsDatabase")]
public class ModificatorsDatabase : ScriptableObject
{
	[Tooltip("Список доступных модификаторов (пресеты баффов) для экрана лобби")]
	public List<TeamUnitBuffPreset> presets = new List<TeamUnitBuffPreset>();
}
