/*
 * Renders one reward card, either from an id string for previews or from an actual Loot result,
 * and can play a staged reveal. Animate first fades and scales the image up to full, then brings
 * in each star one after another, then fades in the text. IsAnimated is true while Animate runs.
 * ResetAnimation clears it and snaps every widget to its final look, and Animate checks the flag
 * after each wait so that it stops there.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class GachaRewardPreviewCard : MonoBehaviour
{
	public Image background;

	public Image hero;

	public Image currency;

	public StarContainer starContainer;

	public TextMeshProUGUI topLine;

	public TextMeshProUGUI bottomLine;

	public GameObject elite;

	public GameObject legendary;

	/// <summary>
	/// Starting alpha and scale for the image; both are interpolated linearly to 1 over
	/// imageDuration seconds.
	/// </summary>
	public float imageStartAlpha;

	public float imageDuration;

	public float imageStartScale;

	public float starDuration;

	public float starStartScale;

	public float textDuration;

	public TitanClickable clickable;

	public bool IsAnimated { get; private set; }

	/// <summary>
	/// content is either a currency field name or a hero type id; preview cards show no amount, so
	/// bottomLine is emptied.
	/// </summary>
	public void UpdateDisplay(string content)
	{
		if (CurrencyBag.IsCurrency(content))
		{
			hero.gameObject.SetActive(false);
			currency.gameObject.SetActive(true);
			// A bag holding one unit of the named currency supplies the icon and tooltip through
			// its first display.
			CurrencyBag currencyBag = new CurrencyBag();
			currencyBag.SetFieldAmount(content, 1);
			LootDisplay lootDisplay = currencyBag.GetDisplays()[0];
			currency.overrideSprite = lootDisplay.icon;
			starContainer.gameObject.SetActive(false);
			topLine.text = CurrencyBag.GetLocalizedName(content);
			bottomLine.text = string.Empty;
			elite.SetActive(false);
			legendary.SetActive(false);
			clickable.SetText(lootDisplay.toolTip);
		}
		else
		{
			hero.gameObject.SetActive(true);
			currency.gameObject.SetActive(false);
			Hero.HeroType heroType = GachaUi.Instance.GetHeroType(content);
			hero.overrideSprite = heroType.GetFullImage();
			starContainer.gameObject.SetActive(true);
			// Preview cards show a hero at its maximum stars, all filled.
			starContainer.Set(heroType.maxStars, heroType.maxStars);
			topLine.text = heroType.GetLocalizedName();
			bottomLine.text = string.Empty;
			elite.SetActive(heroType.GetRarityType() == Hero.HeroRarityType.ELITE);
			legendary.SetActive(heroType.GetRarityType() == Hero.HeroRarityType.LEGENDARY);
			// A throwaway HeroData holding only the type is built to get the hero's tooltip text.
			Hero.HeroData heroData = new Hero.HeroData();
			heroData.heroType = heroType;
			clickable.SetText(heroData.GetDisplay().toolTip);
		}
	}

	/// <summary>
	/// The tooltip comes from the reward's first display. In the hero branch each pass writes the
	/// same widgets, so with several heroes the last one is shown, with its current stars.
	/// </summary>
	public void UpdateDisplay(Loot reward)
	{
		clickable.SetText(reward.GetDisplays()[0].toolTip);
		if (reward.heroes != null)
		{
			for (int i = 0; i < reward.heroes.Length; i++)
			{
				hero.gameObject.SetActive(true);
				currency.gameObject.SetActive(false);
				Hero.HeroType heroType = reward.heroes[i].heroType;
				hero.overrideSprite = heroType.GetFullImage();
				starContainer.gameObject.SetActive(true);
				starContainer.Set(reward.heroes[i].currentStars, reward.heroes[i].heroType.maxStars);
				topLine.text = heroType.GetLocalizedName();
				bottomLine.text = string.Empty;
				elite.SetActive(reward.heroes[i].heroType.GetRarityType() == Hero.HeroRarityType.ELITE);
				legendary.SetActive(reward.heroes[i].heroType.GetRarityType() == Hero.HeroRarityType.LEGENDARY);
			}
		}
		else
		{
			hero.gameObject.SetActive(false);
			currency.gameObject.SetActive(true);
			LootDisplay lootDisplay = reward.currency.GetDisplays()[0];
			currency.overrideSprite = lootDisplay.icon;
			starContainer.gameObject.SetActive(false);
			topLine.text = lootDisplay.localizedName;
			// Currency rewards show their amount on the bottom line.
			bottomLine.text = lootDisplay.amount.ToString();
			elite.SetActive(false);
			legendary.SetActive(false);
		}
	}

	public IEnumerator Animate()
	{
		IsAnimated = true;
		float startTime = Time.time;
		Color c = hero.color;
		c.a = imageStartAlpha;
		hero.color = c;
		currency.color = c;
		hero.transform.localScale = (currency.transform.localScale = new Vector3(imageStartScale, imageStartScale, imageStartScale));
		topLine.color = new Color(1f, 1f, 1f, 0f);
		bottomLine.color = new Color(1f, 1f, 1f, 0f);
		Image[] starImages = starContainer.transform.GetComponentsInChildren<Image>(includeInactive: true);
		foreach (Image image in starImages)
		{
			image.color = new Color(1f, 1f, 1f, 0f);
		}
		// timeElapsed is the fraction of imageDuration gone: 0.25 s into a 0.5 s duration gives
		// 0.5, so alpha is imageStartAlpha plus half of the remaining gap to 1.
		float timeElapsed = (Time.time - startTime) / imageDuration;
		while (timeElapsed < 1f)
		{
			// Waits about 0.01 s per step; if ResetAnimation has cleared IsAnimated, the coroutine
			// exits and leaves the reset values in place.
			yield return new WaitForSeconds(0.01f);
			if (!IsAnimated)
			{
				yield break;
			}
			hero.color = new Color(1f, 1f, 1f, imageStartAlpha + timeElapsed * (1f - imageStartAlpha));
			float imageScale = imageStartScale + timeElapsed * (1f - imageStartScale);
			hero.transform.localScale = new Vector3(imageScale, imageScale, imageScale);
			timeElapsed = (Time.time - startTime) / imageDuration;
			background.color = (currency.color = hero.color);
			background.transform.localScale = (currency.transform.localScale = hero.transform.localScale);
		}
		// The loop ends on a fraction just below 1, so the final values are set exactly here.
		hero.color = Color.white;
		background.color = Color.white;
		currency.color = Color.white;
		hero.transform.localScale = Vector3.one;
		background.transform.localScale = Vector3.one;
		currency.transform.localScale = Vector3.one;
		// Stars, including inactive ones, animate one after another, each over starDuration; five
		// stars at 0.2 s take about one second.
		foreach (Image image2 in starImages)
		{
			startTime = Time.time;
			timeElapsed = (Time.time - startTime) / starDuration;
			while (timeElapsed < 1f)
			{
				yield return new WaitForSeconds(0.01f);
				if (!IsAnimated)
				{
					yield break;
				}
				image2.color = new Color(1f, 1f, 1f, timeElapsed);
				float starScale = starStartScale + timeElapsed * (1f - starStartScale);
				image2.transform.localScale = new Vector3(starScale, starScale, starScale);
				timeElapsed = (Time.time - startTime) / starDuration;
			}
			image2.color = Color.white;
			image2.transform.localScale = Vector3.one;
		}
		startTime = Time.time;
		timeElapsed = (Time.time - startTime) / textDuration;
		while (timeElapsed < 1f)
		{
			yield return new WaitForSeconds(0.01f);
			if (!IsAnimated)
			{
				yield break;
			}
			topLine.color = new Color(1f, 1f, 1f, timeElapsed);
			bottomLine.color = topLine.color;
			timeElapsed = (Time.time - startTime) / textDuration;
		}
		topLine.color = Color.white;
		bottomLine.color = Color.white;
		IsAnimated = false;
	}

	/// <summary>
	/// Clearing IsAnimated makes a running Animate exit after its current wait without overwriting
	/// these final values.
	/// </summary>
	public void ResetAnimation()
	{
		hero.color = Color.white;
		background.color = Color.white;
		currency.color = Color.white;
		hero.transform.localScale = Vector3.one;
		background.transform.localScale = Vector3.one;
		currency.transform.localScale = Vector3.one;
		Image[] componentsInChildren = starContainer.transform.GetComponentsInChildren<Image>(includeInactive: true);
		foreach (Image image in componentsInChildren)
		{
			image.color = Color.white;
			image.transform.localScale = Vector3.one;
		}
		topLine.color = Color.white;
		bottomLine.color = Color.white;
		IsAnimated = false;
	}
}
