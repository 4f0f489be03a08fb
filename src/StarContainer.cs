using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A row of star images, its children in order: the first max are shown, the first stars of them
/// filled and the rest empty. With highlightNext the star after the filled ones is highlighted.
/// </summary>
public class StarContainer : MonoBehaviour
{
    public Color filledColor = Color.white;

    public Color emptyColor = new Color(0.3f, 0.3f, 0.3f, 1f);

    public Color highlightColor = new Color(1f, 0.85f, 0.2f, 1f);

    public void Set(int stars, int max, bool highlightNext = false)
    {
        for (int i = 0; i < transform.childCount; i++)
        {
            Transform star = transform.GetChild(i);
            star.gameObject.SetActive(i < max);
            Image image = star.GetComponent<Image>();
            if (image == null)
            {
                continue;
            }
            if (i < stars)
            {
                image.color = filledColor;
            }
            else if (highlightNext && i == stars)
            {
                image.color = highlightColor;
            }
            else
            {
                image.color = emptyColor;
            }
        }
    }
}
