/*
 * Runs one room's build and upgrade timer, its resource production and the floater, progress bar
 * and timer UI drawn over it, using the room's data record as shared state. Start records the time
 * of the last resource update and restarts the build display if the room is unfinished.
 * InitFloaters wires up the UI children for player ships and destroys them for any other ship, so
 * every UI update method returns early when its object is null. Each interval tick redraws
 * progress, adds produced resources and calls CheckBuildState. When a timer completes,
 * CheckBuildState raises upgradeLevel, grants XP and refreshes dependent panels through
 * UpdateStatusAfterUpgrade.
 */
using Pathfinding;
using System;
using System.Collections.Generic;
using ExtensionMethods;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// ComponentManages building & upgrading state of the room
/// </summary>
public class BuildRoom : TimedScript
{
    #region Inspector

    /// <summary>
    /// Clips played through the cached AudioSource by the Play*Sound and Select methods. The
    /// collection clips are chosen by room type in PlayResourceCollectionSound.
    /// </summary>
    public AudioClip buildSound;
    public AudioClip coinCollectionSound;
    public AudioClip finishSound;
    public AudioClip selectionSound;
    public AudioClip titaniumCollectionSound;
    public AudioClip uraniumCollectionSound;
    /// <summary>
    /// PlayXpEffect instantiates the 2X2 effect for rooms two cells wide and the 3X3 effect for
    /// rooms three cells high.
    /// </summary>
    public ParticleSystem xpEffect2X2;
    public ParticleSystem xpEffect3X3;

    // resource full floaters
    public Sprite titaniumFullFloater;
    /// <summary>
    /// These full floaters replace the resource floater image through overrideSprite while the
    /// matching player storage is full.
    /// </summary>
    public Sprite uraniumFullFloater;
    public Sprite coinFullFloater;

    #endregion


    #region Private properties

    // AudioSource that plays sounds for building
    private AudioSource audioSource;

    // last time production rooms got updated
    private DateTime lastResourceUpdate;

    // reference to the UI for the timer and progress bar
    private GameObject progressBar;
    /// <summary>
    /// progressSlider and progressSliderFill are set together with progressBar in InitFloaters. A
    /// non-null progressBar is what UpdateProgressSlider takes as proof that all of them exist.
    /// </summary>
    private Slider progressSlider;
    private Image progressSliderFill;

    // UI for producing resources
    private GameObject resourceFloater;
    /// <summary>
    /// This stays null for rooms that are not resource producers and for non-player ships, and
    /// UpdateResourceFloater then does nothing.
    /// </summary>
    private Image resourceFloaterImage;

    // refernece to the parent's room component
    private Room room;

    // UI for showing timer
    private TextMeshProUGUI timerText;

    // floater that signals that up- or building is possible
    private GameObject upgradeFloater;

    // shows the up- or building icon
    private GameObject upgradeIcon;

    // progress icon (shows which research is in progress)
    private Image progressIcon;

    /// <summary>
    /// TextFloater survives InitFloaters only for the tech lab and the armory. It is destroyed for
    /// every other room type, and UpdateTextFloater skips a null value.
    /// </summary>
    private GameObject textFloater;


    #endregion


    #region Public properties

    // accessor for the room component
    public Room Room
    {
        // Caches the sibling Room component on first access. Several methods read the room field
        // directly, so they depend on an earlier Room access, such as the one in Start or
        // InitFloaters, having filled it.
        get { return room ?? (room = GetComponent<Room>()); }
    }

    // if the room is selected
    public bool Selected { get; private set; }

    #endregion

    #region private Unity callbacks

    void Start()
    {
        // The AudioSource is cached here. Select, PlayBuildSound and PlayFinishSound fetch it
        // again if it is still null.
        audioSource = GetComponent<AudioSource>();
        // This is the starting point for production. UpdateResources credits the time elapsed
        // since this moment, and both sides use TitanNow, so the two times are comparable.
        lastResourceUpdate = TitanTime.TitanNow();

        if (!Room.data.buildFinished)
        {
            // Restarts the progress display for a room whose saved data says a build or upgrade is
            // still running.
            StartBuild();
        }
    }

