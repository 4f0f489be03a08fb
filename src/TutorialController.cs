/*
 * Runs a scripted tutorial through a first fight, a first build, a second fight and a second
 * build, and removes itself once the saved TutorialState reaches DONE. Init reads the stored
 * state, locks the shop and resource panels, and SetupForState starts the matching phase. Each
 * phase disables most controls, moves one shared pointer arrow, and attaches small listener
 * components whose callbacks carry message strings into that phase's Progress method. A handled
 * message usually destroys its sender so it fires once, then registers the next listener. At the
 * end of a phase the next state goes to PlayerDataManager.SetTutorialStage before the next setup
 * runs. The setup methods inspect ship and hero data to resume partway through a phase. ClearTuto
 * restores every control and reloads the starmap, while Update stops player rooms from falling
 * below a damage threshold during fights.
 */
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class TutorialController : MonoBehaviour
{
    /// <summary>
    /// The phases run top to bottom in this order. Init compares the stored value with the &gt;=
    /// operator, so the ordinal positions carry meaning, not just the names.
    /// </summary>
    public enum TutorialState
    {
        // keep this order
        FIRST_FIGHT,
        FIRST_BUILD,
        SECOND_FIGHT,
        SECOND_BUILD,
        /// <summary>
        /// DONE must stay last. Init treats any stored value at or above it as a finished tutorial
        /// and skips every setup.
        /// </summary>
        DONE
    }

    /// <summary>
    /// Public version tag for the tutorial. Nothing in this class reads it.
    /// </summary>
    public const string TUTO_VERSION = "tuto_v2";
    /// <summary>
    /// Identifier placed into the getOtherShip URL in FirstFight_Setup to fetch the scripted
    /// opponent of the first fight.
    /// </summary>
    public const string FIRST_FIGHT_SHIP = "483e08ca-ac87-4ddb-6d68-ee63260ecd5b";
    /// <summary>
    /// Damage forced onto enemy rooms through TutoSetDamage in both fights. SetArrowOnNextRoom also
    /// copies it into realEnemyDamage.
    /// </summary>
    public int enemyLaserDamage;
    /// <summary>
    /// Base value for the heal threshold in Update. It stays 0 until FirstFight_StartFight reads
    /// the damage of the first active enemy hero. SetArrowOnNextRoom later overwrites it with
    /// enemyLaserDamage.
    /// </summary>
    private int realEnemyDamage;
    /// <summary>
    /// Location that keeps its encounter in ModifyMapstate and that gets the arrow and select
    /// listener on the starmap in the second fight.
    /// </summary>
    public string fightLocationId;
    public Transform tutorialUiPrefab;
    /// <summary>
    /// Maps each tracking key to its event token. SetupEventTokens fills it only when Init gets
    /// past the DONE check, so GetEventToken depends on that call having run.
    /// </summary>
    private Dictionary<string, string> androidEventTokens;
    /// <summary>
    /// Single pointer object shared by every step. Steps move it by re-parenting it under the
    /// current target and detach it with SetParent(null). Some steps clone it instead of moving it.
    /// </summary>
    private Transform arrow;
    private GameObject bar;
    private TextMeshProUGUI barText;
    /// <summary>
    /// Value of Properties.preparationPhaseLength saved in Init, before FirstFight_Setup replaces
    /// it with infinity. It is written back in FightFight-End and in ClearTuto.
    /// </summary>
    private float defaultPreparationPhaseTime;
    /// <summary>
    /// Step number sent with each tracking event. It starts at 1 in Init and rises by one per
    /// TutoTrackingEvent. The resume branches assign fixed values so that numbering continues from
    /// the right step.
    /// </summary>
    private int trackingStep;
    public TutorialState CurrentState { get; private set; }
    private Transform tutorialUi;
    /// <summary>
    /// Scaled copy of arrow under a UI target, made by AddWorldArrow. At most one exists, because
    /// AddWorldArrow destroys the previous copy first.
    /// </summary>
    private Transform worldArrow;

    /// <summary>
    /// Holds the last instance that ran Awake. SecondBuild_End reaches the tracking call through
    /// it.
    /// </summary>
    public static TutorialController Instance { get; private set; }

    void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// Returns the state the tutorial starts in, or DONE when nothing is left to run. The order
    /// here matters: the preparation time is saved before any phase changes it, and the UI is built
    /// before SetupForState needs arrow, bar and barText.
    /// </summary>
    public TutorialState Init()
    {
        defaultPreparationPhaseTime = Properties.instance.preparationPhaseLength;
        trackingStep = 1;
        CurrentState = PlayerDataManager.Instance.TutorialState;
        // When the tutorial is finished, ClearTuto runs before any UI is instantiated. That leaves
        // arrow and tutorialUi null, which ClearTuto checks before destroying them.
        if (CurrentState >= TutorialState.DONE)
        {
            ClearTuto();
            return TutorialState.DONE;
        }

        SetupEventTokens();

        // Template arrow found among this object's children. Every later step moves or clones this
        // one Transform.
        arrow = transform.Find("Arrow");

        // SetParent is called with false, so the prefab keeps its local layout under the common UI
        // root. Bar and its Text child must exist in the prefab, otherwise Find returns null and
        // the next lines fail.
        tutorialUi = Instantiate(tutorialUiPrefab);
        tutorialUi.SetParent(CommonUi.Instance.transform, false);
        tutorialUi.gameObject.SetActive(true);
        bar = tutorialUi.Find("Bar").gameObject;
        barText = bar.transform.Find("Text").GetComponent<TextMeshProUGUI>();

        // These three panel buttons stay locked for the whole tutorial. Only ClearTuto turns them
        // back on.
        var premiumButton = ResourcesPanel.Instance.transform.Find("VerticalAlignment/Premium/PremiumPanel")
            .GetComponent<TitanButton>();
        premiumButton.SetInteractable(false);
        var resButton = ResourcesPanel.Instance.transform.Find("VerticalAlignment/BasicResources/BuilderPanel")
            .GetComponent<TitanButton>();
        resButton.SetInteractable(false);
        var shopButton = ResourcesPanel.Instance.transform.Find("VerticalAlignment/ShopButton")
            .GetComponent<TitanButton>();
        shopButton.SetInteractable(false);
        
        MiscButtons.Instance.gameObject.SetActive(false); // disable misc buttons during tuto
        AllianceButtons.Instance.gameObject.SetActive(false); // disable alliance buttons during tuto

        SetupForState();
        return CurrentState;
    }

    /// <summary>
    /// Strips encounters from every discovered location except fightLocationId, so the tutorial
    /// fight is the only encounter left on the map. It also clears the multi-expedition and event
    /// state. SecondFight_StarmapSetup calls it before loading the starmap.
    /// </summary>
    public void ModifyMapstate()
    {
        foreach (var region in PlayerDataManager.Instance.MapState.discoveredRegions.Keys)
        {
            foreach (var location in PlayerDataManager.Instance.MapState.discoveredRegions[region])
            {
                if (location.locationId != fightLocationId)
                {
                    if (location.encounter != null)
                    {
                        location.encounter = null;
                    }
                }
            }
        }

        // Both references are set to null whether or not they were already set.
        PlayerDataManager.Instance.MapState.multiExpeditionState = null;
        PlayerDataManager.Instance.MapState.eventState = null;
    }

    /// <summary>
    /// Starts the phase for CurrentState. Three of the phases are coroutines because they wait for
    /// a scene or a web request. SECOND_FIGHT runs synchronously and waits through a scene listener
    /// instead.
    /// </summary>
    private void SetupForState()
    {
        switch (CurrentState)
        {
            case TutorialState.FIRST_FIGHT:
                StartCoroutine(FirstFight_Setup());
                break;
            case TutorialState.FIRST_BUILD:
                StartCoroutine(FirstBuild_Setup());
                break;
            case TutorialState.SECOND_FIGHT:
                SecondFight_StarmapSetup();
                break;
            case TutorialState.SECOND_BUILD:
                StartCoroutine(SecondBuild_Setup());
                break;
            case TutorialState.DONE:
                ClearTuto();
                break;
            // Init already diverts values at or above DONE to ClearTuto. The later callers only
            // assign named states, so only a value cast below FIRST_FIGHT can reach this throw.
            default:
                throw new TitanException("No setup defined for state : " + CurrentState);
        }
    }

    /// <summary>
    /// Undoes every lock applied by the phases, removes the tutorial listeners, restores the
    /// preparation time and camera, then returns to the starmap. It is reached from Init for a
    /// finished tutorial and from SetupForState when SecondBuild_End sets DONE.
    /// </summary>
    private void ClearTuto()
    {
        // Unity carries out Destroy only at the end of the current frame, so the rest of this
        // method still runs on a live object.
        Destroy(gameObject);

        if (arrow != null)
        {
            Destroy(arrow.gameObject);
        }

        //fight
        FightUi.Instance.EndGamePanel.Find("Other/GoToStarmapButton").gameObject.SetActive(true);
        FightUi.Instance.transform.Find("PremiumAbilityPanel").gameObject.SetActive(true);
        var retreat = FightUi.Instance.transform.Find("RetreatButton");
        retreat.GetComponent<Image>().enabled = true;
        retreat.Find("Text").GetComponent<TextMeshProUGUI>().enabled = true;
        
        //build
        BuildUi.Instance.transform.Find("MapButton").gameObject.SetActive(true);
        BuildUi.Instance.transform.Find("MapButton").GetComponent<TitanButton>().SetInteractable(true);
        BuildUi.Instance.transform.Find("CommanderButton").gameObject.SetActive(true);
        BuildUi.Instance.transform.Find("CommanderButton").GetComponent<TitanButton>().SetInteractable(true);
        BuildUi.Instance.transform.Find("GachaButton").gameObject.SetActive(true);
        BuildUi.Instance.transform.Find("GachaButton").GetComponent<TitanButton>().SetInteractable(true);
        BuildUi.Instance.transform.Find("BuildButton").gameObject.SetActive(true);
        BuildUi.Instance.transform.Find("BuildButton").GetComponent<TitanButton>().SetInteractable(true);
        CommonUi.Instance.MiscButtons.gameObject.SetActive(true);
        CommonUi.Instance.AllianceButtons.gameObject.SetActive(true);
        CommonUi.Instance.overlayFadeOut.GetComponent<TitanButton>().interactable = true;
        var premiumButton = ResourcesPanel.Instance.transform.Find("VerticalAlignment/Premium/PremiumPanel")
            .GetComponent<TitanButton>();
        premiumButton.SetInteractable(true);
        var resButton = ResourcesPanel.Instance.transform.Find("VerticalAlignment/BasicResources/BuilderPanel")
            .GetComponent<TitanButton>();
        resButton.SetInteractable(true);
        var shopButton = ResourcesPanel.Instance.transform.Find("VerticalAlignment/ShopButton")
            .GetComponent<TitanButton>();
        shopButton.SetInteractable(true);

        // World input is switched on again and cleared of any selection. The CameraOnlyWorldInput
        // added in the second build is removed here.
        var wi = BuildUi.Instance.WorldInput;
        wi.enabled = true;
        wi.Deselect();
        Destroy(wi.GetComponent<CameraOnlyWorldInput>());

        // Takes the first RoomInfoPanel under the overlay container, inactive ones included. At
        // least one must exist or the index throws. The second build hid these buttons.
        var info = CommonUi.Instance.OverlayContainer.GetComponentsInChildren<RoomInfoPanel>(true)[0].transform;
        info.Find("Window/Upgrade/UpgradePossible/UpgradeInstantButton").gameObject.SetActive(true);
        info.Find("Window/Common/CloseButton").gameObject.SetActive(true);

        //starmap
        if (StarmapUi.Instance != null)
        {
            StarmapUi.Instance.transform.Find("HomeButton").gameObject.SetActive(true);
            StarmapUi.Instance.transform.Find("HomeButton").GetComponent<TitanButton>().SetInteractable(true);
        }

        // Returns the end-game panel to the centre after FirstFight_Setup pushed it to x 9999.
        FightUi.Instance.EndGamePanel.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, 0);

        //menu
        var menuButtons = BuildMenu.Instance.transform.Find("Content").GetComponentsInChildren<Button>(true);
        foreach (var menuButton in menuButtons)
        {
            menuButton.GetComponent<Button>().interactable = true;
        }

        // Every tab toggle except ShopTab becomes interactable again. ShopTab keeps whatever state
        // it had.
        var tabLayout = BuildMenu.Instance.transform.Find("TabLayout");
        for (int j = 0; j < tabLayout.childCount; j++)
        {
            if (tabLayout.GetChild(j).name == "ShopTab")
            {
                continue;
            }

            tabLayout.GetChild(j).GetComponent<Toggle>().interactable = true;
        }

        var offersContainerTransform = PremiumShopMenu.Instance.transform.Find("Navigation");
        for (int j = 0; j < offersContainerTransform.childCount; j++)
        {
            var child = offersContainerTransform.GetChild(j);
            var toggle = child.GetComponent<Toggle>();
            if (toggle != null)
            {
                toggle.interactable = true;
            }

            var titanButton = child.GetComponent<TitanButton>();
            if (titanButton != null)
            {
                titanButton.interactable = true;
            }
        }

        var offerButtons = PremiumShopMenu.Instance.transform.Find("Content/Offers").GetComponentsInChildren<TitanButton>(true);
        foreach (var offerButton in offerButtons)
        {
            offerButton.interactable = true;
        }

        var editRoomButtons = EditRoomPanel.Instance.transform.Find("Buttons");
        for (int j = 0; j < editRoomButtons.childCount; j++)
        {
            var child = editRoomButtons.GetChild(j);
            child.gameObject.SetActive(true);
            child.GetComponent<TitanButton>().SetInteractable(true);
        }

        // Brings back both floaters on production rooms. FirstBuild_Setup and SecondBuild_Setup
        // hid the build floater.
        var rooms = SceneController.Instance.PlayerShip.Rooms;
        for (int i = 0; i < rooms.Length; i++)
        {
            if (rooms[i].data.roomType.IsResourceProduction())
            {
                rooms[i].WorldFloaterBuild.SetActive(true);
                rooms[i].WorldFloaterFight.SetActive(true);
            }
        }

        // Removes the click listener on the dialog object, then every other TutoClickListener
        // found in the scene. That stops stale listeners from calling back into a destroyed
        // controller.
        Destroy(DialogController.Instance.GetComponent<TutoClickListener>());

        premiumButton = ResourcesPanel.Instance.transform.Find("VerticalAlignment/Premium/PremiumPanel")
            .GetComponent<TitanButton>();
        premiumButton.SetInteractable(true);
        resButton = ResourcesPanel.Instance.transform.Find("VerticalAlignment/BasicResources/BuilderPanel")
            .GetComponent<TitanButton>();
        resButton.SetInteractable(true);
        // Restored here too because a tutorial can end without passing FightFight-End, where the
        // first fight restores it.
        Properties.instance.preparationPhaseLength = defaultPreparationPhaseTime;
        CameraControl.Instance.enabled = true;
        if (tutorialUi != null)
        {
            Destroy(tutorialUi.gameObject);
        }

        CommonUi.Instance.CloseAllOverlays();
        var listeners = FindObjectsOfType<TutoClickListener>();
        foreach (var listener in listeners)
        {
            Destroy(listener);
        }

        GachaUi.Instance.transform.Find("HomeButton").GetComponent<TitanButton>().SetInteractable(true);
        var buttonsToSetInteractable = new List<TitanButton>();
        buttonsToSetInteractable.AddRange(GachaUi.Instance.transform.Find("PremiumPanel").GetComponentsInChildren<TitanButton>(true));
        buttonsToSetInteractable.AddRange(GachaUi.Instance.GachaSelectionInstance.transform.Find("Grid/Premium").GetComponentsInChildren<TitanButton>(true));
        buttonsToSetInteractable.AddRange(GachaUi.Instance.GachaSelectionInstance.transform.Find("Grid/Event").GetComponentsInChildren<TitanButton>(true));

        foreach (var b in buttonsToSetInteractable)
        {
            b.SetInteractable(true);
        }

        var cards = FightHeroSelectionUI.Instance.transform.Find("Player/HeroGrid").GetComponentsInChildren<TitanButton>(true);
        foreach (var card in cards)
        {
            card.SetInteractable(true);
        }
        FightHeroSelectionUI.Instance.transform.Find("AttackButton").GetComponent<TitanButton>().SetInteractable(true);
        FightHeroSelectionUI.Instance.transform.Find("StarmapButton").GetComponent<TitanButton>().SetInteractable(true);
        FightHeroSelectionUI.Instance.GetComponentInChildren<ScoutWorldInput>(true).enabled = true;

        var heroCards = HeroSelectionLine.Instance.GetComponentsInChildren<HeroCard>(true);
        foreach (var card in heroCards)
        {
            card.GetComponent<TitanButton>().SetInteractable(true);
        }
        
        HeroSelectionLine.Instance.transform.Find("Content/Grid/InventoryLimit/AddSlotsButton").gameObject.SetActive(true);
        GachaUi.Instance.GachaSelectionInstance.enabled = true;
        GachaUi.Instance.enabled = true;

        //back to starmap
        PlayerDataManager.Instance.SyncMapState();
        // The coroutine runs on SceneController because Destroy(gameObject) above stops every
        // coroutine owned by this object.
        SceneController.Instance.StartCoroutine(StarmapManager.Instance.Load());
    }
    
    /// <summary>
    /// Locks the build menu so only the given room type can be chosen. Tab toggles stay on only
    /// when their lowercase name contains the lowercase category. Every TitanButton in the tab row
    /// is turned off. Content buttons stay on only when their lowercase name contains the lowercase
    /// room type. For RoomType.LASER, "Build LASER Button" becomes "build laser button", which
    /// contains "laser", so that button stays enabled.
    /// </summary>
    private static void SetupBuildMenu(RoomType type)
    {
        var tabLayout = BuildMenu.Instance.transform.Find("TabLayout");

        string category = type.GetCategory().ToString().ToLower();
        for (int i = 0; i < tabLayout.childCount; i++)
        {
            var child = tabLayout.GetChild(i);
            var name = child.name.ToLower();
            var toggle = child.GetComponent<Toggle>();
            if (toggle != null)
            {
                toggle.interactable = name.Contains(category);
            }

            var titanButton = child.GetComponent<TitanButton>();
            if (titanButton != null)
            {
                titanButton.interactable = false;
            }
        }

        var abilityButtons = BuildMenu.Instance.transform.Find("Content").GetComponentsInChildren<Button>(true);
        string selection = type.ToString().ToLower();
        for (int i = 0; i < abilityButtons.Length; i++)
        {
            var name = abilityButtons[i].name.ToLower();
            abilityButtons[i].GetComponent<Button>().interactable = name.Contains(selection.ToLower());
        }
    }

    /// <summary>
    /// Keeps every player room's HP above the largest hit the enemy can land, so the tutorial
    /// cannot be lost through room destruction. The check runs each frame, and only in the fight
    /// scene. It stops once ClearTuto destroys this object.
    /// </summary>
    void Update()
    {
        if (SceneController.Instance.CurrentScene != Scene.FIGHT)
        {
            return;
        }

        var rooms = SceneController.Instance.PlayerShip.Rooms;
        // Threshold equals realEnemyDamage times the crit factor times 1.5. With a damage of 10
        // and a crit factor of 2, the threshold is 30, so a room at 12 HP is healed by 18 and ends
        // at 30.
        float maxEnemyDamag = realEnemyDamage * GameSettingsManager.Instance.GameSettings.fightSettings.critDamageFactor * 1.5f;
        for (int i = 0; i < rooms.Length; ++i)
        {
            if (rooms[i].FightRoom.CurrentHp <= maxEnemyDamag)
            {
                var wasDestroyed = rooms[i].FightRoom.IsDestroyed;
                var amount = maxEnemyDamag - rooms[i].FightRoom.CurrentHp;
                rooms[i].FightRoom.Heal(amount, false);
                // A room that was destroyed before the heal gets its model refreshed, so it no
                // longer shows as destroyed.
                if (wasDestroyed)
                {
                    rooms[i].UpdateModel();
                }
            }
        }
    }

    /// <summary>
    /// Looks up the token for key. GetEventToken throws for a key that is not registered, and this
    /// method logs a warning when the token is null or empty.
    /// </summary>
    private void FireAdjustEvent(string key)
    {
        var token = GetEventToken(key);
        if (string.IsNullOrEmpty(token))
        {
            Debug.LogWarning("Trying to fire adjust tutorial event " + key + " but no corresponding token is specified");
        }
    }

    /// <summary>
    /// Registers the seven keys that FireAdjustEvent accepts. Their numeric prefixes follow the
    /// order in which the phases fire them.
    /// </summary>
    private void SetupEventTokens()
    {
        androidEventTokens = new Dictionary<string, string>
        {
            {"1_Tuto_Start","TODO"},
            {"2_Tuto_FirstFightDone","TODO"},
            {"3_Tuto_LaserBuilt","TODO"},
            {"4_Tuto_GachaDone","TODO"},
            {"5_Tuto_HeroAssigned","TODO"},
            {"6_Tuto_SecondFightDone","TODO"},
            {"7_Tuto_NameEntered","TODO"},
        };
    }

    /// <summary>
    /// Throws TitanException for any key not added in SetupEventTokens. It needs Init to have
    /// reached SetupEventTokens, otherwise androidEventTokens is null.
    /// </summary>
    private string GetEventToken(string key)
    {
        Dictionary<string, string> tokens = androidEventTokens;
        if (!tokens.ContainsKey(key))
        {
            throw new TitanException("Didn't find adjust token : " + key);
        }

        return tokens[key];
    }
    
    /// <summary>
    /// Sends the current step with the description and then advances it. The first event after Init
    /// is therefore step 1, and the resume branches in the setup methods override the counter.
    /// </summary>
    public void TutoTrackingEvent(string description)
    {
        Analytics.TrackTutorial(trackingStep, description);
        trackingStep++;
    }

    /// <summary>
    /// Sends the final event with the current step and leaves trackingStep unchanged.
    /// </summary>
    public void TrackTutorialFinished(string description)
    {
        Analytics.EventTutorialCompleted(trackingStep, description);
    }

    /// <summary>
    /// Puts a scaled clone of the template arrow under a UI element. The old world arrow is
    /// destroyed first, so only one exists. obj must carry a RectTransform, because its width
    /// drives the scaling.
    /// </summary>
    private void AddWorldArrow(GameObject obj)
    {
        if (worldArrow != null)
        {
            Destroy(worldArrow.gameObject);
        }

        var rt = obj.GetComponent<RectTransform>();
        worldArrow = Instantiate(arrow);
        worldArrow.gameObject.name = "WorldArrow";
        worldArrow.SetParent(rt, false);

        float factor;
        // The factor is the target width divided by the arrow width. A 200-wide button with a
        // 100-wide arrow gives a factor of 2, so the clone's size and its tween amplitude both
        // double and the clone stays in proportion.
        factor = rt.sizeDelta.x / worldArrow.GetComponent<RectTransform>().sizeDelta.x;
        worldArrow.GetComponent<RectTransform>().sizeDelta *= factor;
        worldArrow.GetComponent<TutoArrowTwean>().amplitude *= factor;

        // The template is detached so that only the clone points at the target.
        arrow.SetParent(null, false);
    }

    /*---------------------------\
    | 1 -  FIRST BUILD FULFILLED |
    \---------------------------*/

    private IEnumerator FirstBuild_Setup()
    {
        // Loads the build scene and polls every 0.01 s until loading ends, because the UI lookups
        // below need BuildUi and EditRoomPanel from that scene.
        SceneController.Instance.SwitchToBuildScene();
        while (SceneController.Instance.LoadingScene)
        {
            yield return new WaitForSeconds(0.01f);
        }

        BuildUi.Instance.transform.Find("MapButton").GetComponent<TitanButton>().SetInteractable(false);
        BuildUi.Instance.transform.Find("CommanderButton").GetComponent<TitanButton>().SetInteractable(false);
        BuildUi.Instance.transform.Find("GachaButton").GetComponent<TitanButton>().SetInteractable(false);
        BuildUi.Instance.transform.Find("BuildButton").GetComponent<TitanButton>().SetInteractable(false);
        
        CommonUi.Instance.MiscButtons.gameObject.SetActive(false);
        CommonUi.Instance.AllianceButtons.gameObject.SetActive(false);
        CommonUi.Instance.overlayFadeOut.GetComponent<TitanButton>().interactable = false;

        // Regular world input is swapped for TutoConfirmOnlyWorldInput while the first build runs.
        // The MapButtonClicked step removes it and turns the original back on.
        var bwi = BuildUi.Instance.WorldInput;
        bwi.enabled = false;
        bwi.gameObject.AddComponent<TutoConfirmOnlyWorldInput>();
        var editRoomButtons = EditRoomPanel.Instance.transform.Find("Buttons");
        for (int j = 0; j < editRoomButtons.childCount; j++)
        {
            var child = editRoomButtons.GetChild(j);
            child.gameObject.GetComponent<TitanButton>().SetInteractable(false);
        }

        // One pass over the player rooms hides the production floaters, counts finished lasers and
        // remembers an unfinished laser. The last unfinished laser in array order is the one kept.
        var friendlyRooms = SceneController.Instance.PlayerShip.Rooms;
        int laserRoomCount = 0;
        BuildRoom laserRoomInProgress = null;
        for (int i = 0; i < friendlyRooms.Length; i++)
        {
            if (friendlyRooms[i].data.roomType.IsResourceProduction())
            {
                friendlyRooms[i].WorldFloaterBuild.SetActive(false);
            }

            if (friendlyRooms[i].data.roomType == RoomType.LASER && friendlyRooms[i].data.buildFinished)
            {
                laserRoomCount++;
            }

            if (friendlyRooms[i].data.roomType == RoomType.LASER && !friendlyRooms[i].data.buildFinished)
            {
                laserRoomInProgress = friendlyRooms[i].BuildRoom;
            }
        }

        // Resume checks run from the latest stage to the earliest. More than one hero means the
        // gacha already happened. Two or more finished lasers mean the laser build is done. An
        // unfinished laser means the build is still underway. Otherwise the phase starts from its
        // first dialog. Each branch sets the step to continue from; trackingStep 11 means the next
        // tracked event is numbered 11.
        if (HeroSelectionLine.Instance.HeroInventory.Count > 1)
        {
            // in case of crash during gacha
            trackingStep = 11;
            FirstBuild_Progress(null, "FirstBuild-PostGachaBuildLoaded");
        }
        else if (laserRoomCount > 1)
        {
            trackingStep = 7;
            FirstBuild_Progress(null, "FirstBuild-LaserFinishedBuilding");
        }
        else if (laserRoomInProgress != null)
        {
            // in case of crash during firstbuild
            trackingStep = 7;
            // The unfinished laser is selected again and given a build listener, and the finish
            // button is enabled with the arrow on it, repeating what the LaserBuildConfirmed step
            // sets up.
            BuildUi.Instance.WorldInput.SetSelected(laserRoomInProgress, true);
            laserRoomInProgress.gameObject.AddComponent<TutoBuildListener>()
                .Init("FirstBuild-LaserFinishedBuilding", FirstBuild_Progress);
            var btn = EditRoomPanel.Instance.transform.Find("Buttons/FinishButton");
            btn.GetComponent<TitanButton>().interactable = true;
            arrow.SetParent(btn.transform, false);
        }
        else
        {
            // Fresh start at step 4. FirstBuild_LaserDialogFinished continues once the dialog
            // closes.
            trackingStep = 4;
            DialogController.Instance.PlayDialog("DIALOG_BUILDLASER", Properties.instance.characters.luna,
                FirstBuild_LaserDialogFinished);
        }
    }

    /// <summary>
    /// Public entry for a confirmed build. Only a selected LASER room moves the tutorial forward;
    /// any other selected type throws. It needs a current selection in BuildUi.WorldInput.
    /// </summary>
    public void BuildRoomConfirmed()
    {
        var type = BuildUi.Instance.WorldInput.Selected.Room.data.roomType;
        if (type == RoomType.LASER)
        {
            FirstBuild_Progress(null, "FirstBuild-LaserBuildConfirmed");
        }
        else
        {
            throw new TitanException("Unknow room selected");
        }
    }

    /// <summary>
    /// Step machine for the first build. Listeners and dialog callbacks pass a message, the
    /// matching case tracks it, removes the listener that sent it, and sets up the next listener.
    /// The usual order is: build menu, laser chosen, confirm, laser finished, pre-gacha dialog,
    /// gacha button, gacha scene, normal gacha, single pull, gacha done, back to build, hunt
    /// dialog, map button. Any other message throws.
    /// </summary>
    private void FirstBuild_Progress(Object sender, string message)
    {
        switch (message)
        {
            // The build button listener fired. The menu is narrowed to the laser entry, and the
            // build button is locked again so the menu cannot be reopened.
            case "FirstBuild-BuildMenuOpened-Laser":
                Destroy(sender);
                TutoTrackingEvent(message);
                var selectBuildButton = BuildMenu.Instance.transform.Find("Content/Ability/Build LASER Button");
                arrow.SetParent(selectBuildButton, false);
                SetupBuildMenu(RoomType.LASER);
                selectBuildButton.gameObject.AddComponent<TutoClickListener>()
                    .Init("FirstBuild-LaserBuildInitiated", FirstBuild_Progress);
                BuildUi.Instance.transform.Find("BuildButton").GetComponent<TitanButton>().SetInteractable(false);
                break;
            // The confirm control is found by name in the scene. It gets a click listener and the
            // scaled world arrow.
            case "FirstBuild-LaserBuildInitiated":
                TutoTrackingEvent(message);
                Destroy(sender);
                var confirmButton = GameObject.Find("BuildRoomConfirm");
                confirmButton.AddComponent<TutoClickListener>()
                    .Init("FirstBuild-LaserBuildConfirmed", FirstBuild_Progress);
                AddWorldArrow(confirmButton);
                break;
            // After BuildConfirmed, only the first unfinished laser in room order gets the build
            // listener; the break stops the search. The world arrow made in the previous step is
            // removed, and the finish button becomes the only target.
            case "FirstBuild-LaserBuildConfirmed":
                Destroy(sender);
                TutoTrackingEvent(message);
                BuildMenu.Instance.BuildConfirmed();
                var rooms = SceneController.Instance.PlayerShip.Rooms;
                for (int i = 0; i < rooms.Length; ++i)
                {
                    if (rooms[i].data.roomType != RoomType.LASER || rooms[i].data.buildFinished)
                    {
                        continue;
                    }

                    rooms[i].gameObject.AddComponent<TutoBuildListener>().Init("FirstBuild-LaserFinishedBuilding",
                        FirstBuild_Progress);
                    break;
                }

                Destroy(worldArrow.gameObject);
                EditRoomPanel.Instance.transform.Find("Buttons/SocialHelp").gameObject.SetActive(false);
                var finishButton = EditRoomPanel.Instance.transform.Find("Buttons/FinishButton");
                finishButton.GetComponent<TitanButton>().interactable = true;
                arrow.SetParent(finishButton.transform, false);
                break;
            // Clears the selection and starts the pre-gacha dialog.
            // FirstBuild_PreGachaDialogFinished then arms the gacha button and a scene listener.
            case "FirstBuild-LaserFinishedBuilding":
                Destroy(sender);
                TutoTrackingEvent(message);
                BuildUi.Instance.WorldInput.Deselect();
                DialogController.Instance.PlayDialog("DIALOG_PREGACHA", Properties.instance.characters.luna,
                    FirstBuild_PreGachaDialogFinished);
                FireAdjustEvent("3_Tuto_LaserBuilt");
                break;
            // Only the arrow is detached here. The next step comes from the TutoSceneListener for
            // Scene.GACHA, registered in FirstBuild_PreGachaDialogFinished.
            case "FirstBuild-GachaButtonClicked":
                Destroy(sender);
                TutoTrackingEvent(message);
                arrow.SetParent(null, false);
                //gacha scene is about to load
                break;
            // In the gacha scene everything except the normal gacha is locked, including the home
            // button and the premium and event grids. Selection input is disabled, and an enable
            // listener on the preview reports when the normal gacha opens. ClearTuto reverses each
            // of these locks.
            case "FirstBuild-GachaLoaded":
                Destroy(sender);
                GachaUi.Instance.transform.Find("HomeButton").GetComponent<TitanButton>().SetInteractable(false);
                
                List<TitanButton> buttonsList = new List<TitanButton>();
                buttonsList.AddRange(GachaUi.Instance.transform.Find("PremiumPanel").GetComponentsInChildren<TitanButton>(true));
                buttonsList.AddRange(GachaUi.Instance.GachaSelectionInstance.transform.Find("Grid/Premium").GetComponentsInChildren<TitanButton>(true));
                buttonsList.AddRange(GachaUi.Instance.GachaSelectionInstance.transform.Find("Grid/Event").GetComponentsInChildren<TitanButton>(true));
                
                foreach (var button in buttonsList)
                {
                    button.SetInteractable(false);
                }

                GachaUi.Instance.GachaSelectionInstance.enabled = false;
                arrow.gameObject.SetActive(true);
                var gachaBtn = GachaUi.Instance.GachaSelectionInstance.transform.Find("Grid/Normal");
                arrow.SetParent(gachaBtn, false);
                GachaUi.Instance.GachaPreviewInstance.gameObject.AddComponent<TutoEnableListener>()
                    .Init("FirstBuild-NormalGachaOpened", FirstBuild_Progress);
                break;
            // The close button is locked while the single pull is the only target.
            case "FirstBuild-NormalGachaOpened":
                Destroy(sender);
                TutoTrackingEvent(message);
                GachaUi.Instance.GachaPreviewInstance.transform.Find("CloseButton").GetComponent<TitanButton>()
                    .SetInteractable(false);
                var singleBtn = GachaUi.Instance.GachaPreviewInstance.transform.Find("SingleButton");
                arrow.SetParent(singleBtn, false);
                singleBtn.gameObject.AddComponent<TutoClickListener>()
                    .Init("FirstBuild-SingleGachaClicked", FirstBuild_Progress);
                break;
            // After the pull, closing is allowed again, and a fresh enable listener on the preview
            // reports FirstBuild-GachaDone.
            case "FirstBuild-SingleGachaClicked":
                Destroy(sender);
                TutoTrackingEvent(message);
                GachaUi.Instance.GachaPreviewInstance.transform.Find("CloseButton").GetComponent<TitanButton>()
                    .SetInteractable(true);
                GachaUi.Instance.GachaPreviewInstance.gameObject.AddComponent<TutoEnableListener>()
                    .Init("FirstBuild-GachaDone", FirstBuild_Progress);
                break;
            // Gacha input is turned off and the preview hidden before the post-gacha dialog.
            // FirstBuild_PostGachaDialogEnd then points at the home button.
            case "FirstBuild-GachaDone":
                Destroy(sender);
                GachaUi.Instance.enabled = false;
                GachaUi.Instance.GachaPreviewInstance.gameObject.SetActive(false);
                DialogController.Instance.PlayDialog("DIALOG_POSTGACHA",
                Properties.instance.characters.spaceMarine, FirstBuild_PostGachaDialogEnd);
                break;
            // Also the entry point when FirstBuild_Setup resumes with more than one hero. The misc
            // and alliance buttons are hidden again because the build scene has just been loaded.
            case "FirstBuild-PostGachaBuildLoaded":
                Destroy(sender);
                TutoTrackingEvent(message);
                DialogController.Instance.PlayDialog("DIALOG_HUNT", Properties.instance.characters.luna,
                    FirstBuild_HuntDialogFinished);
                CommonUi.Instance.MiscButtons.gameObject.SetActive(false); 
                CommonUi.Instance.AllianceButtons.gameObject.SetActive(false); 
                FireAdjustEvent("4_Tuto_GachaDone");
                break;
            // Ends the first build. The tutorial's world input is removed and the normal one
            // restored. SECOND_FIGHT goes to PlayerDataManager before the local state changes, and
            // the starmap setup runs at once rather than through SetupForState.
            case "FirstBuild-MapButtonClicked":
                Destroy(sender);
                TutoTrackingEvent(message);
                Destroy(BuildUi.Instance.WorldInput.GetComponent<TutoConfirmOnlyWorldInput>());
                arrow.SetParent(null, false);
                BuildUi.Instance.WorldInput.enabled = true;
                PlayerDataManager.Instance.SetTutorialStage(TutorialState.SECOND_FIGHT);
                CurrentState = TutorialState.SECOND_FIGHT;
                SecondFight_StarmapSetup();
                break;
            default:
                throw new TitanException("Don't know what to do with message : " + message);
        }
    }

    /// <summary>
    /// Unlocks the home button and waits on this object for the build scene, which arrives as
    /// FirstBuild-PostGachaBuildLoaded.
    /// </summary>
    private void FirstBuild_PostGachaDialogEnd()
    {
        var homeButton = GachaUi.Instance.transform.Find("HomeButton");
        homeButton.GetComponent<TitanButton>().SetInteractable(true);
        ;
        arrow.SetParent(homeButton, false);
        this.gameObject.AddComponent<TutoSceneListener>()
            .Init(Scene.BUILD, "FirstBuild-PostGachaBuildLoaded", FirstBuild_Progress);
    }

    private void FirstBuild_LaserDialogFinished()
    {

        // Only the build button is unlocked, and its click becomes
        // FirstBuild-BuildMenuOpened-Laser.
        BuildUi.Instance.transform.Find("BuildButton").GetComponent<TitanButton>().SetInteractable(true);
            var build = BuildUi.Instance.transform.Find("BuildButton");
            arrow.SetParent(build, false);
            build.gameObject.AddComponent<TutoClickListener>()
                .Init("FirstBuild-BuildMenuOpened-Laser", FirstBuild_Progress);
    }

    /// <summary>
    /// Moves the target from build to gacha. Two listeners are armed: a click on the gacha button
    /// and the gacha scene loading. Both report to FirstBuild_Progress.
    /// </summary>
    private void FirstBuild_PreGachaDialogFinished()
    {
        BuildUi.Instance.transform.Find("BuildButton").GetComponent<TitanButton>().SetInteractable(false);
        var gacha = BuildUi.Instance.transform.Find("GachaButton");
        gacha.GetComponent<TitanButton>().SetInteractable(true);
        arrow.SetParent(gacha, false);
        gacha.gameObject.AddComponent<TutoClickListener>().Init("FirstBuild-GachaButtonClicked", FirstBuild_Progress);
        ;
        // The scene listener sits on this object, not on a button that changes with the scene.
        gameObject.AddComponent<TutoSceneListener>().Init(Scene.GACHA, "FirstBuild-GachaLoaded", FirstBuild_Progress);
    }
    /// <summary>
    /// Locks gacha and makes the map button the only way forward, leading to
    /// FirstBuild-MapButtonClicked.
    /// </summary>
    private void FirstBuild_HuntDialogFinished()
    {
        BuildUi.Instance.transform.Find("GachaButton").GetComponent<TitanButton>().SetInteractable(false);
        var starmap = BuildUi.Instance.transform.Find("MapButton");
        starmap.GetComponent<TitanButton>().SetInteractable(true);
        arrow.SetParent(starmap, false);
        starmap.gameObject.AddComponent<TutoClickListener>().Init("FirstBuild-MapButtonClicked", FirstBuild_Progress);
    }

    /*---------------------------\
    | 2 -  FIRST FIGHT FULFILLED |
    \---------------------------*/

    private IEnumerator FirstFight_Setup()
    {
        // Fetches the scripted opponent, builds the fight scene without starting combat, and hides
        // the enemy and the fight UI so the intro dialogs can play. FirstFight_FriendlyDialogEnd
        // continues from here.
        Analytics.DeltaTrackMissionStarted("tutorial", true, PlayerDataManager.Instance.Xp, PlayerDataManager.Instance.Level);

        var url = string.Format(Properties.instance.urls.client.getOtherShip, FIRST_FIGHT_SHIP);
        var www = new TitanWWW(url, null);
        yield return CommunicationUtils.Instance.WaitForRequest(www);

        // A failed request throws inside the coroutine, which ends it before any fight setup runs.
        if (!www.answer.isSuccess)
        {
            throw new TitanException("Could not load tutorial ship");
        }

        var tutoShipData = JsonConvert.DeserializeObject<ShipData>(www.answer.text);
        SceneController.Instance.SwitchToFightScene(tutoShipData);
        // A location and an encounter are created when missing, because a later line writes the
        // enemy ship's name into CurrentLocation.encounter.
        if (SceneController.Instance.CurrentLocation == null)
            SceneController.Instance.CurrentLocation = new DiscoveredLocationData();
        if (SceneController.Instance.CurrentLocation.encounter == null)
            SceneController.Instance.CurrentLocation.encounter = new EncounterData {reward = new Loot()};

        while (SceneController.Instance.LoadingScene)
        {
            yield return new WaitForEndOfFrame();
        }
        
        // Infinite battle time and preparation time keep the fight from ending or starting on a
        // timer while the tutorial sets the pace.
        FightController.Instance.maxBattleTime = float.PositiveInfinity;
        Properties.instance.preparationPhaseLength = float.PositiveInfinity;

        // The button is hidden until the end dialog, and its click becomes "FightFight-End". The
        // fight end listener on this object reports "FirstFight-Victory".
        var goToStarmapButton = FightUi.Instance.EndGamePanel.Find("Other/GoToStarmapButton");
        goToStarmapButton.gameObject.SetActive(false);
        goToStarmapButton.gameObject.AddComponent<TutoClickListener>().Init("FightFight-End", FirstFight_Progress);

        gameObject.AddComponent<TutoFightEndListener>().Init("FirstFight-Victory", FirstFight_Progress);
        // Retreat is hidden by turning off its image and text rather than deactivating the object.
        // ClearTuto turns both back on.
        var retreatButton = FightUi.Instance.transform.Find("RetreatButton");
        retreatButton.GetComponent<Image>().enabled = false;
        retreatButton.Find("Text").GetComponent<TextMeshProUGUI>().enabled = false;

        SceneController.Instance.CurrentLocation.encounter.name = SceneController.Instance.EnemyShip.ShipController.ShipData.name;
        FightUi.Instance.gameObject.SetActive(false);

        var friendlyRooms = SceneController.Instance.PlayerShip.Rooms;
        for (int i = 0; i < friendlyRooms.Length; i++)
        {
            if (friendlyRooms[i].data.roomType == RoomType.LASER)
            {
                friendlyRooms[i].FightRoom.FullCharge();
            }
        }

        SceneController.Instance.PlayerShip.FightShip.PositionShipForBattle();
        SceneController.Instance.EnemyShip.gameObject.SetActive(false);

        // The roof alpha is set to 1 here, and FirstFight_StartFight fades it to 0 over half the
        // intro.
        SceneController.Instance.PlayerShip.SetRoofEnabled(true);
        SceneController.Instance.PlayerShip.FadeRoofAlpha(1, 0);
        SceneController.Instance.EnemyShip.SetRoofEnabled(true);
        SceneController.Instance.EnemyShip.FadeRoofAlpha(1, 0);    


        DialogController.Instance.PlayDialog("DIALOG_INTRO_FRIENDLY", Properties.instance.characters.luna,
            FirstFight_FriendlyDialogEnd);

        CameraControl.Instance.enabled = false;
        var parameters = CameraControl.Instance.sceneParameters;
        // The camera is disabled and placed at the first default position of the BUILD scene
        // entry. If several entries match, the last one wins; if none match, it stays at
        // Vector3.zero.
        Vector3 buildStartPos = Vector3.zero;
        for (int i = 0; i < parameters.scenes.Length; i++)
        {
            if (parameters.scenes[i] == Scene.BUILD)
            {
                buildStartPos = parameters.sceneParameters[i].defaultPositions[0];
            }
        }

        CameraControl.Instance.transform.position = buildStartPos;

        // The end-game panel is moved off screen and its audio muted rather than deactivated.
        // FirstFight_ShowEndgamePanel brings both back.
        FightUi.Instance.EndGamePanel.GetComponent<RectTransform>().anchoredPosition = new Vector2(9999f, 0);
        FightUi.Instance.EndGamePanel.GetComponent<AudioSource>().enabled = false;
        CommonUi.Instance.worldFloaterContainer.gameObject.SetActive(false);
    }

    /// <summary>
    /// Called when the friendly intro dialog closes. It sends the start event and brings the enemy
    /// ship in.
    /// </summary>
    private void FirstFight_FriendlyDialogEnd()
    {
        FireAdjustEvent("1_Tuto_Start");
        StartCoroutine(FirstFight_SpawnEnemyShip());
    }

    /// <summary>
    /// The enemy is set up with AI off, placed 30 units left of its position, and eased to x 0 over
    /// 2 s while the camera moves to the fight start position. After the wait, the camera is
    /// re-enabled and the scene frozen for the enemy's dialog.
    /// </summary>
    private IEnumerator FirstFight_SpawnEnemyShip()
    {
        SceneController.Instance.EnemyShip.SetupForScene();
        SceneController.Instance.EnemyShip.gameObject.SetActive(true);
        SceneController.Instance.EnemyShip.GetComponent<FightAi>().SetAiLevel(FightAi.AiDifficultyLevel.EASY,
            SceneController.Instance.EnemyShip.ShipController.ShipData.aiDifficultyFactor);
        SceneController.Instance.EnemyShip.GetComponent<FightAi>().enabled = false; //AI is starting later  
        SceneController.Instance.EnemyShip.FightShip.Init();
        SceneController.Instance.EnemyShip.transform.position = new Vector3(
            SceneController.Instance.EnemyShip.transform.position.x - 30,
            SceneController.Instance.EnemyShip.transform.position.y,
            SceneController.Instance.EnemyShip.transform.position.z);
        SceneController.Instance.EnemyShip.DisableHover(false);
        FightController.Instance.UnfreezeScene();
        SceneController.Instance.PlayerShip.EnableHover();
        CameraControl.Instance.enabled = false;
        var parameters = CameraControl.Instance.sceneParameters;
        Vector3 fightStartPos = Vector3.zero;
        for (int i = 0; i < parameters.scenes.Length; i++)
        {
            if (parameters.scenes[i] == Scene.FIGHT)
            {
                fightStartPos = parameters.sceneParameters[i].defaultPositions[0];
            }
        }

        LeanTween.move(CameraControl.Instance.gameObject, fightStartPos, 2);
        LeanTween.moveX(SceneController.Instance.EnemyShip.gameObject, 0, 2).setEase(LeanTweenType.easeOutQuart);
        // The camera target is set to where the tween ends.
        CameraControl.Instance.CameraTargetPos = fightStartPos;
        yield return new WaitForSeconds(2);
        CameraControl.Instance.enabled = true;
        DialogController.Instance.PlayDialog("DIALOG_INTRO_EVIL", Properties.instance.characters.titanfist,
            FirstFight_EvilDialogEnd, false);
        FightController.Instance.FreezeScene(0, false);
        SceneController.Instance.PlayerShip.DisableHover(false);
    }

    private void FirstFight_EvilDialogEnd()
    {
        DialogController.Instance.PlayDialog("DIALOG_INTRO_FIGHT", Properties.instance.characters.luna,
            FirstFight_StartFight);
    }

    /// <summary>
    /// Starts the real fight once the intro dialogs end. Both ships' rooms are initialised and the
    /// fight UI is built. The enemy lasers are pre-charged to 0.99 with the tutorial damage, and
    /// the enemy bridge's max HP is cut.
    /// </summary>
    private void FirstFight_StartFight()
    {
        foreach (var room in SceneController.Instance.PlayerShip.Rooms)
        {
            room.FightRoom.Init();
        }

        foreach (var room in SceneController.Instance.EnemyShip.Rooms)
        {
            room.FightRoom.Init();
            room.UpdateFloaterPosition(true, true);
        }

        SceneController.Instance.PlayerShip.FightShip.Init();
        SceneController.Instance.EnemyShip.FightShip.SetChargeTime();
        FightUi.Instance.OnDisable();
        FightUi.Instance.BuildFightUi();
        FightUi.Instance.SortAbilityButtons(true);
        FightUi.Instance.gameObject.SetActive(true);
        FightUi.Instance.transform.Find("PremiumAbilityPanel").gameObject.SetActive(false);
        SceneController.Instance.EnemyShip.GetComponent<FightAi>().enabled = true;

        var enemyRooms = SceneController.Instance.EnemyShip.Rooms;
        for (int i = 0; i < enemyRooms.Length; i++)
        {
            switch (enemyRooms[i].data.roomType)
            {
                case RoomType.LASER:
                    enemyRooms[i].FightRoom.Charge = 0.99f;
                    enemyRooms[i].FightRoom.TutoSetDamage(enemyLaserDamage);
                    break;
                case RoomType.BRIDGE:
                    // The bridge max HP becomes 60 percent, rounded to the nearest integer, so a
                    // MaxHp of 250 becomes 150.
                    int savedHp = Mathf.RoundToInt(0.6f * enemyRooms[i].FightRoom.MaxHp);
                    enemyRooms[i].FightRoom.TutoSetMaxHp(savedHp);
                    break;
            }
        }

        SceneController.Instance.PlayerShip.FadeRoofAlpha(0, FightController.Instance.IntroDuration / 2);
        SceneController.Instance.EnemyShip.FadeRoofAlpha(0, FightController.Instance.IntroDuration / 2);
        StartCoroutine(EnabledWorldFloater(FightController.Instance.IntroDuration / 2));
        SceneController.Instance.EnemyShip.FightShip.FightAi.enabled = false;
        FightUi.Instance.preparationTimer.gameObject.SetActive(false);
        FightUi.Instance.transform.Find("BattleStartsInText").gameObject.SetActive(false);

        // Reads the final damage of the first active enemy hero's room, for the threshold in
        // Update. At least one enemy hero must be active or the index throws.
        var hero = SceneController.Instance.EnemyShip.GetActiveHeroes()[0];
        realEnemyDamage = hero.GetAssignedRoom().FightRoom.GetFinalDamage(hero);
    }

    /// <summary>
    /// Waits half the intro, then shows the world floaters, aims the arrow, shows the bar with the
    /// shoot hint and tracks the step.
    /// </summary>
    private IEnumerator EnabledWorldFloater(float delay)
    {
        yield return new WaitForSeconds(delay);
        CommonUi.Instance.worldFloaterContainer.gameObject.SetActive(true);
        FirstFight_Shoot();
        bar.SetActive(true);
        barText.text = LocalizationController.instance.Localize("TUTO_SHOOT");
        TutoTrackingEvent("FirstFight_Shoot");
    }

    /// <summary>
    /// Step machine for the first fight. Aiming and clicking repeat until victory: a click with any
    /// player laser uncharged moves to waiting for charge, and the charged event leads back to
    /// aiming. After victory it handles the end panel, the starmap, the return home and the switch
    /// to FIRST_BUILD. Any other message throws.
    /// </summary>
    private void FirstFight_Progress(Object sender, string message)
    {
        switch (message)
        {
            case "FirstFight-Charged":
                Destroy(sender);
                FirstFight_Shoot();
                break;
            // The click listener is removed only when some player laser is uncharged. While every
            // laser is still charged, the listener stays and the next click is checked again.
            case "FightFight-Shot":
                Room[] rooms = SceneController.Instance.PlayerShip.Rooms;
                for (int i = 0; i < rooms.Length; i++)
                {
                    if (rooms[i].data.roomType != RoomType.LASER || rooms[i].FightRoom.IsCharged)
                    {
                        continue;
                    }

                    Destroy(sender);

                    FirstFight_WaitCharge();
                    break;
                }

                break;
            // Stops the aiming loop and removes the ability listener before the victory dialogs.
            case "FirstFight-Victory":
                Destroy(sender);
                arrow.SetParent(null, false);
                bar.SetActive(false);
                StartCoroutine(FirstFight_Victory());
                var ability1 = FightUi.Instance.transform.Find("AbilityPanel/Ability1");
                Destroy(ability1.GetComponent<TutoClickListener>());
                break;
            // The world input click listener and the preparation time are cleaned up, and the next
            // step waits for the starmap.
            case "FightFight-End":
                Destroy(sender);
                var worldInput = FightUi.Instance.transform.Find("FightWorldInput");
                var clickListener = worldInput.GetComponent<TutoClickListener>();
                Destroy(clickListener);
                Properties.instance.preparationPhaseLength = defaultPreparationPhaseTime;
                gameObject.AddComponent<TutoSceneListener>().Init(Scene.STARMAP, "FirstFight-StarmapLoaded", FirstFight_Progress);
                break;
            // Only the home location stays visible. It gets a clone of the arrow with a zero y
            // offset, since the template must stay free to move.
            case "FirstFight-StarmapLoaded":
                Destroy(sender);
                CommonUi.Instance.MiscButtons.gameObject.SetActive(false); 
                CommonUi.Instance.AllianceButtons.gameObject.SetActive(false); 
                StarmapUi.Instance.transform.Find("HomeButton").gameObject.SetActive(false);
                PlayerAvatar.Instance.gameObject.SetActive(false);
                foreach (var loca in StarmapUi.Instance.Locations)
                {
                    if (loca.data.locationType == StarmapLocationType.HOME)
                    {
                        arrow.GetComponent<TutoArrowTwean>().yOffset = 0;
                        var newArrow = Instantiate(arrow);
                        newArrow.SetParent(loca.Floater.transform, false);
                        arrow.SetParent(null, false);

                        CameraControl.Instance.CenterOnPos(loca.Floater.transform.position);
                    }
                    else
                    {
                        loca.gameObject.SetActive(false);
                    }
                }
                gameObject.AddComponent<TutoSceneListener>().Init(Scene.BUILD, "FirstFight-BuildSceneLoaded", FirstFight_Progress);
                break;
            // Reached once the player goes home. FIRST_BUILD goes to PlayerDataManager and the
            // local state, and SetupForState starts that phase.
            case "FirstFight-BuildSceneLoaded":
                Destroy(sender);
                TutoTrackingEvent(message);
                FireAdjustEvent("2_Tuto_FirstFightDone");
                PlayerDataManager.Instance.SetTutorialStage(TutorialState.FIRST_BUILD);
                CurrentState = TutorialState.FIRST_BUILD;
                SetupForState();
                break;
            default:
                throw new TitanException("Tuto " + CurrentState + " : Don't know what to do with message : " + message);
        }
    }

    /// <summary>
    /// Waits 1.5 s, plays the enemy's end dialog, and clears the fight action listener on this
    /// object and on FightUi.
    /// </summary>
    private IEnumerator FirstFight_Victory()
    {
        yield return new WaitForSeconds(1.5f);
        DialogController.Instance.PlayDialog("DIALOG_FIRSTFIGHT_END_ENEMY", Properties.instance.characters.titanfist,
            FirstFight_EnemyEndDialogFinished, false);
        Destroy(GetComponent<TutoFightActionListener>());
        FightUi.Instance.FightActionListener = null;
    }

    private void FirstFight_EnemyEndDialogFinished()
    {
        DialogController.Instance.PlayDialog("DIALOG_FIRSTFIGHT_END", Properties.instance.characters.luna,
            FirstFight_ShowEndgamePanel);
        var goToStarmapButton = FightUi.Instance.EndGamePanel.Find("Other/GoToStarmapButton");
        goToStarmapButton.gameObject.SetActive(true);
    }

    /// <summary>
    /// Shows the victory panel in place of the normal end flow. A new encounter is set whose reward
    /// is a CurrencyBag built from the player's currencies. The panel is deactivated and moved back
    /// to the centre before ShowGameEndPanel is called.
    /// </summary>
    private void FirstFight_ShowEndgamePanel()
    {
        TutoTrackingEvent("FirstFight_ShowEndgamePanel");
        FightUi.Instance.EndGamePanel.GetComponent<AudioSource>().enabled = true;
        if (SceneController.Instance.CurrentLocation == null)
            SceneController.Instance.CurrentLocation = new DiscoveredLocationData();
        SceneController.Instance.CurrentLocation.encounter = new EncounterData
        {
            reward = new Loot { currency = new CurrencyBag(PlayerDataManager.Instance.CurrencyBag) }
        };
        FightUi.Instance.EndGamePanel.gameObject.SetActive(false);
        FightUi.Instance.EndGamePanel.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, 0);
        FightUi.Instance.ShowGameEndPanel(true, EndGameReason.VICTORY, 0.0f);
        FightUi.Instance.endGamePanel.watchAdForChestButton.gameObject.SetActive(false);
        // The null check keeps a second listener from being added when this method runs again. The
        // listener hides the watch-ad button each time it fires.
        if (FightUi.Instance.endGamePanel.watchAdForChestButton.gameObject.GetComponent<TutoEnableListener>() == null)
        {
            FightUi.Instance.endGamePanel.watchAdForChestButton.gameObject.AddComponent<TutoEnableListener>().Init("watchAdForChestButtonEnabled", DisableWatchAdButton);
        }
    }

    /// <summary>
    /// One-shot handler that removes its listener and hides the watch-ad button again.
    /// </summary>
    private void DisableWatchAdButton(Object sender, string message)
    {
        Destroy(sender);
        FightUi.Instance.endGamePanel.watchAdForChestButton.gameObject.SetActive(false);
    }

    /// <summary>
    /// Points the arrow at the enemy room to shoot and arms a click listener on the fight world
    /// input. It returns early after a game over.
    /// </summary>
    private void FirstFight_Shoot()
    {
        if (FightController.Instance.Gameover)
        {
            arrow.SetParent(null, false);
            return; //can happen if we lose and then return to the ship (by pressing ok on the lose dialog)
        }

        // Destroyed rooms are skipped. Among the rest, the last LASER in array order becomes the
        // target, and the last BRIDGE is the fallback. For rooms [LASER destroyed, BRIDGE, LASER
        // alive], the target is the third room.
        Room[] rooms = SceneController.Instance.EnemyShip.Rooms;
        Room target = null;
        Room backupTarget = null;
        for (int i = 0; i < rooms.Length; ++i)
        {
            if (rooms[i].data.destroyed || rooms[i].FightRoom.IsDestroyed)
            {
                continue;
            }

            switch (rooms[i].data.roomType)
            {
                case RoomType.BRIDGE:
                    backupTarget = rooms[i];
                    continue;
                case RoomType.LASER:
                    break;
                default:
                    continue;
            }

            target = rooms[i];
        }

        // When no live laser or bridge remains, the arrow keeps its parent but the click listener
        // below is still added.
        target = target ?? backupTarget;

        if (target != null)
        {
            arrow.SetParent(target.UiFloater.transform, false);
            arrow.GetComponent<TutoArrowTwean>().yOffset = 30;
        }

        var worlInput = FightUi.Instance.transform.Find("FightWorldInput");
        worlInput.gameObject.AddComponent<TutoClickListener>().Init("FightFight-Shot", FirstFight_Progress);

        barText.text = LocalizationController.instance.Localize("TUTO_SHOOT");
    }

    /// <summary>
    /// Waits for the first ability to recharge through a listener on its charging icon. The arrow
    /// is hidden and the bar shows the wait hint.
    /// </summary>
    private void FirstFight_WaitCharge()
    {
        if (FightController.Instance.Gameover)
        {
            arrow.SetParent(null, false);
            return; //can happen if we lose and then return to the ship (by pressing ok on the lose dialog)
        }

        var ability1 = FightUi.Instance.transform.Find("AbilityPanel/Ability1");
        ability1.Find("AbilityIconCharging").gameObject.AddComponent<TutoChargeListener>()
            .Init("FirstFight-Charged", FirstFight_Progress);
        arrow.SetParent(null, false);
        barText.text = LocalizationController.instance.Localize("TUTO_WAIT_CHARGE");
    }

    /*---------------------------\
    | 3 -  SECOND BUILD FULFILLED|
    \---------------------------*/

    private IEnumerator SecondBuild_Setup()
    {
        // Same loading wait as the first build, followed by locking every build control.
        SceneController.Instance.SwitchToBuildScene();
        while (SceneController.Instance.LoadingScene)
        {
            yield return new WaitForSeconds(0.01f);
        }

        var editRoomButtons = EditRoomPanel.Instance.transform.Find("Buttons");
        for (int j = 0; j < editRoomButtons.childCount; j++)
        {
            var child = editRoomButtons.GetChild(j);
            child.gameObject.GetComponent<TitanButton>().SetInteractable(false);
        }

        BuildUi.Instance.transform.Find("CommanderButton").gameObject.SetActive(false);
        BuildUi.Instance.transform.Find("GachaButton").gameObject.SetActive(false);
        BuildUi.Instance.transform.Find("MapButton").gameObject.SetActive(false);
        BuildUi.Instance.transform.Find("BuildButton").gameObject.SetActive(false);
        
        CommonUi.Instance.MiscButtons.gameObject.SetActive(false); 
        CommonUi.Instance.AllianceButtons.gameObject.SetActive(false); 
        CommonUi.Instance.overlayFadeOut.GetComponent<TitanButton>().interactable = false;

        // Regular world input is off for the whole phase. The branches below choose where to
        // resume from the bridge's build state and upgrade level.
        var bwi = BuildUi.Instance.WorldInput;
        bwi.enabled = false;
        var bridge = SceneController.Instance.PlayerShip.Bridge;
        // A finished bridge below upgrade level 2 means the upgrade has not started, so it begins
        // at step 19 with a dialog and camera-only input.
        if (bridge.data.upgradeLevel < 2 && bridge.data.buildFinished)
        {
            trackingStep = 19;
            bwi.gameObject.AddComponent<CameraOnlyWorldInput>();
            CommonUi.Instance.MiscButtons.gameObject.SetActive(false); 
            CommonUi.Instance.AllianceButtons.gameObject.SetActive(false); 
            DialogController.Instance.PlayDialog("DIALOG_UPGRADEBRIDGE", Properties.instance.characters.luna,
                SecondBuild_BridgeDialogFinished);
            arrow.SetParent(null, false);

            var infoPanel = CommonUi.Instance.OverlayContainer.GetComponentsInChildren<RoomInfoPanel>(true)[0].transform;
            infoPanel.Find("Window/Upgrade/UpgradePossible/UpgradeInstantButton").gameObject.SetActive(false);

            var friendlyRooms = SceneController.Instance.PlayerShip.Rooms;
            for (int i = 0; i < friendlyRooms.Length; i++)
            {
                if (friendlyRooms[i].data.roomType.IsResourceProduction())
                {
                    friendlyRooms[i].WorldFloaterBuild.SetActive(false);
                }
            }
        }
        else if (!bridge.data.buildFinished)
        {
            // An unfinished bridge means the upgrade is underway. It resumes at step 21 by
            // selecting the bridge and going straight to the UpgradeClicked step.
            trackingStep = 21;
            bwi.SetSelected(bridge.BuildRoom, true);
            BuildUi.Instance.transform.Find("CommanderButton").gameObject.SetActive(false);
            BuildUi.Instance.transform.Find("GachaButton").gameObject.SetActive(false);
            bwi.gameObject.AddComponent<TutoClickListener>();
            SecondBuild_Progress(null, "Upgrade-UpgradeClicked");
        }
        else
        {
            // Otherwise the upgrade is already done, and the phase jumps to the name-entry dialog
            // at step 22.
            trackingStep = 22;
            SecondBuild_Progress(null, "Upgrade-UpgradeFinished");
        }
    }

    /// <summary>
    /// Points at the bridge's floater. The world input click arrives with a screen position as
    /// Upgrade-WorldInputClicked.
    /// </summary>
    private void SecondBuild_BridgeDialogFinished()
    {
        arrow.SetParent(SceneController.Instance.PlayerShip.Bridge.UiFloater.transform, false);
        BuildUi.Instance.WorldInput.gameObject.AddComponent<TutoClickListenerWithPosition>()
            .Init("Upgrade-WorldInputClicked", SecondBuild_Progress);
    }

    /// <summary>
    /// Step machine for the second build: click the bridge, open the upgrade panel, choose the
    /// normal upgrade, finish it, enter a name, then DONE. It is public, and SecondBuild_Setup
    /// calls it directly with a null sender for the resume cases.
    /// </summary>
    public void SecondBuild_Progress(Object sender, string message)
    {
        switch (message)
        {
            // The click position goes from screen to world to a room. Only the bridge moves the
            // tutorial on, and then the upgrade button becomes the target.
            case "Upgrade-WorldInputClicked":
                var pos = ((TutoClickListenerWithPosition) sender).Position;
                var room =
                    SceneController.Instance.PlayerShip.GetRoomAtPosition(CameraControl.Instance
                        .ScreenToWorldPoint(pos));
                if (room != null && room.data.roomType == RoomType.BRIDGE)
                {
                    Destroy(sender);
                    TutoTrackingEvent(message);
                    BuildUi.Instance.WorldInput.SetSelected(room.BuildRoom, true);
                    var selectBridgeButton = EditRoomPanel.Instance.transform.Find("Buttons/UpgradeButton");
                    selectBridgeButton.GetComponent<TitanButton>().SetInteractable(true);
                    selectBridgeButton.gameObject.AddComponent<TutoClickListener>()
                        .Init("Upgrade-RoomInfoClicked", SecondBuild_Progress);
                    EditRoomPanel.Instance.transform.Find("Buttons/SocialHelp").gameObject.SetActive(false);
                    arrow.SetParent(selectBridgeButton, false);
                }
                else
                {
                    // For any other spot the selection is cleared and the listener kept, so the
                    // next click is checked again.
                    BuildUi.Instance.WorldInput.Deselect();
                }

                break;
            // The close and instant-upgrade controls are hidden, leaving the normal upgrade as the
            // only choice.
            case "Upgrade-RoomInfoClicked":
                Destroy(sender);
                TutoTrackingEvent(message);
                var info = CommonUi.Instance.OverlayContainer.GetComponentsInChildren<RoomInfoPanel>(true)[0]
                    .transform;
                info.Find("Window/Common/CloseButton").gameObject.SetActive(false);
                info.Find("Window/Upgrade/UpgradePossible/UpgradeInstantButton").gameObject.SetActive(false);
                info.Find("Window/Upgrade/UpgradePossible/InstantCostContainer").gameObject.SetActive(false);
                var upgradeNormalButton = info.Find("Window/Upgrade/UpgradePossible/UpgradeNormalButton");
                upgradeNormalButton.gameObject.AddComponent<TutoClickListener>()
                    .Init("Upgrade-UpgradeClicked", SecondBuild_Progress);
                arrow.SetParent(upgradeNormalButton, false);
                break;
            // The bridge gets a build listener for the upgrade's end. CameraOnlyWorldInput is
            // added unless an earlier branch already added it. The info panel controls are
            // restored, and the finish button is the only target.
            case "Upgrade-UpgradeClicked":
                Destroy(sender);
                TutoTrackingEvent(message);
                SceneController.Instance.PlayerShip.Bridge.gameObject.AddComponent<TutoBuildListener>()
                    .Init("Upgrade-UpgradeFinished", SecondBuild_Progress);
                var wi = BuildUi.Instance.WorldInput;
                wi.enabled = false;
                if (wi.gameObject.GetComponent<CameraOnlyWorldInput>() == null)
                {
                    wi.gameObject.AddComponent<CameraOnlyWorldInput>();
                }

                var info2 = CommonUi.Instance.OverlayContainer.GetComponentsInChildren<RoomInfoPanel>(true)[0]
                    .transform;
                info2.Find("Window/Common/CloseButton").gameObject.SetActive(true);
                info2.Find("Window/Upgrade/UpgradePossible/UpgradeInstantButton").gameObject.SetActive(true);
                info2.Find("Window/Upgrade/UpgradePossible/InstantCostContainer").gameObject.SetActive(true);
                EditRoomPanel.Instance.transform.Find("Buttons/SocialHelp").gameObject.SetActive(false);
                var upgradeButton = EditRoomPanel.Instance.transform.Find("Buttons/UpgradeButton");
                upgradeButton.GetComponent<TitanButton>().SetInteractable(false);
                var finishButton = EditRoomPanel.Instance.transform.Find("Buttons/FinishButton");
                finishButton.GetComponent<TitanButton>().SetInteractable(true);
                arrow.SetParent(finishButton.transform, false);
                break;
            // The null check covers the resume path from SecondBuild_Setup, which passes no
            // sender.
            case "Upgrade-UpgradeFinished":
                if (sender != null)
                {
                    Destroy(sender);
                }

                TutoTrackingEvent(message);
                DialogController.Instance.PlayDialog("DIALOG_ENTERNAME", Properties.instance.characters.luna,
                    SecondBuild_EnterNameDialogFinished);
                break;
            // Tracks the step, sends the name event, and plays the closing dialog that leads to
            // SecondBuild_End.
            case "Upgrade-NameEntered":
                Destroy(sender);
                TutoTrackingEvent(message);
                DialogController.Instance.PlayDialog("DIALOG_NAMEENTERED", Properties.instance.characters.luna,
                    SecondBuild_End);
                FireAdjustEvent("7_Tuto_NameEntered");
                break;
            default:
                throw new TitanException("Don't know what to do with message : " + message);
        }
    }

    /// <summary>
    /// Opens the name entry window when the enter-name dialog closes.
    /// </summary>
    private static void SecondBuild_EnterNameDialogFinished()
    {
        CommonUi.Instance.ShowNameEntryWindow();
    }

    /// <summary>
    /// The state becomes DONE before SetupForState, which routes to ClearTuto. The finish event
    /// after it still runs because Destroy is deferred to the end of the frame.
    /// </summary>
    private void SecondBuild_End()
    {
        CurrentState = TutorialState.DONE;
        PlayerDataManager.Instance.SetTutorialStage(TutorialState.DONE);
        SetupForState();
        Instance.TrackTutorialFinished("SecondBuild_End");
    }

    /*------------------------------\
    | 4 -  SECOND FIGHT FULFILLED |
    \------------------------------*/

    private void SecondFight_StarmapSetup()
    {
        // Encounters are stripped first so only the tutorial fight location keeps one. The scene
        // is switched only when the starmap is not already current. trackingStep 13 means the next
        // tracked event is numbered 13.
        ModifyMapstate();
        if (SceneController.Instance.CurrentScene != Scene.STARMAP)
        {
            SceneController.Instance.SwitchToStarmapScene(false);
        }

        gameObject.AddComponent<TutoSceneListener>()
            .Init(Scene.STARMAP, "Starmap-Loaded", SecondFight_StarmapProgress);
        CommonUi.Instance.MiscButtons.gameObject.SetActive(false); 
        CommonUi.Instance.AllianceButtons.gameObject.SetActive(false); 
        trackingStep = 13;
    }

    /// <summary>
    /// Handles the starmap part of the second fight: once the map loads, every location is hidden
    /// or locked except the tutorial fight location, whose selection starts the fight.
    /// </summary>
    private void SecondFight_StarmapProgress(Object sender, string message)
    {
        switch (message)
        {
            case "Starmap-Loaded":
                Destroy(sender);
                StarmapUi.Instance.transform.Find("HomeButton").GetComponent<TitanButton>().SetInteractable(false);
                var locations = StarmapUi.Instance.Locations;
                for (int i = 0; i < locations.Length; i++)
                {
                    // Uses a clone of the arrow, as in other starmap steps, and detaches the
                    // template.
                    if (locations[i].data.locationId == fightLocationId)
                    {
                        locations[i].Floater.SetActive(true);
                        locations[i].Floater.transform.Find("Content/ReplaceNotificationSmall").gameObject
                            .SetActive(false);
                        locations[i].gameObject.AddComponent<TutoLocationSelectListener>()
                            .Init("Starmap-LocationSelected", SecondFight_StarmapProgress);
                        var newArrow = Instantiate(arrow);
                        newArrow.SetParent(locations[i].Floater.transform, false);
                        arrow.SetParent(null, false);
                    }
                    else if (locations[i].data.locationType != StarmapLocationType.HOME)
                    {
                        locations[i].gameObject.SetActive(false);
                    }
                    else // home station
                    {
                        // Home stays visible but cannot be selected: its LocationFloater component
                        // is destroyed and its collider disabled.
                        locations[i].Floater.gameObject.SetActive(true);
                        Destroy(locations[i].Floater.GetComponent<LocationFloater>());
                        locations[i].GetComponent<BoxCollider>().enabled = false;
                    }
                }

                break;
            // The fight setup runs before the tracking call, so its scene listener is registered
            // before anything else.
            case "Starmap-LocationSelected":
                Destroy(sender);
                SecondFight_FightSetup();
                TutoTrackingEvent(message);
                break;
            default:
                throw new TitanException("Tuto " + CurrentState + " : Don't know what to do with message : " + message);
        }
    }

    /// <summary>
    /// Starts the fight through the attack floater, then waits on this object for the fight scene.
    /// </summary>
    private void SecondFight_FightSetup()
    {
        //BATTLE
        AttackFloater.Instance.FightClicked();
        
        gameObject.AddComponent<TutoSceneListener>()
            .Init(Scene.FIGHT, "SecondFight-SceneLoaded", SecondFight_FightProgress);
    }

    /// <summary>
    /// Step machine for the second fight: hero assignment, attack, aiming at rooms in order,
    /// victory, starmap, return home. Any other message throws.
    /// </summary>
    private void SecondFight_FightProgress(Object sender, string message)
    {
        switch (message)
        {
            // DestroyImmediate removes the scene listener before the recursive call below can run.
            case "SecondFight-SceneLoaded":
                DestroyImmediate(sender);
                AttackFloater.Instance.transform.Find("Background").gameObject.SetActive(true);
                FightController.Instance.maxBattleTime = float.PositiveInfinity;
                gameObject.AddComponent<TutoFightEndListener>()
                    .Init("SecondFight-FightEnded", SecondFight_FightProgress);
                var retreatButton = FightUi.Instance.transform.Find("RetreatButton");
                retreatButton.GetComponent<Image>().enabled = false;
                retreatButton.Find("Text").GetComponent<TextMeshProUGUI>().enabled = false;

                // Every enemy room, not only the lasers, gets the tutorial damage.
                foreach (var room in SceneController.Instance.EnemyShip.Rooms)
                {
                    room.FightRoom.TutoSetDamage(enemyLaserDamage);
                }

                // With more than one active player hero, assignment already happened, so it jumps
                // straight to the post-assign step.
                if (SceneController.Instance.PlayerShip.GetActiveHeroes().Count > 1)
                {
                    //in case of crash in the middle of the tuto
                    SecondFight_FightProgress(null, "SecondFight-HeroAssigned");
                }
                else
                {
                    DialogController.Instance.PlayDialog("DIALOG_PREASSIGN", Properties.instance.characters.luna,
                        SecondFight_PreAssignHeroDialogEnd);
                }

                break;
            // Keeps the attack button hidden each time its enable listener fires during
            // assignment. SecondFight-HeroAssigned removes that listener.
            case "attackButtonEnabled":
                FightHeroSelectionUI.Instance.transform.Find("AttackButton").gameObject.SetActive(false);
                break;
            // If the hero line is not open, the slot setup from SecondFight_PreAssignHeroDialogEnd
            // runs again and nothing else happens.
            case "SecondFight-SlotClicked":
                if (!HeroSelectionLine.Instance.gameObject.activeSelf)
                {
                    //in case of crash while the herocard was selected
                    DestroyImmediate(sender);
                    SecondFight_PreAssignHeroDialogEnd();
                    break;
                }

                Destroy(sender);
                TutoTrackingEvent(message);
                FightHeroSelectionUI.Instance.GetComponentInChildren<ScoutWorldInput>().enabled = false;
                var heroGrid = FightHeroSelectionUI.Instance.transform.Find("Player/HeroGrid");
                for (int i = 0; i < heroGrid.childCount; ++i)
                {
                    FightHeroSelectionUI.Instance.transform.Find("Player/HeroGrid").GetChild(i).GetComponent<TitanButton>().SetInteractable(false);
                }
                // Cards of heroes already active are locked, and the others get the arrow and a
                // listener. With active hero A and cards A, B, C: A is locked, B and C each get a
                // listener, and the arrow ends on C.
                var cards = HeroSelectionLine.Instance.GetComponentsInChildren<HeroCard>(true);
                foreach (var card in cards)
                {
                    foreach (var hero in SceneController.Instance.PlayerShip.GetActiveHeroes())
                    {
                        // already on sscreen 
                        if (card.hero.GetHeroId() == hero.GetHeroId())
                        {
                            card.GetComponent<TitanButton>().SetInteractable(false);
                        }
                        else
                        {
                            // do the others
                            arrow.SetParent(card.transform, false);
                            card.gameObject.AddComponent<TutoClickListener>()
                                .Init("SecondFight-HeroAssigned", SecondFight_FightProgress);
                        }
                    }
                }

                var addSlotsButton = HeroSelectionLine.Instance.transform.Find("Content/Grid/InventoryLimit/AddSlotsButton");
                addSlotsButton.gameObject.SetActive(false);
                break;
            // trackingStep is set to 15 before tracking, so this event is numbered 15 on every
            // path. The enable listener is removed at once, because the post-assign dialog
            // re-enables the attack button and the listener would hide it again.
            case "SecondFight-HeroAssigned":
                Destroy(sender);
                trackingStep = 15;
                TutoTrackingEvent(message);
                var attackButton = FightHeroSelectionUI.Instance.transform.Find("AttackButton");
                var tutoEnable = attackButton.GetComponent<TutoEnableListener>();
                DestroyImmediate(tutoEnable);
                var heroGridBis = FightHeroSelectionUI.Instance.transform.Find("Player/HeroGrid");
                for (int i = 0; i < heroGridBis.childCount; ++i)
                {
                    FightHeroSelectionUI.Instance.transform.Find("Player/HeroGrid").GetChild(i).GetComponent<TitanButton>().SetInteractable(false);
                }
                arrow.SetParent(null, false);
                DialogController.Instance.PlayDialog("DIALOG_POSTASSIGN", Properties.instance.characters.luna,
                    SecondFight_PostAssignHeroDialogEnd);
                FireAdjustEvent("5_Tuto_HeroAssigned");
                break;
            // Waits out the fight UI animation before pointing at the first target.
            case "SecondFight-FightStarted":
                Destroy(sender);
                TutoTrackingEvent(message);
                StartCoroutine(FirstTargetDialogDelayed());
                break;
            // Counts live enemy lasers to pick the next dialog: two left means the second target,
            // one means the third, none means the bridge. Any other count, such as three, throws.
            case "SecondFight-RoomDestroyed":
                Destroy(sender);
                arrow.SetParent(null, false);

                var lasersLeft = 0;
                foreach (var room in SceneController.Instance.EnemyShip.Rooms)
                {
                    if (room.data.roomType != RoomType.LASER)
                    {
                        continue;
                    }

                    if (!room.FightRoom.IsDestroyed)
                    {
                        lasersLeft++;
                    }
                }

                // The count runs first, but after a game over no dialog is started.
                if (FightController.Instance.Gameover)
                {
                    // can happen if we lose and then return to the ship (by pressing ok on the lose dialog)
                    break;
                }

                switch (lasersLeft)
                {
                    case 0:
                        StartCoroutine(BridgeTargetDialogDelayed());
                        break;
                    case 1:
                        StartCoroutine(ThirdTargetDialogDelayed());
                        break;
                    case 2:
                        StartCoroutine(SecondTargetDialogDelayed());
                        break;
                    default:
                        throw new TitanException("Invalid value for lasersLeft : " + lasersLeft);
                }

                break;
            // The last target is gone, so only the arrow is detached. The fight end listener
            // handles what comes next.
            case "SecondFight-BridgeDestroyed":
                Destroy(sender);
                arrow.SetParent(null, false);
                break;
            case "SecondFight-FirstShotFired":
                Destroy(sender);
                bar.SetActive(false);
                break;
            // SECOND_BUILD goes to the local state and PlayerDataManager while still in the fight
            // scene. The watch-ad button is kept hidden, and the fight action listener is cleared
            // as in the first fight.
            case "SecondFight-FightEnded":
                DestroyImmediate(sender); //violent
                FightUi.Instance.endGamePanel.watchAdForChestButton.gameObject.SetActive(false);
                if (FightUi.Instance.endGamePanel.watchAdForChestButton.gameObject.GetComponent<TutoEnableListener>() == null)
                {
                    FightUi.Instance.endGamePanel.watchAdForChestButton.gameObject.AddComponent<TutoEnableListener>().Init("watchAdForChestButtonEnabled", DisableWatchAdButtonSecondFight);
                }
                CurrentState = TutorialState.SECOND_BUILD;
                PlayerDataManager.Instance.SetTutorialStage(TutorialState.SECOND_BUILD);
                FireAdjustEvent("6_Tuto_SecondFightDone");
                gameObject.AddComponent<TutoSceneListener>().Init(Scene.STARMAP, "SecondFight-StarmapLoaded", SecondFight_FightProgress);
                Destroy(GetComponent<TutoFightActionListener>());
                FightUi.Instance.FightActionListener = null;
                break;
            // Only home stays on the map. The watch-ad button is re-enabled here, since the fight
            // is over.
            case "SecondFight-StarmapLoaded":
                Destroy(sender);
                TutoTrackingEvent(message);
                CommonUi.Instance.MiscButtons.gameObject.SetActive(false); 
                CommonUi.Instance.AllianceButtons.gameObject.SetActive(false); 
                StarmapUi.Instance.transform.Find("HomeButton").gameObject.SetActive(false);
                var locations = StarmapUi.Instance.Locations;
                for (int i = 0; i < locations.Length; i++)
                {
                    if (locations[i].data.locationType != StarmapLocationType.HOME)
                    {
                        locations[i].gameObject.SetActive(false);
                    }
                }              
                FightUi.Instance.endGamePanel.watchAdForChestButton.gameObject.SetActive(true);
                DialogController.Instance.PlayDialog("DIALOG_SECONDFIGHT_END_SPACEMARINE", 
                    Properties.instance.characters.spaceMarine,
                    SecondFight_StarmapDialogSpaceMarineFinished);
                break;
            // Returns to the build scene and starts the second build. SyncMapState is called after
            // the coroutine starts, which happens in the same frame.
            case "SecondFight-BuildSceneLoaded":
                DestroyImmediate(sender);
                TutoTrackingEvent(message);
                StartCoroutine(SecondBuild_Setup());
                PlayerDataManager.Instance.SyncMapState();
                break;
            default:
                throw new TitanException("Tuto " + CurrentState + " : Don't know what to do with message : " + message);
        }
    }

    /// <summary>
    /// Same one-shot hide as DisableWatchAdButton, used by the second fight's end panel.
    /// </summary>
    private void DisableWatchAdButtonSecondFight(Object sender, string message)
    {
        Destroy(sender);
        FightUi.Instance.endGamePanel.watchAdForChestButton.gameObject.SetActive(false);
    }

    /// <summary>
    /// Delay is 4 s plus the fight UI animation time.
    /// </summary>
    private IEnumerator FirstTargetDialogDelayed()
    {
        yield return new WaitForSeconds(4 + FightUi.Instance.GetUiAnimationTime());
        DialogController.Instance.PlayDialog("DIALOG_FIRSTTARGET", Properties.instance.characters.spaceMarine,
            SecondFight_FirstTargetDialogEnd);
    }

    /// <summary>
    /// Delays of 1 s, 1 s and 1.5 s before the second, third and bridge target dialogs. Each dialog
    /// ends in SetArrowOnNextRoom.
    /// </summary>
    private IEnumerator SecondTargetDialogDelayed()
    {
        yield return new WaitForSeconds(1);
        DialogController.Instance.PlayDialog("DIALOG_SECONDTARGET", Properties.instance.characters.spaceMarine,
            SetArrowOnNextRoom);
    }

    private IEnumerator ThirdTargetDialogDelayed()
    {
        yield return new WaitForSeconds(1);
        DialogController.Instance.PlayDialog("DIALOG_THIRDTARGET", Properties.instance.characters.spaceMarine,
            SetArrowOnNextRoom);
    }

    private IEnumerator BridgeTargetDialogDelayed()
    {
        yield return new WaitForSeconds(1.5f);
        DialogController.Instance.PlayDialog("DIALOG_SHOOTBRIDGE", Properties.instance.characters.spaceMarine,
            SetArrowOnNextRoom);
    }

    /// <summary>
    /// Chooses the next enemy target. The first live laser with a crew hero wins and ends the
    /// search; otherwise the bridge is chosen. The loop needs at least one bridge or manned live
    /// laser, because room is dereferenced right after it.
    /// </summary>
    private void SetArrowOnNextRoom()
    {
        Room room = null;
        foreach (var r in SceneController.Instance.EnemyShip.Rooms)
        {
            // The bridge is remembered as the fallback. When a manned laser comes later in the
            // array, that laser replaces it.
            if (r.data.roomType == RoomType.BRIDGE)
            {
                room = r;
            }

            if (r.data.roomType != RoomType.LASER)
            {
                continue;
            }

            if (!r.FightRoom.IsDestroyed && r.FightRoom.crewHero != null)
            {
                room = r;
                //Fix for room hp boost, if damage isn't forced, it'll count with enemy bonus
                realEnemyDamage = enemyLaserDamage;
                room.FightRoom.TutoSetDamage(enemyLaserDamage);
                break;
            }
        }

        // The floater is repositioned before the arrow is parented to it. The destroyed listener's
        // message tells a laser apart from the bridge, which decides between choosing another
        // target and simply detaching the arrow.
        room.UpdateFloaterPosition(true, true);
        arrow.SetParent(room.UiFloater.transform, false);
        
        arrow.GetComponent<TutoArrowTwean>().yOffset = 30;
        if (room.data.roomType != RoomType.BRIDGE)
        {
            room.gameObject.AddComponent<TutoDestroyedListener>()
                .Init("SecondFight-RoomDestroyed", SecondFight_FightProgress);
        }
        else
        {
            room.gameObject.AddComponent<TutoDestroyedListener>()
                .Init("SecondFight-BridgeDestroyed", SecondFight_FightProgress);
        }
    }

    /// <summary>
    /// Shows the shoot hint and a preparation listener that hides the bar on the first shot. It
    /// then shows the fight UI with the premium panel hidden and aims at the first target.
    /// </summary>
    private void SecondFight_FirstTargetDialogEnd()
    {
        barText.text = LocalizationController.instance.Localize("TUTO_SHOOT_TO_START_BATTLE");
        bar.SetActive(true);
        gameObject.AddComponent<TutoFightPrepListener>()
            .Init("SecondFight-FirstShotFired", SecondFight_FightProgress);
        StartCoroutine(FightUi.Instance.ShowUi(false));
        FightUi.Instance.transform.Find("PremiumAbilityPanel").gameObject.SetActive(false);
        SetArrowOnNextRoom();
    }

    private void SecondFight_PostAssignHeroDialogEnd()
    {
        // Hero selection is reopened as an overlay, unless still open, so the attack button becomes reachable.
        if (!FightHeroSelectionUI.Instance.gameObject.activeSelf)
            CommonUi.Instance.SwitchOverlay(FightHeroSelectionUI.Instance.gameObject);
        var attackButton = FightHeroSelectionUI.Instance.transform.Find("AttackButton");
        attackButton.gameObject.SetActive(true);
        attackButton.GetComponent<TitanButton>().SetInteractable(true);
        arrow.SetParent(attackButton, false);
        attackButton.gameObject.AddComponent<TutoClickListener>()
            .Init("SecondFight-FightStarted", SecondFight_FightProgress);
    }

    /// <summary>
    /// Opens hero selection with only slot index 1 (the second child) interactable, holding the
    /// arrow and a click listener. Every other slot is locked.
    /// </summary>
    private void SecondFight_PreAssignHeroDialogEnd()
    {
        FightHeroSelectionUI.Instance.gameObject.SetActive(true);
        var heroGrid = FightHeroSelectionUI.Instance.transform.Find("Player/HeroGrid");
        for (int i = 0; i < heroGrid.childCount; ++i)
        {
            if (i == 1)
            {
                var btn = FightHeroSelectionUI.Instance.transform.Find("Player/HeroGrid").GetChild(i);
                arrow.SetParent(btn, false);
                btn.gameObject.AddComponent<TutoClickListener>()
                    .Init("SecondFight-SlotClicked", SecondFight_FightProgress);
                FightHeroSelectionUI.Instance.transform.Find("Player/HeroGrid").GetChild(i).GetComponent<TitanButton>().SetInteractable(true);
            }
            else
            {
                FightHeroSelectionUI.Instance.transform.Find("Player/HeroGrid").GetChild(i).GetComponent<TitanButton>().SetInteractable(false);
            }
        }

        // The attack button is hidden, and a single enable listener keeps it hidden while
        // assignment runs. The null check prevents a second listener when this method runs again.
        var attackButton = FightHeroSelectionUI.Instance.transform.Find("AttackButton").gameObject;
        attackButton.SetActive(false);
        if (attackButton.GetComponent<TutoEnableListener>() == null)
        {
            attackButton.AddComponent<TutoEnableListener>().Init("attackButtonEnabled", SecondFight_FightProgress);
        }
        FightHeroSelectionUI.Instance.transform.Find("StarmapButton").GetComponent<TitanButton>().SetInteractable(false);
    }

    /// <summary>
    /// The dialogs chain before the return home: the space marine's line first, then the next
    /// dialog.
    /// </summary>
    private void SecondFight_StarmapDialogSpaceMarineFinished()
    {
        DialogController.Instance.PlayDialog("DIALOG_SECONDFIGHT_END_BARBARELLA", Properties.instance.characters.luna,
            SecondFight_StarmapDialogBarbarellaFinished);
    }

    /// <summary>
    /// Waits for the build scene and points at the home location. Every HOME location gets its own
    /// arrow clone, and the camera ends centred on the last one.
    /// </summary>
    private void SecondFight_StarmapDialogBarbarellaFinished()
    {
        gameObject.AddComponent<TutoSceneListener>()
            .Init(Scene.BUILD, "SecondFight-BuildSceneLoaded", SecondFight_FightProgress);
        var locas = StarmapUi.Instance.Locations;

        //move to home
        for (int i = 0; i < locas.Length; i++)
        {
            if (locas[i].data.locationType == StarmapLocationType.HOME)
            {
                arrow.GetComponent<TutoArrowTwean>().yOffset = 0;
                var newArrow = Instantiate(arrow);
                newArrow.SetParent(locas[i].Floater.transform, false);
                arrow.SetParent(null, false);

                CameraControl.Instance.CenterOnPos(locas[i].Floater.transform.position);
            }
        }
    }
}
