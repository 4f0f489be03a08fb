/*
 * Flashes a room and shows sparks on it for a fixed time. Init must run after the component is
 * added to an object that also has a FightRoom. It sets the shader value _EmpFlash to 1 on the
 * room model's first renderer, places a pooled sparks prefab sized to the room, and stores an end
 * time. Update waits for that time, then sets the flash back to 0, returns the sparks to the pool
 * and removes this component.
 */
using UnityEngine;

public class DisruptorMissileEffect : MonoBehaviour
{
    FightRoom room;
    GameObject effectInstance;
    float timeForEffect;

    public void Init(float timeForEffectIn)
    {
        room = GetComponent<FightRoom>();
        var materialPropertyBlock = new MaterialPropertyBlock();
        // Inactive children are included. Index 0 throws if the room model has no renderer at all.
        var renderer = room.Room.RoomModel.GetComponentsInChildren<Renderer>(true)[0];
        // The current block is read first so that other per-renderer overrides survive when only
        // _EmpFlash is changed.
        renderer.GetPropertyBlock(materialPropertyBlock);
        materialPropertyBlock.SetFloat("_EmpFlash", 1);
        renderer.SetPropertyBlock(materialPropertyBlock);

        // The prefab name repeats the door count, so a room whose GetDoors() gives 2 loads
        // Sparks_2x2.
        var suffix = string.Format("{0}x{0}", room.Room.data.roomType.GetDoors());
        var sparksPrefab = ResourceLoader.Instance.Load<GameObject>("Effects/Prefabs/RocketDisruptorTorpedo/Sparks_" + suffix);
        effectInstance = ObjectPoolManager.Instance.Get(sparksPrefab);
        effectInstance.transform.parent = room.Room.RoomModel.transform;
        effectInstance.transform.localPosition = Vector3.zero;
        // This is an absolute time. A duration of 3 passed at Time.time 10 ends the effect at 13.
        timeForEffect = Time.time + timeForEffectIn;
    }

    // Update is called once per frame
    void Update()
    {
        if (timeForEffect <= Time.time)
        {
            // Destroy takes effect at the end of the frame, so the cleanup below still runs in
            // this call.
            Destroy(this);
            var materialPropertyBlock = new MaterialPropertyBlock();
            var renderer = room.Room.RoomModel.GetComponentsInChildren<Renderer>(true)[0];
            renderer.GetPropertyBlock(materialPropertyBlock);
            materialPropertyBlock.SetFloat("_EmpFlash", 0);
            renderer.SetPropertyBlock(materialPropertyBlock);

            ObjectPoolManager.Instance.Reset(effectInstance);
        }
    }
}
