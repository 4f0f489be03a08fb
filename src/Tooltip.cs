using TMPro;
using UnityEngine;

/// <summary>
/// The tooltip bubble. It shows beside a UI element and hides itself after displayDuration seconds,
/// or at once when clicked.
/// </summary>
public class Tooltip : MonoBehaviour
{
    public enum Side
    {
        UP
    }

    public static Tooltip Instance { get; private set; }

    public TextMeshProUGUI text;

    public float displayDuration = 3f;

    private float shownAt;
    private bool keepOpen;

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// Shows message on the given side of target. With keepOpen it stays until Hide.
    /// </summary>
    public void Show(RectTransform target, string message, bool keepOpen, Side side)
    {
        text.text = message;
        this.keepOpen = keepOpen;
        shownAt = Time.time;
        if (target != null)
        {
            RectTransform bubble = transform as RectTransform;
            float targetHeight = target.rect.height * target.lossyScale.y;
            float bubbleHeight = bubble != null ? bubble.rect.height * bubble.lossyScale.y : 0f;
            switch (side)
            {
                case Side.UP:
                    transform.position = target.position + new Vector3(0f, (targetHeight + bubbleHeight) / 2f, 0f);
                    break;
            }
        }
        gameObject.SetActive(true);
        transform.SetAsLastSibling();
    }

    public void Hide()
    {
        gameObject.SetActive(false);
    }

    private void Update()
    {
        if (!keepOpen && Time.time - shownAt >= displayDuration)
        {
            Hide();
        }
    }
}
