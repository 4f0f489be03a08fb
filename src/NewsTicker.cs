/*
 * Shows rotating ticker messages through a camera that renders the text only briefly. A coroutine
 * alternates a random announcement and a random advertisement every 105 seconds. On the next
 * rendered frame, OnPostRender copies the render texture into a new texture on the target
 * renderer, then hides the text and turns the camera off.
 */
using System.Collections;
using UnityEngine;

public class NewsTicker : MonoBehaviour {

    const int ANNOUNSCEMENT_COUNT = 15;
    const int ADVERTISEMENT_COUNT = 8;


    public TMPro.TextMeshProUGUI tickerText;

    public RenderTexture renderTexture;
    public Renderer textRenderer;

    private Camera renderCamera;
    private bool render;


    void Awake() {
        renderCamera = GetComponent<Camera>();
        renderCamera.enabled = false;
    }


    void OnEnable() {
        StartCoroutine("RefreshTicker");
    }

    void OnDisable() {
        StopCoroutine("RefreshTicker");
    }


    private void SetAnnouncement() {
        tickerText.gameObject.SetActive(true);
        // Integer Random.Range excludes its upper bound, so keys run from 1 to 15.
        tickerText.text = LocalizationController.instance.Localize("BuildScene_NewsTicker_Announcement_" + Random.Range(1, ANNOUNSCEMENT_COUNT + 1));

        renderCamera.enabled = true;
    }

    private void SetAdvertisement() {
        tickerText.gameObject.SetActive(true);
        tickerText.text = LocalizationController.instance.Localize("BuildScene_NewsTicker_Advertisement_" + Random.Range(1, ADVERTISEMENT_COUNT + 1));

        renderCamera.enabled = true;
    }


    private IEnumerator RefreshTicker() {
        SetAnnouncement();

        // The copy flag is set only after a one-frame wait, so the capture happens on a later
        // frame.
        yield return null;
        render = true;
        yield return new WaitForSeconds(105);

        SetAdvertisement();

        yield return null;
        render = true;
        yield return new WaitForSeconds(105);

        // The loop restarts itself by name, so StopCoroutine with the same name in OnDisable can
        // end it.
        StartCoroutine("RefreshTicker");
    }

    void OnPostRender() {
        if (render) {
            render = false;

            // Save render texture as new texture
            tickerText.gameObject.SetActive(false);
            // ReadPixels reads from the active render texture, which is cleared again after the
            // copy.
            RenderTexture.active = renderTexture;
            Texture2D textTexture = new Texture2D(renderTexture.width, renderTexture.height, TextureFormat.ARGB32, false);
            textTexture.ReadPixels(new Rect(0, 0, renderTexture.width, renderTexture.height), 0, 0);
            textTexture.Apply();
            textTexture.name = "TicketTextTexture";

            RenderTexture.active = null;
            renderCamera.enabled = false;			

            textRenderer.material.mainTexture = textTexture;
        }
    }
}
