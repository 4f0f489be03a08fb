/*
 * Serializable room data: grid origin, type, build and upgrade state, and an optional module
 * record, with ModuleBonuses as a separate set of per-stat values. GetGridPositions and the door
 * methods all derive from gridX, gridY and roomType.Size(). Both door methods go through
 * GetDoorWall, so they read doorPlacement along the same perimeter order.
 */
using System;
using UnityEngine;

[Serializable]
public class ModuleBonuses {
  public float critChance = 1f;
  public float cooldown = 1f;
  public float damage = 1f;
  public float hp = 1f;
  public float production = 1f;
  public float shield = 1f;
}

[Serializable]
public class RoomData {
  [Serializable]
  public class ModuleData {
    public float moduleBonusFactor;
    public DateTime moduleExpirationDate;
    public DateTime stardustExpirationDate;

    public ModuleData() {
    }

    public ModuleData(ModuleData toCopy) {
      moduleBonusFactor = toCopy.moduleBonusFactor;
      moduleExpirationDate = toCopy.moduleExpirationDate;
      stardustExpirationDate = toCopy.stardustExpirationDate;
    }
  }

  public DateTime buildDate;
  public bool buildFinished;
  public bool destroyed;
  public int doorPlacement;
  public int gridX;
  public int gridY;
  public float health;
  public string heroId;
  public bool justFinished;
  public ModuleData moduleData;
  public float resources;
  public string roomId;
  public RoomType roomType;

  public int speedupInSeconds;
  public long secondsSinceBuild;
  public long secondsSinceUpgrade;
  public string shipId;
  public DateTime upgradeDate;
  public int upgradeLevel;

  /// <summary>
  /// Copies every field, giving moduleData its own new ModuleData so later edits to the copy's
  /// module never reach the source; a null moduleData stays null.
  /// </summary>
  public RoomData(RoomData toCopy) {
    buildDate = toCopy.buildDate;
    buildFinished = toCopy.buildFinished;
    destroyed = toCopy.destroyed;
    doorPlacement = toCopy.doorPlacement;
    gridX = toCopy.gridX;
    gridY = toCopy.gridY;
    justFinished = toCopy.justFinished;
    resources = toCopy.resources;
    roomId = toCopy.roomId;
    roomType = toCopy.roomType;
    secondsSinceBuild = toCopy.secondsSinceBuild;
    secondsSinceUpgrade = toCopy.secondsSinceUpgrade;
    shipId = toCopy.shipId;
    upgradeDate = toCopy.upgradeDate;
    upgradeLevel = toCopy.upgradeLevel;
    health = toCopy.health;
    heroId = toCopy.heroId;
    speedupInSeconds = toCopy.speedupInSeconds;

    if (toCopy.moduleData != null) {
      moduleData = new ModuleData(toCopy.moduleData);
    }
  }

  public RoomData() {
  }

  public override string ToString() {
    return string.Format("{0}: <{1},{2}>", roomType, gridX, gridY);
  }

  /// <summary>
  /// Covers the room's footprint growing +x and +y from (gridX, gridY), stored at index i * size.y
  /// + j; for a 2x3 room at (5,7), index 4 is i=1, j=1, giving (6,8).
  /// </summary>
  public IntVector2[] GetGridPositions() {
    IntVector2 size = roomType.Size();
    var positions = new IntVector2[size.x * size.y];

    for (int i = 0; i < size.x; i++) {
      for (int j = 0; j < size.y; j++) {
        positions[i * size.y + j] = new IntVector2(gridX + i, gridY + j);
      }
    }

    return positions;
  }

  public Direction GetDoorWall() {
    IntVector2 size = roomType.Size();

    // doorPlacement numbers perimeter slots clockwise: size.x north, then size.y east, then size.x
    // south, the rest west. For a 3x2 room, 0-2 is N, 3-4 E, 5-7 S, and 8 or more W; a negative
    // value falls into N.
    if (doorPlacement < size.x) {
      return Direction.N;
    }

    if (doorPlacement < size.x + size.y) {
      return Direction.E;
    }

    if (doorPlacement < (size.x * 2) + size.y) {
      return Direction.S;
    }

    return Direction.W;
  }

  public IntVector2 GetBottomLeftCornerPositionOfRoom() {
    return new IntVector2(gridX, gridY);
  }

  public IntVector2 GetDoorPositionInGrid() {
    // Starts from the outside cell and steps one cell back toward the room, landing on the room's
    // own edge cell at the door.
    IntVector2 doorFrontCoord = GetDoorFrontPositionInGrid();

    switch (GetDoorWall()) {
      case Direction.E:
        doorFrontCoord.x -= 1;
        break;
      case Direction.N:
        doorFrontCoord.y -= 1;
        break;
      case Direction.S:
        doorFrontCoord.y += 1;
        break;
      default:
        doorFrontCoord.x += 1;
        break;
    }

    return doorFrontCoord;
  }

  public IntVector2 GetDoorFrontPositionInGrid() {
    IntVector2 size = roomType.Size();

    switch (GetDoorWall()) {
      case Direction.E:
        // East slots run top to bottom just right of the room: for a 3x2 room at (0,0), slot 3
        // gives (3,1) and slot 4 gives (3,0).
        return new IntVector2(gridX + size.x, gridY + size.y - (doorPlacement - (size.x - 1)));
      case Direction.N:
        return new IntVector2(gridX + doorPlacement, gridY + size.y);
      case Direction.S:
        // South runs right to left one row below the room (slot 5 gives (2,-1), slot 7 gives
        // (0,-1)); west then runs bottom to top, slot 8 giving (-1,0).
        return new IntVector2(gridX + size.x - (doorPlacement - (size.x + size.y - 1)), gridY - 1);
      default:
        return new IntVector2(gridX - 1, gridY - 1 + (doorPlacement - (size.x * 2 + size.y - 1)));
    }
  }
}