    /// <summary>
    /// Create floaters after BuildRoom is added
    /// </summary>
    public void InitFloaters()
    {
        // Reading Room here also fills the cached room field that the rest of this method uses.
        Transform uiChild = Room.UiFloater.transform.Find("Build");
        Transform worldChild = Room.WorldFloaterBuild.transform;

        // Only player ships get floaters. For other ships both UI roots are destroyed, and every
        // UI field stays null.
        if (room.ParentShip.isPlayer)
        {
            // uprade floater
            upgradeFloater = worldChild.Find("UpgradeFloater").gameObject;

            // resource floaters
            GameObject titaniumFloater = worldChild.Find("TitaniumFloater").gameObject;
            // Each of the three resource floaters is kept only if its type matches this room and
            // is destroyed otherwise. Because roomType holds one value, at most one survives in
            // resourceFloater.
            if (room.data.roomType == RoomType.TITANIUM_FOUNDRY)
            {
                resourceFloater = titaniumFloater.gameObject;
            }
            else
            {
                Destroy(titaniumFloater.gameObject);
            }

            GameObject coinFloater = worldChild.Find("CoinFloater").gameObject;
            if (room.data.roomType == RoomType.TRADE_CENTER)
            {
                resourceFloater = coinFloater.gameObject;
            }
            else
            {
                Destroy(coinFloater.gameObject);
            }

            GameObject uraniumFloater = worldChild.Find("UraniumFloater").gameObject;
            if (room.data.roomType == RoomType.URANIUM_REACTOR)
            {
                resourceFloater = uraniumFloater.gameObject;
            }
            else
            {
                Destroy(uraniumFloater.gameObject);
            }

            // resource floater script creation
            if (resourceFloater != null)
            {
                // The floater starts hidden, and its override sprite starts cleared, so
                // UpdateResourceFloater decides later whether to show it and whether it uses the
                // full icon.
                resourceFloater.SetActive(false);
                ResourceFloater uiFloaterComponent = resourceFloater.AddComponent<ResourceFloater>();
                uiFloaterComponent.LinkedRoom = room;
                resourceFloaterImage = resourceFloater.GetComponent<Image>();
                resourceFloaterImage.overrideSprite = null;
            }

            // progress bar
            progressBar = uiChild.Find("ProgressBar").gameObject;
            // The true argument includes inactive children, so the slider is found even while the
            // progress bar is hidden.
            progressSlider = progressBar.GetComponentsInChildren<Slider>(true)[0];
            progressSliderFill = progressSlider.transform.Find("Fill Area/Fill").GetComponent<Image>();
            progressBar.SetActive(false);

            // upgrade icon
            upgradeIcon = uiChild.Find("UpgradeIcon").gameObject;
            upgradeIcon.SetActive(false);

            // progress icon
            progressIcon = uiChild.Find("Icon").GetComponent<Image>();
            progressIcon.gameObject.SetActive(false);

            // timer text
            timerText = uiChild.Find("TimerText").GetComponent<TextMeshProUGUI>();
            timerText.gameObject.SetActive(false);

            textFloater = uiChild.Find("TextFloater").gameObject;
            // The localization key is built from the room type's name converted to camel case,
            // followed by _TextFloaterText.
            if (Room.data.roomType == RoomType.TECH_LAB || Room.data.roomType == RoomType.ARMORY)
            {
                textFloater.SetActive(false);
                textFloater.transform.Find("Text").GetComponent<TextMeshProUGUI>().text =
                    LocalizationController.instance.Localize(Room.data.roomType.ToString().EnumNameToCamelCase() + "_TextFloaterText");
                textFloater.GetComponent<TextFloater>().Init(Room.data.roomType);
            }
            else
            {
                Destroy(textFloater);
            }


            // update
            UpdateProgressSlider();
            UpdateUpgradeFloater();
            UpdateTextFloater();
            if (room.data.roomType.IsResourceProduction())
            {
                UpdateResourceFloater();
            }
        }
        else
        {
            Destroy(uiChild.gameObject);
            Destroy(worldChild.gameObject);
        }
    }


    /// <summary>
    /// Set the amount of resources in the room, and remember time of updating so we can calculate produced amount after reload
    /// </summary>
    /// <param name="amount"> </param>
    public void SetResources(float amount)
    {
        // Resetting lastResourceUpdate makes the next UpdateResources credit only the time after
        // this call. The new amount is not topped up with production from before it.
        room.data.resources = amount;
        lastResourceUpdate = TitanTime.TitanNow();
    }

    #endregion


    #region TitanScript methods

    // called at specified interval
    public override void TriggerAtInterval()
    {
        // Runs before CheckBuildState, so on the tick when a build completes, the bar draws the
        // clamped full value once before the finished state hides it on the next tick.
        UpdateProgressSlider();
 
        if (room.data.roomType.IsResourceProduction())
        {
            UpdateResources();

            // Update resource ui
            UpdateResourceFloater();

        }

        // Check build state
        CheckBuildState();
    }

    #endregion


    #region private methods

