using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// Runs a battle between the player's ship and the enemy: the clocks, the start of the fight,
/// lost rooms, revives and the end. The strike prefabs are set on the component in the scene.
/// Its object is active only during a fight.
/// </summary>
public class FightController : MonoBehaviour
{
    public static FightController Instance { get; private set; }

    /// <summary>
    /// True while an intro or outro animation plays; turrets hold fire and hero floaters hide.
    /// </summary>
    public static bool currentlyAnimating;

    /// <summary>
    /// True while the battle result is on its way to the server; the end panel waits for it.
    /// </summary>
    public static bool WaitingForBattleFinishedRequest;

    public GameObject thermalBeam;
    public GameObject thermalBeamDisperse;
    public GameObject megaBombProjectile;
    public GameObject megaBombExplosion;

    /// <summary>
    /// Seconds the battle lasts once started; positive infinity for no limit.
    /// </summary>
    public float maxBattleTime = 180f;

    public float IntroDuration;

    /// <summary>
    /// Seconds between the end of a battle and its end panel.
    /// </summary>
    public float endPanelDelay = 1f;

    public bool FightStarted { get; private set; }
    public bool FightStartedAfterRevive { get; private set; }
    public bool Gameover { get; private set; }
    public float FightStartTime { get; private set; }
    public float PreparationStartTime { get; set; }

    /// <summary>
    /// Milliseconds the application spent paused during the battle.
    /// </summary>
    public long PauseTimeMS { get; set; }

    public int ReviveCounter { get; private set; }
    public bool alreadyRevivedThisFight;
    public int ThermalBeamCounter { get; set; }
    public int MegaBombCounter { get; set; }

    /// <summary>
    /// The chest a video ad may open after the battle; null when there is none or it was taken.
    /// </summary>
    public Loot treasureBoxLoot;

    /// <summary>
    /// True while the revive panel waits for the player: the battle is frozen.
    /// </summary>
    public bool WaitingForRevive { get; private set; }

    /// <summary>
    /// Instance is set only while the fight's controller is active: callers take null for "not in
    /// a fight".
    /// </summary>
    internal void OnEnable()
    {
        Instance = this;
    }

    internal void OnDisable()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    /// <summary>
    /// Starts a new battle's preparation phase against SceneController's enemy ship; the battle
    /// itself starts with the first shot or when the preparation time is over.
    /// </summary>
    public void Prepare()
    {
        FightStarted = false;
        FightStartedAfterRevive = false;
        Gameover = false;
        WaitingForRevive = false;
        PreparationStartTime = Time.time;
        PauseTimeMS = 0;
        ReviveCounter = 0;
        alreadyRevivedThisFight = false;
        ThermalBeamCounter = 0;
        MegaBombCounter = 0;
        treasureBoxLoot = null;
        currentlyAnimating = false;
        WaitingForBattleFinishedRequest = false;
        new CombatLog();
    }

    /// <summary>
    /// Called on every shot. The first call ends the preparation phase and starts the battle
    /// clock, the enemy's AI and the fight music; later calls end the pause after a revive.
    /// </summary>
    public void StartFight(string reason)
    {
        if (!FightStarted)
        {
            FightStarted = true;
            FightStartTime = Time.time;
            // The heroes are picked before the battle: their screen closes when it starts.
            if (FightHeroSelectionUI.Instance != null && FightHeroSelectionUI.Instance.gameObject.activeSelf)
            {
                FightHeroSelectionUI.Instance.AttackClicked();
            }
            CombatLog.Instance.Log(CombatLog.EventType.EVENT, true, "Fight started: " + reason);
            FightAi ai = SceneController.Instance.EnemyShip.FightShip.FightAi;
            if (ai != null)
            {
                ai.enabled = true;
            }
            if (MusicManager.Instance != null)
            {
                MusicManager.Instance.StartFight();
            }
        }
        FightStartedAfterRevive = true;
    }

