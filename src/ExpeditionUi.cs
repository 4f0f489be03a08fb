using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// The UI of the expedition view: the stage floaters over the map, their sprites, the reset button
/// and the treasure chest model that opens after a fight.
/// </summary>
public class ExpeditionUi : MonoBehaviour
{
    public static ExpeditionUi Instance { get; private set; }

    /// <summary>
    /// Holds the stage and treasure floaters; AddOverlay moves them here.
    /// </summary>
    public Transform floaterContainer;

    public RectTransform locationFloaterPrefab;

    public GameObject expeditionRoomTypeModifierPrefab;

    public int floaterScaleMin;

    public int floaterScaleMax;

    public Sprite locationSpriteEnemy;

    public Sprite locationSpriteConquered;

    public Sprite VictoryFloater;

    public Sprite basicChestClosed;

    public Sprite basicChestOpen;

    public Sprite premiumChestClosed;

    public Sprite premiumChestOpen;

    public TitanButton resetButton;

    public GameObject treasureModelContainerPrefab;

    /// <summary>
    /// The chest model shown in front of the camera; made from treasureModelContainerPrefab when
    /// first needed.
    /// </summary>
    public GameObject treasureModelContainer;

    public Material standardChestRef;

    /// <summary>
    /// The chest's bottom inside the model ("TreasureChests/Bottom").
    /// </summary>
    public GameObject treasureModelBottom
    {
        get { return treasureModelContainer.transform.Find("TreasureChests/Bottom").gameObject; }
    }

    /// <summary>
    /// The chest's lid inside the model ("TreasureChests/Lid").
    /// </summary>
    public GameObject treasureModelLid
    {
        get { return treasureModelContainer.transform.Find("TreasureChests/Lid").gameObject; }
    }

    // The base's buttons, hidden while the expedition shows.
    private static readonly string[] baseButtons = { "MapButton", "CommanderButton", "BuildButton", "GachaButton" };

    private void Awake()
    {
        Instance = this;
    }

    private void OnEnable()
    {
        SetBaseButtonsActive(false);
    }

    private void OnDisable()
    {
        SetBaseButtonsActive(true);
    }

    private static void SetBaseButtonsActive(bool active)
    {
        if (BuildUi.Instance == null)
        {
            return;
        }
        foreach (string button in baseButtons)
        {
            BuildUi.Instance.transform.Find(button).gameObject.SetActive(active);
        }
    }

    /// <summary>
    /// Puts a stage floater into the floater container.
    /// </summary>
    public void AddOverlay(GameObject floater)
    {
        floater.transform.SetParent(floaterContainer, false);
    }

    /// <summary>
    /// Shows each stage and treasure as done, current or ahead, from the expedition's state.
    /// </summary>
    public void UpdateUI()
    {
        ExpeditionController map = ExpeditionController.Instance;
        if (map == null || map.stageLocations == null)
        {
            return;
        }
        string expeditionId = SceneController.Instance.CurrentExpeditionId;
        ExpeditionState state = PlayerDataManager.Instance.ExpeditionState[expeditionId];
        GameSettings.ExpeditionSettings settings = GameSettingsManager.Instance.GameSettings.expeditions[expeditionId];
        Hero.HeroType boss = settings.eventExpeditionSettings != null ? settings.eventExpeditionSettings.GetHeroType() : null;
        // Stage i is location i; treasure i lies behind it and opens with its victory. Stage -1:
        // the whole tier is done.
        int stages = Math.Min(settings.maxStage, map.stageLocations.Count);
        for (int i = 0; i < map.stageLocations.Count; i++)
        {
            bool defeated = state.stage == -1 || i < state.stage;
            bool current = i == state.stage;
            bool last = i == stages - 1;
            map.stageLocations[i].gameObject.SetActive(i < stages);
            map.stageLocations[i].floater.gameObject.SetActive(i < stages);
            map.stageLocations[i].floater.name = "Stage" + (i + 1);
            map.stageLocations[i].UpdateLocation(current ? state.encounter : null, defeated, current, last ? boss : null);
        }
        for (int i = 0; i < map.stageTreasures.Count; i++)
        {
            bool last = i == stages - 1;
            map.stageTreasures[i].gameObject.SetActive(i < stages);
            map.stageTreasures[i].floater.gameObject.SetActive(i < stages);
            map.stageTreasures[i].floater.name = "Treasure" + (i + 1);
            map.stageTreasures[i].UpdateLocation(null, state.stage == -1 || i < state.stage, false, last ? boss : null);
        }
        if (resetButton != null)
        {
            resetButton.SetInteractable(state.tier > 1 || state.stage != 0);
        }
        // The event's rewards are those of an event expedition only.
        transform.Find("EventRewardsButton").gameObject.SetActive(settings.eventExpeditionSettings != null);
    }

