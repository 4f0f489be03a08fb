/*
 * Shows short on-screen text messages that fade out and are then removed. CreateNewMessage reuses
 * an entry with the same text. Otherwise it recycles the oldest entry once maxMessages is reached,
 * or instantiates a new text with its own material copy. The newest message is placed first among
 * the siblings. Update keeps each message fully opaque for durationBeforeFadeOut, fades its
 * material alpha over durationFadeOut, then destroys it. messages and materials share the text
 * objects as keys, and Awake must run before any message is posted.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class MessageSystem : MonoBehaviour
{
	private static MessageSystem instance;
	public static MessageSystem Instance
	{
		get
		{
			if (instance == null)
			{
				Debug.LogWarning("Accessing message system instance before it is initialized");
			}
			return instance;
		}
	}

	internal void Awake()
	{
		MessageSystem.instance = this;
		this.messages = new List<KeyValuePair<float, TextMeshProUGUI>>();
		this.materials = new Dictionary<TextMeshProUGUI, Material>();
	}

	internal void Update()
	{
		foreach (KeyValuePair<float, TextMeshProUGUI> keyValuePair in this.messages)
		{
			// Ages are measured from the Time.time stored as the pair's key.
			if (Time.time - keyValuePair.Key > this.durationBeforeFadeOut + this.durationFadeOut)
			{
				UnityEngine.Object.Destroy(keyValuePair.Value.gameObject);
				UnityEngine.Object.Destroy(this.materials[keyValuePair.Value]);
				this.materials.Remove(keyValuePair.Value);
				this.messages.Remove(keyValuePair);
				// The list was just changed inside the foreach, so the loop must stop. At most one
				// message is removed per frame, and later messages skip their fade step this
				// frame.
				break;
			}
			float a = 1f;
			if (Time.time - keyValuePair.Key > this.durationBeforeFadeOut)
			{
				// Example: durationBeforeFadeOut 2, durationFadeOut 1, posted at t=10; at t=12.5
				// alpha = 1 - (12.5 - 2 - 10) / 1 = 0.5.
				a = 1f - (Time.time - this.durationBeforeFadeOut - keyValuePair.Key) / this.durationFadeOut;
			}
			Color color = this.materials[keyValuePair.Value].color;
			color.a = a;
			this.materials[keyValuePair.Value].color = color;
		}
	}

	public void InfoMessage(string message)
	{
		this.CreateNewMessage(message, true);
	}

	public void Message(string message)
	{
		this.CreateNewMessage(message, false);
	}

	private void CreateNewMessage(string message, bool isInfo)
	{
		if (Properties.instance.debugEnabled)
		{
			Debug.Log(Time.time.ToString("0.00") + " - " + message);
		}
		TextMeshProUGUI textMeshProUGUI = null;
		// A message whose text is already shown is taken out and reused, so repeating it restarts
		// its timer and moves it to the top instead of stacking a copy.
		for (int i = 0; i < this.messages.Count; i++)
		{
			if (this.messages[i].Value.text == message)
			{
				KeyValuePair<float, TextMeshProUGUI> item = this.messages[i];
				this.messages.Remove(item);
				textMeshProUGUI = item.Value;
			}
		}
		if (textMeshProUGUI == null)
		{
			// A recycled text keeps the colour set when it was created; only newly made texts get
			// messageColor or infoMessageColor.
			if (this.messages.Count >= this.maxMessages)
			{
				KeyValuePair<float, TextMeshProUGUI> oldest = this.messages[0];
				this.messages.Remove(oldest);
				textMeshProUGUI = oldest.Value;
			}
			else
			{
				textMeshProUGUI = UnityEngine.Object.Instantiate<TextMeshProUGUI>(this.textPrefab);
				// Each text gets its own material, so changing one message's alpha leaves the
				// other messages unchanged.
				Material material = new Material(textMeshProUGUI.material);
				this.materials.Add(textMeshProUGUI, material);
				textMeshProUGUI.material = material;
				if (isInfo)
				{
					textMeshProUGUI.material.color = this.infoMessageColor;
				}
				else
				{
					textMeshProUGUI.material.color = this.messageColor;
				}
				textMeshProUGUI.enableAutoSizing = true;
				textMeshProUGUI.transform.SetParent(base.transform, false);
			}
		}
		textMeshProUGUI.text = message;
		textMeshProUGUI.transform.SetAsFirstSibling();
		this.messages.Add(new KeyValuePair<float, TextMeshProUGUI>(Time.time, textMeshProUGUI));
		// A second limit check: it removes the oldest entry, with its object and material, if the
		// list has grown past maxMessages.
		if (this.messages.Count > this.maxMessages)
		{
			KeyValuePair<float, TextMeshProUGUI> oldest = this.messages[0];
			UnityEngine.Object.Destroy(oldest.Value.gameObject);
			UnityEngine.Object.Destroy(this.materials[oldest.Value]);
			this.materials.Remove(oldest.Value);
			this.messages.Remove(oldest);
		}
	}

	public void Clear()
	{
		foreach (KeyValuePair<float, TextMeshProUGUI> keyValuePair in this.messages)
		{
			UnityEngine.Object.Destroy(keyValuePair.Value.gameObject);
		}
		this.messages.Clear();
		this.materials.Clear();
	}

	public float durationBeforeFadeOut;

	public float durationFadeOut;

	public int maxMessages;

	public Color messageColor;

	public Color infoMessageColor;

	public TextMeshProUGUI textPrefab;

	private Dictionary<TextMeshProUGUI, Material> materials;

	private List<KeyValuePair<float, TextMeshProUGUI>> messages;
}
