using UnityEngine;

/// <summary>
/// Loads the game's assets by their path in Resources.
/// </summary>
public class ResourceLoader
{
    public static ResourceLoader Instance { get; } = new ResourceLoader();

    /// <summary>
    /// The asset at path, or null when there is none of that type.
    /// </summary>
    public T Load<T>(string path) where T : Object
    {
        return Resources.Load<T>(path);
    }

    public bool Exists<T>(string path) where T : Object
    {
        return Load<T>(path) != null;
    }
}
