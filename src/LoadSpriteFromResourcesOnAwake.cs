/*
 * Sets this object's Image sprite at Awake, loaded from the resource path in spriteResourcesPath.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class LoadSpriteFromResourcesOnAwake : MonoBehaviour {

	public String spriteResourcesPath;

		internal void Awake () {
			GetComponent<Image>().sprite = ResourceLoader.Instance.Load<Sprite>(spriteResourcesPath);
		}

}
