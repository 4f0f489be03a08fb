using ExtensionMethods;
using I2.Loc;
using TMPro;
using UnityEngine;

/// <summary>
/// Revive offer after a defeat or timeout, paid with gems through the confirm panel or with a video
/// ad through VideoAdPanel.
/// </summary>
public class RevivePanel : MonoBehaviour, ConfirmPremiumPanel.IConfirmPremiumListener
{
    private GameObject videoAdPanel;

    public TextMeshProUGUI costLabel;

    /// <summary>
    /// Stores the reason for the defeat screen, whether it is a defeat or a timeout.
    /// </summary>
    /// <value>The defeat reason.</value>
    public EndGameReason defeatReason { get; private set; }

    private float reviveCost;

    //Used to stay at the revive confirmation if a purchase has started
    private bool reviveConfirmationInProgress = false;

    public void ReviveClicked()
    {
        CommonUi.Instance.CloseAllOverlays();
        // This is set before the confirm panel opens. Update then reopens this overlay once no
        // purchase or ad is running and no overlay is open.
        reviveConfirmationInProgress = true;
        BuildUi.Instance.ShowConfirmPremiumPanel(LocalizationController.instance.Localize("Revive_Revive").EnumNameToCamelCase(),
            LocalizationController.instance.Localize("ConfirmPremium_Revive"), (int) reviveCost, null, this, CurrencySink.BUILD_UPGRADE_ROOM);
    }

    public void PremiumPaymentConfirmed(CurrencyBag cost)
    {
        SceneController.Instance.StartCoroutine(ReviveConfirmed());
    }

    public void PremiumPaymentCancelled()
    {
        CommonUi.Instance.SwitchOverlay(gameObject, true);
        reviveConfirmationInProgress = false;
    }

    public System.Collections.IEnumerator ReviveConfirmed(bool adWatched = false)
    {
        reviveConfirmationInProgress = false;

        ///Close revive panel
        FightUi.Instance.CloseRevivePanel();
        // Unfrozen here; a failed gem check below freezes it again and reopens the offer.
        FightController.Instance.UnfreezeScene();
        // A watched ad bypasses the gem check.
        if (PlayerDataManager.Instance.Premium >= reviveCost ||
            adWatched)
        {
            var cameraTarget = SceneController.Instance.PlayerShip.transform.position +
                           new Vector3(-2, 0f, -18);
            CameraControl.Instance.CenterOnPos(cameraTarget);

            //Animation
            SceneController.Instance.PlayerShip.PlayReviveAnimation();

            foreach (Room room in SceneController.Instance.PlayerShip.Rooms)
            {
                room.FightRoom.ShowHealthBar(false);
            }

            Time.timeScale = 1;
            // This is stored in real time, so it is unaffected by Time.timeScale.
            FightUi.Instance.reviveStartTime = Time.realtimeSinceStartup + FightUi.Instance.reviveCoolDownTime;
            // This backdates the preparation start by the phase length. With length 20 and
            // cooldown 5, the start becomes now minus 15.
            FightController.Instance.PreparationStartTime = Time.time - Properties.instance.preparationPhaseLength + FightUi.Instance.reviveCoolDownTime;

            var fightWorldInput = FightUi.Instance.gameObject.transform.Find("FightWorldInput").gameObject;
            // World input stays off during the 3 s revive wait, so taps and drags cannot reach the
            // battlefield.
            fightWorldInput.SetActive(false);

            yield return new WaitForSeconds(3f);

            ///"Revive" variables and ship
            FightController.Instance.Revive(adWatched);

            SceneController.Instance.PlayerShip.DisableHover(false);
            SceneController.Instance.EnemyShip.DisableHover(false);
            fightWorldInput.SetActive(true);

            FightUi.Instance.retreatButton.SetInteractable(true);
            FightUi.Instance.SortAbilityButtons(false);
        }
        else
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("ConfirmPremium_InsufficientGemsTitle"));
            // The offer stands: the battle stays frozen until a revive or a retreat.
            FightController.Instance.FreezeScene(0f, false);
            FightUi.Instance.ShowRevivePanel(defeatReason);
        }
    }

    /// <summary>Called when clicked on the retreat button during the revive phase.
    /// This ends the fight in defeat.
    /// </summary>
    public void RetreatClicked()
    {
        CommonUi.Instance.CloseAllOverlays();

        switch (defeatReason)
        {
            case EndGameReason.DEFEAT:
                CombatLog.Instance.Log(CombatLog.EventType.EVENT, true, "LOST");
                break;
            case EndGameReason.TIME_OUT:
                CombatLog.Instance.Log(CombatLog.EventType.EVENT, true, "TIMEOUT");
                break;
        }

        reviveConfirmationInProgress = false;

        Time.timeScale = 1f;
        SceneController.Instance.StartCoroutine(FightController.Instance.EndGame(false, defeatReason));
    }

    /// <summary>
    /// Show the revive panel and set up its variables.
    /// </summary>
    /// <param name="reason">The reason for the defeat.</param>
    public void Show(EndGameReason reason)
    {
        CommonUi.Instance.SwitchOverlay(gameObject, true);

        defeatReason = reason;
        // The cost doubles with each step of ReviveCounter: a base of 10 gives 10, 20, 40.
        reviveCost = GameSettingsManager.Instance.GetReviveBaseCost() * Mathf.Pow(2f, FightController.Instance.ReviveCounter);
        costLabel.text = reviveCost + string.Empty;
        FightUi.Instance.retreatButton.SetInteractable(false);
        CommonUi.Instance.overlayFadeOut.GetComponent<TitanButton>().SetInteractable(false);

        // The ad panel is created once and reused, and Init runs on every Show to refresh its
        // button.
        if (videoAdPanel == null)
        {
            videoAdPanel = Instantiate(CommonUi.Instance.videoAdPanelPrefab);
            videoAdPanel.transform.SetParent(transform, false);
        }
        videoAdPanel.transform.GetComponent<VideoAdPanel>().Init(AdManager.AdType.REVIVE);
        videoAdPanel.transform.localScale = Vector3.one;
    }

    //Re-enables the overlay fade out button which was disabled while the panel was shown
    internal void OnDisable()
    {
        // This undoes the disable done in Show.
        CommonUi.Instance.overlayFadeOut.GetComponent<TitanButton>().SetInteractable(true);
    }


    internal void Update()
    {
        //Check if we are still trying to confirm, but the Overlay was not reopened (e.g. if the purchase dialog is still open or a purchase was successful or unsuccessful)
        if (reviveConfirmationInProgress && !IapController.Instance.PurchaseInProgress &&
                !MonetizationManager.Instance.InProgress && !CommonUi.Instance.IsOverlayOpen())
        {
            CommonUi.Instance.SwitchOverlay(gameObject, true);

        }
    }
}
