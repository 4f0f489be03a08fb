using System;
using System.Collections;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// Lives for the whole run and is never deactivated, so it hosts the coroutines that must outlive
/// the windows that start them. It knows which view is current and holds the ships and the
/// location of the coming fight. The views (build, fight, scout, star map, expedition, gacha)
/// switch inside the Common scene. Start runs the start-up: properties, game settings, room
/// properties, texts, player data and the player's ship, then the build view.
/// </summary>
public class SceneController : MonoBehaviour
{
    /// <summary>
    /// The old holder of the scene names; its values are the global Scene values.
    /// </summary>
    public static class Scene
    {
        public const global::Scene BUILD = global::Scene.BUILD;
    }

    public static SceneController Instance { get; private set; }

    /// <summary>
    /// The player's ship in the scene (isPlayer set).
    /// </summary>
    public Ship playerShip;

    /// <summary>
    /// The black screen that fades in and out around a view switch.
    /// </summary>
    public LoadingScreenFade loadingScreenFade;

    /// <summary>The fight's HUD, made once at the start.</summary>
    public FightUi fightUi;

    /// <summary>The ship that the fights are against; inactive outside fights.</summary>
    public Ship enemyShip;

    /// <summary>The fight's controller; its object is active only during a fight.</summary>
    public FightController fightController;

    /// <summary>The star map view's interface.</summary>
    public StarmapUi starmapUi;

    // The parts of the base's interface that another view hid, shown again in the base.
    private readonly System.Collections.Generic.List<GameObject> hiddenBuildUi = new System.Collections.Generic.List<GameObject>();

    /// <summary>
    /// The build view's world root, with the children "RampPosition" and "BackgroundLocator".
    /// </summary>
    public GameObject buildSceneContainer;

    /// <summary>The expedition view: its map (ExpeditionController) and interface.</summary>
    public ExpeditionUi expeditionUi;

    /// <summary>
    /// True once the application is quitting or reloading, so that objects being destroyed then
    /// skip their clean-up work.
    /// </summary>
    public static bool ApplicationQuittingOrReloading { get; private set; }

    public global::Scene CurrentScene { get; private set; }

    /// <summary>
    /// True while a view is being switched; the new view's objects are not ready before it is
    /// false again.
    /// </summary>
    public bool LoadingScene { get; private set; }

    /// <summary>
    /// True once the player's data and ship are loaded at start-up.
    /// </summary>
    public bool Loaded { get; private set; }

    public Ship PlayerShip { get; private set; }

    /// <summary>
    /// The other ship in the fight and scout views; null elsewhere.
    /// </summary>
    public Ship EnemyShip { get; private set; }

    /// <summary>
    /// The root of the current view's world objects (children "RampPosition", "BackgroundLocator");
    /// null while a view is loading.
    /// </summary>
    public GameObject SceneContainer { get; private set; }

    /// <summary>
    /// The location whose encounter the next fight is against; callers set it before StartFight or
    /// ScoutPlayer.
    /// </summary>
    public DiscoveredLocationData CurrentLocation { get; set; }

    /// <summary>
    /// The expedition being played; null outside expeditions.
    /// </summary>
    public string CurrentExpeditionId { get; set; }

    /// <summary>
    /// True when leaving the fight goes back to the build view instead of the star map or the
    /// expedition.
    /// </summary>
    public bool GoToBuildSceneAfterBattle { get; set; }

    /// <summary>
    /// True while the scout view shows a friend's ship, whose heroes are shown to the player.
    /// </summary>
    public bool IsScoutingFriend { get; private set; }

    private void Awake()
    {
        // One at a time: a scene loaded after another's (the level editor's test fight) brings its own.
        if (Instance != null && Instance != this)
        {
            Destroy(Instance.gameObject);
        }
        Instance = this;
        ApplicationQuittingOrReloading = false;
        CurrentScene = global::Scene.STARTUP;
        PlayerShip = playerShip;
        DontDestroyOnLoad(gameObject);
    }

