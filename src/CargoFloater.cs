using UnityEngine;

/// <summary>
/// Tap target that collects the linked cargo.
/// </summary>
public class CargoFloater : MonoBehaviour
{
    #region Fields

    /// <summary>
    /// The linked cargo to have control
    /// </summary>
    private Cargo linkedCargo;

    #endregion Fields

    #region Properties

    /// <summary>
    /// Determines the linked cargo asigned
    /// </summary>
    public Cargo LinkedCargo
    {
        set { this.linkedCargo = value; }
    }

    #endregion Properties

    #region Methods

    /// <summary>
    /// Lets the cargo be collected when clicked
    /// </summary>
    /// <returns>wheater the cargo is collected</returns>
    public bool Clicked()
    {
        // LinkedCargo must be assigned before a click. Returns true only if collection happened.
        return linkedCargo.ParentShip.BuildShip.CollectFrom(linkedCargo);
    }

    #endregion Methods
}
