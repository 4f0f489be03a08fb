using UnityEngine;

/// <summary>
/// Told by the fight UI of the player's shots and failed taps while the tutorial runs; it tells
/// the fight UI so itself when enabled.
/// </summary>
public class TutoFightActionListener : MonoBehaviour
{
    private void OnEnable()
    {
        if (FightUi.Instance != null)
        {
            FightUi.Instance.FightActionListener = this;
        }
    }

    private void OnDisable()
    {
        if (FightUi.Instance != null && FightUi.Instance.FightActionListener == this)
        {
            FightUi.Instance.FightActionListener = null;
        }
    }

    public void Shot()
    {
        Debug.Log("Tutorial: shot fired");
    }

    public void InvalidTarget()
    {
        Debug.Log("Tutorial: invalid target");
    }

    public void NoRoomReady()
    {
        Debug.Log("Tutorial: no room ready");
    }
}
