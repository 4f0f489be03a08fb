/*
 * Routes build-mode pointer and drag input either to the camera or to moving the selected room,
 * and turns taps into floater clicks, room selection or build confirm/cancel. A room drag starts
 * only when the gesture began with one finger on the room that was already selected. OnBeginDrag
 * records every room's door placement and the last valid position. OnDrag snaps the room to the
 * grid and raises a flag that LateUpdate consumes, so validation runs at most once per frame.
 * OnEndDrag validates the room one last time and restores the last valid position if it fails.
 * Init must run before any input arrives, since it sets cameraControl and playerBuildShip and
 * creates the arrow and range instances.
 */
using ExtensionMethods;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Handles changes to world related to build mode
/// This script is not build, but manipulate existing rooms at local "build coordinates" at runtime
/// since local build coordinates are near (0,0), the room positions are adjusted, so they are normal world coordinates
/// ROOM coordinates must stay constant, so any manipulation of the position of the room shouldn't change ROOM coordinates
/// </summary>
public class BuildWorldInput : MonoBehaviour, IDragHandler, IBeginDragHandler, IEndDragHandler, IPointerDownHandler, IPointerUpHandler
{
    #region Fields

    /// <summary>
    /// Holds child slots; Init places one arrowPrefab instance in each child of this group.
    /// </summary>
    public Transform arrow2X2Prefab;
    public Transform arrow3X3Prefab;
    public Transform arrowPrefab;

    public EditRoomPanel editRoomPanelPrefab;
    public ParticleSystem moduleRangePrefab;
    /// <summary>
    /// The one range marker, moved under the selected module's model and moved back to the scene
    /// root, hidden, on Deselect.
    /// </summary>
    private ParticleSystem moduleRangeInstance;

    private Transform arrow2X2;

    private Transform arrow3X3;
    private CameraControl cameraControl;

    /// <summary>
    /// Holds the door placement of every player ship room, taken at drag start.
    /// ResetDoorsAndValidatePosition looks up each current room here, so the room set must match
    /// the one recorded when the drag began.
    /// </summary>
    private readonly Dictionary<Room, int> initialRoomRotations = new Dictionary<Room, int>();

    /// <summary>
    /// Set on a single-finger pointer down and cleared by a drag start or multi-touch, so
    /// OnPointerUp acts only on gestures that never became a drag.
    /// </summary>
    private bool isTap;
    /// <summary>
    /// Updated only when a mid-drag validation passes. It starts at the room's position at drag
    /// start, so a failed drop always has a place to return to.
    /// </summary>
    private Vector3 lastValidPos;
    /// <summary>
    /// Raised when a drag moves the room to a new snapped position and cleared inside
    /// ValidateDraggedRoomPos, which runs once per frame no matter how many drag events arrived.
    /// </summary>
    private bool mustValidateDraggedRoom;
    /// <summary>
    /// The gap between the pointer's world point and the room's position, so the room keeps its
    /// place under the finger instead of jumping to it.
    /// </summary>
    private Vector3 offsetToSelected;

    /// <summary>
    /// A copy of the ship's tile flags in which cells held by rooms other than the selected one are
    /// set to false.
    /// </summary>
    private bool[,] openspaceGrid;

    private BuildShip playerBuildShip;

    private TextMeshProUGUI roomInfoText;

    /// <summary>
    /// The room under the finger at the last single-finger pointer down, compared with Selected to
    /// decide whether a drag moves the room.
    /// </summary>
    private BuildRoom touchedOnGestureStart;

    #endregion Fields

    #region Properties

    public BuildRoom Selected { get; private set; }

    /// <summary>
    /// When true, taps only check for the confirm and cancel buttons, and a dropped room does not
    /// start MoveRoomNetwork.
    /// </summary>
    public bool BuildRoomMode { get; set; }

    public bool IsDraggingRoom { get; private set; }

    /// <summary>
    /// Receives BuildConfirmed or BuildCanceled from OnPointerUp while BuildRoomMode is true, so it
    /// must be set whenever that mode is on.
    /// </summary>
    public BuildConfirmReceiver confirmReceiver { get; set; }

    #endregion Properties

    #region Methods

