/*
 * Room turns one RoomData record into a ship room in the scene. It picks a pooled 3D model that
 * matches the room's build state, upgrade level and door wall, tints the hull through a
 * MaterialPropertyBlock, spawns UI and world floaters, and keeps the Ship's grid occupancy in step
 * with the room's transform. Awake must run before Init, and inside Init LoadModels must fill
 * roomModels before FitModelToDoorLocation indexes it. Door toggling cycles placements until the
 * Ship accepts the room and can push the change to the server. CheckConsistencyWithServer replaces
 * local data with the server's when key fields differ, and module rooms write multipliers into the
 * ModuleBonuses of rooms inside their radius.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using JetBrains.Annotations;
using Newtonsoft.Json;
using UnityEngine;
using ExtensionMethods;
using Random = UnityEngine.Random;

/// <summary>
/// Lives on the room prefab that NewRoom instantiates; its FightRoom and BuildRoom siblings on the
/// same GameObject are fetched lazily through the properties below.
/// </summary>
public class Room : MonoBehaviour
{
    /// <summary>
    /// Created in FitModelToDoorLocation the first time a non-destroyed model is fitted, so it
    /// stays null until then; ApplySelectedEffect reads the hull's current block into it and relies
    /// on that.
    /// </summary>
    private MaterialPropertyBlock materialPropertyBlock;

    // Data
    public RoomData data;

    // Materials
    public Material decalMaterialBlue;
    public Material decalMaterialRed;
    /// <summary>
    /// Given to the ability icon by UpdateAbilityIcon when the room is destroyed in its data or in
    /// the current fight.
    /// </summary>
    public Material iconMaterialDestroyed;

    // Values
    public float maxZoomOffset;

    /// <summary>
    /// Together with maxZoomOffset, bounds the vertical offset of the floater's "Build" child;
    /// UpdateFloaterPosition interpolates between the two by camera zoom.
    /// </summary>
    public float minZoomOffset;
    public Material rebuildingParticleMaterial;
    /// <summary>
    /// While true, CheckConsistencyWithServerInternal keeps polling and does not send its request.
    /// </summary>
    public bool requestPending;

    /// <summary>
    /// Blue is used for the player's ship or a scouted friend, red for every other ship; see
    /// FitModelToDoorLocation and ApplySelectedEffect.
    /// </summary>
    public Texture roomTextureBlue;
    public Texture roomTextureRed;
    /// <summary>
    /// Instantiated afresh on each Init outside the level editor; the previous instance is
    /// destroyed first.
    /// </summary>
    public GameObject uiFloaterPrefab;
    public Material upgradingParticleMaterial;
    /// <summary>
    /// A pooled copy goes into each empty spot under the model's "Ability_room_warning_Lights"
    /// child.
    /// </summary>
    public GameObject warningLightPrefab;
    /// <summary>
    /// Both world floater prefabs are instantiated in Init and placed at fixed offsets from the
    /// room origin by UpdateFloaterPosition.
    /// </summary>
    public GameObject worldFloaterBuildPrefab;
    public GameObject worldFloaterFightPrefab;

    /// <summary>
    /// Caches for the sibling components, filled on first access by the BuildRoom and FightRoom
    /// properties.
    /// </summary>
    private BuildRoom buildRoom;
    private FightRoom fightRoom;
    /// <summary>
    /// Pile model for storage rooms; UpdateResourcePiles returns it to the pool before deciding on
    /// a new one.
    /// </summary>
    private GameObject resourcePile;
    /// <summary>
    /// One prefab per door layout, filled by LoadModels; FitModelToDoorLocation picks the entry
    /// whose index matches the door's position on its wall.
    /// </summary>
    private List<GameObject> roomModels;
    /// <summary>
    /// The "Build" child of the UI floater; while it is null, no zoom-dependent offset is applied.
    /// </summary>
    private RectTransform uiFloaterBuildTransform;
    /// <summary>
    /// RectTransform of UiFloater, cached in Init so UpdateFloaterPosition can set anchors without
    /// another lookup.
    /// </summary>
    private RectTransform uiFloaterTransform;
    /// <summary>
    /// Rooms reached by this module's area effect on the last SetModuleBonuses call;
    /// ClearModuleBonuses walks them to reset the flash and the bonus.
    /// </summary>
    private List<Room> moduleTouchedRooms;

    // Bonused
    private ModuleBonuses moduleBonuses;

    /// <summary>
    /// This game object does NOT always exist, so only use it in targeting room code
    /// </summary>
    public GameObject TargetCrosshairPrefab;

    /// <summary>
    /// Coroutines started on this room, such as network door moves from ToggleDoor;
    /// StopAllRoomCoroutines stops them.
    /// </summary>
    private List<Coroutine> coroutines;

    /// <summary>
    /// Coroutines started on the SceneController, whose lifetime is tied to that controller rather
    /// than this room, so StopAllRoomCoroutines stops them through it.
    /// </summary>
    private readonly List<Coroutine> sceneControllerCoroutines = new List<Coroutine>();

    /// <summary>
    /// The ship this room belongs to
    /// </summary>
    public Ship ParentShip { get; private set; }

    /// <summary>
    /// The floater above rooms
    /// </summary>
    public GameObject UiFloater { get; private set; }

    /// <summary>
    /// Replaced on each Init outside the level editor and destroyed in OnDestroy; world-space
    /// floater shown with the build UI.
    /// </summary>
    public GameObject WorldFloaterBuild { get; private set; }

    /// <summary>
    /// Counterpart of WorldFloaterBuild for fights, placed slightly nearer the room origin on z.
    /// </summary>
    public GameObject WorldFloaterFight { get; private set; }

    /// <summary>
    /// The icon that opens up the room menu
    /// </summary>
    public Transform Icon { get; private set; }

    /// <summary>
    /// The 3D model that represent the room
    /// </summary>
    public GameObject RoomModel { get; private set; }

    /// <summary>
    /// The parent container of the 3D model representing the room
    /// </summary>
    public Transform ModelContainer { get; private set; }

    /// <summary>
    /// The crosshair displayed on the selected room
    /// </summary>
    public GameObject TargetCrosshair { get; private set; }

    /// <summary>
    /// Stores the door placement for last most recent successfull toggleing of the door
    /// that has been validated serverside, in case some changes are made client side
    /// </summary>
    public int lastSuccessfulDoorPlacement { get; set; }

    /// <summary>
    /// Stores the last most recent successful position
    /// that has been validated serverside, in case some changes are made client side
    /// </summary>
    public IntVector2[] lastSuccessfulgridPosition { get; set; }

    /// <summary>
    /// Created on first read, so a room that no module has touched still yields a bonus object;
    /// other rooms' SetModuleBonuses and ClearModuleBonuses write into it.
    /// </summary>
    public ModuleBonuses ModuleBonuses
    {
        get
        {
            if (moduleBonuses == null)
                moduleBonuses = new ModuleBonuses();

            return moduleBonuses;
        }
    }

    /// <summary>
    /// The ?? keeps GetComponent from running again once a component has been found.
    /// </summary>
    public FightRoom FightRoom
    {
        get { return fightRoom ?? (fightRoom = GetComponent<FightRoom>()); }
    }

    public BuildRoom BuildRoom
    {
        get { return buildRoom ?? (buildRoom = GetComponent<BuildRoom>()); }
    }

    /// <summary>
    /// Looks up the properties for this room type and indexes upgradeValues by upgradeLevel, so the
    /// level must be a valid index into that array.
    /// </summary>
    public UpgradeValue.RoomUpgradeValue UpgradeValue
    {
        get { return RoomPropertiesManager.Instance.GetRoomProperties(data.roomType).upgradeValues[data.upgradeLevel]; }
    }

    /// <summary>
    /// The transform sits on the room's corner cell, so half the footprint is added on x and z; a
    /// 2x2 room at (10, 0, 4) has its centre at (11, 0, 5).
    /// </summary>
    public Vector3 Center
    {
        get
        {
            Vector3 position = transform.position;
            return new Vector3(
                position.x + data.roomType.Size().x / 2f,
                transform.position.y,
                transform.position.z + data.roomType.Size().y / 2f);
        }
    }

    /// <summary>
    /// Finds the "Model" child and creates the coroutine list; LoadModels, FitModelToDoorLocation
    /// and ToggleDoor all rely on both being set.
    /// </summary>
    [UsedImplicitly]
    internal void Awake()
    {
        ModelContainer = transform.Find("Model");
        coroutines = new List<Coroutine>();
    }

    /// <summary>
    /// The order matters. ParentShip is set before LoadModels, which reads isPlayer. The model is
    /// fitted after the transform moves, so the icon lands on the right Center. The grid snapshot
    /// is taken last, once UpdateGridPosition has written the final gridX and gridY.
    /// </summary>
    public void Init(RoomData roomData, Ship parentShipIn)
    {
        data = roomData;
        ParentShip = parentShipIn;
        // The server sends elapsed seconds, which are turned into absolute dates against
        // TitanTime; 3600 seconds since build gives a buildDate one hour before now.
        data.buildDate = TitanTime.TitanUtcNow() - TimeSpan.FromSeconds(data.secondsSinceBuild);
        data.upgradeDate = TitanTime.TitanUtcNow() - TimeSpan.FromSeconds(data.secondsSinceUpgrade);
        LoadModels();
        transform.position = ParentShip.GetWorldPosition(new IntVector2(data.gridX, data.gridY));
        gameObject.name = string.Format("{0}Room", roomData.roomType);

        FitModelToDoorLocation();

        // Only setup floater when not in level editor
        if (SceneController.Instance.CurrentScene != Scene.LEVELEDITOR)
        {
            // Earlier floaters are destroyed before new ones are made, so calling Init again does
            // not leave old floaters behind in CommonUi.
            Destroy(UiFloater);
            UiFloater = Instantiate(uiFloaterPrefab);
            UiFloater.name = "UiFloater(" + data.roomType + ")";
            uiFloaterTransform = UiFloater.GetComponent<RectTransform>();
            CommonUi.Instance.AddUiFloater(UiFloater);

            Destroy(WorldFloaterBuild);
            Destroy(WorldFloaterFight);
            WorldFloaterBuild = Instantiate(worldFloaterBuildPrefab);
            WorldFloaterFight = Instantiate(worldFloaterFightPrefab);
            WorldFloaterBuild.name = "WorldFloaterBuild(" + data.roomType + ")";
            WorldFloaterFight.name = "WorldFloaterFight(" + data.roomType + ")";
            CommonUi.Instance.AddWorldFloater(WorldFloaterBuild);
            CommonUi.Instance.AddWorldFloater(WorldFloaterFight);

            // Init floaters for all rooms
            FightRoom.InitFloaters();
            // Both components set up their floaters only after the UiFloater and the world
            // floaters have been instantiated above.
            BuildRoom.InitFloaters();
            // Set the floater build transform if present
            Transform floaterBuildtransform = uiFloaterTransform.Find("Build");
            // Find returns null when the floater has no "Build" child; the cast then yields null,
            // and the previous value of uiFloaterBuildTransform is kept.
            var trans = floaterBuildtransform as RectTransform;
            if (trans != null)
            {
                uiFloaterBuildTransform = trans;
            }
        }
        // BuildRoom runs in the base only: a room made in another scene (the start-up, the level
        // editor, a fight) gets it when Ship.SetupForScene brings its ship into the base, which
        // shows its floaters.
        BuildRoom.enabled = SceneController.Instance.CurrentScene == Scene.BUILD;

        // After the floaters are placed, UpdateGridPosition converts the world position back to
        // grid cells and registers them with the ship.
        UpdateFloaterPosition(true, true);
        UpdateGridPosition();

        // These snapshots are the last placement the server accepted;
        // CheckConsistencyWithServerInternal restores the door from here.
        lastSuccessfulDoorPlacement = roomData.doorPlacement;
        lastSuccessfulgridPosition = roomData.GetGridPositions();
    }

    /// <summary>
    /// The UI floater's anchors are both set to Center's viewport point, so it tracks the room on
    /// screen. Its "Build" child moves from maxZoomOffset at zoom 0 to minZoomOffset at zoom 1.
    /// With min 20, max 60 and zoom 0.25, y is 20 + 40 * 0.75 = 50, while x is copied from the
    /// floater itself.
    /// </summary>
    public void UpdateFloaterPosition(bool uiPosition = true, bool worldPosition = true)
    {
        // Only setup floater when not in level editor
        if (UiFloater != null)
        {
            if (uiPosition)
            {
                var uiPos = CameraControl.Instance.Camera.WorldToViewportPoint(Center);
                uiFloaterTransform.anchorMax = uiFloaterTransform.anchorMin = uiPos;
                if (uiFloaterBuildTransform != null)
                {
                    float zoom = CameraControl.Instance.GetCurrentZoom();
                    Vector2 anchoredPosition = uiFloaterTransform.anchoredPosition;
                    anchoredPosition.y = minZoomOffset + (maxZoomOffset - minZoomOffset) * (1 - zoom);
                    uiFloaterBuildTransform.anchoredPosition = anchoredPosition;
                }
            }
        }

        if (WorldFloaterBuild != null)
        {
            if (worldPosition)
            {
                // Fixed offsets from the room's corner: the build floater sits 1.0 along z and the
                // fight floater 0.55.
                WorldFloaterBuild.transform.position = transform.position + new Vector3(0.5f, 1.5f, 1.0f);
            }
        }
        if (WorldFloaterFight != null)
        {
            if (worldPosition)
                WorldFloaterFight.transform.position = transform.position + new Vector3(0.5f, 1.5f, 0.55f);
        }
    }

    /// <summary>
    /// The Destroyed model is used when the room was destroyed after being built, or is destroyed
    /// in the current fight. Construction is used for an unfinished room, or one destroyed before
    /// it finished. Any other room uses its camel-cased type at its upgrade level. nbrOfDoors
    /// serves as both the layout count and the folder suffix: 2 doors and "Destroyed" give
    /// "Destroyed_2x2".
    /// </summary>
    private void LoadModels()
    {
        roomModels = new List<GameObject>();

        string targetModel;
        string level;

        if (data.destroyed || !data.buildFinished || (SceneController.Instance.CurrentScene == Scene.FIGHT && FightRoom.IsDestroyed))
        {
            if ((data.destroyed && data.buildFinished) || (SceneController.Instance.CurrentScene == Scene.FIGHT && FightRoom.IsDestroyed))
            {
                targetModel = "Destroyed";
            }
            else
            {
                targetModel = "Construction";
            }
            level = "00";
        }
        else
        {
            targetModel = ExtensionMethods.Utils.EnumNameToCamelCase(data.roomType.ToString());
            level = data.upgradeLevel.ToString("00");
        }

        int nbrOfDoors = data.roomType.GetDoors();
        string prefabFolder = string.Format("{0}_{1}x{1}", targetModel, nbrOfDoors);
        // The container is centred on the footprint, so the 0/90/180/270 rotation from
        // FitModelToDoorLocation turns the model about the room's middle and keeps it within its
        // cells.
        ModelContainer.localPosition = new Vector3(nbrOfDoors / 2f, ModelContainer.localPosition.y, nbrOfDoors / 2f);
        if (targetModel == "Construction")
        {
            // Construction has one prefab for all layouts; it is added once per door, so every
            // layout index finds an entry.
            for (int i = 1; i <= nbrOfDoors; i++)
            {
                var targetKey = "Rooms/Prefabs/" + prefabFolder + "/" + prefabFolder;
                if (ResourceLoader.Instance.Exists<GameObject>(targetKey))
                {
                    Debug.LogWarning(targetKey);
                    roomModels.Add(ResourceLoader.Instance.Load<GameObject>(targetKey));
                }
            }
        }
        else
        {
            for (int i = 1; i <= nbrOfDoors; i++)
            {
                // The level was formatted as two digits above and is parsed back here so lower
                // levels can be tried.
                int levelInt = int.Parse(level);
                // a few broken rooms received level zero, making the
                // game crash with when trying to load that model
                // force level zero to one to allow users to access the game normally
                if (levelInt == 0)
                {
                    levelInt = 1;
                }
                string targetKey;
                // The loop tries the requested level and then each lower one until a prefab key
                // exists. With level 3 and only lvl01 present, it tries 03, 02 and 01, then stops.
                // If even lvl00 is missing, levelInt drops below zero and the next pass throws.
                do
                {
                    // The connection suffix is "01" for every module and "02" for width-3 rooms;
                    // other rooms use the layout number, so a two-door room loads d01 and then
                    // d02.
                    string nbrOfConnexion = data.roomType.GetCategory() == RoomCategory.MODULE ? "01" : data.roomType.Size().x == 3 ? "02" : i.ToString("00");
                    targetKey = string.Format("{0}{1}/{1}_lvl{2}_d{3}_A",
                        "Rooms/Prefabs/",
                        prefabFolder,
                        levelInt.ToString("00"),
                        nbrOfConnexion);
                    if (levelInt < 0)
                    {
                        throw new TitanException(levelInt + " No model found for " + targetModel + " at level " + level + ", key : " + targetKey);
                    }

                    levelInt--;
                }
                while (!ResourceLoader.Instance.Exists<GameObject>(targetKey));
                roomModels.Add(ResourceLoader.Instance.Load<GameObject>(targetKey));
            }
        }

        // && binds tighter than ||, so both branches need Icon to be null; the icon is made once
        // for ability and turret rooms and reused when models reload.
        if (Icon == null && data.roomType.IsAbility() || Icon == null && data.roomType.GetCategory() == RoomCategory.TURRET)
        {
            string floorIconKey = "Rooms/Prefabs/Room_icons/Room_Icon_" + data.roomType.ToString().ToLower();
            var floorIcon = ResourceLoader.Instance.Load<GameObject>(floorIconKey);
            if (floorIcon != null)
            {
                Icon = Instantiate(floorIcon).transform;
                Icon.SetParent(transform);
                UpdateAbilityIcon();
            }
            else
            {
                Debug.LogWarning("No floor icon found for : " + data.roomType + ", path : " + floorIconKey);
            }
        }

        // Only enemy ability rooms get a crosshair, and it starts hidden until targeting code
        // shows it.
        if (TargetCrosshair == null && data.roomType.IsAbility() && !ParentShip.isPlayer)
        {
            TargetCrosshair = Instantiate(TargetCrosshairPrefab);
            TargetCrosshair.transform.SetParent(transform);
            TargetCrosshair.transform.localPosition = new Vector3(Center.x, TargetCrosshair.transform.localPosition.y, Center.z);
            TargetCrosshair.SetActive(false);
        }
    }

    /// <summary>
    /// Awake runs during Instantiate for an active prefab, so ModelContainer and the coroutine list
    /// exist before Init.
    /// </summary>
    public static Room NewRoom(RoomData roomData, Ship parentShip)
    {
        GameObject newRoom = Instantiate(Properties.instance.room);
        Room room = newRoom.GetComponent<Room>();
        room.Init(roomData, parentShip);
        return room;
    }

    /// <summary>
    /// Returns one point per footprint cell, at the cell's middle (+0.5 on x and z), in x-major
    /// order with index x * size.y + y. In a 2x3 room, cell (1, 2) is index 5 at origin + (1.5, 0,
    /// 2.5).
    /// </summary>
    public Vector3[] GetWorldPositions()
    {
        IntVector2 occupency = data.roomType.Size();
        Vector3[] worldPositions = new Vector3[occupency.x * occupency.y];

        for (int x = 0; x < occupency.x; x++)
        {
            for (int y = 0; y < occupency.y; y++)
            {
                worldPositions[(x * occupency.y) + y] = transform.position + new Vector3(5 * 0.1f, 0, 5 * 0.1f) + new Vector3(x, 0, y);
            }
        }

        return worldPositions;
    }

    /// <summary>
    /// The door's offset along its wall picks the layout, and the wall picks the container
    /// rotation. N uses the x offset and W the y offset. E and S count from the far end, so the
    /// rotated model still lines up. For a door on the S wall of a 2-wide room at x offset 0, the
    /// layout is 2 - 0 - 1 = 1 and the rotation is 180.
    /// </summary>
    public void FitModelToDoorLocation()
    {
        Direction direction = data.GetDoorWall();
        IntVector2 doorPosition = data.GetDoorPositionInGrid();
        int rotation = 0;
        int modelLayout = 0;

        int cellOffset = doorPosition.x - data.gridX;
        int layoutIndex = doorPosition.y - data.gridY;

        switch (direction)
        {
            case Direction.N:
                rotation = 0;
                modelLayout = cellOffset;
                break;
            case Direction.E:
                rotation = 90;
                modelLayout = data.roomType.Size().y - layoutIndex - 1;
                break;
            case Direction.S:
                rotation = 180;
                modelLayout = data.roomType.Size().x - cellOffset - 1;
                break;
            case Direction.W:
                rotation = 270;
                modelLayout = layoutIndex;
                break;
        }

        if (RoomModel != null)
        {
            // The previous model goes back to the pool before a new one is taken, so refits do not
            // pile up models under the container.
            ObjectPoolManager.Instance.Reset(RoomModel);
        }

        // modelLayout must be less than roomModels.Count, which LoadModels sets from the door
        // count.
        RoomModel = ObjectPoolManager.Instance.Get(roomModels[modelLayout]);
        RoomModel.transform.parent = ModelContainer;
        RoomModel.transform.localPosition = Vector3.zero;
        RoomModel.transform.localRotation = Quaternion.identity;

        if (RoomModel.GetComponent<Construction>() != null)
        {
            RoomModel.GetComponent<Construction>().Init(this);
        }

        // Outside fights, the saved destroyed flag counts; in a fight, the FightRoom's live state
        // counts.
        bool destroyed = SceneController.Instance.CurrentScene != Scene.FIGHT ? data.destroyed : FightRoom.IsDestroyed;
        // The first renderer in the hierarchy, inactive ones included, is treated as the hull for
        // every tint and flash change.
        Renderer hullRenderer = RoomModel.GetComponentsInChildren<Renderer>(true)[0];
        // Change texture tint if not destroyed
        if (!destroyed)
        {
            // If this is false it mean MaterialPropertyBlock has not been instantiated
            if (materialPropertyBlock == null)
            {
                // The block and its flash settings are built once per room; later fits only switch
                // _MainTex between the blue and red textures.
                materialPropertyBlock = new MaterialPropertyBlock();
                materialPropertyBlock.SetTexture("_MainTex", roomTextureBlue);
                materialPropertyBlock.SetFloat("_SelectionSpeed", Properties.instance.roomFlashing.selectionSpeed);
                materialPropertyBlock.SetFloat("_SelectionFlash", 0);
                materialPropertyBlock.SetFloat("_EmpSpeed", Properties.instance.roomFlashing.empSpeed);
                materialPropertyBlock.SetColor("_EmpColor", Properties.instance.roomFlashing.empColor);
                materialPropertyBlock.SetFloat("_ModuleSpeed", Properties.instance.roomFlashing.moduleSpeed);
                materialPropertyBlock.SetColor("_ModuleColor", Properties.instance.roomFlashing.moduleColor);
                materialPropertyBlock.SetFloat("_ModuleFlash", 0);
            }

            // A room counts as friendly on the player's ship, or in the scout scene when the
            // scouted ship is a friend.
            bool isFriend = ParentShip.isPlayer || (SceneController.Instance.CurrentScene == Scene.SCOUT && SceneController.Instance.IsScoutingFriend);
            materialPropertyBlock.SetTexture("_MainTex", isFriend ? roomTextureBlue : roomTextureRed);
            hullRenderer.SetPropertyBlock(materialPropertyBlock);
        }
        ModelContainer.localRotation = Quaternion.Euler(0, rotation, 0);
        // The parent object is switched off while its spots are filled. Spots that already hold a
        // child are skipped, because a model reused from the pool may keep lights added on an
        // earlier fit.
        Transform warningLights = RoomModel.transform.Find("Ability_room_warning_Lights");
        if (warningLights != null)
        {
            warningLights.gameObject.SetActive(false);
            for (int i = 0; i < warningLights.childCount; i++)
            {
                Transform spot = warningLights.GetChild(i);
                // ignore spots that are already handled
                if (spot.childCount != 0)
                {
                    continue;
                }
                GameObject warningLight = ObjectPoolManager.Instance.Get(warningLightPrefab);
                warningLight.transform.SetParent(spot);
                // reset the warning light to their original position
                warningLight.transform.localPosition = Vector3.zero;
                warningLight.transform.localRotation = Quaternion.identity;
                warningLight.SetActive(true);
            }
        }

        // The icon is re-centred after the model moves and lifted 0.12 above the floor.
        if (Icon != null)
        {
            Icon.position = Center;
            Icon.localRotation = Quaternion.Euler(Vector3.zero);
            Icon.localPosition += Vector3.up * 0.12f;
        }

        // The new hull renderer needs the selection flash set again to match BuildRoom's current
        // selection.
        ApplySelectedEffect(BuildRoom.Selected);

        if (data.roomType == RoomType.TITANIUM_STORAGE || data.roomType == RoomType.URANIUM_STORAGE || data.roomType == RoomType.VAULT)
        {
            UpdateResourcePiles();
        }
    }

    /// <summary>
    /// The old cells must be read before gridX and gridY are overwritten, so the ship can free them
    /// and claim the new ones. In the PLAYER scene, crew heroes are repositioned afterwards, since
    /// a moved ability room changes where they stand.
    /// </summary>
    public void UpdateGridPosition()
    {
        IntVector2[] oldPositions = data.GetGridPositions();
        IntVector2 newPosition = ParentShip.GetGridPosition(transform.position);

        data.gridX = newPosition.x;
        data.gridY = newPosition.y;

        IntVector2[] newPositions = data.GetGridPositions();

        ParentShip.UpdateRoomPositions(this, oldPositions, newPositions);

        if (SceneController.Instance.CurrentScene == Scene.PLAYER)
        {
            foreach (var crew in SceneController.Instance.PlayerShip.BuildShip.crewHeroes)
            {
                crew.RepositionHeroInAbilityRoom();
                crew.UpdateHeroFloaterPosition(true);
            }
        }
    }

    /// <summary>
    /// If the current room was changed and invalidates the ship, toggle door
    /// </summary>
    /// <returns>True if the door was toggled, false otherwise</returns>
    public bool ToggleDoorIfNecessary(bool saveToogleOnServer)
    {
        // Returns true without touching the door when the room already validates; otherwise it
        // returns ToggleDoor's result.
        if (!ParentShip.ValidateSingleRoom(this))
        {
            return ToggleDoor(saveToogleOnServer);
        }
        return true;
    }

    /// <summary>
    /// Door placements index the perimeter, which has 2 * (x + y) slots. Width-3 rooms snap down to
    /// a multiple of 3 and add 4: on a 3x3 room, 0 goes to 4, 7, 10 and 1. Other rooms step by one
    /// and wrap, so 7 goes to 0 on a 2x2 room. Bridges must also pass whole-ship validation.
    /// </summary>
    public bool ToggleDoor(bool saveToogleOnServer)
    {
        int oldValue = data.doorPlacement;
        int tryiesCount = 0;
        IntVector2 size = data.roomType.Size();
        bool isValidPlacement;
        do
        {
            if (size.x == 3)
            {
                data.doorPlacement = ((data.doorPlacement / 3 * 3) + 4) % (2 * (size.x + size.y));
            }
            else
            {
                data.doorPlacement = (data.doorPlacement + 1) % (2 * (size.x + size.y));
            }

            isValidPlacement = ParentShip.ValidateSingleRoom(this);

            if (isValidPlacement && data.roomType == RoomType.BRIDGE)
            {
                // If its the bridge, check the ship complexity too
                isValidPlacement = ParentShip.ValidateAllRooms(true, false, saveToogleOnServer);
            }

            tryiesCount++;
            // Once more than 2 * (x + y) candidates have been tried (nine on a 2x2 room), the
            // original placement is restored and false is returned.
            if (tryiesCount > (size.x + size.y) * 2)
            {
                data.doorPlacement = oldValue;
                return false;
            }
        }
        while (!isValidPlacement);

        // The cycle found its way back to the starting placement, so there is nothing to save or
        // refit.
        if (oldValue == data.doorPlacement)
            return true;

        // The move is sent when in the level editor, when not in build-room mode, or when another
        // room is selected; the coroutine is tracked so StopAllRoomCoroutines can end it.
        if (saveToogleOnServer)
        {
            // Send the toggled door to the server when in the level editor, when not in build mode or when the target is not the current room
            if (SceneController.Instance.CurrentScene == Scene.LEVELEDITOR
                || (!BuildUi.Instance.WorldInput.BuildRoomMode || BuildUi.Instance.WorldInput.Selected != BuildRoom))
                coroutines.Add(StartCoroutine(ParentShip.MoveRoomNetwork(this)));
        }

        // The new door wall needs a different layout and rotation, so the model is refitted.
        FitModelToDoorLocation();
        return true;
    }

    /// <summary>
    /// Destroy and reload Gameobject
    /// </summary>
    public void UpdateModel()
    {
        // LoadModels rebuilds roomModels for the current state before FitModelToDoorLocation swaps
        // in the matching pooled model.
        LoadModels();
        FitModelToDoorLocation();
    }

    /// <summary>
    /// A destroyed room gets the shared destroyed material; any other room gets a per-type material
    /// loaded by its camel-cased name. The icon is then re-centred the same way
    /// FitModelToDoorLocation does it.
    /// </summary>
    public void UpdateAbilityIcon()
    {
        if (Icon == null)
            return;

        var iconRenderer = Icon.GetComponentsInChildren<Renderer>(true)[0];
        Material targetMaterial;
        if (data.destroyed || FightRoom.IsDestroyed)
        {
            targetMaterial = iconMaterialDestroyed;
        }
        else
        {
            var sharedMaterialPath = "Rooms/Materials/Room_Icon_" + ExtensionMethods.Utils.EnumNameToCamelCase(data.roomType.ToString());
            targetMaterial = ResourceLoader.Instance.Load<Material>(sharedMaterialPath);
        }

        iconRenderer.sharedMaterial = targetMaterial;
        Icon.position = Center;
        Icon.localRotation = Quaternion.Euler(Vector3.zero);
        Icon.localPosition += Vector3.up * 0.12f;
    }

    /// <summary>
    /// Each list is stopped on the MonoBehaviour that started its coroutines, then cleared so the
    /// handles are not stopped twice.
    /// </summary>
    public void StopAllRoomCoroutines()
    {
        foreach (var coroutine in coroutines)
        {
            StopCoroutine(coroutine);
        }
        coroutines.Clear();
        foreach (var coroutine in sceneControllerCoroutines)
        {
            SceneController.Instance.StopCoroutine(coroutine);
        }
        sceneControllerCoroutines.Clear();
    }

    /// <summary>
    /// Nothing is done while the application quits or reloads. Otherwise the room's cells are
    /// released by passing null as the new positions, the floaters are destroyed, and the model and
    /// pile go back to the pool.
    /// </summary>
    internal void OnDestroy()
    {
        if (SceneController.ApplicationQuittingOrReloading)
        {
            return;
        }

        ParentShip.UpdateRoomPositions(this, data.GetGridPositions(), null);
        Destroy(UiFloater);
        Destroy(WorldFloaterBuild);
        Destroy(WorldFloaterFight);
        ObjectPoolManager.Instance.Reset(RoomModel);
        ObjectPoolManager.Instance.Reset(resourcePile);
    }

    /// <summary>
    /// Nothing happens for destroyed rooms. The hull's current block is read first, so module flash
    /// and colours set by SetModuleBonuses are kept while the selection flash and texture are
    /// changed.
    /// </summary>
    public void ApplySelectedEffect(bool selected)
    {
        // Change texture tint if not destroyed
        bool destroyed = SceneController.Instance.CurrentScene != Scene.FIGHT ? data.destroyed : FightRoom.IsDestroyed;
        if (destroyed)
            return;

        Renderer hullRenderer = RoomModel.GetComponentsInChildren<Renderer>(true)[0];
        hullRenderer.GetPropertyBlock(materialPropertyBlock);
        materialPropertyBlock.SetFloat("_SelectionFlash", selected ? 1 : 0);
        bool isFriend = ParentShip.isPlayer || (SceneController.Instance.CurrentScene == Scene.SCOUT && SceneController.Instance.IsScoutingFriend);
        materialPropertyBlock.SetTexture("_MainTex", isFriend ? roomTextureBlue : roomTextureRed);
        hullRenderer.SetPropertyBlock(materialPropertyBlock);
    }

    /// <summary>
    /// Get the server state of the room, and overwrite the local one if necessary
    /// </summary>
    public void CheckConsistencyWithServer()
    {
        // Runs on the SceneController and is recorded in sceneControllerCoroutines so
        // StopAllRoomCoroutines can end it.
        sceneControllerCoroutines.Add(SceneController.Instance.StartCoroutine(CheckConsistencyWithServerInternal()));
    }

    /// <summary>
    /// Polls every 0.1 seconds until the room has an id and no request is pending. After 5 seconds
    /// it shows the loading wheel once, and hides it again when the wait ends.
    /// </summary>
    private IEnumerator CheckConsistencyWithServerInternal()
    {
        // If data not initalized or request pending, wait for it
        float startTime = Time.time;
        bool tookToLong = false;
        while (string.IsNullOrEmpty(data.roomId) || requestPending)
        {
            if (Time.time - startTime > 5 && !tookToLong)
            {
                tookToLong = true;
                CommonUi.Instance.ToggleServerRequestLoadingWheel(true);
            }
            yield return new WaitForSeconds(0.1f);
        }
        if (tookToLong)
        {
            CommonUi.Instance.ToggleServerRequestLoadingWheel(false);
        }

        // The old cells and the old data reference are kept, because data may be replaced below,
        // and both are needed to update the ship's grid and its RoomDatas list.
        IntVector2[] oldPositions = data.GetGridPositions();
        RoomData oldRoomData = data;
        string url = string.Format(Properties.instance.urls.client.rooms.getRoom, data.roomId);

        TitanWWW www = new TitanWWW(url, null, false, false, string.Empty);

        // The request is waited on through the SceneController, which ran this coroutine.
        yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www, false));

        // After the failure message, the exception ends this coroutine, so no local state is
        // changed.
        if (!www.answer.isSuccess)
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Load_Room_Info"));
            throw new TitanException("Failed to load room data " + data, www.answer.statusCode);
        }


        RoomData serverData = JsonConvert.DeserializeObject<RoomData>(www.answer.text);

        // Module data always comes from the server, even when every other field already matches.
        data.moduleData = serverData.moduleData;

        // If everything is alright, return
        bool valid = serverData.buildFinished == data.buildFinished
                    && serverData.destroyed == data.destroyed
                    && serverData.upgradeLevel == data.upgradeLevel
                    && Mathf.Abs(serverData.health - data.health) < 0.001f
                    && serverData.gridX == data.gridX
                    && serverData.gridY == data.gridY;

        if (valid)
        {
            yield break;
        }

        // Restore fuels if necessary 
        // That corrects discripencies if something was wrong when fetching resources from server
        // the fuel is returned locally, but the amount wasn't modified server side
        SceneController.Instance.StartCoroutine(PlayerDataManager.Instance.SyncWithServer());

        //Otherwise, update local state to server position
        string message = "Server and client disagree on " + data;
        message += "\n" + "CLIENT - SERVER\n";
        // Reflection lists every public field of RoomData, client value then server value, for the
        // warning logged below.
        var Fields = typeof(RoomData).GetFields();

        foreach (var f in Fields)
            message += f.Name + " : " + f.GetValue(data) + " - " + f.GetValue(serverData) + "\n";

        // The creation dates are rebuilt from the server's elapsed seconds, the same way Init
        // builds them.
        data = serverData;
        data.buildDate = TitanTime.TitanUtcNow() - TimeSpan.FromSeconds(serverData.secondsSinceBuild);
        data.upgradeDate = TitanTime.TitanUtcNow() - TimeSpan.FromSeconds(serverData.secondsSinceUpgrade);

        ParentShip.Rooms = null; // Clear cache
        Debug.LogWarning(message);

        UpdateModel();
        UpdateAbilityIcon();
        transform.position = ParentShip.GetWorldPosition(new IntVector2(data.gridX, data.gridY));

        // Save this when the room was received clientside
        data.doorPlacement = lastSuccessfulDoorPlacement;
        ParentShip.UpdateRoomPositions(this, oldPositions, data.GetGridPositions());

        // RoomDatas holds the old object by reference, so it is swapped for the new one.
        ParentShip.ShipController.RoomDatas.Remove(oldRoomData);
        ParentShip.ShipController.RoomDatas.Add(data);

        SceneController.Instance.PlayerShip.SnapRoomInsideShip(this);
        UpdateFloaterPosition(true, true);
        // The pathfinder is flagged before the corridors are rebuilt, so they use the room's new
        // cells.
        ParentShip.CorridorPathfinder.MustUpdate();
        ParentShip.UpdateCorridors();

        if (SceneController.Instance.CurrentScene == Scene.PLAYER)
        {
            buildRoom.UpdateUpgradeFloater();
            BuildUi.Instance.WorldInput.UpdateRoomInfoText();
            EditRoomPanel.Instance.UpdateButtons();
        }

        // A changed bridge can alter what may be built and whether the ship can be upgraded.
        if (data.roomType == RoomType.BRIDGE)
        {
            BuildMenu.Instance.UpdateBuildNotifications();
            ParentShip.CheckShipUpgrade();
        }

        EditRoomPanel.Instance.UpdateButtons();
    }

    /// <summary>
    /// fillValue is the empty fraction of total capacity, in steps of fifths. Storing 300 of 1000
    /// titanium gives 0.7 and level 3, which loads suffix 'D'. A full store gives 'A', and nothing
    /// stored gives level 5 and no pile. Enemy ships always use 'A'.
    /// </summary>
    public void UpdateResourcePiles()
    {
        if (data.roomType != RoomType.TITANIUM_STORAGE && data.roomType != RoomType.URANIUM_STORAGE && data.roomType != RoomType.VAULT)
        {
            return;
        }
        // The old pile is removed first, so unbuilt or destroyed storage rooms end up with no
        // pile.
        ObjectPoolManager.Instance.Reset(resourcePile);

        if (!data.buildFinished || data.destroyed || (SceneController.Instance.CurrentScene == Scene.FIGHT && FightRoom.IsDestroyed))
        {
            return;
        }

        float fillValue;
        if (ParentShip.isPlayer)
        {
            switch (data.roomType)
            {
                case RoomType.TITANIUM_STORAGE:
                    fillValue = 1 - Mathf.Clamp01(PlayerDataManager.Instance.Titanium / (float)ParentShip.BuildShip.GetTotalStorageCapacity(RoomType.TITANIUM_STORAGE));
                    break;
                case RoomType.URANIUM_STORAGE:
                    fillValue = 1 - Mathf.Clamp01(PlayerDataManager.Instance.Uranium / (float)ParentShip.BuildShip.GetTotalStorageCapacity(RoomType.URANIUM_STORAGE));
                    break;
                case RoomType.VAULT:
                    fillValue = 1 - Mathf.Clamp01(PlayerDataManager.Instance.Coins / (float)ParentShip.BuildShip.GetTotalStorageCapacity(RoomType.VAULT));
                    break;
                default:
                    throw new TitanException("Unknown storage room :" + data.roomType);
            }
        }
        else
        {
            fillValue = 0;
        }

        int level = Mathf.FloorToInt(fillValue * 5);
        if (level == 5)
        {
            return;
        }

        string baseKey;
        switch (data.roomType)
        {
            case RoomType.TITANIUM_STORAGE:
                baseKey = "Rooms/Prefabs/TitaniumStorage_2x2/Storage_Titanium";
                break;
            case RoomType.URANIUM_STORAGE:
                baseKey = "Rooms/Prefabs/UraniumStorage_2x2/Storage_Uranium";
                break;
            case RoomType.VAULT:
                baseKey = "Rooms/Prefabs/Vault_2x2/Vault_Coins";
                break;
            default:
                throw new TitanException("Unknown storage room :" + data.roomType);
        }

        string targetKey = string.Format("{0}_{1}", baseKey, (char)(65 + level));
        var prefab = ResourceLoader.Instance.Load<GameObject>(targetKey);
        var pile = ObjectPoolManager.Instance.Get(prefab);
        // The pile is parented to the model so it follows the door rotation; its local transform
        // is reset because pooled objects may keep earlier values.
        pile.transform.parent = RoomModel.transform;
        pile.transform.localPosition = Vector3.zero;
        pile.transform.localRotation = Quaternion.identity;
        pile.transform.localScale = Vector3.one;
        resourcePile = pile;
    }

    /// <summary>
    /// On every room touched last time, the flash is switched off and the bonus field for this
    /// module's type is set back to the neutral value 1. A non-module type throws only if there are
    /// touched rooms to walk.
    /// </summary>
    public void ClearModuleBonuses()
    {
        var materialBlock = new MaterialPropertyBlock();
        if (moduleTouchedRooms != null)
        {
            for (int i = 0; i < moduleTouchedRooms.Count; i++)
            {
                var renderer = moduleTouchedRooms[i].RoomModel.GetComponentsInChildren<Renderer>(true)[0];
                renderer.GetPropertyBlock(materialBlock);
                materialBlock.SetFloat("_ModuleFlash", 0);
                renderer.SetPropertyBlock(materialBlock);
                var bonuses = moduleTouchedRooms[i].ModuleBonuses;
                switch (data.roomType)
                {
                    case RoomType.MODULE_CHANCE_ENFORCER:
                        bonuses.critChance = 1;
                        break;
                    case RoomType.MODULE_DAMAGE_AMPLIFIER:
                        bonuses.damage = 1;
                        break;
                    case RoomType.MODULE_DEFENCE_REINFORCER:
                        bonuses.hp = 1;
                        break;
                    case RoomType.MODULE_SHIELD_EXTENDER:
                        bonuses.shield = 1;
                        break;
                    case RoomType.MODULE_TIME_ACCELERATOR:
                        bonuses.cooldown = 1;
                        break;
                    case RoomType.MODULE_RESOURCE_MULTIPLIER:
                        bonuses.production = 1;
                        break;
                    default:
                        throw new TitanException("Unknown room type to set module bonuses from : " + data);
                }
                moduleTouchedRooms[i].FightRoom.UpdateExternalInfluence();// Bad calls, statrt and update method are called alot before that point
            }
        }
    }

    /// <summary>
    /// Earlier bonuses are cleared first, then the rooms within moduleRadius of Center are found
    /// again. The modifier is 1 + moduleBonusFactor * factor: 0.2 gives 1.2, or 1.4 with an active
    /// stardust factor of 2. A room destroyed in a fight keeps the flash but applies the neutral 1.
    /// </summary>
    public void SetModuleBonuses()
    {
        var materialBlock = new MaterialPropertyBlock();
        ClearModuleBonuses();
        if (data.buildFinished && data.moduleData != null)
        {
            moduleTouchedRooms = ExtensionMethods.Utils.GetRoomsTouchedByAOE(ParentShip, Center, GameSettingsManager.Instance.GameSettings.moduleSettings.moduleRadius);
            // The expiration is converted to UTC before it is compared with TitanTime's UTC clock.
            bool hasStardust = data.moduleData.stardustExpirationDate.ToUniversalTime() > TitanTime.TitanUtcNow();
            var factor = hasStardust ? GameSettingsManager.Instance.GameSettings.moduleSettings.stardustBonusFactor : 1;
            var modifier = 1 + data.moduleData.moduleBonusFactor * factor;
            if ((SceneController.Instance.CurrentScene == Scene.FIGHT && FightRoom.IsDestroyed))
            {
                // Do not apply modifier if destroyed
                modifier = 1;
            }

            for (int i = 0; i < moduleTouchedRooms.Count; i++)
            {
                var renderer = moduleTouchedRooms[i].RoomModel.GetComponentsInChildren<Renderer>(true)[0];
                renderer.GetPropertyBlock(materialBlock);
                materialBlock.SetFloat("_ModuleFlash", 1);
                // The stardust colour marks rooms boosted by an active stardust bonus; otherwise
                // the regular module colour is used.
                Color color = hasStardust ? Properties.instance.roomFlashing.moduleStardustColor : Properties.instance.roomFlashing.moduleColor;
                materialBlock.SetColor("_ModuleColor", color);
                renderer.SetPropertyBlock(materialBlock);
                var bonuses = moduleTouchedRooms[i].ModuleBonuses;
                switch (data.roomType)
                {
                    case RoomType.MODULE_CHANCE_ENFORCER:
                        bonuses.critChance = modifier;
                        break;
                    case RoomType.MODULE_DAMAGE_AMPLIFIER:
                        bonuses.damage = modifier;
                        break;
                    case RoomType.MODULE_DEFENCE_REINFORCER:
                        bonuses.hp = modifier;
                        break;
                    case RoomType.MODULE_SHIELD_EXTENDER:
                        bonuses.shield = modifier;
                        break;
                    case RoomType.MODULE_TIME_ACCELERATOR:
                        bonuses.cooldown = modifier;
                        break;
                    case RoomType.MODULE_RESOURCE_MULTIPLIER:
                        bonuses.production = modifier;
                        break;
                    default:
                        throw new TitanException("Unknown room type to set module bonuses from : " + data);
                }
                moduleTouchedRooms[i].FightRoom.UpdateExternalInfluence(); // Bad calls for Awake methods are called alot before that point
            }
        }
    }

    void OnDisable()
    {
        // The fight health bar is hidden whenever the room is disabled.
        FightRoom.ShowHealthBar(false);
    }
}
