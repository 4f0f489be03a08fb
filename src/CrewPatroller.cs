/*
 * Animates background workers that wander between random rooms of a ship. Init loads a pooled
 * worker rig and a Blue or Red material chosen by team and skinIndex, starts the animator at a
 * random point and places the worker at a random room's door. Update steps along path nodes while
 * walking; while waiting, it counts down in the TEST scene to pick a new room, and elsewhere it
 * switches between Operate and Idle animations. Picks are checked against the static
 * walkingAroundRooms list, shared by every crew member, to spread walkers across module rooms.
 */
using System.Collections.Generic;
using UnityEngine;

public class CrewPatroller : CrewMember
{
    protected Animator animator; //This crew type may always have an animator attached, it does not have to be a condition, could be custom passed params or some other mechanism in future.

	public void Init(Ship parentShip, CrewPathfinder crewPathfinderIn, int skinIndex)
	{
		ship = parentShip;
		crewPathfinder = crewPathfinderIn;
		string playerString;
        if (ship.isPlayer || (SceneController.Instance.CurrentScene == Scene.SCOUT && SceneController.Instance.IsScoutingFriend))
        {
            playerString = "Blue";
        }
        else
        {
            playerString = "Red";
        }
		// The rig always uses the Male worker prefab; the pooled instance is parented here and
		// zeroed.
		GameObject go = ObjectPoolManager.Instance.Get(ResourceLoader.Instance.Load<GameObject>(string.Format(@"Characters/Prefabs/Worker_{0}_Rig", "Male")));
		go.transform.SetParent(transform);
		go.transform.localPosition = Vector3.zero;

        string name = string.Format(@"Characters/Materials/patroller{0}_{1}_mat", skinIndex, playerString);
		Material mat = ResourceLoader.Instance.Load<Material>(name);
        GetComponentInChildren<SkinnedMeshRenderer>().sharedMaterial = mat;

		SetGlowColor();
		// A random first wait of 1 to 3 seconds staggers when patrollers set off.
		walkToNextRoomDelay = Random.Range(1f, 3f);
		workerBoost = 1f;

		animator = GetComponentsInChildren<Animator>(true)[0];
		// A random normalized start time keeps the idle animations of several workers out of step.
		animator.Play(0, -1, Random.value);

        // The integer Random.Range excludes its maximum: with 5 rooms this picks index 0 to 4.
        int patrolTo = Random.Range(0, parentShip.Rooms.Length);
        Room r = parentShip.Rooms[patrolTo];

        if (r == null)
		{
		    CurrentTask = null;
			return;
		}

		transform.parent = r.transform;

		// halfTile moves the position from the door cell's corner to its centre.
		Vector3 pos = parentShip.GetWorldPosition(r.data.GetDoorPositionInGrid());
		transform.position = pos + halfTile;
        // SetTask reaches WalkBehaviour's null case, which only sets waiting; no path is built
        // yet.
        SetTask(r.FightRoom);
        r.FightRoom.UpdateExternalInfluence();
	}

	void Update()
	{
        // With no state, a random room is taken as the task and waiting is forced so the next
        // frame proceeds normally.
        if (currentState == null)
        {
            // Give the crew something to do at start of update
            int patrolTo = Random.Range(0, ship.Rooms.Length);
            Room r = ship.Rooms[patrolTo];
		    SetTask(r.FightRoom);
            currentState = CrewState.WAIT_AT_DESTINATION;
            isIdling = false;
            return;

        }

		switch (currentState)
		{
			case CrewState.WALK_TO_TARGET:

				Vector3 pos = transform.position - ship.transform.position;

                // Same stepping as the hero's walk, but it also moves in the TEST scene.
                if (Vector3.Distance(currentStepDestinationRelative, pos) < 0.01f)
				{
					// Advance to next node if we have arrived
					AdvanceToNextNode();
				}
				else
				{
					// move otherwise
					Vector3 dist = currentStepDestinationRelative - pos;
					dist.Normalize();
					dist *= Time.deltaTime * workerBoost;
                    dist = Vector3.ClampMagnitude(dist, Vector3.Distance(currentStepDestinationRelative, pos));
					transform.position = ship.transform.position + new Vector3(pos.x + dist.x, pos.y, pos.z + dist.z);
					transform.LookAt(ship.transform.position + currentStepDestinationRelative);
				}
				break;

			case CrewState.WAIT_AT_DESTINATION:

				walkToNextRoomDelay -= Time.deltaTime;
                // Only the TEST scene sends patrollers on to new rooms; elsewhere they stay and
                // animate.
                if (walkToNextRoomDelay <= 0 && SceneController.Instance.CurrentScene == Scene.TEST)
                {
                    WalkBehaviour();
                }
                else
                {
                    // isIdling makes each trigger fire once per change: Operate while the ability
                    // room can work and is not charged, Idle otherwise.
                    if (CurrentTask.CanWork && !CurrentTask.IsCharged && CurrentTask.Room.data.roomType.IsAbility())
                    {
                        if (isIdling)
                        {
                            isIdling = false;
                            animator.SetTrigger("Operate");
                        }
                    }

                    else if (!isIdling)
                    {
                        isIdling = true;
                        animator.SetTrigger("Idle");
                    }
                }

				break;
		}
	}

	protected void OnDisable()
	{
		// In TEST, a worker that is disabled mid-walk gets Idle, and Walk again when re-enabled.
		if (SceneController.Instance.CurrentScene == Scene.TEST)
		{
			if (currentState == CrewState.WALK_TO_TARGET)
			{
				animator.SetTrigger("Idle");
			}
		}
	}

	protected void OnEnable()
	{
		if (SceneController.Instance.CurrentScene == Scene.TEST)
		{
			if (currentState == CrewState.WALK_TO_TARGET)
			{
				animator.SetTrigger("Walk");
			}
		}
	}

	protected override void WalkBehaviour()
	{
        switch (currentState)
        {
            case CrewState.WALK_TO_TARGET:
                // The next departure waits 2.5 to 7 seconds.
                walkToNextRoomDelay = Random.Range(2.5f, 7f);
                currentState = CrewState.WAIT_AT_DESTINATION;
                isIdling = true;
                animator.SetTrigger("Idle");
                break;
            case CrewState.WAIT_AT_DESTINATION:
               
                Room r;
                // Find a new destination
                int attempts = 0;
                int patrolTo;
                do
                {
                    patrolTo = Random.Range(0, ship.Rooms.Length);
                    r = ship.Rooms[patrolTo];
                    ++attempts;
                } while (attempts <= 5 && walkingAroundRooms.Contains(r) && r.data.roomType.GetCategory() == RoomCategory.MODULE);

                // The shared list drops the room the worker stands in and records the new target.
                CrewMember.walkingAroundRooms.Remove(ship.GetRoomAtPosition(transform.position));
                CrewMember.walkingAroundRooms.Add(r);
                // CurrentTask is set directly rather than through SetTask, so the state is not
                // reset. SetDestination paths to the door front and appends the door cell.
                CurrentTask = r.FightRoom;
                SetDestination(r);

                currentState = CrewState.WALK_TO_TARGET;
                isIdling = false;
                animator.SetTrigger("Walk");
                break;
            case null:
                currentState = CrewState.WAIT_AT_DESTINATION;
                break;
        }
	}
}
