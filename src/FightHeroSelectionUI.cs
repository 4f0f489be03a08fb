using UnityEngine;

/// <summary>
/// The screen before a fight, over the scouted ship: the player's heroes ("Player/HeroGrid"),
/// the attack button ("AttackButton") and the way back to the star map ("StarmapButton"). A
/// ScoutWorldInput below it moves the camera.
/// </summary>
public class FightHeroSelectionUI : MonoBehaviour
{
    public static FightHeroSelectionUI Instance { get; private set; }

    /// <summary>
    /// Must run before the screen is used.
    /// </summary>
    public void Init()
    {
        Instance = this;
    }

    public void AttackClicked()
    {
        SceneController.Instance.StartFight();
    }

    /// <summary>
    /// Leaves the fight before it starts and goes back to the star map.
    /// </summary>
    public void StarmapClicked()
    {
        if (gameObject.activeSelf)
        {
            CommonUi.Instance.SwitchOverlay(gameObject);
        }
        SceneController.Instance.SwitchToStarmapScene(false);
    }
}
