/*
 * Editor-created asset holding the list of buff presets offered on the lobby screen.
 */
using UnityEngine;
using System.Collections.Generic;

[CreateAssetMenu(menuName = "Torreto/Items Database", fileName = "ItemsDatabase")]
public class ItemDatabase : ScriptableObject
{
    [Tooltip("Список доступных модификаторов (пресеты баффов) для экрана лобби")]
    public List<ItemBuffPreset> presets = new List<ItemBuffPreset>();

}
