using System;
using System.Collections;
using System.Collections.Generic;
using ExtensionMethods;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>
/// The player's own data: currencies, progress, alliance, league, map, research and shop state.
/// The *Local methods change this copy at once; the server stays the authority, and
/// SyncWithServer replaces the copy with its data.
/// </summary>
public class PlayerDataManager : MonoBehaviour
{
    public static PlayerDataManager Instance { get; private set; }

    public string playerUUID;

    /// <summary>
    /// The same id as playerUUID.
    /// </summary>
    public string Uuid
    {
        get { return playerUUID; }
    }

    public string PlayerName { get; set; }
    public int Level { get; set; }
    public int Xp { get; set; }
    public int Score { get; set; }

    public CurrencyBag CurrencyBag { get; set; } = new CurrencyBag();

    public int Coins
    {
        get { return CurrencyBag.coins; }
        set { CurrencyBag.coins = value; }
    }

    public int Titanium
    {
        get { return CurrencyBag.titanium; }
        set { CurrencyBag.titanium = value; }
    }

    public int Uranium
    {
        get { return CurrencyBag.uranium; }
        set { CurrencyBag.uranium = value; }
    }

    /// <summary>
    /// The gems.
    /// </summary>
    public int Premium
    {
        get { return CurrencyBag.gems; }
        set { CurrencyBag.gems = value; }
    }

    public MapResources MapResources { get; set; }
    public MapState MapState { get; set; }

    /// <summary>
    /// Expedition id to state: the same dictionary as MapState.multiExpeditionState.
    /// </summary>
    public Dictionary<string, ExpeditionState> ExpeditionState
    {
        get { return MapState == null ? null : MapState.multiExpeditionState; }
    }

    public TutorialController.TutorialState TutorialState { get; set; }
    public bool FusionTutorialDone { get; set; }
    public bool EvolutionTutorialDone { get; set; }

    public int BuilderCount { get; set; }
    public int CombatSlots { get; set; }
    public int PremiumCombatSlots { get; set; }
    public int HeroInventorySlotLevel { get; set; }
    public List<string> newlyWonHeroIds = new List<string>();

    public int MegaBombCharges { get; set; }
    public int ThermalBeamCharges { get; set; }
    public DateTime ReviveAvailableAt { get; set; }
    public DateTime TreasureBoxAvailableAt { get; set; }
    public DateTime NextFreeNormalGachaRoll { get; set; }
    public DateTime NextFreePremiumGachaRoll { get; set; }

    public ArmoryResearchType? CurrentResearchType { get; set; }
    public DateTime CurrentResearchStartDate { get; set; }
    /// <summary>
    /// What starting the running research was paid with, given back when it is cancelled.
    /// </summary>
    public CurrencyBag CurrentResearchCost { get; set; }
    /// <summary>
    /// Seconds.
    /// </summary>
    public float CurrentResearchTime { get; set; }
    /// <summary>
    /// The camel-case name of the research FinishResearchLocal just finished, until the ship reads
    /// it.
    /// </summary>
    public string ResearchJustFinished { get; set; }

    public AllianceData Alliance { get; set; }
    /// <summary>
    /// Ids of the alliances applied to.
    /// </summary>
    public List<string> AllianceRequests { get; set; } = new List<string>();
    public DateTime LatestAllianceDonation { get; set; }
    /// <summary>
    /// Boosted room types to the end of their boost.
    /// </summary>
    public Dictionary<RoomType, DateTime> ActiveBoosts { get; set; }

    public League League { get; set; }

    public SpecialOffer SpecialOffer { get; set; }
    public LoyaltyCard CurrentLoyaltyCard { get; set; }
    public List<string> ShipSkins { get; set; }

    public bool IsSyncing { get; private set; }

    // Cost paid for the running build or upgrade of each room, refunded when it is cancelled.
    private readonly Dictionary<string, CurrencyBag> buildCosts = new Dictionary<string, CurrencyBag>();

