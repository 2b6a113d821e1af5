/*
 * Shows the end-of-game screen with the victory or defeat variant, and toggles the main panel off
 * or back on. Exit and return-to-menu are forwarded to GameManager.
 */
using UnityEngine;

public class UIGameOverScreen : MonoBehaviour
{
    [SerializeField] private GameObject defeatObject;
    [SerializeField] private GameObject victoryObject;
    [SerializeField] private GameObject mainPanel;

    public void Setup(bool victory)
    {
        victoryObject.SetActive(victory);
        defeatObject.SetActive(!victory);

        ShowMainPanel();
        
        gameObject.SetActive(true);
    }

    /// <summary>
    /// Only hides the main panel; whatever else is in the screen stays visible.
    /// </summary>
    public void ShowStatistics()
    {
        mainPanel.SetActive(false);
    }

    public void ShowMainPanel()
    {
        mainPanel.SetActive(true);
    }

    public void ExitGame()
    {
        GameManager.I.ExitGame();
    }

    public void ToMainMenu()
    {
        GameManager.I.GotoMainMenuScene();
    }
}
