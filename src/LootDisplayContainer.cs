/*
 * Builds a row of loot display boxes, one per LootDisplay, as children of this object, and keeps
 * them in displayList. Each box is made by the GetDisplayBox coroutine, started on
 * SceneController's instance. Unity runs a started coroutine at once up to its first yield, so a
 * box is already in displayList when AddOne or Set returns. Animated boxes start enlarged, shrink
 * back to normal size, and become clickable only after animationTime. Clear destroys every box and
 * starts a new list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class LootDisplayContainer : MonoBehaviour
{
	private List<LootDisplayBox> displayList = new List<LootDisplayBox>();
	public float animationTime = 0.5f;

	public static float scaleDownFrom = 2f;
	public static float scaleDownTime = 0.1f;

	public LootDisplayBox AddOne(LootDisplay lootDisplay, GameObject extraPrefabsNeeded = null, bool forceHeroMaxLevel = false)
	{
		if (lootDisplay == null)
		{
			return null;
		}
		SceneController.Instance.StartCoroutine(GetDisplayBox(lootDisplay, extraPrefabsNeeded, false, null, forceHeroMaxLevel: forceHeroMaxLevel));
		// This works because GetDisplayBox added the box before StartCoroutine returned, so the
		// last list entry is the box just made.
		return displayList.Last();
	}

	public List<LootDisplayBox> Set(LootDisplay[] lootDisplays, GameObject extraPrefabsNeeded = null, bool clear = true, bool forceHeroMaxLevel = false, bool hideAmountOfCurrency = false)
	{
		if (clear)
		{
			Clear();
		}
		// Clearing comes before this null check, so Set(null) with clear still removes the
		// existing boxes.
		if (lootDisplays == null)
		{
			return null;
		}
		foreach (LootDisplay displayInfo in lootDisplays)
		{
			SceneController.Instance.StartCoroutine(GetDisplayBox(displayInfo, extraPrefabsNeeded, false, forceHeroMaxLevel: forceHeroMaxLevel, hideAmountOfCurrency: hideAmountOfCurrency));
		}
		// This is the live field, not a copy; a later Clear swaps in a new list, and the caller
		// keeps the old one.
		return displayList;
	}

	public IEnumerator AddAnimatedDisplay(LootDisplay display, GameObject extraPrefabsNeeded = null, string topTextCurrency = null, bool forceHeroMaxLevel = false)
	{
		// Stopping first makes the reward sound restart from the beginning even if it is still
		// playing.
		CommonUi.Instance.rewardSource.Stop();
		CommonUi.Instance.rewardSource.Play();
		yield return SceneController.Instance.StartCoroutine(GetDisplayBox(display, extraPrefabsNeeded, true, topTextCurrency, forceHeroMaxLevel));
	}

	public IEnumerator AnimateAllDisplays(LootDisplay[] displays, GameObject extraPrefabsNeeded = null)
	{
		// Polls every 0.1 s until this object is active and the scene has loaded, then waits
		// animationTime more before the first box.
		while (!base.gameObject.activeSelf || !SceneController.Instance.Loaded)
		{
			yield return new WaitForSeconds(0.1f);
		}
		yield return new WaitForSeconds(animationTime);
		foreach (LootDisplay lootDisplay in displays)
		{
			// Each display is awaited in turn, so boxes appear one after another, about
			// animationTime apart.
			yield return StartCoroutine(AddAnimatedDisplay(lootDisplay));
		}
	}

	public void Clear()
	{
		foreach (LootDisplayBox current in displayList)
		{
			UnityEngine.Object.Destroy(current.gameObject);
		}
		displayList = new List<LootDisplayBox>();
	}

	private IEnumerator GetDisplayBox(LootDisplay displayInfo, GameObject extraPrefabsNeeded, bool animateDisplay, string topTextCurrency = null, bool forceHeroMaxLevel = false, bool hideAmountOfCurrency = false)
	{
		LootDisplayBox newDisplay = UnityEngine.Object.Instantiate(Properties.instance.lootDisplayBoxPrefab.gameObject).GetComponent<LootDisplayBox>();
		newDisplay.transform.SetParent(base.transform, false);
		if (displayInfo.heroDisplay != null)
		{
			newDisplay.HeroGameObject.SetActive(true);
			newDisplay.CurrencyGameObject.SetActive(false);
			newDisplay.weaponType.sprite = displayInfo.heroDisplay.weaponTypeImage;
			// With forceHeroMaxLevel the stars show maxStars filled out of maxStars, whatever
			// currentStars is.
			newDisplay.starContainer.Set(forceHeroMaxLevel ? displayInfo.heroDisplay.maxStars : displayInfo.heroDisplay.currentStars, displayInfo.heroDisplay.maxStars, false);
			newDisplay.elite.SetActive(displayInfo.heroDisplay.heroRarityType == Hero.HeroRarityType.ELITE);
			newDisplay.legendary.SetActive(displayInfo.heroDisplay.heroRarityType == Hero.HeroRarityType.LEGENDARY);
			newDisplay.heroPortrait.sprite = displayInfo.icon;
		}
		else
		{
			newDisplay.CurrencyGameObject.SetActive(true);
			newDisplay.HeroGameObject.SetActive(false);
			newDisplay.currencyPortrait.sprite = displayInfo.icon;
			newDisplay.bottomText.text = displayInfo.amount.ToString();
			if (hideAmountOfCurrency)
			{
				newDisplay.bottomText.gameObject.SetActive(false);
			}
			else
			{
				newDisplay.bottomText.gameObject.SetActive(true);
			}
			newDisplay.topText.text = ((topTextCurrency == null) ? string.Empty : topTextCurrency);
			newDisplay.elite.SetActive(false);
			newDisplay.legendary.SetActive(false);
		}
		string tooltipText = displayInfo.toolTip;
		TitanClickable titanClickable = newDisplay.GetComponent<TitanClickable>();
		titanClickable.SetText(tooltipText);
		if (extraPrefabsNeeded != null)
		{
			GameObject gameObject = UnityEngine.Object.Instantiate(extraPrefabsNeeded);
			gameObject.transform.SetParent(newDisplay.transform, false);
			gameObject.transform.SetAsLastSibling();
		}
		// Animated boxes start at scaleDownFrom, 2x by default, and are tweened down to 1.
		newDisplay.transform.localScale = ((!animateDisplay) ? Vector3.one : (Vector3.one * LootDisplayContainer.scaleDownFrom));
		displayList.Add(newDisplay);
		if (animateDisplay)
		{
			titanClickable.interactable = false;
			// The tween lasts the shorter of animationTime and scaleDownTime, 0.1 s with the
			// defaults, while the wait below lasts the full 0.5 s.
			LeanTween.scale(newDisplay.gameObject, Vector3.one, Mathf.Min(animationTime, LootDisplayContainer.scaleDownTime));
			yield return new WaitForSeconds(animationTime);
			// If Clear ran during the wait, the new list is empty and this box stays
			// non-interactable.
			if (displayList != null && displayList.Count > 0)
			{
				titanClickable.interactable = true;
			}
		}
	}
}
