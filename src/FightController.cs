using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// Runs a battle between the player's ship and the enemy: the clocks, the start of the fight,
/// lost rooms, revives and the end. The strike prefabs are set on the component in the scene.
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
    public float maxBattleTime;

    public float IntroDuration;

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
    /// Called on every shot. The first call ends the preparation phase and starts the battle
    /// clock; later calls change nothing but the post-revive pause.
    /// </summary>
    public void StartFight(string reason)
    {
        if (!FightStarted)
        {
            FightStarted = true;
            FightStartTime = Time.time;
            Debug.Log("Fight started: " + reason);
        }
        FightStartedAfterRevive = true;
    }

    public void RoomDestroyed(Room room)
    {
        throw new NotImplementedException();
    }

    public IEnumerator EndGame(bool victory, EndGameReason reason)
    {
        throw new NotImplementedException();
    }

    public void Revive(bool adWatched)
    {
        throw new NotImplementedException();
    }

    public void FreezeScene(float timeScale, bool showOverlay)
    {
        throw new NotImplementedException();
    }

    public void UnfreezeScene()
    {
        throw new NotImplementedException();
    }
}