    /// <summary>
    /// Plays the tier's entry dialogue once: its "_SEEN" flag is set when it plays, and a reset of
    /// the expedition clears it.
    /// </summary>
    public void PlayEntryDialogueIfNecessary()
    {
        string expeditionId = SceneController.Instance.CurrentExpeditionId;
        int tier = PlayerDataManager.Instance.MapState.multiExpeditionState[expeditionId].tier;
        string entryLocaKey = $"ExpeditionDynamicDialogue_{expeditionId}_T{tier}_Entry";
        if (!DialogController.Instance.Exists(entryLocaKey) || PlayerPrefs.GetInt(entryLocaKey + "_SEEN", 0) != 0)
        {
            return;
        }
        PlayerPrefs.SetInt(entryLocaKey + "_SEEN", 1);
        PlayerPrefs.Save();
        DialogController.Instance.PlayDialogDynamic(entryLocaKey);
    }

    /// <summary>
    /// Suggests resetting the expedition when its next encounter is far stronger than the ship.
    /// </summary>
    public void PlayResetReminderDialogue()
    {
        string key = "ExpeditionDynamicDialogue_ResetReminder";
        if (DialogController.Instance.Exists(key))
        {
            DialogController.Instance.PlayDialogDynamic(key);
        }
        else
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("Expedition_ResetReminder"));
        }
    }

    /// <summary>
    /// The current stage's floater was clicked: its fight starts.
    /// </summary>
    public void StageIndicatorClicked()
    {
        string expeditionId = SceneController.Instance.CurrentExpeditionId;
        ExpeditionState state = PlayerDataManager.Instance.ExpeditionState[expeditionId];
        if (state.stage == -1 || state.encounter == null)
        {
            return;
        }
        SceneController.Instance.CurrentLocation = new DiscoveredLocationData
        {
            locationId = GameSettingsManager.Instance.GameSettings.expeditions[expeditionId].locationId,
            encounter = state.encounter
        };
        CommonUi.Instance.CloseAllOverlays();
        string preBattleKey = $"ExpeditionDynamicDialogue_{expeditionId}_T{state.tier}_S{state.stage + 1}_PreBattle";
        if (DialogController.Instance.Exists(preBattleKey) && PlayerPrefs.GetInt(preBattleKey + "_SEEN", 0) == 0)
        {
            PlayerPrefs.SetInt(preBattleKey + "_SEEN", 1);
            DialogController.Instance.PlayDialogDynamic(preBattleKey, StartStageFight);
            return;
        }
        StartStageFight();
    }

    private void StartStageFight()
    {
        gameObject.SetActive(false);
        SceneController.Instance.StartFight();
    }

    /// <summary>
    /// Opens the chest that the last victory won; its loot comes from the server.
    /// </summary>
    public void OpenChestButtonClicked()
    {
        SceneController.Instance.StartCoroutine(OpenChest(false));
    }

    /// <summary>
    /// Opens the premium chest for gems, after the premium panel confirms them. The panel takes
    /// the chest window's place, which comes back whatever the answer.
    /// </summary>
    public void PremiumChestOpenClicked()
    {
        int gems = GameSettingsManager.Instance.GameSettings.expeditions[SceneController.Instance.CurrentExpeditionId].premiumChestCost;
        BuildUi.Instance.ShowConfirmPremiumPanel(LocalizationController.instance.Localize("ConfirmPremium_PremiumChestTitle"),
            LocalizationController.instance.Localize("ConfirmPremium_PremiumChestMessage"), new CurrencyBag { gems = gems }, null, CurrencySink.OPEN_PREMIUM_CHEST,
            (confirmed, cost) =>
            {
                ShowChestWindow();
                if (!confirmed)
                {
                    return;
                }
                if (!PlayerDataManager.Instance.PayLocal(cost, CurrencySink.OPEN_PREMIUM_CHEST))
                {
                    MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_NotEnoughGems"));
                    return;
                }
                SceneController.Instance.StartCoroutine(OpenChest(true));
            });
    }

    private IEnumerator OpenChest(bool premium)
    {
        string url = premium ? Properties.instance.urls.client.expeditions.openPremiumChest : Properties.instance.urls.client.expeditions.openChest;
        TitanWWW request = new TitanWWW(string.Format(url, SceneController.Instance.CurrentExpeditionId), null, false);
        yield return CommunicationUtils.Instance.WaitForRequest(request);
        if (!request.answer.isSuccess)
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("Expedition_ErrorOpeningChest"));
            // The gems of a premium chest were taken here: the server's player replaces this one.
            yield return PlayerDataManager.Instance.SyncWithServer();
            yield break;
        }
        Loot loot = JsonConvert.DeserializeObject<Loot>(request.answer.text);
        ShowChestModel(premium);
        yield return PlayAnimationThenReset();
        HideChestUiPlusModel();
        PlayerDataManager.Instance.WinLootLocal(loot, CurrencySource.EXPEDITION_CHEST);
        ChestsRewardWindow.Instance.Open(loot, premium, true);
    }

    private void ShowChestModel(bool premium)
    {
        if (treasureModelContainer == null)
        {
            treasureModelContainer = Instantiate(treasureModelContainerPrefab);
            if (CameraControl.Instance.CameraModelOverlay != null)
            {
                treasureModelContainer.transform.SetParent(CameraControl.Instance.CameraModelOverlay.transform, false);
            }
        }
        treasureModelContainer.SetActive(true);
        treasureModelContainer.transform.Find("TreasureChests").GetComponent<Animation>().Play();
        if (!premium)
        {
            treasureModelBottom.GetComponent<MeshRenderer>().material = standardChestRef;
            treasureModelLid.GetComponent<MeshRenderer>().material = standardChestRef;
        }
    }

    /// <summary>
    /// Shows the chest window after a victory in the expedition.
    /// </summary>
    public void ShowChestWindow()
    {
        CommonUi.Instance.SwitchOverlay(ChestUIWindow.Instance.gameObject, true);
    }

    /// <summary>
    /// Opens the info window of an expedition (the star map's expedition location, or the info
    /// button inside the expedition).
    /// </summary>
    public static void ShowExpeditionWindow(string expeditionId)
    {
        SceneController.Instance.CurrentExpeditionId = expeditionId;
        CommonUi.Instance.SwitchOverlay(CommonUi.Instance.expeditionWindow.gameObject, true);
        CommonUi.Instance.expeditionWindow.UpdateUI();
    }

    public void InfoClicked()
    {
        ShowExpeditionWindow(SceneController.Instance.CurrentExpeditionId);
    }

    public void ResetClicked()
    {
        ExpeditionResetWindow.Instance.Show();
        // The chapters' rows by their number, for the device.
        Transform rows = ExpeditionResetWindow.Instance.transform.Find("ScrollRect/Content/Grid");
        for (int i = 0; i < rows.childCount; i++)
        {
            rows.GetChild(i).name = "Chapter" + (i + 1);
        }
    }

    public void EventRewardsClicked()
    {
        CommonUi.Instance.SwitchOverlay(EventExpeditionRewardWindow.Instance.gameObject, true);
        EventExpeditionRewardWindow.Instance.UpdateUI();
    }

    public void HomeClicked()
    {
        gameObject.SetActive(false);
        SceneController.Instance.CurrentExpeditionId = null;
        SceneController.Instance.SwitchToBuildScene();
    }

    /// <summary>
    /// Waits while the chest model's opening animation plays, then puts it back to its start.
    /// </summary>
    public IEnumerator PlayAnimationThenReset()
    {
        Animation chestAnimation = treasureModelContainer.transform.Find("TreasureChests").GetComponent<Animation>();
        float length = chestAnimation.clip != null ? chestAnimation.clip.length : 0f;
        yield return new WaitForSeconds(length);
        chestAnimation.Stop();
    }

    /// <summary>
    /// Hides the chest window and the chest model.
    /// </summary>
    public void HideChestUiPlusModel()
    {
        if (ChestUIWindow.Instance != null)
        {
            ChestUIWindow.Instance.gameObject.SetActive(false);
        }
        if (treasureModelContainer != null)
        {
            treasureModelContainer.SetActive(false);
        }
    }
}
