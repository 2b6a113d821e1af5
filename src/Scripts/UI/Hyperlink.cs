/*
 * Makes a UI button open a configurable web address with the platform's default handler. Awake
 * hooks Open to a Button on the same object, and OnDestroy unhooks it.
 */
using UnityEngine;
using UnityEngine.UI;

public class Hyperlink : MonoBehaviour
{
    [SerializeField]
    [Tooltip("URL для открытия (например, https://store.steampowered.com/app/XXXXXX)")]
    private string url = "https://store.steampowered.com/";

    private Button button;

    void Awake()
    {
        button = GetComponent<Button>();
        if (button != null)
        {
            button.onClick.AddListener(Open);
        }
    }

    void OnDestroy()
    {
        if (button != null)
        {
            button.onClick.RemoveListener(Open);
        }
    }

    /// <summary>
    /// SetUrl stores any value unchecked, so a null or blank address is caught here and only logs a
    /// warning.
    /// </summary>
    public void Open()
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            Debug.LogWarning($"[Hyperlink] URL не задан на объекте '{name}'.");
            return;
        }

        Application.OpenURL(url);
    }

    public void SetUrl(string newUrl) => url = newUrl;
    public string GetUrl() => url;
}
