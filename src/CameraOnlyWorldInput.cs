using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Put beside a disabled world input: drags still move the camera, and taps do nothing.
/// </summary>
public class CameraOnlyWorldInput : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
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
