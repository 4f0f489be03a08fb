using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>
/// The screen before a fight, over the scouted ship: the player's heroes ("Player/HeroGrid", a
/// card per combat slot), the scouted player ("Enemy/Name", "Enemy/Level", "Enemy/Power"), the
/// attack button ("AttackButton") and the way back ("StarmapButton": to the star map, or to the
/// base from the scout view). A ScoutWorldInput below it moves the camera. A slot's card opens the
/// hero line in battle mode; the hero picked there takes the slot, and the crew is assigned anew.
/// </summary>
public class FightHeroSelectionUI : MonoBehaviour, IHeroSelectionLineListener
{
    public static FightHeroSelectionUI Instance { get; private set; }

    public HeroCard heroCardPrefab;

    private Transform heroGrid;

    /// <summary>
    /// The hero of the slot being filled; null for an empty slot.
    /// </summary>
    private Hero slotHero;

    /// <summary>
    /// Must run before the screen is used.
    /// </summary>
    public void Init()
    {
        Instance = this;
        heroGrid = transform.Find("Player/HeroGrid");
    }

    /// <summary>
    /// Shows whose ship is scouted; the attack is offered only when the ship is attackable.
    /// </summary>
    public void ShowScout(string playerName, int level, int power, bool attackable)
    {
        ShowEnemy(playerName, level, power);
        transform.Find("AttackButton").gameObject.SetActive(attackable);
        GetComponentInChildren<ScoutWorldInput>(true).enabled = true;
    }

    /// <summary>
    /// Opens the screen with the ship's active heroes in their slots, the encounter's enemy and
    /// the attack.
    /// </summary>
    public void Show()
    {
        if (!gameObject.activeSelf)
        {
            CommonUi.Instance.SwitchOverlay(gameObject);
        }
        EncounterData encounter = SceneController.Instance.CurrentLocation != null ? SceneController.Instance.CurrentLocation.encounter : null;
        if (encounter != null)
        {
            ShowEnemy(encounter.GetLocalizedName(), encounter.level, encounter.power);
        }
        transform.Find("AttackButton").gameObject.SetActive(true);
        UpdateSlots();
    }

    private void ShowEnemy(string playerName, int level, int power)
    {
        transform.Find("Enemy/Name").GetComponent<TextMeshProUGUI>().text = playerName;
        transform.Find("Enemy/Level").GetComponent<TextMeshProUGUI>().text = level.ToString();
        transform.Find("Enemy/Power").GetComponent<TextMeshProUGUI>().text = power.ToString();
    }

    private void UpdateSlots()
    {
        int slots = PlayerDataManager.Instance.getTotalNumberOfCombatSlots();
        while (heroGrid.childCount < slots)
        {
            HeroCard card = Instantiate(heroCardPrefab);
            card.transform.SetParent(heroGrid, false);
            int index = heroGrid.childCount - 1;
            card.GetComponent<TitanButton>().onClick.AddListener(() => SlotClicked(index));
        }
        List<Hero> activeHeroes = SceneController.Instance.PlayerShip.GetActiveHeroes();
        for (int i = 0; i < heroGrid.childCount; i++)
        {
            Hero hero = i < activeHeroes.Count ? activeHeroes[i] : null;
            HeroCard.HeroCardType type = hero != null && hero == slotHero ? HeroCard.HeroCardType.ACTIVE : HeroCard.HeroCardType.NORMAL;
            heroGrid.GetChild(i).GetComponent<HeroCard>().UpdateUI(hero, type);
            heroGrid.GetChild(i).gameObject.SetActive(i < slots);
        }
    }

    /// <summary>
    /// Opens the hero line to fill or replace the slot's hero.
    /// </summary>
    public void SlotClicked(int index)
    {
        List<Hero> activeHeroes = SceneController.Instance.PlayerShip.GetActiveHeroes();
        slotHero = index < activeHeroes.Count ? activeHeroes[index] : null;
        HeroSelectionLine.Instance.Init(HeroSelectionLine.HeroSelectionType.BATTLE_SELECTION, this, slotHero, gameObject, false);
        UpdateSlots();
    }

    /// <summary>
    /// The picked hero takes the slot: the slot's former hero leaves the active heroes.
    /// </summary>
    public void HeroSelected(Hero hero)
    {
        Ship ship = SceneController.Instance.PlayerShip;
        if (slotHero != null && slotHero.GetHeroId() != hero.GetHeroId())
        {
            slotHero.data.active = false;
            ship.RemoveActiveHero(slotHero);
        }
        if (!ship.GetActiveHeroes().Exists(h => h.GetHeroId() == hero.GetHeroId()))
        {
            hero.data.active = true;
            ship.AddActiveHero(hero);
        }
        ship.FightShip.ReassignCrew();
        // The HUD's ability buttons follow the new crew.
        FightUi.Instance.OnDisable();
        FightUi.Instance.BuildFightUi();
        slotHero = null;
        HeroSelectionLine.Instance.gameObject.SetActive(false);
        UpdateSlots();
    }

    public void HeroDeselected(Hero hero)
    {
    }

    /// <summary>
    /// Closes the screen; the battle goes on with the heroes in the slots.
    /// </summary>
    public void AttackClicked()
    {
        if (HeroSelectionLine.Instance.gameObject.activeSelf)
        {
            HeroSelectionLine.Instance.gameObject.SetActive(false);
        }
        if (gameObject.activeSelf)
        {
            CommonUi.Instance.SwitchOverlay(gameObject);
        }
    }

    /// <summary>
    /// Leaves the fight before it starts and goes back to the star map, or to the expedition's map
    /// for its stage; a scout goes back to the base.
    /// </summary>
    public void StarmapClicked()
    {
        if (gameObject.activeSelf)
        {
            CommonUi.Instance.SwitchOverlay(gameObject);
        }
        if (SceneController.Instance.CurrentScene == Scene.SCOUT)
        {
            SceneController.Instance.SwitchToBuildScene();
            return;
        }
        if (SceneController.Instance.CurrentLocation != null && SceneController.Instance.CurrentLocation.IsExpedition())
        {
            SceneController.Instance.SwitchToExpeditionScene(false);
            return;
        }
        SceneController.Instance.SwitchToStarmapScene(false);
    }
}
