/*
 * Lets the lobby player step through the maps in the lobby's map database with next and previous
 * buttons, showing the current map's image and name. Each change writes the chosen map ID back to
 * the lobby selector, so the lobby's selection follows the display.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class UIMapSelection : MonoBehaviour
{
    [SerializeField] private Image currentMapImage;
    [SerializeField] private TextMeshProUGUI currentMapName;
    [SerializeField] private Button nextMapButton;
    [SerializeField] private Button previousMapButton;

    private MapDatabase mapDatabase;
    private int currentIndex;

    private void OnEnable()
    {
        mapDatabase = LobbySceneSelector.I.MapDatabase;
        // Each enable starts again at the first map and selects it.
        currentIndex = 0;

        // Removing the listeners first keeps a repeated enable from adding a second listener.
        nextMapButton.onClick.RemoveListener(OnNextMap);
        previousMapButton.onClick.RemoveListener(OnPreviousMap);
        nextMapButton.onClick.AddListener(OnNextMap);
        previousMapButton.onClick.AddListener(OnPreviousMap);

        ApplySelection();
    }

    private void OnDestroy()
    {
        nextMapButton.onClick.RemoveListener(OnNextMap);
        previousMapButton.onClick.RemoveListener(OnPreviousMap);
    }

    private void OnNextMap()
    {
        // Wraps around: with 5 maps, next from index 4 gives 0. Count must be positive.
        currentIndex = (currentIndex + 1) % mapDatabase.Count;
        ApplySelection();
    }

    private void OnPreviousMap()
    {
        // Adding Count keeps the value non-negative: from index 0 with 5 maps, (0 - 1 + 5) % 5 =
        // 4.
        currentIndex = (currentIndex - 1 + mapDatabase.Count) % mapDatabase.Count;
        ApplySelection();
    }

    private void ApplySelection()
    {
        MapData selectedMap = mapDatabase.GetByIndex(currentIndex);
        LobbySceneSelector.I.SetSelectedMap(selectedMap.MapId);
        Refresh();
    }

    private void Refresh()
    {
        MapData selectedMap = mapDatabase.GetByIndex(currentIndex);

        currentMapImage.sprite = selectedMap.MapImage;

        if (currentMapName != null)
        {
            currentMapName.text = selectedMap.MapName;
        }
    }
}
