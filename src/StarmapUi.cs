using UnityEngine;

/// <summary>
/// The UI of the star map view (child "HomeButton") and the locations shown on the map.
/// </summary>
public class StarmapUi : MonoBehaviour
{
    public static StarmapUi Instance { get; private set; }

    public StarmapLocation[] Locations;

    private void Awake()
    {
        Instance = this;
    }
}