    /// <summary>
    /// Overrides IBeginDragHandler
    /// </summary>
    /// <param name="eventData"></param>
    public void OnBeginDrag(PointerEventData eventData)
    {
        int fingerCount = Input.touchCount;
        isTap = false;

        if(Selected != null && Selected == touchedOnGestureStart && fingerCount == 1)
        {
            IsDraggingRoom = true;
            playerBuildShip.FreezeCrew();
            playerBuildShip.BuildGridContainer.gameObject.SetActive(true);
            InitOpenSpaceGrid();

            // Example: pointer at world (5,0,3) and room at (4,0,2) give an offset of (1,0,1),
            // which OnDrag subtracts from each new pointer point.
            offsetToSelected = cameraControl.ScreenToWorldPoint(eventData.position) - Selected.transform.position;
            lastValidPos = Selected.transform.position;
            playerBuildShip.ColorBuildGrid(Selected.Room, true);

            // Cleared first because Dictionary.Add throws on a key that is already present.
            initialRoomRotations.Clear();
            foreach(Room room in SceneController.Instance.PlayerShip.Rooms)
            {
                initialRoomRotations.Add(room, room.data.doorPlacement);
            }
        }


        // A multi-finger gesture pans the camera even when a room drag has started. Any drag that
        // is not a room drag goes to the camera as well.
        if(fingerCount > 1 || !IsDraggingRoom)
        {
            cameraControl.OnBeginDrag(eventData);
        }
    }

    /// <summary>
    /// Overrides IDragHandler
    /// </summary>
    /// <param name="eventData"></param>
    public void OnDrag(PointerEventData eventData)
    {
        if(!IsDraggingRoom)
        {
            cameraControl.OnDrag(eventData);
            return;
        }

        // Once a room drag is running, extra fingers freeze the room and are not passed to the
        // camera.
        if(Input.touchCount != 1) return;

        Vector3 previousposition = Selected.transform.position;
        Selected.transform.position = cameraControl.ScreenToWorldPoint(eventData.position) - offsetToSelected;
        Selected.gameObject.SnapToGrid();

        // The check runs after snapping, so pointer moves inside one grid step neither revalidate
        // the room nor clear the grid colouring.
        if(Selected.transform.position == previousposition) return;

        mustValidateDraggedRoom = true;
        playerBuildShip.CleanBuildGrid();
    }

