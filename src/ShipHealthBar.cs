using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ShipHealthBar : MonoBehaviour
{
    protected Slider frontSlider;
    protected TextMeshProUGUI percentage;

    /// <summary>
    /// Gets the components needed by the script and sets them.
    /// </summary>
    public virtual void Init()
    {
        frontSlider = transform.Find("FrontSlider").GetComponent<Slider>();
        percentage = transform.Find("Percentage").GetComponent<TextMeshProUGUI>();
    }

    /// <summary>
    /// Updates health bar of the ship.
    /// </summary>
    /// <param name="value">Value.</param>
    public void UpdateBar(float value)
    {
        frontSlider.value = value;
        int percentageValue = Mathf.RoundToInt(frontSlider.value * 100);
        // Any health left shows at least 1%: a value of 0.004 rounds to 0 but is shown as 1%.
        if (value > 0 && percentageValue == 0)
        {
            percentageValue = 1;
        }
        percentage.text = percentageValue + "%";
    }
}
