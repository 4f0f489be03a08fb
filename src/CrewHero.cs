/*
 * Drives one hero through a fight: it places the hero in its assigned room, works that room's
 * FightRoom and keeps a pooled UI floater above it. Init binds the ship, the pathfinder and the
 * hero, snaps the hero into the room and calls SetTask, which reaches WalkBehaviour and starts a
 * path to the room. It then marks the room as occupied and builds the floater. Each Update
 * refreshes the floater, then either steps along path nodes while precharging the task or waits
 * and charges the room once the fight has started. It ends by sliding the hero to its spot inside
 * the room.
 */
using Pathfinding;
using UnityEngine;
using UnityEngine.UI;
using Debug = Titan.Debug;

public class CrewHero : CrewMember
{
	public GameObject worldFloaterPrefab;
	public bool floaterSpriteLoaded = false;

	private Image floaterGlow;
	private Image floaterIcon;

	public Sprite Icon { get; private set; }
	public Hero Hero { get; private set; }

	public GameObject WorldFloater { get; private set; }

	public void Init(Ship parentShip, CrewPathfinder crewPathfinderIn, Hero hero)
	{
        // Cleared so the next UpdateHeroFloaterPosition call fills in the portrait and the rarity
        // badges on the newly fetched floater.
        floaterSpriteLoaded = false;
		Hero = hero;
		ship = parentShip;
		crewPathfinder = crewPathfinderIn;
		name = "Crew_" + hero.GetSkinName();

		// The flag passed here is the same friendly test (player ship, or scouting a friend) that
		// picks the Blue material over Red for patrollers.
		Icon = hero.GetHeroType().GetSmallImage(ship.isPlayer || (SceneController.Instance.CurrentScene == Scene.SCOUT && SceneController.Instance.IsScoutingFriend));
		workerBoost = 1f;

		Room room = Hero.GetAssignedRoom();

		// Without a room no floater is fetched, so WorldFloater stays null and
		// UpdateHeroFloaterPosition returns at once.
		if (room == null)
		{
			Debug.Log("R IS NULL!!");
			CurrentTask = null;
			return;
		}

		// SetTask resets state and path and then reaches WalkBehaviour's null case, so the hero
		// gets a path to the room's door and enters WALK_TO_TARGET.
		RepositionHeroInAbilityRoom();
		SetTask(room.FightRoom);
		// Setting crewHero marks the room as taken, so CrewManager.AssignToRoom refuses to put a
		// second hero here; the influence update runs after this so it sees the new occupant.
		room.FightRoom.crewHero = this;
		room.FightRoom.UpdateExternalInfluence();

	    // The floater is registered with the common UI and moved to first sibling, so it is drawn
	    // before, and therefore under, later siblings.
	    WorldFloater = ObjectPoolManager.Instance.Get(worldFloaterPrefab);
        WorldFloater.name = "World Floater Hero ("+ Hero.GetSkinName()+")";
        CommonUi.Instance.AddWorldFloater(WorldFloater);
	    WorldFloater.transform.SetAsFirstSibling();


        // Both start hidden. Update later shows the weapon icon while the hero walks and the
        // room-colored glow once the task can work in a fight.
        floaterIcon = WorldFloater.transform.Find("Container/Icon").GetComponent<Image>();
        floaterIcon.sprite = hero.GetHeroType().GetWeaponTypeImage();
        floaterGlow = WorldFloater.transform.Find("Glow").GetComponent<Image>();
		floaterGlow.color = hero.GetRoomType().GetColor();
		floaterGlow.gameObject.SetActive(false);
        floaterIcon.gameObject.SetActive(false);
        floaterGlow.transform.SetAsFirstSibling();

        // Passing false loads the sprites and sets visibility without moving the floater; the
        // first Update places it.
        UpdateHeroFloaterPosition(false);
		WorldFloater.SetActive(true);

	}

    // Proper destruction
	void OnDestroy()
	{
		// The floater came from the pool rather than from this object's hierarchy, so it is
		// destroyed here explicitly.
		if (WorldFloater != null)
		{
			Destroy(WorldFloater);
		}
	}

    /// <summary>
    /// Snaps the hero to the room centre minus offsetRoomVector and parents it to the room. The
    /// step destination is set to that same spot, the path is cleared, the state is set to waiting,
    /// and arrivedAtDestination is set so Update's in-room slide holds the hero there.
    /// </summary>
    public void RepositionHeroInAbilityRoom()
    {
        Room room = Hero.GetAssignedRoom();

        if (room == null)
        {
            Debug.Log("R IS NULL!!");
            CurrentTask = null;
            return;
        }

        transform.parent = room.transform;
        transform.position = room.Center - offsetRoomVector;
        currentStepDestinationRelative = transform.position - ship.transform.position;
        if (currentPath != null)
        {
            currentPath.Clear();
        }
        currentState = CrewState.WAIT_AT_DESTINATION;
        arrivedAtDestination = true;
    }

