using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using TMPro;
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

    /// <summary>
    /// The card that reveals each reward of a draw in "RewardRecap/Cards".
    /// </summary>
    public GachaRewardPreviewCard rewardCardPrefab;

    /// <summary>
    /// The build view's buttons, hidden while the gacha view is shown.
    /// </summary>
    private static readonly string[] baseButtons = { "MapButton", "CommanderButton", "BuildButton", "GachaButton" };

    private GameObject rewardRecap;

    private Transform rewardCards;

    private GachaType lastType;

    private bool lastMultiple;

    private bool revealing;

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
        rewardRecap = transform.Find("RewardRecap").gameObject;
        rewardCards = transform.Find("RewardRecap/Cards");
        rewardRecap.transform.Find("Title").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("Gacha_RewardRecapTitle");
        rewardRecap.transform.Find("OkButton/Text").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("Gacha_RewardRecapOk");
        rewardRecap.SetActive(false);
        gameObject.SetActive(false);
        if (HeroTypes == null)
        {
            SceneController.Instance.StartCoroutine(LoadHeroTypes());
        }

        GachaSelectionInstance = Instantiate(gachaSelectionPrefab);
        GachaSelectionInstance.gameObject.SetActive(false);
        GachaSelectionInstance.Init();
        CommonUi.Instance.AddOverlay(GachaSelectionInstance.gameObject);

        GachaPreviewInstance = Instantiate(gachaPreviewPrefab);
        GachaPreviewInstance.gameObject.SetActive(false);
        GachaPreviewInstance.Init();
        CommonUi.Instance.AddOverlay(GachaPreviewInstance.gameObject);
    }

    /// <summary>
    /// The hero catalog comes with the hero inventory; a failed load is retried after a second.
    /// </summary>
    private IEnumerator LoadHeroTypes()
    {
        while (HeroTypes == null)
        {
            TitanWWW request = new TitanWWW(Properties.instance.urls.client.heroes.getHeroInventory, null, false, false, string.Empty);
            yield return CommunicationUtils.Instance.WaitForRequest(request, false);
            if (request.answer.isSuccess)
            {
                HeroSelectionLine.AllHeroes answer = JsonConvert.DeserializeObject<HeroSelectionLine.AllHeroes>(request.answer.text);
                HeroTypes = answer.heroTypes.ToDictionary(t => t.heroTypeId);
            }
            else
            {
                Debug.LogWarning("failed to load the hero types: " + request.answer.error);
                yield return new WaitForSeconds(1f);
            }
        }
    }

    /// <summary>
    /// Shows the gacha view (SceneController.SwitchToGachaScene): the selection of the draws over
    /// the background of the normal draw.
    /// </summary>
    public void Show()
    {
        gameObject.SetActive(true);
        SetBaseButtonsActive(false);
        BuildUi.Instance.WorldInput.enabled = false;
        rewardRecap.SetActive(false);
        SetBackground(GachaType.NORMAL);
        UpdateCurrencies();
        CommonUi.Instance.SwitchOverlay(GachaSelectionInstance.gameObject);
    }

    /// <summary>
    /// The home button: back to the build view.
    /// </summary>
    public void HomeClicked()
    {
        CommonUi.Instance.CloseAllOverlays();
        rewardRecap.SetActive(false);
        gameObject.SetActive(false);
        SetBaseButtonsActive(true);
        SceneController.Instance.SwitchToBuildScene();
    }

    private void SetBaseButtonsActive(bool active)
    {
        foreach (string button in baseButtons)
        {
            BuildUi.Instance.transform.Find(button).gameObject.SetActive(active);
        }
    }

    /// <summary>
    /// The prices, the free rolls and the shard progress of the selection after a change of the
    /// player's currencies.
    /// </summary>
    public void UpdateCurrencies()
    {
        GachaSelectionInstance.UpdateCurrencies();
        GachaSelectionInstance.TriggerAtInterval();
        if (ResourcesPanel.Instance != null)
        {
            ResourcesPanel.Instance.UpdateResources();
        }
    }

    /// <summary>
    /// The recap's OK: the recap closes over the preview; a reveal still running ends at once.
    /// </summary>
    public void RewardRecapOkClicked()
    {
        FinishReveal();
        rewardRecap.SetActive(false);
    }

    /// <summary>
    /// The recap's draw-again: the same draw once more, paid as the preview says.
    /// </summary>
    public void RewardRecapAgainClicked()
    {
        RewardRecapOkClicked();
        if (lastMultiple)
        {
            GachaPreviewInstance.MultiClicked();
        }
        else
        {
            GachaPreviewInstance.SingleClicked();
        }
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
        bool special = (FusionTutorial.Instance != null && FusionTutorial.Instance.useSpecialGachaCall)
            || (EvolutionTutorial.Instance != null && EvolutionTutorial.Instance.useSpecialGachaCall);
        CurrencyBag cost = special ? new CurrencyBag() : GetGachaCost(type, payment, multiple);
        if (!PlayerDataManager.Instance.PayLocal(cost, CurrencySink.GACHA_PURCHASE))
        {
            // Nothing is drawn; the preview comes back once its button has closed it.
            MessageSystem.Instance.Message(LocalizationController.instance.Localize(cost.gems > 0 ? "MsgSystem_Gacha_NotEnoughGems" : "MsgSystem_Gacha_NotEnoughCurrency"));
            SceneController.Instance.StartCoroutine(ShowPreviewAgain(type, true));
            return;
        }
        lastType = type;
        lastMultiple = multiple;
        UpdateCurrencies();
        SceneController.Instance.StartCoroutine(GachaRoutine(type, payment, multiple, special, cost));
    }

    private class GachaAnswer
    {
        public Loot loot;
        public DateTime NextFreeNormalGachaRoll;
        public DateTime NextFreePremiumGachaRoll;
    }

    /// <summary>
    /// The draw on the server; the heroes won join the inventory and each reward is revealed on
    /// its card. A failed draw gives the payment back.
    /// </summary>
    private IEnumerator GachaRoutine(GachaType type, GachaPayment payment, bool multiple, bool special, CurrencyBag cost)
    {
        if (HeroSelectionLine.Instance.HeroInventory == null)
        {
            yield return HeroSelectionLine.Instance.SyncHeroInventoryInternal();
        }
        var urls = Properties.instance.urls.client.gacha;
        string url = special ? string.Format(urls.specialGacha, type, multiple) : string.Format(urls.gacha, type, payment, multiple);
        CommonUi.Instance.ToggleServerRequestLoadingWheel(true);
        TitanWWW request = new TitanWWW(url);
        yield return CommunicationUtils.Instance.WaitForRequest(request);
        CommonUi.Instance.ToggleServerRequestLoadingWheel(false);
        if (!request.answer.isSuccess)
        {
            PlayerDataManager.Instance.CurrencyBag.Add(cost);
            UpdateCurrencies();
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Gacha_Failed"));
            SceneController.Instance.StartCoroutine(ShowPreviewAgain(type, false));
            throw new TitanException("Gacha failed: " + request.answer.error, request.answer.statusCode);
        }
        GachaAnswer answer = JsonConvert.DeserializeObject<GachaAnswer>(request.answer.text, CommunicationUtils.converters);
        PlayerDataManager.Instance.NextFreeNormalGachaRoll = answer.NextFreeNormalGachaRoll;
        PlayerDataManager.Instance.NextFreePremiumGachaRoll = answer.NextFreePremiumGachaRoll;
        PlayerDataManager.Instance.WinLootLocal(answer.loot, CurrencySource.GACHA);
        UpdateCurrencies();
        BuildUi.Instance.UpdateGachaNotification();
        BuildUi.Instance.UpdateHeroNotification();
        yield return Reveal(answer.loot);
        yield return ShowPreviewAgain(type, false);
    }

    /// <summary>
    /// The recap opens with one card per reward, each revealed after the one before.
    /// </summary>
    private IEnumerator Reveal(Loot loot)
    {
        foreach (Transform card in rewardCards.Cast<Transform>().ToList())
        {
            Destroy(card.gameObject);
        }
        List<Loot> rewards = new List<Loot>();
        if (loot.heroes != null)
        {
            rewards.AddRange(loot.heroes.Select(hero => new Loot { heroes = new[] { hero } }));
        }
        if (loot.currency != null)
        {
            foreach (LootDisplay display in loot.currency.GetDisplays())
            {
                CurrencyBag one = new CurrencyBag();
                one.SetFieldAmount(display.fieldName, (int)display.amount);
                rewards.Add(new Loot { currency = one });
            }
        }
        rewardRecap.transform.Find("MultiButton/Text").GetComponent<TextMeshProUGUI>().text = lastMultiple
            ? string.Format(LocalizationController.instance.Localize("GachaPreview_MultiButton"), GameSettingsManager.Instance.GameSettings.gacha.multiCount)
            : LocalizationController.instance.Localize("GachaPreview_SingleButton");
        rewardRecap.SetActive(true);
        revealing = true;
        List<GachaRewardPreviewCard> cards = rewards.Select(reward =>
        {
            GachaRewardPreviewCard card = Instantiate(rewardCardPrefab);
            card.transform.SetParent(rewardCards, false);
            card.UpdateDisplay(reward);
            card.gameObject.SetActive(false);
            return card;
        }).ToList();
        foreach (GachaRewardPreviewCard card in cards)
        {
            card.gameObject.SetActive(true);
            if (revealing)
            {
                yield return card.Animate();
            }
            card.ResetAnimation();
        }
        revealing = false;
    }

    /// <summary>
    /// Ends the reveal: every card shows at once.
    /// </summary>
    private void FinishReveal()
    {
        revealing = false;
        foreach (GachaRewardPreviewCard card in rewardCards.GetComponentsInChildren<GachaRewardPreviewCard>(true))
        {
            card.gameObject.SetActive(true);
            card.ResetAnimation();
        }
    }

    /// <summary>
    /// The preview of the draw's type comes back with its new prices, once the button that made
    /// the draw has closed it (a frame later when asked to wait).
    /// </summary>
    private IEnumerator ShowPreviewAgain(GachaType type, bool waitAFrame)
    {
        if (waitAFrame)
        {
            yield return null;
        }
        GachaPreviewInstance.Setup(type);
        if (!GachaPreviewInstance.gameObject.activeSelf)
        {
            CommonUi.Instance.SwitchOverlay(GachaPreviewInstance.gameObject, true);
        }
    }
}
