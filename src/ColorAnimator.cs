/*
 * Copies setColor to the sibling Image on every frame, so animating setColor recolors the image.
 */
using UnityEngine;
using UnityEngine.UI;

public class ColorAnimator : MonoBehaviour
{
	public Color setColor;

	private Image image;

	private void Start()
	{
		image = GetComponent<Image>();
	}

	void Update()
	{
		image.color = setColor;
	}
}
