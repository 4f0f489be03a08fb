/*
 * Shows alliances the player can join and sends join or apply requests for them. The list is
 * filled from server responses, either suggested alliances or a name search. Init must run first
 * because it sets the static Instance, the grid container and the pooled line list that
 * UpdateAllianceList reuses. Open sets the localized labels, empties the list, shows the overlay
 * and fetches suggestions, while GetValueFromTextBox starts a search. Each request runs as a
 * coroutine that shows a message and resyncs player data on failure, and results are applied only
 * while the window's object is active.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections;
using System.Collections.Generic;
using System;
using Newtonsoft.Json;

public class JoinAllianceWindow : MonoBehaviour {

	public static JoinAllianceWindow Instance;

	/// <summary>
	/// Looked up again in Open and GetValueFromTextBox, not in Init.
	/// </summary>
	private InputField searchInput;

	public GameObject AllianceLinePrefab;

	private Transform allianceLinesContainer;

	/// <summary>
	/// Line objects created so far; they are reused by index and surplus ones are hidden, never
	/// destroyed.
	/// </summary>
	private List<GameObject> allianceLines;

	public void Init() {

		Instance = this;

		allianceLinesContainer = transform.Find("ScrollRect/Content/Grid");
		allianceLines = new List<GameObject>();
	}

	public void Open() {
		UpdateWindow();
		searchInput = transform.Find("SearchBox").GetComponent<InputField>();
		CommonUi.Instance.SwitchOverlay(gameObject, true);
		// The suggestion fetch starts only if the object is active after SwitchOverlay, and it
		// runs on SceneController.
		if (gameObject.activeSelf) SceneController.Instance.StartCoroutine(SyncSuggestedJoinAllianceData());
	}

	/// <summary>
	/// Post body for the search request, holding the trimmed search text.
	/// </summary>
	[Serializable]
	public class SearchAllianceRequest
	{
		public SearchAllianceRequest(string name)
		{
			this.name = name;
		}

		public string name;
	}

	/// <summary>
	/// Passing null to UpdateAllianceList hides every pooled line until a fetch refills the list.
	/// </summary>
	public void UpdateWindow() {
		transform.Find("AllianceListHeader/Name").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("AllianceWindow_HeaderName");
		transform.Find("AllianceListHeader/RankingPoints").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("AllianceWindow_HeaderRankingPoints");
		transform.Find("AllianceListHeader/Members").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("AllianceWindow_HeaderMembers");
		transform.Find("SearchAllianceHeader").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("AllianceWindow_SearchAllianceHeader");
		transform.Find("SearchBox/Placeholder").GetComponent<Text>().text = LocalizationController.instance.Localize("AllianceWindow_SearchAlliancePlaceholder");
		transform.Find("SearchButton/Text").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("AllianceWindow_SearchAllianceButton");
		transform.Find("SearchResultsHeader").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("AllianceWindow_SuggestedAllianceHeader");
        
		UpdateAllianceList(null);
	}

	public void UpdateAllianceList(AllianceData[] alliances) {
		int usedAllianceLines = 0;

		if (alliances != null) {
			foreach (AllianceData alliance in alliances) {
				Transform allianceLine;
				if (allianceLines.Count > usedAllianceLines) {
					allianceLine = allianceLines[usedAllianceLines].transform;
				} else {
					allianceLine = Instantiate(AllianceLinePrefab).transform;
					// SetParent keeps world position by default, so the scale is reset to one
					// afterwards.
					allianceLine.SetParent(allianceLinesContainer);
					allianceLine.localScale = Vector3.one;

					allianceLines.Add(allianceLine.gameObject);
				}
				allianceLine.gameObject.SetActive(true);

				allianceLine.Find("AllianceLevel/AllianceLevelText").GetComponent<TextMeshProUGUI>().text = alliance.level.ToString();
				allianceLine.Find("AllianceName").GetComponent<TextMeshProUGUI>().text = alliance.name;
				// Ranking points are optional; the text is cleared when they are absent.
				if (alliance.rankingPoints != null) {
					allianceLine.Find("RankingPoints/RankingPointsText").GetComponent<TextMeshProUGUI>().text = alliance.rankingPoints.Value.ToString();
				} else {
					allianceLine.Find("RankingPoints/RankingPointsText").GetComponent<TextMeshProUGUI>().text = string.Empty;
				}
				// allianceProgression is indexed directly by the alliance level.
				int maxMembers = GameSettingsManager.Instance.GameSettings.allianceSettings.allianceProgression[alliance.level].maxMembers;
				allianceLine.Find("MemberCount/MemberCountText").GetComponent<TextMeshProUGUI>().text = alliance.members.Length + "/" + maxMembers;

				var joinOrApplyButton = allianceLine.Find("JoinAllianceButton").GetComponent<TitanButton>();
				joinOrApplyButton.gameObject.SetActive(true);
				var joinOrApplyText = allianceLine.Find("JoinAllianceButton/Text").GetComponent<TextMeshProUGUI>();
				// The button is hidden for closed alliances, full ones (for example 20 members
				// with a maximum of 20), or alliances already in AllianceRequests; otherwise its
				// label follows the invite type, and any other type throws.
				if (alliance.inviteType == AllianceType.CLOSED || alliance.members.Length >= maxMembers || PlayerDataManager.Instance.AllianceRequests.Contains(alliance.allianceId)){
					joinOrApplyButton.gameObject.SetActive(false);
				} else if (alliance.inviteType == AllianceType.OPEN) {
					joinOrApplyText.text = LocalizationController.instance.Localize("AllianceWindow_JoinAllianceButton");
				} else if (alliance.inviteType == AllianceType.REQUEST_ONLY) {
					joinOrApplyText.text = LocalizationController.instance.Localize("AllianceWindow_ApplyAllianceButton");
				} else {
					throw new TitanException("Unexpected alliance invite type " + alliance.inviteType);
				}

				// The listener is rebuilt on every fill so that a reused line acts on its current
				// alliance rather than an earlier one.
				AllianceData allianceToJoin = alliance;
				joinOrApplyButton.onClick.RemoveAllListeners();
				joinOrApplyButton.onClick.AddListener(() => JoinOrApplySelectedAlliance(allianceToJoin, joinOrApplyButton.gameObject));
				// Re-enabled because a click disables it and the line may be reused.
				joinOrApplyButton.SetInteractable(true);

				usedAllianceLines++;
			}
		}

		// Hides pooled lines beyond those filled in this pass.
		for (int i = usedAllianceLines; i < allianceLines.Count; i++) {
			allianceLines[i].gameObject.SetActive(false);
		}
	}

	public void JoinOrApplySelectedAlliance(AllianceData allianceToJoin, GameObject joinOrApplyButton) {
		// The button stays disabled until the list is filled again, which blocks repeated clicks
		// while the request runs.
		joinOrApplyButton.GetComponent<TitanButton>().SetInteractable(false);
		SceneController.Instance.StartCoroutine(SyncJoiningOrApplyingAlliance(allianceToJoin));
	}
		
	public void GetValueFromTextBox() {
		searchInput = transform.Find("SearchBox").GetComponent<InputField>();
		StartCoroutine(SyncSearchAllianceData());
	}


	/// <summary>
	/// The URL depends on the invite type, and a REQUEST_ONLY alliance id goes into
	/// AllianceRequests before sending, so any later fill hides that alliance's button.
	/// </summary>
	private IEnumerator SyncJoiningOrApplyingAlliance(AllianceData allianceToJoin) {
		string url = null;
		if (allianceToJoin.inviteType == AllianceType.OPEN) {
			url = string.Format(Properties.instance.urls.client.alliance.tryJoinAlliance, allianceToJoin.allianceId);
		} else if (allianceToJoin.inviteType == AllianceType.REQUEST_ONLY) {
			PlayerDataManager.Instance.AllianceRequests.Add(allianceToJoin.allianceId);
			url = string.Format(Properties.instance.urls.client.alliance.tryToApplyForAlliance, allianceToJoin.allianceId);
		}
		if (url == null) {
			Debug.Log("URL IS NULL!!");
		}
		TitanWWW www = new TitanWWW(url);
		yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www));

		// On failure, a message is shown and player data is resynced from the server.
		if (!www.answer.isSuccess) {
			MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_JoinApply_Alliance"));
			yield return SceneController.Instance.StartCoroutine(PlayerDataManager.Instance.SyncWithServer());

			yield break;
		} 
		// Only an OPEN alliance counts as joined on success: it is stored as the player's
		// alliance, chat is reset, AllianceWindow opens if this window is shown, and the buttons
		// are refreshed.
		if (allianceToJoin.inviteType == AllianceType.OPEN) {
			PlayerDataManager.Instance.Alliance = allianceToJoin;
			AllianceButtons.Instance.ResetChat();
			if (gameObject.activeSelf) AllianceWindow.Instance.Open(true);
			AllianceButtons.Instance.UpdateButtons();
		}

	}

	/// <summary>
	/// Posts the trimmed search text and expects a JSON array of AllianceData. It runs on this
	/// component, so deactivating the object stops it.
	/// </summary>
	private IEnumerator SyncSearchAllianceData() {
		string url = Properties.instance.urls.client.alliance.getSearchSuggestedAlliances;
		SearchAllianceRequest postData = new SearchAllianceRequest(searchInput.text.Trim());
		TitanWWW www = new TitanWWW(url, postData);
		yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www));

		if (!www.answer.isSuccess) {
			MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Search_Alliance"));
			yield return SceneController.Instance.StartCoroutine(PlayerDataManager.Instance.SyncWithServer());
			yield break;
		}

		AllianceData[] searchSuggestedAllianceData = JsonConvert.DeserializeObject<AllianceData[]>(www.answer.text);
		if (gameObject.activeSelf) UpdateAllianceList(searchSuggestedAllianceData);
	}


	/// <summary>
	/// Same flow as the search, but a request without a body.
	/// </summary>
	private IEnumerator SyncSuggestedJoinAllianceData() {
		string url = Properties.instance.urls.client.alliance.getSuggestedAlliances;
		TitanWWW www = new TitanWWW(url);
		yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www));
			
		if (!www.answer.isSuccess) {
			MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Suggested_Alliance"));
			yield return SceneController.Instance.StartCoroutine(PlayerDataManager.Instance.SyncWithServer());
			yield break;
		}
	 		
		AllianceData[] suggestedAllianceData = JsonConvert.DeserializeObject<AllianceData[]>(www.answer.text);
		if (gameObject.activeSelf) UpdateAllianceList(suggestedAllianceData);
	}

	public void CreateAllianceClicked() {
		EditAllianceWindow.Instance.Open(true);
	}

	public void CloseClicked() {
		CommonUi.Instance.CloseAllOverlays();
	}
}
