using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The parts of the reward box prefab (Properties.lootDisplayBoxPrefab) that LootDisplayContainer
/// fills.
/// </summary>
public class LootDisplayBox : MonoBehaviour
{
    public GameObject CurrencyGameObject;
    public GameObject HeroGameObject;
    public Image currencyPortrait;
    public Image heroPortrait;
    public Image weaponType;
    public StarContainer starContainer;
    public TextMeshProUGUI topText;
    public TextMeshProUGUI bottomText;
    public GameObject elite;
    public GameObject legendary;
}
