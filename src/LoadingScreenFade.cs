using UnityEngine;
using UnityEngine.UI;

public class LoadingScreenFade : MonoBehaviour {

	public float fadeTime;
    
	Image loadingScreen;
	int status; //status = 1: FadeIn, status = -1: FadeOut
	public bool fadeOutDone;

	// Use this for initialization
	void Start () {
		loadingScreen = GetComponent<Image>();
		status = 0;
	}
	
	// Update is called once per frame
	void Update () {
		// Idle until FadeIn or FadeOut sets a direction.
		if (status == 0) return;

		Color loadingScreenColor = loadingScreen.color;
		// Using unscaled time makes the fade take fadeTime real seconds whatever the time scale.
		// With fadeTime 2, alpha changes by 0.5 per second.
		loadingScreenColor.a += status * Time.unscaledDeltaTime / fadeTime;
		loadingScreenColor.a = Mathf.Clamp01(loadingScreenColor.a);

		loadingScreen.color = loadingScreenColor;

		if (loadingScreenColor.a <= 0.010f) {
			fadeOutDone = true;
		}
	}

	public void FadeIn() {
		status = 1;
		Color loadingScreenColor = loadingScreen.color;
		loadingScreenColor.a = 0.0f;
		loadingScreen.color = loadingScreenColor;
	}

	public void FadeOut() {
		// Ignored while paused.
		if (Time.timeScale == 0.0F) return;
		fadeOutDone = false;
		status = -1;
		Color loadingScreenColor = loadingScreen.color;
		loadingScreenColor.a = 1.0f;
		loadingScreen.color = loadingScreenColor;
	}
}
