using TMPro;
using UnityEngine;

/// <summary>
/// The player's resources at the top of the screen ("VerticalAlignment/Premium/PremiumPanel",
/// "VerticalAlignment/BasicResources/BuilderPanel", "VerticalAlignment/ShopButton") and the gem
/// meter shown while the premium shop is open.
/// </summary>
public class ResourcesPanel : MonoBehaviour
{
    public static ResourcesPanel Instance { get; private set; }

    public TextMeshProUGUI coinsText;

    public TextMeshProUGUI premiumText;

    public TextMeshProUGUI titaniumText;

    public TextMeshProUGUI uraniumText;

    /// <summary>
    /// Free builders out of all builders.
    /// </summary>
    public TextMeshProUGUI buildersText;

    public GameObject gemMeter;

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// Shows the amounts as they are now. The callers do not tell what flag changes; the amounts
    /// are shown at once either way.
    /// </summary>
    public void UpdateResources(bool flag = false)
    {
        PlayerDataManager player = PlayerDataManager.Instance;
        coinsText.text = player.Coins.ToString();
        premiumText.text = player.Premium.ToString();
        titaniumText.text = player.Titanium.ToString();
        uraniumText.text = player.Uranium.ToString();
        Ship ship = SceneController.Instance != null ? SceneController.Instance.PlayerShip : null;
        int busy = ship != null && ship.RoomContainer != null && ship.BuildShip != null ? ship.BuildShip.BusyBuilders() : 0;
        buildersText.text = (player.BuilderCount - busy) + "/" + player.BuilderCount;
    }

    public void ShowGemMeter()
    {
        gemMeter.SetActive(true);
    }

    public void CloseGemMeter()
    {
        gemMeter.SetActive(false);
    }
}