    /// <summary>
    /// Overrides IEndDragHandler
    /// </summary>
    /// <param name="eventData"></param>
    public void OnEndDrag(PointerEventData eventData)
    {
        if(!IsDraggingRoom)
        {
            cameraControl.OnEndDrag(eventData);
            return;
        }

        if(IsDraggingRoom && Selected != null)
        {
            Selected.PlaySelectionSound();
            // False marks the final pass: rotations are saved and an invalid spot makes the room
            // go back to lastValidPos.
            ValidateDraggedRoomPos(false);
            if(!BuildRoomMode)
            {
                StartCoroutine(playerBuildShip.Ship.MoveRoomNetwork(Selected.Room));
                Selected.PlaySelectionSound();
            }

            playerBuildShip.BuildGridContainer.gameObject.SetActive(false);
            playerBuildShip.UnfreezeCrew();
        }

        // Reset on every path, so the next gesture starts as a camera drag unless OnBeginDrag sets
        // it again.
        IsDraggingRoom = false;
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        // Multi-touch cancels any tap, so a pinch never selects a room.
        if(Input.touchCount != 1)
        {
            isTap = false;
            return;
        }

        isTap = true;

        touchedOnGestureStart = playerBuildShip.GetBuildRoomAtPosition(cameraControl.ScreenToWorldPoint(eventData.position));
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        if(!isTap) return;

        List<RaycastResult> raycastResults = new List<RaycastResult>();
        // Collects every UI hit under the pointer. The loops below test them in the order the
        // event system returns them.
        EventSystem.current.RaycastAll(eventData, raycastResults);

        CommonUi.Instance.CloseAllOverlays();

        //Confirm or cancel Build Room Mode
        if(BuildRoomMode)
        {
            // Buttons are matched by GameObject name. Every hit is checked and there is no early
            // exit.
            foreach(RaycastResult result in raycastResults)
            {
                if(result.gameObject.name == "BuildRoomConfirm")
                {
                    confirmReceiver.BuildConfirmed();
                }
                else if(result.gameObject.name == "BuildRoomCancel")
                {
                    CommonUi.Instance.PlayButtonSound();
                    confirmReceiver.BuildCanceled();
                }
            }

            // In build room mode, a tap never changes the selection.
            return;
        }

        // The first floater hit takes the tap. A resource floater takes it only when its Clicked
        // returns true. A text or cargo floater takes it whatever happens.
        foreach(RaycastResult result in raycastResults)
        {
            TextFloater textFloater = result.gameObject.GetComponent<TextFloater>();
            if(textFloater != null)
            {
                textFloater.Clicked();
                return;
            }
            ResourceFloater floater = result.gameObject.GetComponent<ResourceFloater>();
            if(floater != null && floater.Clicked())
            {
                return;
            }
            CargoFloater cargoFloater = result.gameObject.GetComponent<CargoFloater>();
            if(cargoFloater != null)
            {
                cargoFloater.Clicked();
                return;
            }
        }

        if(Selected != null) //deselect
        {
            Deselect();
        }

        // Deselect has already cleared Selected, so tapping any room, including the one just
        // selected, goes through TapRoom and may select it again.
        BuildRoom tapped = playerBuildShip.GetBuildRoomAtPosition(cameraControl.ScreenToWorldPoint(eventData.position));

        if(Selected == null) //no room touched
        {
            if(tapped != null) //room touched
            {
                TapRoom(tapped);
            }
        }
        else if(tapped != Selected) //room don't match last selected, deselect
        {
            Selected = null;
        }

        // Select is called only when the room's own flag is not already set, so it is not selected
        // twice.
        if(Selected != null && !Selected.Selected)
        {
            Selected.Select();
        }

        UpdateRoomInfoText();

        if(Selected != null)
        {
            EditRoomPanel.Instance.UpdateButtons();
            PlaceArrows();

            if(Selected.Room.data.roomType.GetCategory() == RoomCategory.MODULE)
            {
                // The marker is placed at the module model's local origin, so it follows the room
                // when the room moves.
                moduleRangeInstance.transform.SetParent(Selected.Room.RoomModel.transform);
                moduleRangeInstance.transform.localPosition = Vector3.zero;
            }
            moduleRangeInstance.gameObject.SetActive(Selected.Room.data.roomType.GetCategory() == RoomCategory.MODULE);
        }

        EditRoomPanel.Instance.gameObject.SetActive(Selected != null);
    }

    /// <summary>
    /// Initializes the instance
    /// </summary>
    public void Init()
    {
        EditRoomPanel editRoomPanel = Instantiate(editRoomPanelPrefab);
        editRoomPanel.gameObject.SetActive(false);

        // Passing false keeps the panel's local layout values relative to the UI parent instead of
        // keeping its world position.
        editRoomPanel.transform.SetParent(BuildUi.Instance.transform, false);
        editRoomPanel.Init();

        cameraControl = CameraControl.Instance;

        playerBuildShip = SceneController.Instance.PlayerShip.BuildShip;

        roomInfoText = editRoomPanel.transform.Find("Text").GetComponent<TextMeshProUGUI>();

        //arrow 2x2
        arrow2X2 = Instantiate(arrow2X2Prefab);
        for(int i = 0; i < arrow2X2.childCount; i++)
        {
            Transform arrow = Instantiate(arrowPrefab);
            // Reading material gives each renderer its own material instance. The +1 draws the
            // arrows after other objects in the same queue.
            arrow.GetComponent<Renderer>().material.renderQueue += 1;
            arrow.SetParent(arrow2X2.transform.GetChild(i));
            arrow.localPosition = Vector3.zero;
            arrow.localRotation = Quaternion.identity;
        }

        arrow2X2.gameObject.SetActive(false); //not visible at startup

        //arrow 3x3
        arrow3X3 = Instantiate(arrow3X3Prefab);
        for(int i = 0; i < arrow3X3.childCount; i++)
        {
            Transform arrow = Instantiate(arrowPrefab);
            arrow.GetComponent<Renderer>().material.renderQueue += 1;
            arrow.SetParent(arrow3X3.transform.GetChild(i));
            arrow.localPosition = Vector3.zero;
            arrow.localRotation = Quaternion.identity;
        }

        arrow3X3.gameObject.SetActive(false); //not visible at startup

        moduleRangeInstance = Instantiate(moduleRangePrefab);
        // The start size is the configured module radius times 2.95; for example, a radius of 10
        // gives 29.5.
        moduleRangeInstance.startSize = GameSettingsManager.Instance.GameSettings.moduleSettings.moduleRadius * 2.95f;
        moduleRangeInstance.gameObject.SetActive(false);
    }

