using UnityEngine;

/// <summary>
/// The floater over the selected star map location (child "Background") with its attack button.
/// </summary>
public class AttackFloater : MonoBehaviour
{
    public static AttackFloater Instance { get; private set; }

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// Starts the fight against the selected location's encounter.
    /// </summary>
    public void FightClicked()
    {
        StarmapUi.Instance.AttackClicked();
    }
}