    internal void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// The player's own role in Alliance; NO_ALLIANCE outside one. Setting it sets the role of the
    /// player's member entry.
    /// </summary>
    public AllianceMemberType AllianceRole
    {
        get
        {
            AllianceMemberData self = Alliance == null ? null : Alliance.GetPlayerById(playerUUID);
            return self == null ? AllianceMemberType.NO_ALLIANCE : self.allianceRole;
        }
        set
        {
            AllianceMemberData self = Alliance == null ? null : Alliance.GetPlayerById(playerUUID);
            if (self != null)
            {
                self.allianceRole = value;
            }
        }
    }

    public int getTotalNumberOfCombatSlots()
    {
        return CombatSlots + PremiumCombatSlots;
    }

    public bool CanPay(CurrencyBag cost)
    {
        return CurrencyBag.IsHigher(cost);
    }

    /// <summary>
    /// Takes cost from the player; with useGemsForMissing the part the player lacks is paid in
    /// gems instead (CurrencyBag.ConvertMissingToPremium). False, and nothing taken, when the
    /// player can't pay.
    /// </summary>
    public bool PayLocal(CurrencyBag cost, CurrencySink paymentType, bool useGemsForMissing = false)
    {
        CurrencyBag payment = useGemsForMissing ? CurrencyBag.ConvertMissingToPremium(cost, paymentType) : cost;
        if (!CanPay(payment))
        {
            return false;
        }
        CurrencyBag.Remove(payment);
        if (ResourcesPanel.Instance != null)
        {
            ResourcesPanel.Instance.UpdateResources();
        }
        return true;
    }

    /// <summary>
    /// The flag is passed as false or left out by every caller and changes nothing here.
    /// </summary>
    public void WinResourcesLocal(CurrencyBag winnings, CurrencySource source, bool flag = false)
    {
        CurrencyBag.Add(winnings);
        if (ResourcesPanel.Instance != null)
        {
            ResourcesPanel.Instance.UpdateResources();
        }
    }

    /// <summary>
    /// Adds the currency, and each hero to the inventory as newly won. The last three arguments
    /// are passed only as false and null by the callers and change nothing here.
    /// </summary>
    public void WinLootLocal(Loot loot, CurrencySource source, bool flag = false, string detail = null, string detailId = null)
    {
        if (loot.currency != null)
        {
            WinResourcesLocal(loot.currency, source);
        }
        if (loot.heroes != null)
        {
            foreach (Hero.HeroData heroData in loot.heroes)
            {
                HeroSelectionLine.Instance.HeroInventory.Add(new Hero(heroData, SceneController.Instance.PlayerShip));
                newlyWonHeroIds.Add(heroData.heroId);
            }
        }
    }

    public void WinXp(int xpReward)
    {
        Xp += xpReward;
        Level = GameSettingsManager.Instance.GameSettings.Xp2Level(Xp);
    }

    public void SetCurrentBuildCost(string roomId, CurrencyBag cost)
    {
        buildCosts[roomId] = cost;
    }

    /// <summary>
    /// Gives back what the build or upgrade of the room cost, and shows the amounts and builders.
    /// </summary>
    public void GetConstructionCancelResources(string roomId)
    {
        CurrencyBag cost;
        if (buildCosts.TryGetValue(roomId, out cost))
        {
            buildCosts.Remove(roomId);
            CurrencyBag.Add(cost);
        }
        if (ResourcesPanel.Instance != null)
        {
            ResourcesPanel.Instance.UpdateResources();
        }
    }

    public void StartResearchLocal(ArmoryResearchType selectedType)
    {
        int level = SceneController.Instance.PlayerShip.ShipController.ShipData.ArmoryUpgrades[selectedType];
        CurrentResearchType = selectedType;
        CurrentResearchStartDate = TitanTime.TitanUtcNow();
        CurrentResearchTime = ArmoryManager.GetResearchArmoryData()[selectedType][level + 1].buildTime;
    }

    public void SetCurrentResearchCost(CurrencyBag cost)
    {
        CurrentResearchCost = cost;
    }

    /// <summary>
    /// Raises the ship's level of the running research and ends it. Does nothing when no research
    /// runs.
    /// </summary>
    public void FinishResearchLocal()
    {
        if (CurrentResearchType == null)
        {
            return;
        }
        ArmoryResearchType researchType = CurrentResearchType.Value;
        SceneController.Instance.PlayerShip.ShipController.ShipData.ArmoryUpgrades[researchType]++;
        ResearchJustFinished = researchType.ToString().EnumNameToCamelCase();
        CurrentResearchType = null;
        CurrentResearchCost = null;
    }