    internal void Update()
    {
        if (Gameover || WaitingForRevive)
        {
            return;
        }
        if (!FightStarted)
        {
            if (Time.time - PreparationStartTime >= Properties.instance.preparationPhaseLength)
            {
                StartFight("PreparationOver");
            }
            return;
        }
        if (!FightStartedAfterRevive && FightUi.Instance.reviveStartTime <= Time.realtimeSinceStartup)
        {
            FightStartedAfterRevive = true;
        }

        // The enemy's rooms do not report their loss: its bridge is watched here.
        if (SceneController.Instance.EnemyShip.Bridge.FightRoom.IsDestroyed)
        {
            CombatLog.Instance.Log(CombatLog.EventType.EVENT, true, "WON");
            SceneController.Instance.StartCoroutine(EndGame(true, EndGameReason.VICTORY));
            return;
        }
        if (SceneController.Instance.PlayerShip.Bridge.FightRoom.IsDestroyed)
        {
            OfferRevive(EndGameReason.DEFEAT);
            return;
        }
        if (!float.IsPositiveInfinity(maxBattleTime) && Time.time - FightStartTime >= maxBattleTime)
        {
            OfferRevive(EndGameReason.TIME_OUT);
        }
    }

    /// <summary>
    /// A lost room of the player's ship (or a room of either ship that starts the battle
    /// destroyed). The loss of the player's bridge stops the battle and offers a revive.
    /// </summary>
    public void RoomDestroyed(Room room)
    {
        if (room.ParentShip.isPlayer && room.data.roomType == RoomType.BRIDGE && FightStarted && !Gameover)
        {
            OfferRevive(EndGameReason.DEFEAT);
        }
        if (FightUi.Instance.gameObject.activeSelf && !Gameover)
        {
            FightUi.Instance.RoomDestroyed(room);
        }
    }

    /// <summary>
    /// Freezes the battle and shows the revive panel; its retreat ends the battle.
    /// </summary>
    private void OfferRevive(EndGameReason reason)
    {
        if (WaitingForRevive || Gameover)
        {
            return;
        }
        WaitingForRevive = true;
        FightStartedAfterRevive = false;
        SetAiEnabled(false);
        FreezeScene(0f, false);
        FightUi.Instance.ShowRevivePanel(reason);
    }

    /// <summary>
    /// Ends the battle: stops the music, sends the result with the combat log and the strike counters, then shows
    /// the victory panel with the rewards of the answer, or the defeat screen. A second call does
    /// nothing.
    /// </summary>
    public IEnumerator EndGame(bool victory, EndGameReason reason)
    {
        if (Gameover)
        {
            yield break;
        }
        Gameover = true;
        WaitingForRevive = false;
        Time.timeScale = 1f;
        SetAiEnabled(false);
        if (MusicManager.Instance != null)
        {
            MusicManager.Instance.StopMusic();
        }

        DiscoveredLocationData location = SceneController.Instance.CurrentLocation;
        // A victory gives the encounter's XP to each active hero; the heroes' new XP goes with the
        // result.
        List<Hero> heroes = SceneController.Instance.PlayerShip.GetActiveHeroes();
        if (victory && location != null && location.encounter != null && location.encounter.heroXp > 0)
        {
            foreach (Hero hero in heroes)
            {
                hero.GainXp(location.encounter.heroXp);
            }
        }
        WaitingForBattleFinishedRequest = true;
        var result = new
        {
            locationId = location != null ? location.locationId : null,
            enemyShipId = SceneController.Instance.EnemyShip.ShipController.ShipId,
            victory,
            reason = reason.ToString(),
            combatLog = CombatLog.Instance.SerializeLog(),
            thermalBeamCounter = ThermalBeamCounter,
            megaBombCounter = MegaBombCounter,
            reviveCounter = ReviveCounter,
            pauseTimeMS = PauseTimeMS,
            heroes = heroes.Select(h => new { heroId = h.GetHeroId(), xp = h.data.xp }).ToArray()
        };
        TitanWWW request = new TitanWWW(Properties.instance.urls.client.fight.battleFinished, result);
        yield return CommunicationUtils.Instance.WaitForRequest(request);
        WaitingForBattleFinishedRequest = false;

        if (request.answer.isSuccess)
        {
            BattleResult answer = JsonConvert.DeserializeObject<BattleResult>(request.answer.text, CommunicationUtils.converters);
            treasureBoxLoot = answer.treasureBoxLoot;
            // An expedition's stage won: the next stage waits, or the chapter is done.
            if (answer.expeditionState != null)
            {
                PlayerDataManager.Instance.ExpeditionState[SceneController.Instance.CurrentExpeditionId] = answer.expeditionState;
            }
            if (victory && answer.reward != null)
            {
                // The end panel shows the encounter's rewards: they are the ones granted.
                if (location != null && location.encounter != null)
                {
                    location.encounter.reward = answer.reward;
                    location.encounter.heroXp = answer.heroXp;
                    location.encounter.rankingPointsReward = answer.rankingPointsReward;
                }
                PlayerDataManager.Instance.WinLootLocal(answer.reward, CurrencySource.BATTLE_REWARD);
                PlayerDataManager.Instance.Score += answer.rankingPointsReward;
                if (ResourcesPanel.Instance != null)
                {
                    ResourcesPanel.Instance.UpdateResources();
                }
            }
        }
        else
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Battle_Result"));
            // The strikes and revives paid here are the server's to take: its player replaces this one.
            PlayerDataManager.Instance.StartCoroutine(PlayerDataManager.Instance.SyncWithServer());
        }

