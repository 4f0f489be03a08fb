/*
 * Tracks which hero works in which ability room on one ship and moves heroes between rooms. Init
 * groups the ship's ability rooms by room type into arrays and keeps the types in order of first
 * appearance. It also takes the ship's crew pathfinder, which every assignment uses to find the
 * nearest room of a type. Assignments go through AssignToRoom, which keeps each FightRoom's
 * crewHero field and the hero's CurrentTask consistent.
 */
using System.Collections.Generic;
using Pathfinding;
using UnityEngine;

public class CrewManager : MonoBehaviour
{
    private List<RoomType> abilities;
    private CrewPathfinder crewPathfinder;
    private Dictionary<RoomType, FightRoom[]> rooms;

    public void Init(Ship ship)
    {
        Dictionary<RoomType, List<FightRoom>> roomsByType = new Dictionary<RoomType, List<FightRoom>>();
        abilities = new List<RoomType>();
        foreach (Room r in ship.Rooms)
        {
            if (!r.data.roomType.IsAbility())
            {
                continue;
            }

            if (!roomsByType.ContainsKey(r.data.roomType))
            {
                roomsByType.Add(r.data.roomType, new List<FightRoom>());
                abilities.Add(r.data.roomType);
            }

            roomsByType[r.data.roomType].Add(r.FightRoom);
        }

        rooms = new Dictionary<RoomType, FightRoom[]>();

        foreach (RoomType roomType in roomsByType.Keys)
        {
            rooms[roomType] = roomsByType[roomType].ToArray();
        }

        crewPathfinder = ship.FightShip.CrewPathfinder;
    }


    /// <summary>
    /// Only the first occupied room found in another type is tried. If moving that hero fails, the
    /// method returns false without trying the rest.
    /// </summary>
    public bool AssignAnyToType(RoomType to)
    {
        for (var i = 0; i < abilities.Count; i++)
        {
            RoomType t = abilities[i];
            if (t == to)
            {
                continue;
            }

            FightRoom[] rm = rooms[t];
            for (var index = 0; index < rm.Length; index++)
            {
                if (rm[index].crewHero == null)
                {
                    continue;
                }

                CrewHero cm = rm[index].crewHero;
                if (!AssignMemberToType(cm, to))
                {
                    return false;
                }

                // On success the target type is moved to the end of abilities, which changes the
                // order later calls visit types in.
                abilities.Remove(to);
                abilities.Add(to);
                return true;
            }
        }

        return false;
    }

    public bool AssignMemberToType(CrewHero cm, RoomType to)
    {
        // A hero already on an intact room of the wanted type counts as assigned, and nothing
        // moves.
        if (cm.CurrentTask != null && cm.CurrentTask.Room.data.roomType == to && !cm.CurrentTask.IsDestroyed)
        {
            return true;
        }

        // GetClosestRoomOfType yields a room (Key) and its path (Value); a null room means none
        // was found, and the method returns false.
        Room closestRoom = crewPathfinder.GetClosestRoomOfType(cm.GetPathStartPosition(), to, true).Key;
        if (closestRoom != null)
        {
            AssignToRoom(cm, closestRoom.FightRoom);
            return true;
        }

        return false;
    }

    public bool AssignToClosest(CrewHero cm)
    {
        Room closestRoom = crewPathfinder.GetClosestRoomOfType(cm.GetPathStartPosition(), cm.Hero.GetRoomType(), true).Key;
        if (closestRoom != null)
        {
            AssignToRoom(cm, closestRoom.FightRoom);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Measures distance as the number of path nodes to the nearest room of the hero's own type.
    /// </summary>
    public int GetDistanceAwayFromClosestRoom(CrewHero cm)
    {
        List<GraphNode> path = crewPathfinder.GetClosestRoomOfType(cm.GetPathStartPosition(), cm.Hero.GetRoomType(), true).Value;

        if (path != null)
        {
            return path.Count;
        }

        // No path, so we return the absolute death value, which is longest distance/2
        return GameSettingsManager.Instance.GameSettings.nightmareAiSettings.longestWalkDistanceToCheck / 2;
    }

    /// <summary>
    /// Throws after showing a localized message if the room already has a hero. Otherwise it frees
    /// the hero's old room, marks the new one and calls SetTask, which starts the walk there. The
    /// combat log line is the skin name, "&gt;" and the room id.
    /// </summary>
    public void AssignToRoom(CrewHero cm, FightRoom fr)
    {
        if (fr.crewHero != null)
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Assign_Crew_ToRoom"));
            throw new TitanException( string.Format("Trying to assign to already occupied room, crew :{0}, current task : {1},  new task : {2}", cm.name, cm.CurrentTask, fr.Room.data), TitanErrorCode.UNKNOWN);
        }

        if (cm.CurrentTask != null)
        {
            cm.CurrentTask.crewHero = null;
        }

        fr.crewHero = cm;
        fr.UpdateExternalInfluence();
        cm.SetTask(fr);
        if (CombatLog.Instance == null)
        {
            Debug.Log("No combat log, should not happen");
        }
        else
        {
			CombatLog.Instance.Log(CombatLog.EventType.ASSIGN, cm.CurrentTask.Room.ParentShip.isPlayer, cm.Hero.GetSkinName() + ">" + fr.Room.data.roomId);
        }
    }

    /// <summary>
    /// Counts the rooms of this type that currently hold a hero.
    /// </summary>
    public int GetNbAssigned(RoomType type)
    {
        int nb = 0;
        foreach (FightRoom fs in rooms[type])
        {
            if (fs.crewHero != null)
            {
                ++nb;
            }
        }

        return nb;
    }

    private int GetTotalNbSlots(RoomType type)
    {
        return rooms[type].Length;
    }

    /// <summary>
    /// A room counts as destroyed if either its FightRoom or its room data says so.
    /// </summary>
    private int GetNbDestroyed(RoomType type)
    {
        int nb = 0;
        foreach (FightRoom fs in rooms[type])
        {
            if (fs.IsDestroyed || fs.Room.data.destroyed)
            {
                ++nb;
            }
        }

        return nb;
    }

    /// <summary>
    /// SetTask(null) stops the hero with no path, since DetermineNextStep returns at once without a
    /// task. AssignToClosest then picks the nearest room of the hero's own type.
    /// </summary>
    public bool Reassign(CrewHero cm)
    {
        if (cm.CurrentTask != null)
        {
            cm.CurrentTask.crewHero = null;
        }

        cm.SetTask(null);
        return AssignToClosest(cm);
    }
}
