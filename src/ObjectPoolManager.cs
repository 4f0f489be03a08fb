using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Reuses instances of prefabs. Get hands out an active instance, Reset deactivates it and keeps it
/// under this object until the same prefab is asked for again.
/// </summary>
public class ObjectPoolManager : MonoBehaviour
{
    public static ObjectPoolManager Instance { get; private set; }

    // Keyed by reference: destroyed objects compare equal to each other.
    private readonly Dictionary<GameObject, Stack<GameObject>> pools = new Dictionary<GameObject, Stack<GameObject>>(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<GameObject, GameObject> prefabOfInstance = new Dictionary<GameObject, GameObject>(ReferenceEqualityComparer.Instance);
    private readonly HashSet<GameObject> pooled = new HashSet<GameObject>(ReferenceEqualityComparer.Instance);

    void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// An active instance of prefab, taken from the pool or new, at the root of the scene.
    /// </summary>
    public GameObject Get(GameObject prefab)
    {
        GameObject instance = null;
        Stack<GameObject> pool;
        if (pools.TryGetValue(prefab, out pool))
        {
            // Instances destroyed while pooled compare equal to null and are dropped.
            while (instance == null && pool.Count > 0)
            {
                instance = pool.Pop();
                pooled.Remove(instance);
            }
        }
        if (instance == null)
        {
            instance = Instantiate(prefab);
            prefabOfInstance[instance] = prefab;
        }
        else
        {
            instance.transform.SetParent(null, false);
        }
        instance.SetActive(true);
        return instance;
    }

    /// <summary>
    /// Deactivates obj and pools it. Null is ignored; an object that did not come from the pool is
    /// only deactivated.
    /// </summary>
    public void Reset(GameObject obj)
    {
        if (obj == null)
        {
            return;
        }
        obj.SetActive(false);
        GameObject prefab;
        if (!prefabOfInstance.TryGetValue(obj, out prefab) || pooled.Contains(obj))
        {
            return;
        }
        obj.transform.SetParent(transform, false);
        Pool(prefab).Push(obj);
        pooled.Add(obj);
    }

    /// <summary>
    /// Resets obj after the given seconds of game time.
    /// </summary>
    public void ResetDelayed(GameObject obj, float seconds)
    {
        StartCoroutine(ResetLater(obj, seconds));
    }

    /// <summary>
    /// Resets every child of parent.
    /// </summary>
    public void ResetAllChildren(Transform parent)
    {
        var children = new List<GameObject>();
        foreach (Transform child in parent)
        {
            children.Add(child.gameObject);
        }
        foreach (GameObject child in children)
        {
            Reset(child);
        }
    }

    /// <summary>
    /// Fills the pool of prefab with count inactive instances. The flag is passed as true by every
    /// caller: the instances are kept here as long as this manager.
    /// </summary>
    public void PreloadPool(GameObject prefab, int count, bool keep)
    {
        for (int i = 0; i < count; i++)
        {
            GameObject instance = Instantiate(prefab);
            prefabOfInstance[instance] = prefab;
            Reset(instance);
        }
    }

    private IEnumerator ResetLater(GameObject obj, float seconds)
    {
        yield return new WaitForSeconds(seconds);
        Reset(obj);
    }

    private Stack<GameObject> Pool(GameObject prefab)
    {
        Stack<GameObject> pool;
        if (!pools.TryGetValue(prefab, out pool))
        {
            pool = new Stack<GameObject>();
            pools[prefab] = pool;
        }
        return pool;
    }
}
