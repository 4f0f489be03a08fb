/*
 * Runs the player ship's build scene. It places the ship at the ramp and keeps hero and patroller
 * crews under one child container. It collects resources from cargo containers and production
 * rooms by granting them locally first and then replacing the totals with the server's answer. It
 * also tints a per-tile build grid and instantly finishes upgrades with premium currency. Init
 * must run before any crew method, because it creates the container, pathfinder and hero list.
 * SetupBuildGrid must run before ColorBuildGrid or CleanBuildGrid, because it creates the tile
 * dictionary. OnEnable and OnDisable rebuild and destroy the heroes as build mode is toggled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// Needs a Ship component on the same GameObject. Awake fetches it, so Ship is null before Awake
/// has run.
/// </summary>
public class BuildShip : MonoBehaviour
{
    /// <summary>
    /// Applied to every tile that the selected room does not cover, and to all tiles by
    /// CleanBuildGrid.
    /// </summary>
    public Material buildGridBlankMaterial;
    /// <summary>
    /// Applied to tiles under the selected room when ColorBuildGrid is told the position is not
    /// valid.
    /// </summary>
    public Material buildGridInvalidMaterial;
    /// <summary>
    /// Cloned once per occupied ship tile in SetupBuildGrid. The first Renderer in its children,
    /// inactive ones included, is the one whose material gets swapped.
    /// </summary>
    public GameObject buildGridTilePrefab;
    /// <summary>
    /// Applied to tiles under the selected room when ColorBuildGrid is told the position is valid.
    /// </summary>
    public Material buildGridValidMaterial;

    /// <summary>
    /// Pooled particle prefabs. Init preloads three of each, and collection plays one at the
    /// source, returning it to the pool after its particle duration.
    /// </summary>
    public GameObject coinCollectEffectPrefab;
    public GameObject titaniumCollectEffectPrefab;
    public GameObject uraniumCollectEffectPrefab;
    /// <summary>
    /// Colour of the floating number that shows how much was collected, picked by resource type.
    /// </summary>
    public Color coinCollectionTextColor;
    public Color titaniumCollectionTextColor;
    public Color uraniumCollectionTextColor;

    /// <summary>
    /// Passed unchanged to CommonUi.MakeFloatingText for every collection.
    /// </summary>
    public Vector3 floatingTextSpeed;
    public int floatingTextFontSize;

    /// <summary>
    /// Keyed by grid coordinate, holding only the tiles where Ship.Tiles is true. It stays null
    /// until SetupBuildGrid runs.
    /// </summary>
    private Dictionary<IntVector2, Renderer> buildTiles;

    /// <summary>
    /// UpdateCargo skips any of the three cargo references that is null; Init assigns only this
    /// one.
    /// </summary>
    private Cargo cargoCoins;
    private Cargo cargoTitanium;
    private Cargo cargoUranium;
    /// <summary>
    /// Shared by every hero and patroller. It is created once in Init, and UpdateCrewheroes treats
    /// its absence as "Init has not run yet".
    /// </summary>
    private CrewPathfinder crewPathfinder;

    private CrewManager crewManager;
    /// <summary>
    /// Rebuilt from scratch by UpdateCrewheroes, and emptied when build mode is disabled.
    /// </summary>
    public List<CrewHero> crewHeroes;
    private List<CrewPatroller> crewPatrollers;
    /// <summary>
    /// Index handed to the next patroller. It cycles 1, 2, 3, 1 and is reset to 1 on every Init.
    /// </summary>
    private int patrollerIndex;
    /// <summary>
    /// Keeps repeated Init calls from spawning a second set of patrollers.
    /// </summary>
    private bool crewPatrollersInitialised;

    public Ship Ship { get; private set; }
    public Transform BuildGridContainer { get; private set; }
    public List<Room> ProductionModuleTouchedRooms { get; private set; }

    // Persistent container for crews
    private GameObject CrewContainer { get; set; }

    /// <summary>
    /// Writable from outside but readable only here. While it is set, Init and OnEnable start the
    /// delayed finish effect, which then clears it.
    /// </summary>
    public Room NewlyUpgradedRoom { private get; set; }

    void Awake()
    {
        Ship = GetComponent<Ship>();
        ProductionModuleTouchedRooms = new List<Room>();
    }

    /// <summary>
    /// Returns null both when no room is at the position and when the room has no BuildRoom
    /// component.
    /// </summary>
    public BuildRoom GetBuildRoomAtPosition(Vector3 worldPosition)
    {
        Room room = Ship.GetRoomAtPosition(worldPosition);
        return room != null ? room.GetComponent<BuildRoom>() : null;
    }

    /// <summary>
    /// Refreshes each cargo that has been assigned and ignores the others.
    /// </summary>
    public void UpdateCargo()
    {
        if (cargoCoins != null)
        {
            cargoCoins.UpdateCargo();
        }

        if (cargoTitanium != null)
        {
            cargoTitanium.UpdateCargo();
        }

        if (cargoUranium != null)
        {
            cargoUranium.UpdateCargo();
        }
    }

    /// <summary>
    ///     Initialise and position the ship
    /// </summary>
    public void Init()
    {
        // Finds the coin cargo by its scene object name. This lookup and the pool preloads below
        // run for both player and non-player ships.
        cargoCoins = GameObject.Find("CargoContainerCoins").GetComponent<Cargo>();
        cargoCoins.Init(Ship);
        ObjectPoolManager.Instance.PreloadPool(coinCollectEffectPrefab, 3, true);
        ObjectPoolManager.Instance.PreloadPool(titaniumCollectEffectPrefab, 3, true);
        ObjectPoolManager.Instance.PreloadPool(uraniumCollectEffectPrefab, 3, true);

        // A non-player ship stops here: it gets no positioning, no crew and no patrollers.
        if (!Ship.isPlayer)
        {
            return;
        }

        // Position the ship
        float rampZ = SceneController.Instance.SceneContainer.transform.Find("RampPosition").position.z;
        // The z position is ramp z plus half the floor length, rounded to a whole unit. For
        // example, a ramp at 10.3 and a 20-long floor give round(20.3) = 20.
        float shipLength = Ship.FloorBounds.size.z;
        transform.position = new Vector3(0f, 0f, Mathf.Round(rampZ + shipLength / 2f));

        // Update module floaters
        foreach (Room room in Ship.Rooms)
        {
            // Floaters are refreshed after the move so they match the new transform.
            room.UpdateFloaterPosition(true, true);
        }

        // Init hero/bot crew container
        if (CrewContainer == null)
        {
            // The container, pathfinder, crew manager and hero list are created only on the first
            // Init; later calls reuse them.
            var container = new GameObject();
            container.name = "Crew Container Build Scene";
            CrewContainer = container;
            CrewContainer.transform.parent = transform;
            CrewContainer.transform.position = transform.position;

            // Must exist before UpdateCrewheroes below, which returns early while it is null and
            // hands it to every hero.
            crewPathfinder = new CrewPathfinder(Ship);

            crewManager = CrewContainer.AddComponent<CrewManager>();
            crewManager.Init(Ship);

            crewHeroes = new List<CrewHero>();

            // Called before the heroes are spawned, just as UnfreezeCrew calls it before crews
            // pick destinations.
            crewPathfinder.MustUpdate();

            UpdateCrewheroes();
        }

        // Reactivated on every Init because OnDisable deactivates it.
        CrewContainer.SetActive(true);

        if (NewlyUpgradedRoom != null)
        {
            StartCoroutine(DisplayBelatedFinishUpgradeEffect());
        }

        // Reset even when no new patrollers are added, so the count starts at 1 again.
        patrollerIndex = 1;
        if (!crewPatrollersInitialised)
        {
            crewPatrollers = new List<CrewPatroller>();
            // Integer division means bridge level 5 gives 2 patrollers (indices 1 and 2), and
            // level 1 gives none.
            for (int i = 0; i < Ship.ShipController.BridgeData.upgradeLevel / 2; i++)
            {
                AddPatroller();          
            }
            crewPatrollersInitialised = true;
        }
    }

    /// <summary>
    /// Repeats only Init's placement and floater step, using the same formula, and leaves the crew
    /// alone.
    /// </summary>
    public void RepositionShip()
    {
        // Position the ship
        float rampZ = SceneController.Instance.SceneContainer.transform.Find("RampPosition").position.z;
        float shipLength = Ship.FloorBounds.size.z;
        transform.position = new Vector3(0f, 0f, Mathf.Round(rampZ + shipLength / 2f));

        // Update module floaters
        foreach (Room room in Ship.Rooms)
        {
            room.UpdateFloaterPosition(true, true);
        }
    }


    /// <summary>
    /// Destroys the GameObjects of non-null heroes and empties the list. Unity's Destroy takes
    /// effect at the end of the frame. Callers reach this only after Init has created the list.
    /// </summary>
    private void DestroyAllCrewHeroes()
    {
        foreach (var crew in crewHeroes)
        {
            if (crew != null)
            {
                Destroy(crew.gameObject);
            }
        }

        if (crewHeroes != null)
        {
            crewHeroes.Clear();
        }
    }

    /// <summary>
    /// Replaces the whole hero list with one CrewHero per active hero from Ship.GetActiveHeroes, so
    /// heroes who died or were swapped out disappear.
    /// </summary>
    public void UpdateCrewheroes()
    {
        // Before Init has made the crew's pathfinder there is no crew to refresh.
        if (crewPathfinder == null)
        {
            return;
        }
        DestroyAllCrewHeroes();

        for (int i = 0; i < Ship.GetActiveHeroes().Count; i++)
        {
            Hero activeHero = Ship.GetActiveHeroes()[i];
            // A null slot is logged and skipped, so the remaining heroes still spawn.
            if (activeHero == null)
            {
                Debug.LogWarning("Player data contains empty activeHeroes data");
                continue;
            }
            AddHero(activeHero);
        }
    }

    /// <summary>
    /// Each hero is parented to CrewContainer, so it is shown and hidden together with the
    /// container. It also shares the single pathfinder.
    /// </summary>
    private void AddHero(Hero hero)
    {
        CrewHero crew = Instantiate(Properties.instance.crewHero);
        crew.Init(Ship, crewPathfinder, hero);
        crew.transform.SetParent(CrewContainer.transform);
        crew.enabled = true;
        crewHeroes.Add(crew);
    }



    // Bot-crew initialisation
    private void AddPatroller()
    {
        // Each patroller gets the current patrollerIndex before it advances. Four patrollers would
        // get 1, 2, 3, 1.
        CrewPatroller crew = Instantiate(Properties.instance.crewPatroller);
        crew.Init(Ship, crewPathfinder, patrollerIndex);
        crew.transform.SetParent(CrewContainer.transform);
        crew.enabled = true;
        crewPatrollers.Add(crew);
        if (++patrollerIndex > 3)
        {
            patrollerIndex = 1;
        }
    }



    /// <summary>
    /// On the first enable before Init, CrewContainer is null and nothing happens here.
    /// </summary>
    void OnEnable()
    {
        if (CrewContainer != null)
        {
            // Refresh crew if someone died while build mode is disabled
            UpdateCrewheroes();
            CrewContainer.SetActive(true);
        }

        // Init and OnEnable can both start the coroutine for the same room. The first one to
        // finish its wait clears NewlyUpgradedRoom, so the second stops at its null check and the
        // effects play once.
        if (NewlyUpgradedRoom != null)
        {
            NewlyUpgradedRoom.UpdateModel();
            StartCoroutine(DisplayBelatedFinishUpgradeEffect());
        }
    }

    /// <summary>
    /// Waits half a second, then plays the finish sound, the XP effect, the first-room dialog check
    /// and the analytics event for the room, and finally clears it.
    /// </summary>
    private IEnumerator DisplayBelatedFinishUpgradeEffect()
    {
        yield return new WaitForSeconds(.5f);

        // The room may already have been handled by another run of this coroutine during the wait.
        if (NewlyUpgradedRoom == null)
        {
            yield break;
        }

        NewlyUpgradedRoom.BuildRoom.PlayFinishSound();
        NewlyUpgradedRoom.BuildRoom.PlayXpEffect();
        PlayRoomDialogIfNeeded(NewlyUpgradedRoom.data.roomType);
        Analytics.EventRoomNormalFinish(NewlyUpgradedRoom.data.upgradeLevel, NewlyUpgradedRoom.data.roomType, NewlyUpgradedRoom.data.roomId);
        NewlyUpgradedRoom = null;
    }

    /// <summary>
    /// Heroes are destroyed and rebuilt on the next enable. Patrollers are kept and only hidden
    /// along with the container.
    /// </summary>
    void OnDisable()
    {
        if (CrewContainer != null)
        {
            DestroyAllCrewHeroes();
            CrewContainer.SetActive(false);
        }
    }


    /// <summary>
    /// Queues five 25 ms tweens with delays of 0, 25, 50, 75 and 100 ms. Four jump to random points
    /// within 0.15 of the start, and the last returns to the start, so the shake lasts about 125
    /// ms.
    /// </summary>
    private static void ShakeFloater(GameObject floater)
    {
        Vector3 origin = floater.transform.localPosition;
        LeanTween.moveLocal(floater, origin + (UnityEngine.Random.onUnitSphere * 0.15f), .025f);
        LeanTween.moveLocal(floater, origin + (UnityEngine.Random.onUnitSphere * 0.15f), .025f).setDelay(.025f);
        LeanTween.moveLocal(floater, origin + (UnityEngine.Random.onUnitSphere * 0.15f), .025f).setDelay(.050f);
        LeanTween.moveLocal(floater, origin + (UnityEngine.Random.onUnitSphere * 0.15f), .025f).setDelay(.075f);
        LeanTween.moveLocal(floater, origin, .025f).setDelay(.100f);
    }

    /// <summary>
    /// Returns true only when something was collected. Resources are granted locally right away,
    /// and CollectOnServer later overwrites all three totals with the server's numbers.
    /// </summary>
    public bool CollectFrom(Cargo cargo)
    {
        // A cargo holding less than one unit has nothing to collect.
        if (cargo.resources < 1)
        {
            return false;
        }

        int totalStorage;
        int currentResource;
        Color textColor;

        // Each cargo type maps to the player's current amount, the capacity of its storage room
        // type and a text colour. Any other type throws.
        switch (cargo.type)
        {
            case Cargo.CargoType.TITANIUM:
                currentResource = PlayerDataManager.Instance.Titanium;
                totalStorage = GetTotalStorageCapacity(RoomType.TITANIUM_STORAGE);
                textColor = titaniumCollectionTextColor;
                break;
            case Cargo.CargoType.URANIUM:
                currentResource = PlayerDataManager.Instance.Uranium;
                totalStorage = GetTotalStorageCapacity(RoomType.URANIUM_STORAGE);
                textColor = uraniumCollectionTextColor;
                break;
            case Cargo.CargoType.COINS:
                currentResource = PlayerDataManager.Instance.Coins;
                totalStorage = GetTotalStorageCapacity(RoomType.VAULT);
                textColor = coinCollectionTextColor;
                break;
            default:
                throw new TitanException("Unknown cargo type : " + cargo.type);
        }

        // With storage full, the warning dialog plays only the first time ever, tracked by a
        // PlayerPrefs flag. The floater shakes either way.
        if (currentResource >= totalStorage)
        {
            string displayed = PlayerPrefs.GetString("DialogStorageFullPlayed", "false");
            if (displayed == "false")
            {
                DialogController.Instance.PlayDialog("DIALOG_STORAGE_FULL_WARNING", Properties.instance.characters.luna);
                PlayerPrefs.SetString("DialogStorageFullPlayed", "true");
            }

            ShakeFloater(cargo.ResourceFloater);
            return false;
        }

        // The amount is capped by free space. Cargo of 500 with capacity 1000 and 800 held gives
        // min(500, 200) = 200, and 300 stays in the cargo.
        int deltaResource = Mathf.FloorToInt(Mathf.Min(cargo.resources, totalStorage - currentResource));
        if (deltaResource <= 0)
        {
            return false;
        }

        // Floating text
        CommonUi.Instance.MakeFloatingText(cargo.transform.position, deltaResource.ToString(), textColor, floatingTextSpeed, floatingTextFontSize, false, false);

        // Update room label
        cargo.resources -= deltaResource;

        // Give resources to player
        CurrencyBag winnings = new CurrencyBag
        {
            coins = cargo.type == Cargo.CargoType.COINS ? deltaResource : 0,
            titanium = cargo.type == Cargo.CargoType.TITANIUM ? deltaResource : 0,
            uranium = cargo.type == Cargo.CargoType.URANIUM ? deltaResource : 0,
        };
        // A local grant that happens before the server has answered.
        PlayerDataManager.Instance.WinResourcesLocal(winnings, CurrencySource.LOCATION_CONTRIBUTION, false);

        cargo.UpdateResourceFloater();

        // Update database
        StartCoroutine(CollectOnServer(cargo));

        // Do 3D fx
        cargo.PlayCollectionAnimation();
        // Besides choosing the effect, this second switch takes the collected amount off the
        // player's MapResources for that type.
        GameObject collectEffectPrefab;
        switch (cargo.type)
        {
            case Cargo.CargoType.TITANIUM:
                collectEffectPrefab = titaniumCollectEffectPrefab;
                PlayerDataManager.Instance.MapResources.titanium -= deltaResource;
                break;
            case Cargo.CargoType.URANIUM:
                collectEffectPrefab = uraniumCollectEffectPrefab;
                PlayerDataManager.Instance.MapResources.uranium -= deltaResource;
                break;
            case Cargo.CargoType.COINS:
                collectEffectPrefab = coinCollectEffectPrefab;
                PlayerDataManager.Instance.MapResources.coins -= deltaResource;
                break;
            default:
                throw new TitanException("Unknown cargo type");
        }

        // The effect is taken from the pool, played at the cargo, and handed back to the pool once
        // its particle duration has passed.
        GameObject effect = ObjectPoolManager.Instance.Get(collectEffectPrefab);
        effect.transform.position = cargo.transform.position;
        ParticleSystem effectParticleSystem = effect.GetComponent<ParticleSystem>();
        effectParticleSystem.Play();
        ObjectPoolManager.Instance.ResetDelayed(effect, effectParticleSystem.duration);

        // The "CARGO_FIRST_COLLECT" flag defaults to "true" (not yet played) and is set to "false"
        // after the dialog, the reverse of the storage-full flag.
        string played = PlayerPrefs.GetString("CARGO_FIRST_COLLECT", "true");
        if (played == "true")
        {
            DialogController.Instance.PlayDialog("DIALOG_CARGO_FIRST_COLLECT", Properties.instance.characters.luna);
            PlayerPrefs.SetString("CARGO_FIRST_COLLECT", "false");
        }

        return true;
    }

    /// <summary>
    /// Same flow as the cargo overload but for production rooms. It throws for a room that is not a
    /// production type, and it caps the amount by the same storage rule.
    /// </summary>
    public bool CollectFrom(Room productionSource)
    {
        if (!productionSource.data.roomType.IsResourceProduction())
        {
            throw new TitanException("Can only collect from production rooms");
        }

        if (productionSource.data.resources < 1)
        {
            return false;
        }

        int totalStorage;
        int currentResource;
        Color textColor;

        // The foundry fills titanium storage, the trade centre fills the coin vault and the
        // reactor fills uranium storage.
        switch (productionSource.data.roomType)
        {
            case RoomType.TITANIUM_FOUNDRY:
                totalStorage = GetTotalStorageCapacity(RoomType.TITANIUM_STORAGE);
                currentResource = PlayerDataManager.Instance.Titanium;
                textColor = titaniumCollectionTextColor;
                break;
            case RoomType.TRADE_CENTER:
                totalStorage = GetTotalStorageCapacity(RoomType.VAULT);
                currentResource = PlayerDataManager.Instance.Coins;
                textColor = coinCollectionTextColor;
                break;
            case RoomType.URANIUM_REACTOR:
                totalStorage = GetTotalStorageCapacity(RoomType.URANIUM_STORAGE);
                currentResource = PlayerDataManager.Instance.Uranium;
                textColor = uraniumCollectionTextColor;
                break;
            default:
                throw new TitanException("Unknown room production type");
        }

        if (currentResource >= totalStorage)
        {
            string displayed = PlayerPrefs.GetString("DialogStorageFullPlayed", "false");
            if (displayed == "false")
            {
                DialogController.Instance.PlayDialog("DIALOG_STORAGE_FULL_WARNING", Properties.instance.characters.luna);
                PlayerPrefs.SetString("DialogStorageFullPlayed", "true");
            }

            ShakeFloater(productionSource.WorldFloaterBuild);
            return false;
        }

        // Example: a reactor holding 120 with 50 free storage gives 50, and SetResources below
        // leaves 70 in the room.
        int deltaResource = Mathf.FloorToInt(Mathf.Min(productionSource.data.resources, totalStorage - currentResource));
        if (deltaResource <= 0)
        {
            return false;
        }

        // Floating text
        CommonUi.Instance.MakeFloatingText(productionSource.Center, deltaResource.ToString(), textColor, floatingTextSpeed, floatingTextFontSize, false, false);

        // Update room label
        productionSource.BuildRoom.SetResources(productionSource.data.resources - deltaResource);

        // Give resources to player
        CurrencyBag winnings = new CurrencyBag
        {
            coins = productionSource.data.roomType == RoomType.TRADE_CENTER ? deltaResource : 0,
            titanium = productionSource.data.roomType == RoomType.TITANIUM_FOUNDRY ? deltaResource : 0,
            uranium = productionSource.data.roomType == RoomType.URANIUM_REACTOR ? deltaResource : 0,
        };
        // Tagged COLLECT_RESOURCE, whereas cargo collection uses LOCATION_CONTRIBUTION.
        PlayerDataManager.Instance.WinResourcesLocal(winnings, CurrencySource.COLLECT_RESOURCE, false);

        productionSource.BuildRoom.UpdateResourceFloater();

        // Update database
        productionSource.requestPending = true;
        // requestPending is already true when the coroutine starts. CollectOnServer sets it again
        // and clears it on both success and failure.
        StartCoroutine(CollectOnServer(productionSource));


        // Do 3D fx
        GameObject collectEffectPrefab;
        switch (productionSource.data.roomType)
        {
            case RoomType.TITANIUM_FOUNDRY:
                collectEffectPrefab = titaniumCollectEffectPrefab;
                break;
            case RoomType.URANIUM_REACTOR:
                // Collecting from the reactor also updates the reactor-full notification.
                NotificationManager.Instance.SetUraniumReactorFullNotification();
                collectEffectPrefab = uraniumCollectEffectPrefab;
                break;
            case RoomType.TRADE_CENTER:
                collectEffectPrefab = coinCollectEffectPrefab;
                break;
            default:
                throw new TitanException("Unknown production source");
        }

        GameObject effect = ObjectPoolManager.Instance.Get(collectEffectPrefab);
        effect.transform.position = productionSource.Center;
        ParticleSystem effectParticleSystem = effect.GetComponent<ParticleSystem>();
        effectParticleSystem.Play();
        ObjectPoolManager.Instance.ResetDelayed(effect, effectParticleSystem.duration);

        productionSource.BuildRoom.PlayResourceCollectionSound();

        return true;
    }

    /// <summary>
    /// Sends the collect request for the room's resource. On success it applies the server's
    /// remaining amount and the player's three totals as absolute values.
    /// </summary>
    private IEnumerator CollectOnServer(Room room)
    {
        string resource = string.Empty;
        switch (room.data.roomType)
        {
            case RoomType.TITANIUM_FOUNDRY:
                resource = "titanium";
                break;
            case RoomType.URANIUM_REACTOR:
                resource = "uranium";
                break;
            case RoomType.TRADE_CENTER:
                resource = "coins";
                break;
        }

        room.requestPending = true;

        TitanWWW request = new TitanWWW(string.Format(Properties.instance.urls.client.rooms.collectResources, resource));
        // Blocks this coroutine until the request completes.
        yield return StartCoroutine(CommunicationUtils.Instance.WaitForRequest(request));

        // If something failed
        if (!request.answer.isSuccess)
        {
            // The local grant from CollectFrom is not undone here. Correction is left to
            // CheckConsistencyWithServer and SyncWithServer. The pending flag is cleared before
            // the throw ends the coroutine.
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_ResourceCollectionFail"));

            room.CheckConsistencyWithServer();
            StartCoroutine(PlayerDataManager.Instance.SyncWithServer());

            room.requestPending = false;
            throw new TitanException("Failed to collect on server for " + room.data, request.answer.statusCode);
        }

        // Apply changes
        CollectAnswer answer = JsonConvert.DeserializeObject<CollectAnswer>(request.answer.text);
        // The answer is applied as absolute values, so any optimistic local change is simply
        // replaced.
        room.BuildRoom.SetResources(answer.leftInRoom);
        PlayerDataManager.Instance.Titanium = answer.titanium;
        PlayerDataManager.Instance.Uranium = answer.uranium;
        PlayerDataManager.Instance.Coins = answer.coins;
        ResourcesPanel.Instance.UpdateResources(false);

        room.requestPending = false;
    }

    /// <summary>
    /// The cargo counterpart: there is no requestPending flag and no room consistency check, and on
    /// success only the three totals are replaced.
    /// </summary>
    private IEnumerator CollectOnServer(Cargo cargo)
    {
        string resource = string.Empty;
        switch (cargo.type)
        {
            case Cargo.CargoType.COINS:
                resource = "coins";
                break;
            case Cargo.CargoType.TITANIUM:
                resource = "titanium";
                break;
            case Cargo.CargoType.URANIUM:
                resource = "uranium";
                break;
        }

        // Create the request
        string url = string.Format(Properties.instance.urls.client.collectCargo, resource);
        TitanWWW request = new TitanWWW(url);
        yield return StartCoroutine(CommunicationUtils.Instance.WaitForRequest(request));

        // If something failed
        if (!request.answer.isSuccess)
        {
            // On failure the player sees a message and a full sync is started, then the throw ends
            // this coroutine.
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_CargoCollectionFail"));

            StartCoroutine(PlayerDataManager.Instance.SyncWithServer());

            throw new TitanException("Failed to collect on server for " + cargo, request.answer.statusCode);
        }

        // Apply changes
        CollectCargoAnswer answer = JsonConvert.DeserializeObject<CollectCargoAnswer>(request.answer.text);
        // The server's totals overwrite the values granted locally in CollectFrom.
        PlayerDataManager.Instance.Titanium = answer.titanium;
        PlayerDataManager.Instance.Uranium = answer.uranium;
        PlayerDataManager.Instance.Coins = answer.coins;
        ResourcesPanel.Instance.UpdateResources(false);
    }

    /// <summary>
    /// Capacity is the base storage from game settings plus the capacity the ship's rooms add for
    /// that type. For example, 1000 + 2500 = 3500.
    /// </summary>
    public int GetTotalStorageCapacity(RoomType type)
    {
        int basestorage = GameSettingsManager.Instance.GetBaseStorage(type);
        int additionnal = Ship.ShipController.GetShipStorageCapacity(type);
        return basestorage + additionnal;
    }

    /// <summary>
    /// Rebuilds the grid from scratch on every call and destroys any previous container. The new
    /// grid starts hidden, so the caller has to activate BuildGridContainer.
    /// </summary>
    public void SetupBuildGrid()
    {
        if (BuildGridContainer != null)
        {
            Destroy(BuildGridContainer.gameObject);
        }

        BuildGridContainer = new GameObject().transform;
        BuildGridContainer.name = "BuildGridContainer";
        BuildGridContainer.SetParent(transform);
        BuildGridContainer.localPosition = Vector3.zero;
        BuildGridContainer.localRotation = Quaternion.identity;

        buildTiles = new Dictionary<IntVector2, Renderer>();

        // The first dimension of Ship.Tiles is x and the second is y. Only cells marked true get a
        // tile.
        bool[,] shipTiles = Ship.Tiles;
        for (int x = 0; x < shipTiles.GetLength(0); x++)
        {
            for (int y = 0; y < shipTiles.GetLength(1); y++)
            {
                if (!shipTiles[x, y])
                {
                    continue;
                }

                GameObject buildTile = Instantiate<GameObject>(buildGridTilePrefab);
                IntVector2 coordinates = new IntVector2(x, y);
                buildTile.name = "BuildTile " + coordinates;
                buildTile.transform.SetParent(BuildGridContainer);
                buildTile.transform.position = Ship.GetWorldPosition(coordinates)
                                               + Vector3.up * 0.601f;
                // Only the first Renderer is stored. Coordinates come from the loops, so the keys
                // never repeat.
                buildTiles.Add(coordinates, buildTile.GetComponentsInChildren<Renderer>(true)[0]);
            }
        }

        // Hidden until build placement needs it.
        BuildGridContainer.gameObject.SetActive(false);
    }

    /// <summary>
    /// For each tile, asks the selected room's ship which rooms cover that coordinate. Tiles under
    /// the selected room show valid or invalid, and every other tile is reset to blank, so a
    /// previous placement's colours are cleared.
    /// </summary>
    public void ColorBuildGrid(Room selected, bool validPosition)
    {
        foreach (IntVector2 buildTilesKey in buildTiles.Keys)
        {
            var buildTile = buildTiles[buildTilesKey];
            List<Room> rooms = selected.ParentShip.GetRoomsAtPosition(buildTilesKey);
            // GetRoomsAtPosition may return null for a tile, and that case counts as not covered.
            bool coveredBySelected = rooms != null && rooms.Contains(selected);
            if (coveredBySelected)
            {
                    buildTile.sharedMaterial = validPosition
                    ? buildGridValidMaterial : buildGridInvalidMaterial;
            }
            else
            {
                buildTile.sharedMaterial = buildGridBlankMaterial;
            }
        }
    }

    /// <summary>
    /// Resets every tile to blank. Before SetupBuildGrid has run, buildTiles is null.
    /// </summary>
    public void CleanBuildGrid()
    {
        foreach (IntVector2 buildTilesKey in buildTiles.Keys)
        {
            Renderer buildTile = buildTiles[buildTilesKey];
            buildTile.sharedMaterial = buildGridBlankMaterial;
        }
    }

    /// <summary>
    /// Only CrewHero components are disabled; patrollers keep running. Before Init has run,
    /// CrewContainer is null.
    /// </summary>
    public void FreezeCrew()
    {
        foreach (CrewHero crew in CrewContainer.GetComponentsInChildren<CrewHero>())
        {
            crew.enabled = false;
        }
    }

    // Unfreeze all crew
    public void UnfreezeCrew()
    {
        // Refreshed before any hero asks for a path, so the destinations below use the current
        // pathfinder state.
        crewPathfinder.MustUpdate();

        foreach (CrewHero crew in CrewContainer.GetComponentsInChildren<CrewHero>())
        {
            crew.enabled = true;
            // A hero that has no path to its current task's room is moved to the grid cell in
            // front of its assigned room's door.
            if (!crew.SetDestination(crew.CurrentTask.Room))
            {
                Debug.LogWarning("invalid path");
                crew.transform.position = Ship.GetWorldPosition(crew.Hero.GetAssignedRoom().data.GetDoorFrontPositionInGrid());
            }
        }
    }

    /// <summary>
    /// Passes the player's level along with the room type and target level.
    /// </summary>
    public bool CanUpgrade(RoomType type, int upgradedLevel)
    {
        return Ship.ShipController.CanUpgrade(type, upgradedLevel, PlayerDataManager.Instance.Level);
    }

    /// <summary>
    /// A coroutine that instantly finishes a room's upgrade. It charges premium currency locally,
    /// applies the new level right away, then confirms with the server. On failure it resyncs and
    /// throws.
    /// </summary>
    public IEnumerator FinishRoom(Room room)
    {
        // Calculate premium currency total time needed to finish the upgrade
        UpgradeValue.RoomProperties roomProps = RoomPropertiesManager.Instance.GetRoomProperties(room.data.roomType);
        int nextUpgradeLevel = room.data.upgradeLevel + 1;
        // Uses the values for the level being reached, not the current one.
        int upgradeTotalTime = roomProps.upgradeValues[nextUpgradeLevel].upgradeTime; // in secondes
        // Elapsed seconds are the time since upgradeDate plus any speed-up. If the upgrade started
        // 600 s ago with 300 s of speed-up, elapsed is 900, and the cost is computed from 3600
        // total against 900.
        int elapsedTime = (int)(TitanTime.TitanUtcNow().Subtract(room.data.upgradeDate).TotalMilliseconds / 1000) + room.data.speedupInSeconds;
        int premiumCost = GameSettingsManager.Instance.ConvertSecondsToPremium(upgradeTotalTime, elapsedTime, true);

        // Subtract premiums from player (if the player doesn't, server will discard the forceFinish call later)
        bool successSub = PlayerDataManager.Instance.PayLocal(new CurrencyBag {gems = premiumCost}, CurrencySink.FORCEFINISH_UPGRADE, false);

        // Throwing here ends the coroutine, so the room is left unchanged.
        if (!successSub)
        {
            // Uh oh somehow the player was able to cheat or didn't check. Fix local data from server
            StartCoroutine(PlayerDataManager.Instance.SyncWithServer());
            room.CheckConsistencyWithServer();

            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Not_Enough_Gems_FinishRoom"));
            throw new TitanException("Player was supposed to have enough premium currency at this stage");
        }

        // If room hasn't had it's gameObject created yet, we should wait for it. If we couldn't wait 100% of the times,
        // a check should be done at the end of the upgrade wait before updating the local data.
        bool displayLoadingWheel = false;
        // The server URL below needs roomId, so this polls every 0.1 s until it is set. There is
        // no timeout, and the loading wheel is shown only once.
        while (string.IsNullOrEmpty(room.data.roomId))
        {
            if (!displayLoadingWheel)
            {
                CommonUi.Instance.ToggleServerRequestLoadingWheel(true, true, false);
                displayLoadingWheel = true;
            }

            yield return new WaitForSeconds(0.1f);
        }

        if (displayLoadingWheel)
        {
            CommonUi.Instance.ToggleServerRequestLoadingWheel(false, false, false);
        }

        // Local state is advanced before the server call; on failure, CheckConsistencyWithServer
        // and the sync handle it.
        room.data.upgradeLevel += 1;
        room.data.upgradeDate = TitanTime.TitanUtcNow();
        // Modules expire moduleDuration seconds from now and get their bonuses applied.
        if (room.data.roomType.GetCategory() == RoomCategory.MODULE)
        {
            room.data.moduleData.moduleExpirationDate = TitanTime.TitanUtcNow()
                                                        + TimeSpan.FromSeconds(
                                                            GameSettingsManager.Instance.GameSettings.moduleSettings.moduleDuration);
            room.SetModuleBonuses();
        }
        room.data.buildFinished = true;

        Analytics.EventRoomForceFinishUpgrade(room.data.upgradeLevel, room.data.roomType, room.data.roomId);

        // The XP reward is read at the level just reached, because the level was already
        // incremented.
        PlayerDataManager.Instance.WinXp(roomProps.upgradeValues[room.data.upgradeLevel].xpReward);
        // Level 1 means the first build finished, so the build notification is cancelled. Any
        // higher level cancels the upgrade notification instead.
        if (room.data.upgradeLevel == 1)
        {
            PlayRoomDialogIfNeeded(room.data.roomType);
            NotificationManager.Instance.CancelNotification(NotificationType.BUILD_FINISHED);
        }
        else
        {
            NotificationManager.Instance.CancelNotification(NotificationType.UPGRADE_FINISHED);
        }

        room.UpdateModel();
        room.BuildRoom.UpdateStatusAfterUpgrade(false);
        room.BuildRoom.PlayXpEffect();

        room.requestPending = true;

        ResourcesPanel.Instance.UpdateResources(false);

        TitanWWW request = new TitanWWW(string.Format(Properties.instance.urls.client.rooms.finishUpgradePremium, room.data.roomId));
        yield return StartCoroutine(CommunicationUtils.Instance.WaitForRequest(request));

        // Cleared before the result is checked, so it is reset on both success and failure.
        room.requestPending = false;

        if (!request.answer.isSuccess)
        {
            room.CheckConsistencyWithServer();
            // This sync runs on SceneController, so it does not depend on this GameObject staying
            // active.
            SceneController.Instance.StartCoroutine(PlayerDataManager.Instance.SyncWithServer());
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Finish_Upgrade_Failed"));
            throw new TitanException("Failed to instant finish upgrade on server " + room.data, request.answer.statusCode);
        }

        // After a successful finish, modules are checked against the server once more.
        if (room.data.roomType.GetCategory() == RoomCategory.MODULE)
        {
            room.CheckConsistencyWithServer();
        }

        EditRoomPanel.Instance.UpdateButtons();
    }

    /// <summary>
    /// By &amp;&amp; binding tighter than ||, this returns for rooms that are neither an ability
    /// nor ARMORY, and always for LASER. A dialog named after the enum plays only when exactly one
    /// room of the type exists, which is the first one built.
    /// </summary>
    public void PlayRoomDialogIfNeeded(RoomType type)
    {
        if (!type.IsAbility() && type != RoomType.ARMORY || type == RoomType.LASER)
        {
            return;
        }

        int roomCount = 0;
        foreach (Room room in Ship.Rooms)
        {
            if (room.data.roomType == type)
            {
                roomCount++;
            }
        }

        if (roomCount == 1)
        {
            DialogController.Instance.PlayDialog("DIALOG_FIRSTROOM_" + type, Properties.instance.characters.luna);
        }
    }

    /// <summary>
    /// Among the player ship's unfinished non-module rooms, returns the one with the lowest premium
    /// cost to finish. On a tie it keeps the earlier room, and it returns null when none are
    /// building.
    /// </summary>
    public Room GetCurrentlyUpgradingRoom()
    {
        int lowestCost = int.MaxValue;
        Room fastestRoom = null;

        foreach (Room room in SceneController.Instance.PlayerShip.Rooms)
        {
            // Modules don't count towards builders
            if (room.data.buildFinished || room.data.roomType.GetCategory() == RoomCategory.MODULE)
            {
                continue;
            }

            UpgradeValue.RoomProperties roomProperties = RoomPropertiesManager.Instance.GetRoomProperties(room.data.roomType);
            int totalTime = roomProperties.upgradeValues[room.data.upgradeLevel + 1].upgradeTime;
            int elapsedTime = (int)(TitanTime.TitanUtcNow().Subtract(room.data.upgradeDate).TotalMilliseconds / 1000) + room.data.speedupInSeconds;
            int premiumCost = GameSettingsManager.Instance.ConvertSecondsToPremium(totalTime, elapsedTime, true);

            if (fastestRoom == null || premiumCost < lowestCost)
            {
                lowestCost = premiumCost;
                fastestRoom = room;
            }
        }

        return fastestRoom;
    }

    /// <summary>
    /// Counts the same rooms that GetCurrentlyUpgradingRoom considers, meaning unfinished rooms
    /// that are not modules.
    /// </summary>
    public int BusyBuilders()
    {
        int result = 0;
        foreach (Room room in SceneController.Instance.PlayerShip.Rooms)
        {
            // Modules don't count towards builders
            if (room.data.buildFinished || room.data.roomType.GetCategory() == RoomCategory.MODULE)
            {
                continue;
            }

            result++;
        }

        return result;
    }

    /// <summary>
    /// Returns false as soon as the busy count reaches BuilderCount. With 2 builders and 2
    /// unfinished rooms it is false. With no unfinished rooms it is true even when BuilderCount is
    /// 0, because no comparison runs.
    /// </summary>
    public bool CanBuildMore()
    {
        int busyBuilders = 0;

        foreach (Room room in SceneController.Instance.PlayerShip.Rooms)
        {
            // Modules don't count towards builders
            if (room.data.buildFinished || room.data.roomType.GetCategory() == RoomCategory.MODULE)
            {
                continue;
            }

            busyBuilders++;
            if (busyBuilders >= PlayerDataManager.Instance.BuilderCount)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Shape of the room-collect reply. Json.NET maps the response keys onto these fields.
    /// </summary>
    private class CollectAnswer
    {
        public int leftInRoom;
        public int titanium;
        public int uranium;
        public int coins;
    }

    /// <summary>
    /// Shape of the cargo-collect reply, which has no room remainder.
    /// </summary>
    private class CollectCargoAnswer
    {
        public int titanium;
        public int uranium;
        public int coins;
    }
}
