using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Asks for the player's name at the end of the tutorial. The name is stored on the server; once
/// it is, the window closes and the tutorial is told ("Upgrade-NameEntered").
/// </summary>
public class NameEntryWindow : MonoBehaviour
{
    public InputField nameInput;

    public TitanButton okButton;

    public void Open()
    {
        nameInput.text = string.Empty;
        okButton.SetInteractable(true);
        CommonUi.Instance.SwitchOverlay(gameObject);
    }

    /// <summary>
    /// An empty name is refused with a message and the window stays open.
    /// </summary>
    public void OkClicked()
    {
        string playerName = nameInput.text == null ? string.Empty : nameInput.text.Trim();
        if (playerName.Length == 0)
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("NameEntry_Empty"));
            return;
        }
        okButton.SetInteractable(false);
        // Run on SceneController, because closing the window would stop a coroutine of its own.
        SceneController.Instance.StartCoroutine(SaveName(playerName));
    }

    private IEnumerator SaveName(string playerName)
    {
        TitanWWW request = new TitanWWW(string.Format(Properties.instance.urls.client.setPlayerName, Uri.EscapeDataString(playerName)));
        yield return CommunicationUtils.Instance.WaitForRequest(request);
        okButton.SetInteractable(true);
        if (!request.answer.isSuccess)
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Name_Entry"));
            yield break;
        }

        PlayerDataManager.Instance.PlayerName = playerName;
        if (PlayerAvatar.Instance != null)
        {
            PlayerAvatar.Instance.UpdatePlayerInfos();
        }
        CommonUi.Instance.SwitchOverlay(gameObject);
        if (TutorialController.Instance != null)
        {
            TutorialController.Instance.SecondBuild_Progress(null, "Upgrade-NameEntered");
        }
    }
}