    public GameObject getWorldFloater()
    {
       return WorldFloater;
    }

	/// <summary>
	/// With worldPosition true, the floater follows the hero at 0.6 units above it. During TEST,
	/// FIGHT or SCOUT, and while no scene is loading, the floater is visible. The exception is
	/// while FightController is animating, when it shows only for an enemy hero before the fight
	/// starts. In any other scene it is hidden.
	/// </summary>
	public void UpdateHeroFloaterPosition(bool worldPosition)
	{
		if (WorldFloater == null)
		{
			return;
		}

		if (!floaterSpriteLoaded)
		{	
			WorldFloater.transform.Find("Container/Mask/Portrait").GetComponent<Image>().sprite = Icon;
			WorldFloater.transform.Find("Container/Elite").gameObject.SetActive((Hero != null) && (Hero.GetHeroType().GetRarityType() == Hero.HeroRarityType.ELITE));
			WorldFloater.transform.Find("Container/Legendary").gameObject.SetActive((Hero != null) && (Hero.GetHeroType().GetRarityType() == Hero.HeroRarityType.LEGENDARY));
			floaterSpriteLoaded = true;
		}

        if (worldPosition && WorldFloater.transform.position != transform.position + new Vector3(0f, 0.6f, 0f))
		{
			WorldFloater.transform.position = transform.position + new Vector3(0f, 0.6f, 0f);
		}

		if ((SceneController.Instance.CurrentScene == Scene.TEST || SceneController.Instance.CurrentScene == Scene.FIGHT || SceneController.Instance.CurrentScene == Scene.SCOUT) && !SceneController.Instance.LoadingScene)
		{
		    bool enemyBeforeFightStart = FightController.Instance != null && !FightController.Instance.FightStarted && Hero != null && !Hero.GetAssignedRoom().ParentShip.isPlayer;
		    WorldFloater.SetActive(FightController.currentlyAnimating ? enemyBeforeFightStart : true);
        }
		else if (WorldFloater.activeSelf)
		{
			WorldFloater.SetActive(false);
		}

    }

