using UnityEngine;

/// <summary>
/// A script that calls TriggerAtInterval every interval seconds of game time while it is enabled.
/// Subclasses that have their own Update call base.Update().
/// </summary>
public class TimedScript : MonoBehaviour
{
    protected float interval = 1f;
    protected float lastTriggered;

    protected virtual void Update()
    {
        // The first call comes one interval after lastTriggered. An interval of 0 or less triggers
        // every frame.
        if (Time.time - lastTriggered >= interval)
        {
            lastTriggered = Time.time;
            TriggerAtInterval();
        }
    }

    public virtual void TriggerAtInterval()
    {
    }
}
