using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// The UI of the expedition view: the stage floaters over the map, their sprites, the reset button
/// and the treasure chest model that opens after a fight.
/// </summary>
public class ExpeditionUi : MonoBehaviour
{
    public static ExpeditionUi Instance { get; private set; }

    /// <summary>
    /// Holds the stage and treasure floaters; AddOverlay moves them here.
    /// </summary>
    public Transform floaterContainer;

    public RectTransform locationFloaterPrefab;

    public GameObject expeditionRoomTypeModifierPrefab;

    public int floaterScaleMin;

    public int floaterScaleMax;

    public Sprite locationSpriteEnemy;

    public Sprite locationSpriteConquered;

    public Sprite VictoryFloater;

    public Sprite basicChestClosed;

    public Sprite basicChestOpen;

    public Sprite premiumChestClosed;

    public Sprite premiumChestOpen;

    public TitanButton resetButton;

    public GameObject treasureModelContainerPrefab;

    /// <summary>
    /// The chest model shown in front of the camera; made from treasureModelContainerPrefab when
    /// first needed.
    /// </summary>
    public GameObject treasureModelContainer;

    public Material standardChestRef;

    /// <summary>
    /// The chest's bottom inside the model ("TreasureChests/Bottom").
    /// </summary>
    public GameObject treasureModelBottom
    {
        get { return treasureModelContainer.transform.Find("TreasureChests/Bottom").gameObject; }
    }

    /// <summary>
    /// The chest's lid inside the model ("TreasureChests/Lid").
    /// </summary>
    public GameObject treasureModelLid
    {
        get { return treasureModelContainer.transform.Find("TreasureChests/Lid").gameObject; }
    }

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// Puts a stage floater into the floater container.
    /// </summary>
    public void AddOverlay(GameObject floater)
    {
        floater.transform.SetParent(floaterContainer, false);
    }

    /// <summary>
    /// Shows each stage and treasure as done, current or ahead, from the expedition's state.
    /// </summary>
    public void UpdateUI()
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Plays the tier's entry dialogue once: its "_SEEN" flag is set when it plays, and a reset of
    /// the expedition clears it.
    /// </summary>
    public void PlayEntryDialogueIfNecessary()
    {
        string expeditionId = SceneController.Instance.CurrentExpeditionId;
        int tier = PlayerDataManager.Instance.MapState.multiExpeditionState[expeditionId].tier;
        string entryLocaKey = $"ExpeditionDynamicDialogue_{expeditionId}_T{tier}_Entry";
        if (!DialogController.Instance.Exists(entryLocaKey) || PlayerPrefs.GetInt(entryLocaKey + "_SEEN", 0) != 0)
        {
            return;
        }
        PlayerPrefs.SetInt(entryLocaKey + "_SEEN", 1);
        PlayerPrefs.Save();
        DialogController.Instance.PlayDialogDynamic(entryLocaKey);
    }

    /// <summary>
    /// Suggests resetting the expedition when its next encounter is far stronger than the ship.
    /// </summary>
    public void PlayResetReminderDialogue()
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// The current stage's floater was clicked: its fight starts.
    /// </summary>
    public void StageIndicatorClicked()
    {
        throw new NotImplementedException();
    }

    public void OpenChestButtonClicked()
    {
        throw new NotImplementedException();
    }

    public void PremiumChestOpenClicked()
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Waits while the chest model's opening animation plays, then puts it back to its start.
    /// </summary>
    public IEnumerator PlayAnimationThenReset()
    {
        Animation chestAnimation = treasureModelContainer.transform.Find("TreasureChests").GetComponent<Animation>();
        float length = chestAnimation.clip != null ? chestAnimation.clip.length : 0f;
        yield return new WaitForSeconds(length);
        chestAnimation.Stop();
    }

    /// <summary>
    /// Hides the chest window and the chest model.
    /// </summary>
    public void HideChestUiPlusModel()
    {
        if (ChestUIWindow.Instance != null)
        {
            ChestUIWindow.Instance.gameObject.SetActive(false);
        }
        if (treasureModelContainer != null)
        {
            treasureModelContainer.SetActive(false);
        }
    }
}
