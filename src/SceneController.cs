using System;
using UnityEngine;

/// <summary>
/// Lives for the whole run and is never deactivated, so it hosts the coroutines that must outlive
/// the windows that start them. It knows which view is current and holds the ships and the
/// location of the coming fight. The views (build, fight, scout, star map, expedition, gacha)
/// switch inside the Common scene; the start-up and the switching are not written yet.
/// </summary>
public class SceneController : MonoBehaviour
{
    /// <summary>
    /// The old holder of the scene names; its values are the global Scene values.
    /// </summary>
    public static class Scene
    {
        public const global::Scene BUILD = global::Scene.BUILD;
    }

    public static SceneController Instance { get; private set; }

    /// <summary>
    /// True once the application is quitting or reloading, so that objects being destroyed then
    /// skip their clean-up work.
    /// </summary>
    public static bool ApplicationQuittingOrReloading { get; private set; }

    public global::Scene CurrentScene { get; private set; }

    /// <summary>
    /// True while a view is being switched; the new view's objects are not ready before it is
    /// false again.
    /// </summary>
    public bool LoadingScene { get; private set; }

    /// <summary>
    /// True once the player's data and ship are loaded at start-up.
    /// </summary>
    public bool Loaded { get; private set; }

    public Ship PlayerShip { get; private set; }

    /// <summary>
    /// The other ship in the fight and scout views; null elsewhere.
    /// </summary>
    public Ship EnemyShip { get; private set; }

    /// <summary>
    /// The root of the current view's world objects (children "RampPosition", "BackgroundLocator");
    /// null while a view is loading.
    /// </summary>
    public GameObject SceneContainer { get; private set; }

    /// <summary>
    /// The location whose encounter the next fight is against; callers set it before StartFight or
    /// ScoutPlayer.
    /// </summary>
    public DiscoveredLocationData CurrentLocation { get; set; }

    /// <summary>
    /// The expedition being played; null outside expeditions.
    /// </summary>
    public string CurrentExpeditionId { get; set; }

    /// <summary>
    /// True when leaving the fight goes back to the build view instead of the star map or the
    /// expedition.
    /// </summary>
    public bool GoToBuildSceneAfterBattle { get; set; }

    /// <summary>
    /// True while the scout view shows a friend's ship, whose heroes are shown to the player.
    /// </summary>
    public bool IsScoutingFriend { get; private set; }

    private void Awake()
    {
        Instance = this;
        CurrentScene = global::Scene.STARTUP;
        DontDestroyOnLoad(gameObject);
    }

    private void OnApplicationQuit()
    {
        ApplicationQuittingOrReloading = true;
    }

    public void SwitchToBuildScene()
    {
        throw new NotImplementedException();
    }

    public void SwitchToFightScene(ShipData tutoShipData)
    {
        throw new NotImplementedException();
    }

    public void SwitchToStarmapScene(bool victory)
    {
        throw new NotImplementedException();
    }

    public void SwitchToExpeditionScene(bool victory)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Loads the other player's ship into the scout view. isFriend shows that ship's heroes.
    /// </summary>
    public void ScoutPlayer(string shipId, string name, int level, bool isFriend, int power, bool attackable = false)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Starts the fight against CurrentLocation's encounter.
    /// </summary>
    public void StartFight()
    {
        throw new NotImplementedException();
    }

    public void StartMegaBomb()
    {
        throw new NotImplementedException();
    }

    public void StartThermalBeam()
    {
        throw new NotImplementedException();
    }

    public void TriggerSpecialOfferEvent()
    {
        throw new NotImplementedException();
    }

    public void ReloadApplication()
    {
        throw new NotImplementedException();
    }

    public void SendLogsByMail()
    {
        throw new NotImplementedException();
    }
}
