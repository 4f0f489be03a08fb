using System.Collections.Generic;
using Pathfinding;
using UnityEngine;

public abstract class CrewMember : MonoBehaviour
{
	public CrewPathfinder crewPathfinder;
	protected List<GraphNode> currentPath;
	/// <summary>
	/// Null means no movement has started yet. WalkBehaviour decides the first step from there.
	/// </summary>
	protected CrewState? currentState;
	protected Vector3 currentStepDestinationRelative;
	protected GraphNode currentStepNode;
	protected ParticleSystem glow;
	protected bool isIdling;
    protected Ship ship;
    protected float workerBoost; 

	public FightRoom CurrentTask { get; protected set; }

	/// <summary>
	/// Moves a cell's world position half a tile along x and z, to the cell centre.
	/// </summary>
	protected static readonly Vector3 halfTile = new Vector3(0.5f, 0f, 0.5f);
	public static Vector3 offsetRoomVector = new Vector3(0.4f, 0f, 0.2f); // How much to offset the crew members so they are not all spawned in the exact same position
	protected static readonly List<Room> walkingAroundRooms = new List<Room>();
    protected bool arrivedAtDestination = false; // set once CrewHero arrives at final node in room, so that movement within the room my occur
    protected float walkToNextRoomDelay = 0;

    protected abstract void WalkBehaviour();

    protected void AdvanceToNextNode()
	{
		if (currentPath != null && currentPath.Count > 0)
		{
			currentStepNode = currentPath[0];
            // Stored relative to the ship, so the target stays correct if the ship moves during
            // the walk.
            currentStepDestinationRelative = CrewMember.halfTile + this.ship.GetWorldPosition(new IntVector2(currentStepNode.x, currentStepNode.y)) - this.ship.transform.position;
			currentPath.RemoveAt(0); // remove and thereby advance path node
		}
        else if (currentPath != null && currentPath.Count == 0) // Walked to destination cell
		{
			arrivedAtDestination = true;
			DetermineNextStep();
		}
        else  // Path == null, We have no path or this is the first step in our path. This also means we have arrived at our final destination. 
		{
			DetermineNextStep();
		}
	}

    protected bool CalculateCurrentPath(IntVector2 destination)
    {
        if (CurrentTask == null)
        {
            return false;
        }

        IntVector2 start = GetPathStartPosition();

        List<GraphNode> path = crewPathfinder.Search(start, destination);
        if (path != null)
        {
            // A copy, so RemoveAt while walking leaves the pathfinder's list untouched.
            currentPath = new List<GraphNode>(path);
        }
        else
        {
            return false;
        }

        // Add the node we are removing in path advance
        currentPath.Insert(0, crewPathfinder.GetNode(start.x, start.y));

        // Takes the start node straight back off, so the first step goes to the centre of the
        // current cell.
        AdvanceToNextNode();
        return true;
    }

    protected void DetermineNextStep()
    {
        if (ship == null || CurrentTask == null)
        {
            return;
        }

        WalkBehaviour();
    }

	// Receives the destination and the room in which the destination belongs
	public bool SetDestination(Room destination)
    {
        return SetDestination(destination.data.GetDoorFrontPositionInGrid(), destination.data.GetDoorPositionInGrid());
    }

	/// <summary>
	/// The search targets the door-front cell outside the room. The door cell inside is then
	/// appended as the last node.
	/// </summary>
	protected bool SetDestination(IntVector2 destination, IntVector2? inRoomDestination = null)
	{
		if(!CalculateCurrentPath(destination)) // may receive destination sel, or destination door in room if a crew member is walking between points outside of a room in testing
        {
            return false;
        }
        
		// Last node is the one inside the destination room because we used the door front position as the target position
		if (currentPath != null && inRoomDestination != null)
		{		
			currentPath.Add(crewPathfinder.GetNode(inRoomDestination.Value.x, inRoomDestination.Value.y));
        }
	    return true;
	}

	public bool IsCurrentlyInRoom()
	{
        Vector3 pos = transform.position - ship.transform.position;

        Vector3 dest;

        if (CurrentTask != null)
            dest = CurrentTask.Room.Center - CrewMember.offsetRoomVector - ship.transform.position;
        else // target was walking position outside rooms
            dest = currentStepDestinationRelative;

        return Vector3.Distance(dest, pos) < 0.01f;
	}

	public bool IsCurrentlyInRoomAndCanWork()
	{
		if (CurrentTask != null && IsCurrentlyInRoom() && CurrentTask.CanWork)
		{
			return true;
		}

		return false;
	}

	/// <summary>
	/// Clears the state and path, then lets WalkBehaviour pick the first step. With a null task
	/// nothing starts. Always returns true.
	/// </summary>
	public bool SetTask(FightRoom task)
	{
		currentState = null;
		currentPath = null;
		CurrentTask = task;
		DetermineNextStep();

		return true;
	}

	public IntVector2 GetPathStartPosition()
	{
		IntVector2 start = ship.GetGridPosition(transform.position);

		// Cells inside rooms block the search. A member standing in a room therefore starts from
		// that room's door front; outside any room the blocked cell is kept.
		if (crewPathfinder.IsBlocking(start))
		{
			Room r = ship.GetRoomAtPosition(transform.position);

			if (r != null)
			{
				start = r.data.GetDoorFrontPositionInGrid();
			}
		}

		return start;
	}

	protected void SetGlowColor()
	{
		if (glow == null)
		{
			// Includes inactive children. There must be at least one ParticleSystem, or indexing
			// the empty array throws.
			glow = GetComponentsInChildren<ParticleSystem>(true)[0];
		}

        Color col;
        if (ship.isPlayer || (SceneController.Instance.CurrentScene == Scene.SCOUT && SceneController.Instance.IsScoutingFriend))
        {
            col = Properties.instance.crewGlowBlue;
        }
        else
        {
            col = Properties.instance.crewGlowRed;
        }

		// Reading Renderer.material gives this renderer its own material instance, so one member's
		// colour does not spread to others.
		glow.GetComponent<Renderer>().material.color = col;
	}

    /// <summary>
    /// Forces the crew to be assigned in a position relative to the ship(which can be a npc enemy ship for example too) (eg happens when previewing them in the hangar in menu)
    /// </summary>
	public void SetupInitialAssignment()
	{
        if (CurrentTask == null)
        {
            return;
        }

        // Only moves the member and clears the path. The state is left unchanged.
        transform.position = CurrentTask.Room.Center - CrewMember.offsetRoomVector;
        currentStepDestinationRelative = transform.position - ship.transform.position;
        // Clear out the path so it gets reset next time
        if (currentPath != null)
        {
            currentPath.Clear();
        }
    }

	protected enum CrewState
	{
		WALK_TO_TARGET,
		WAIT_AT_DESTINATION
	}
}
