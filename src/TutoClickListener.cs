using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Reports every click on its object. A click on a control that was not interactable when pressed
/// does not count; the control's own click may lock it before this listener hears the click.
/// </summary>
public class TutoClickListener : TutoListener, IPointerDownHandler, IPointerClickHandler
{
    private bool pressed;
    private bool interactableAtPress;

    public void OnPointerDown(PointerEventData eventData)
    {
        pressed = true;
        interactableAtPress = IsInteractable();
    }

    public virtual void OnPointerClick(PointerEventData eventData)
    {
        bool interactable = pressed ? interactableAtPress : IsInteractable();
        pressed = false;
        if (!interactable)
        {
            return;
        }
        Report();
    }

    private bool IsInteractable()
    {
        Selectable control = GetComponent<Selectable>();
        return control == null || control.IsInteractable();
    }
}