	void Update()
	{
		// With no state, for example after Init found no room, the floater is hidden and all
		// movement, charging and the in-room slide are skipped.
		if (currentState == null)
		{
			if (WorldFloater != null && WorldFloater.activeSelf)
			{
				WorldFloater.SetActive(false);
			}
			return;
		}

		UpdateHeroFloaterPosition(true);

		// First step of room traversal
		switch (currentState)
		{
			case CrewState.WALK_TO_TARGET:
				Vector3 pos = transform.position - ship.transform.position;

				// In the TEST scene the hero never steps; each frame goes straight to
				// AdvanceToNextNode instead.
				if (Vector3.Distance(currentStepDestinationRelative, pos) >= 0.01f && SceneController.Instance.CurrentScene != Scene.TEST)
				{
                    arrivedAtDestination = false;
					Vector3 dist = currentStepDestinationRelative - pos;
					dist.Normalize();
					// Speed is workerBoost units per second, and the clamp stops overshoot: with
					// 0.005 left and a 0.016 step, the move is cut to 0.005. Only x and z change,
					// so height is kept.
					dist *= Time.deltaTime * workerBoost;
			        dist = Vector3.ClampMagnitude(dist, Vector3.Distance(currentStepDestinationRelative, pos));
					transform.position = ship.transform.position + new Vector3(pos.x + dist.x, pos.y, pos.z + dist.z);
					transform.LookAt(ship.transform.position + currentStepDestinationRelative);
				}
				else
				{
					// If we arrive at the destination, or next node in the path
					AdvanceToNextNode();
				}
                    // Walking already precharges the task, scaled by the fight settings'
                    // crewPrechargeRate.
                    CurrentTask.AddCharge(Time.deltaTime * workerBoost * GameSettingsManager.Instance.GameSettings.fightSettings.crewPrechargeRate);

				// While walking, the weapon icon replaces the glow.
				if (floaterGlow != null && floaterGlow.gameObject.activeSelf)
				{
					floaterGlow.gameObject.SetActive(false);
					floaterIcon.gameObject.SetActive(true);
				}
				break;

			case CrewState.WAIT_AT_DESTINATION:
				walkToNextRoomDelay -= Time.deltaTime;
				// The countdown only matters in TEST, where WalkBehaviour in the waiting state
				// just marks the hero idle.
				if (walkToNextRoomDelay <= 0 && SceneController.Instance.CurrentScene == Scene.TEST)
				{
					WalkBehaviour();
				}
				else
				{
					// Charge builds only in a started fight, in an ability room whose task can
					// work. A hidden crosshair is shown again unless the room is destroyed.
					if (SceneController.Instance.CurrentScene == Scene.FIGHT && (CurrentTask != null) && CurrentTask.CanWork && CurrentTask.Room.data.roomType.IsAbility() && FightController.Instance != null && FightController.Instance.FightStarted)
					{
                        if (CurrentTask.Room.TargetCrosshair != null && !CurrentTask.Room.TargetCrosshair.activeSelf && !CurrentTask.Room.FightRoom.IsDestroyed && SceneController.Instance.CurrentScene == Scene.FIGHT)
                        {
                            Debug.Log("The crosshair is being set active again!");
                            CurrentTask.Room.TargetCrosshair.SetActive(true);
                        }
						CurrentTask.AddCharge(Time.deltaTime * workerBoost);

						if (isIdling)
						{
							isIdling = false;
						}
					}

					if (!isIdling)
					{
						isIdling = true;
					}
				}
			    
                // Once the task can work in a fight, the glow replaces the weapon icon.
                if (CurrentTask != null && CurrentTask.CanWork && floaterGlow != null && !floaterGlow.gameObject.activeSelf && SceneController.Instance.CurrentScene == Scene.FIGHT)
                {
                    floaterGlow.gameObject.SetActive(true);
                    floaterIcon.gameObject.SetActive(false);
                }
                break;

		}

		// After the path ends, the hero slides at the same speed to the room centre minus
		// offsetRoomVector, using ship-relative positions as in the walking branch.
		if (CurrentTask != null && arrivedAtDestination) // secondary movement to final node of path
		{
			transform.parent = CurrentTask.Room.transform; // It's important for the hover communication that the hero is child of the room hover collider
			Vector3 pos = transform.position - ship.transform.position;
			Vector3 dest = CurrentTask.Room.Center - CrewMember.offsetRoomVector - ship.transform.position; //must subtract ship.transform.position in subsequent calculations as well as the currentStepDestinationRelative is relative to the ship position

			if (Vector3.Distance(dest, pos) >= 0.01f)
			{
				Vector3 dist = dest - pos;
				dist.Normalize();
				dist *= Time.deltaTime * workerBoost;
                dist = Vector3.ClampMagnitude(dist, Vector3.Distance(dest, pos));
				transform.position = ship.transform.position + new Vector3(pos.x + dist.x, pos.y, pos.z + dist.z);
				transform.LookAt(ship.transform.position + dest);
			}
		}
	}

	/// <summary>
	/// Reached through DetermineNextStep when a task is set or a path runs out. The null case paths
	/// to the task room and starts walking; arriving switches to waiting; waiting only sets idle.
	/// </summary>
	protected override void WalkBehaviour()
	{
		switch (currentState)
		{
		case CrewState.WALK_TO_TARGET:
			currentState = CrewState.WAIT_AT_DESTINATION;
			isIdling = false;
			break;
		case CrewState.WAIT_AT_DESTINATION:
			isIdling = true;
			break;
		case null:
			SetDestination(CurrentTask.Room);
			currentState = CrewState.WALK_TO_TARGET;
			isIdling = false;
			break;
		}
	}

	/// <summary>
	/// Returns 0 unless walking. Otherwise it adds the distance to the current step node to the
	/// distances between consecutive remaining nodes, starting from currentStepNode, and divides by
	/// workerBoost. For example, 0.4 to the step node plus two hops of 1 each gives 2.4 at boost 1.
	/// </summary>
	public float GetTimeUntilArrivedAtTarget()
	{
		if (currentState == null || currentState != CrewState.WALK_TO_TARGET)
		{
			return 0f;
		}
		// A hero whose path to its room failed never arrives.
		if (currentPath == null)
		{
			return float.MaxValue;
		}

		// We calculate the distance by adding each individual walking step distance + distance of position relative to next step in path, then divide by the last CrewState frame of walking's speed  
		float dist = 0f;
		Vector3 pos = transform.position - ship.transform.position;
		dist += Vector3.Distance(currentStepDestinationRelative, pos);

		for (int i = 0; i < currentPath.Count; i++)
		{
			GraphNode prevNode = i == 0 ? currentStepNode : currentPath[i - 1];
			dist += Vector2.Distance(currentPath[i].pos, prevNode.pos);
		}

		return dist / workerBoost;
	}

}