    /// <summary>
    /// The start-up: each step needs the ones before it. A step that fails shows its message and
    /// raises the error popup, and its exception ends the start there (each step runs nested in
    /// this coroutine).
    /// </summary>
    private IEnumerator Start()
    {
        LoadingScene = true;
        // One frame, so that every object of the scene has run its Start.
        yield return null;
        if (loadingScreenFade != null)
        {
            loadingScreenFade.FadeIn();
        }

        Properties properties = Properties.instance;
        Debug.Log("Server: " + CommunicationUtils.ServerAddress);

        GameSettingsManager gameSettings = GameSettingsManager.Instance;
        if (string.IsNullOrEmpty(gameSettings.getGameSettingsUrl))
        {
            gameSettings.getGameSettingsUrl = properties.urls.client.getGameSettings;
        }
        yield return gameSettings.Load();

        RoomPropertiesManager roomProperties = RoomPropertiesManager.Instance;
        if (string.IsNullOrEmpty(roomProperties.getRoomPropertiesUrl))
        {
            roomProperties.getRoomPropertiesUrl = properties.urls.client.getRoomProperties;
        }
        yield return roomProperties.Load();

        // The texts are read once, before the first window shows one.
        LocalizationController.instance.Exists(string.Empty);

        // The level editor's scene has no player: the editor works on its own ship, a new one to begin with.
        if (LevelEditorUi.Instance != null)
        {
            CurrentScene = global::Scene.LEVELEDITOR;
            Loaded = true;
            LevelEditorUi.Instance.NewClicked();
            if (loadingScreenFade != null)
            {
                loadingScreenFade.FadeOut();
            }
            LoadingScene = false;
            yield break;
        }

        yield return PlayerDataManager.Instance.SyncWithServer();
        CommonUi.Instance.Init();
        PlayerAvatar.Instance.UpdatePlayerInfos();
        PremiumShopMenu.Instance.SyncSpecialOffers();
        GachaUi.Instance.Init();

        if (PlayerShip == null)
        {
            throw new TitanException("The scene has no player ship", TitanErrorCode.UNKNOWN);
        }
        // The build menu counts the rooms still to build as soon as the ship is loaded.
        BuildUi.Instance.Init();
        // The fight's HUD is made once; the rooms' fight floaters read its health bar sprites.
        fightUi.Init();
        // The level editor's test fight (LevelEditorUi.FightClicked): the two ships it wrote fight; the flag is read once.
        // Without both ships (the editor could not fetch one), the start goes on as usual.
        TextAsset enemy = null;
        if (PlayerPrefs.GetString("EditorFight") == "true")
        {
            PlayerPrefs.DeleteKey("EditorFight");
            PlayerPrefs.Save();
            enemy = ResourceLoader.Instance.Load<TextAsset>("EditorShips/EditorEnemyShip");
        }
        if (enemy != null && ResourceLoader.Instance.Load<TextAsset>("EditorShips/EditorPlayerShip") != null)
        {
            PlayerShip.LoadLocal("EditorShips/EditorPlayerShip");
            Loaded = true;
            GoToBuildSceneAfterBattle = true;
            yield return SwitchToFightSceneRoutine(JsonConvert.DeserializeObject<ShipData>(enemy.text));
            yield break;
        }
        yield return PlayerShip.LoadNetwork();

        Loaded = true;
        SwitchToBuildScene();
        StartCoroutine(Tutorials.StartAfterLoad());
    }

    private void OnApplicationQuit()
    {
        ApplicationQuittingOrReloading = true;
    }

    public void SwitchToBuildScene()
    {
        StartCoroutine(SwitchToBuildSceneRoutine());
    }

