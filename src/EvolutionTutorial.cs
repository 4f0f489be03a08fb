/*
 * Runs a one-time guided walkthrough: claim loot, do a multi-pull on the normal gacha, return to
 * the build scene, then evolve a hero the server names. Init stores the singleton and starts a
 * coroutine that fetches the loot and hero id, grants the loot and locks most of the UI. Each
 * later step is a callback that destroys the one-shot listener that fired it, moves the shared
 * arrow to the next target and attaches the next listener, so the steps can only happen in this
 * fixed chain. Buttons locked through DisableButton are recorded so OnDestroy, reached when
 * TutoDone destroys this component, can unlock them and restore other flags.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class EvolutionTutorial : MonoBehaviour
{
    /// <summary>
    /// Non-null only between Init and OnDestroy.
    /// </summary>
    public static EvolutionTutorial Instance { get; private set; }

    public Transform arrowPrefab;
    /// <summary>
    /// Set to true when the multi-pull button is armed; nothing in this class sets it back to
    /// false.
    /// </summary>
    public bool useSpecialGachaCall;

    /// <summary>
    /// The single arrow instance for the whole tutorial; each step re-parents it onto the next
    /// target, and a null parent detaches it from every target.
    /// </summary>
    private Transform arrow;
    /// <summary>
    /// A button locked twice is listed twice, and EnableButton removes one entry per call, so
    /// OnDestroy can still find and unlock it.
    /// </summary>
    private List<TitanButton> disabledButtons;
    /// <summary>
    /// Filled from the server answer and matched against hero ids when the hero panel opens.
    /// </summary>
    private string toEvolveId;

    public void Init()
    {
        Instance = this;

        Analytics.DeltaTrackMiniTutorial("evoStart");
        // The coroutine runs on SceneController, so its lifetime depends on that object rather
        // than on this component.
        SceneController.Instance.StartCoroutine(InitDelayed());
    }

    private IEnumerator InitDelayed()
    {
        // Polls once per frame; the request is not sent until CommonUi reports that its automatic
        // popups are done.
        while (!CommonUi.Instance.AutoPopDone())
            yield return new WaitForEndOfFrame();

        TitanWWW www = new TitanWWW(Properties.instance.urls.client.heroes.evolutionTutorial);
        yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www));
        // On failure the throw ends the coroutine before the done flag is set and before any
        // button is locked.
        if (!www.answer.isSuccess)
        {
            ErrorWindow.PopError("Error in evolution tutorial");
            throw new TitanException("Error in evolution tutorial");
        }

        ServerAnswer answer = JsonConvert.DeserializeObject<ServerAnswer>(www.answer.text);
        toEvolveId = answer.toEvolveId;

        // Loot is granted and the UI is locked only once the build scene is active, even though the
        // request may have finished earlier: the buttons below are looked up on BuildUi.
        while (SceneController.Instance.CurrentScene != Scene.BUILD)
            yield return new WaitForEndOfFrame();
        PlayerDataManager.Instance.WinLootLocal(answer.loot, CurrencySource.EVOLUTION_TUTORIAL);

        // Set before any guided step runs, so MustDoEvolutionTutorial returns false from here on
        // even if the walkthrough never reaches TutoDone.
        PlayerDataManager.Instance.EvolutionTutorialDone = true;

        // Built from Properties.instance.tutorialArrowPrefab; a null parent leaves it off every
        // button until the first dialog ends.
        arrow = Instantiate(Properties.instance.tutorialArrowPrefab).transform;
        arrow.SetParent(null, false);

        disabledButtons = new List<TitanButton>();
        DisableButton(BuildUi.Instance.transform.Find("MapButton"));
        DisableButton(BuildUi.Instance.transform.Find("CommanderButton"));
        DisableButton(BuildUi.Instance.transform.Find("BuildButton"));
        // Enumerating a Transform yields only its direct children, not deeper descendants.
        foreach (Transform t in CommonUi.Instance.MiscButtons.transform)
            DisableButton(t);
        foreach (Transform t in CommonUi.Instance.AllianceButtons.transform)
            DisableButton(t);
        // Passing true also collects buttons on inactive objects, so they stay locked if they
        // appear later.
        foreach (TitanButton t in ResourcesPanel.Instance.GetComponentsInChildren<TitanButton>(true))
            DisableButton(t);

        DisableButton(CommonUi.Instance.overlayFadeOut.GetComponent<TitanButton>());
        // Turns off input on the build world so only the arrowed buttons respond.
        BuildUi.Instance.WorldInput.enabled = false;

        DialogController.Instance.PlayDialog("DIALOG_EVOLUTION_SUPPLIES", Properties.instance.characters.luna, DialogSuppliesDone, true);
    }

    private void DialogSuppliesDone()
    {
        Transform btn = BuildUi.Instance.transform.Find("GachaButton");
        // Clicking only detaches the arrow; the next step waits for the gacha scene through the
        // separate scene listener below.
        btn.gameObject.AddComponent<TutoClickListener>().Init("", GachaButtonClicked);
        arrow.SetParent(btn, false);


        gameObject.AddComponent<TutoSceneListener>().Init(Scene.GACHA, "", GachaLoaded);
    }

    private void GachaButtonClicked(Object sender, string message)
    {
        // sender is the listener component that fired; destroying it makes each listener fire
        // once.
        Destroy(sender);
        arrow.SetParent(null, false);
    }

    private void GachaLoaded(Object sender, string message)
    {
        Destroy(sender);
        arrow.SetParent(GachaUi.Instance.GachaSelectionInstance.transform.Find("Grid/Normal"), false);

        DisableButton(GachaUi.Instance.transform.Find("HomeButton"));

        List<TitanButton> buttons = new List<TitanButton>();
        // Premium panel, premium grid and event grid are locked so that only the normal gacha
        // remains reachable.
        buttons.AddRange(GachaUi.Instance.transform.Find("PremiumPanel").GetComponentsInChildren<TitanButton>(true));
        buttons.AddRange(GachaUi.Instance.GachaSelectionInstance.transform.Find("Grid/Premium").GetComponentsInChildren<TitanButton>(true));
        buttons.AddRange(GachaUi.Instance.GachaSelectionInstance.transform.Find("Grid/Event").GetComponentsInChildren<TitanButton>(true));

        foreach (TitanButton button in buttons)
            DisableButton(button);

        // Disables the selection component itself, on top of locking its buttons.
        GachaUi.Instance.GachaSelectionInstance.enabled = false;

        arrow.SetParent(null, false);
        Transform normalTransform = GachaUi.Instance.GachaSelectionInstance.transform.Find("Grid/Normal");
        arrow.SetParent(normalTransform, false);

        // The next step is triggered through a listener placed on the preview object.
        GachaUi.Instance.GachaPreviewInstance.gameObject.AddComponent<TutoEnableListener>().Init("", NormalGachaOpened);
    }

    private void NormalGachaOpened(Object sender, string message)
    {
        Destroy(sender);
        // Close and single pull are locked, leaving the multi-pull as the only way forward.
        DisableButton(GachaUi.Instance.GachaPreviewInstance.transform.Find("CloseButton"));
        DisableButton(GachaUi.Instance.GachaPreviewInstance.transform.Find("SingleButton"));
        Transform multiButton = GachaUi.Instance.GachaPreviewInstance.transform.Find("MultiButton");
        arrow.SetParent(multiButton, false);
        multiButton.gameObject.AddComponent<TutoClickListener>().Init("", MultiGachaClicked);

        useSpecialGachaCall = true;
    }

    private void MultiGachaClicked(Object sender, string message)
    {
        Destroy(sender);
        Transform rewardRecapOk = GachaUi.Instance.transform.Find("RewardRecap/OkButton");
        arrow.SetParent(rewardRecapOk, false);
        rewardRecapOk.gameObject.AddComponent<TutoClickListener>().Init("", GachaDone);

        // Locks the recap's multi-pull so the player can't pull again before the post-gacha
        // dialog.
        DisableButton(GachaUi.Instance.transform.Find("RewardRecap/MultiButton"));
    }

    private void GachaDone(Object sender, string message)
    {
        Destroy(sender);
        // Stays disabled through the dialog; OnDestroy turns it back on.
        GachaUi.Instance.enabled = false;

        DialogController.Instance.PlayDialog("DIALOG_EVOLUTION_POSTGACHA", Properties.instance.characters.luna, DialogPostGachaDone, true);
    }

    private void DialogPostGachaDone()
    {
        Transform homeButton = GachaUi.Instance.transform.Find("HomeButton");
        // Goes through EnableButton so the home button also leaves the locked list.
        EnableButton(homeButton);
        arrow.SetParent(homeButton, false);

        gameObject.AddComponent<TutoSceneListener>().Init(Scene.BUILD, "", BuildSceneLoaded);
    }

    private void BuildSceneLoaded(Object sender, string message)
    {
        Destroy(sender);

        // The gacha entry is locked once the player is back, so the commander button is the only
        // target.
        DisableButton(BuildUi.Instance.transform.Find("GachaButton"));

        Transform commanderButton = BuildUi.Instance.transform.Find("CommanderButton");
        EnableButton(commanderButton);
        arrow.SetParent(commanderButton, false);
        commanderButton.gameObject.AddComponent<TutoClickListener>().Init("", HeroInfoPanelOpened);
    }

    private void HeroInfoPanelOpened(Object sender, string message)
    {
        Destroy(sender);

        Hero toEvolve = null;
        List<Hero> heroes = HeroSelectionLine.Instance.HeroInventory;
        // Takes the first hero whose id matches the server's toEvolveId.
        foreach (Hero hero in heroes)
        {
            if (hero.GetHeroId() != toEvolveId)
                continue;
            toEvolve = hero;
            break;
        }

        if (toEvolve == null)
            throw new TitanException("Can't find hero to evolve : " + toEvolveId);

        // Safe to index: a non-null toEvolve means the inventory holds at least one hero, so the
        // panel opens on the first one listed.
        Hero selectedHero = heroes[0];
        HeroInfoPanel.Instance.Open(selectedHero, HeroInfoPanel.HeroInfoPanelTab.INFO);
        HeroSelectionLine.Instance.Init(HeroSelectionLine.HeroSelectionType.SINGLE_SELECTION, HeroInfoPanel.Instance, selectedHero,
            HeroInfoPanel.Instance.gameObject, true);
        DisableButton(HeroInfoPanel.Instance.transform.Find("CloseButton"));

        // All four tabs are locked; ToEvolveSelected unlocks only Evolution.
        HeroInfoPanel.Instance.transform.Find("TabContainer/Info").GetComponent<Toggle>().interactable = false;
        HeroInfoPanel.Instance.transform.Find("TabContainer/Fusion").GetComponent<Toggle>().interactable = false;
        HeroInfoPanel.Instance.transform.Find("TabContainer/Evolution").GetComponent<Toggle>().interactable = false;
        HeroInfoPanel.Instance.transform.Find("TabContainer/Sell").GetComponent<Toggle>().interactable = false;

        // If the first hero is already the target, the card step is skipped and ToEvolveSelected
        // runs directly with a null sender.
        if (selectedHero.GetHeroId() == toEvolve.GetHeroId())
            ToEvolveSelected(null, "");
        else
            SelectToEvolve(toEvolve);
    }

    private void SelectToEvolve(Hero toEvolve)
    {
        // Every card is locked first; the loop below unlocks and arrows only the cards whose hero
        // id matches the target.
        foreach (TitanButton heroCardButton in HeroSelectionLine.Instance.transform.Find("Content/Grid").GetComponentsInChildren<TitanButton>(true))
        {
            DisableButton(heroCardButton);
        }
        foreach (HeroCard heroCard in HeroSelectionLine.Instance.transform.Find("Content/Grid").GetComponentsInChildren<HeroCard>(true))
        {
            // If several cards share the id, each gets a listener and the arrow ends on the last
            // one found.
            if (heroCard.hero.GetHeroId() != toEvolve.GetHeroId())
                continue;

            arrow.SetParent(heroCard.transform, false);
            heroCard.gameObject.AddComponent<TutoClickListener>().Init("", ToEvolveSelected);
            EnableButton(heroCard);
        }

        // Scrolls the selection line back to its start.
        HeroSelectionLine.Instance.GetComponent<ScrollRect>().horizontalNormalizedPosition = 0;
    }

    private void ToEvolveSelected(Object sender, string message)
    {
        Destroy(sender);

        // Locks all cards again, including the target card that was just unlocked, so the
        // selection can't change.
        foreach (TitanButton heroCardButton in HeroSelectionLine.Instance.transform.Find("Content/Grid").GetComponentsInChildren<TitanButton>(true))
        {
            DisableButton(heroCardButton);
        }

        HeroInfoPanel.Instance.transform.Find("TabContainer/Evolution").GetComponent<Toggle>().interactable = true;
        Transform tabEvolution = HeroInfoPanel.Instance.transform.Find("TabContainer/Evolution");
        arrow.SetParent(tabEvolution, false);
        tabEvolution.gameObject.AddComponent<TutoClickListener>().Init("", EvolutionTabClicked);
    }

    private void EvolutionTabClicked(Object sender, string message)
    {
        Destroy(sender);
        Transform evolutionLightning = HeroInfoPanel.Instance.transform.Find("EvolutionContainer/EvolutionButton");
        arrow.SetParent(evolutionLightning, false);
        evolutionLightning.gameObject.AddComponent<TutoClickListener>().Init("", EvolutionClicked);
    }

    private void EvolutionClicked(Object sender, string message)
    {
        Destroy(sender);
        // Runs on SceneController, like InitDelayed.
        SceneController.Instance.StartCoroutine(PostEvolutionDialogDelayed());
    }

    private IEnumerator PostEvolutionDialogDelayed()
    {
        arrow.SetParent(null, false);
        DisableButton(HeroInfoPanel.Instance.transform.Find("EvolutionContainer/EvolutionButton"));
        // Waits for the star animation's duration so the dialog opens after the effect.
        yield return new WaitForSeconds(HeroInfoPanel.Instance.starAnimationPrefab.duration);

        DialogController.Instance.PlayDialog("DIALOG_EVOLUTION_POSTEVOLVE", Properties.instance.characters.luna, TutoDone, true);
    }

    private void TutoDone()
    {
        // Destroying the component triggers OnDestroy, which does the unlocking and sends the
        // finish event.
        Destroy(this);
    }

    private void DisableButton(Component button)
    {
        // Components without a TitanButton are skipped silently.
        if (button.GetComponent<TitanButton>() != null)
            DisableButton(button.GetComponent<TitanButton>());
    }

    private void DisableButton(TitanButton button)
    {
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
        // List.Remove drops only the first matching entry.
        disabledButtons.Remove(button);
    }

    public void OnDestroy()
    {
        Instance = null;
        // Null checks skip buttons whose objects were destroyed, such as those in a scene that has
        // since been unloaded.
        foreach (TitanButton button in disabledButtons)
        {
            if (button != null)
                button.SetInteractable(true);
        }
        disabledButtons.Clear();

        // Sets the property directly rather than calling SetInteractable as the loop above does.
        CommonUi.Instance.overlayFadeOut.GetComponent<TitanButton>().interactable = true;
        BuildUi.Instance.WorldInput.enabled = true;
        GachaUi.Instance.GachaSelectionInstance.enabled = true;

        HeroInfoPanel.Instance.transform.Find("TabContainer/Info").GetComponent<Toggle>().interactable = true;
        HeroInfoPanel.Instance.transform.Find("TabContainer/Fusion").GetComponent<Toggle>().interactable = true;
        HeroInfoPanel.Instance.transform.Find("TabContainer/Sell").GetComponent<Toggle>().interactable = true;

        GachaUi.Instance.enabled = true;
        

        Analytics.DeltaTrackMiniTutorial("evoFinish");
    }

    /// <summary>
    /// The checks run in order and return false at the first one that fails; the hero search runs
    /// last.
    /// </summary>
    public static bool MustDoEvolutionTutorial()
    {
        if (!PlayerDataManager.Instance.FusionTutorialDone)
            return false;
        if (FusionTutorial.Instance != null)
            return false;

        if (PlayerDataManager.Instance.EvolutionTutorialDone)
            return false;

        if (PlayerDataManager.Instance.Level < GameSettingsManager.Instance.GameSettings.heroSettings.evolutionMinPlayerLevel)
            return false;

        // Compares against the slot count for the current slot level; e.g. with 30 slots, 31
        // heroes return false and 30 go on to the hero search.
        if (HeroSelectionLine.Instance.HeroInventory.Count > GameSettingsManager.Instance.GameSettings.heroSettings.inventorySlotProgression[PlayerDataManager.Instance.HeroInventorySlotLevel].numberOfSlots)
            return false;

        return GetHeroToEvolve() != null;
    }

    /// <summary>
    /// Sorts and reverses a copy of HeroInventory, so the shown order stays, then returns the first hero
    /// below its type's maxStars. This pick only decides whether the tutorial runs; the hero
    /// actually walked through is the one the server names.
    /// </summary>
    private static Hero GetHeroToEvolve()
    {
        List<Hero> heroes = new List<Hero>(HeroSelectionLine.Instance.HeroInventory);
        heroes.Sort(new Hero.HeroComparer());
        heroes.Reverse();

        Hero toEvolve = null;
        for (int i = 0; i < heroes.Count; i++)
        {
            toEvolve = heroes[i];

            // Returns the first hero still below its type's maxStars, e.g. a 3-star hero whose
            // type allows 5; if every hero is already at its maximum, the result is null.
            if (toEvolve.GetCurrentStarLevel() < toEvolve.GetHeroType().maxStars)
                return toEvolve;
        }

        return null;
    }

    /// <summary>
    /// Json.NET fills these public fields from the body of the evolution tutorial response.
    /// </summary>
    class ServerAnswer
    {
        public Loot loot;
        public string toEvolveId;
    }
}
