using UnityEngine;

/// <summary>
/// Draws the tiles under this object as one: Merge gives this object a renderer for the merged
/// mesh, with the first tile's material, and switches the tiles' own renderers off. The caller
/// may then hand the tiles back to the pool.
/// </summary>
public class MeshMerger : MonoBehaviour
{
    public void Merge()
    {
        MeshRenderer merged = GetComponent<MeshRenderer>();
        if (merged == null)
        {
            merged = gameObject.AddComponent<MeshRenderer>();
        }
        merged.enabled = false;

        foreach (MeshRenderer source in GetComponentsInChildren<MeshRenderer>())
        {
            if (source == merged || !source.enabled)
            {
                continue;
            }
            if (!merged.enabled)
            {
                merged.sharedMaterial = source.sharedMaterial;
                merged.enabled = true;
            }
            source.enabled = false;
        }
    }
}
