/*
 * Holds one ship in the scene: its model, its rooms and corridors, its weapons, its crew of heroes
 * and a computed power score. Ship data comes from the server, a local resource or PlayerPrefs, or
 * is passed in. It is stored on ShipController.ShipData, and Load then rebuilds everything from it
 * in order: model, rooms, corridors, ceiling, heroes, canons and skin. A boolean tile grid read
 * from a floorplan texture defines which cells lie inside the hull, and grid cells map to world
 * positions centred on the ship's transform. Cached state (rooms array, bridge, tile grid,
 * cell-to-room map) is reset by Load and must be invalidated whenever rooms change. The network
 * coroutines for creating, upgrading and moving rooms undo local changes and throw when the server
 * reports failure.
 */
using System;
using Pathfinding;
using Tools;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.Audio;
using Newtonsoft.Json;
using System.Linq;

public class Ship : MonoBehaviour
{
    /// <summary>
    /// PlayerPrefs key template for an expedition's saved hero ids; the first placeholder is the
    /// expedition id and the second the player UUID, filled the same way by both the reader and the
    /// writer below.
    /// </summary>
    private const string EXPEDITION_ACTIVE_HERO_KEY = "EXPEDITION_ACTIVE_HEROES_{0}_{1}";

    /// <summary>
    /// Largest scale factor a canon can reach. SetupCanonSide interpolates from 1 up to this value
    /// by the ratio of the strongest room's level requirement to the type's top requirement, so a
    /// requirement of 5 out of 10 gives 1 + 0.5 × 0.5 = 1.25.
    /// </summary>
    public static float maxWeaponScale = 1.5f;

    /// <summary>
    /// Canon instances per weapon side, refilled by SetupCanons on every model or ship-type change;
    /// SetupForScene toggles their visibility.
    /// </summary>
    public List<GameObject> WeaponsR { get; private set; }

    public List<GameObject> WeaponsL { get; private set; }

    public List<GameObject> WeaponsC { get; private set; }

    /// <summary>
    /// Pooled per uncovered hull cell by BuildCeiling; the pieces are merged into one mesh and then
    /// handed back to the pool.
    /// </summary>
    public GameObject ceilingTilePrefab;

    /// <summary>
    /// UpdateCorridors puts one of these on the merged corridor renderer, blue for the player's
    /// ship or a friend being scouted and red otherwise.
    /// </summary>
    public Material corridorMaterialBlue;
    public Material corridorMaterialRed;

	public ShipController ShipController { get; private set; }

	/// <summary>
	/// Recreated by every UpdateCorridors call through Load, so references to an earlier instance
	/// go stale.
	/// </summary>
	public GameObject CorridorContainer { get; private set; }

	/// <summary>
	/// Replaced on every BuildCeiling call; the previous container is destroyed first.
	/// </summary>
	public GameObject CeilingContainer { get; private set; }

	/// <summary>
	/// Parent of all Room objects. Load destroys and recreates it, and Rooms reads its children, so
	/// anything built before a reload is gone afterwards.
	/// </summary>
	public GameObject RoomContainer { get; private set; }

	/// <summary>
	/// Set to true only at the end of Load, after rooms, corridors, heroes and canons exist.
	/// </summary>
	public bool Loaded { get; private set; }

	/// <summary>
	/// Created once, on the first Load. Callers call MustUpdate after rooms move or the ship type
	/// changes so that its grid is rebuilt.
	/// </summary>
	public CorridorPathfinder CorridorPathfinder { get; private set; }

    /// <summary>
    /// Found under the model by UpdateShipModel. Only blue ships assign the damage and warp
    /// containers; SetExhaustEffect switches among all four.
    /// </summary>
    public Transform NormalExhaustContainer { get; private set; }
    public Transform ExhaustDamageContainer { get; private set; }
    public Transform WarpGrowContainer { get; private set; }
    public Transform WarpExhaustContainer { get; private set; }

    public Transform currentExhaustEffect;
    /// <summary>
    /// Effect prefabs copied onto each mount point under the matching exhaust container. Red ships
    /// only get the normal exhaust.
    /// </summary>
    public Transform exhaustEffectBlue;
    public Transform exhaustEffectDamageBlue;
    public Transform exhaustEffectWarpGrowBlue;
    public Transform exhaustEffectWarpBlue;
    public Transform exhaustEffectRed;

    /// <summary>
    /// Controls colour (blue or red), which weapon side gets canon controllers, and whether the
    /// build grid and ship icons are set up.
    /// </summary>
    public bool isPlayer;

    public GameObject model;
    public Ship otherShip;

    /// <summary>
    /// The prefab that the current model was created from, updated each time UpdateShipModel runs.
    /// </summary>
    public GameObject currentShipPrefab { get; private set; }

    private Room bridge;
    private BuildShip buildShip;
    private FightShip fightShip;
    /// <summary>
    /// Maps each grid cell to the rooms covering it. A cell with more than one room is an overlap,
    /// which ValidateSingleRoom rejects. Created in Start, cleared in Load and kept up to date
    /// through UpdateRoomPositions.
    /// </summary>
    private Dictionary<IntVector2, List<Room>> roomPositions;

    public AudioMixerGroup soundMixerGroup;

    /// <summary>
    /// When set, GetPower returns this value directly instead of computing it; Load resets it to
    /// null.
    /// </summary>
    public int? EnemyPower;

    /// <summary>
    /// Tile classification and corridor cells of the enemy ship, built on the first
    /// GetTileTypeWithCaches call and reused by later ones.
    /// </summary>
    private Dictionary<IntVector2, TileType> cachedTiles;
    private Dictionary<IntVector2, GraphNode> corridorLocationsCache;

    private Animator animator;
    private ParticleSystem explosion;
    private GameObject top;
    private ShipSkin skinController;

    private List<Hero> activeHeroes;
    /// <summary>
    /// Per-expedition hero lists keyed by expedition id. They are filled by
    /// LoadExpeditionActiveHeroes and must exist before GetActiveHeroes or RemoveActiveHero run.
    /// </summary>
    private Dictionary<string, List<Hero>> expeditionActiveHeroes;

    /// <summary>
    /// Counts Update calls; compared modulo skipFrames so that floaters move only on every
    /// skipFrames-th frame while hovering.
    /// </summary>
    private int frameCounter;

    /// <summary>
    /// Returns the renderer bounds of the first model child whose name begins with "Collision" and
    /// throws TitanException when the model has no such child.
    /// </summary>
    public Bounds FloorBounds
    {
        get
        {
            foreach (Transform t in model.transform)
            {
                if (t.name.StartsWith("Collision"))
                {
                    return t.GetComponent<MeshRenderer>().bounds;
                }
            }
            throw new TitanException("Could not find ship body", TitanErrorCode.UNKNOWN);
        }
    }

    private bool[,] tiles;

    /// <summary>
    /// Lazily reads the floorplan texture for the current ship type and marks each pixel that is
    /// exactly black as a hull cell; x is the texture column and y the row. UpdateShipModel clears
    /// the cache, so a new ship type loads its own floorplan on the next read.
    /// </summary>
    public bool[,] Tiles
    {
        get
        {
            if (tiles == null)
            {
                // The ship type's enum name converted to camel case is appended to the resource
                // path, so each ship type needs a matching floorplan texture.
                string name = ExtensionMethods.Utils.EnumNameToCamelCase(ShipController.ShipType.ToString());
                Texture2D floorplan = ResourceLoader.Instance.Load<Texture2D>("Ships/Floorplans/Floorplan" + name);
                tiles = new bool[floorplan.width, floorplan.height];
                for (int x = 0; x < floorplan.width; x++)
                {
                    for (int y = 0; y < floorplan.height; y++)
                    {
                        // Exact colour equality: only pure black pixels count as hull cells, and
                        // any other shade is outside.
                        if (floorplan.GetPixel(x, y) == Color.black)
                        {
                            tiles[x, y] = true;
                        }
                        else
                        {
                            tiles[x, y] = false;
                        }
                    }
                }
            }
            return tiles;
        }
    }

    /// <summary>
    /// Reading this triggers the floorplan load through Tiles if the grid is not cached yet.
    /// </summary>
    public int GridWidth
    {
        get
        {
            return Tiles.GetLength(0);
        }
    }

    public int GridHeight
    {
        get
        {
            return Tiles.GetLength(1);
        }
    }

    /// <summary>
    /// Finds and caches the first room of type BRIDGE. Load clears the cache, and the getter throws
    /// when the ship has no bridge, so callers on an empty ship must expect an exception.
    /// </summary>
    public Room Bridge
    {
        get
        {
            if (bridge == null)
            {
                foreach (Room r in Rooms)
                {
                    if (r.data.roomType == RoomType.BRIDGE)
                    {
                        bridge = r;
                        break;
                    }
                }
            }

            if (bridge == null)
            {
                throw new TitanException("No bridge found in ship " + (isPlayer ? "player" : "enemy"), TitanErrorCode.UNKNOWN);
            }

            return bridge;
        }
    }

    /// <summary>
    /// Fetched from the same GameObject on first access and cached; the BuildShip property below
    /// works the same way.
    /// </summary>
    public FightShip FightShip
    {
        get { return fightShip ?? (fightShip = GetComponent<FightShip>()); }
    }

    public BuildShip BuildShip
    {
        get { return buildShip ?? (buildShip = GetComponent<BuildShip>()); }
    }

    private Room[] rooms;

    /// <summary>
    /// Lazily collects every Room under RoomContainer, including inactive ones. The setter ignores
    /// the assigned value and only drops the cache, so assigning anything forces a rescan on the
    /// next read.
    /// </summary>
    public Room[] Rooms
    {
        get { return rooms ?? (rooms = RoomContainer.GetComponentsInChildren<Room>(true)); }
        set { rooms = null; }
    }

    // Floating ship effect
    private bool hoverEnabled;

    /// <summary>
    /// Time at which the current hover spline ends; once Update sees Time.time pass it, it starts
    /// the next loop.
    /// </summary>
    private float hoverLoopOverTime;
    /// <summary>
    /// Used both as LeanTween's lazy update skip count while hovering and as the interval for
    /// floater updates in Update.
    /// </summary>
    private int skipFrames = 2;
    private Vector3 startPositionBeforeHover;

	private LTDescr currentHover;

	public bool HoverEnabled()
    {
        return hoverEnabled;
    }

    /// <summary>
    /// Stores the current position as the anchor of the hover loop. Setting the loop end slightly
    /// in the past makes the next Update start a spline right away.
    /// </summary>
    public void EnableHover()
    {
        if(currentHover != null)
        {
            currentHover.cancel();
        }
        startPositionBeforeHover = transform.position;
        hoverEnabled = true;
        hoverLoopOverTime = Time.time - 0.1f;
    }

    /// <summary>
    /// Clearing the flag stops Update from starting new loops, and cancelling stops the running
    /// one. With flyBackToStart the ship tweens back to its anchor over one second.
    /// </summary>
    public void DisableHover(bool flyBackToStart)
    {
        hoverEnabled = false;
		if(currentHover != null)
		{
			currentHover.cancel();
		}
		
        if (flyBackToStart)
        {
            LeanTween.move(gameObject, startPositionBeforeHover, 1);
        }
    }

    /// <summary>
    /// Classifies a cell of the enemy ship, whichever ship this is called on. The first call fills
    /// both caches from the enemy's full corridor set, and later calls reuse them through
    /// GetTileType.
    /// </summary>
    public TileType GetTileTypeWithCaches(IntVector2 gridPosition)
    {
        if(cachedTiles == null || corridorLocationsCache == null)
        {
            cachedTiles = new Dictionary<IntVector2, TileType>();
            corridorLocationsCache = new Dictionary<IntVector2, GraphNode>();
            corridorLocationsCache = SceneController.Instance.EnemyShip.GetCorridorTiles(false);
            return SceneController.Instance.EnemyShip.GetTileType(gridPosition, corridorLocationsCache, cachedTiles);
        }
        else
        {
            return SceneController.Instance.EnemyShip.GetTileType(gridPosition, corridorLocationsCache, cachedTiles);
        }
    }


