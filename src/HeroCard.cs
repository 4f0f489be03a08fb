/*
 * Drives one hero card's widgets. Awake caches child objects by path, and UpdateUI toggles them by
 * HeroCardType and the given hero, or hides the hero-specific parts when the hero is null. For
 * XP_GAIN cards it shows the level and fill ratio from before the gain, then starts animateXPGain
 * to step them up to the current values. Awake must have run before UpdateUI.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;


/// <summary>
/// Represents a hero in the UI
/// </summary>
public class HeroCard : MonoBehaviour {
	/// <summary>
	/// Set by UpdateUI and read by animateXPGain while it runs.
	/// </summary>
	public Hero hero;
	public enum HeroCardType {NORMAL, ACTIVE, SELECTED, FUSION_PREVIEW, ENEMY, XP_GAIN};

	//Components
	Image portrait;
	GameObject levelContainer;
	TextMeshProUGUI levelText;
	Image weaponType;
	GameObject active;
	GameObject fusionPreview;
	GameObject selectedForFusion;
	GameObject enemy;

	GameObject newHero;

	StarContainer starContainer;
	GameObject elite;
	GameObject legendary;

	GameObject xpContainer;
	Slider xpSlider;

	/************
	 *   INIT   *
	 ************/
	void Awake() {
		portrait = transform.Find("Mask/Portrait").GetComponent<Image>();
		levelContainer = transform.Find("Level").gameObject;
		levelText = transform.Find("Level/Text").GetComponent<TextMeshProUGUI>();
		weaponType = transform.Find("WeaponType").GetComponent<Image>();
		active = transform.Find("Active").gameObject;
		fusionPreview = transform.Find("FusionPreview").gameObject;
		selectedForFusion = transform.Find("SelectedForFusion").gameObject;
		enemy = transform.Find("Enemy").gameObject;

		starContainer = transform.Find("StarContainer").GetComponent<StarContainer>();
		elite = transform.Find("Elite").gameObject;
		legendary = transform.Find("Legendary").gameObject;
		newHero = transform.Find("Glow").gameObject;

		xpContainer = transform.Find("XPSlider").gameObject;
		xpSlider = xpContainer.transform.Find("Slider").GetComponent<Slider>();
	}

	/*************
	 *   SETUP   *
	 *************/
	public void UpdateUI(Hero hero, HeroCardType cardType, bool markHeroIfEvolvable = false, bool isNewHero = false) {
		this.hero = hero;

		if (hero != null) {
			// Renames the GameObject to describe the card, with the type first.
			name = string.Format("HeroCard {3} ({0} stars:{1} level:{2})", this.hero.GetHeroType().GetLocalizedName(), hero.GetCurrentStarLevel(), hero.GetLevel(), cardType);
		} else {
			name = string.Format("HeroCard {0} (empty)", cardType);
		}

		// Each overlay belongs to exactly one card type; NORMAL shows none of them.
		active.SetActive(cardType == HeroCardType.ACTIVE);
		fusionPreview.SetActive(cardType == HeroCardType.FUSION_PREVIEW);
		selectedForFusion.SetActive(cardType == HeroCardType.SELECTED);
		enemy.SetActive(cardType == HeroCardType.ENEMY);

		newHero.SetActive(isNewHero);

		xpContainer.SetActive(cardType == HeroCardType.XP_GAIN);
		// On XP_GAIN cards the XP slider takes the place of the stars.
		starContainer.gameObject.SetActive(cardType != HeroCardType.XP_GAIN);

		if (hero != null) {
			portrait.gameObject.SetActive(true);
			portrait.sprite = hero.GetHeroType().GetSmallImage(cardType != HeroCardType.ENEMY);

			// The level is shown only for normal heroes whose level is not -1.
			levelContainer.SetActive(hero.GetLevel() != -1 && hero.GetCategory() == HeroCategory.NORMAL_HERO);
			// For XP_GAIN the level is read with an offset of minus lastXPGain, the same offset
			// used for the starting slider value, so the animation starts there.
			levelText.text = hero.GetLevel(cardType == HeroCardType.XP_GAIN ? -hero.lastXPGain : 0) + "";

			weaponType.sprite = hero.GetHeroType().GetWeaponTypeImage();
			weaponType.gameObject.SetActive(true);

			elite.SetActive(hero.GetHeroType().GetRarityType() == Hero.HeroRarityType.ELITE);
			legendary.SetActive(hero.GetHeroType().GetRarityType() == Hero.HeroRarityType.LEGENDARY);

			bool evolveMark = markHeroIfEvolvable && hero.IsEvolvable();
			starContainer.Set(hero.GetCurrentStarLevel(), hero.GetHeroType().maxStars, evolveMark);

			if (cardType == HeroCardType.XP_GAIN) {
				xpSlider.value = hero.GetXpFillRatio(-hero.lastXPGain);
				// Runs on SceneController because a coroutine cannot be started on an inactive
				// object. animateXPGain then waits itself until the card is active.
				SceneController.Instance.StartCoroutine(animateXPGain());
			}

		} else {
			portrait.gameObject.SetActive(false);
			levelContainer.SetActive(false);
			weaponType.gameObject.SetActive(false);
			// With no hero the stars are hidden whatever the card type.
			starContainer.gameObject.SetActive(false);
			elite.SetActive(false);
			legendary.SetActive(false);
		}
	}

	/// <summary>
	/// Polls every 0.1 seconds until the card is active, then pauses 0.2 seconds before animating.
	/// </summary>
	private IEnumerator animateXPGain() {
		while (!gameObject.activeSelf) {
			yield return new WaitForSeconds(0.1f);
		}
		yield return new WaitForSeconds(0.2f);

		float animationTime = 0.5f;
		float smoothness = 10;

		float xpDiff = -hero.lastXPGain;
		// Moves the offset from -gain toward 0 in steps of gain/10 and stops once it is within
		// gain/20 of 0. For a gain of 100 that is -90, -80, … 0: ten steps of 0.05 seconds. A gain
		// of 0 runs no steps.
		while (Mathf.Abs(xpDiff) > Mathf.Abs(hero.lastXPGain) / (2 * smoothness)) {
			xpDiff += hero.lastXPGain / smoothness;
			levelText.text = hero.GetLevel((int)xpDiff) + "";
			xpSlider.value = hero.GetXpFillRatio((int)xpDiff);
			yield return new WaitForSeconds(animationTime / smoothness);
		}
	}

}