        FightUi.Instance.ShowGameEndPanel(victory, reason, endPanelDelay);
    }

    /// <summary>
    /// Brings the player's ship back after a defeat or a timeout: every room gets 1 hp if it was
    /// destroyed, the shield comes back, the gems are paid unless an ad was watched, and the
    /// battle goes back into preparation: the revive panel has set its start so that it ends
    /// with the revive pause, and then the battle clock and the enemy's AI start again.
    /// </summary>
    public void Revive(bool adWatched)
    {
        if (!adWatched)
        {
            int cost = (int)(GameSettingsManager.Instance.GetReviveBaseCost() * Mathf.Pow(2f, ReviveCounter));
            PlayerDataManager.Instance.Premium -= cost;
            if (ResourcesPanel.Instance != null)
            {
                ResourcesPanel.Instance.UpdateResources();
            }
        }
        Ship ship = SceneController.Instance.PlayerShip;
        foreach (Room room in ship.Rooms)
        {
            room.FightRoom.Revive();
        }
        ship.FightShip.ReviveShield();
        ReviveCounter++;
        alreadyRevivedThisFight = true;
        CombatLog.Instance.Log(CombatLog.EventType.REVIVE, true, adWatched ? "ad" : "gems");

        WaitingForRevive = false;
        FightStarted = false;
        FightStartedAfterRevive = false;
    }

    /// <summary>
    /// Slows or stops the battle; showOverlay darkens the screen.
    /// </summary>
    public void FreezeScene(float timeScale, bool showOverlay)
    {
        Time.timeScale = timeScale;
        if (showOverlay)
        {
            CommonUi.Instance.overlayFadeOut.SetActive(true);
        }
    }

    public void UnfreezeScene()
    {
        Time.timeScale = 1f;
    }

    private static void SetAiEnabled(bool aiEnabled)
    {
        Ship enemy = SceneController.Instance.EnemyShip;
        if (enemy != null && enemy.FightShip.FightAi != null)
        {
            enemy.FightShip.FightAi.enabled = aiEnabled;
        }
    }

    /// <summary>
    /// The answer to the battle result.
    /// </summary>
    private class BattleResult
    {
        public Loot reward;
        public int heroXp;
        public int rankingPointsReward;
        public Loot treasureBoxLoot;
        public ExpeditionState expeditionState;
    }
}
