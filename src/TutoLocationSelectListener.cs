using UnityEngine.EventSystems;

/// <summary>
/// On a star map location: reports once the location is selected (clicked, or its floater
/// selected on the star map).
/// </summary>
public class TutoLocationSelectListener : TutoListener, IPointerClickHandler
{
    public void OnPointerClick(PointerEventData eventData)
    {
        ReportOnce();
    }

    private void Update()
    {
        if (StarmapUi.Instance != null && StarmapUi.Instance.SelectedLocation == GetComponent<StarmapLocation>())
        {
            ReportOnce();
        }
    }
}
