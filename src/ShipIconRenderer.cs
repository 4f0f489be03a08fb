using UnityEngine;

/// <summary>
/// Makes the pictures of the player's ship in each skin that the premium shop shows: index 0 to
/// 8 are the skins in shop order, 9 is the default look.
/// </summary>
public class ShipIconRenderer : MonoBehaviour
{
    public const int IconCount = 10;

    public static ShipIconRenderer Instance { get; private set; }

    /// <summary>
    /// Width and height of an icon in pixels.
    /// </summary>
    public int iconSize = 256;

    private readonly Texture[] icons = new Texture[IconCount];

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// Makes the icons anew for the ship as it is now: one render texture per index, which the
    /// renderer draws the ship into (the engine stand-in draws nothing, so they stay blank).
    /// </summary>
    public void RenderShipIcons()
    {
        for (int i = 0; i < IconCount; i++)
        {
            RenderTexture icon = new RenderTexture(iconSize, iconSize, 16);
            icon.name = "ShipIcon_" + i;
            icons[i] = icon;
        }
    }

    /// <summary>
    /// The icon of the given index; null before RenderShipIcons.
    /// </summary>
    public Texture GetShipIconWithIndex(int index)
    {
        return icons[index];
    }
}
