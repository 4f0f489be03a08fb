using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Reports every click on its object. A click on a control that is not interactable does not count.
/// </summary>
public class TutoClickListener : TutoListener, IPointerClickHandler
{
    public virtual void OnPointerClick(PointerEventData eventData)
    {
        Selectable control = GetComponent<Selectable>();
        if (control != null && !control.IsInteractable())
        {
            return;
        }
        Report();
    }
}
