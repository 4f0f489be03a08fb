using System;
using System.Collections;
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

    /// <summary>
    /// The build view's world root, with the children "RampPosition" and "BackgroundLocator".
    /// </summary>
    public GameObject buildSceneContainer;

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

        yield return PlayerDataManager.Instance.SyncWithServer();
        CommonUi.Instance.Init();
        GachaUi.Instance.Init();

        if (PlayerShip == null)
        {
            throw new TitanException("The scene has no player ship", -1);
        }
        // The build menu counts the rooms still to build as soon as the ship is loaded.
        BuildUi.Instance.Init();
        // The fight's HUD is made once; the rooms' fight floaters read its health bar sprites.
        fightUi.Init();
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

        SceneContainer = buildSceneContainer;
        SceneContainer.SetActive(true);
        EnemyShip = null;
        IsScoutingFriend = false;
        CurrentScene = global::Scene.BUILD;

        PlayerShip.gameObject.SetActive(true);
        PlayerShip.SetupForScene();
        PlayerShip.BuildShip.Init();
        BuildUi.Instance.Show();
        if (CameraControl.Instance != null)
        {
            CameraControl.Instance.CenterOnPos(PlayerShip.transform.position);
        }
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

    public void SwitchToFightScene(ShipData tutoShipData)
    {
        throw new NotImplementedException();
    }

    public void SwitchToStarmapScene(bool victory)
    {
        throw new NotImplementedException();
    }

    public void SwitchToExpeditionScene(bool victory)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Loads the other player's ship into the scout view. isFriend shows that ship's heroes.
    /// </summary>
    public void ScoutPlayer(string shipId, string name, int level, bool isFriend, int power, bool attackable = false)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Starts the fight against CurrentLocation's encounter.
    /// </summary>
    public void StartFight()
    {
        throw new NotImplementedException();
    }

    public void StartMegaBomb()
    {
        throw new NotImplementedException();
    }

    public void StartThermalBeam()
    {
        throw new NotImplementedException();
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
