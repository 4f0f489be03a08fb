using TMPro;
using UnityEngine;

/// <summary>
/// The screen before a fight, over the scouted ship: the player's heroes ("Player/HeroGrid"),
/// the scouted player ("Enemy/Name", "Enemy/Level", "Enemy/Power"), the attack button
/// ("AttackButton") and the way back ("StarmapButton": to the star map, or to the base from the
/// scout view). A ScoutWorldInput below it moves the camera.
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

    /// <summary>
    /// Shows whose ship is scouted; the attack is offered only when the ship is attackable.
    /// </summary>
    public void ShowScout(string playerName, int level, int power, bool attackable)
    {
        transform.Find("Enemy/Name").GetComponent<TextMeshProUGUI>().text = playerName;
        transform.Find("Enemy/Level").GetComponent<TextMeshProUGUI>().text = level.ToString();
        transform.Find("Enemy/Power").GetComponent<TextMeshProUGUI>().text = power.ToString();
        transform.Find("AttackButton").gameObject.SetActive(attackable);
        GetComponentInChildren<ScoutWorldInput>(true).enabled = true;
    }

    public void AttackClicked()
    {
        SceneController.Instance.StartFight();
    }

    /// <summary>
    /// Leaves the fight before it starts and goes back to the star map; a scout goes back to the
    /// base.
    /// </summary>
    public void StarmapClicked()
    {
        if (gameObject.activeSelf)
        {
            CommonUi.Instance.SwitchOverlay(gameObject);
        }
        if (SceneController.Instance.CurrentScene == Scene.SCOUT)
        {
            SceneController.Instance.SwitchToBuildScene();
            return;
        }
        SceneController.Instance.SwitchToStarmapScene(false);
    }
}