    /// <summary>
    /// Determines wheater to set the room as selected, or collect its resource
    /// </summary>
    /// <param name="tapped"></param>
    private void TapRoom(BuildRoom tapped)
    {
        //resource production room with resource floater, floater was clicked
        if(tapped.Room != null && tapped.Room.data.roomType.IsResourceProduction() && tapped.IsResourceFloaterActive())
        {
            // Tapping a production room with an active floater tries to collect first. The room is
            // selected only when nothing was collected.
            bool collected = playerBuildShip.CollectFrom(tapped.Room);

            if(!collected) //no resource to collect
            {
                Selected = tapped;
            }
        }
        else //not resource production room, or resource floater is not clicked
        {
            Selected = tapped;
        }
    }

    public void UpdateRoomInfoText()
    {
        if(Selected != null)
        {
            string roomName = Selected.Room.data.roomType.GetLocalizedName();

            //if the room is a module it needs to be build, otherwise it has not been built yet if the level is 0
            if(Selected.Room.data.upgradeLevel == 0 || (Selected.Room.data.roomType.GetCategory() == RoomCategory.MODULE && !Selected.Room.data.buildFinished))
            {
                roomInfoText.text = roomName + " - " + LocalizationController.instance.Localize("RoomInfo_InConstruction");
            }
            else
            {
                // The localized pattern gets upgradeLevel as argument 0, so a level of 3 fills in
                // 3.
                roomInfoText.text = roomName + " - " + string.Format(LocalizationController.instance.Localize("RoomInfo_Level"), Selected.Room.data.upgradeLevel);
            }
        }
        else
        {
            roomInfoText.text = string.Empty;
        }
    }

    private void InitOpenSpaceGrid()
    {
        // Sized by the ship's grid, so every room grid position has to lie inside GridWidth by
        // GridHeight or the index throws.
        openspaceGrid = new bool[playerBuildShip.Ship.GridWidth, playerBuildShip.Ship.GridHeight];

        bool[,] tiles = playerBuildShip.Ship.Tiles;
        for(int i = 0; i < playerBuildShip.Ship.GridWidth; i++)
        {
            for(int j = 0; j < playerBuildShip.Ship.GridHeight; j++)
            {
                openspaceGrid[i, j] = tiles[i, j];
            }
        }

        Room[] rooms = playerBuildShip.Ship.Rooms;
        for(int i = 0; i < rooms.Length; i++)
        {
            // The selected room is skipped so the cells it is leaving count as open.
            if(rooms[i] == Selected.Room) continue;
            IntVector2[] positions = rooms[i].data.GetGridPositions();
            for(int j = 0; j < positions.Length; j++)
            {
                openspaceGrid[positions[j].x, positions[j].y] = false;
            }
        }
    }
    
