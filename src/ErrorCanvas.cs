/*
 * Exposes the most recently awakened ErrorCanvas through a static Instance property.
 */
using UnityEngine;

public class ErrorCanvas : MonoBehaviour {

	public static ErrorCanvas Instance { get; private set; }

	void Awake() {
		Instance = this;
	}


}
