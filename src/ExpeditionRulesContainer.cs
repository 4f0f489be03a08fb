/*
 * Fills its transform with one pooled row per ability room type except the repair station. Each
 * row shows the weapon icon, a rule text and a tooltip taken from an expedition's settings,
 * describing normal use, a damage bonus or a restriction.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ExpeditionRulesContainer : MonoBehaviour
{
	/// <summary>
	/// About (0.96, 0.26, 0.26), the red text color used for restricted room types.
	/// </summary>
	public static Color WeaponNotAllowedColor = new Color(245f / 256, 67f / 256, 67f / 256, 1f);

	public void Set(GameSettings.ExpeditionSettings expSetting)
	{
		// Clears the rows from a previous Set call, so the list is rebuilt rather than appended
		// to.
		ObjectPoolManager.Instance.ResetAllChildren(transform);

		foreach (RoomType roomtype in System.Enum.GetValues(typeof(RoomType)))
		{
			if (!roomtype.IsAbility() || roomtype == RoomType.REPAIR_STATION)
			{
				continue;
			}

			GameObject ruleContainer = ObjectPoolManager.Instance.Get(SceneController.Instance.expeditionUi.expeditionRoomTypeModifierPrefab);
			ruleContainer.transform.SetParent(transform);
			// SetParent keeps the world transform by default, so the scale is reset to one after
			// parenting.
			ruleContainer.transform.localScale = Vector3.one;

			ruleContainer.transform.Find("Roomtype").GetComponent<Image>().sprite = ResourceLoader.Instance.Load<Sprite>($"Heroes/UI/Hero_WeaponType_{roomtype}");

			string localizedText = LocalizationController.instance.Localize("ExpeditionModifier_NormalUse");
			string localizedTooltip = LocalizationController.instance.Localize($"Tooltip_ExpeditionModifier_{roomtype}_Normal");

			// A restriction wins over a bonus, so a room type listed in both shows only as not
			// allowed.
			bool isAllowed = !expSetting.restrictions.Contains(roomtype);
			bool hasBonus = expSetting.bonusDamage.ContainsKey(roomtype);
			ruleContainer.transform.Find("Roomtype/NotAllowed").gameObject.SetActive(!isAllowed);

			if (!isAllowed)
			{
				localizedText = LocalizationController.instance.Localize("ExpeditionModifier_NotAllowed");
				localizedTooltip = LocalizationController.instance.Localize($"Tooltip_ExpeditionModifier_{roomtype}_Restriction");
			}
			else if (hasBonus)
			{
				// The bonus value from settings fills the first placeholder of both the text and
				// the tooltip.
				localizedText = string.Format(LocalizationController.instance.Localize($"ExpeditionModifier_{roomtype}_DamageBonus"), expSetting.bonusDamage[roomtype]);
				localizedTooltip = string.Format(LocalizationController.instance.Localize($"Tooltip_ExpeditionModifier_{roomtype}_DamageBonus"), expSetting.bonusDamage[roomtype]);
			}


			ruleContainer.transform.Find("Roomtype").GetComponent<TitanClickable>().SetText(localizedTooltip);

			TextMeshProUGUI ruleText = ruleContainer.transform.Find("Text").GetComponent<TextMeshProUGUI>();
			ruleText.text = localizedText;

			if (isAllowed)
			{
				// Allowed rules use white text in the fight scene and black text elsewhere.
				ruleText.color = SceneController.Instance.CurrentScene == Scene.FIGHT ? Color.white : Color.black;
			}
			else
			{
				ruleText.color = WeaponNotAllowedColor;
			}
		}
	}
}
