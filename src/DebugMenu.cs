/*
 * Debug panel whose public methods are wired to buttons and toggles, each reaching into a
 * singleton such as PlayerDataManager, SceneController or FacebookManager to change player data,
 * hide parts of the scene or call admin endpoints. The toggles that hide all renderers, rooms or
 * texts cache what they find when switched off and reuse that cache when switched back on, so each
 * needs an off call before its on call. Several actions that rewrite saved prefs or the server
 * address end with Application.Quit. Admin actions format a URL with the player's Uuid and wait on
 * the request before reading its answer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;

public class DebugMenu : MonoBehaviour
{
	public GameObject uiFloaters;
 	public GameObject worldFloaters;
 	public Transform fbFriendsMenu;
 	/// <summary>
 	/// Static, so it can be read without a menu reference; flipped by ToggleFailAllPurchases.
 	/// </summary>
 	public static bool failAllPurchases = false;
 	
	/// <summary>
	/// Refreshes the Facebook info label each time the menu opens; the app ID is tagged LIVE when
	/// it equals the literal compared here and DEV otherwise.
	/// </summary>
	public void OnEnable() {
		var fbInfo = transform.Find("FacebookID").GetComponent<TextMeshProUGUI>();
		fbInfo.text = string.Format("Facebook App ID: {0} ({1})\nFacebook User ID: {2}", 
			FacebookManager.Instance.facebookAppId, 
			FacebookManager.Instance.facebookAppId == "YOUR_FACEBOOK_APP_ID" ? "LIVE" : "DEV",
			FacebookManager.Instance.facebookUserID);
	}

	/// <summary>
	/// Wipes every PlayerPrefs key, resets the ship and player data through their debug methods,
	/// then quits the application.
	/// </summary>
	public void SetupTutorialClicked ()
	{
		PlayerPrefs.DeleteAll();
		SceneController.Instance.PlayerShip.DebugSetToTutorialState();
		PlayerDataManager.Instance.DebugSetToDefault();
		Application.Quit();
	}

	public void FinishTutorialClicked ()
	{
		PlayerDataManager.Instance.SetTutorialStage(TutorialController.TutorialState.DONE);
		Application.Quit();
	}

	public void GiveResourcesClicked ()
	{
		PlayerDataManager.Instance.DebugGiveResources();
		CommonUi.Instance.CloseAllOverlays();
		gameObject.SetActive(false);
	}

	public void ClearShipClicked ()
	{
		SceneController.Instance.PlayerShip.Clear();
		SceneController.Instance.PlayerShip.SaveNetwork();
		// UpdateBuildNotifications is invoked by name after 0.2 seconds instead of being called
		// directly.
		BuildMenu.Instance.Invoke("UpdateBuildNotifications", 0.2f);
		CommonUi.Instance.CloseAllOverlays();
		gameObject.SetActive(false);
	}

    /// <summary>
    /// Filled by the Set* toggles below when switching off and reused when switching back on, so
    /// the same objects are restored; an on call before any off call finds these arrays unset.
    /// </summary>
    private Renderer[] renderers;
    private Room[] rooms;
    private TextMeshProUGUI[] texts;

	public void SetRenderers(bool setEnabled)
	{
		if(!setEnabled)
		{
			renderers = FindObjectsOfType<Renderer>();
		}
		for (int i = 0; i < renderers.Length; i++)
		{
			renderers[i].enabled = setEnabled;
		}
	}

	public void SetRooms(bool setEnabled)
	{
		if(!setEnabled)
		{
			rooms = FindObjectsOfType<Room>();
		}
		for (int i = 0; i < rooms.Length; i++)
		{
			rooms[i].RoomModel.SetActive(setEnabled);
		}
	}

	public void SetTexts(bool setEnabled)
	{
		if(!setEnabled)
		{
			texts = FindObjectsOfType<TextMeshProUGUI>();
		}
		for (int i = 0; i < texts.Length; i++)
		{
			// Any text whose object name contains FPS stays visible, so the frame counter keeps
			// showing.
			if(texts[i].name.Contains("FPS"))
			{
				continue;
			}
			texts[i].enabled = setEnabled;
		}
	}

	public void SetUiFloaters(bool setEnabled)
	{
		uiFloaters.SetActive(setEnabled);
	}

	public void SetWorldFloaters(bool setEnabled)
	{
		worldFloaters.SetActive(setEnabled);
	}

	public void SetSceneContainer(bool setEnabled)
	{
		SceneController.Instance.SceneContainer.SetActive(setEnabled);
	}

	public void SetShipModel(bool setEnabled)
	{
		SceneController.Instance.PlayerShip.model.SetActive(setEnabled);
	}
	
	public void SetCorridors(bool setEnabled)
	{
		SceneController.Instance.PlayerShip.CorridorContainer.SetActive(setEnabled);

		// In a fight the opposing ship's corridors are toggled as well.
		if (SceneController.Instance.CurrentScene == Scene.FIGHT)
		{
			SceneController.Instance.PlayerShip.otherShip.CorridorContainer.SetActive(setEnabled);
		}
	}

	public void SetFpsPanel(bool setEnabled)
	{
		transform.parent.Find("FpsPanel").gameObject.SetActive(setEnabled);
	}

	public void SetUi(bool setEnabled)
	{
		CommonUi.Instance.gameObject.SetActive(setEnabled);
		CommonUi.Instance.worldFloaterContainer.gameObject.SetActive(setEnabled);
	}
	
	public void SetAbilityIcons(bool setEnabled)
	{
		foreach (Room room in SceneController.Instance.PlayerShip.Rooms)
		{
			if (room.Icon != null)
				room.Icon.gameObject.SetActive(setEnabled);
		}
	}

	public void DowngradePlayerLevelClicked()
	{
		// Level moves by one per click; this method checks no bounds before passing the new value
		// on.
		PlayerDataManager.Instance.DebugSetPlayerLevel(PlayerDataManager.Instance.Level - 1);
	}

	public void UpgradePlayerLevelClicked()
	{
		PlayerDataManager.Instance.DebugSetPlayerLevel(PlayerDataManager.Instance.Level + 1);
	}

	public void DowngradePlayerScoreClicked()
	{
		PlayerDataManager.Instance.DebugSetPlayerScore(PlayerDataManager.Instance.Score - 1);
	}

	public void UpgradePlayerScoreClicked()
	{
		PlayerDataManager.Instance.DebugSetPlayerScore(PlayerDataManager.Instance.Score + 1);
	}

	public void GivePremiumCurrencyClicked()
	{
		PlayerDataManager.Instance.DebugGivePremiumCurrency();
		CommonUi.Instance.CloseAllOverlays();
		gameObject.SetActive(false);
	}

	public void DeleteSelectedClicked()
	{
		// Acts only on the room currently selected in the build view; with nothing selected it
		// just logs a warning. The menu closes either way.
		if (BuildUi.Instance.WorldInput.Selected != null)
		{
			SceneController.Instance.PlayerShip.DebugRemoveRoom(BuildUi.Instance.WorldInput.Selected.Room);
			SceneController.Instance.PlayerShip.SaveNetwork();
		}
		else
		{
			Debug.LogWarning("No room selected");
		}
		gameObject.SetActive(false);
	}

	public void DowngradeSelectedClicked()
	{
		if (BuildUi.Instance.WorldInput.Selected != null)
		{
			// Lowers the upgrade level in place with no lower bound check here, then saves the
			// ship.
			BuildUi.Instance.WorldInput.Selected.Room.data.upgradeLevel--;
			SceneController.Instance.PlayerShip.SaveNetwork();
		}
		else
		{
			Debug.LogWarning("No room selected");
		}
		gameObject.SetActive(false);
	}

	/// <summary>
	/// Builds every allowed room type and raises rooms to their highest allowed upgrade, then saves
	/// once and quits.
	/// </summary>
	public void MaxShip()
	{
		var success = true;
		var ship = SceneController.Instance.PlayerShip;
		// Each type outside the MODULE category is built repeatedly until CanBuild refuses it.
		foreach (RoomType type in Enum.GetValues(typeof(RoomType)))
		{
			if (type.GetCategory() == RoomCategory.MODULE) continue;
			while (ship.ShipController.CanBuild(type))
			{
				var roomData = ship.ShipController.NewRoomData(type);
				var room = ship.BuildNewRoom(roomData);
				// If a new room does not fit, it is destroyed, its data is removed from the
				// controller, the ship's Rooms is set to null and both loops stop; the upgrade
				// pass below still runs on whatever ship.Rooms then returns.
				if (!ship.FitRoomInShip(room, true))
				{
					DestroyImmediate(room.gameObject);
					room.ParentShip.ShipController.RemoveRoom(roomData);
					room.ParentShip.Rooms = null;
					success = false;
					break;
				}
				
			}
			if (!success) break;
		}

		var rooms = ship.Rooms;
		// The bridge is skipped; every other room climbs one level at a time while CanUpgrade
		// allows the next level at the player's current level, e.g. a room at 3 checks 4, then 5,
		// until refused.
		for (var i = 0; i < rooms.Length; i++)
		{
			if (rooms[i].data.roomType == RoomType.BRIDGE) continue;
			while (ship.ShipController.CanUpgrade(rooms[i].data.roomType, rooms[i].data.upgradeLevel + 1,
				PlayerDataManager.Instance.Level))
			{
				rooms[i].data.upgradeLevel++;
			}

			// Each room is marked finished and not destroyed before the single SaveNetwork call.
			rooms[i].data.buildFinished = true;
			rooms[i].data.destroyed = false;
		}

		ship.SaveNetwork();
		Application.Quit();
	}
	
	public void ResetAchievementFullClicked()
	{
		PlayerDataManager.Instance.DebugResetAchievementFull();
	}

	public void ResetAchivementsCollectClicked()
	{
		PlayerDataManager.Instance.DebugResetAchievementCollection();
	}
	
	public void GooglePlaySignInClicked()
	{
	}

	public void GameCenterSignInClicked()
	{
		// Only logs the outcome of Game Center authentication; nothing else is done with the
		// result.
		Social.localUser.Authenticate((bool success) => {
			if(success)
			{
				Debug.Log ("Game Center Login Successful - user " + Social.localUser.userName + " (id " + Social.localUser.id +")");
			}
			else
			{
				Debug.Log("Game Center Login Failed");
			}
		});
	}

	public void CancelNotificationClicked()
	{
	}

	public void FireNotificationClicked()
	{
		// Schedules a test notification ten seconds after the current TitanTime.
		NotificationManager.Instance.FireNotification("test message", "test title", TitanTime.TitanNow().AddSeconds(10.0), NotificationType.STORAGE_FULL, false, false);
	}

	public void TriggerReconquerClicked()
	{
		// Admin URL template filled with the player's Uuid; the answer is read only after
		// WaitForAdminRequest returns.
		string url = string.Format(Properties.instance.urls.admin.triggerReconquering, PlayerDataManager.Instance.Uuid); 
		var request = new TitanWWW(url);
		CommunicationUtils.WaitForAdminRequest(request);

		if(request.answer.isSuccess)
		{
			Debug.Log("Trigger stats : " + request.answer.text);
		}
		else
		{
			Debug.LogError("Trigger failed");
		}
	}

	public void SendLogClicked()
	{
		SceneController.Instance.SendLogsByMail();
	}

	public void ClearServerClicked()
	{
		// Removes both the forced server address and the stored player ID, then quits.
		PlayerPrefs.DeleteKey("FORCE_SERVER_ADDRESS");
		PlayerPrefs.DeleteKey("PLAYER_ID");
		Application.Quit();
	}

	public void ForceStableClicked()
	{
		// Each Force method pins a server address in PlayerPrefs, drops the stored player ID and
		// quits.
		PlayerPrefs.SetString("FORCE_SERVER_ADDRESS", "https://titan.ralvonor.example");
		PlayerPrefs.DeleteKey("PLAYER_ID");
		Application.Quit();
	}

	public void ForceDevClicked()
	{
		PlayerPrefs.SetString("FORCE_SERVER_ADDRESS", "https://titandev.ralvonor.example");
		PlayerPrefs.DeleteKey("PLAYER_ID");
		Application.Quit();
	}

	public void ForceEdgeClicked()
	{
		PlayerPrefs.SetString("FORCE_SERVER_ADDRESS", "https://titanedge.ralvonor.example");
		PlayerPrefs.DeleteKey("PLAYER_ID");
		Application.Quit();
	}

	public void UpdateCorridorsClicked()
	{
		// Marks the corridor pathfinder for update before asking the ship to rebuild its
		// corridors.
		SceneController.Instance.PlayerShip.CorridorPathfinder.MustUpdate();
		SceneController.Instance.PlayerShip.UpdateCorridors(false);
	}

	public void HideAllUiClicked()
	{
		CommonUi.Instance.gameObject.SetActive(false);
		transform.parent.gameObject.SetActive(false);
		// The restore coroutine runs on SceneController because this menu's parent has just been
		// deactivated, and Unity does not run coroutines on an inactive object.
		SceneController.Instance.StartCoroutine(EnableAllUi());
	}

	private IEnumerator EnableAllUi()
	{
		// After five seconds the common UI and this menu's parent are shown again.
		yield return new WaitForSeconds(5.0f);
		CommonUi.Instance.gameObject.SetActive(true);
		transform.parent.gameObject.SetActive(true);
	}

	public void DebugRooms()
	{
		BuildMenu.Instance.DebugRooms = !BuildMenu.Instance.DebugRooms;
	}

	public void GoToAppStoreClicked()
	{
		SceneController.Instance.ReloadApplication();
	}

	public void ToggleFailAllPurchases()
	{
		DebugMenu.failAllPurchases = !DebugMenu.failAllPurchases;
		// The label is found by a fixed child path, so renaming that button hierarchy breaks the
		// lookup.
		transform.Find("ButtonContainer/TogglePurchaseFail/Text").GetComponent<TextMeshProUGUI>().text = "Fail All Purchases (" + (failAllPurchases ? "on" : "off") + ")";
	}

	public void AddRandomHero()
	{
		string url = string.Format(Properties.instance.urls.admin.addRandomHero, PlayerDataManager.Instance.Uuid);
		var request = new TitanWWW(url);
		CommunicationUtils.WaitForAdminRequest(request);	
		if(request.answer.isSuccess)
		{
			// The returned hero is deserialized only to log it; the hero inventory is then
			// resynced.
			var hero = JsonConvert.DeserializeObject<Hero.HeroData>(request.answer.text);
			Debug.Log("Hero received : \n" + JsonConvert.SerializeObject(hero));
			HeroSelectionLine.Instance.SyncHeroInventory(0.0f);
		}
		else
		{
			Debug.LogError("Trigger failed");
		}
	}

	public void ResetFusionTuto()
	{
		string url = string.Format(Properties.instance.urls.admin.resetFusionTuto, PlayerDataManager.Instance.Uuid);
		TitanWWW request = new TitanWWW(url);
		CommunicationUtils.WaitForAdminRequest(request);
		Debug.Log("RESET FUSION TUTO SUCCESS : " + request.answer.isSuccess);
		// The local flag is cleared whether or not the server call succeeded.
		PlayerDataManager.Instance.FusionTutorialDone = false;
	}

	public void ResetEvolutionTuto()
	{
		string url = string.Format(Properties.instance.urls.admin.resetEvolutionTuto, PlayerDataManager.Instance.Uuid);
		TitanWWW request = new TitanWWW(url);
		CommunicationUtils.WaitForAdminRequest(request);
		Debug.Log("RESET EVOLUTION TUTO SUCCESS : " + request.answer.isSuccess);
		PlayerDataManager.Instance.EvolutionTutorialDone = false;
	}

	public void GetAllHeroes()
	{
		string url = string.Format(Properties.instance.urls.admin.addAllHeroes, PlayerDataManager.Instance.Uuid);
		TitanWWW request = new TitanWWW(url);
		CommunicationUtils.WaitForAdminRequest(request);
		Debug.Log("Get all Heroes SUCCESS : " + request.answer.isSuccess);
		HeroSelectionLine.Instance.SyncHeroInventory(0.0f);
	}

	/// <summary>
	/// Running multiplier applied to every room's upgrade speeds; starts at 1.
	/// </summary>
	private float cooldownFactor = 1.0f;
	/// <summary>
	/// Steps the factor by 0.2 and rescales speeds relative to the previous factor: from 1.0, speed
	/// becomes speed / 1.0 * 1.2. Once the factor has reached 4 or more it wraps to 0.2, so speed
	/// becomes speed / factor * 0.2.
	/// </summary>
	public void ChangeCooldowns()
	{
		float factor = cooldownFactor;
		if (cooldownFactor >= 4f)
			cooldownFactor = 0.0f;
		cooldownFactor += 0.2f;
		foreach (RoomType id in Enum.GetValues(typeof(RoomType)))
		{
			var properties = RoomPropertiesManager.Instance.GetRoomProperties(id);
			foreach (var value in properties.upgradeValues)
			{
				value.speed = value.speed / factor * cooldownFactor;
			}
		}
		// The label shows the new factor rounded to one decimal.
		transform.Find("ButtonContainer/CooldownFactor/Text").GetComponent<TextMeshProUGUI>().text = "Cooldown factor " + Math.Round(cooldownFactor, 1);
	}

	public void ClearPlayerPrefs()
	{
		PlayerPrefs.DeleteAll ();
	}

	public void ClearAssetBundles()
	{
		// Clears Unity's asset bundle cache, then reloads the application.
		Caching.CleanCache();
		SceneController.Instance.ReloadApplication();
	}
	
	public void SetPlayerId()
	{
		// The player ID is taken from the input field; the stored Facebook, Kongregate and vendor
		// IDs are removed before the reload.
		PlayerPrefs.SetString("PLAYER_ID", transform.Find("ButtonContainer/PlayerId").GetComponent<UnityEngine.UI.InputField>().text);
		PlayerPrefs.DeleteKey("PLAYER_PREFS_KEY_FACEBOOK_ID");
		PlayerPrefs.DeleteKey("kongregate_user_id");
		PlayerPrefs.DeleteKey("VENDOR_ID");
		SceneController.Instance.ReloadApplication();
	}
	
	public void LoginToFacebook()
	{
		FacebookManager.Instance.LoginToFB(()=>{});
		gameObject.SetActive(false);
	}

	public void LogoutFacebook()
	{
		if(FacebookManager.Instance.isLoggedIn)
		{
			FacebookManager.Instance.Logout();
		}
	}

	public void ShowFriendsList()
	{
		FacebookManager.Instance.GetFriendsListWithInstalledApp((result) =>
		{
			fbFriendsMenu.gameObject.SetActive(true);
                
			var container = fbFriendsMenu.Find("ButtonContainer");
                
			// Fills the existing child rows in order; rows are not created here, so the container
			// needs at least as many children as friends returned.
			for (var i=0 ; i<result.Count ; ++i)
			{
				container.GetChild(i).Find("Name").GetComponent<TextMeshProUGUI>().text = result[i].friendName;
				FacebookManager.Instance.SetFriendsPicture(result[i], container.GetChild(i).Find("Picture").GetComponent<UnityEngine.UI.RawImage>());
			}
		}, true);
	}

	public void ShowInviteFriendsDialog()
	{
		FacebookManager.Instance.InviteFriends();
	}

	public void CloseFriendsList()
	{
		fbFriendsMenu.gameObject.SetActive(false);
	}

	public void OpenKongregateWindow()
	{
		KongregateManager.Instance.OpenKongregateWindow();
	}

	public void ShowGoogleAcheivementPanel()
	{
		GooglePlayManager.Instance.ShowAchievementPanel();
	}

	public void ShowSocialHelpWindow()
	{
		KongregateManager.Instance.TriggerMessageEvent();
	}
	
	public void ShowVideoAd()
	{
		AdManager.Instance.ShowVideoAd(AdManager.AdType.DEBUG);
	}

	public void ValidateVideoAd()
	{
		AdManager.Instance.ValidateVideoAdIntegration();
	}
	
	public void SetRandomSkin()
	{
	}

	public void ResetSkin()
	{
		SceneController.Instance.PlayerShip.ResetShipSkin();
	}

	public void ClearUnconfirmedPurchases()
	{
		IapController.Instance.DebugConsumeAllPurchases();
	}
}
