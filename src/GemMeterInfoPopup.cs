using UnityEngine;

/// <summary>
/// Explains the gem meter; gemMeterDetailsOpen is true while the details are shown.
/// </summary>
public class GemMeterInfoPopup : MonoBehaviour
{
    public static GemMeterInfoPopup Instance { get; private set; }

    public bool gemMeterDetailsOpen;

    private void Awake()
    {
        Instance = this;
    }

    public void Open()
    {
        gemMeterDetailsOpen = true;
        gameObject.SetActive(true);
    }

    public void Close()
    {
        gemMeterDetailsOpen = false;
        gameObject.SetActive(false);
    }
}
