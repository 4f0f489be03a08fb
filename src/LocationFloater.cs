using UnityEngine;

/// <summary>
/// The marker of a star map location in the UI; it makes the location selectable.
/// </summary>
public class LocationFloater : MonoBehaviour
{
}
