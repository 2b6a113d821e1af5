/*
 * Opens the serialized URL in the platform's default handler when Open is called.
 */
using UnityEngine;

public class UIOpenWebPage : MonoBehaviour
{
    [SerializeField] private string url = "https://example.com";

    public void Open()
    {
        Application.OpenURL(url);
    }
}
