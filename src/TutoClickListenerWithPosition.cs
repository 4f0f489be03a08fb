using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Reports every click on its object and keeps the screen point of the last one.
/// </summary>
public class TutoClickListenerWithPosition : TutoClickListener
{
    public Vector2 Position { get; private set; }

    public override void OnPointerClick(PointerEventData eventData)
    {
        Position = eventData.position;
        base.OnPointerClick(eventData);
    }
}