    /// <summary>
    /// Update the UI for progress bar
    /// </summary>
    private void UpdateProgressSlider()
    {
        // A null progressBar means a non-player ship or that InitFloaters has not run. The other
        // UI references are set at the same time as progressBar, so they are valid once it is
        // non-null.
        if (progressBar == null)
            return;

        // show / hide progress bar & timer
        bool enable = Room.data.buildFinished == false || (Room.data.roomType == RoomType.ARMORY && PlayerDataManager.Instance.CurrentResearchType != null)
           || (Room.data.roomType.GetCategory() == RoomCategory.MODULE && BuildUi.Instance.WorldInput.Selected == this);

        // Visibility is compared before setting it, so SetActive is called only when the state
        // actually changes.
        if (progressBar.activeSelf != enable)
        {
            progressBar.SetActive(enable);
        }
        if (timerText.gameObject.activeSelf != enable)
        {
            timerText.gameObject.SetActive(enable);
        }

        // toggle up/build-icon
        if (upgradeIcon.activeSelf != !Room.data.buildFinished)
        {
            upgradeIcon.SetActive(!Room.data.buildFinished);
        }

        bool showProgressIcon = Room.data.roomType == RoomType.ARMORY
                                && PlayerDataManager.Instance.CurrentResearchType != null
                                && SceneController.Instance.CurrentScene == Scene.BUILD;

        if (progressIcon.gameObject.activeSelf != showProgressIcon)
        {
            progressIcon.gameObject.SetActive(showProgressIcon);
        }


        if (!enable) return;

        // The tiny default prevents division by zero. If no next upgrade entry exists,
        // completeTime keeps this value and any positive elapsed time clamps the progress to 1.
        float completeTime = 1e-07f, currentTime = 0f;
        bool reverseProgress = false;

        if (!Room.data.buildFinished)
        {
            // calculate build / upgrade progress
            var roomData = RoomPropertiesManager.Instance.GetRoomProperties(room.data.roomType);

            // calculate time for whole process
            if (roomData.upgradeValues.Length > room.data.upgradeLevel + 1)
            {
                // Index upgradeLevel + 1 holds the time to reach the next level. For example, at
                // level 0 the entry at index 1 gives the time for the first build.
                completeTime = roomData.upgradeValues[room.data.upgradeLevel + 1].upgradeTime;
            }
            
            DateTime now = TitanTime.TitanUtcNow();
            var spanSinceStart = now.Subtract(room.data.upgradeDate);
            // Elapsed time is the wall time since upgradeDate plus any purchased speedup. For
            // example, 300 s elapsed plus a 60 s speedup gives 360 s, which is 0.6 of a 600 s
            // upgrade and leaves ceil(240) s on the timer.
            currentTime = (float)(spanSinceStart).TotalMilliseconds / 1000 + room.data.speedupInSeconds;
        }
        else
        {
            // handle armory
            if (Room.data.roomType == RoomType.ARMORY && PlayerDataManager.Instance.CurrentResearchType != null)
            {
                ArmoryResearchType researchType = (ArmoryResearchType)PlayerDataManager.Instance.CurrentResearchType;
                progressIcon.overrideSprite =
                    ResourceLoader.Instance.Load<Sprite>("Armory/Textures/Graphic_Armory_" + researchType.ToString().EnumNameToCamelCase());

                completeTime = PlayerDataManager.Instance.CurrentResearchTime;
                // The research start date is converted to UTC so it can be subtracted from
                // TitanUtcNow.
                currentTime = (float) (TitanTime.TitanUtcNow().Subtract(PlayerDataManager.Instance.CurrentResearchStartDate.ToUniversalTime())).TotalSeconds;

                // Once the elapsed time passes the research time, the research is finished locally
                // right here and the edit panel buttons are refreshed.
                if (completeTime < currentTime)
                {
                    PlayerDataManager.Instance.FinishResearchLocal();
                    EditRoomPanel.Instance.UpdateButtons();
                }
            }

            // handle module
            if (Room.data.roomType.GetCategory() == RoomCategory.MODULE)
            {
                progressIcon.overrideSprite = BuildUi.Instance.reverseTimerIcon;
                progressIcon.gameObject.SetActive(true);

                completeTime = GameSettingsManager.Instance.GameSettings.moduleSettings.moduleDuration;
                // currentTime is the part of the module's duration already used up. For example,
                // with a 3600 s duration and 900 s until expiry, currentTime is 2700, progress is
                // 0.75, and the reversal below shows 0.25 with 900 s on the timer.
                currentTime = completeTime - (float)(Room.data.moduleData.moduleExpirationDate.ToUniversalTime().Subtract(TitanTime.TitanUtcNow()).TotalSeconds);
                reverseProgress = true;
            }
        }

        // calc & clamp progress
        float progress = currentTime / completeTime;
        // Clamping keeps the slider inside 0 to 1 when the timer is overdue or has not started.
        progress = Mathf.Clamp01(progress);
        // The normal fill sprite is set again on every call, so a bar that showed reverse progress
        // returns to the forward look.
        progressSliderFill.sprite = BuildUi.Instance.progressFillSprite;
        if (reverseProgress)
        {
            progress = 1 - progress;
            progressSliderFill.sprite = BuildUi.Instance.reverseProgressFillSprite;
        }
        
        // update slider
        progressSlider.value = progress;
        // The timer shows the remaining seconds rounded up and stays blank once progress reaches
        // 1.
        if (progress < 1)
        {
            timerText.text = Utils.FormatAsDurationDynamic(Mathf.CeilToInt(completeTime - currentTime));
        }
        else
        {
            timerText.text = string.Empty;
        }
    }
    #endregion


    #region public methods

