/*
 * Runs a pooled area effect that lingers at a point on a ship. Init places and parents it, scales
 * its children to the source room's upgrade radius and starts the interval. DoDamageOverTime
 * supplies the rooms to hit and the damage per tick. On each interval, TriggerAtInterval damages
 * the listed rooms, advances the elapsed time and returns the object to the pool once the lifetime
 * is reached or the scene is no longer the fight.
 */
using UnityEngine;
using System.Collections.Generic;

public class StayEffect : TimedScript {

	private Ship ship;
	private float passedEffectTime;
	private float effectLifeTimeInSeconds;
	private Vector3 position;
	private Room room;

	public void Init(float timeForEffectIn, int intervalInSeconds, Vector3 destination, Ship parentShip, Room roomIn) {
		effectLifeTimeInSeconds = timeForEffectIn;
		passedEffectTime = 0;
		position = destination;
		ship = parentShip;
		transform.position = position;
		// Keeping the world position while parenting makes the effect move with the ship.
		transform.SetParent(ship.transform, true);
		room = roomIn;
		// Clearing the list means a reused pooled instance deals no damage until DoDamageOverTime
		// supplies rooms.
		roomsTouchedByAoe = null;
        scaleToUpgradedSize();
        interval = intervalInSeconds;
		lastTriggered = Time.time;
		enabled = true;
	}

    private void scaleToUpgradedSize()
    {
        // The original particle sizes are recorded a single time per instance, so a reused pooled
        // object scales from the originals instead of compounding.
        if (!startInitialised && originalParticleStartSizes == null) {
            originalScale = new Vector3(1f, 1f, 1f);
            int particleChildren = 0;
            originalParticleStartSizes = new Dictionary<ParticleSystem,float>();
            foreach (ParticleSystem particle in GetComponentsInChildren<ParticleSystem>(true))
            {
                particleChildren++;
                originalParticleStartSizes.Add(particle, particle.startSize);
            }
            startInitialised = true;
        }
        float scale = 1f;
        // Only EMP and rocket rooms take a radius from their upgrade level; other types keep a
        // scale of 1.
        if (room.data.roomType == RoomType.EMP)
        {
            scale = (float)RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.EmpRoomUpgradeValue>(room.data.roomType, room.data.upgradeLevel).radius;
        } else if (room.data.roomType == RoomType.ROCKET)
        {
            scale = (float)RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.RocketRoomUpgradeValue>(room.data.roomType, room.data.upgradeLevel).radius;
        }
        int transformChildren = 0;
        foreach (Transform child in transform)
        {
            ParticleSystem childParticles = child.gameObject.GetComponent<ParticleSystem>();
            if (childParticles != null) {
                transformChildren++;
                // Only direct children are resized, for example an original size of 2 with a
                // radius of 3 becomes 3, while children without particles get their scale set to
                // the radius.
                childParticles.startSize = (originalParticleStartSizes[childParticles] * scale) / 2;
            } else {
                child.localScale = originalScale * scale;
            }
        }
    }

	//this does damage over time
	public void DoDamageOverTime(List<Room> touched, float inDamagePerTick, float overChargeFactor) {
        this.overChargeFactor = overChargeFactor;
		roomsTouchedByAoe = touched;
		damagePerTick = inDamagePerTick;
		lastTriggered = Time.time;
		enabled = true;
	}

    float overChargeFactor;

	public override void TriggerAtInterval() {
        if (SceneController.Instance.CurrentScene != Scene.FIGHT)
        {
            enabled = false;
            ObjectPoolManager.Instance.Reset(gameObject);
            return;
        }

		// Damage is applied only after DoDamageOverTime has set the room list.
		if(gameObject.activeSelf && roomsTouchedByAoe != null) {
			for(int i = 0; i < roomsTouchedByAoe.Count; i++) {
                roomsTouchedByAoe[i].FightRoom.Damage(damagePerTick, true, false, true, overChargeFactor);
            }
		}
		// Elapsed time grows by the interval, not real time: with a lifetime of 5 and an interval
		// of 2, ticks at 2, 4 and 6 deal damage, and the third tick ends the effect.
		passedEffectTime += interval;
		if(passedEffectTime >= effectLifeTimeInSeconds) {
			enabled = false;
			ObjectPoolManager.Instance.Reset(gameObject);
		}
	}

    private Dictionary<ParticleSystem, float> originalParticleStartSizes;
    private Vector3 originalScale;

	private List<Room> roomsTouchedByAoe;
    public bool startInitialised;
	private float damagePerTick;
}