    public bool CoinDonationReady()
    {
        return LatestAllianceDonation.AddSeconds(GameSettingsManager.Instance.GameSettings.allianceSettings.donationCooldown) <= TitanTime.TitanUtcNow();
    }

    /// <summary>
    /// The donation product of the player's alliance center level.
    /// </summary>
    public string GetCurrentAllianceDonationTitanId()
    {
        RoomData allianceCenter = SceneController.Instance.PlayerShip.GetAllRoomsOfType(RoomType.ALLIANCE_CENTER)[0].data;
        return RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.AllianceCenterRoomUpgradeValue>(RoomType.ALLIANCE_CENTER, allianceCenter.upgradeLevel).donationTitanId;
    }

    public InAppPurchase GetCurrentAllianceDonationIAP()
    {
        return GetIAP(GetCurrentAllianceDonationTitanId());
    }

    /// <summary>
    /// Null when billing lists no product for titanId.
    /// </summary>
    public InAppPurchase GetIAP(string titanId)
    {
        return IapController.Instance.GetProduct(titanId);
    }

    /// <summary>
    /// SpecialOffer while it is a running DISCOUNT offer, else null.
    /// </summary>
    public SpecialOffer GetCurrentDiscountOffer()
    {
        if (SpecialOffer == null || SpecialOffer.offerCategory != OfferCategory.DISCOUNT
            || SpecialOffer.startDate.ToUniversalTime().AddSeconds(SpecialOffer.duration) < TitanTime.TitanUtcNow())
        {
            return null;
        }
        return SpecialOffer;
    }

    /// <summary>
    /// 0 or less when a free roll is available.
    /// </summary>
    public int SecondsToNextFreeNormalGachaRoll()
    {
        return (int)NextFreeNormalGachaRoll.ToUniversalTime().Subtract(TitanTime.TitanUtcNow()).TotalSeconds;
    }

    public int SecondsToNextFreePremiumGachaRoll()
    {
        return (int)NextFreePremiumGachaRoll.ToUniversalTime().Subtract(TitanTime.TitanUtcNow()).TotalSeconds;
    }

    public bool IsRegionRevealed(string regionId)
    {
        return MapState != null && MapState.discoveredRegions != null && MapState.discoveredRegions.ContainsKey(regionId);
    }

    public void ClearEncounterAtLocation(string locationId)
    {
        foreach (List<DiscoveredLocationData> locations in MapState.discoveredRegions.Values)
        {
            foreach (DiscoveredLocationData location in locations)
            {
                if (location.locationId == locationId)
                {
                    location.encounter = null;
                }
            }
        }
    }

    public void BuyBuilder()
    {
        StartCoroutine(BuyBuilderRoutine());
    }

    /// <summary>
    /// Reloads every player data from the server: the player document's fields are this class's
    /// public fields and properties by name, and each one the document holds replaces the one here.
    /// The callers do not tell what the flags change; the reload is the same either way. A failed
    /// load shows a message and raises the error popup.
    /// </summary>
    public IEnumerator SyncWithServer(bool flag0 = false, bool flag1 = false)
    {
        IsSyncing = true;
        TitanWWW request = new TitanWWW(Properties.instance.urls.client.getPlayerData);
        yield return CommunicationUtils.Instance.WaitForRequest(request);
        IsSyncing = false;

        if (!request.answer.isSuccess)
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Load_Player_Data"));
            throw new TitanException("Failed to load player data", request.answer.statusCode);
        }