    public void StartBuild()
    {
        // Marks the room as building. CheckBuildState then times the build against upgradeDate and
        // the upgrade entry for upgradeLevel + 1.
        Room.data.buildFinished = false;

        // show / hide progress bar & timer
        if (progressBar != null)
        {
            // These objects are shown directly so the UI appears at once. UpdateProgressSlider
            // then recomputes their visibility from the data.
            progressBar.SetActive(true);

            upgradeIcon.SetActive(true);
            timerText.gameObject.SetActive(true);
        }
        UpdateProgressSlider();
        UpdateUpgradeFloater();

        room.UpdateModel();

        // The resources panel is refreshed because a started build changes what it displays.
        ResourcesPanel.Instance.UpdateResources();
    }


    /// <summary>
    /// Update the production rooms with new resources
    /// </summary>
    private void UpdateResources()
    {
        // get values
        UpgradeValue.RoomUpgradeValue curUpgradeValue = RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.RoomUpgradeValue>(Room.data.roomType, room.data.upgradeLevel);

        // get time since last update
        DateTime now = TitanTime.TitanNow();
        // The time since the previous credit, in seconds. lastResourceUpdate advances to now
        // before the amount is added, so the same span is never counted twice.
        double timePassed = now.Subtract(lastResourceUpdate).TotalSeconds;

        // calculate resource delta
        lastResourceUpdate = now;
        float speedScaler = room.ModuleBonuses.production;
        // Production per hour is scaled to the elapsed seconds and by the module production bonus.
        // For example, 1800 s at speed 100 with a bonus of 1.5 adds 1800 × 100 / 3600 × 1.5 = 75.
        room.data.resources += (float)timePassed * curUpgradeValue.speed / 3600f * speedScaler;

        // clamp to capacity
        room.data.resources = Math.Min(curUpgradeValue.capacity, room.data.resources);
    }

    /// <summary>
    /// Plays xp-collection particles
    /// </summary>
    public void PlayXpEffect()
    {
        // XP particles only play in the build scene.
        if (SceneController.Instance.CurrentScene != Scene.BUILD) return;
        ParticleSystem prefab;
        // Rooms two cells wide use the 2X2 effect. Otherwise, rooms three cells high use the 3X3
        // effect, and any other size throws.
        if (room.data.roomType.Size().x == 2)
        {
            prefab = xpEffect2X2;
        }
        else if (room.data.roomType.Size().y == 3)
        {
            prefab = xpEffect3X3;
        }
        else
        {
            throw new TitanException("Unknown room size for room xp effect : " + room.data.roomType.Size(), TitanErrorCode.UNKNOWN);
        }

        ParticleSystem effect = Instantiate(prefab);
        effect.transform.SetParent(room.ModelContainer);
        effect.transform.localPosition = Vector3.zero;
        // The effect is parented to the room model at its origin and destroyed after one playback
        // duration.
        Destroy(effect.gameObject, effect.duration);
    }

