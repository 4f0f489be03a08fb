/*
 * Registers the singleton on Awake and shows the button only when debug mode is enabled.
 */
using UnityEngine;

public class DebugMenuToggleButton : MonoBehaviour {
	public static DebugMenuToggleButton Instance
	{
		get;
		private set;
	}

	void Awake()
	{
		Instance = this;
		gameObject.SetActive(Properties.instance.debugEnabled);
	}
}