    /// <summary>
    /// Fades to black, sets the player's ship up for building in the build view and fades back.
    /// </summary>
    private IEnumerator SwitchToBuildSceneRoutine()
    {
        LoadingScene = true;
        if (MusicManager.Instance != null)
        {
            MusicManager.Instance.PlayTransitionSound(global::Scene.BUILD);
        }
        if (loadingScreenFade != null && CurrentScene != global::Scene.STARTUP)
        {
            loadingScreenFade.FadeIn();
            yield return new WaitForSeconds(loadingScreenFade.fadeTime);
        }
        if (CommonUi.Instance != null)
        {
            CommonUi.Instance.CloseAllOverlays();
        }
        LeaveCurrentView();
        foreach (GameObject hidden in hiddenBuildUi)
        {
            hidden.SetActive(true);
        }
        hiddenBuildUi.Clear();

        SceneContainer = buildSceneContainer;
        SceneContainer.SetActive(true);
        EnemyShip = null;
        IsScoutingFriend = false;
        CurrentScene = global::Scene.BUILD;

        PlayerShip.gameObject.SetActive(true);
        PlayerShip.SetupForScene();
        PlayerShip.BuildShip.Init();
        BuildUi.Instance.Show();
        PlaceCamera(global::Scene.BUILD, PlayerShip.transform.position);
        if (ResourcesPanel.Instance != null)
        {
            ResourcesPanel.Instance.UpdateResources();
        }
        if (AllianceButtons.Instance != null)
        {
            AllianceButtons.Instance.UpdateButtons();
        }
        if (MusicManager.Instance != null)
        {
            MusicManager.Instance.SwitchToScene(global::Scene.BUILD);
        }

        if (loadingScreenFade != null)
        {
            loadingScreenFade.FadeOut();
        }
        LoadingScene = false;
    }

    public void SwitchToGachaScene()
    {
        StartCoroutine(SwitchToGachaSceneRoutine());
    }

    /// <summary>
    /// Fades to black, puts the build view away and shows the gacha view.
    /// </summary>
    private IEnumerator SwitchToGachaSceneRoutine()
    {
        LoadingScene = true;
        if (loadingScreenFade != null)
        {
            loadingScreenFade.FadeIn();
            yield return new WaitForSeconds(loadingScreenFade.fadeTime);
        }
        CommonUi.Instance.CloseAllOverlays();
        if (SceneContainer != null)
        {
            SceneContainer.SetActive(false);
        }
        PlayerShip.gameObject.SetActive(false);
        CurrentScene = global::Scene.GACHA;
        GachaUi.Instance.Show();
        if (MusicManager.Instance != null)
        {
            MusicManager.Instance.SwitchToScene(global::Scene.GACHA);
        }
        if (loadingScreenFade != null)
        {
            loadingScreenFade.FadeOut();
        }
        LoadingScene = false;
    }

    /// <summary>
    /// Goes straight into a fight against the given ship (the tutorial's first fight).
    /// </summary>
    public void SwitchToFightScene(ShipData tutoShipData)
    {
        StartCoroutine(SwitchToFightSceneRoutine(tutoShipData));
    }

    public void SwitchToStarmapScene(bool victory)
    {
        StartCoroutine(SwitchToStarmapSceneRoutine());
    }

    /// <summary>
    /// Fades to black, puts the fight or the base away, loads the star map and shows its
    /// locations.
    /// </summary>
    private IEnumerator SwitchToStarmapSceneRoutine()
    {
        LoadingScene = true;
        if (MusicManager.Instance != null)
        {
            MusicManager.Instance.PlayTransitionSound(global::Scene.STARMAP);
        }
        if (loadingScreenFade != null)
        {
            loadingScreenFade.FadeIn();
            yield return new WaitForSeconds(loadingScreenFade.fadeTime);
        }
        LeaveCurrentView();
        CurrentScene = global::Scene.STARMAP;
        SceneContainer = buildSceneContainer;
        PlayerShip.SetupForScene();

        yield return StarmapManager.Instance.Load();
        starmapUi.Show();
        if (MusicManager.Instance != null)
        {
            MusicManager.Instance.SwitchToScene(global::Scene.STARMAP);
        }
        if (loadingScreenFade != null)
        {
            loadingScreenFade.FadeOut();
        }
        LoadingScene = false;
    }

