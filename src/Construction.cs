/*
 * Builds the animated construction site for a room that is being upgraded. Init stores the room,
 * mirrors the site when the door placement is even and raises a flag. Update turns that flag into
 * a single coroutine run, but only once the object is active. The coroutine plays the clip up to a
 * pause point, holds it for the rest of the upgrade time, then finishes it. AddConstruction then
 * loads one prefab per door and takes the one that matches the door's position from the object
 * pool.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using ExtensionMethods;

public class Construction : MonoBehaviour {

    public GameObject RoomModel { get; private set; }
    private Room constructedRoom;
    public Transform newRoomParent;
    public AnimationClip animClip;
    public Animation anim;
    public float pausePercentage = 0.25f;
    private float animationLength;
    public bool initiated;
    private List<GameObject> roomModels;

    public void Init(Room newRoom)
    {
        // Even door placements are shown mirrored on X; AddConstruction mirrors the model the same
        // way.
        if (newRoom.data.doorPlacement % 2 == 0)
        {
            transform.localScale = new Vector3(-1, 1, 1);
        }
        constructedRoom = newRoom;
        animationLength = anim[animClip.name].length;
        initiated = true;


    }
    void Update()
    {
        // The flag is cleared right away, so the coroutine starts only once per Init, even if
        // Update runs again.
        if (initiated && gameObject.activeSelf)
        {
            StartCoroutine(AnimationRoutine());
            initiated = false;
        }
    }


    private IEnumerator AnimationRoutine()
    {
        anim.Play(animClip.name);
        animationLength = anim[animClip.name].length;
        // The clip runs up to pausePercentage of its length and is then frozen at speed 0.
        yield return new WaitForSeconds(animationLength * pausePercentage);
        anim[animClip.name].speed = 0;

        // The upgrade time stays near zero when the room type has no upgrade values beyond its
        // current level.
        float totalTime = 0.0000001f;
        float elapsedTime = 0;
        var roomProperties = RoomPropertiesManager.Instance.GetRoomProperties(constructedRoom.data.roomType);
        if (roomProperties.upgradeValues.Length > constructedRoom.data.upgradeLevel+1)
        {
             totalTime = roomProperties.upgradeValues[constructedRoom.data.upgradeLevel+1].upgradeTime;
        }
        elapsedTime = ((float)(TitanTime.TitanUtcNow() -
                                           constructedRoom.data.upgradeDate).TotalMilliseconds)/1000 +
                                  constructedRoom.data.speedupInSeconds;
        // The remaining part of the clip is taken off the wait so the clip ends when the upgrade
        // does. For example, a 4 s clip at 0.25 pauses after 1 s; with a 60 s upgrade, 20 s
        // elapsed and no speedup, the wait is 60 - 20 - 3 = 37 s.
        float waitTime = totalTime- elapsedTime;
        waitTime -= animationLength * (1 - pausePercentage);
        yield return new WaitForSeconds(waitTime);
        anim[animClip.name].speed = 1;
        anim[animClip.name].wrapMode = WrapMode.ClampForever;

        Debug.LogWarning("CONSTRUCTION!!! " + waitTime);
        AddConstruction();
    }


    private void AddConstruction()
    {
        var data = constructedRoom.data;

        roomModels = new List<GameObject>();

        var model_room_name = data.roomType.ToString().EnumNameToCamelCase();

        var level = data.upgradeLevel.ToString("00");
        var doors = data.roomType.GetDoors();
        var DoorFormat = string.Format("{0}_{1}x{1}", model_room_name, doors);



        // Each door gets a prefab. The search starts at the upgrade level, with level 0 read as 1,
        // and steps down one level at a time until a prefab exists.
        for (int i = 1; i <= doors; i++)


        {
            int modelLevel = int.Parse(level);
            if (modelLevel == 0)
                modelLevel = 1;

            string name;
            do
            {
                // Modules always use door variant 01, rooms three wide use 02, and every other
                // room uses the door number.
                var doortype = (data.roomType.GetCategory() == RoomCategory.MODULE) ? "01" : (((data.roomType.Size().x == 3)) ? "02" : i.ToString("00"));

                name = string.Format("{0}{1}/{1}_lvl{2}_d{3}_A", "Rooms/Prefabs/",
                    DoorFormat,
                    modelLevel.ToString("00"),
                    doortype);
                // The search throws once it has gone past level 0 without finding a prefab.
                if (modelLevel < 0)
                    throw new TitanException(modelLevel + " No model found for " + model_room_name + " at level " + level + ", key : " + name, TitanErrorCode.UNKNOWN);
                modelLevel--;
            } while (!ResourceLoader.Instance.Exists<GameObject>(name));
            roomModels.Add(ResourceLoader.Instance.Load<GameObject>(name));

        }

        var dir = data.GetDoorWall();
        var door_pos = data.GetDoorPositionInGrid();
        int index = 0;
        var diffX = door_pos.x - data.gridX;
        var diffY = door_pos.y - data.gridY;
        // The door's offset along its wall becomes the model index, counted from the opposite end
        // on the E and S walls. For example, on a room three wide with its door on the S wall at
        // offset 0, the index is 2.
        switch (dir)
        {
            case Direction.N:
                index = diffX;
                break;
            case Direction.E:
                index = data.roomType.Size().y - diffY - 1;
                break;
            case Direction.S:
                index = data.roomType.Size().x - diffX - 1;
                break;
            case Direction.W:
                index = diffY;
                break;
        }

        if (RoomModel != null)
        {

            // Any earlier model goes back to the pool first, so repeated calls leave only one
            // model.
            ObjectPoolManager.Instance.Reset(RoomModel);
        }

        RoomModel = ObjectPoolManager.Instance.Get(roomModels[index]);

        RoomModel.transform.parent = newRoomParent;
        RoomModel.transform.localPosition = Vector3.zero;
        RoomModel.transform.localRotation = Quaternion.identity;
        if (data.doorPlacement % 2 == 0)
        {
            RoomModel.transform.localScale = new Vector3(-1, 1, 1);
        }
    }
}
