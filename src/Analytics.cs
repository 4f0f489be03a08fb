/*
 * Each public method names one game event and hands its values to Log, which builds a single line:
 * "Analytics", the event name, then the values in parentheses, separated by commas. The methods
 * keep no state and return nothing, so they can be called in any order, any number of times.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

// The game's analytics events. No analytics service is available here: each event is written to
// the log.
public static class Analytics
{
    /// <summary>
    /// Passed only to HeroFusedAway and logged by its enum name, e.g. "HeroFusedAway(TRAIT, 5)".
    /// </summary>
    public enum HeroFusionType
    {
        NORMAL,
        TRAIT,
        XP,
        MAXED
    }

    public static void OpenBuildMenu()
    {
        Log("OpenBuildMenu");
    }

    public static void BuildingRoom(Room newRoom)
    {
        // Reads newRoom.data with no null check, so a null room or null data throws before
        // anything is logged.
        Log("BuildingRoom", newRoom.data.roomType);
    }

    public static void UpgradingRoom(BuildWorldInput worldInput)
    {
        // The world input's current selection must hold a room: the chain of member reads has no
        // null checks.
        Log("UpgradingRoom", worldInput.Selected.Room.data.roomType, worldInput.Selected.Room.data.upgradeLevel);
    }

    /// <summary>
    /// The EventRoom methods share one argument order, e.g. EventRoomStart(2, RoomType.ROCKET,
    /// "r1") logs "Analytics EventRoomStart(2, ROCKET, r1)".
    /// </summary>
    public static void EventRoomStart(int upgradeLevel, RoomType roomType, string roomId)
    {
        Log("EventRoomStart", upgradeLevel, roomType, roomId);
    }

    public static void EventRoomNormalFinish(int upgradeLevel, RoomType roomType, string roomId)
    {
        Log("EventRoomNormalFinish", upgradeLevel, roomType, roomId);
    }

    public static void EventRoomInstantUpgrade(int upgradeLevel, RoomType roomType, string roomId)
    {
        Log("EventRoomInstantUpgrade", upgradeLevel, roomType, roomId);
    }

    public static void EventRoomForceFinishUpgrade(int upgradeLevel, RoomType roomType, string roomId)
    {
        Log("EventRoomForceFinishUpgrade", upgradeLevel, roomType, roomId);
    }

    public static void EventRoomCancelBuild(int upgradeLevel, RoomType roomType, string roomId)
    {
        Log("EventRoomCancelBuild", upgradeLevel, roomType, roomId);
    }

    public static void EventRoomCancelUpgrade(int upgradeLevel, RoomType roomType, string roomId)
    {
        Log("EventRoomCancelUpgrade", upgradeLevel, roomType, roomId);
    }

    public static void EventResearchEnd(string researchType, int level)
    {
        Log("EventResearchEnd", researchType, level);
    }

    public static void HeroLevelUp(string heroTypeId, int level)
    {
        Log("HeroLevelUp", heroTypeId, level);
    }

    public static void HeroEvolution(string heroTypeId, int currentStars, CurrencyBag cost)
    {
        // cost appears in the line as whatever its ToString() returns.
        Log("HeroEvolution", heroTypeId, currentStars, cost);
    }

    public static void HeroFusion(string heroTypeId, List<Hero> selectedHeroes, CurrencyBag cost)
    {
        // The hero ids are joined with spaces into one value, so the line still holds three
        // comma-separated values; an empty list gives an empty middle value, and a null list
        // throws.
        Log("HeroFusion", heroTypeId, string.Join(" ", selectedHeroes.Select(hero => hero.GetHeroId())), cost);
    }

    public static void HeroFusedAway(HeroFusionType fusionType, int maxStars)
    {
        Log("HeroFusedAway", fusionType, maxStars);
    }

    public static void HeroSelling(string heroName, Loot loot)
    {
        // Only loot.currency is logged, not the rest of the loot.
        Log("HeroSelling", heroName, loot.currency);
    }

    public static void AllianceDonationCoins()
    {
        Log("AllianceDonationCoins");
    }

    public static void AllianceDonationGems()
    {
        Log("AllianceDonationGems");
    }

    public static void AllianceBoostUsed(RoomType currentBoostType)
    {
        Log("AllianceBoostUsed", currentBoostType);
    }

    public static void AllianceLevelUp(int level)
    {
        Log("AllianceLevelUp", level);
    }

    public static void EventLeagueJoined(int level)
    {
        Log("EventLeagueJoined", level);
    }

    public static void ExpeditionReset(int chronoSphere)
    {
        Log("ExpeditionReset", chronoSphere);
    }

    public static void GemShopOpen()
    {
        Log("GemShopOpen");
    }

    public static void GemPackSelected(GameSettings.StandardPack package)
    {
        // Only the pack's titanId is logged.
        Log("GemPackSelected", package.titanId);
    }

    public static void EventShopFunnel(string category, string step, string origin, int value, string specialOfferName)
    {
        // The values appear in parameter order; a null specialOfferName shows as an empty value.
        Log("EventShopFunnel", category, step, origin, value, specialOfferName);
    }

    public static void TrackTutorial(int trackingStep, string description)
    {
        Log("TrackTutorial", trackingStep, description);
    }

    public static void EventTutorialCompleted(int trackingStep, string description)
    {
        Log("EventTutorialCompleted", trackingStep, description);
    }

    public static void DeltaTrackMiniTutorial(string step)
    {
        Log("DeltaTrackMiniTutorial", step);
    }

    public static void DeltaTrackMissionStarted(string mission, bool tutorial, int xp, int level)
    {
        Log("DeltaTrackMissionStarted", mission, tutorial, xp, level);
    }

    private static void Log(string eventName, params object[] values)
    {
        // string.Join writes each value's ToString() and treats a null as empty; with no values
        // the line ends in "()", e.g. "Analytics GemShopOpen()".
        Debug.Log("Analytics " + eventName + "(" + string.Join(", ", values) + ")");
    }
}
