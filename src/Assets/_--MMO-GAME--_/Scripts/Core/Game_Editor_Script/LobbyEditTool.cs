using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Редакторский инструмент для переключения двух групп объектов:
/// - в один режим переводятся объекты из enabledObjects
/// - в другой режим переводятся объекты из disabledObjects
/// </summary>
public class LobbyEditTool : MonoBehaviour
{
    [SerializeField] private List<GameObject> enabledObjects = new List<GameObject>();
    [SerializeField] private List<GameObject> disabledObjects = new List<GameObject>();

    /// <summary>
    /// Переключает списки объектов:
    /// для активного состояния вызывайте с <c>isActive = true</c>,
    /// для неактивного — с <c>isActive = false</c>.
    /// </summary>
    /// <param name="isActive">Признак режима, в котором переключается группа enabledObjects.</param>
    public void SetListActive(bool isActive)
    {
        // Null lists are skipped, and so are destroyed entries (through the Unity bool check).
        // Objects already in the wanted state are left alone, so their OnEnable/OnDisable do not
        // fire again.
        if (enabledObjects != null)
        {
            foreach (var obj in enabledObjects)
            {
                if (obj && obj.activeSelf != isActive)
                    obj.SetActive(isActive);
            }
        }

        if (disabledObjects != null)
        {
            foreach (var obj in disabledObjects)
            {
                // This group always gets the opposite state of enabledObjects.
                if (obj && obj.activeSelf != !isActive)
                    obj.SetActive(!isActive);
            }
        }
    }
}
