/*
 * Shows the live number of screen touches every frame in the first text component found under this
 * object.
 */
using UnityEngine;
using TMPro;

public class DebugTouchCounter : MonoBehaviour
{
    private TextMeshProUGUI text;

    void Awake()
    {
        text = GetComponentsInChildren<TextMeshProUGUI>(true)[0];
    }

    void Update()
    {
        text.text = "Touches :\n" + Input.touchCount;
    }
}
