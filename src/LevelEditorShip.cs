using System.Collections.Generic;
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class LevelEditorShip : MonoBehaviour
{
	public Ship Ship { get; private set; }

	/// <summary>
	/// Caches the Ship component on the same GameObject; every other method goes through it and its
	/// ShipController, so they must run after Awake.
	/// </summary>
	void Awake ()
	{
		Ship = GetComponent<Ship>();
	}

	public void BuildNewRoom(RoomType type)
	{
		// The new room's data is set to a finished, undamaged, level-1 build with an empty id
		// before the room object is built and fitted; corridors are updated last, once the room
		// has its final place.
		var roomData = Ship.ShipController.NewRoomData(type);
		roomData.destroyed = false;
		roomData.buildFinished = true;
		roomData.upgradeLevel = 1;
		roomData.roomId = String.Empty;
		var newRoom = Ship.BuildNewRoom(roomData);
		Ship.FitRoomInShip(newRoom, true);
		Ship.UpdateCorridors(false);
	}

	public void RemoveRoom(Room room)
	{
		// The room list is cleared before the room's data is removed and its GameObject destroyed
		// immediately, so the corridor update that follows runs without the removed room.
		Ship.Rooms = null;
		Ship.ShipController.RemoveRoom(room.data);
		UnityEngine.Object.DestroyImmediate(room.gameObject);
		Ship.UpdateCorridors(false);
	}

	/// <summary>
	/// Tries fixes in rising order of cost and returns the first that validates: door correction
	/// only, then the Nine Tail bridge and reactor placement plus refitting invalid rooms, then
	/// rebuilding every room, and finally restoring the pre-rebuild snapshot.
	/// </summary>
	public LevelEditorUi.FixType Convert()
	{
		var changedDoor = false;
		foreach (var room in Ship.Rooms)
		{
			// Only three-wide rooms are checked; a door placement of 1, 4, 7 or 10 is kept, any
			// other (for example 5) is set to 1.
			if (room.data.roomType.Size().x != 3)
				continue;
			switch (room.data.doorPlacement)
			{
				case 1:
				case 4:
				case 7:
				case 10:
					continue;
			}
			changedDoor = true;
			room.data.doorPlacement = 1;
			room.ToggleDoor(false);
		}

		if (Ship.ValidateAllRooms(true, true, false))
			return changedDoor
				? LevelEditorUi.FixType.EASY_DOOR
				: LevelEditorUi.FixType.NOT_NECESSARY;
		
		// Nine Tail Ship Easy Fix
		foreach (var room in Ship.Rooms)
		{
			if (Ship.ShipController.ShipData.shipType == ShipType.USS_NINE_TAIL_SHIP && room.data.roomType == RoomType.BRIDGE)
			{
				room.data.gridX = 16;
				room.data.gridY = 13;
				room.Init(room.data, Ship);
			}
			if (Ship.ShipController.ShipData.shipType == ShipType.USS_NINE_TAIL_SHIP && room.data.roomType == RoomType.URANIUM_REACTOR)
			{
				room.data.gridX = 16;
				room.data.gridY = 16;
				room.Init(room.data, Ship);
			}
		}

		// Remove all invalid or unfittable rooms
		var easy = FixInvalidRooms();
		if (easy)
		{
			Ship.LoadFromData(Ship.ShipController.ShipData);
			return LevelEditorUi.FixType.EASY;
		}

		// Try again and rebuild all rooms with the same data
		var shipBefore = new ShipData(Ship.ShipController.ShipData);
		var hard = ReplaceAllRooms();
		if (hard)
		{
			Ship.LoadFromData(Ship.ShipController.ShipData);
			return LevelEditorUi.FixType.HARD;
		}

		// Ship not fixable :( The rooms that the rebuild took out come back as they were.
		Ship.LoadFromData(shipBefore);
		return LevelEditorUi.FixType.FAILED;
	}

	bool FixInvalidRooms ()
	{
		var bridge = Ship.Bridge;
		// The bridge is validated or fitted before the other rooms; the first room that neither
		// validates nor fits stops the pass, leaving rooms already moved where they were placed.
		if (!Ship.ValidateSingleRoom(bridge) && !Ship.FitRoomInShip(bridge, false))
			return false; // can not fit bridge
		foreach (var room in Ship.Rooms)
		{
			if (room.data.roomType == RoomType.BRIDGE)
				continue; // just did the bridge
			if (Ship.ValidateSingleRoom(room))
				continue; // all is good
			if (!Ship.FitRoomInShip(room, false))
				return false; // cant fit this room
		}
		return true;
	}

	bool ReplaceAllRooms ()
	{
		var validDoors = new List<int>();
		validDoors.Add(1);
		validDoors.Add(4);
		validDoors.Add(7);
		validDoors.Add(10);

		var roomsThreeWide = new List<RoomData>();
		var roomsTwoWide = new List<RoomData>();

		// The bridge stays and is pinned at 16,16 with a corrected door; every other room is
		// removed from ShipData and destroyed, then rebuilt from a copy of its data, three-wide
		// rooms first and two-wide rooms after.
		foreach (var room in Ship.Rooms)
		{
			if (room.data.roomType == RoomType.BRIDGE)
			{
				if (!validDoors.Contains(room.data.doorPlacement))
					room.data.doorPlacement = 1;
				room.data.gridX = 16;
				room.data.gridY = 16;
				room.Init(room.data, Ship);
				continue;
			}
			if (room.data.roomType.Size().x == 3)
			{
				if (!validDoors.Contains(room.data.doorPlacement))
					room.data.doorPlacement = 1;
				roomsThreeWide.Add(room.data);
			} else
				roomsTwoWide.Add(room.data);
			Ship.ShipController.ShipData.rooms.Remove(room.data);
			UnityEngine.Object.DestroyImmediate(room.gameObject);
		}

		Ship.Rooms = null;

		foreach (var roomData in roomsThreeWide)
		{
			// add new room to ship in editor
			var newRoomData = new RoomData(roomData);
			Ship.ShipController.RoomDatas.Add(newRoomData);
			var newRoom = Ship.BuildNewRoom(newRoomData);
			if (!Ship.FitRoomInShip(newRoom, false))
				return false; // can not fit any more rooms
		}

		foreach (var roomData in roomsTwoWide)
		{
			// add new room to ship in editor
			var newRoomData = new RoomData(roomData);
			Ship.ShipController.RoomDatas.Add(newRoomData);
			var newRoom = Ship.BuildNewRoom(newRoomData);
			if (!Ship.FitRoomInShip(newRoom, false))
				return false; // can not fit any more rooms
		}

		return true;
	}

	public void AddHero(Hero hero)
	{
		var newHeroData = new Hero.HeroData(hero.data);
		newHeroData.currentStars = 1;
		// The hero gets one star and an id from a fixed prefix plus the current game time; the
		// data array is copied to a list, appended and written back as a new array.
		newHeroData.heroId = "NEW_HERO_" + Time.time;
		var newHero = new Hero(newHeroData, Ship);
		Ship.AddActiveHero(newHero);
		var activeHeroes = new List<Hero.HeroData>(Ship.ShipController.ShipData.activeHeroes);
		activeHeroes.Add(newHeroData);
		Ship.ShipController.ShipData.activeHeroes = activeHeroes.ToArray();
	}

	public void RemoveCommander(Hero hero)
	{
		Ship.GetActiveHeroes().Remove(hero);
		var activeHeroes = new List<Hero.HeroData>(Ship.ShipController.ShipData.activeHeroes);
		// The loop breaks right after removing, since changing the list it is iterating would
		// throw on the next step; only the first matching id is removed.
		foreach (var heroData in activeHeroes)
		{
			if (heroData.heroId == hero.GetHeroId())
			{
				activeHeroes.Remove(heroData);
				break;
			}
		}
		Ship.ShipController.ShipData.activeHeroes = activeHeroes.ToArray();
	}

	public void SaveNetwork()
	{
		var url = Properties.instance.urls.admin.updateShip;
		var call = new TitanWWW(url, Ship.ShipController.ShipData, false, false, String.Empty);
		// Blocks until the admin request ends; on success the ship is reloaded from the server's
		// JSON reply, on failure local data is left as is and the error logged.
		CommunicationUtils.WaitForAdminRequest(call, 0);
		if (call.answer.isSuccess)
		{
			var responseData = call.answer.text;
			Ship.LoadFromData(Newtonsoft.Json.JsonConvert.DeserializeObject<ShipData>(responseData));
		} else
			Debug.LogErrorFormat("saving ship failed. (shipId:{0},response:{1})", Ship.ShipController.ShipData.shipId, call.answer.text);
	}
}