    /// <summary>
    /// Sorts this ship's active heroes strongest first, in place on the live list, and clears every
    /// room's crew by resetting its hero id and returning crew objects to the pool. Each hero then
    /// takes the first remaining non-destroyed ability room of its own room type, and that room is
    /// dropped from the candidate list, so every room gets at most one hero. Heroes with no
    /// matching room stay unassigned because of the AssignToRoom(null) call. Example: with two
    /// heroes of one type, powers 10 and 5, and two rooms of that type at levels 3 and 2, the hero
    /// with power 10 gets the level-3 room.
    /// </summary>
    public void AssignHeroesToRooms()
    {
        var newActiveHeroesList = GetActiveHeroes();
        newActiveHeroesList.Sort(new Hero.HeroPowerComparer());
        newActiveHeroesList.Reverse();

        foreach (var room in Rooms)
        {
            room.data.heroId = null;

            if (room.FightRoom.crewHero != null)
            {
                ObjectPoolManager.Instance.Reset(room.FightRoom.crewHero.gameObject);
            }
            room.FightRoom.crewHero = null;
        }

        var crewableRooms = new List<Room>();
        foreach (var room in Rooms)
        {
            if (room.data.roomType.IsAbility())
            {
                crewableRooms.Add(room);
            }
        }
        // Ascending by upgrade level, with room id as the tie-break. After the reversal below, the
        // highest-level rooms come first, and among equal levels the larger room id comes first.
        crewableRooms.Sort((r1, r2) =>
        {
            return r1.data.upgradeLevel == r2.data.upgradeLevel ?
                r1.data.roomId.CompareTo(r2.data.roomId) :
                r1.data.upgradeLevel.CompareTo(r2.data.upgradeLevel);
        });
        // This reverses the sorted order.
        crewableRooms.Reverse();


        for (int i = 0; i < newActiveHeroesList.Count; i++)
        {
            newActiveHeroesList[i].AssignToRoom(null);
            for (int j = 0; j < crewableRooms.Count; j++)
            {
                if (newActiveHeroesList[i].GetRoomType() == crewableRooms[j].data.roomType && !crewableRooms[j].FightRoom.IsDestroyed)
                {
                    newActiveHeroesList[i].AssignToRoom(crewableRooms[j]);
                    crewableRooms.RemoveAt(j);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// While hover is on and the previous spline has ended, starts a new loop of random size and
    /// duration around the anchor. Floaters follow every skipFrames frames. When hover is off,
    /// LeanTween goes back to updating every frame.
    /// </summary>
    internal void Update()
    {
        if (hoverEnabled)
        {
            if (Time.time > hoverLoopOverTime)
            {
                // Loop size between 0.5 and 1. The integer Random.Range excludes its upper bound,
                // so the sign flips on a result of 1, which is half the time.
                float loopFromZero = UnityEngine.Random.Range(0.5f, 1f);
                if(UnityEngine.Random.Range(0, 2) == 1)
                {
                    loopFromZero = -loopFromZero;
                }

                // Loop duration between 2.5 and 4 seconds; hoverLoopOverTime is set from this same
                // value so the next loop starts when this one ends.
                float overTime = UnityEngine.Random.Range(2.5f, 4f);

                List<Vector3> hoverPath = new List<Vector3>();
                // The anchor appears twice at each end of the path, so the curve starts and ends
                // at the anchor position.
                hoverPath.Add(startPositionBeforeHover);
                hoverPath.Add(startPositionBeforeHover);
                // The path runs sideways on x, then adds a third of that offset on z, then drops
                // the x offset, and comes back. With a size of −0.6 the middle points are
                // (−0.6,0,0), (−0.6,0,−0.2) and (0,0,−0.2), relative to the anchor.
                hoverPath.Add(startPositionBeforeHover + new Vector3(loopFromZero, 0, 0));
                hoverPath.Add(startPositionBeforeHover + new Vector3(loopFromZero, 0, loopFromZero / 3));
                hoverPath.Add(startPositionBeforeHover + new Vector3(0, 0, loopFromZero / 3));
                hoverPath.Add(startPositionBeforeHover);
                hoverPath.Add(startPositionBeforeHover);

				currentHover = LeanTween.moveSpline(gameObject, hoverPath.ToArray(), overTime);
                LeanTween.lazyUpateSkipFrames = skipFrames;
                hoverLoopOverTime = Time.time + overTime;
            }

            // Update floaters
            foreach (Room room in Rooms)
            {
                // Floaters are repositioned only on frames where the counter is a multiple of
                // skipFrames, matching LeanTween's skip setting above.
                if (frameCounter % skipFrames == 0)
                {
                    room.UpdateFloaterPosition();
                }
            }
        }
        else
        {
            LeanTween.lazyUpateSkipFrames = 1;
        }

        ++frameCounter;
    }

    public List<Room> GetDestroyedRooms()
    {
        List<Room> destroyedRooms = new List<Room>();
        foreach (Room room in Rooms)
        {
            if (room.data.destroyed)
            {
                destroyedRooms.Add(room);
            }
        }
        return destroyedRooms;
    }

    /// <summary>
    /// Converts the world point to a grid cell and returns the first room registered there, or null
    /// when no room covers that cell.
    /// </summary>
    public Room GetRoomAtPosition(Vector3 worldPosition)
    {
        IntVector2 gridPos = GetGridPosition(worldPosition);
        return GetRoomAtPosition(gridPos);
    }

    public Room GetRoomAtPosition(IntVector2 gridPos)
    {
        // Cells that once held a room keep an empty list after the room leaves, so both the
        // missing-key case and the empty-list case count as no room.
        if (!roomPositions.ContainsKey(gridPos) || roomPositions[gridPos].Count == 0)
        {
            return null;
        }

        return roomPositions[gridPos][0];
    }

    /// <summary>
    /// Returns the live list stored for the cell, which can be empty, or null if no room was ever
    /// registered there. Changing the returned list changes the map itself.
    /// </summary>
    public List<Room> GetRoomsAtPosition(IntVector2 gridPos)
    {
        return roomPositions.ContainsKey(gridPos) ? roomPositions[gridPos] : null;
    }

    /// <summary>
    /// Returns the number of rooms covering the cell, and 0 for a cell never registered.
    /// ValidateSingleRoom needs exactly 1 here.
    /// </summary>
    private int CountRoomsAtPosition(Vector3 worldPosition)
    {
        IntVector2 gridPos = GetGridPosition(worldPosition);
        if (!roomPositions.ContainsKey(gridPos))
        {
            return 0;
        }
        else
        {
            return roomPositions[gridPos].Count;
        }
    }

    /// <summary>
    /// A point is inside the ship only when its cell lies within the floorplan's bounds and that
    /// pixel was black; anything off the grid is outside.
    /// </summary>
    public bool IsWithinShip(Vector3 pos)
    {
        IntVector2 gridPos = GetGridPosition(pos);
        if (gridPos.x < 0 || gridPos.y < 0 || gridPos.x >= Tiles.GetLength(0) || gridPos.y >= Tiles.GetLength(1))
        {
            return false;
        }

        return Tiles[gridPos.x, gridPos.y];
    }

    /// <summary>
    /// Creates the controller and the cell-to-room map. Load and the loaders that call it depend on
    /// both, so Start has to run before any ship data is loaded.
    /// </summary>
    internal void Start()
    {
        ShipController = new ShipController();
        ShipController.Init(ShipPropertiesManager.Instance, RoomPropertiesManager.Instance);
        this.roomPositions = new Dictionary<IntVector2, List<Room>>();
        animator = transform.GetComponent<Animator>();
    }

    /// <summary>
    /// Triggers the destroy animation and starts the explosion half a second later at the bridge
    /// centre.
    /// </summary>
    public void PlayDestroyAnimation()
    {
        animator.SetTrigger("destroy");
        StartCoroutine(ExplodeShip());
    }

    public void PlayWinAnimation()
    {
        animator.SetTrigger("win");
    }

    /// <summary>
    /// Switches the exhaust to its damaged form through SetExhaustEffect and fires the animator
    /// trigger; the defeat variant below delays its warp exhaust by 3.2 seconds.
    /// </summary>
    public void PlayDamageAnimation()
    {
        StartCoroutine(SetExhaustEffect(ExhaustEffect.Damaged));
        animator.SetTrigger("damaged");
    }

    public void PlayReviveAnimation()
    {
		StartCoroutine(SetExhaustEffect(ExhaustEffect.Normal)); 


		animator.SetTrigger("revive");
    }

    public void PlayDefeatAnimation()
    {
        StartCoroutine(SetExhaustEffect(ExhaustEffect.Warp, 3.2f)); 
        animator.SetTrigger("defeat");
    }

    /// <summary>
    /// Reads the cached bridge field filled by the Bridge property, not the property itself, so the
    /// bridge must have been looked up since the last Load.
    /// </summary>
    private IEnumerator ExplodeShip()
    {
        yield return new WaitForSeconds(0.5f);
        explosion.transform.position = bridge.Center;
        explosion.Play();
    }

    /// <summary>
    /// Requests the player ship from the server. On failure it shows a localized message and
    /// throws, which ends the coroutine. On success it deserializes the data, rebuilds the ship
    /// through Load, reports a finished build or upgrade, and refreshes build notifications and
    /// buttons.
    /// </summary>
    public IEnumerator LoadNetwork()
    {
        string url = Properties.instance.urls.client.getShip;
        TitanWWW request = new TitanWWW(url);
        yield return StartCoroutine(CommunicationUtils.Instance.WaitForRequest(request));

        // Check for network errors
        if (!request.answer.isSuccess)
        {
            // Play error message
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Load_PlayerShip"));
            throw new TitanException("Failed to load player ship", request.answer.statusCode);
        }

        // Parse retrieved ship
        string rawShip = request.answer.text;
        ShipController.ShipData = JsonConvert.DeserializeObject<ShipData>(rawShip);
        this.Load();
        StartCoroutine(setNewlyUpgradedRoom());

        // Update build buttons
        BuildMenu.Instance.UpdateBuildNotifications();

        // Analytics for research levels
        if (!String.IsNullOrEmpty(PlayerDataManager.Instance.ResearchJustFinished))
        {
            // The stored research name is turned back into enum form; Enum.Parse throws for a name
            // that matches no ArmoryResearchType. The level is read from the player ship's data,
            // not from this ship.
            ArmoryResearchType researchType = (ArmoryResearchType) Enum.Parse(typeof (ArmoryResearchType), PlayerDataManager.Instance.ResearchJustFinished.CamelCaseToEnum());
            int level = SceneController.Instance.PlayerShip.ShipController.ShipData.ArmoryUpgrades[researchType];
            Analytics.EventResearchEnd(researchType.ToString(), level);
            // Clearing the flag makes each finished research reach analytics once only.
            PlayerDataManager.Instance.ResearchJustFinished = null;
        }

        if (MiscButtons.Instance != null)
        {
            MiscButtons.Instance.UpdateButtons();
        }
    }

    /// <summary>
    /// Handles only the first room flagged justFinished. It marks that room as newly upgraded,
    /// waits until the scene has loaded, then shows a "built" message for level 1 or an "upgraded"
    /// message for higher levels, and syncs the player data.
    /// </summary>
    private IEnumerator setNewlyUpgradedRoom()
    {
        for (int i = 0; i < Rooms.Length; i++)
        {
            if (Rooms[i].data.justFinished)
            {
                BuildShip.NewlyUpgradedRoom = Rooms[i];

                while (!SceneController.Instance.Loaded) yield return new WaitForSeconds(0.1f);

                if (Rooms[i].data.upgradeLevel > 1)
                {
                    MessageSystem.Instance.InfoMessage(String.Format(LocalizationController.instance.Localize("Build_RoomUpgradeFinished"), Rooms[i].data.roomType.GetLocalizedName(), Rooms[i].data.upgradeLevel));
                }
                else
                {
                    MessageSystem.Instance.InfoMessage(String.Format(LocalizationController.instance.Localize("Build_RoomBuildFinished"), Rooms[i].data.roomType.GetLocalizedName()));
                }

                StartCoroutine(PlayerDataManager.Instance.SyncWithServer());

                break;
            }
        }
    }

    /// <summary>
    /// Loads ship data from a bundled text resource named after the file without ".json". If
    /// PlayerPrefs holds a string under that same name, as SaveLocal writes it, that string is used
    /// instead. A missing resource logs a warning and returns without loading, even when
    /// PlayerPrefs has data.
    /// </summary>
    public void LoadLocal(string filename)
    {
        if (filename.EndsWith(".json"))
            filename = filename.Substring(0, filename.Length - 5);

        TextAsset shipFile = ResourceLoader.Instance.Load<TextAsset>(filename);
        if (shipFile == null)
        {
            Debug.LogWarning("Cound not find ship with file name " + filename + ", aborting load");
            return;
        }
        string data = shipFile.text;
        if (PlayerPrefs.HasKey(filename))
        {
            data = PlayerPrefs.GetString(filename);
        }
        ShipController.ShipData = JsonConvert.DeserializeObject<ShipData>(data);
        this.Load();
    }

    /// <summary>
    /// Rebuilds the whole ship from ShipController.ShipData. The order matters: the model comes
    /// first because Tiles depends on the ship type, rooms before corridors because corridors are
    /// paths between doors, and rooms before heroes and canons because both are matched against
    /// rooms. The skin is applied last.
    /// </summary>
    public void Load()
    {
        if (this.CorridorPathfinder == null)
        {
            this.CorridorPathfinder = new CorridorPathfinder(this);
        }

        // Drops the cached bridge, rooms and cell map so that nothing from the previous ship
        // survives into the rebuild.
        bridge = null;
        rooms = null;
        roomPositions.Clear();

        this.UpdateShipModel();


        // Missing hero data becomes an empty array, so the hero loop further down runs over zero
        // entries instead of failing.
        if(ShipController.ShipData.activeHeroes == null)
        {
            ShipController.ShipData.activeHeroes = new Hero.HeroData[0];
            Debug.LogWarning("Ship data contains no activeHeroes on " + gameObject.name);
        }


        // Unity's Destroy is deferred to the end of the frame, so the old container still exists
        // briefly. The rooms cache was cleared above, so Rooms reads from the new container.
        Destroy(RoomContainer);
        RoomContainer = new GameObject { name = "Room Container" };
        RoomContainer.transform.parent = transform;
        RoomContainer.transform.localPosition = Vector3.zero;
        RoomContainer.transform.localRotation = Quaternion.Euler(Vector3.zero);
        RoomContainer.tag = "NoMeshMerge";

        List<RoomData> roomDatas = ShipController.RoomDatas;
        if (roomDatas != null)
        {
            bool bridgeBuilt = false;
            for (int i = 0; i < roomDatas.Count; i++)
            {
                var room = roomDatas[i];
				// When both the current location and the event location id are set, enemy rooms
				// with health at or below zero at that event location are marked destroyed. If
				// either value is null, every room is reset to not destroyed with health 100. At
				// any other location with an event id set, room state is left untouched.
				if( SceneController.Instance.CurrentLocation != null  && StarmapManager.Instance.eventLocationID != null )
				{
					if(SceneController.Instance.CurrentLocation.locationId == StarmapManager.Instance.eventLocationID && !isPlayer && room.health <= 0 )
					{
						room.destroyed = true;
					}
				}
				else
				{
					room.destroyed = false;
					room.health = 100;
				}

                // The first bridge entry is built in this pass so that it exists before any other
                // room. The second pass skips every bridge entry, so a second bridge in the data
                // is never built.
                if (room.roomType == RoomType.BRIDGE && !bridgeBuilt)
                {
                    BuildNewRoom(room);
                    bridgeBuilt = true;
                }
            }

            for (int i = 0; i < roomDatas.Count; i++)
            {
                var room = roomDatas[i];
                if (room.roomType != RoomType.BRIDGE)
                {
                    BuildNewRoom(room);
                }
            }
        }

        // Replaces the corridor container at the ship's position and lays out the full corridor
        // network, including links between ability rooms.
        Destroy(CorridorContainer);
        CorridorContainer = new GameObject { name = "Corridor Container" };
        CorridorContainer.transform.parent = transform;
        CorridorContainer.transform.position = transform.position;
        UpdateCorridors(false);

        // Module bonuses are computed for each room except in the level editor.
        if (SceneController.Instance.CurrentScene != Scene.LEVELEDITOR)
        {
            foreach (Room room in Rooms)
            {
                room.SetModuleBonuses();
            }
        }

        EnemyPower = null;
        Loaded = true;

        if (ResourcesPanel.Instance != null)
        {
            ResourcesPanel.Instance.UpdateResources(false);
        }


        // Wraps each stored hero record in a Hero tied to this ship. AssignHeroesToRooms then
        // places them into the rooms just built.
        activeHeroes = new List<Hero>();
        foreach (Hero.HeroData hero in ShipController.ShipData.activeHeroes)
        {
            activeHeroes.Add(new Hero(hero, this));
        }

        AssignHeroesToRooms();

        SetupCanons();

        // Only the player's ship gets a build grid, and ship icons are rendered for every ship
        // type except STAR.
        if (isPlayer)
        {
            this.BuildShip.SetupBuildGrid();

            if(ShipController.ShipType != ShipType.STAR)
            {
                ShipIconRenderer.Instance.RenderShipIcons();
            }
        }

        // Non-STAR ships use the default material when the skin id is "default": blue when
        // scouting a friend, and otherwise blue only for the player. Any other id goes through
        // SetShipSkin. An enemy STAR ship gets the red body and roof materials directly.
        if(ShipController.ShipType != ShipType.STAR)
        {
            if (ShipController.ShipData.skinId == "default")
            {
				if(SceneController.Instance.IsScoutingFriend)
				{
					skinController.SetDefaultMaterial(true);
				}
				else
				{
					skinController.SetDefaultMaterial(isPlayer);
				}
            }
            else
            {
                SetShipSkin(ShipController.ShipData.skinId);
            }
        }
        else if (!isPlayer)
        {
            Material shipBody = ResourceLoader.Instance.Load<Material>("Ships/Materials/Ships_R");
            Material shipRoof = ResourceLoader.Instance.Load<Material>("Ships/Materials/Ships_R_top");
            model.transform.Find("Body").GetComponent<Renderer>().material = shipBody;
            model.transform.Find("Ship_Top/Roof").GetComponent<Renderer>().material = shipRoof;
        }
    }

    /// <summary>
    /// For every expedition in the game settings, builds that expedition's hero list from the hero
    /// inventory. A hero is kept when its id is among the saved ids and its room type is not in the
    /// expedition's restrictions. Throws when the inventory has not loaded yet; the check runs
    /// inside the loop, so with no expeditions configured nothing throws.
    /// </summary>
    public void LoadExpeditionActiveHeroes()
    {
        expeditionActiveHeroes = new Dictionary<string, List<Hero>>();
        foreach (var expedition in GameSettingsManager.Instance.GameSettings.expeditions)
        {
            string expeditionId = expedition.Key;
            GameSettings.ExpeditionSettings settings = expedition.Value;
            List<string> heroIds = GetExpeditionHeroesIds(expeditionId);
            if (!HeroSelectionLine.Instance.Loaded)
            {
                throw new TitanException("Hero inventory not loaded", TitanErrorCode.UNKNOWN);
            }

            expeditionActiveHeroes.Add(expeditionId, new List<Hero>());
            List<Hero> heroInventory = HeroSelectionLine.Instance.HeroInventory;
            for (int i = 0; i < heroInventory.Count; i++)
            {
                Hero hero = heroInventory[i];
                if (heroIds.Contains(hero.GetHeroId()) && !settings.restrictions.Contains(hero.GetRoomType()))
                {
                    expeditionActiveHeroes[expeditionId].Add(hero);
                }
            }
        }
    }

    /// <summary>
    /// Reads the expedition's saved id list. The "[]" default means a missing key yields an empty
    /// list instead of null.
    /// </summary>
    private static List<string> GetExpeditionHeroesIds(string expeditionId)
    {
        var prefKey = string.Format(EXPEDITION_ACTIVE_HERO_KEY, expeditionId, PlayerDataManager.Instance.playerUUID);
        var jsonString = PlayerPrefs.GetString(prefKey, "[]");
        return JsonConvert.DeserializeObject<List<string>>(jsonString);
    }

    /// <summary>
    /// Writes the ids of the current hero list for the expedition to PlayerPrefs as a JSON array
    /// and saves at once. The dictionary must already contain the expedition, or the lookup throws.
    /// </summary>
    private void SaveExpeditionheroesIds(string expeditionId)
    {
        var prefKey = string.Format(EXPEDITION_ACTIVE_HERO_KEY, expeditionId, PlayerDataManager.Instance.playerUUID);
        var idList = new List<string>();
        foreach (var hero in expeditionActiveHeroes[expeditionId])
        {
            idList.Add(hero.GetHeroId());
        }
        var jsonString = JsonConvert.SerializeObject(idList);
        PlayerPrefs.SetString(prefKey, jsonString);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Lets the controller recompute the ship type from the current rooms. Only when the type
    /// changes does it rebuild the things that depend on it: the pathfinder grid, model, canons and
    /// corridors, plus skin, icons and position outside the level editor.
    /// </summary>
    public void CheckShipUpgrade()
    {
        ShipType currentShipType = this.ShipController.ShipType;
		
		this.ShipController.UpdateShipType();
        if (currentShipType != this.ShipController.ShipType)
        {
            this.CorridorPathfinder.MustUpdate();
            UpdateShipModel();
            SetupCanons();
            UpdateCorridors(false);
            if (SceneController.Instance.CurrentScene != Scene.LEVELEDITOR)
            {
                SetShipSkin(ShipController.ShipData.skinId);
                ShipIconRenderer.Instance.RenderShipIcons();
                SceneController.Instance.PlayerShip.BuildShip.RepositionShip();
            }
        }
    }

    /// <summary>
    /// Clears the tile cache so the next Tiles read loads the floorplan for the current type. It
    /// then replaces the model with a new instance of that type's prefab, parented under the ship
    /// and turned 90 degrees about y. The roof starts hidden. Blue means the player's ship, or a
    /// friend being scouted in the SCOUT scene.
    /// </summary>
    public void UpdateShipModel()
    {
        tiles = null;
        if (model != null)
        {
            Destroy(model);
        }
        string name = ExtensionMethods.Utils.EnumNameToCamelCase(ShipController.ShipType.ToString());
        GameObject prefab = ResourceLoader.Instance.Load<GameObject>("Ships/Prefabs/Prefab" + name);
        model = Instantiate(prefab);
     
        model.transform.position = transform.position - Vector3.up*0.01f;
		model.transform.rotation = Quaternion.Euler (new Vector3(0,90,0));
     
        model.transform.parent = transform;
        explosion = model.transform.Find("explosion").GetComponent<ParticleSystem>();

        skinController = model.GetComponent<ShipSkin>();
        currentShipPrefab = prefab;

        top = model.transform.FindChild("Ship_Top").gameObject;
        top.gameObject.SetActive(false);
        roofRenderer = top.GetComponentInChildren<Renderer>();
        bool blue = isPlayer || (SceneController.Instance.CurrentScene == Scene.SCOUT && SceneController.Instance.IsScoutingFriend);
        string color = blue ? "B" : "R";

        string bodyMaterialString = "Ships/Materials/Ships_" + color;
        string topMaterialString = "Ships/Materials/Ships_" + color + "_Top";

        // One normal exhaust effect per mount point. At creation it is visible only in the FIGHT
        // scene; SetupForScene later also shows it in SCOUT. Models without this container get no
        // normal exhaust.
        NormalExhaustContainer = model.transform.Find("Exhausts/NormalExhaust");
        if(NormalExhaustContainer != null)
        {
            foreach (Transform t in NormalExhaustContainer)
            {
                Transform exhaust = Instantiate(blue ? exhaustEffectBlue : exhaustEffectRed);
                exhaust.SetParent(t);
                exhaust.localPosition = Vector3.zero;
                exhaust.localRotation = Quaternion.identity;
            }
            NormalExhaustContainer.gameObject.SetActive(SceneController.Instance.CurrentScene == Scene.FIGHT);
        }

        // Blue ships also get damage, warp-grow and warp effects. These lookups are not
        // null-checked, so every blue ship prefab needs all three containers, or the foreach
        // throws.
        if (blue)
        {
            ExhaustDamageContainer = model.transform.Find("Exhausts/Exhaust_Damage");
            foreach (Transform t in ExhaustDamageContainer)
            {
                Transform exhaust = Instantiate(exhaustEffectDamageBlue);
                exhaust.SetParent(t);
                exhaust.localPosition = Vector3.zero;
                exhaust.localRotation = Quaternion.identity;
            }

            WarpGrowContainer = model.transform.Find("Exhausts/Warp_grow");
            foreach (Transform t in WarpGrowContainer)
            {
                Transform exhaust = Instantiate(exhaustEffectWarpGrowBlue);
                exhaust.SetParent(t);
                exhaust.localPosition = Vector3.zero;
                exhaust.localRotation = Quaternion.identity;
            }

            WarpExhaustContainer = model.transform.Find("Exhausts/Warp_Exhaust");
            foreach (Transform t in WarpExhaustContainer)
            {
                Transform exhaust = Instantiate(exhaustEffectWarpBlue);
                exhaust.SetParent(t);
                exhaust.localPosition = Vector3.zero;
                exhaust.localRotation = Quaternion.identity;
            }

	    }
    }

    /// <summary>
    /// Applies the named skin, records its id in the ship data and refreshes the weapon materials
    /// on all three sides. ResetShipSkin below does the same with the default skin.
    /// </summary>
    public void SetShipSkin(string skinName)
    {
        skinController.SetSkinWithName(skinName, isPlayer);
        this.ShipController.ShipData.skinId = skinName;

        UpdateWeaponsMaterials(model.transform.Find("WeaponsC"));
        UpdateWeaponsMaterials(model.transform.Find("WeaponsL"));
        UpdateWeaponsMaterials(model.transform.Find("WeaponsR"));
    }

    public void ResetShipSkin()
    {
        skinController.UseDefaultSkin();
        ShipController.ShipData.skinId = "default";

        UpdateWeaponsMaterials(model.transform.Find("WeaponsC"));
        UpdateWeaponsMaterials(model.transform.Find("WeaponsL"));
        UpdateWeaponsMaterials(model.transform.Find("WeaponsR"));
    }

    public Vector3 GetRenderingZPos()
    {
        return skinController.positionForRendering;
    }

    /// <summary>
    /// Chooses the weapon material: the stock blue or red material for the "default" skin,
    /// depending on isPlayer, and otherwise the skin's own weapon material. It is applied to every
    /// renderer under each canon, except those under children tagged "Effect".
    /// </summary>
    void UpdateWeaponsMaterials(Transform side)
    {
        Material weaponMaterial;
        if (isPlayer)
        {
            if (this.ShipController.ShipData.skinId == "default")
                weaponMaterial = ResourceLoader.Instance.Load<Material>("Weapons/Materials/Weapons_B");
            else
            {
                weaponMaterial = skinController.GetWeaponsMaterial();
            }
        }
        else
        {
            if (this.ShipController.ShipData.skinId == "default")
                weaponMaterial = ResourceLoader.Instance.Load<Material>("Weapons/Materials/Weapons_R");
            else
            {
                weaponMaterial = skinController.GetWeaponsMaterial();
            }
        }
        foreach (Transform child in side)
        {
            // Mounts with no child have no canon, since SetupCanonSide builds nothing for room
            // types the ship lacks, so they are skipped.
            if(child.childCount == 0)
            {
                continue;
            }

            // The first child of a mount is the canon instance created by SetupCanonSide; its
            // direct children are the weapon parts that get recoloured.
            foreach (Transform weapon in child.GetChild(0))
            {
                if (weapon.tag != "Effect")
                {
                    Renderer[] renderers = weapon.GetComponentsInChildren<Renderer>();
                    foreach(Renderer render in renderers)
                        render.material = weaponMaterial;
                }
            }
        }
    }

    public string GetCurrentSkinName()
    {
        return this.ShipController.ShipData.skinId;
    }

	/// <summary>
	/// Selects which exhaust container is visible; None hides all of them.
	/// </summary>
	public enum ExhaustEffect
	{
		None,
		Normal,
		Damaged,
		WarpGrow,
        Warp
	}

	/// <summary>
	/// Waits for the delay, then activates exactly one exhaust container and hides the other three,
	/// or hides all four for None. All four containers must be set, which UpdateShipModel does only
	/// for blue ships.
	/// </summary>
	public IEnumerator SetExhaustEffect(ExhaustEffect effect, float delay = 0)
	{
		yield return new WaitForSeconds(delay);
		switch(effect)
		{
			case ExhaustEffect.None :
				NormalExhaustContainer.gameObject.SetActive(false);
				ExhaustDamageContainer.gameObject.SetActive(false);
				WarpGrowContainer.gameObject.SetActive(false);
                WarpExhaustContainer.gameObject.SetActive(false);
                break;
			case ExhaustEffect.Normal :
				NormalExhaustContainer.gameObject.SetActive(true);
				ExhaustDamageContainer.gameObject.SetActive(false);
				WarpGrowContainer.gameObject.SetActive(false);
                WarpExhaustContainer.gameObject.SetActive(false);
                break;
			case ExhaustEffect.Damaged :
				NormalExhaustContainer.gameObject.SetActive(false);
				ExhaustDamageContainer.gameObject.SetActive(true);
				WarpGrowContainer.gameObject.SetActive(false);
                WarpExhaustContainer.gameObject.SetActive(false);
                break;
			case ExhaustEffect.WarpGrow :
				NormalExhaustContainer.gameObject.SetActive(false);
				ExhaustDamageContainer.gameObject.SetActive(false);
				WarpGrowContainer.gameObject.SetActive(true);
                WarpExhaustContainer.gameObject.SetActive(false);
                break;
			case ExhaustEffect.Warp :
				NormalExhaustContainer.gameObject.SetActive(false);
				ExhaustDamageContainer.gameObject.SetActive(false);
				WarpGrowContainer.gameObject.SetActive(false);
                WarpExhaustContainer.gameObject.SetActive(true);
                break;
			default :
				break;
		}		
	}

    /// <summary>
    /// Collects the grid cells that make up corridors. For every non-module room, it adds the
    /// door-front cell and the path from there to the nearest bridge; rooms with no such path add
    /// nothing. When quick is false, ability rooms also add paths to the door front of every
    /// ability room, itself included. The dictionary is keyed by cell, so overlapping paths are
    /// stored once.
    /// </summary>
    public Dictionary<IntVector2, GraphNode> GetCorridorTiles(bool quick)
    {
        var corridorLocations = new Dictionary<IntVector2, GraphNode>();
        foreach (Room room in Rooms)
        {
            if (room.data.roomType.GetCategory() == RoomCategory.MODULE)
            {
                continue;
            }

            IntVector2 doorFront = room.data.GetDoorFrontPositionInGrid();
            // Only the path part of the nearest-bridge result is used here; the door-front node is
            // added separately below.
            var shipPath = CorridorPathfinder.GetClosestRoomOfType(doorFront, RoomType.BRIDGE, false).Value;
            if (shipPath == null)
            {
                continue;
            }
            GraphNode doorStep = CorridorPathfinder.GetNode(doorFront.x, doorFront.y);
            corridorLocations[new IntVector2(doorStep.x, doorStep.y)] = doorStep;
            AddPath(shipPath, corridorLocations);

            if (quick || !room.data.roomType.IsAbility())
            {
                continue;
            }
            foreach (Room otherRoom in Rooms)
            {
                if (!otherRoom.data.roomType.IsAbility())
                {
                    continue;
                }
                shipPath = CorridorPathfinder.Search(doorFront, otherRoom.data.GetDoorFrontPositionInGrid());
                if (shipPath == null)
                {
                    continue;
                }
                AddPath(shipPath, corridorLocations);
            }
        }
        return corridorLocations;
    }

    /// <summary>
    /// Adds each node of the path under its cell. A cell already present is overwritten with the
    /// same node, so duplicates do not grow the set.
    /// </summary>
    private static void AddPath(List<GraphNode> path, Dictionary<IntVector2, GraphNode> tiles)
    {
        for (int count = path.Count, i = 0; i < count; i++)
        {
            GraphNode node = path[i];
            tiles[new IntVector2(node.x, node.y)] = node;
        }
    }


    /// <summary>
    /// True when any non-module room has its door exactly on this cell; DOOR classification in
    /// GetTileType depends on this.
    /// </summary>
    private bool HasDoor(IntVector2 gridPos)
    {
        foreach (Room room in Rooms)
        {
            if (room.data.roomType.GetCategory() == RoomCategory.MODULE)
            {
                continue;
            }

            if (gridPos.Equals(room.data.GetDoorPositionInGrid()))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// For each non-module room whose door-front cell is gridPos, sets the flag for the side where
    /// that room's door lies. Example: at (5,5) with a door at (5,4) the south flag is set, and
    /// with a door at (6,5) the east flag is set. Several rooms can share a door-front cell and set
    /// several flags.
    /// </summary>
    private void IsDoorFront(IntVector2 gridPos, out bool s, out bool w, out bool n, out bool e)
    {   
        Room[] allRooms = Rooms;
        s = w = n = e = false;
        for (int i = 0; i < allRooms.Length;i++)
        {
            Room room = allRooms[i];
            if (room.data.roomType.GetCategory() == RoomCategory.MODULE)
            {
                continue;
            }
            IntVector2 doorFrontPos = room.data.GetDoorFrontPositionInGrid();
            if (!doorFrontPos.Equals(gridPos))
            {
                continue;
            }

            IntVector2 roomDoorPos = room.data.GetDoorPositionInGrid();
            if (roomDoorPos.y == gridPos.y - 1)
            {
                s = true;
            }
            if (roomDoorPos.x == gridPos.x - 1)
            {
                w = true;
            }
            if (roomDoorPos.y == gridPos.y + 1)
            {
                n = true;
            }
            if (roomDoorPos.x == gridPos.x + 1)
            {
                e = true;
            }
        }
    }

    /// <summary>
    /// Classifies a cell, checking in this order: cached result, corridor, outside the pathfinder's
    /// range (WALL), not blocking (EMPTY), blocking with a door (DOOR), and otherwise WALL. Each
    /// result is stored in the caller's cache, so one cache must only be used with one corridor
    /// set.
    /// </summary>
    public TileType GetTileType(IntVector2 gridPos, Dictionary<IntVector2, GraphNode> corridorLocations, Dictionary<IntVector2, TileType> tileCache)
    {
        if (tileCache.ContainsKey(gridPos))
        {
            return tileCache[gridPos];
        }
        if (corridorLocations.ContainsKey(gridPos))
        {
            tileCache.Add(gridPos, TileType.CORRIDOR);
            return TileType.CORRIDOR;
        }
        if (!this.CorridorPathfinder.InRange(gridPos))
        {
            tileCache.Add(gridPos, TileType.WALL);
            return TileType.WALL;
        }
        if (!this.CorridorPathfinder.IsBlocking(gridPos))
        {
            tileCache.Add(gridPos, TileType.EMPTY);
            return TileType.EMPTY;
        }
        if (HasDoor(gridPos))
        {
            tileCache.Add(gridPos, TileType.DOOR);
            return TileType.DOOR;
        }
        tileCache.Add(gridPos, TileType.WALL);
        return TileType.WALL;
    }

    /// <summary>
    /// Lays out corridor pieces for the current corridor cells. Each piece takes its shape from the
    /// classification of its eight neighbours and from whether a room door opens onto it. The
    /// pieces are then merged into one mesh under the container, returned to the pool, coloured and
    /// topped by a new ceiling. The classification cache is built fresh on each call, so it
    /// reflects only this layout.
    /// </summary>
    public void UpdateCorridors(bool quick = false)
    {
        Dictionary<IntVector2, GraphNode> corridorLocations = this.GetCorridorTiles(quick);
        // One slot per corridor cell, so the pool can take back exactly the objects handed out in
        // this call after the merge.
        GameObject[] corridors = new GameObject[corridorLocations.Count];

        IntVector2 pos = new IntVector2();
        IntVector2 posCompare = new IntVector2();

        int i = 0;
        Dictionary<IntVector2, TileType> cache = new Dictionary<IntVector2, TileType>();
        foreach (var corridor in corridorLocations.Values)
        {
            pos.x = corridor.x;
            pos.y = corridor.y;

            GameObject go = ObjectPoolManager.Instance.Get(Properties.instance.corridor);
            corridors[i] = go;
            go.transform.SetParent(this.CorridorContainer.transform);
            go.transform.position = GetWorldPosition(pos);

            // Evaluate neighbours to give orientation to corridor background
            posCompare.x = pos.x - 1; posCompare.y = pos.y - 1;
            TileType swColor = GetTileType(posCompare, corridorLocations, cache);

            posCompare.x = pos.x - 1; posCompare.y = pos.y + 1;
            TileType nwColor = GetTileType(posCompare, corridorLocations, cache);

            posCompare.x = pos.x + 1; posCompare.y = pos.y + 1;
            TileType neColor = GetTileType(posCompare, corridorLocations, cache);

            posCompare.x = pos.x + 1; posCompare.y = pos.y - 1;
            TileType seColor = GetTileType(posCompare, corridorLocations, cache);

            posCompare.x = pos.x; posCompare.y = pos.y - 1;
            TileType sColor = GetTileType(posCompare, corridorLocations, cache);

            posCompare.x = pos.x - 1; posCompare.y = pos.y;
            TileType wColor = GetTileType(posCompare, corridorLocations, cache);

            posCompare.x = pos.x; posCompare.y = pos.y + 1;
            TileType nColor = GetTileType(posCompare, corridorLocations, cache);

            posCompare.x = pos.x + 1; posCompare.y = pos.y;
            TileType eColor = GetTileType(posCompare, corridorLocations, cache);

            // See if there is a door next to corridor file
            bool dS, dW, dN, dE;
            IsDoorFront(pos, out dS, out dW, out dN, out dE);

            Corridor c = go.GetComponent<Corridor>();

            // A pooled object without a Corridor component is still placed and merged, just
            // without auto-tiling.
            if (c != null)
            {
                go.GetComponent<Corridor>().AutoTile(
                    sColor,
                    swColor,
                    wColor,
                    nwColor,
                    nColor,
                    neColor,
                    eColor,
                    seColor,
                    dS,
                    dW,
                    dN,
                    dE);
            }
            i++;
        }

        // Reuses a merger already on the container; otherwise one is added.
        var merger = this.CorridorContainer.GetComponent<MeshMerger>() ?? this.CorridorContainer.AddComponent<MeshMerger>();
        merger.Merge();

        // Once merged, the individual pieces go back to the pool with all renderers re-enabled,
        // ready for the next Get.
        for (int x = 0; x < corridors.Length; x++)
        {
            ObjectPoolManager.Instance.Reset(corridors[x]);

            foreach (Renderer r in corridors[x].GetComponentsInChildren<Renderer>(true))
            {
                r.enabled = true;
            }
        }

        var mr = this.CorridorContainer.GetComponentsInChildren<Renderer>(true);
        bool blue = isPlayer || (SceneController.Instance.CurrentScene == Scene.SCOUT && SceneController.Instance.IsScoutingFriend);
        if (mr.Length > 0)
        {
            mr[0].sharedMaterial = blue ? corridorMaterialBlue : corridorMaterialRed;
        }
        BuildCeiling(corridorLocations);
    }

    /// <summary>
    /// Saves the controller's serialized data to PlayerPrefs, where LoadLocal will then use it in
    /// place of the bundled resource.
    /// </summary>
    public void SaveLocal(String filename)
    {
        String json = this.ShipController.SerializeData();
        // The key is the name without .json, the key LoadLocal reads.
        if (filename.EndsWith(".json"))
            filename = filename.Substring(0, filename.Length - ".json".Length);

        PlayerPrefs.SetString(filename, json);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Pushes the whole ship data to the admin update endpoint. A failure is only logged, not
    /// thrown, and local state stays as it is.
    /// </summary>
    public void SaveNetwork()
    {
        string url = Properties.instance.urls.admin.updateShip;
        TitanWWW request = new TitanWWW(url, ShipController.ShipData);
        CommunicationUtils.WaitForAdminRequest(request);
        if (!request.answer.isSuccess)
        {
            Debug.LogError("Failed to save ship on server");
        }
        else
        {
            Debug.Log("Ship saved");
        }
    }

    /// <summary>
    /// Returns true straight away when the build menu's room debug mode is on. Otherwise every
    /// room, with the bridge optional, must pass ValidateSingleRoom. If door toggling is allowed, a
    /// failing room gets a door toggle, and a true result from ToggleDoor is accepted without
    /// validating again. The first room that cannot be fixed makes the result false.
    /// </summary>
    public bool ValidateAllRooms(bool allowDoorToggle, bool includeBridge, bool saveToogleOnServer)
    {
        if (BuildMenu.Instance == null || !BuildMenu.Instance.DebugRooms)
        {
            foreach (var room in Rooms)
            {
                if (!includeBridge && room.data.roomType == RoomType.BRIDGE)
                {
                    continue;
                }
                if (!ValidateSingleRoom(room))
                {   
                    if (allowDoorToggle)
                    {
                        if (!room.ToggleDoor(saveToogleOnServer))
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
            }
        }
        return true;
    }

    /// <summary>
    /// A room counts as inside only if every one of its cells is a hull cell.
    /// </summary>
    private bool IsWithinShip(Room room)
    {
        Vector3[] worldPositions = room.GetWorldPositions();
        for (int i = 0; i < worldPositions.Length; i++)
        {
            if (!IsWithinShip(worldPositions[i]))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Moves a room that sticks out of the hull back inside by one grid offset. For each cell, the
    /// y offset is clamped into the hull's vertical range for that column, and then the x offset
    /// into the horizontal range for that row. Later cells can overwrite the offsets set by earlier
    /// ones. Example: a cell at (3,2) whose column's lowest hull cell is y 4 gives movementY 2. The
    /// room is then placed at its origin plus the offset, and its grid position is refreshed.
    /// </summary>
    public void SnapRoomInsideShip(Room room)
    {
        // Besides the early return, this call goes through Tiles, so the tiles field is loaded
        // before the Find helpers below read it directly.
        if (IsWithinShip(room))
        {
            return;
        }
        Vector3[] worldPositions = room.GetWorldPositions();

        int movementX = 0, movementY = 0;
        foreach (var w in worldPositions)
        {
            IntVector2 gridPos = GetGridPosition(w);

            int minYFirst = FindMinYTile(gridPos.x + movementX);
            if (minYFirst != -1 && gridPos.y + movementY < minYFirst)
            {
                movementY = minYFirst - gridPos.y;
            }
            else
            {
                int maxYFirst = FindMaxYTile(gridPos.x + movementX);
                if (maxYFirst != -1 && gridPos.y + movementY > maxYFirst)
                {
                    movementY = maxYFirst - gridPos.y;
                }
            }

            int minXFirst = FindMinXTile(gridPos.y + movementY);
            if (minXFirst != -1 && gridPos.x + movementX < minXFirst)
            {
                movementX = minXFirst - gridPos.x;
            }
            else
            {
                int maxXFirst = FindMaxXTile(gridPos.y + movementY);
                if (maxXFirst != -1 && gridPos.x + movementX > maxXFirst)
                {
                    movementX = maxXFirst - gridPos.x;
                }
            }
        }
        room.transform.position = GetWorldPosition(new IntVector2(room.data.gridX + movementX, room.data.gridY + movementY));
        room.UpdateGridPosition();
    }

    /// <summary>
    /// Clamps y into the grid, then looks for the leftmost hull cell in row y. If the row is empty,
    /// it steps one row toward the middle row and tries again. It returns −1 on reaching the
    /// middle; the middle row itself is searched only when the search starts there. Example: height
    /// 32 starting at y 30 checks rows 30 down to 17. FindMaxXTile and the two y versions below
    /// work the same way, from the other end or along columns.
    /// </summary>
    private int FindMinXTile(int y)
    {
        if (y >= tiles.GetLength(1))
        {
            y = tiles.GetLength(1) - 1;
        }
        else if (y < 0)
        {
            y = 0;
        }

        int middleOfShip = tiles.GetLength(1)/2;
        bool firstLoop = true;
        while (y != middleOfShip || firstLoop)
        {
            firstLoop = false;
            for (int x = 0; x < tiles.GetLength(0); x++)
            {
                if (tiles[x, y])
                {
                    return x;
                }
            }
            if (y < middleOfShip)
            {
                y++;
            }
            else if (y > middleOfShip)
            {
                y--;
            }
            else
            {
                return -1;
            }
        }
        return -1;
    }
    /// <summary>
    /// Same search as FindMinXTile, but scanning each row from the right, so it returns the
    /// rightmost hull cell.
    /// </summary>
    private int FindMaxXTile(int y)
    {
        if (y >= tiles.GetLength(1))
        {
            y = tiles.GetLength(1) - 1;
        }
        else if (y < 0)
        {
            y = 0;
        }

        int middleOfShip = tiles.GetLength(1)/2;
        bool firstLoop = true;
        while (y != middleOfShip || firstLoop)
        {
            firstLoop = false;
            for (int x = tiles.GetLength(0)-1; x >= 0; x--)
            {
                if (tiles[x, y])
                {
                    return x;
                }
            }
            if (y < middleOfShip)
            {
                y++;
            }
            else if (y > middleOfShip)
            {
                y--;
            }
            else
            {
                return -1;
            }
        }
        return -1;
    }
    /// <summary>
    /// Column version of FindMinXTile: clamps x, returns the lowest hull cell in the column, and
    /// moves toward the middle column when the column is empty.
    /// </summary>
    private int FindMinYTile(int x)
    {
        if (x >= tiles.GetLength(0))
        {
            x = tiles.GetLength(0) - 1;
        }
        else if (x < 0)
        {
            x = 0;
        }

        int middleOfShip = tiles.GetLength(0)/2;
        bool firstLoop = true;
        while (x != middleOfShip || firstLoop)
        {
            firstLoop = false;
            for (int y = 0; y < tiles.GetLength(1); y++)
            {
                if (tiles[x, y])
                {
                    return y;
                }
            }
            if (x < middleOfShip)
            {
                x++;
            }
            else if (x > middleOfShip)
            {
                x--;
            }
            else
            {
                return -1;
            }
        }
        return -1;
    }

    /// <summary>
    /// Column version that returns the highest hull cell, scanning each column downward from the
    /// top row.
    /// </summary>
    private int FindMaxYTile(int x)
    {
        if (x >= tiles.GetLength(0))
        {
            x = tiles.GetLength(0) - 1;
        }
        else if (x < 0)
        {
            x = 0;
        }

        int middleOfShip = tiles.GetLength(0)/2;
        bool firstLoop = true;
        while (x != middleOfShip||firstLoop)
        {
            firstLoop = false;
            for (int y = tiles.GetLength(1)-1; y >= 0; y--)
            {
                if (tiles[x, y])
                {
                    return y;
                }
            }
            if (x < middleOfShip)
            {
                x++;
            }
            else if (x > middleOfShip)
            {
                x--;
            }
            else
            {
                return -1;
            }
        }
        return -1;
    }


    /// <summary>
    /// A room is valid when every one of its cells lies in the hull and is covered by exactly one
    /// room, which must be itself, so the room has to be registered in the cell map. A non-module
    /// room also needs a corridor path from the bridge's door front to its own.
    /// </summary>
    public bool ValidateSingleRoom(Room room)
    {   
        Vector3[] worldPositions = room.GetWorldPositions();
        for (int i = 0; i < worldPositions.Length; i++)
        {
            if (!IsWithinShip(worldPositions[i]) || CountRoomsAtPosition(worldPositions[i]) != 1)
            {
                return false;
            }
        }

        if (room.data.roomType.GetCategory() != RoomCategory.MODULE)
        {
            IntVector2 bridgePos = Bridge.data.GetDoorFrontPositionInGrid();
            IntVector2 roomPos = room.data.GetDoorFrontPositionInGrid();
            List<GraphNode> path = CorridorPathfinder.Search(bridgePos, roomPos);

            if (path == null)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Creates the room from its data, parents it to the room container keeping its world position,
    /// drops the rooms cache and marks the pathfinder grid stale, because the new room can block
    /// paths.
    /// </summary>
    public Room BuildNewRoom(RoomData roomData)
    {
        Room room = Room.NewRoom(roomData, this);
        room.transform.SetParent(RoomContainer.transform, true);
        rooms = null;
        CorridorPathfinder.MustUpdate();

        return room;
    }

    /// <summary>
    /// Prepares the ship for the current scene. It puts the ship at the origin with no rotation,
    /// shows exhausts and weapons only in FIGHT and SCOUT, and enables the build or fight
    /// behaviours on the ship and its rooms. Floaters and ability icons are refreshed at the end.
    /// Throws for a scene not listed in the switch.
    /// </summary>
    public void SetupForScene()
    {
        Scene scene = SceneController.Instance.CurrentScene;

        if(NormalExhaustContainer != null)
        {
            NormalExhaustContainer.gameObject.SetActive(scene == Scene.FIGHT || scene == Scene.SCOUT);
        }
        // The weapons, set up with the ship in its first scene, show in FIGHT and SCOUT only.
        if (WeaponsC != null)
        {
            foreach (GameObject weapon in WeaponsC.Concat(WeaponsR).Concat(WeaponsL))
            {
                weapon.SetActive(scene == Scene.FIGHT || scene == Scene.SCOUT);
            }
        }

        transform.position = Vector3.zero;
        transform.localEulerAngles = Vector3.zero;
        switch (scene)
        {
            case Scene.BUILD:
                BuildShip.enabled = true;
                FightShip.enabled = false;
                foreach (Room r in Rooms)
                {
                    r.FightRoom.enabled = false;
                    r.BuildRoom.enabled = true;
                }
                SetRoofEnabled(false);
                break;
            case Scene.FIGHT:
                BuildShip.enabled = false;
                FightShip.enabled = true;
                foreach (Room r in Rooms)
                {
                    // Each room's build state is checked before fighting starts, and each fight
                    // room is initialised. Then the enemy ship's heroes are placed, and the ship
                    // is positioned for battle.
                    r.BuildRoom.CheckBuildState();
                    r.BuildRoom.enabled = false;
                    r.FightRoom.enabled = true;
                    r.FightRoom.Init();
                }
                
                SceneController.Instance.EnemyShip.AssignHeroesToRooms();
                // The fightShip field was filled by the FightShip property read a few lines above,
                // so it is not null here.
                fightShip.PositionShipForBattle();
                break;
            case Scene.STARMAP:
            case Scene.EXPEDITION:
            case Scene.ALLIANCEWAR:
                BuildShip.enabled = false;
                FightShip.enabled = false;
                foreach (Room r in Rooms)
                {
                    r.BuildRoom.enabled = false;
                    r.FightRoom.enabled = false;
                }
                break;
            case Scene.LEVELEDITOR:
                BuildShip.enabled = false;
                FightShip.enabled = false;
                foreach (Room r in Rooms)
                {
                    r.BuildRoom.enabled = false;
                    r.FightRoom.enabled = false;
                }
                break;
            // In SCOUT, only a non-player ship sets up its fight rooms and crew, and it enables
            // the enemy's crew members; the player's rooms keep their current component state.
            case Scene.SCOUT:
                BuildShip.enabled = false;
                FightShip.enabled = false;
                if (!isPlayer)
                {
                    foreach (Room r in Rooms)
                    {
                        r.BuildRoom.enabled = false;
                        r.FightRoom.enabled = false;
                        r.FightRoom.Init();
                    }
                    fightShip.Init();
                    CrewHero[] crew = SceneController.Instance.EnemyShip.FightShip.Crew;
                    if (crew != null)
                    {
                        for (int i = 0; i < crew.Length; i++)
                        {
                            crew[i].gameObject.GetComponent<CrewMember>().enabled = true;
                        }
                    }
                }
                break;
            case Scene.GACHA:
                BuildShip.enabled = false;
                FightShip.enabled = false;
                foreach (Room r in Rooms)
                {
                    r.FightRoom.enabled = false;
                    r.BuildRoom.enabled = false;
                }
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        foreach (Room room in Rooms)
        {
            room.UpdateFloaterPosition();
            room.UpdateAbilityIcon();
        }
    }

    /// <summary>
    /// Sends a new room to the server and marks it pending until the answer arrives. On failure it
    /// removes every local trace of the room, shows a message, syncs with the server and throws. On
    /// success it stores the server-assigned id and build time and records the build cost under
    /// that id.
    /// </summary>
    public IEnumerator NewRoomNetwork(Room newRoom, bool usePremiumForRest, CurrencyBag paid = null)
    {
        string url = usePremiumForRest ? Properties.instance.urls.client.rooms.createRoomRestWithPremium : Properties.instance.urls.client.rooms.createRoom;
        TitanWWW request = new TitanWWW(url, newRoom.data);

        // Wait for request to finish
        newRoom.requestPending = true;
        yield return StartCoroutine(CommunicationUtils.Instance.WaitForRequest(request));
        newRoom.requestPending = false;

        // Check answer
        if (!request.answer.isSuccess)
        {
            // deselect
            BuildUi.Instance.WorldInput.Deselect();
            
            // remove from world
            newRoom.transform.parent = null;
            newRoom.StopAllRoomCoroutines();
            CommonUi.Instance.ToggleServerRequestLoadingWheel(false, true);
            Destroy(newRoom.gameObject);
            newRoom.ParentShip.ShipController.RoomDatas.Remove(newRoom.data);
            newRoom.ParentShip.Rooms = null;
            newRoom.ParentShip.UpdateCorridors(true);
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Create_Room"));

            StartCoroutine(PlayerDataManager.Instance.SyncWithServer());

            throw new TitanException("Failed to create room on server " + newRoom.data, request.answer.statusCode);
        }
        else
        {
            NewRoomAnswer answer = JsonConvert.DeserializeObject<NewRoomAnswer>(request.answer.text);
            newRoom.data.roomId = answer.room.roomId;
			newRoom.data.secondsSinceBuild = answer.room.secondsSinceBuild;
			// The build start time is worked back from the server's elapsed seconds: now minus 30
			// seconds when the answer says 30.
			newRoom.data.buildDate = TitanTime.TitanUtcNow() - TimeSpan.FromSeconds(answer.room.secondsSinceBuild);

			UpgradeValue.RoomProperties roomProp = RoomPropertiesManager.Instance.GetRoomProperties(newRoom.data.roomType);
			// The recorded cost is that of the next level, index upgradeLevel + 1; a freshly
			// placed room's data still holds the level before construction.
			CurrencyBag cost = roomProp.upgradeValues[newRoom.data.upgradeLevel+1].cost;
			CurrencySink reason = newRoom.data.roomType.GetCategory() != RoomCategory.MODULE ? CurrencySink.BUILD : CurrencySink.BUILD_MODULE;

			if(usePremiumForRest)
			{
				// With premium, the bag paid (held resources plus gems for the missing part) is
				// what gets recorded.
				cost = paid ?? PlayerDataManager.Instance.CurrencyBag.ConvertMissingToPremium(cost, reason);
			}

			PlayerDataManager.Instance.SetCurrentBuildCost(newRoom.data.roomId, cost);
        }
    }

    /// <summary>
    /// Shape of the server's JSON answer to a room creation, read with Json.NET.
    /// </summary>
    public class NewRoomAnswer
    {
        public RoomAnswer room;

        public class RoomAnswer
        {
            public string roomId;
			public long secondsSinceBuild;
        }
    }

    /// <summary>
    /// Asks the server to start upgrading a room, using a URL with the room id filled in, and runs
    /// the wait on SceneController's coroutine runner. On failure the room is checked against the
    /// server, player data is synced, a message is shown, and the method throws. On success the
    /// upgrade start time is worked back from the elapsed seconds, and the start is reported to
    /// analytics.
    /// </summary>
    public IEnumerator UpgradeRoomNetwork(Room room, bool usePremiumForMissingResources)
    {
        room.requestPending = true;


        string url = string.Format(usePremiumForMissingResources ? Properties.instance.urls.client.rooms.upgradeRoomRestWithPremium : Properties.instance.urls.client.rooms.upgradeRoom, room.data.roomId);

        TitanWWW request = new TitanWWW(url);
        yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(request));

        room.requestPending = false;
        if (!request.answer.isSuccess)
        {
            // Reset the local model
            room.CheckConsistencyWithServer();
			SceneController.Instance.StartCoroutine(PlayerDataManager.Instance.SyncWithServer());

            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Start_Room_Upgrade"));

            throw new TitanException("Couldn't upgrade " + room.data + " on the server", request.answer.statusCode);
        }
        else
        {
            UpgradeAnswer answer = JsonConvert.DeserializeObject<UpgradeAnswer>(request.answer.text);
            room.data.secondsSinceUpgrade = answer.secondsSinceUpgrade;
			room.data.upgradeDate = TitanTime.TitanUtcNow() - TimeSpan.FromSeconds(answer.secondsSinceUpgrade);

            Analytics.EventRoomStart(room.data.upgradeLevel, room.data.roomType, room.data.roomId);            
        }
    }
    /// <summary>
    /// Shape of the upgrade answer: seconds since the upgrade began.
    /// </summary>
    private class UpgradeAnswer
    {
        public long secondsSinceUpgrade;
    }

    private class RebuildAnswer
    {
        public long secondsSinceRebuild;
    }

    /// <summary>
    /// Reports a moved room to the server; nothing is sent in the level editor. The room id may
    /// still be pending from NewRoomNetwork, so the method waits for it and shows the loading wheel
    /// if the wait passes five seconds. On success the position and door become the last confirmed
    /// state. On failure the room returns to that state, and corridors, server sync and a message
    /// follow before the throw.
    /// </summary>
    public IEnumerator MoveRoomNetwork(Room room)
    {
        if (SceneController.Instance.CurrentScene == Scene.LEVELEDITOR)
        {
            yield break;
        }

        // Wait for roomId
        float startTime = Time.time;
        bool tooktooLong = false;
        while (String.IsNullOrEmpty(room.data.roomId))
        {
            if (Time.time - startTime > 5 && !tooktooLong)
            {
                CommonUi.Instance.ToggleServerRequestLoadingWheel(true);
                tooktooLong = true;
            }
            yield return new WaitForSeconds(0.1f);
        }
        if (tooktooLong)
        {
            CommonUi.Instance.ToggleServerRequestLoadingWheel(false);
        }

        // Update affected rooms
        if (room.data.roomType.GetCategory() == RoomCategory.MODULE)
        {
            room.SetModuleBonuses();
        }

        // Let the server know
        string url = String.Format(Properties.instance.urls.client.rooms.moveRoom, room.data.roomId, room.data.gridX, room.data.gridY, room.data.doorPlacement);
        TitanWWW request = new TitanWWW(url, null, false, false, Properties.instance.urls.client.rooms.moveRoom);
        yield return StartCoroutine(CommunicationUtils.Instance.WaitForRequest(request));

        // Check for error
        if (!request.answer.isSuccess)
        {
            // Move back to the last successful position
            Debug.Log("The request was not succesful");
            // Only the first stored cell is used as the anchor to rebuild the room's world
            // position; snapping then keeps it inside the player's hull.
            room.transform.position = room.ParentShip.GetWorldPosition(new IntVector2(room.lastSuccessfulgridPosition[0].x, room.lastSuccessfulgridPosition[0].y));
            room.data.doorPlacement = room.lastSuccessfulDoorPlacement;
            room.UpdateGridPosition();
            SceneController.Instance.PlayerShip.SnapRoomInsideShip(room);
            room.UpdateFloaterPosition();
            room.ParentShip.CorridorPathfinder.MustUpdate();
            room.ParentShip.UpdateCorridors(false);
            room.CheckConsistencyWithServer();

            StartCoroutine(PlayerDataManager.Instance.SyncWithServer());
            
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Move_Room"));

            throw new TitanException("Could not move " + room.data + " on server.", request.answer.statusCode);
        }
        else
        {
            room.lastSuccessfulDoorPlacement = room.data.doorPlacement;
            room.lastSuccessfulgridPosition = room.data.GetGridPositions();
            yield break;
        }
    }

    /// <summary>
    /// Resets the ship to a bare bridge. All room data is cleared, the first bridge found is reset
    /// to level 1 at a fixed grid position and door placement and added back, and every other room
    /// is destroyed. The ship type and corridors are then updated. The rooms cache is dropped
    /// before the loop so the loop sees the real children.
    /// </summary>
    public void Clear()
    {
        ShipController.RoomDatas.Clear();
        rooms = null;
        bool bridgeDone = false;
        foreach (Room r in Rooms)
        {
            if (r.data.roomType == RoomType.BRIDGE && !bridgeDone)
            {
                r.data.upgradeLevel = 1;
                r.data.destroyed = false;
                r.data.buildFinished = true;
                r.data.gridX = 16;
                r.data.gridY = 16;
                r.data.doorPlacement = 6;
                r.Init(r.data, this);
                ShipController.RoomDatas.Add(r.data);
                bridgeDone = true;
            }
            else
            {
                if (SceneController.Instance.CurrentScene == Scene.BUILD && r.BuildRoom.Selected)
                {
                    BuildUi.Instance.WorldInput.Deselect();
                }
                // DestroyImmediate takes the room out of the hierarchy at once, so the rescan
                // after the loop and the ship-type check no longer count it.
                DestroyImmediate(r.gameObject);
            }

        }
        rooms = null;
        CheckShipUpgrade();
        UpdateCorridors(false);
    }

    /// <summary>
    /// Removes a room's data and destroys its object immediately, deselecting it first if it was
    /// selected in the build scene. For the bridge only an error is logged and the removal still
    /// proceeds. A ship-type check runs for every other room type, and corridors are rebuilt in all
    /// cases.
    /// </summary>
    public void DebugRemoveRoom(Room room)
    {
        if (room.data.roomType == RoomType.BRIDGE)
        {
            Debug.LogError("Can't remove the bridge");
        }

        ShipController.RoomDatas.Remove(room.data);
        if (SceneController.Instance.CurrentScene == Scene.BUILD && room.BuildRoom.Selected)
        {
            BuildUi.Instance.WorldInput.Deselect();
        }
        DestroyImmediate(room.gameObject);
        rooms = null;

        if (room.data.roomType != RoomType.BRIDGE)
        {
            CheckShipUpgrade();
        }
        UpdateCorridors(false);

    }

    /// <summary>
    /// Puts the ship at the origin with no rotation before loading, so grid-to-world conversions
    /// during the rebuild start from zero.
    /// </summary>
    public void LoadFromData(ShipData shipDataIn)
    {
        transform.position = Vector3.zero;
        transform.rotation = Quaternion.Euler(Vector3.zero);
        this.ShipController.ShipData = shipDataIn;
        this.Load();
    }

    /// <summary>
    /// Rebuilds the ceiling: one pooled tile for every hull cell not used by a corridor or a room.
    /// The tiles are merged into one mesh, and then their renderers are re-enabled and they go back
    /// to the pool. The room cells are gathered into a plain list, so each cell check scans every
    /// room cell.
    /// </summary>
    public void BuildCeiling(Dictionary<IntVector2, GraphNode> corridors)
    {
        Destroy(CeilingContainer);
        CeilingContainer = new GameObject();
        CeilingContainer.transform.SetParent(transform);
        CeilingContainer.transform.localPosition = Vector3.zero;
        CeilingContainer.transform.localRotation = Quaternion.identity;
        CeilingContainer.name = "CeilingContainer";

        int gridWidth = Tiles.GetLength(0);
        int gridHeight = Tiles.GetLength(1);

        IntVector2 pos = new IntVector2();

        List<GameObject> ceilings = new List<GameObject>();

        List<RoomData> roomDatas = ShipController.RoomDatas;
        List<IntVector2> roomGridPositions = new List<IntVector2>();

        for (int i = 0; i < roomDatas.Count; i++)
        {
            roomGridPositions.AddRange(roomDatas[i].GetGridPositions());
        }

        for (int x = 0; x < gridWidth; x++)
        {
            for (int y = 0; y < gridHeight; y++)
            {
                pos.x = x;
                pos.y = y;
                Vector3 worldPostion = GetWorldPosition(pos);
                // Reads the tiles field directly; Tiles was read just above, so it is loaded.
                if (!tiles[x, y] || corridors.ContainsKey(pos) || roomGridPositions.Contains(pos))
                {
                    continue;
                }

                GameObject ceiling = ObjectPoolManager.Instance.Get(ceilingTilePrefab);
                ceiling.transform.SetParent(CeilingContainer.transform);
                // Each tile is placed at the cell's world corner plus a fixed offset, and raised
                // on y.
                ceiling.transform.position = worldPostion + new Vector3(1, 0.8f, 1);
                ceilings.Add(ceiling);
                ceiling.transform.localRotation = Quaternion.identity;
            }
        }

        var merger = CeilingContainer.GetComponent<MeshMerger>() ?? CeilingContainer.AddComponent<MeshMerger>();
        merger.Merge();

        for (int i = 0; i < ceilings.Count; i++)
        {
            ceilings[i].GetComponent<MeshRenderer>().enabled = true;
            ObjectPoolManager.Instance.Reset(ceilings[i]);
        }
    }

    /// <summary>
    /// Tries every integer position across the grid around the ship until the room fits. Each
    /// candidate moves the room, refreshes its cells and marks the pathfinder stale. If the room is
    /// invalid, its door is toggled, and the position is skipped when that fails. The first
    /// position where all rooms, the bridge included, validate returns true; otherwise the room
    /// stays at the last position tried and the method returns false. Example: width 32 with the
    /// ship at the origin tries x from −16 to 16 − room width.
    /// </summary>
    public bool FitRoomInShip(Room room, bool saveToogleOnServer)
    {
        int gridWidth = GridWidth;
        int gridHeight = GridHeight;

        Vector3 shipPos = transform.position;
        float roomPositionY = room.transform.position.y;

        IntVector2 roomSize = room.data.roomType.Size();

        for (int x = Mathf.RoundToInt(shipPos.x - gridWidth / 2); x <= shipPos.x + gridWidth / 2 - roomSize.x; x++)
        {
            for (int y = Mathf.RoundToInt(shipPos.z - gridHeight / 2); y <= shipPos.z + gridHeight / 2 - roomSize.y; y++)
            {
                room.transform.position = new Vector3(x, roomPositionY, y);
                room.UpdateGridPosition();
                this.CorridorPathfinder.MustUpdate();

                bool found = false;
                if (!ValidateSingleRoom(room))
                {
                    if (!room.ToggleDoor(saveToogleOnServer))
                        continue;
                }
                if (ValidateAllRooms(true, true, saveToogleOnServer))
                {
                    found = true;
                }

                if (found)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Shifts the point into ship space, floors each axis and adds half the grid, so the grid is
    /// centred on the ship. World z becomes grid y. Example: width 32 gives a half of 16, and world
    /// x −0.5 floors to −1, which is cell 15.
    /// </summary>
    public IntVector2 GetGridPosition(Vector3 worldPosition)
    {
        worldPosition -= transform.position;

        int gridWidth = GridWidth/2;
        int gridHeight = GridHeight/2;


        int x = Mathf.FloorToInt(worldPosition.x) + gridWidth;
        int y = Mathf.FloorToInt(worldPosition.z) + gridHeight;

        return new IntVector2(x, y);
    }

    /// <summary>
    /// Inverse of GetGridPosition, returning the cell's lower corner at the ship's height: cell 15
    /// with width 32 gives x −1. Unary minus binds before the division, so an odd width 33 gives
    /// (−33)/2 = −16, the same half as 33/2 = 16 with the sign flipped.
    /// </summary>
    public Vector3 GetWorldPosition(IntVector2 gridPosition)
    {
        int gridWidth = -GridWidth/2;
        int gridHeight = -GridHeight/2;
        Vector3 shipPos = transform.position;

        return new Vector3(gridPosition.x + gridWidth + shipPos.x, shipPos.y, gridPosition.y + gridHeight + shipPos.z);
    }

    /// <summary>
    /// Collects the fight component of every SHIELD room; the result is an empty array when there
    /// are none.
    /// </summary>
    public FightRoom[] GetShieldRooms()
    {
        List<FightRoom > shields = new List<FightRoom>();

        foreach (Room room in Rooms)
        {
            if (room.data.roomType == RoomType.SHIELD)
            {
                shields.Add(room.FightRoom);
            }
        }
        return shields.ToArray();
    }

    /// <summary>
    /// Returns the upgrade level of the first RADAR room found, or 0 when the ship has no radar.
    /// </summary>
    public int GetRadarLevel()
    {
        foreach (Room room in Rooms)
        {
            if (room.data.roomType == RoomType.RADAR)
            {
                return room.data.upgradeLevel;
            }
        }
        return 0;
    }

    /// <summary>
    /// Replaces the ship data with the bundled default data, keeping the current name and id. Every
    /// room's id is cleared and its ship id set, and the result is pushed to the admin update
    /// endpoint; a failure throws. The scene is not rebuilt here, because Load is not called.
    /// </summary>
    public void DebugSetToTutorialState()
    {
        TextAsset tutorialShip = ResourceLoader.Instance.Load<TextAsset>("defaultshipdata");
        ShipData scrapShipData = JsonConvert.DeserializeObject<ShipData>(tutorialShip.text);
        scrapShipData.name = this.ShipController.ShipName;
        scrapShipData.shipId = this.ShipController.ShipId;
        for (int i = 0; i < scrapShipData.rooms.Count; i++)
        {
            scrapShipData.rooms[i].roomId = string.Empty;
            scrapShipData.rooms[i].shipId = scrapShipData.shipId;
        }
        this.ShipController.ShipData = scrapShipData;
        
        string url = Properties.instance.urls.admin.updateShip;
        TitanWWW request = new TitanWWW(url, ShipController.ShipData);
        CommunicationUtils.WaitForAdminRequest(request);
        if (!request.answer.isSuccess)
        {
            throw new TitanException("Failded to set ship to tutorial state", request.answer.statusCode);
        }
    }

    public List<Room> GetAllRoomsOfType(RoomType type)
    {
        List<Room> rooms = new List<Room>();

        foreach (Room room in Rooms)
        {
            if (room.data.roomType == type)
            {
                rooms.Add(room);
            }
        }
        return rooms;
    }

    /// <summary>
    /// Moves a room's registration in the cell map: the room is removed from each old cell and
    /// added to each new one. Cells left empty keep an empty list. A cell listed twice in
    /// newPositions registers the room twice, which then counts as an overlap.
    /// </summary>
    public void UpdateRoomPositions(Room r, IntVector2[] oldPositions, IntVector2[] newPositions)
    {
        if (oldPositions != null)
        {
            for (int i = 0; i < oldPositions.Length; i++)
            {
                IntVector2 intVector = oldPositions[i];
                if (roomPositions.ContainsKey(intVector) && roomPositions[intVector] != null)
                {
                    roomPositions[intVector].Remove(r);
                }
            }
        }
        if (newPositions != null)
        {
            for (int i = 0; i < newPositions.Length; i++)
            {
                IntVector2 intVector = newPositions[i];
                if (!roomPositions.ContainsKey(intVector))
                {
                    roomPositions.Add(intVector, new List<Room>());
                }
                roomPositions[newPositions[i]].Add(r);
            }
        }

    }

    /// <summary>
    /// Unhealthy when bridge health is below 50. Otherwise a quarter or more of the ability rooms
    /// must not be destroyed: 1 destroyed out of 4 gives exactly 0.25, which is not below .25, so
    /// the ship is unhealthy. With no ability rooms the ratio is 0/0, which is NaN, the comparison
    /// is false, and the ship counts as unhealthy.
    /// </summary>
    public bool IsHealthy()
    {
        if (Bridge.data.health < 50)
        {
            return false;
        }

        int destroyedRooms = 0;
        int crewableRooms = 0;
        for (int i = 0; i < Rooms.Length; i++)
        {
            if (Rooms[i].data.roomType.IsAbility())
            {
                // The build state is checked before the destroyed flag is read, so the flag is
                // current.
                Rooms[i].BuildRoom.CheckBuildState();
                ++crewableRooms;
                if (Rooms[i].data.destroyed)
                {
                    ++destroyedRooms;
                }
            }
        }

        var ratio = destroyedRooms / (float)crewableRooms; 
        return ratio < .25f;
    }

	/// <summary>
	/// Sums, over every room of the type, that room level's production speed times the room's
	/// module production bonus. Throws for a type that produces nothing; with no rooms of the type
	/// the result is 0.
	/// </summary>
	public float GetProductionSpeed(RoomType type)
    {
        if (!type.IsResourceProduction())
        {
            throw new TitanException("Trying to get production speed for non production room type", TitanErrorCode.UNKNOWN);
        }

        float totalSpeed = 0;
        foreach (Room room in GetAllRoomsOfType(type))
        {            
            float multi = room.ModuleBonuses.production;
            UpgradeValue.RoomUpgradeValue roomUpgradeValue = RoomPropertiesManager.Instance.GetRoomProperties(type).upgradeValues[room.data.upgradeLevel];
			totalSpeed += roomUpgradeValue.speed * multi;
        }

        return totalSpeed;
    }

    /// <summary>
    /// Rebuilds the canon controller map and the three weapon lists from the current model. Centre
    /// canons always get controllers; right-side canons get them only on the player's ship and
    /// left-side ones only on the enemy's.
    /// </summary>
    public void SetupCanons()
    {
        this.FightShip.Canons = new Dictionary<RoomType, CanonController>();

        UnityEngine.Transform container = model.transform.Find("WeaponsC");
        WeaponsC = new List<GameObject>();
        SetupCanonSide(container, true, WeaponsC);

        container = model.transform.Find("WeaponsR");
        WeaponsR = new List<GameObject>();
        SetupCanonSide(container, isPlayer, WeaponsR);

        container = model.transform.Find("WeaponsL");
        WeaponsL = new List<GameObject>();
        SetupCanonSide(container, !isPlayer, WeaponsL);
    }

    /// <summary>
    /// Each mount is named after a room type, in the form TYPE_suffix. Existing children are
    /// cleared, and if the ship has rooms of that type, one level-1 canon is built, scaled by the
    /// strongest room's level requirement and coloured red unless the ship is blue. It is visible
    /// only in FIGHT and SCOUT. With addScript, a controller bound to all rooms of that type is
    /// attached.
    /// </summary>
    private void SetupCanonSide(Transform weaponContainer, bool addScript, List<GameObject> canons)
    {
        foreach (UnityEngine.Transform weaponSide in weaponContainer)
        {
            // Enum.IsDefined is case-sensitive, so the prefix is upper-cased before checking it
            // against the RoomType names.
            string name = weaponSide.name.Split('_')[0].ToUpper();

            if (!Enum.IsDefined(typeof(RoomType), name))
            {
                continue;
            }

            RoomType roomType = (RoomType)(Enum.Parse(typeof(RoomType), name, true));

            // Destroy child if any
            while (weaponSide.childCount > 0)
            {
                // Destroy is deferred, so the child is also detached; otherwise childCount would
                // not drop and the loop would never end.
                Destroy(weaponSide.GetChild(0).gameObject);
                weaponSide.GetChild(0).parent = null;
            }

            var roomUpgradeValues = RoomPropertiesManager.Instance.GetRoomProperties(roomType).upgradeValues;
            int currentLevelRequirement = 0;
            int maxLevelRequirement = roomUpgradeValues[roomUpgradeValues.Length - 1].requirement;
            var canonRooms = new List<FightRoom>();
            foreach (var room in Rooms)
            {
                if (room.data.roomType != roomType)
                {
                    continue;
                }
                canonRooms.Add(room.FightRoom);
                if (roomUpgradeValues[room.data.upgradeLevel].requirement > currentLevelRequirement)
                {
                    currentLevelRequirement = roomUpgradeValues[room.data.upgradeLevel].requirement;
                }
            }
            if (canonRooms.Count <= 0)
            {
                continue;
            }
            GameObject canonPrefab = ResourceLoader.Instance.Load<GameObject>("Weapons/Prefabs/" + roomType + "/" + roomType + "_lvl01_A");
            if (canonPrefab == null)
            {
                Debug.LogWarning("No canon prefab found for " + roomType);
                continue;
            }
            GameObject canon = Instantiate(canonPrefab);
            canon.transform.SetParent(weaponSide);
            canon.transform.localPosition = Vector3.zero;
            canon.transform.localRotation = Quaternion.identity;
            // Example: a top requirement of 10, a current best of 4 and the default maximum 1.5
            // give 1 + 0.5 × 0.4 = 1.2 times the prefab's scale; no rooms above requirement 0
            // leave the scale unchanged.
            canon.transform.localScale = canon.transform.localScale * (1 + (maxWeaponScale - 1) * (currentLevelRequirement / (float)maxLevelRequirement));

            bool blue = isPlayer || (SceneController.Instance.CurrentScene == Scene.SCOUT && SceneController.Instance.IsScoutingFriend);            
			if(!blue)
            {
                Material material = ResourceLoader.Instance.Load<Material>("Weapons/Materials/Weapons_R");
                foreach (Renderer r in canon.GetComponentsInChildren<Renderer>(true))
                {
                    r.sharedMaterial = material;
                }
            }
            canons.Add(canon);
            canon.SetActive(SceneController.Instance.CurrentScene == Scene.FIGHT || SceneController.Instance.CurrentScene == Scene.SCOUT);
            if (addScript)
            {
                var canonController = canon.AddComponent<CanonController>();
                // Dictionary.Add throws if two mounts on controller-bearing sides share a room
                // type.
                this.FightShip.Canons.Add(roomType, canonController);
                canonController.Init(canonRooms.ToArray(), soundMixerGroup, this, roomType);
            }
        }
    }

    /// <summary>
    /// Maps each armory research to the key of its value in the research data, as read by GetPower;
    /// an unlisted research throws.
    /// </summary>
    public string ArmoryResearchTypeToValueString(ArmoryResearchType researchType)
    {
        switch (researchType)
        {
            case ArmoryResearchType.EXPLOSIVE_SHELLS:
                return "physical_damage_factor";
            case ArmoryResearchType.HARDENED_HULL:
                return "bridge_hp_factor";
            case ArmoryResearchType.HULLBREAKER:
                return "bridge_damage_factor";
            case ArmoryResearchType.MEGASHIELDS:
                return "shield_hp_factor";
            case ArmoryResearchType.REINFORCED_WALLS:
                return "room_hp_factor";
            case ArmoryResearchType.SHIELD_PIERCING:
                return "pierce_damage_factor";
            case ArmoryResearchType.SHOCK_SHOTS:
                return "room_damage_factor";
            case ArmoryResearchType.SUPERCHARGE:
                return "energy_damage_factor";
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Returns the EnemyPower override when set. Otherwise it adds up six parts: armory research,
    /// turrets, bridge, ability rooms matched with a hero, unmatched ability rooms and hero power.
    /// Each part is weighted by its configured factor, the total is scaled by how close the mix is
    /// to the ideal ratio for the bridge level, and the result is rounded.
    /// </summary>
    public int GetPower()
    {
        if (EnemyPower != null)
        {
            return (int)EnemyPower;
        }
        float heroPower = 0;
        //total power of all assigned rooms
        float assignedRoomsPower = 0;
        //total power of all Bridge rooms
        float bridgePower = 0;
        //total power of all unassigned rooms
        float unassignedRoomsPower = 0;
        float armoryPower = 0;
        float turretPower = 0;





        float powerBase = GameSettingsManager.Instance.GameSettings.powerFormulaSettings.armoryPowerBase;
        float powerConstant = GameSettingsManager.Instance.GameSettings.powerFormulaSettings.armoryPowerConstant;

        // Each research above level 0 adds base^((value − correction) × multi) + value × constant.
        // Most research uses multi 50 and correction 1; MEGASHIELDS uses 100 and 0. Example: value
        // 1.1 with base 1.05 gives 1.05^5 ≈ 1.276, plus 1.1 × constant.
        foreach (KeyValuePair<ArmoryResearchType, int> pair in ShipController.ShipData.ArmoryUpgrades)
        {
            if (pair.Value > 0)
            {
                float multi = 50f;
                if (pair.Key == ArmoryResearchType.MEGASHIELDS)
                {
                    multi = 100f;
                }
                string researchString = ArmoryResearchTypeToValueString(pair.Key);
                int researchLevel = ShipController.ShipData.ArmoryUpgrades[pair.Key];
                float value = ArmoryManager.GetResearchArmoryData()[pair.Key][researchLevel].values[researchString];

                float correction = 1;
                if (pair.Key == ArmoryResearchType.MEGASHIELDS)
                {
                    correction = 0f;
                }

                armoryPower = armoryPower + Mathf.Pow(powerBase, (value - correction) * multi) + value * powerConstant;
            }
            
        }

		turretPower = calcTurretPower ();
        List <Room> allAssignableRooms = new List<Room>();

        // Ability rooms go into the hero matching below, and the bridge adds its own power; any
        // other room type adds nothing here, and turrets are counted separately.
        foreach (Room room in Rooms)
        {
            if (room.data.roomType.IsAbility())
            {
                allAssignableRooms.Add(room);
            }
            else if (room.data.roomType == RoomType.BRIDGE)
            {
                bridgePower += calcRoomPower(room);
            }
        }
        var allRoomPowers = new List<Pair<RoomType, float>>();
        foreach (Room room in allAssignableRooms)
        {
            allRoomPowers.Add(new Pair<RoomType, float>(room.data.roomType, calcRoomPower(room)));
        }
        // Room powers are sorted ascending, so scanning from the end gives each hero the strongest
        // remaining room of its type.
        allRoomPowers = allRoomPowers.OrderBy(o => o.Second).ToList();
        // The heroes come from the whole hero inventory, not this ship's active list. Trait and XP
        // heroes are then dropped, and the rest are ordered by power, strongest first.
        var heroList = new List<Hero>(HeroSelectionLine.Instance.HeroInventory);
        if (heroList == null)
        {
            return 0;
        }

        for (int i = heroList.Count - 1; i >= 0; i--)
        {
            if (heroList[i].GetCategory() == HeroCategory.TRAIT_HERO || heroList[i].GetCategory() == HeroCategory.XP_HERO)
            {
                heroList.RemoveAt(i);
            }
        }
        heroList = heroList.OrderByDescending(o => o.GetPowerForHero()).ToList();

        // Without a scene-specific limit, as in the level editor, up to 100 heroes can be matched;
        // elsewhere the limit is the player's normal plus premium combat slots.
        int maxHeroesTotalCombatSlotCount = 100;
        if (SceneController.Instance.CurrentScene != Scene.LEVELEDITOR)
        {
            maxHeroesTotalCombatSlotCount = PlayerDataManager.Instance.CombatSlots + PlayerDataManager.Instance.PremiumCombatSlots;
        }

        int numberOfHeroes = 0;
        //goes through heroes from highest to lowest power
        foreach (var hero in heroList)
        {
            // Each hero takes at most one room, removed from the list once taken, so two heroes
            // never share a room. Heroes whose type has no room left add no power.
            for (int i = allRoomPowers.Count - 1; i >= 0; i--)
            {
                if (hero.GetRoomType() == allRoomPowers[i].First)
                {
                    numberOfHeroes++;
                    heroPower = heroPower + hero.GetPowerForHero();
                    assignedRoomsPower = assignedRoomsPower + allRoomPowers[i].Second;
                    allRoomPowers.RemoveAt(i);
                    break;
                }
            }
            if (numberOfHeroes >= maxHeroesTotalCombatSlotCount)
            {
                break;
            }
        }

        if (SceneController.Instance.CurrentScene != Scene.LEVELEDITOR)
        {
            // Hero power is scaled by the factor for the player's total number of combat slots,
            // outside the level editor only.
            heroPower = heroPower * getHeroNumberFactor(PlayerDataManager.Instance.getTotalNumberOfCombatSlots());
        }
        else if (SceneController.Instance.CurrentScene != Scene.LEVELEDITOR)
        {
            heroPower = heroPower * getHeroNumberFactor(heroList.Count);
        }


        // Rooms no hero took add their power to the unassigned part.
        foreach (var power in allRoomPowers)
        {
            unassignedRoomsPower += power.Second;
        }

        return (int)Math.Round(GetAdjustedPowerComparedToIdealRatio(
            heroPower * GameSettingsManager.Instance.GameSettings.powerFormulaSettings.powerFactors.heroes,
            bridgePower * GameSettingsManager.Instance.GameSettings.powerFormulaSettings.powerFactors.bridge,
            assignedRoomsPower * GameSettingsManager.Instance.GameSettings.powerFormulaSettings.powerFactors.assignedRooms,
            unassignedRoomsPower * GameSettingsManager.Instance.GameSettings.powerFormulaSettings.powerFactors.unassignedRooms,
            armoryPower * GameSettingsManager.Instance.GameSettings.powerFormulaSettings.powerFactors.armory,
            turretPower * GameSettingsManager.Instance.GameSettings.powerFormulaSettings.powerFactors.autoTurret)
        );
    }

    /// <summary>
    /// Straight line through (minHeroes, minScaling) and (maxHeroes, maxScaling), extended beyond
    /// both ends without clamping. Example: heroes 2 to 6 and scaling 0.5 to 1.0 give 0.5 + 2 × 0.5
    /// / 4 = 0.75 for 4 heroes.
    /// </summary>
    public float getHeroNumberFactor(int numberOfHeroes)
    {
        GameSettings.PowerFormulaSettings pSettings = GameSettingsManager.Instance.GameSettings.powerFormulaSettings;
        float minHeroScaling = pSettings.minScalingNoOfHeroes;
        float maxHeroScaling = pSettings.maxScalingNoOfHeroes;
        float minHeroNo = pSettings.minHeroes;
        float maxHeroNo = pSettings.maxHeroes;

        return minHeroScaling + (numberOfHeroes - minHeroNo) * (maxHeroScaling - minHeroScaling) / (maxHeroNo - minHeroNo);
    }

    /// <summary>
    /// Compares each part's share of the total with the ideal share for the current bridge level.
    /// The gap, weighted by each ideal share and doubled, lowers the multiplier from max toward
    /// min. Example: ideals 0.5/0.5 against actuals 0.7/0.3 give 2 × (0.2 × 0.5 + 0.2 × 0.5) = 0.4,
    /// so the scaling is 0.6; with bounds 0.8 to 1.2 the multiplier is 0.8 + 0.4 × 0.6 = 1.04. A
    /// total of zero divides 0 by 0 and gives NaN.
    /// </summary>
    private float GetAdjustedPowerComparedToIdealRatio(float heroesPower, float bridgePower, float assignedRoomsPower, float unassignedRoomsPower, float armoryPower, float turretPower)
    {
        GameSettings.PowerFormulaSettings pSettings = GameSettingsManager.Instance.GameSettings.powerFormulaSettings;
        float powerBeforeRatioAjustment = heroesPower + bridgePower + assignedRoomsPower + unassignedRoomsPower + armoryPower + turretPower;

        float playersHeroesRatio = heroesPower / powerBeforeRatioAjustment;
        float playersBridgeRatio = bridgePower / powerBeforeRatioAjustment;
        float playersAssignedRoomsRatio = assignedRoomsPower / powerBeforeRatioAjustment;
        float playersUnassignedRoomsRatio = unassignedRoomsPower / powerBeforeRatioAjustment;
        float playersArmoryRatio = armoryPower / powerBeforeRatioAjustment;
        float playersTurretRatio = turretPower / powerBeforeRatioAjustment;

        int bridgeLevel = 0;
        // Iterates the rooms field, not Rooms, so the cache must already be filled, which GetPower
        // does before calling here.
        foreach (Room r in rooms)
        {
            if (r.data.roomType == RoomType.BRIDGE)
            {
                bridgeLevel = r.data.upgradeLevel;
            }
        }

        GameSettings.IdealRatioMap idealRatioMap = null;
        // When several maps cover the bridge level, the last one in the list wins; when none does,
        // the method throws.
        foreach (GameSettings.IdealRatioMap ratio in pSettings.idealRatios)
        {
            if (bridgeLevel >= ratio.MinLevel && bridgeLevel <= ratio.MaxLevel)
                idealRatioMap = ratio;
        }

        if (idealRatioMap == null)
        {
            string strErrorMessage = "GetAdjustedPowerComparedToIdealRatio - Did not find an ideal ratio for bridge level : " + bridgeLevel;
            throw new TitanException(strErrorMessage, TitanErrorCode.UNKNOWN);
        }

        float idealRatioTotal = idealRatioMap.Heroes +
        idealRatioMap.Bridge +
        idealRatioMap.AssignedRooms +
        idealRatioMap.UnassignedRooms +
        idealRatioMap.Armory +
        idealRatioMap.AutoTurret;

        float idealHeroesRatio = idealRatioMap.Heroes / idealRatioTotal;
        float idealBridgeRatio = idealRatioMap.Bridge / idealRatioTotal;
        float idealAssignedRoomsRatio = idealRatioMap.AssignedRooms / idealRatioTotal;
        float idealUnassignedRoomsRatio = idealRatioMap.UnassignedRooms / idealRatioTotal;
        float idealArmoryRatio = idealRatioMap.Armory / idealRatioTotal;
        float idealTurretRatio = idealRatioMap.AutoTurret / idealRatioTotal;

        float differenceHeroesRatio = Math.Abs(idealHeroesRatio - playersHeroesRatio);
        float differenceBridgeRatio = Math.Abs(idealBridgeRatio - playersBridgeRatio);
        float differenceAssignedRoomsRatio = Math.Abs(idealAssignedRoomsRatio - playersAssignedRoomsRatio);
        float differenceUnassignedRoomsRatio = Math.Abs(idealUnassignedRoomsRatio - playersUnassignedRoomsRatio);
        float differenceArmoryRatio = Math.Abs(idealArmoryRatio - playersArmoryRatio);
        float differenceTurretRatio = Math.Abs(idealTurretRatio - playersTurretRatio);

        //stronger weight to higher power building categories
        float totalDifference = 2f * (
            (differenceHeroesRatio * idealHeroesRatio) +
            (differenceBridgeRatio * idealBridgeRatio) +
            (differenceAssignedRoomsRatio * idealAssignedRoomsRatio) +
            (differenceUnassignedRoomsRatio * idealUnassignedRoomsRatio) +
            (differenceArmoryRatio * idealArmoryRatio) +
            (differenceTurretRatio * idealTurretRatio));

        float powerRatioScaling = 1 - totalDifference;
        float ratioMultiplier = pSettings.minScalingPowerRatio + (pSettings.maxScalingPowerRatio - pSettings.minScalingPowerRatio) * powerRatioScaling;

        return powerBeforeRatioAjustment * ratioMultiplier;
    }

	/// <summary>
	/// Adds up the configured power of each TURRET room at its current upgrade level.
	/// </summary>
	private float calcTurretPower()
	{
		float power = 0;
		foreach (Room r in Rooms) 
		{
			if (r.data.roomType == RoomType.TURRET)
			{
				power += RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.RoomUpgradeValue>(r.data.roomType, r.data.upgradeLevel).power;
			}
		}
		return power;
	}

	/// <summary>
	/// The bridge scores 1.3 raised to its level, so level 3 gives about 2.197. Any other room
	/// scores 1.2 raised to the level requirement of its current level.
	/// </summary>
	private float calcRoomPower(Room r)
	{
		if (r.data.roomType == RoomType.BRIDGE)
		{
			return Mathf.Pow (1.3f, r.data.upgradeLevel);
		}
		else
		{
			int req = RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.RoomUpgradeValue>(r.data.roomType, r.data.upgradeLevel).requirement;
			return Mathf.Pow (1.2f, req);
		}
	}

    private Renderer roofRenderer;

    /// <summary>
    /// Shows or hides the model's roof object, found by UpdateShipModel.
    /// </summary>
    public void SetRoofEnabled(bool setEnabled)
    {
        top.SetActive(setEnabled);
    }

    /// <summary>
    /// The fade runs on SceneController's coroutine runner rather than on this component.
    /// </summary>
    public void FadeRoofAlpha(float newAlpha, float duration = 0)
    {
        SceneController.Instance.StartCoroutine(fadeRoofAlphaInternal(newAlpha, duration));
    }

    /// <summary>
    /// Shows the roof and moves its alpha linearly from the current value to the target over the
    /// duration, once per frame. STAR ships set the roof material's colour, and other ships fade
    /// through the skin. A target at or below 0.0001 hides the roof afterwards. With no duration
    /// the alpha is not changed; the roof is only shown or hidden.
    /// </summary>
    private IEnumerator fadeRoofAlphaInternal(float newAlpha, float duration)
    {
        SetRoofEnabled(true);
        if (duration > 0)
        {
            float startTime = Time.time;
            float startAlpha = roofRenderer.material.color.a;
            while (Time.time < startTime + duration)
            {
                roofRenderer.material.color = new Color(1, 1, 1, startAlpha + (newAlpha - startAlpha) * ((Time.time - startTime) / duration));

                float currentAlpha = startAlpha + (newAlpha - startAlpha) * ((Time.time - startTime) / duration);

                if (ShipController.ShipType == ShipType.STAR)
                {
                    roofRenderer.material.color = new Color(1,1,1, currentAlpha);
                }
                else
                {
                    skinController.SetFade(currentAlpha);
                }

                yield return new WaitForEndOfFrame();
            }
        }

        if (newAlpha <= 0.0001f)
        {
            SetRoofEnabled(false);
        }
    }

    /// <summary>
    /// A player ship on an expedition uses that expedition's list, created empty on demand; every
    /// other case uses the general list. The live list is returned, so callers that change it, like
    /// AddActiveHero or the in-place sort in AssignHeroesToRooms, change the stored heroes.
    /// </summary>
    public List<Hero> GetActiveHeroes()
    {
        if (isPlayer 
            && SceneController.Instance.CurrentLocation != null
            && SceneController.Instance.CurrentLocation.IsExpedition())
        {
            if (!expeditionActiveHeroes.ContainsKey(SceneController.Instance.CurrentExpeditionId))
            {
                expeditionActiveHeroes.Add(SceneController.Instance.CurrentExpeditionId, new List<Hero>());
            }
            return expeditionActiveHeroes[SceneController.Instance.CurrentExpeditionId];
        }
        else
        {
            return activeHeroes;
        }
    }

    /// <summary>
    /// Adds to whichever list GetActiveHeroes picks, and on an expedition saves that expedition's
    /// ids to PlayerPrefs at once.
    /// </summary>
    public void AddActiveHero(Hero hero)
    {
        GetActiveHeroes().Add(hero);
        if (SceneController.Instance.CurrentLocation != null
            && SceneController.Instance.CurrentLocation.IsExpedition())
        {
            SaveExpeditionheroesIds(SceneController.Instance.CurrentExpeditionId);
        }
    }

    /// <summary>
    /// Removes the hero from the general list and from every expedition list, then refreshes the
    /// build scene's crew display.
    /// </summary>
    public void RemoveActiveHero(Hero hero)
    {
        RemoveActiveHero(hero, activeHeroes);

        foreach (var activeHeroList in expeditionActiveHeroes.Values)
        {
            RemoveActiveHero(hero, activeHeroList);
        }

        if (SceneController.Instance.CurrentScene == Scene.BUILD)
        {
            this.BuildShip.UpdateCrewheroes();
        }
    }

    /// <summary>
    /// Matches by hero id and collects the matches before removing any, so the list is not modified
    /// while it is enumerated. Each match assigned to a room has that room's hero id cleared, its
    /// crew object taken out of the player's build crew list and returned to the pool.
    /// </summary>
    private static void RemoveActiveHero(Hero hero, List<Hero> activeHeroes)
    {
        var remove = new List<Hero>();
        foreach (var activeHero in activeHeroes)
        {
            if (activeHero.checkIdIsEqualTo(hero.GetHeroId()))
            {
                remove.Add(activeHero);
            }
        }
        foreach (var toRemove in remove)
        {
            if (toRemove.GetAssignedRoom() != null)
            {
                toRemove.GetAssignedRoom().data.heroId = null;
                SceneController.Instance.PlayerShip.BuildShip.crewHeroes.Remove(toRemove.GetAssignedRoom().FightRoom.crewHero);
                ObjectPoolManager.Instance.Reset(toRemove.GetAssignedRoom().FightRoom.crewHero.gameObject);
            }
            activeHeroes.Remove(toRemove);
        }
    }

    /// <summary>
    /// Mutable two-value holder that GetPower uses to keep a room type together with that room's
    /// computed power.
    /// </summary>
    public class Pair<T, U>
    {
        public Pair()
        {
        }

        public Pair(T first, U second)
        {
            First = first;
            Second = second;
        }

        public T First { get; set; }

        public U Second { get; set; }
    }
}