        JsonConvert.PopulateObject(request.answer.text, this, PlayerDocumentSettings);
        if (CurrencyBag == null)
        {
            CurrencyBag = new CurrencyBag();
        }
        if (ResourcesPanel.Instance != null)
        {
            ResourcesPanel.Instance.UpdateResources();
        }
    }

    // Lists and objects of the document replace the ones held, so that a reload adds nothing twice.
    private static readonly JsonSerializerSettings PlayerDocumentSettings = new JsonSerializerSettings
    {
        ObjectCreationHandling = ObjectCreationHandling.Replace,
        Converters = CommunicationUtils.converters
    };

    /// <summary>
    /// Reads the map state anew from the server in place of the copy held, which the tutorial trims.
    /// </summary>
    public void SyncMapState()
    {
        StartCoroutine(SyncMapStateRoutine());
    }

    private IEnumerator SyncMapStateRoutine()
    {
        TitanWWW request = new TitanWWW(Properties.instance.urls.client.getPlayerData);
        yield return CommunicationUtils.Instance.WaitForRequest(request);
        if (request.answer.isSuccess)
        {
            MapState = JsonConvert.DeserializeObject<PlayerMapState>(request.answer.text, PlayerDocumentSettings).MapState;
        }
    }

    private class PlayerMapState
    {
        public MapState MapState;
    }

    /// <summary>
    /// Pays the gems of the next builder (builderCost[BuilderCount]) and adds it, here and on the
    /// server; without the gems, or at the most builders, a message and nothing bought. A refusal
    /// of the server resyncs the player.
    /// </summary>
    public IEnumerator BuyBuilderRoutine()
    {
        int[] builderCost = GameSettingsManager.Instance.GameSettings.builderCost;
        if (BuilderCount >= builderCost.Length || !PayLocal(new CurrencyBag { gems = builderCost[BuilderCount] }, CurrencySink.PURCHASE_BUILDER))
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_NotEnoughPremium"));
            yield break;
        }
        BuilderCount++;
        if (ResourcesPanel.Instance != null)
        {
            ResourcesPanel.Instance.UpdateResources();
        }
        yield return ShopRequest(Properties.instance.urls.client.shop.buyBuilder);
    }

    /// <summary>
    /// Pays the skin's gems and adds it to ShipSkins, here and on the server. False, with a
    /// message and nothing bought, when the player lacks the gems.
    /// </summary>
    public bool BuySkin(string skinId)
    {
        if (!PayLocal(new CurrencyBag { gems = GameSettingsManager.Instance.GetSkinCostbyId(skinId) }, CurrencySink.PURCHASE_SKIN))
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_NotEnoughPremium"));
            return false;
        }
        if (ShipSkins == null)
        {
            ShipSkins = new List<string>();
        }
        ShipSkins.Add(skinId);
        StartCoroutine(ShopRequest(string.Format(Properties.instance.urls.client.shop.buySkin, skinId)));
        return true;
    }

    /// <summary>
    /// Records the skin the player's ship wears on the server.
    /// </summary>
    public void SetShipSkin(string skinId)
    {
        StartCoroutine(ShopRequest(string.Format(Properties.instance.urls.client.shop.setShipSkin, skinId)));
    }

    private int shopRequestsStarted;
    private int shopRequestsDone;

    // One after the other, in the order made: a skin is bought before it is worn.
    private IEnumerator ShopRequest(string url)
    {
        int turn = shopRequestsStarted++;
        while (shopRequestsDone < turn)
        {
            yield return null;
        }
        TitanWWW www = new TitanWWW(url);
        yield return CommunicationUtils.Instance.WaitForRequest(www);
        shopRequestsDone++;
        if (!www.answer.isSuccess)
        {
            StartCoroutine(SyncWithServer());
        }
    }

    /// <summary>
    /// Finishes the running research at once (its gems are paid by the caller) and tells the
    /// server; a refusal resyncs the player and reloads the ship.
    /// </summary>
    public void FinishResearchServer()
    {
        if (CurrentResearchType == null)
        {
            return;
        }
        string research = CurrentResearchType.Value.ToString().EnumNameToCamelCaseStartingLower();
        FinishResearchLocal();
        StartCoroutine(ResearchRequest(string.Format(Properties.instance.urls.client.research.finishResearchPremium, research)));
    }

    /// <summary>
    /// Stops the running research and gives back what starting it cost.
    /// </summary>
    public void CancelResearch()
    {
        if (CurrentResearchType == null)
        {
            return;
        }
        string research = CurrentResearchType.Value.ToString().EnumNameToCamelCaseStartingLower();
        if (CurrentResearchCost != null)
        {
            CurrencyBag.Add(CurrentResearchCost);
        }
        CurrentResearchType = null;
        CurrentResearchCost = null;
        if (ResourcesPanel.Instance != null)
        {
            ResourcesPanel.Instance.UpdateResources();
        }
        NotificationManager.Instance.CancelNotification(NotificationType.RESEARCH_FINISHED);
        StartCoroutine(ResearchRequest(string.Format(Properties.instance.urls.client.research.cancelResearch, research)));
    }

    private IEnumerator ResearchRequest(string url)
    {
        TitanWWW www = new TitanWWW(url);
        yield return CommunicationUtils.Instance.WaitForRequest(www);
        if (!www.answer.isSuccess)
        {
            StartCoroutine(SyncWithServer());
            SceneController.Instance.StartCoroutine(SceneController.Instance.PlayerShip.LoadNetwork());
        }
    }

    /// <summary>
    /// Records the stage here at once and on the server, so that a restart resumes at it.
    /// </summary>
    public void SetTutorialStage(TutorialController.TutorialState tutorialState)
    {
        TutorialState = tutorialState;
        TitanWWW request = new TitanWWW(string.Format(Properties.instance.urls.client.setTutorialStage, tutorialState));
        StartCoroutine(CommunicationUtils.Instance.WaitForRequest(request));
    }

    /// <summary>
    /// The honor the won battle adds to the league score: its ranking points, as the battle-finished
    /// answer granted them to the current location's encounter; none without one.
    /// </summary>
    public int CalculateHonorPoints()
    {
        DiscoveredLocationData location = SceneController.Instance.CurrentLocation;
        return location != null && location.encounter != null ? location.encounter.rankingPointsReward : 0;
    }

    /// <summary>
    /// Debug: the player back to a new player's level, score and tutorial start, on the server too.
    /// </summary>
    public void DebugSetToDefault()
    {
        DebugSetPlayerData(new JObject
        {
            ["Level"] = 1, ["Xp"] = 0, ["Score"] = 0,
            ["TutorialState"] = TutorialController.TutorialState.FIRST_FIGHT.ToString(),
            ["FusionTutorialDone"] = false, ["EvolutionTutorialDone"] = false
        });
    }

    /// <summary>
    /// Debug: ten thousand of each basic resource more.
    /// </summary>
    public void DebugGiveResources()
    {
        CurrencyBag gift = new CurrencyBag { coins = 10000, titanium = 10000, uranium = 10000 };
        DebugGive(gift);
    }

    /// <summary>
    /// Debug: a thousand gems more.
    /// </summary>
    public void DebugGivePremiumCurrency()
    {
        DebugGive(new CurrencyBag { gems = 1000 });
    }

    private void DebugGive(CurrencyBag gift)
    {
        CurrencyBag total = new CurrencyBag(CurrencyBag);
        total.Add(gift);
        DebugSetPlayerData(new JObject { ["CurrencyBag"] = JObject.FromObject(total) });
    }

    public void DebugSetPlayerLevel(int level)
    {
        DebugSetPlayerData(new JObject { ["Level"] = level });
    }

    public void DebugSetPlayerScore(int score)
    {
        DebugSetPlayerData(new JObject { ["Score"] = score });
    }

    /// <summary>
    /// Debug: the player's fields changed on the server through its admin url, then the player's data read anew.
    /// </summary>
    private void DebugSetPlayerData(JObject fields)
    {
        TitanWWW request = new TitanWWW(string.Format(Properties.instance.urls.admin.setPlayerData, Uuid), fields);
        CommunicationUtils.WaitForAdminRequest(request);
        if (request.answer.isSuccess)
        {
            SceneController.Instance.StartCoroutine(SyncWithServer());
        }
    }

    /// <summary>
    /// Debug: achievements live on the sign-in services, which answer that the player is not signed in.
    /// </summary>
    public void DebugResetAchievementFull()
    {
        Debug.Log("Achievements not reset: not signed in");
    }

    public void DebugResetAchievementCollection()
    {
        Debug.Log("Achievements not reset: not signed in");
    }
}
