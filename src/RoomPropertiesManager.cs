/*
 * Loads every room type's per-level properties from getRoomPropertiesUrl in a coroutine,
 * deserializes them with Json.NET and reshapes each level into a typed upgrade value. Awake
 * publishes the static Instance and clears IsReady. The lookup methods read allRooms, so they
 * depend on Load having finished, which IsReady reports.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UpgradeValue;

public class RoomPropertiesManager : MonoBehaviour, IRoomPropertiesManager {
  public string getRoomPropertiesUrl;

  private AllRoomProperties allRooms;

  public static RoomPropertiesManager Instance { get; private set; }

  public bool IsReady { get; private set; }

  public RoomProperties GetRoomProperties(RoomType type) {
    if (!allRooms.properties.ContainsKey(type.ToString())) {
      throw new TitanException("No room properties for : " + type, TitanErrorCode.UNKNOWN);
    }

    return allRooms.properties[type.ToString()];
  }

  /// <summary>
  /// level indexes upgradeValues directly, so it must lie in 0..Length-1; the as cast yields null
  /// when the object at that level is not a T.
  /// </summary>
  public T GetRoomUpgradeValues<T>(RoomType type, int level) where T : RoomUpgradeValue {
    return GetRoomProperties(type).upgradeValues[level] as T;
  }

  internal void Awake() {
    Instance = this;
    IsReady = false;
  }

  public IEnumerator Load() {
      string url = getRoomPropertiesUrl;

    var www = new TitanWWW(url);

    yield return StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www));

    // On failure a localized message is shown and the exception ends the coroutine before IsReady
    // is set.
    if (!www.answer.isSuccess) {
      MessageSystem.Instance.Message(
        LocalizationController.instance.Localize("MsgSystem_Fail_Load_Room_Properties")
      );
      throw new TitanException("Failed to load room properties", www.answer.statusCode);
    }

    string json = www.answer.text;

    allRooms = JsonConvert.DeserializeObject<AllRoomProperties>(json);

    foreach (RoomType rt in Enum.GetValues(typeof(RoomType))) {
      if (!allRooms.properties.ContainsKey(rt.ToString())) {
        continue;
      }

      RoomProperties room = allRooms.properties[rt.ToString()];

      for (var i = 0; i < room.upgradeValues.Length; i++) {
        if (room.upgradeValues[i].roomSpecificValues != null) {
          // Json.NET reads whole numbers in an object dictionary as long and nested objects as
          // JObject. Values are therefore rebuilt into a new dictionary: longs narrowed to int,
          // objects turned into Dictionary<string, int> for BRIDGE only, and other rooms' object
          // values logged and dropped. Building a separate dictionary avoids changing the one
          // being enumerated.
          var roomSpecificValuesNew = new Dictionary<string, object>();

          foreach (string key in room.upgradeValues[i].roomSpecificValues.Keys) {
            object dynamicFieldValue = room.upgradeValues[i].roomSpecificValues[key];

            if (dynamicFieldValue is long) {
              roomSpecificValuesNew[key] = Convert.ToInt32((long)dynamicFieldValue);
            } else if (dynamicFieldValue is JObject) {
              if (rt == RoomType.BRIDGE) {
                var availableRooms =
                  JsonConvert.DeserializeObject<Dictionary<string, int>>(dynamicFieldValue.ToString());
                roomSpecificValuesNew[key] = availableRooms;
              } else {
                Debug.LogWarning(
                  "NOT CONVERTED " + key + " to " + dynamicFieldValue + " (" + dynamicFieldValue.GetType() + ")");
              }
            } else {
              roomSpecificValuesNew[key] = dynamicFieldValue;
            }
          }

          room.upgradeValues[i].roomSpecificValues = roomSpecificValuesNew;
        }

        // Swaps the base object for the room-specific subtype, which GetRoomUpgradeValues later
        // casts to.
        room.upgradeValues[i] = UpgradeValueUtils.GetSpecificRoomUpgradeValue(room.upgradeValues[i], rt);
      }
    }

      IsReady = true;
    }
}