    /// <summary>
    /// Sets the camera rig at once where the scene starts: the first default position of the
    /// scene's entry in CameraControl.sceneParameters (the last one, as the tutorial reads them),
    /// or the given position where the scene has none.
    /// </summary>
    private static void PlaceCamera(global::Scene scene, Vector3 position)
    {
        if (CameraControl.Instance == null)
        {
            return;
        }
        var parameters = CameraControl.Instance.sceneParameters;
        for (int i = 0; i < parameters.scenes.Length; i++)
        {
            if (parameters.scenes[i] == scene)
            {
                position = parameters.sceneParameters[i].defaultPositions[0];
            }
        }
        CameraControl.Instance.transform.position = position;
        CameraControl.Instance.CenterOnPos(position);
    }

    /// <summary>
    /// Loads the enemy ship of CurrentLocation's encounter and sets the fight up against it.
    /// </summary>
    private IEnumerator StartFightRoutine()
    {
        LoadingScene = true;
        ShipData enemyData = null;
        yield return LoadOtherShipRoutine(CurrentLocation.encounter.shipId, "Failed to load the enemy ship", data => enemyData = data);
        yield return SwitchToFightSceneRoutine(enemyData);
        FightHeroSelectionUI.Instance.Show();
    }

    /// <summary>
    /// Loads another player's ship (getOtherShip) and hands its data on; a failed request tells the
    /// player, ends the loading and throws.
    /// </summary>
    private IEnumerator LoadOtherShipRoutine(string shipId, string failure, Action<ShipData> loaded)
    {
        TitanWWW request = new TitanWWW(string.Format(Properties.instance.urls.client.getOtherShip, shipId));
        yield return CommunicationUtils.Instance.WaitForRequest(request);
        if (!request.answer.isSuccess)
        {
            LoadingScene = false;
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Load_EnemyShip"));
            throw new TitanException(failure, request.answer.statusCode);
        }
        loaded(JsonConvert.DeserializeObject<ShipData>(request.answer.text));
    }

    /// <summary>
    /// Fades to black and sets both ships up for the fight: rooms, crew, shields, the enemy's AI
    /// and the fight's HUD; the preparation countdown starts.
    /// </summary>
    private IEnumerator SwitchToFightSceneRoutine(ShipData enemyData)
    {
        LoadingScene = true;
        if (MusicManager.Instance != null)
        {
            MusicManager.Instance.PlayTransitionSound(global::Scene.FIGHT);
        }
        if (loadingScreenFade != null)
        {
            loadingScreenFade.FadeIn();
            yield return new WaitForSeconds(loadingScreenFade.fadeTime);
        }
        LeaveCurrentView();
        CurrentScene = global::Scene.FIGHT;
        SceneContainer = buildSceneContainer;
        // The scout view hides the player's ship.
        PlayerShip.gameObject.SetActive(true);

        enemyShip.isPlayer = false;
        enemyShip.otherShip = PlayerShip;
        PlayerShip.otherShip = enemyShip;
        enemyShip.gameObject.SetActive(true);
        // The ship's Start, which it needs before Load, runs before the next frame.
        yield return null;
        EnemyShip = enemyShip;
        enemyShip.LoadFromData(enemyData);

        fightController.gameObject.SetActive(true);
        fightController.Prepare();
        PlayerShip.SetupForScene();
        EnemyShip.SetupForScene();
        PlayerShip.FightShip.Init();
        EnemyShip.FightShip.Init();
        // Both ships' rooms charge from nothing in the battle, whatever the base's walking crew added.
        PlayerShip.FightShip.SetChargeTime();
        EnemyShip.FightShip.SetChargeTime();

        fightUi.SetEnabled(true);
        fightUi.BuildFightUi();
        PlaceCamera(global::Scene.FIGHT, (PlayerShip.transform.position + EnemyShip.transform.position) / 2f);
        if (MusicManager.Instance != null)
        {
            MusicManager.Instance.SwitchToScene(global::Scene.FIGHT);
        }
        if (loadingScreenFade != null)
        {
            loadingScreenFade.FadeOut();
        }
        LoadingScene = false;
    }

