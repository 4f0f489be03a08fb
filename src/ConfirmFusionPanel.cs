using System;
using TMPro;
using UnityEngine;

/// <summary>
/// Warns that a hero about to be fused away is worth keeping, and asks whether to go on.
/// </summary>
public class ConfirmFusionPanel : MonoBehaviour
{
    public enum ConfirmFusionWarning
    {
        TRAIT,
        RARITY,
        LEVEL,
        CAP,
        ACTIVE
    }

    public static ConfirmFusionPanel Instance { get; private set; }

    public TextMeshProUGUI messageText;

    private Hero hero;
    private Action<bool, Hero> onAnswer;

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// Shows the warning (localization key "ConfirmFusion_Warning_" + its name); onAnswer gets true
    /// when the player goes on and false when not, with the hero.
    /// </summary>
    public void PopWarning(Hero hero, ConfirmFusionWarning warning, Action<bool, Hero> onAnswer)
    {
        this.hero = hero;
        this.onAnswer = onAnswer;
        messageText.text = string.Format(LocalizationController.instance.Localize("ConfirmFusion_Warning_" + warning), hero.GetHeroType().GetLocalizedName());
        if (!gameObject.activeSelf)
        {
            CommonUi.Instance.SwitchOverlay(gameObject);
        }
    }

    public void ConfirmClicked()
    {
        Answer(true);
    }

    public void CancelClicked()
    {
        Answer(false);
    }

    /// <summary>
    /// The panel closes before the answer runs, so the hero panel can open again.
    /// </summary>
    private void Answer(bool confirmed)
    {
        Action<bool, Hero> answer = onAnswer;
        onAnswer = null;
        if (gameObject.activeSelf)
        {
            CommonUi.Instance.SwitchOverlay(gameObject);
        }
        if (answer != null)
        {
            answer(confirmed, hero);
        }
    }
}