    // check if build process is finished
    public void CheckBuildState()
    {
        // For a finished room, the only time-based events left are module expiry, module stardust
        // expiry and the armory research deadline.
        if (room.data.buildFinished)
        {
            // check for module expiration
            if (Room.data.roomType.GetCategory() == RoomCategory.MODULE && Room.ParentShip.isPlayer)
            {
                // An expired module is removed from ship data and deactivated, the ship's Rooms
                // array is cleared, corridors are rebuilt and the module's bonuses are cleared.
                // The room object is then destroyed.
                if (Room.data.moduleData.moduleExpirationDate.ToUniversalTime() < TitanTime.TitanUtcNow())
                {
                    room.gameObject.SetActive(false);
                    room.transform.SetParent(null);
                    room.ParentShip.ShipController.RemoveRoom(room.data);
                    room.ParentShip.Rooms = null;
                    if (SceneController.Instance.CurrentScene == Scene.BUILD)
                    {
                        BuildUi.Instance.WorldInput.Deselect();
                    }
                    room.ParentShip.UpdateCorridors();
                    Room.ClearModuleBonuses();
                    Destroy(room.gameObject);
                }
                else if (Room.data.moduleData.stardustExpirationDate.ToUniversalTime() < TitanTime.TitanUtcNow())
                {
                    // After stardust expiry the module bonuses are set again.
                    Room.SetModuleBonuses();
                }
            }
            else if (Room.data.roomType == RoomType.ARMORY && PlayerDataManager.Instance.CurrentResearchType.HasValue)
            {
                // The deadline is the research start converted to UTC plus the research duration
                // in seconds. Until that moment the method returns without changes.
                DateTime researchFinishDate = PlayerDataManager.Instance.CurrentResearchStartDate.ToUniversalTime()
                                                   + TimeSpan.FromSeconds(PlayerDataManager.Instance.CurrentResearchTime);
                if (researchFinishDate > TitanTime.TitanUtcNow())
                {
                    return;
                }

                PlayerDataManager.Instance.FinishResearchLocal();
                EditRoomPanel.Instance.UpdateButtons();
            }

            // A finished room has no build timer, so nothing below applies to it.
            return;
        }

        // this room is upgrading: check if it's finished
        UpgradeValue.RoomUpgradeValue upgradeValue = RoomPropertiesManager.Instance.GetRoomProperties(room.data.roomType).upgradeValues[room.data.upgradeLevel + 1];
        float totalBuildTime = upgradeValue.upgradeTime;
        // Completion is measured the same way as the bar: elapsed wall time since upgradeDate plus
        // speedupInSeconds.
        float timeSinceStart = (float)(TitanTime.TitanUtcNow().Subtract(room.data.upgradeDate).TotalMilliseconds / 1000 + room.data.speedupInSeconds);

        // not finished yet
        if (timeSinceStart < totalBuildTime)
        {
            return;
        }

        // cancel upgrade finished notification if old room finished upgrade
        if (room.data.upgradeLevel > 0)
        {
            // The notification is cancelled only when the room was already at level 1 or higher
            // before this completion, which means an upgrade finished rather than a first build.
            NotificationManager.Instance.CancelNotification(NotificationType.UPGRADE_FINISHED);
        }

        // upgrade is finished after all, update upgrade status of the room
        room.data.upgradeLevel++;

        // The analytics event receives the new level, after the increment.
        Analytics.EventRoomNormalFinish(room.data.upgradeLevel, room.data.roomType, room.data.roomId);

        // grant xp
        PlayerDataManager.Instance.WinXp(upgradeValue.xpReward);

        // show message
        if (SceneController.Instance.CurrentScene == Scene.BUILD)
        {
            room.ParentShip.BuildShip.PlayRoomDialogIfNeeded(room.data.roomType);
            PlayXpEffect();
        }
        else
        {
            // Outside the build scene a text message is shown instead of effects. Level 2 and
            // above is reported as an upgrade, and level 1 as a first build. For example,
            // finishing the build from level 0 reaches level 1 and uses the
            // Build_RoomBuildFinished text.
            if (room.data.upgradeLevel > 1)
            {
                MessageSystem.Instance.InfoMessage(string.Format(LocalizationController.instance.Localize("Build_RoomUpgradeFinished"), room.data.roomType.GetLocalizedName(), room.data.upgradeLevel));
            }
            else
            {
                MessageSystem.Instance.InfoMessage(string.Format(LocalizationController.instance.Localize("Build_RoomBuildFinished"), room.data.roomType.GetLocalizedName()));
            }

            // Outside the build scene the room is also stored on the BuildShip as the newly
            // upgraded room.
            room.ParentShip.BuildShip.NewlyUpgradedRoom = Room;
        }

        // buildFinished is set only after the level change and the messages, and before module
        // data and the UI refreshes below, so those refreshes see the room as finished.
        room.data.buildFinished = true;

        // add module data
        if (room.data.roomType.GetCategory() == RoomCategory.MODULE)
        {
            // A finished module's lifetime starts now and lasts the configured module duration,
            // which CheckBuildState later tests for expiry.
            room.data.moduleData.moduleExpirationDate = TitanTime.TitanUtcNow() + TimeSpan.FromSeconds(GameSettingsManager.Instance.GameSettings.moduleSettings.moduleDuration);
            room.SetModuleBonuses();
        }

        // check state of dependent buttons
        AllianceButtons.Instance.UpdateButtons();

        // Reacts to the new level on the ship and in the world. Running it before
        // UpdateUpgradeFloater means the floaters of all ship rooms are refreshed against the new
        // level.
        UpdateStatusAfterUpgrade();

        // play audio-clip
        PlayFinishSound();

        // might need to remove upgrade floater when room has reached its final level
        UpdateUpgradeFloater();

        // update status of upgrade button (might not be avalable due to the missing builder)
        EditRoomPanel.Instance.UpdateButtons();

        // update xp bar if player exists
        PlayerAvatar.Instance.UpdatePlayerInfos();
        MiscButtons.Instance.UpdateButtons();
        // the builder is free again
        ResourcesPanel.Instance.UpdateResources();

        // update league ranking if needed
        if (Room.data.roomType == RoomType.BRIDGE && Room.data.upgradeLevel == GameSettingsManager.Instance.GameSettings.leagueSettings.bridgeLevelRequired)
        {
            LeagueRankingWindow.Instance.SyncLeagueData();
        }
    }