    /// <summary>
    /// Deselects the selected room
    /// </summary>
    public void Deselect()
    {
        if(Selected != null)
        {
            Selected.Deselect();
            Selected = null;
            EditRoomPanel.Instance.gameObject.SetActive(false);
        }

        if(arrow2X2 != null)
        {
            // Moved to the scene root without keeping its world pose, hidden, and made non-static
            // so it can be moved again when reattached.
            arrow2X2.SetParent(null, false);
            arrow2X2.gameObject.SetActive(false);
            arrow2X2.SetStaticRecursive(false);
        }

        if(arrow3X3 != null)
        {
            arrow3X3.SetParent(null, false);
            arrow3X3.gameObject.SetActive(false);
            arrow3X3.SetStaticRecursive(false);
        }

        if(moduleRangeInstance != null)
        {
            moduleRangeInstance.transform.SetParent(null);
            moduleRangeInstance.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// br must be non-null, since it is used at once. Whether the edit panel shows is decided by
    /// the caller, not by the selection.
    /// </summary>
    public void SetSelected(BuildRoom br, bool showEditRoomPanel = false)
    {
        if(Selected != null)
        {
            Selected.Deselect();
        }

        Selected = br;
        Selected.Select();
        EditRoomPanel.Instance.UpdateButtons();

        UpdateRoomInfoText();

        EditRoomPanel.Instance.gameObject.SetActive(showEditRoomPanel);

        PlaceArrows();

        // Attached under any room here. It stays hidden unless the room is a module.
        moduleRangeInstance.transform.SetParent(Selected.Room.RoomModel.transform);
        moduleRangeInstance.transform.localPosition = Vector3.zero;

        if(Selected.Room.data.roomType.GetCategory() == RoomCategory.MODULE)
        {
            moduleRangeInstance.transform.SetParent(Selected.Room.RoomModel.transform);
            moduleRangeInstance.transform.localPosition = Vector3.zero;
        }
        moduleRangeInstance.gameObject.SetActive(Selected.Room.data.roomType.GetCategory() == RoomCategory.MODULE);
    }

    /// <summary>
    /// Places the arrows on selected room
    /// </summary>
    private void PlaceArrows()
    {
        if(Selected != null)
        {
            // Two doors show the 2x2 arrows and three show the 3x3 set. Any other count hides
            // both, though both are still moved under the room.
            int doors = Selected.Room.data.roomType.GetDoors();

            arrow2X2.gameObject.SetActive(doors == 2);
            arrow3X3.gameObject.SetActive(doors == 3);
            arrow2X2.SetParent(Selected.Room.ModelContainer.transform, false);
            arrow3X3.SetParent(Selected.Room.ModelContainer.transform, false);
        }
        else
        {
            arrow2X2.gameObject.SetActive(false);
            arrow3X3.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Called from the OnDisable event
    /// </summary>
    internal void OnDisable()
    {
        // Clears the selection and parks the arrows and range marker whenever this component is
        // disabled.
        Deselect();
    }

    /// <summary>
    /// UnityEngine.MonoBehaviour implementation
    /// </summary>
    internal void LateUpdate()
    {
        if(mustValidateDraggedRoom)
        {
            // Runs after the frame's drag events, so a burst of OnDrag calls costs one validation.
            ValidateDraggedRoomPos(true);
        }
    }

    /// <summary>
    /// Marks corridor paths for rebuild, puts every room's door placement back to its value from
    /// drag start, toggles doors on the bridge and the moved room, then validates all rooms. It
    /// returns whether the layout is valid.
    /// </summary>
    private bool ResetDoorsAndValidatePosition(bool saveRotationsOnServer)
    {
        Selected.Room.ParentShip.CorridorPathfinder.MustUpdate();
        Selected.Room.UpdateFloaterPosition(true, true);

        foreach(Room room in SceneController.Instance.PlayerShip.Rooms)
        {
            // Only rooms whose placement changed are refitted, which avoids rebuilding unchanged
            // models.
            if(room.data.doorPlacement != initialRoomRotations[room])
            {
                room.data.doorPlacement = initialRoomRotations[room];
                room.FitModelToDoorLocation();
            }
        }
        //Reset the door on the bridge and moved room if they're in the same region
        SceneController.Instance.PlayerShip.Bridge.ToggleDoorIfNecessary(saveRotationsOnServer);
        Selected.Room.ToggleDoorIfNecessary(saveRotationsOnServer);

        return playerBuildShip.Ship.ValidateAllRooms(true, true, saveRotationsOnServer);
    }

    private void ValidateDraggedRoomPos(bool stillDragging)
    {
        // Cleared first, so a final pass from OnEndDrag also stops a pending LateUpdate pass.
        mustValidateDraggedRoom = false;

        Selected.Room.UpdateGridPosition();

        // The grid position is updated before snapping the room inside the ship, so validation
        // sees the room's final spot.
        SceneController.Instance.PlayerShip.SnapRoomInsideShip(Selected.Room);
        bool valid = ResetDoorsAndValidatePosition(!stillDragging);

        // While dragging, an invalid spot is only shown in the grid colours. The room stays where
        // the finger put it.
        if(stillDragging)
        {
            if(valid)
            {
                lastValidPos = Selected.transform.position;
            }

            playerBuildShip.ColorBuildGrid(Selected.Room, valid);
        }
        else if(!valid)
        {
            // On a failed drop the room goes back to the last valid spot and is revalidated with
            // saving on, so doors and grid match that position.
            Selected.transform.position = lastValidPos;
            Selected.Room.UpdateGridPosition();
            ResetDoorsAndValidatePosition(true);
        }

        // Corridors are rebuilt after every pass, with the dragging flag passed along.
        playerBuildShip.Ship.UpdateCorridors(stillDragging);
    }

    #endregion Methods
}
