using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Makes a UI element clickable: a click shows its tooltip text, when it has one, and runs onClick.
/// </summary>
public class TitanClickable : MonoBehaviour, IPointerClickHandler
{
    public bool interactable = true;

    public Button.ButtonClickedEvent onClick = new Button.ButtonClickedEvent();

    private string text;

    /// <summary>
    /// The tooltip text; null or empty shows no tooltip.
    /// </summary>
    public void SetText(string tooltip)
    {
        text = tooltip;
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (!interactable || !isActiveAndEnabled)
        {
            return;
        }
        if (!string.IsNullOrEmpty(text) && Tooltip.Instance != null)
        {
            Tooltip.Instance.Show(transform as RectTransform, text, false, Tooltip.Side.UP);
        }
        onClick.Invoke();
    }
}
