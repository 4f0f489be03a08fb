using UnityEngine;

/// <summary>
/// Paints a ship model, beside it on the model prefab: the blue or red default materials, or a
/// skin. A skin named N has the materials "Ships/Materials/N", "Ships/Materials/N_Top" and
/// "Weapons/Materials/N". The shop lists the offered skins three to a row, in the order of
/// GameSettings.offeredShipSkins.
/// </summary>
public class ShipSkin : MonoBehaviour
{
    private const int SkinsPerRow = 3;

    /// <summary>
    /// Where the ship icon renderer places this model.
    /// </summary>
    public Vector3 positionForRendering;

    private Material weaponsMaterial;
    private bool blue = true;

    public static string GetSkinNameByIndex(int index)
    {
        return GameSettingsManager.Instance.GameSettings.offeredShipSkins[index].shipSkinID;
    }

    /// <summary>
    /// Row and column of the skin in the shop, or { -1, -1 } for a skin not offered.
    /// </summary>
    public static int[] GetSkinIndicesbyName(string skinName)
    {
        int index = 0;
        foreach (var skin in GameSettingsManager.Instance.GameSettings.offeredShipSkins)
        {
            if (skin.shipSkinID == skinName)
            {
                return new[] { index / SkinsPerRow, index % SkinsPerRow };
            }
            index++;
        }
        return new[] { -1, -1 };
    }

    public void SetDefaultMaterial(bool blue)
    {
        this.blue = blue;
        string color = blue ? "B" : "R";
        SetMaterials(ResourceLoader.Instance.Load<Material>("Ships/Materials/Ships_" + color),
            ResourceLoader.Instance.Load<Material>("Ships/Materials/Ships_" + color + "_Top"),
            ResourceLoader.Instance.Load<Material>("Weapons/Materials/Weapons_" + color));
    }

    public void SetSkinWithName(string skinName, bool isPlayer)
    {
        blue = isPlayer;
        SetMaterials(ResourceLoader.Instance.Load<Material>("Ships/Materials/" + skinName),
            ResourceLoader.Instance.Load<Material>("Ships/Materials/" + skinName + "_Top"),
            ResourceLoader.Instance.Load<Material>("Weapons/Materials/" + skinName));
    }

    /// <summary>
    /// Back to the default materials, blue or red as last painted.
    /// </summary>
    public void UseDefaultSkin()
    {
        SetDefaultMaterial(blue);
    }

    public Material GetWeaponsMaterial()
    {
        return weaponsMaterial;
    }

    /// <summary>
    /// Sets the roof's opacity, 0 invisible to 1 opaque.
    /// </summary>
    public void SetFade(float currentAlpha)
    {
        Renderer roof = transform.Find("Ship_Top/Roof").GetComponent<Renderer>();
        Color color = roof.material.color;
        color.a = currentAlpha;
        roof.material.color = color;
    }

    private void SetMaterials(Material body, Material top, Material weapons)
    {
        transform.Find("Body").GetComponent<Renderer>().material = body;
        transform.Find("Ship_Top/Roof").GetComponent<Renderer>().material = top;
        weaponsMaterial = weapons;
    }
}
