/*
 * Runs a scripted tutorial that leads the player through one normal gacha pull and then a hero
 * fusion into a destination hero whose id comes from the server. Init sets the static instance and
 * starts a coroutine that waits for automatic popups, fetches loot and the destination id, grants
 * the loot in the build scene, snapshots the owned hero ids and locks most of the UI. Each step
 * after that attaches a listener component to the next target and moves the shared arrow onto it.
 * The listener's callback destroys its sender and arms the following step, so the steps can only
 * run in order. Buttons locked through DisableButton are recorded so OnDestroy can unlock them
 * along with the tabs, gacha screens and world input.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Newtonsoft.Json;


public class FusionTutorial : MonoBehaviour
{
	public static FusionTutorial Instance { get; private set; }
	/// <summary>
	/// Set to true once the preview's single pull button is armed. It is never reset in this class.
	/// </summary>
	public bool useSpecialGachaCall = false;

	public Transform arrowPrefab;
	/// <summary>
	/// A single arrow instance that is reparented onto each step's target. It is detached with a
	/// null parent between steps.
	/// </summary>
	private Transform arrow;
	/// <summary>
	/// Buttons locked by DisableButton. EnableButton removes an entry, and OnDestroy unlocks
	/// whatever entries remain.
	/// </summary>
	private List<TitanButton> disabledButtons;

	/// <summary>
	/// Hero ids owned before the gacha pull. FusionStarted finds the newly pulled hero as the first
	/// card whose id is not in this list.
	/// </summary>
	private List<string> startingHeroIds;
	private string fusionDestinationId;

	public void Init()
	{
		Instance = this;
		// The coroutine runs on SceneController, so its lifetime follows that object and not this
		// component.
		SceneController.Instance.StartCoroutine(InitDelayed());
		Analytics.DeltaTrackMiniTutorial("fusionStart");
	}

	private IEnumerator InitDelayed()
	{
		while (!CommonUi.Instance.AutoPopDone())
		{
			yield return new WaitForEndOfFrame();
		}

		TitanWWW request = new TitanWWW(Properties.instance.urls.client.heroes.fusionTutorial);
		yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(request));

		// Throwing stops the coroutine after the error window is shown. No listener has been armed
		// yet, so the tutorial goes no further.
		if (!request.answer.isSuccess)
		{
			ErrorWindow.PopError("Error in fusion tutorial");
			throw new TitanException("Error in fusion tutorial");
		}

		ServerAnswer answer = JsonConvert.DeserializeObject<ServerAnswer>(request.answer.text);
		fusionDestinationId = answer.fusionDestinationId;

		// The loot grant and the BuildUi lookups below need the build scene to be loaded, so the
		// coroutine polls once per frame until it is.
		while (SceneController.Instance.CurrentScene != Scene.BUILD)
		{
			yield return new WaitForEndOfFrame();
		}

		PlayerDataManager.Instance.WinLootLocal(answer.loot, CurrencySource.FUSION_TUTORIAL);

		// The flag is set before any step runs, so MustDoFusionTutorial returns false afterwards
		// even if the player never finishes.
		PlayerDataManager.Instance.FusionTutorialDone = true;

		arrow = Instantiate(Properties.instance.tutorialArrowPrefab).transform;
		arrow.SetParent(null, false);

		disabledButtons = new List<TitanButton>();
		// Names that Find cannot resolve return null here. The Component overload only locks
		// objects that carry a TitanButton.
		DisableButton(BuildUi.Instance.transform.Find("MapButton"));
		DisableButton(BuildUi.Instance.transform.Find("CommanderButton"));
		DisableButton(BuildUi.Instance.transform.Find("BuildButton"));

		foreach (Transform child in CommonUi.Instance.MiscButtons.transform)
		{
			DisableButton(child);
		}

		foreach (Transform child in CommonUi.Instance.AllianceButtons.transform)
		{
			DisableButton(child);
		}

		foreach (TitanButton button in ResourcesPanel.Instance.GetComponentsInChildren<TitanButton>(true))
		{
			DisableButton(button);
		}

		DisableButton(CommonUi.Instance.overlayFadeOut.GetComponent<TitanButton>());
		BuildUi.Instance.WorldInput.enabled = false;

		// The snapshot must be taken before the gacha pull so that the pulled hero can be told
		// apart later.
		startingHeroIds = new List<string>();
		foreach (Hero hero in HeroSelectionLine.Instance.HeroInventory)
		{
			startingHeroIds.Add(hero.GetHeroId());
		}

		DialogController.Instance.PlayDialog("DIALOG_FUSIONTUTO_INTRO", Properties.instance.characters.luna, IntroDialogEnd, true);
	}

	private void IntroDialogEnd()
	{
		Transform gacha = BuildUi.Instance.transform.Find("GachaButton");
		arrow.SetParent(gacha, false);

		TutoClickListener listener = gacha.gameObject.AddComponent<TutoClickListener>();
		listener.Init(string.Empty, GachaClicked);
	}

	private void GachaClicked(Object sender, string message)
	{
		Destroy(sender);
		arrow.SetParent(null, false);

		// The listener sits on this object because the gacha button's scene is unloaded when the
		// gacha scene opens.
		TutoSceneListener listener = gameObject.AddComponent<TutoSceneListener>();
		listener.Init(Scene.GACHA, string.Empty, GachaLoaded);
	}

	private void GachaLoaded(Object sender, string message)
	{
		Destroy(sender);
		// HomeButton is locked so the player cannot leave the gacha scene before pulling.
		// FusionDialogEnd unlocks it later.
		DisableButton(GachaUi.Instance.transform.Find("HomeButton"));

		List<TitanButton> premium = new List<TitanButton>();
		premium.AddRange(GachaUi.Instance.transform.Find("PremiumPanel").GetComponentsInChildren<TitanButton>(true));
		premium.AddRange(GachaUi.Instance.GachaSelectionInstance.transform.Find("Grid/Premium").GetComponentsInChildren<TitanButton>(true));
		premium.AddRange(GachaUi.Instance.GachaSelectionInstance.transform.Find("Grid/Event").GetComponentsInChildren<TitanButton>(true));
		foreach (TitanButton btn in premium)
		{
			DisableButton(btn);
		}

		// Disabling the selection component keeps its own logic from running while only the Normal
		// entry is pointed at.
		GachaUi.Instance.GachaSelectionInstance.enabled = false;

		Transform normal = GachaUi.Instance.GachaSelectionInstance.transform.Find("Grid/Normal");
		arrow.SetParent(normal, false);

		TutoClickListener listener = normal.gameObject.AddComponent<TutoClickListener>();
		listener.Init(string.Empty, NormalGachaClicked);
	}

	private void NormalGachaClicked(Object sender, string message)
	{
		Destroy(sender);

		DisableButton(GachaUi.Instance.GachaPreviewInstance.transform.Find("CloseButton"));
		DisableButton(GachaUi.Instance.GachaPreviewInstance.transform.Find("MultiButton"));

		Transform single = GachaUi.Instance.GachaPreviewInstance.transform.Find("SingleButton");
		arrow.SetParent(single, false);

		TutoClickListener listener = single.gameObject.AddComponent<TutoClickListener>();
		listener.Init(string.Empty, SingleGachaClicked);

		useSpecialGachaCall = true;
	}

	private void SingleGachaClicked(Object sender, string message)
	{
		Destroy(sender);
		arrow.SetParent(null, false);

		// GachaDone fires through this listener on the preview object once the single pull has
		// been made.
		TutoEnableListener listener = GachaUi.Instance.GachaPreviewInstance.gameObject.AddComponent<TutoEnableListener>();
		listener.Init(string.Empty, GachaDone);
	}

	private void GachaDone(Object sender, string message)
	{
		Destroy(sender);

		DialogController.Instance.PlayDialog("DIALOG_FUSIONTUTO_FUSE", Properties.instance.characters.luna, FusionDialogEnd, true);

		// The gacha UI is switched off and the preview hidden while the fuse dialog plays.
		// OnDestroy switches the UI back on.
		GachaUi.Instance.enabled = false;
		GachaUi.Instance.GachaPreviewInstance.gameObject.SetActive(false);
	}

	private class ServerAnswer
	{
		public Loot loot;
		public string fusionDestinationId;
	}

	private void FusionDialogEnd()
	{
		Transform home = GachaUi.Instance.transform.Find("HomeButton");
		// EnableButton also drops HomeButton from disabledButtons, so OnDestroy does not touch it
		// again.
		EnableButton(home);
		arrow.SetParent(home, false);

		TutoSceneListener listener = gameObject.AddComponent<TutoSceneListener>();
		listener.Init(Scene.BUILD, string.Empty, BuildSceneLoaded);
	}

	private void BuildSceneLoaded(Object sender, string message)
	{
		Destroy(sender);
		DisableButton(BuildUi.Instance.transform.Find("GachaButton"));

		Transform hero = BuildUi.Instance.transform.Find("CommanderButton");
		EnableButton(hero);
		arrow.SetParent(hero, false);

		TutoClickListener listener = hero.gameObject.AddComponent<TutoClickListener>();
		listener.Init(string.Empty, HeroButtonClicked);
	}

	private void HeroButtonClicked(Object sender, string message)
	{
		Destroy(sender);
		DisableButton(HeroInfoPanel.Instance.transform.Find("CloseButton"));
		DisableButton(HeroInfoPanel.Instance.transform.Find("FusionContainer/HelpButton"));

		// Scrolling to 0 shows the start of the hero line. FusionStarted scrolls to 1 to show its
		// end.
		HeroSelectionLine.Instance.GetComponent<ScrollRect>().horizontalNormalizedPosition = 0f;

		Transform fusion = HeroInfoPanel.Instance.transform.Find("TabContainer/Fusion");
		arrow.SetParent(fusion, false);
		TutoClickListener listener = fusion.gameObject.AddComponent<TutoClickListener>();
		listener.Init(string.Empty, FusionTabClicked);

		// Only the Fusion tab stays usable. OnDestroy makes all four tabs interactable again.
		HeroInfoPanel.Instance.transform.Find("TabContainer/Evolution").GetComponent<Toggle>().interactable = false;
		HeroInfoPanel.Instance.transform.Find("TabContainer/Info").GetComponent<Toggle>().interactable = false;
		HeroInfoPanel.Instance.transform.Find("TabContainer/Sell").GetComponent<Toggle>().interactable = false;

		foreach (TitanButton btn in HeroSelectionLine.Instance.GetComponentsInChildren<TitanButton>(true))
		{
			DisableButton(btn);
		}
	}

	private void FusionTabClicked(Object sender, string message)
	{
		// If another hero is active, the start button is locked and the destination card is armed
		// first. If the destination hero is already active, the code skips straight to
		// DestinationHeroSelected, which destroys this tab's sender.
		if (HeroSelectionLine.Instance.activeHero.GetHeroId() != fusionDestinationId)
		{
			Destroy(sender);
			DisableButton(HeroInfoPanel.Instance.transform.Find("FusionContainer/StartFusionButton"));

			foreach (HeroCard card in HeroSelectionLine.Instance.GetComponentsInChildren<HeroCard>(true))
			{
				// Every card that matches the destination id gets a listener. If there are
				// several, the arrow ends on the last one.
				if (card.hero.GetHeroId() == fusionDestinationId)
				{
					EnableButton(card);
					arrow.SetParent(card.transform, false);
					TutoClickListener listener = card.gameObject.AddComponent<TutoClickListener>();
					listener.Init(string.Empty, DestinationHeroSelected);
				}
			}
		}
		else
		{
			DestinationHeroSelected(sender, string.Empty);
		}
	}

	private void DestinationHeroSelected(Object sender, string message)
	{
		Destroy(sender);

		// The hero line is locked again, including the destination card that was just enabled, so
		// the selection cannot change.
		foreach (TitanButton btn in HeroSelectionLine.Instance.GetComponentsInChildren<TitanButton>(true))
		{
			DisableButton(btn);
		}

		Transform start = HeroInfoPanel.Instance.transform.Find("FusionContainer/StartFusionButton");
		EnableButton(start);
		arrow.SetParent(start, false);
		TutoClickListener listener = start.gameObject.AddComponent<TutoClickListener>();
		listener.Init(string.Empty, FusionStarted);
	}

	private void FusionStarted(Object sender, string message)
	{
		Destroy(sender);

		DisableButton(HeroInfoPanel.Instance.transform.Find("FusionContainer/CancelFusionButton"));

		foreach (HeroCard card in HeroSelectionLine.Instance.GetComponentsInChildren<HeroCard>(true))
		{
			// The break arms only the first card whose id is new. If no card has a new id, nothing
			// is armed and the tutorial waits.
			if (!startingHeroIds.Contains(card.hero.GetHeroId()))
			{
				EnableButton(card);
				arrow.SetParent(card.transform, false);
				TutoClickListener listener = card.gameObject.AddComponent<TutoClickListener>();
				listener.Init(string.Empty, SourceHeroSelected);
				break;
			}
		}

		HeroSelectionLine.Instance.GetComponent<ScrollRect>().horizontalNormalizedPosition = 1f;
	}

	private void SourceHeroSelected(Object sender, string message)
	{
		Destroy(sender);

		Transform confirm = HeroInfoPanel.Instance.transform.Find("FusionContainer/ConfirmFusionButton");
		arrow.SetParent(confirm, false);
		TutoClickListener listener = confirm.gameObject.AddComponent<TutoClickListener>();
		listener.Init(string.Empty, FusionDone);

		foreach (TitanButton btn in HeroSelectionLine.Instance.GetComponentsInChildren<TitanButton>(true))
		{
			DisableButton(btn);
		}
	}

	private void FusionDone(Object sender, string message)
	{
		Destroy(sender);

		// The end dialog starts one second later, through a coroutine on this component.
		StartCoroutine(EndDialogDelayed());
	}

	private IEnumerator EndDialogDelayed()
	{
		yield return new WaitForSeconds(1f);

		DialogController.Instance.PlayDialog("DIALOG_FUSIONTUTO_END", Properties.instance.characters.luna, End, true);
	}

	private void End()
	{
		// Removing the component triggers OnDestroy, which performs the restore.
		Destroy(this);
	}

	private void OnDestroy()
	{
		Instance = null;

		foreach (TitanButton button in disabledButtons)
		{
			// Buttons whose objects were destroyed compare equal to null in Unity and are skipped.
			if (button != null)
			{
				button.SetInteractable(true);
			}
		}

		disabledButtons.Clear();

		// This restore runs the same way whatever step was reached.
		GachaUi.Instance.GachaSelectionInstance.enabled = true;

		HeroInfoPanel.Instance.transform.Find("TabContainer/Info").GetComponent<Toggle>().interactable = true;
		HeroInfoPanel.Instance.transform.Find("TabContainer/Fusion").GetComponent<Toggle>().interactable = true;
		HeroInfoPanel.Instance.transform.Find("TabContainer/Evolution").GetComponent<Toggle>().interactable = true;
		HeroInfoPanel.Instance.transform.Find("TabContainer/Sell").GetComponent<Toggle>().interactable = true;
		GachaUi.Instance.enabled = true;

		BuildUi.Instance.WorldInput.enabled = true;

		Analytics.DeltaTrackMiniTutorial("fusionFinish");
	}

	private void DisableButton(Component button)
	{
		// GetComponent is called twice: once to check for a TitanButton and once to pass it on.
		if (button.GetComponent<TitanButton>() != null)
			DisableButton(button.GetComponent<TitanButton>());
	}

	private void DisableButton(TitanButton button)
	{
		// The list is not checked for duplicates, so the hero line buttons can be added several
		// times. Remove drops only one entry, and any leftover entries are set interactable again
		// in OnDestroy.
		disabledButtons.Add(button);
		button.SetInteractable(false);
	}

	private void EnableButton(Component button)
	{
		EnableButton(button.GetComponent<TitanButton>());
	}

	private void EnableButton(TitanButton button)
	{
		button.SetInteractable(true);
		disabledButtons.Remove(button);
	}

	public static bool MustDoFusionTutorial()
	{
		// The check returns false when the tutorial is done, when the player level is below the
		// fusion minimum, or when the inventory is over its slot limit. It returns true only if at
		// least one NORMAL hero is below its max level. For example, with 10 slots, an 11-hero
		// inventory gives false, while a 10-hero inventory goes on to the hero loop.
		if (PlayerDataManager.Instance.FusionTutorialDone)
		{
			return false;
		}

		if (PlayerDataManager.Instance.Level < GameSettingsManager.Instance.GameSettings.heroSettings.fusionMinPlayerLevel)
		{
			return false;
		}

		if (HeroSelectionLine.Instance.HeroInventory.Count > GameSettingsManager.Instance.GameSettings.heroSettings.inventorySlotProgression[PlayerDataManager.Instance.HeroInventorySlotLevel].numberOfSlots)
		{
			return false;
		}

		foreach (Hero hero in HeroSelectionLine.Instance.HeroInventory)
		{
			if (hero.GetCategory() != HeroCatalog.HeroCategory.NORMAL)
			{
				continue;
			}

			if (hero.GetLevel() < hero.GetMaxLevel())
			{
				return true;
			}
		}

		return false;
	}
}
