/*
 * Runs one dialog overlay at a time. A key is expanded by LoadLines into consecutive localized
 * lines, which become DialogueLine entries and are shown one per Clicked call. startDialog shows
 * the overlay and, unless told not to, waits for scene loading before the first Clicked. Each
 * Clicked advances the shared index current, shows the speaker on one side, slides and fades them
 * in, and has setTextDelayed shrink the previous bubble before the new text appears. One Clicked
 * past the last line slides the speaker out, restores timeScale, hides everything and invokes
 * onEnd.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Plays brief character dialogs
/// </summary>
public class DialogController : MonoBehaviour {

	public delegate void Callback();  

	/// <summary>
	/// Set in Awake, so the most recently awakened controller is the one returned.
	/// </summary>
	public static DialogController Instance { get; private set; }
	
	/// <summary>
	/// Horizontal offset in world units: a new speaker starts this far outward and bounces back,
	/// and at the end slides this far outward again.
	/// </summary>
	public float characterXMovement;
	/// <summary>
	/// The durations below are in seconds and are multiplied by Time.timeScale before use, so the
	/// scaled waits last about the configured real time even when a fight has slowed time.
	/// </summary>
	public float characterMovementTime;
	public float bubbleDelayTime;
	public float bubbleScaleUpTime;
	public float bubbleScaleDownTime;
	public float alphaTime;
	
	private GameObject bubbleLeft;
	private Vector3 bubbleLeftNormalScale;
	private GameObject bubbleRight;
	private Vector3 bubbleRightNormalScale;
	public  Image characterLeft;
	private Image characterRight;
	/// <summary>
	/// Zero means not captured yet; Clicked records the real positions on its first call.
	/// </summary>
	private Vector3 characterLeftDefaultPos = Vector3.zero;
	private Vector3 characterRightDefaultPos = Vector3.zero;
	/// <summary>
	/// Index of the shown line: -1 before the first line, lines.Length while closing.
	/// </summary>
	private int current;
	private TextMeshProUGUI currentText;
	private DialogueLine[] lines;
	private Callback onEnd;
	private TextMeshProUGUI textLeft;
	private TextMeshProUGUI textRight;
	private Image raycastCatcher;
	
	/// <summary>
	/// Children are found by fixed names, so renaming them in the hierarchy breaks this. Everything
	/// ends up inactive, and the Play methods refuse to start while the object is active.
	/// </summary>
	void Awake () {
		Instance = this;
		bubbleLeft = transform.Find("BubbleLeft").gameObject;
		bubbleLeftNormalScale = bubbleLeft.transform.localScale;
		bubbleRight = transform.Find("BubbleRight").gameObject;
		bubbleRightNormalScale = bubbleRight.transform.localScale;
		
		characterLeft = transform.Find("CharacterLeft").GetComponent<Image>();
		characterRight = transform.Find("CharacterRight").GetComponent<Image>();
		
		textLeft = transform.Find("BubbleLeft/Text").GetComponent<TextMeshProUGUI>();
		textRight = transform.Find("BubbleRight/Text").GetComponent<TextMeshProUGUI>();
		raycastCatcher = GetComponent<Image>();

		for (int i=0; i < transform.childCount; i++) {
			transform.GetChild(i).gameObject.SetActive(false);
		}

		gameObject.SetActive(false);	
	}
	
	
	
	/// <summary>
	/// A line starting with "[" carries a speaker tag such as "[L:Knight]Hello": text before ':'
	/// equal to "L" puts the speaker on the left, anything else on the right, and the text after
	/// ':' names a sprite under Heroes/Skins/. Here IndexOf(']') is 9, so Substring(1, 8) gives
	/// "L:Knight" and the text becomes "Hello". Untagged lines keep the previous side and sprite.
	/// Lines before any tag are on the right with no sprite. This path always waits for scene
	/// loading.
	/// </summary>
	public void PlayDialogDynamic(string key, Callback onEndIn = null) {
		if (gameObject.activeSelf) {
			Debug.LogError("not playing dialog " + key + " because another dialog already in progress");
			return;
		}

		GetComponent<TitanButton>().EnableButtonSound();
		string[] rawLines = LoadLines(key);
		lines = new DialogueLine[rawLines.Length];
		Sprite speakerSprite = null;
		bool left = false;
		for (int i = 0; i < rawLines.Length; i++) {
			string lineText = rawLines[i];
			if (lineText.StartsWith("[")) {
				// this is a hero
				string hero = rawLines[i].Substring(1, rawLines[i].IndexOf(']') -1);
				left = hero.Split(':')[0] == "L";
				speakerSprite = ResourceLoader.Instance.Load<Sprite>("Heroes/Skins/" + hero.Split(':')[1]);
				lineText = lineText.Substring(rawLines[i].IndexOf(']')+1);
			}
			lines[i] = new DialogueLine();
			lines[i].text = lineText;
			lines[i].left = left;
			lines[i].character = speakerSprite;
		}
		onEnd = onEndIn;
		startDialog();
	}


	/// <summary>
	/// Every line gets the same sprite and side.
	/// </summary>
	public void PlayDialog(string key, Sprite characterSprite, Callback onEndIn = null, bool left = true, bool dontWaitForSceneLoadingToFinish = false) {
		if (gameObject.activeSelf) {
			Debug.LogError("not playing dialog " + key + " because another dialog already in progress");
			return;
		}

		GetComponent<TitanButton>().EnableButtonSound();
		string[] rawLines = LoadLines(key);
		lines = new DialogueLine[rawLines.Length];
		for (int i = 0; i < rawLines.Length; i++) {
			lines[i] = new DialogueLine();
			lines[i].text = rawLines[i];
			lines[i].left = left;
			lines[i].character = characterSprite;
		}
		onEnd = onEndIn;
		startDialog(dontWaitForSceneLoadingToFinish);
	}
	

	private void startDialog(bool dontWaitForSceneLoadingToFinish = false) {
		CommonUi.Instance.SwitchOverlay(gameObject, true);
		// Starts at -1 because the first Clicked increments it to index 0.
		current = -1;
		StartCoroutine(StartDialogueAfterSceneLoadingDone(dontWaitForSceneLoadingToFinish));
	}


	private IEnumerator StartDialogueAfterSceneLoadingDone(bool dontWaitForSceneLoadingToFinish) {
		if (!dontWaitForSceneLoadingToFinish) {
			// Polls every 0.1 seconds until the scene controller reports that loading is over.
			while (SceneController.Instance.LoadingScene) {
				yield return new WaitForSeconds(0.1f);
			}
		}

		// The background stays transparent unless the wait was skipped and a scene is still
		// loading. In that case it is set to 0.7 alpha over the loading screen.
		float backgroundImageAlpha = !dontWaitForSceneLoadingToFinish || !SceneController.Instance.LoadingScene ? 0f : 0.7f;
		raycastCatcher.color = new Color(raycastCatcher.color.r, raycastCatcher.color.g, raycastCatcher.color.b, backgroundImageAlpha);

		if (SceneController.Instance.CurrentScene == Scene.FIGHT) {
			// Nearly freezes a fight behind the dialog; closeDialogueDelayed sets the time scale
			// back to 1.
			Time.timeScale = 0.001f;
		}
		Clicked();
	}
	
	public void Clicked() {
		// make dialog go on

		bool dialogueOver = false;
		current++;
		if (current == lines.Length) {
			dialogueOver = true;
		} else if (current > lines.Length) {
			return;
		}
		
		if (characterLeftDefaultPos == Vector3.zero) {
			characterLeftDefaultPos = characterLeft.transform.position;
			characterRightDefaultPos = characterRight.transform.position;
		}

		if (!dialogueOver) {
			DialogueLine currentLine = lines[current];
			Image character = currentLine.left ? characterLeft : characterRight;
			
			character.sprite = currentLine.character;
			characterLeft.gameObject.SetActive(currentLine.left);
			characterRight.gameObject.SetActive(!currentLine.left);
			// The slide-in and fade only replay when the speaker's sprite or side changes; a
			// speaker who keeps talking stays put.
			if (current == 0 || currentLine.character != lines[current-1].character || currentLine.left != lines[current-1].left) {
				float moveX = currentLine.left ? -characterXMovement : characterXMovement;
				Vector3 defaultPos = currentLine.left ? characterLeftDefaultPos : characterRightDefaultPos;
				character.transform.position = defaultPos  + new Vector3(moveX, 0, 0);
					LeanTween.moveX(character.gameObject, defaultPos.x, characterMovementTime*Time.timeScale).setEase(LeanTweenType.easeOutBounce);
				
				StartCoroutine(doAlphaFade(character, 0f, 1f, alphaTime));
			}
			
			StartCoroutine(setTextDelayed(currentLine));
		} else {
			// current equals lines.Length here, so the last line's speaker is the one that leaves.
			DialogueLine currentLine = lines[current-1];
			Image character = currentLine.left ? characterLeft : characterRight;
			// Signs are the reverse of the slide-in, so defaultPos.x - moveX moves the speaker
			// outward on their own side.
			float moveX = currentLine.left ? characterXMovement : -characterXMovement;
			Vector3 defaultPos = currentLine.left ? characterLeftDefaultPos : characterRightDefaultPos;
			
			LeanTween.moveX(character.gameObject, defaultPos.x - moveX, characterMovementTime*Time.timeScale).setEase(LeanTweenType.easeInBack);
			
			// The fade is delayed so it ends with the slide: with a movement time of 0.5 and an
			// alpha time of 0.2, it starts at 0.3.
			StartCoroutine(doAlphaFade(character, 1f, 0f, alphaTime, characterMovementTime-alphaTime));
		
			StartCoroutine(setTextDelayed(currentLine, true));
			StartCoroutine(closeDialogueDelayed(characterMovementTime));
		}
	}
	
	private IEnumerator closeDialogueDelayed(float delay) {
		// Waits for the exit slide and fade before hiding the parts and calling onEnd.
		yield return new WaitForSeconds(delay*Time.timeScale);
		Time.timeScale = 1f;
		bubbleLeft.SetActive(false);
		bubbleRight.SetActive(false);
		characterLeft.gameObject.SetActive(false);
		characterRight.gameObject.SetActive(false);
		CommonUi.Instance.SwitchOverlay(gameObject, true);

		if (onEnd != null) {
			onEnd();
		}
				
	}

	/// <summary>
	/// Shrinks the previous bubble, then shows the new text, or only hides the bubbles when
	/// dialogueOver is set.
	/// </summary>
	private IEnumerator setTextDelayed(DialogueLine currentLine, bool dialogueOver = false) {
		
		GameObject bubble = currentLine.left ? bubbleLeft : bubbleRight;
		Vector3 targetScale = currentLine.left ? bubbleLeftNormalScale : bubbleRightNormalScale;
		
		if (dialogueOver || current > 0) {
			// The last line if closing, otherwise the previous one. It shrinks to half scale while
			// it fades together with its text, and the fade is timed to end with the shrink.
			GameObject oldBubble = lines[current-1].left ? bubbleLeft : bubbleRight;
			TextMeshProUGUI oldText = lines[current-1].left ? textLeft : textRight;
			LeanTween.scale(
				oldBubble, 
				(lines[current-1].left ? bubbleLeftNormalScale : bubbleRightNormalScale)/2f, bubbleScaleDownTime*Time.timeScale).setEase(LeanTweenType.easeInBack);
			StartCoroutine(doAlphaFade(oldBubble.GetComponent<Image>(), 1f, 0f, alphaTime, bubbleScaleDownTime-alphaTime, oldText));
			yield return new WaitForSeconds(bubbleScaleDownTime*Time.timeScale);
		}
		
		if (!dialogueOver) {
			// On a speaker change, the bubble restarts from zero scale after bubbleDelayTime.
			// Otherwise it grows back from the half scale the shrink left.
			if (current == 0 || currentLine.left != lines[current-1].left || currentLine.character != lines[current-1].character) {
				bubble.transform.localScale = Vector3.zero;
				yield return new WaitForSeconds(bubbleDelayTime*Time.timeScale);
			}
		}
		
		if (!dialogueOver) {
			currentText = currentLine.left ? textLeft : textRight;
			currentText.text = currentLine.text;
			bubbleLeft.SetActive(currentLine.left);
			bubbleRight.SetActive(!currentLine.left);
			LeanTween.scale(bubble, targetScale, bubbleScaleUpTime*Time.timeScale).setEase(LeanTweenType.easeOutElastic);
			StartCoroutine(doAlphaFade(bubble.GetComponent<Image>(), 0f, 1f, alphaTime, 0f, currentText));
		} else {
			bubbleLeft.SetActive(false);
			bubbleRight.SetActive(false);
		}
		
	}

	/// <summary>
	/// Linearly moves the alpha of img, and of text if given, from from to to over time scaled
	/// seconds. For example, 0→1 over 0.2 gives 0.25 after 0.05 seconds. The last step sets the
	/// exact end value, and a time of 0 jumps straight to it.
	/// </summary>
	public IEnumerator doAlphaFade(Image img, float from, float to, float time, float delay = 0f, TextMeshProUGUI text = null) {

		if (delay > 0) {
			yield return new WaitForSeconds(delay*Time.timeScale);
		}

		time *= Time.timeScale;

	    float t = Time.time;
	    while (Time.time < t + time)
	    {
			img.color = new Color(img.color.r, img.color.g, img.color.b, from + (to-from)*((Time.time - t) / time));

			if (text != null) {
				text.color = new Color(text.color.r, text.color.g, text.color.b, from + (to-from)*((Time.time - t) / time));
			}
	        yield return new WaitForEndOfFrame();
		}	        

	    img.color = new Color(img.color.r, img.color.g, img.color.b, to);
		if (text != null) {
			text.color = new Color(text.color.r, text.color.g, text.color.b, to);
		}
	}

	// Helpers
	private class DialogueLine {
		public string text;
		public bool left;
		public Sprite character;
	}
	
	/// <summary>
	/// Reads key_0, key_1, … until the first missing key, so a gap ends the dialog early: intro_0
	/// and intro_1 give two lines if intro_2 is missing. If not even key_0 exists, it shows a
	/// message, logs an error and returns one placeholder line, so the array is never empty.
	/// </summary>
	public static string[] LoadLines(string key) {
		int i = 0;
		List<string> lines = new List<string>();
		while (true) {
			string localKey = string.Format("{0}_{1}", key, i);
			if (!LocalizationController.instance.Exists(localKey)) break;
			lines.Add(LocalizationController.instance.Localize(localKey));
			i++;
		}
		
		if (lines.Count == 0) {
			MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Load_Dialog"));
			Debug.LogError("No dialog lines found for key : " + key);
			lines.Add("LOCALIZATION NOT FOUND " + key);
		}
		
		return lines.ToArray();
	}
	
	/// <summary>
	/// Checks only the first line, key_0.
	/// </summary>
	public bool Exists(string key) {
		string localKey = string.Format("{0}_{1}", key, 0);
		return LocalizationController.instance.Exists(localKey);
	}
}
