using TMPro;
using UnityEngine;

/// <summary>
/// The player's name and level at the top of the screen.
/// </summary>
public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar Instance { get; private set; }

    public TextMeshProUGUI nameText;

    public TextMeshProUGUI levelText;

    private void Awake()
    {
        Instance = this;
    }

    public void UpdatePlayerInfos()
    {
        nameText.text = PlayerDataManager.Instance.PlayerName;
        levelText.text = PlayerDataManager.Instance.Level.ToString();
    }
}
