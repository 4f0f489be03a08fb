using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The UI of the gacha view: the selection of the draws, the preview of a draw and the reveal of
/// its rewards (children "HomeButton", "PremiumPanel", "RewardRecap/OkButton", "RewardRecap/MultiButton").
/// </summary>
public class GachaUi : MonoBehaviour
{
    public enum GachaType
    {
        NORMAL,
        PREMIUM,
        EVENT,
        GACHA4STAR,
        GACHA5STAR
    }

    public enum GachaPayment
    {
        FREE,
        TICKET,
        GEMS,
        SHARDS
    }

    public static GachaUi Instance { get; private set; }

    public GachaSelection gachaSelectionPrefab;

    public GachaPreviewWindow gachaPreviewPrefab;

    public Image background;

    /// <summary>
    /// The view's background for each GachaType, in the order of the enum.
    /// </summary>
    public Sprite[] backgrounds;

    public GachaSelection GachaSelectionInstance { get; private set; }

    public GachaPreviewWindow GachaPreviewInstance { get; private set; }

    /// <summary>
    /// Every hero type by id; null until the hero types are loaded.
    /// </summary>
    public Dictionary<string, Hero.HeroType> HeroTypes { get; set; }

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// Makes the selection and the preview windows. Must run once before the view is shown.
    /// </summary>
    public void Init()
    {
        GachaSelectionInstance = Instantiate(gachaSelectionPrefab);
        GachaSelectionInstance.gameObject.SetActive(false);
        GachaSelectionInstance.Init();
        CommonUi.Instance.AddOverlay(GachaSelectionInstance.gameObject);

        GachaPreviewInstance = Instantiate(gachaPreviewPrefab);
        GachaPreviewInstance.gameObject.SetActive(false);
        GachaPreviewInstance.Init();
        CommonUi.Instance.AddOverlay(GachaPreviewInstance.gameObject);
    }

    public Hero.HeroType GetHeroType(string heroTypeId)
    {
        return HeroTypes[heroTypeId];
    }

    public void SetBackground(GachaType type)
    {
        background.overrideSprite = backgrounds != null && (int)type < backgrounds.Length ? backgrounds[(int)type] : null;
    }

    /// <summary>
    /// The price of a draw. Tickets are one per hero of the draw's own kind; gems are the single
    /// price of premium and event draws, times the hero count for a multi draw; shards are the
    /// 4- and 5-star costs; a free draw costs nothing.
    /// </summary>
    public static CurrencyBag GetGachaCost(GachaType type, GachaPayment payment, bool multiple = false)
    {
        var settings = GameSettingsManager.Instance.GameSettings.gacha;
        int count = multiple ? settings.multiCount : 1;
        CurrencyBag cost = new CurrencyBag();
        switch (payment)
        {
            case GachaPayment.FREE:
                break;
            case GachaPayment.TICKET:
                switch (type)
                {
                    case GachaType.NORMAL:
                        cost.normalGachaTicket = count;
                        break;
                    case GachaType.PREMIUM:
                        cost.premiumGachaTicket = count;
                        break;
                    case GachaType.EVENT:
                        cost.eventGachaTicket = count;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("type", type, "No ticket pays this draw");
                }
                break;
            case GachaPayment.GEMS:
                switch (type)
                {
                    case GachaType.PREMIUM:
                        cost.gems = settings.premiumSingleGemPrice * count;
                        break;
                    case GachaType.EVENT:
                        cost.gems = settings.eventSingleGemPrice * count;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("type", type, "Gems do not pay this draw");
                }
                break;
            case GachaPayment.SHARDS:
                switch (type)
                {
                    case GachaType.GACHA4STAR:
                        cost.gachaShard4 = settings.gacha4StarCost;
                        break;
                    case GachaType.GACHA5STAR:
                        cost.gachaShard5 = settings.gacha5StarCost;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("type", type, "Shards do not pay this draw");
                }
                break;
            default:
                throw new ArgumentOutOfRangeException("payment", payment, null);
        }
        return cost;
    }

    /// <summary>
    /// Pays and makes the draw on the server, grants the heroes and shows them; afterwards the
    /// preview window is shown again.
    /// </summary>
    public void Gacha(GachaType type, GachaPayment payment, bool multiple = false)
    {
        throw new NotImplementedException();
    }
}