    /// <summary>
    /// Update things like gameobject that are directly related to room status
    /// </summary>
    public void UpdateStatusAfterUpgrade(bool checkConsistencyWithServer = true)
    {
        // update build menu lists on main bridge level change
        if (room.data.roomType == RoomType.BRIDGE)
        {
            // A bridge level change affects the ship upgrade state, build notifications and
            // resources. An open build menu is reopened so its lists are rebuilt.
            room.ParentShip.CheckShipUpgrade();
            BuildMenu.Instance.UpdateBuildNotifications();
            ResourcesPanel.Instance.UpdateResources();

            // update build window
            if (BuildMenu.Instance.gameObject.activeSelf)
            {
                BuildMenu.Instance.Open();
            }
        }

        // update other floaters for dependent buildings
        for (int i = 0; i < room.ParentShip.Rooms.Length; i++)
        {
            room.ParentShip.Rooms[i].BuildRoom.UpdateUpgradeFloater();
        }

        // update list if a room gets updated while modifying room
        BuildUi.Instance.WorldInput.UpdateRoomInfoText();
        EditRoomPanel.Instance.UpdateButtons();

        // update model representation
        room.UpdateModel();

        // The server consistency check runs by default. Callers can pass false to skip it.
        if (checkConsistencyWithServer)
        {
            // check consistency
            room.CheckConsistencyWithServer();
        }
        
        if (room.data.roomType.IsStorage())
        {
            ResourcesPanel.Instance.UpdateResources();
        }

        // Ability and turret rooms change the ship's cannon setup, so the cannons are set up again
        // after their level changes.
        if (room.data.roomType.IsAbility() || Room.data.roomType.GetCategory() == RoomCategory.TURRET)
        {
            Room.ParentShip.SetupCanons();
        }
        UpdateTextFloater();
    }

    /// <summary>
    /// Show / hide resource floater
    /// </summary>
    public void UpdateResourceFloater()
    {
        if (resourceFloater == null)
            return;

        bool show;

        // The floater can only appear in the build scene outside scene loading, with at least 2
        // units stored, and on a finished room.
        if (SceneController.Instance.CurrentScene == Scene.BUILD && !SceneController.Instance.LoadingScene && room.data.resources >= 2f && room.data.buildFinished)
        {
            // check for full storage
            bool full;
            // The floater shows once the stored amount reaches 1% of this room type's capacity at
            // its current level. For example, with a capacity of 1000, it shows from 10 units.
            if (Room.data.roomType == RoomType.TITANIUM_FOUNDRY && room.data.resources >= 0.01f * RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.TitaniumFoundryRoomUpgradeValue>(RoomType.TITANIUM_FOUNDRY, room.data.upgradeLevel).capacity ||
                Room.data.roomType == RoomType.TRADE_CENTER && room.data.resources >= 0.01f * RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.TradeCenterRoomUpgradeValue>(RoomType.TRADE_CENTER, room.data.upgradeLevel).capacity ||
                Room.data.roomType == RoomType.URANIUM_REACTOR && room.data.resources >= 0.01f * RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.UraniumReactorRoomUpgradeValue>(RoomType.URANIUM_REACTOR, room.data.upgradeLevel).capacity)
            {
                // The full state is true when the player's total of the matching resource has
                // reached the ship's total storage capacity for that resource.
                if (Room.data.roomType == RoomType.TITANIUM_FOUNDRY && Room.ParentShip.BuildShip.GetTotalStorageCapacity(RoomType.TITANIUM_STORAGE) <= PlayerDataManager.Instance.Titanium ||
                    Room.data.roomType == RoomType.TRADE_CENTER && Room.ParentShip.BuildShip.GetTotalStorageCapacity(RoomType.VAULT) <= PlayerDataManager.Instance.Coins ||
                    Room.data.roomType == RoomType.URANIUM_REACTOR && Room.ParentShip.BuildShip.GetTotalStorageCapacity(RoomType.URANIUM_STORAGE)<= PlayerDataManager.Instance.Uranium)
                {
                    full = true;
                }
                else
                {
                    full = false;
                }

                // update full-icon
                if (full && resourceFloaterImage.sprite == resourceFloaterImage.overrideSprite)
                {
                    Sprite sprite;
                    switch (room.data.roomType)
                    {
                        case RoomType.TITANIUM_FOUNDRY:
                            sprite = titaniumFullFloater;
                            break;

                        case RoomType.URANIUM_REACTOR:
                            sprite = uraniumFullFloater;
                            break;

                        case RoomType.TRADE_CENTER:
                            sprite = coinFullFloater;
                            break;

                        default:
                            // Only the three producer types have a full icon. Any other room type
                            // reaching this point throws.
                            throw new TitanException("Unknown resource production room : " + Room.data, TitanErrorCode.UNKNOWN);
                    }
                    resourceFloaterImage.overrideSprite = sprite;
                }
                else if (!full && resourceFloaterImage.sprite != resourceFloaterImage.overrideSprite)
                {
                    resourceFloaterImage.overrideSprite = null;
                }

                show = true;
            }
            else
            {
                show = false;
            }
        }
        else
        {
            show = false;
        }

        // toggle
        if (show && !resourceFloater.activeSelf)
        {
            resourceFloater.SetActive(true);
        }
        else if (!show && resourceFloater.activeSelf)
        {
            resourceFloater.SetActive(false);
        }
    }

    public bool IsResourceFloaterActive()
    {
        return resourceFloater.activeSelf;
    }

    public void UpdateUpgradeFloater()
    {
        if (upgradeFloater == null)
            return;

        // The upgrade floater shows for non-module rooms that can be upgraded and paid for, in the
        // build scene, while at least one builder is free. For example, with 2 builders and 2 busy
        // builders it stays hidden.
        upgradeFloater.SetActive(Room.data.roomType.GetCategory() != RoomCategory.MODULE && CanUpgrade() &&
                                 SceneController.Instance.CurrentScene == Scene.BUILD &&
                                 SceneController.Instance.PlayerShip.BuildShip.BusyBuilders() < PlayerDataManager.Instance.BuilderCount);
    }

