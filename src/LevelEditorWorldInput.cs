using ExtensionMethods;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// The world input of the level editor: a tap selects the room under it on the edited ship (or
/// nothing), a drag that begins on the selected room moves it cell by cell (kept inside the
/// ship: the validation tells the invalid rooms), other drags move the camera, and roomText names
/// the selected room.
/// </summary>
public class LevelEditorWorldInput : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerDownHandler, IPointerUpHandler
{
    public LevelEditorShip editorShip;

    public TextMeshProUGUI roomText;

    public Room Selected { get; private set; }

    private bool isDrag;

    private bool isDraggingRoom;

    private Room touchedOnGestureStart;

    private Vector3 offsetToSelected;

    public void OnBeginDrag(PointerEventData eventData)
    {
        isDrag = true;
        isDraggingRoom = Selected != null && Selected == touchedOnGestureStart;
        if (isDraggingRoom)
        {
            offsetToSelected = CameraControl.Instance.ScreenToWorldPoint(eventData.position) - Selected.transform.position;
            return;
        }
        CameraControl.Instance.OnBeginDrag(eventData);
    }

    public void OnDrag(PointerEventData eventData)
    {
        if (!isDraggingRoom)
        {
            CameraControl.Instance.OnDrag(eventData);
            return;
        }
        Selected.transform.position = CameraControl.Instance.ScreenToWorldPoint(eventData.position) - offsetToSelected;
        Selected.gameObject.SnapToGrid();
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        if (!isDraggingRoom)
        {
            CameraControl.Instance.OnEndDrag(eventData);
            return;
        }
        isDraggingRoom = false;
        // The room's data and the ship's cells follow the room to its new cell, which is then
        // kept inside the ship as the base's drag does.
        Selected.UpdateGridPosition();
        editorShip.Ship.SnapRoomInsideShip(Selected);
        editorShip.Ship.CorridorPathfinder.MustUpdate();
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        isDrag = false;
        touchedOnGestureStart = editorShip.Ship.GetRoomAtPosition(CameraControl.Instance.ScreenToWorldPoint(eventData.position));
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        if (isDrag)
        {
            return;
        }
        Selected = editorShip.Ship.GetRoomAtPosition(CameraControl.Instance.ScreenToWorldPoint(eventData.position));
        UpdateRoomText();
    }

    /// <summary>
    /// Names the selected room and its level; empty without a selection.
    /// </summary>
    public void UpdateRoomText()
    {
        if (Selected == null)
        {
            roomText.text = string.Empty;
            return;
        }
        roomText.text = Selected.data.roomType.GetLocalizedName() + " - " + string.Format(LocalizationController.instance.Localize("RoomInfo_Level"), Selected.data.upgradeLevel);
    }
}
