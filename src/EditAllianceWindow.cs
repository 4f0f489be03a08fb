using System;
using System.Collections;
using ExtensionMethods;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Creates a new alliance or edits the player's own: its name, description, language, entry rule
/// and logo.
/// </summary>
public class EditAllianceWindow : MonoBehaviour
{
    public static EditAllianceWindow Instance { get; private set; }

    /// <summary>
    /// The languages an alliance can name, in the order the language button steps through them.
    /// </summary>
    public static readonly string[] Languages = { "en", "de", "fr", "es", "it", "ru" };

    public InputField nameInput;

    public InputField descriptionInput;

    public TextMeshProUGUI languageText;

    public TextMeshProUGUI typeText;

    /// <summary>
    /// The logo preview, with children Background1, Background2, Symbol and Frame.
    /// </summary>
    public Transform logo;

    /// <summary>
    /// How many logo symbols there are to step through.
    /// </summary>
    public int symbolCount = 10;

    /// <summary>
    /// True while the window makes a new alliance, false while it edits the player's own.
    /// </summary>
    public bool Creating { get; private set; }

    // The alliance as the window shows it; sent on save.
    private AllianceData edited;

    private void Awake()
    {
        Instance = this;
    }

    public void Open(bool create)
    {
        Creating = create;
        AllianceData alliance = PlayerDataManager.Instance.Alliance;
        edited = create || alliance == null
            ? new AllianceData { language = Languages[0], inviteType = AllianceType.OPEN, level = 1, logoColor2 = 1 }
            : JsonConvert.DeserializeObject<AllianceData>(JsonConvert.SerializeObject(alliance));
        nameInput.text = create || alliance == null ? string.Empty : alliance.name;
        descriptionInput.text = create || alliance == null ? string.Empty : alliance.description;
        UpdateWindow();
        if (!gameObject.activeSelf)
        {
            CommonUi.Instance.SwitchOverlay(gameObject, true);
        }
    }

    private void UpdateWindow()
    {
        languageText.text = LocalizationController.instance.Localize("Language_" + edited.language);
        typeText.text = LocalizationController.instance.Localize("EditAlliance_InviteType_" + Utils.EnumNameToCamelCase(edited.inviteType.ToString()));
        edited.FillCompleteIcon(logo);
    }

    public void NextLanguageClicked()
    {
        edited.language = Languages[(Array.IndexOf(Languages, edited.language) + 1) % Languages.Length];
        UpdateWindow();
    }

    /// <summary>
    /// Steps OPEN, REQUEST_ONLY, CLOSED.
    /// </summary>
    public void NextTypeClicked()
    {
        edited.inviteType = (AllianceType)(((int)edited.inviteType + 1) % 3);
        UpdateWindow();
    }

    public void NextSymbolClicked()
    {
        edited.logoSymbol = (edited.logoSymbol + 1) % symbolCount;
        UpdateWindow();
    }

    public void NextColor1Clicked()
    {
        edited.logoColor1 = NextColor(edited.logoColor1);
        UpdateWindow();
    }

    public void NextColor2Clicked()
    {
        edited.logoColor2 = NextColor(edited.logoColor2);
        UpdateWindow();
    }

    /// <summary>
    /// Turns the two background halves by 45 degrees.
    /// </summary>
    public void NextPatternClicked()
    {
        edited.logoPattern = (edited.logoPattern + 45) % 360;
        UpdateWindow();
    }

    private static int NextColor(int color)
    {
        return (color + 1) % GameSettingsManager.Instance.GameSettings.allianceSettings.logoColors.Count;
    }

    /// <summary>
    /// Sends the new or changed alliance to the server. An alliance needs a name.
    /// </summary>
    public void SaveClicked()
    {
        edited.name = nameInput.text.Trim();
        edited.description = descriptionInput.text.Trim();
        if (edited.name.Length == 0)
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("EditAlliance_NameMissing"));
            return;
        }
        SceneController.Instance.StartCoroutine(SaveAlliance(edited, Creating));
    }

    public void CloseClicked()
    {
        if (!Creating && PlayerDataManager.Instance.Alliance != null)
        {
            AllianceWindow.Instance.Open(false);
        }
        else
        {
            CommonUi.Instance.CloseAllOverlays();
        }
    }

    /// <summary>
    /// The server answers the alliance as it stands now; it becomes the player's alliance.
    /// </summary>
    private IEnumerator SaveAlliance(AllianceData alliance, bool create)
    {
        string url = create ? Properties.instance.urls.client.alliance.createAlliance : Properties.instance.urls.client.alliance.editAlliance;
        TitanWWW www = new TitanWWW(url, alliance);
        yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www));

        if (!www.answer.isSuccess)
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize(create ? "MsgSystem_Fail_Create_Alliance" : "MsgSystem_Fail_Edit_Alliance"));
            yield return SceneController.Instance.StartCoroutine(PlayerDataManager.Instance.SyncWithServer());
            yield break;
        }

        PlayerDataManager.Instance.Alliance = JsonConvert.DeserializeObject<AllianceData>(www.answer.text, CommunicationUtils.converters);
        if (create)
        {
            PlayerDataManager.Instance.AllianceRequests.Clear();
            AllianceButtons.Instance.ResetChat();
        }
        AllianceButtons.Instance.UpdateButtons();
        // The alliance window takes the place of this one and of the windows it was opened over.
        CommonUi.Instance.CloseAllOverlays();
        AllianceWindow.Instance.Open(create);
    }
}