    /// <summary>
    /// Returns true only when the ship's requirements are met and the player can pay the next
    /// level's cost.
    /// </summary>
    private bool CanUpgrade()
    {
        // check requirements
        if (!RequirementsForUpgradeFulfilled())
        {
            return false;
        }

        // get this room or building type
        var roomPropertyData = RoomPropertiesManager.Instance.GetRoomProperties(Room.data.roomType);
        if (roomPropertyData == null)
        {
            throw new TitanException("No upgrade values for " + room.data.roomType, TitanErrorCode.UNKNOWN);
        }

        // the 0 level data contains info only about the build cost, the first upgrade level 0->1 is the 1-index instance, meaning
        // the cost/time effort to get from level 0->1
        var roomPropertyUpgradeData = roomPropertyData.upgradeValues;
        // For example, a room at level 2 reads the entry at index 3, which holds the cost of going
        // from level 2 to 3.
        var currentRoomPropertyData = roomPropertyUpgradeData[room.data.upgradeLevel + 1];
        return PlayerDataManager.Instance.CanPay(currentRoomPropertyData.cost);
    }

    /// <summary>
    /// Checks if the room can currently upgrade. Games Settings need to be up to date.
    /// </summary>
    /// <returns></returns>
    public bool RequirementsForUpgradeFulfilled()
    {
        // A room that is still building or upgrading is never upgradeable, whatever its level.
        if (!room.data.buildFinished)
        {
            // a room that is not built in the first place cant be upgraded, mkay? ;)
            return false;
        }

        // check requirements that are only valid for player ships
        return room.ParentShip.BuildShip.CanUpgrade(room.data.roomType, room.data.upgradeLevel + 1);
    }

    // Called when the object state gets activated
    private void OnEnable()
    {
        // Re-enabling clears the destroyed flag and rebuilds the model so it no longer shows the
        // destroyed state.
        if (Room.data.destroyed)
        {
            room.data.destroyed = false;
            room.UpdateModel();
        }

        room.UpdateAbilityIcon();
        UpdateUpgradeFloater();
        UpdateTextFloater();
    }

    /// <summary>
    /// Hides every floater and the progress UI while the room is inactive and drops its selection.
    /// Each reference is null-checked because non-player ships never create them.
    /// </summary>
    private void OnDisable()
    {
        if (resourceFloater != null)
        {
            resourceFloater.SetActive(false);
        }

        if (upgradeFloater != null)
        {
            upgradeFloater.SetActive(false);
        }

        if (progressBar != null)
        {
            progressBar.SetActive(false);
        }

        if (upgradeIcon != null)
        {
            upgradeIcon.SetActive(false);
        }

        if (timerText != null)
        {
            timerText.gameObject.SetActive(false);
        }

        if (textFloater != null)
        {
            textFloater.SetActive(false);
        }

        if (progressIcon != null)
        {
            progressIcon.gameObject.SetActive(false);
        }

        Deselect();
    }

    /// <summary>
    /// Shows / hides the floater that shows if research / other updates are possible.
    /// </summary>
    public void UpdateTextFloater()
    {
        if (textFloater == null)
        {
            return;
        }

        // The text floater is hidden outside the build scene, while the room is building, and
        // during build-room mode.
        if (SceneController.Instance.CurrentScene != Scene.BUILD || !Room.data.buildFinished || BuildUi.Instance.WorldInput.BuildRoomMode)
        {
            textFloater.SetActive(false);
            return;
        }

        switch (Room.data.roomType)
        {
            case RoomType.TECH_LAB:
                bool canResearch = false;
                // The tech lab floater shows if any module the ship does not yet have has some
                // level, index 1 or higher, that the player can pay for and whose requirement is
                // no higher than the lab's level.
                foreach (RoomType roomType in Enum.GetValues(typeof(RoomType)))
                {
                    // we only want to check modules
                    if (roomType.GetCategory() != RoomCategory.MODULE)
                    {
                        continue;
                    }
                    
                    // if the ship already got that module, a research does not make sense
                    if (Room.ParentShip.GetAllRoomsOfType(roomType).Count > 0)
                    {
                        continue;
                    }

                    UpgradeValue.RoomProperties moduleProperties = RoomPropertiesManager.Instance.GetRoomProperties(roomType);

                    // check all higher levels
                    for (int i = 1; i < moduleProperties.upgradeValues.Length; i++)
                    {
                        // can the player pay it, and does the research lab has the right research level?
                        if (PlayerDataManager.Instance.CanPay(moduleProperties.upgradeValues[i].cost)
                            && moduleProperties.upgradeValues[i].requirement <= Room.data.upgradeLevel)
                        {
                            canResearch = true;
                            break;
                        }
                    }
                    
                    // break early if we know that we can show the floater
                    if (canResearch)
                    {
                        break;
                    }
                }

                textFloater.SetActive(canResearch);
                break;

            case RoomType.ARMORY:
                textFloater.SetActive(false);

                // ignore if any research is active, but show floater if one can be started
                if (PlayerDataManager.Instance.CurrentResearchType == null)
                {
                    // The armory floater shows only when no research is running and some research
                    // type has a next level that is affordable in coins and allowed by the
                    // armory's level.
                    var armoryLevels = SceneController.Instance.PlayerShip.ShipController.ShipData.ArmoryUpgrades;
                    foreach (ArmoryResearchType researchType in ArmoryManager.GetResearchArmoryData().Keys)
                    {
                        // only ugprade those research types that got actual level ups
                        if (ArmoryManager.GetResearchArmoryData()[researchType].Length <= armoryLevels[researchType] + 1)
                        {
                            continue;
                        }

                        // get all possible armory upgrades, beginning with the next upgrade level 
                        var currentUpgrade = ArmoryManager.GetResearchArmoryData()[researchType][armoryLevels[researchType] + 1];

                        // can the player pay it, and does the armory has the right level?
                        if (currentUpgrade.coinCost <= PlayerDataManager.Instance.Coins && currentUpgrade.requiredArmoryLevel <= Room.data.upgradeLevel)
                        {
                            textFloater.SetActive(true);
                            break;
                        }
                    }
                }
                break;
        }
    }


