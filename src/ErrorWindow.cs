using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shows an error to the player above everything else.
/// </summary>
public class ErrorWindow : MonoBehaviour
{
    public static ErrorWindow Instance { get; private set; }

    public TextMeshProUGUI messageText;

    public Button closeButton;

    /// <summary>
    /// The window is in the scene active, so that it wakes; it then hides until an error pops.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        closeButton.onClick.AddListener(CloseClicked);
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Logs the error and shows it in the error window when there is one. It never throws, as
    /// every TitanException calls it.
    /// </summary>
    public static void PopError(string message, int code = 0)
    {
        Debug.LogError("Error " + code + ": " + message);
        if (Instance == null || Instance.messageText == null)
        {
            return;
        }
        Instance.messageText.text = code != 0 ? message + " (" + code + ")" : message;
        Instance.gameObject.SetActive(true);
        Instance.transform.SetAsLastSibling();
    }

    public void CloseClicked()
    {
        gameObject.SetActive(false);
    }
}
