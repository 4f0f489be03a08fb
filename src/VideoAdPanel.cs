/*
 * Drives the watch-an-ad offer shown inside the revive panel, the only ad type it accepts being
 * REVIVE. Init stores the type and refreshes the button, which is enabled only once the player's
 * revive cooldown has passed and an ad is available. A click hands the ad to AdManager with
 * AdFinishedRevive as callback. On success the revive runs through the revive panel's
 * ReviveConfirmed with the gem check bypassed; on failure the panel is rebuilt and the player is
 * told.
 */
using System;
using System.Collections;
using ExtensionMethods;
using TMPro;
using UnityEngine;

public class VideoAdPanel : MonoBehaviour
{
    public Vector3 revivePanelPositioning;
    private AdManager.AdType adType;
    /// <summary>
    /// Set only by Init; WatchAdClicked throws if it is still false.
    /// </summary>
    private bool Initialized = false;
    public void Init(AdManager.AdType type)
    {
        adType = type;

        // After a revive this fight the button is left as it was, but the panel still counts as
        // initialized.
        if (!FightController.Instance.alreadyRevivedThisFight)
        {
            UpdateWatchAdButton();
        }

        Initialized = true;
    }

    private void UpdateWatchAdButton()
    {
        if (adType == AdManager.AdType.REVIVE)
        {
            RectTransform rect = (RectTransform) transform;

            rect.anchoredPosition3D = revivePanelPositioning;            
            transform.Find("Container/Text").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("VideoAds_Revive");

            // Both times are compared in UTC, so the player's time zone cannot shift the cooldown.
            if (PlayerDataManager.Instance.ReviveAvailableAt.ToUniversalTime() < TitanTime.TitanUtcNow())
            {
                transform.Find("Container/Button/CostLabel").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("VideoAds_WatchAd");
                transform.Find("Container/Button").GetComponent<TitanButton>().SetInteractable(AdManager.Instance.VideoAdAvailable());
            }
            else
            {
                transform.Find("Container/Button").GetComponent<TitanButton>().SetInteractable(false);
                TimeSpan duration = PlayerDataManager.Instance.ReviveAvailableAt.ToUniversalTime().Subtract(TitanTime.TitanUtcNow());
                // The remaining time is truncated to whole seconds, so 90.7 seconds left is passed
                // to the formatter as 90.
                transform.Find("Container/Button/CostLabel").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("VideoAds_In") + " " + ((int) duration.TotalSeconds).FormatAsDurationStatic();
            }
        }
        else
        {
            throw new TitanException("VideoPanel initialized with unsupported ad type: " + this.adType, TitanErrorCode.UNKNOWN);
        }
    }

	public void WatchAdClicked()
    {
        // If the panel is initialized but no ad is available, the click does nothing.
        if (AdManager.Instance.VideoAdAvailable() && Initialized)
        {
            if (adType == AdManager.AdType.REVIVE)
            {
                AdManager.Instance.ShowVideoAd(AdManager.AdType.REVIVE, AdFinishedRevive);
            }
            else
            {
                throw new TitanException("VideoPanel initialized with unsupported ad type: " + this.adType, TitanErrorCode.UNKNOWN);
            }
        }
        else if(!Initialized)
        {
            throw new Exception(" Video ad panel not initialized and trying to watch an ad! ");
        }
    }    

    public void AdFinishedRevive(bool adSuccessful)
    {
        // Runs on SceneController, so the coroutine is not stopped when this panel's object is
        // deactivated by the overlay switch.
        SceneController.Instance.StartCoroutine(AdFinishedReviveInternal(adSuccessful));
    }

    private IEnumerator AdFinishedReviveInternal(bool adSuccessful)
    {
        if (adSuccessful)
        {
            transform.Find("Container/Button").GetComponent<TitanButton>().SetInteractable(false);
            CommonUi.Instance.SwitchOverlay(transform.parent.gameObject);
            
            // Passing true makes ReviveConfirmed revive even when gems are short of the cost.
            SceneController.Instance.StartCoroutine(FightUi.Instance.revivePanel.ReviveConfirmed(true));
            yield return new WaitForSeconds(30);     
            yield return SceneController.Instance.StartCoroutine(PlayerDataManager.Instance.SyncWithServer(false, false));
        }
        else
        {
            yield return SceneController.Instance.StartCoroutine(PlayerDataManager.Instance.SyncWithServer(false, false));    
            UpdateWatchAdButton();
            FightUi.Instance.revivePanel.gameObject.SetActive(false);
            // Deactivating first and then calling Show reopens the revive panel, which recomputes
            // the cost and re-inits this panel.
            FightUi.Instance.revivePanel.Show(FightUi.Instance.revivePanel.defeatReason);
            
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("VideoAds_FailedToCompleteAd"));
            throw new TitanException("VideoAD for revive was watched but returned unsuccsessful", TitanErrorCode.UNKNOWN);
        }
    }
}