    /// <summary>
    /// Select the room (startup animation).
    /// </summary>
    public void Select()
    {
        Selected = true;

        // The hop is skipped while a tween is running, so the height is never read in the middle
        // of a tween and the room returns to its resting height.
        if (!LeanTween.isTweening(gameObject))
        {
            // move up and down
            float heightBefore = transform.position.y;
            // The room moves 0.5 up over 0.1 s, and a second tween delayed by 0.1 s brings it back
            // to its starting height.
            LeanTween.moveY(gameObject, heightBefore + 0.5f, 0.1f).setEase(LeanTweenType.easeInOutSine);
            LeanTween.moveY(gameObject, heightBefore, 0.1f).setEase(LeanTweenType.easeInOutSine).setDelay(0.1f);
        }


        Room.ApplySelectedEffect(true);


        if (audioSource == null)
        {
            audioSource = GetComponent<AudioSource>();
        }
        // Plays the selection sound on every call, even when the hop is skipped.
        audioSource.PlayOneShot(selectionSound);
    }

    /// <summary>
    /// Deselect this room.
    /// </summary>
    public void Deselect()
    {
        Selected = false;
        Room.ApplySelectedEffect(false);
    }


    private List<GraphNode> GetFullPathTo(KeyValuePair<Room, List<GraphNode>> pair)
    {
        var nodeList = new List<GraphNode>(pair.Value);
        var targetRoom = pair.Key;

        // add node of start door position and front-door position
        IntVector2 doorPosition = room.data.GetDoorPositionInGrid();
        nodeList.Insert(0, new GraphNode(doorPosition.x, doorPosition.y, GraphNodeType.OPEN));
        IntVector2 doorFrontPosition = room.data.GetDoorFrontPositionInGrid();
        nodeList.Insert(1, new GraphNode(doorFrontPosition.x, doorFrontPosition.y, GraphNodeType.OPEN));

        // add last door position
        IntVector2 targetDoorPosition = targetRoom.data.GetDoorPositionInGrid();
        nodeList.Add(new GraphNode(targetDoorPosition.x, targetDoorPosition.y, GraphNodeType.OPEN));

        return nodeList;
    }


    public void PlayBuildSound()
    {
        if (audioSource == null)
        {
            audioSource = GetComponent<AudioSource>();
        }
        audioSource.PlayOneShot(buildSound);
    }

    public void PlayFinishSound()
    {
        if (audioSource == null)
        {
            audioSource = GetComponent<AudioSource>();
        }

        // The AudioSource is looked up first, but the finish sound plays only in the build scene.
        if (SceneController.Instance.CurrentScene != Scene.BUILD)
        {
            return;
        }

        audioSource.PlayOneShot(finishSound);
    }

    public void PlayResourceCollectionSound()
    {
        // Plays the clip that matches the room's resource. A room type that does not produce
        // resources throws.
        switch (Room.data.roomType)
        {
            case RoomType.TITANIUM_FOUNDRY:
                audioSource.PlayOneShot(titaniumCollectionSound);
                break;

            case RoomType.URANIUM_REACTOR:
                audioSource.PlayOneShot(uraniumCollectionSound);
                break;

            case RoomType.TRADE_CENTER:
                audioSource.PlayOneShot(coinCollectionSound);
                break;

            default:
                throw new TitanException("Trying to play collection sound on not production room", TitanErrorCode.UNKNOWN);
        }
    }

    public void PlaySelectionSound()
    {
        audioSource.PlayOneShot(selectionSound);
    }

    #endregion
}