    /// <summary>
    /// Puts away what the current view shows: its windows, the base's interface, the star map,
    /// the fight's HUD and the enemy ship.
    /// </summary>
    private void LeaveCurrentView()
    {
        if (CommonUi.Instance != null)
        {
            CommonUi.Instance.CloseAllOverlays();
        }
        Time.timeScale = 1f;
        // The base's interface keeps its premium confirmation, which fights use too.
        foreach (Transform child in BuildUi.Instance.transform)
        {
            if (child.gameObject.activeSelf && child.gameObject != BuildUi.Instance.confirmPremiumPanel.gameObject)
            {
                child.gameObject.SetActive(false);
                hiddenBuildUi.Add(child.gameObject);
            }
        }
        if (starmapUi != null)
        {
            starmapUi.Hide();
        }
        if (fightUi.gameObject.activeSelf)
        {
            fightUi.SetEnabled(false);
        }
        fightController.gameObject.SetActive(false);
        if (enemyShip != null)
        {
            enemyShip.gameObject.SetActive(false);
        }
        EnemyShip = null;
    }

    /// <summary>
    /// Shows the map of CurrentExpeditionId. onward is true where the player goes on into the
    /// expedition (entering it from its window, or after a battle won there) and false where they
    /// turn back to its map (a battle lost or left before it began): going on from a battle means
    /// that its stage was won, and only then a chest waits.
    /// </summary>
    public void SwitchToExpeditionScene(bool onward)
    {
        StartCoroutine(SwitchToExpeditionSceneRoutine(onward && CurrentScene == global::Scene.FIGHT));
    }

    /// <summary>
    /// Fades to black, puts the base away and shows the map of CurrentExpeditionId (its
    /// controller builds it on enable); after a stage won the chest it won waits to be opened.
    /// </summary>
    private IEnumerator SwitchToExpeditionSceneRoutine(bool stageWon)
    {
        LoadingScene = true;
        if (MusicManager.Instance != null)
        {
            MusicManager.Instance.PlayTransitionSound(global::Scene.EXPEDITION);
        }
        if (loadingScreenFade != null)
        {
            loadingScreenFade.FadeIn();
            yield return new WaitForSeconds(loadingScreenFade.fadeTime);
        }
        LeaveCurrentView();
        buildSceneContainer.SetActive(false);
        BuildUi.Instance.WorldInput.enabled = false;
        PlayerShip.gameObject.SetActive(false);
        CurrentScene = global::Scene.EXPEDITION;
        SceneContainer = expeditionUi.transform.Find("SceneContainer").gameObject;
        expeditionUi.gameObject.SetActive(false);
        expeditionUi.gameObject.SetActive(true);
        if (stageWon)
        {
            expeditionUi.ShowChestWindow();
        }
        if (MusicManager.Instance != null)
        {
            MusicManager.Instance.SwitchToScene(global::Scene.EXPEDITION);
        }
        if (loadingScreenFade != null)
        {
            loadingScreenFade.FadeOut();
        }
        LoadingScene = false;
    }

    /// <summary>
    /// Loads the other player's ship into the scout view. isFriend shows that ship's heroes.
    /// </summary>
    public void ScoutPlayer(string shipId, string name, int level, bool isFriend, int power, bool attackable = false)
    {
        StartCoroutine(ScoutPlayerRoutine(shipId, name, level, isFriend, power, attackable));
    }

