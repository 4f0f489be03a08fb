using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// The world input of the level editor: a tap selects the room under it on the edited ship (or
/// nothing), drags move the camera, and roomText names the selected room.
/// </summary>
public class LevelEditorWorldInput : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerDownHandler, IPointerUpHandler
{
    public LevelEditorShip editorShip;

    public TextMeshProUGUI roomText;

    public Room Selected { get; private set; }

    private bool isDrag;

    public void OnBeginDrag(PointerEventData eventData)
    {
        isDrag = true;
        CameraControl.Instance.OnBeginDrag(eventData);
    }

    public void OnDrag(PointerEventData eventData)
    {
        CameraControl.Instance.OnDrag(eventData);
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        CameraControl.Instance.OnEndDrag(eventData);
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        isDrag = false;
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
