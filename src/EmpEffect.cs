/*
 * Shows the disabled look of a room for as long as the room stays disabled. Init must run after
 * the component is added next to a FightRoom. It sets _EmpFlash to 1 on the room model's first
 * renderer and places pooled sparks sized to the room. Update checks room.DisabledUntil every
 * frame, so extending that time keeps the effect alive. When the time passes, Update clears the
 * flash, returns the sparks and removes the component.
 */
using UnityEngine;

public class EmpEffect : MonoBehaviour
{
    FightRoom room;
    GameObject effectInstance;

    public void Init()
    {
        room = GetComponent<FightRoom>();
        var materialPropertyBlock = new MaterialPropertyBlock();
        var renderer = room.Room.RoomModel.GetComponentsInChildren<Renderer>(true)[0];
        renderer.GetPropertyBlock(materialPropertyBlock);
        materialPropertyBlock.SetFloat("_EmpFlash", 1);
        renderer.SetPropertyBlock(materialPropertyBlock);

        var suffix = string.Format("{0}x{0}", room.Room.data.roomType.GetDoors());
        // The prefab name repeats the door count, so a room whose GetDoors() gives 3 loads
        // EMP/Sparks_3x3.
        var sparksPrefab = ResourceLoader.Instance.Load<GameObject>("Effects/Prefabs/EMP/Sparks_" + suffix);
        effectInstance = ObjectPoolManager.Instance.Get(sparksPrefab);
        effectInstance.transform.parent = room.Room.RoomModel.transform;
        effectInstance.transform.localPosition = Vector3.zero;
    }

    // Update is called once per frame
    void Update()
    {
        // DisabledUntil is read fresh each frame rather than copied at Init, so a later hit that
        // pushes it forward also delays the cleanup.
        if (room.DisabledUntil <= Time.time)
        {
            // Destroy is deferred to the end of the frame, so the flash reset and pool return
            // below still happen.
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
