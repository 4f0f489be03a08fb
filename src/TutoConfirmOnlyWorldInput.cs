using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Put beside the disabled build world input during the first build of the tutorial: drags move
/// the camera and taps on the ship select nothing, so the build confirmation, which reports to the
/// tutorial through its own click listener, is the only thing left to tap.
/// </summary>
public class TutoConfirmOnlyWorldInput : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    public void OnBeginDrag(PointerEventData eventData)
    {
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
}
