using UnityEngine;

/// <summary>
/// A location placed on the star map, with its floater (the marker in the UI over it).
/// </summary>
public class StarmapLocation : MonoBehaviour
{
    public StarmapLocationData data;

    public GameObject Floater;
}
