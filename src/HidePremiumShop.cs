/*
 * Disables itself on enable, and at each interval also hides its object, when no special offer
 * exists.
 */
using UnityEngine;

public class HidePremiumShop : TimedScript {
	public void OnEnable() {
		if (PlayerDataManager.Instance.SpecialOffer == null) {
			enabled = false;
		}
	}

	public override void TriggerAtInterval () {
		if (PlayerDataManager.Instance.SpecialOffer == null) {
			gameObject.SetActive(false);
			enabled = false;
		}
	}
}
