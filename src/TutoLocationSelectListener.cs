using UnityEngine.EventSystems;

/// <summary>
/// On a star map location: reports once the location is selected (clicked).
/// </summary>
public class TutoLocationSelectListener : TutoListener, IPointerClickHandler
{
    public void OnPointerClick(PointerEventData eventData)
    {
        ReportOnce();
    }
}