    /// <summary>
    /// Loads the other ship, fades to black and shows it alone in the scout view under the scout
    /// screen (FightHeroSelectionUI): its owner, the way back to the base and, when attackable, the
    /// attack on CurrentLocation.
    /// </summary>
    private IEnumerator ScoutPlayerRoutine(string shipId, string name, int level, bool isFriend, int power, bool attackable)
    {
        LoadingScene = true;
        ShipData shipData = null;
        yield return LoadOtherShipRoutine(shipId, "Failed to load the scouted ship", data => shipData = data);
        if (loadingScreenFade != null)
        {
            loadingScreenFade.FadeIn();
            yield return new WaitForSeconds(loadingScreenFade.fadeTime);
        }
        LeaveCurrentView();
        // The ship's colours are chosen while it loads.
        IsScoutingFriend = isFriend;
        CurrentScene = global::Scene.SCOUT;
        SceneContainer = buildSceneContainer;
        PlayerShip.gameObject.SetActive(false);

        enemyShip.isPlayer = false;
        enemyShip.otherShip = PlayerShip;
        enemyShip.gameObject.SetActive(true);
        // The ship's Start, which it needs before Load, runs before the next frame.
        yield return null;
        EnemyShip = enemyShip;
        enemyShip.LoadFromData(shipData);
        EnemyShip.SetupForScene();

        CommonUi.Instance.SwitchOverlay(FightHeroSelectionUI.Instance.gameObject);
        FightHeroSelectionUI.Instance.ShowScout(name, level, power, attackable);
        if (CameraControl.Instance != null)
        {
            CameraControl.Instance.CenterOnPos(EnemyShip.transform.position);
        }
        if (loadingScreenFade != null)
        {
            loadingScreenFade.FadeOut();
        }
        LoadingScene = false;
    }

    /// <summary>
    /// Starts the fight against CurrentLocation's encounter.
    /// </summary>
    public void StartFight()
    {
        StartCoroutine(StartFightRoutine());
    }

    /// <summary>
    /// Pays a mega bomb: an owned charge if there is one, else its gems.
    /// </summary>
    public void StartMegaBomb()
    {
        PayPremiumAbility(PremiumAbilityButton.PremiumAbilityType.MEGABOMB);
    }

    /// <summary>
    /// Pays a thermal beam: an owned charge if there is one, else its gems.
    /// </summary>
    public void StartThermalBeam()
    {
        PayPremiumAbility(PremiumAbilityButton.PremiumAbilityType.THERMALBEAM);
    }

    private void PayPremiumAbility(PremiumAbilityButton.PremiumAbilityType type)
    {
        PlayerDataManager player = PlayerDataManager.Instance;
        if (type == PremiumAbilityButton.PremiumAbilityType.MEGABOMB && player.MegaBombCharges > 0)
        {
            player.MegaBombCharges--;
        }
        else if (type == PremiumAbilityButton.PremiumAbilityType.THERMALBEAM && player.ThermalBeamCharges > 0)
        {
            player.ThermalBeamCharges--;
        }
        else
        {
            PremiumAbility ability = GameSettingsManager.Instance.GameSettings.GetPremiumAbilities().Find(pair => pair.Key == type).Value[PlayerShip.Bridge.data.upgradeLevel];
            player.Premium -= ability.cost;
        }
        if (ResourcesPanel.Instance != null)
        {
            ResourcesPanel.Instance.UpdateResources();
        }
    }

    /// <summary>
    /// Gems spent on a weapon room: the player's running special offer, if any, is shown over the open window.
    /// </summary>
    public void TriggerSpecialOfferEvent()
    {
        SpecialOffer offer = PlayerDataManager.Instance.SpecialOffer;
        if (offer != null && offer.startDate.ToUniversalTime().AddSeconds(offer.duration) >= TitanTime.TitanUtcNow())
        {
            SpecialOfferWindow.Instance.UpdateUI(offer);
            CommonUi.Instance.SwitchOverlay(SpecialOfferWindow.Instance.gameObject, true);
        }
    }

    /// <summary>
    /// Starts the game anew with what the prefs hold now: this object goes and the scene loads again, its start-up
    /// with it.
    /// </summary>
    public void ReloadApplication()
    {
        ApplicationQuittingOrReloading = true;
        Destroy(gameObject);
        UnityEngine.SceneManagement.SceneManager.LoadScene("Common");
    }

    /// <summary>
    /// The device has no mail client: the log stays in the console.
    /// </summary>
    public void SendLogsByMail()
    {
        Debug.Log("No mail client on this device: the log stays in the console");
    }
}
