/*
 * Lets the player reset the current expedition back to an earlier chapter for a chronosphere cost.
 * Init caches the list container and scroll view and must run before Show. Show fills one pooled
 * row per resettable tier with its price, and each row's button opens a confirm or
 * missing-resources panel through showConfirm. On confirmation, PremiumListener pays locally and
 * starts ResetExpeditionInternal. That coroutine calls the server, stores the returned expedition
 * state, marks the tier's dialogues unseen and refreshes the expedition UI.
 */
using System;
using System.Collections;
using ExtensionMethods;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ExpeditionResetWindow : MonoBehaviour
{
	public static ExpeditionResetWindow Instance { get; private set; }

	public void Init()
	{
		Instance = this;
		stageLineContainer = transform.Find("ScrollRect/Content/Grid").transform;
		scrollRect = transform.Find("ScrollRect").GetComponent<ScrollRect>();
	}

	public void Close()
	{
		CommonUi.Instance.CloseAllOverlays();
	}

	public void Show()
	{
		// Returns the rows from a previous Show to the pool before rebuilding the list.
		ObjectPoolManager.Instance.ResetAllChildren(stageLineContainer);
		CommonUi.Instance.SwitchOverlay(gameObject, true);

		string expId = SceneController.Instance.CurrentExpeditionId;

		ExpeditionState expeditionState = PlayerDataManager.Instance.ExpeditionState[expId];
		GameSettings.ExpeditionSettings expSetting = GameSettingsManager.Instance.GameSettings.expeditions[expId];
		bool scrollToBottom = false;

		for (int tier = 1; tier <= expeditionState.tier; tier++)
		{
			// If any tier above 4 is listed, the list scrolls to the bottom. Rows are appended in
			// ascending tier order, so the latest chapters sit there.
			if (tier > 4)
			{
				scrollToBottom = true;
			}

			// The current tier gets no row while its stage is 0.
			if (expeditionState.tier == tier && expeditionState.stage == 0)
			{
				continue;
			}

			GameObject chapterEntry = ObjectPoolManager.Instance.Get(expeditionResetChapterLinePrefab);
			chapterEntry.transform.SetParent(stageLineContainer, false);
			chapterEntry.transform.SetAsLastSibling();

			chapterEntry.transform.Find("ChapterTitle/ChapterNumber").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("Expedition_Chapter") + " " + tier.ToRoman();
			string chapterNameLocaKey = $"ExpeditionName_{expId}_T{tier}";

			// When no tier-specific name exists, the row falls back to the expedition's default
			// name plus the stage label and tier number.
			if (!LocalizationController.instance.Exists(chapterNameLocaKey))
			{
				chapterEntry.transform.Find("ChapterTitle/ChapterName").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize($"ExpeditionName_{expId}_Default") + " " + LocalizationController.instance.Localize("Expedition_Challenge_Mode_Stage") + " " + tier;
			}
			else
			{
				chapterEntry.transform.Find("ChapterTitle/ChapterName").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize(chapterNameLocaKey);
			}

			// Stage -1 counts as a full tier of maxStage fights.
			int stage = expeditionState.stage != -1 ? expeditionState.stage : expSetting.maxStage;

			// The cost is resetCostPerFight times the fights undone: full tiers between this row
			// and the current tier, plus the current stage. With resetCostPerFight 2, maxStage 10,
			// current tier 3 and stage 4, the tier 2 row costs 2 * (1 * 10 + 4) = 28 and the tier
			// 3 row costs 2 * 4 = 8. Math.Ceiling rounds any fractional result up.
			int resetCost = (int)Math.Ceiling(expSetting.resetCostPerFight * ((expeditionState.tier - tier) * expSetting.maxStage + stage));
			chapterEntry.transform.Find("ActionButton/Text").GetComponent<TextMeshProUGUI>().text = resetCost.ToString();

			var clickable = chapterEntry.transform.Find("ActionButton").GetComponent<TitanButton>();
			clickable.onClick.RemoveAllListeners();
			// The for variable is shared across iterations, so the lambda captures this
			// per-iteration copy. Capturing tier directly would give every button the value tier
			// holds after the loop ends.
			int tierToPass = tier;
			clickable.onClick.AddListener(() => showConfirm(tierToPass, resetCost));
		}

		if (scrollToBottom)
		{
			// 0 is the bottom of a vertical ScrollRect.
			scrollRect.verticalNormalizedPosition = 0f;
		}
	}

	/// <summary>
	/// Carries the chosen tier and chronosphere cost from showConfirm to the payment panel's
	/// callbacks.
	/// </summary>
	private class PremiumListener : ConfirmPremiumPanel.IConfirmPremiumListener
	{
		private readonly ExpeditionResetWindow parent;
		private int tier;
		private CurrencyBag chronosphereResetCost;

		public PremiumListener(ExpeditionResetWindow parent, int tier, CurrencyBag chronosphereResetCost)
		{
			this.parent = parent;
			this.tier = tier;
			this.chronosphereResetCost = chronosphereResetCost;
		}

		public void PremiumPaymentConfirmed(CurrencyBag cost)
		{
			// Pays locally first, then runs the reset on SceneController so that the coroutine is
			// not tied to this window's GameObject. Any gems in the paid cost select the premium
			// reset request.
			PlayerDataManager.Instance.PayLocal(cost, CurrencySink.RESET_EXPEDITION);
			SceneController.Instance.StartCoroutine(parent.ResetExpeditionInternal(tier, cost.gems > 0, chronosphereResetCost));
		}

		public void PremiumPaymentCancelled()
		{
			CommonUi.Instance.CloseAllOverlays();
		}
	}

	/// <summary>
	/// Only chronospheres are priced. When the player cannot pay, the missing-resources panel gets
	/// the same kind of listener, so a later confirmation still resets to the chosen tier.
	/// </summary>
	public void showConfirm(int tierToResetTo, int chronoSphereCost)
	{
		gameObject.SetActive(true);
		CurrencyBag costs = new CurrencyBag
		{
			chronoSphere = chronoSphereCost
		};
		if (PlayerDataManager.Instance.CanPay(costs))
		{
			BuildUi.Instance.ShowConfirmPremiumPanel(
				LocalizationController.instance.Localize("ConfirmPremium_ResetExpeditionTitle"),
				LocalizationController.instance.Localize("ConfirmPremium_ResetExpeditionMessage"),
				costs,
				null,
				new PremiumListener(this, tierToResetTo, costs),
				CurrencySink.RESET_EXPEDITION
			);
		}
		else
		{
			BuildUi.Instance.ShowConfirmPremiumPanelMissingResources(
				costs,
				new PremiumListener(this, tierToResetTo, costs),
				CurrencySink.RESET_EXPEDITION
			);
		}
	}

	public void ResetCancelled()
	{
		CommonUi.Instance.CloseAllOverlays();
	}

	public IEnumerator ResetExpeditionInternal(int tier, bool withPremium, CurrencyBag chronosphereResetCost)
	{
		// The reset button stays disabled while the request is in flight and is re-enabled on both
		// the failure path and the success path.
		ExpeditionUi.Instance.resetButton.SetInteractable(false);

		string url = !withPremium ? Properties.instance.urls.client.expeditions.expeditionReset : Properties.instance.urls.client.expeditions.expeditionResetWithPremium;
		// The URL template takes the expedition id and the target tier as its first and second
		// placeholders.
		url = string.Format(url, SceneController.Instance.CurrentExpeditionId, tier);

		TitanWWW titanWWW = new TitanWWW(url, null, false);
		yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(titanWWW));

		if (!titanWWW.answer.isSuccess)
		{
			MessageSystem.Instance.Message(LocalizationController.instance.Localize("Expedition_ErrorResetting"));
			// PayLocal already applied the cost before this request, so data is resynced from the
			// server before the UI refreshes. The exception below then ends the coroutine.
			yield return SceneController.Instance.StartCoroutine(PlayerDataManager.Instance.SyncWithServer());
			ExpeditionUi.Instance.resetButton.SetInteractable(true);
			ExpeditionUi.Instance.UpdateUI();
			throw new TitanException("Failed to reset Expedition", titanWWW.answer.statusCode);
		}

		Analytics.ExpeditionReset(chronosphereResetCost.chronoSphere);
		ExpeditionState response = JsonConvert.DeserializeObject<ExpeditionState>(titanWWW.answer.text);
		// The server's response replaces the local state for this expedition.
		PlayerDataManager.Instance.ExpeditionState[SceneController.Instance.CurrentExpeditionId] = response;
		// The time is stored as local time in the current culture's string format.
		PlayerPrefs.SetString("PLAYER_PREFS_KEY_EXPEDITION_LAST_RESET_TIME_OF_DAY", DateTime.Now.ToString());
		// The seen flags for the new tier's entry dialogue and each stage's pre- and post-battle
		// dialogues are set back to 0 so they can play again. Only keys that exist in
		// DialogController are touched.
		string entryLocaKey = $"ExpeditionDynamicDialogue_{SceneController.Instance.CurrentExpeditionId}_T{response.tier}_Entry";
		
		if (DialogController.Instance.Exists(entryLocaKey))
		{
			PlayerPrefs.SetInt(entryLocaKey + "_SEEN", 0);
		}
		
		for (int i = 1; i <= GameSettingsManager.Instance.GameSettings.expeditions[SceneController.Instance.CurrentExpeditionId].maxStage; i++)
		{
			string preBattleLocaKey = $"ExpeditionDynamicDialogue_{SceneController.Instance.CurrentExpeditionId}_T{response.tier}_S{i}_PreBattle";
		
			if (DialogController.Instance.Exists(preBattleLocaKey))
			{
				PlayerPrefs.SetInt(preBattleLocaKey + "_SEEN", 0);
			}
		
			string postBattleLocaKey = $"ExpeditionDynamicDialogue_{SceneController.Instance.CurrentExpeditionId}_T{response.tier}_S{i}_PostBattle";
		
			if (DialogController.Instance.Exists(postBattleLocaKey))
			{
				PlayerPrefs.SetInt(postBattleLocaKey + "_SEEN", 0);
			}
		}
		
		ExpeditionUi.Instance.resetButton.SetInteractable(true);
		ExpeditionUi.Instance.UpdateUI();
		// This runs after the seen flags were reset, so the new tier's entry dialogue is eligible
		// to play.
		ExpeditionUi.Instance.PlayEntryDialogueIfNecessary();
	}

	/// <summary>
	/// Pooled row prefab, one row per listed tier.
	/// </summary>
	public GameObject expeditionResetChapterLinePrefab;

	private Transform stageLineContainer;

	private ScrollRect scrollRect;
}
