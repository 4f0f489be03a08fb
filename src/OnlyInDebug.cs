/*
 * Keeps this object active only when debug mode is enabled, hiding it on Awake and again whenever
 * it is enabled.
 */
using UnityEngine;

public class OnlyInDebug : MonoBehaviour {
    void Awake()
    {
        Set(Properties.instance.debugEnabled);
    }

    public void Set(bool set)
    {
        gameObject.SetActive(set);
    }

    void OnEnable()
    {
        if (!Properties.instance.debugEnabled)
            gameObject.SetActive(false);
    }
}
