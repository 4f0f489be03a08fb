using System;
using UnityEngine;

/// <summary>
/// The base of the tutorial's listeners: each watches for one event and reports it to the tutorial
/// with itself as sender and the message it was given. The tutorial destroys the listener when it
/// has had the report.
/// </summary>
public abstract class TutoListener : MonoBehaviour
{
    protected string message;

    protected Action<UnityEngine.Object, string> callback;

    // Set by the first report of a one-shot listener, so that it does not report again before the
    // tutorial's Destroy takes effect at the end of the frame.
    private bool reported;

    public void Init(string message, Action<UnityEngine.Object, string> callback)
    {
        this.message = message;
        this.callback = callback;
    }

    /// <summary>
    /// Reports the event; a listener without a callback only swallows it.
    /// </summary>
    protected void Report()
    {
        if (callback != null)
        {
            callback(this, message);
        }
    }

    /// <summary>
    /// Reports the event the first time only.
    /// </summary>
    protected void ReportOnce()
    {
        if (reported)
        {
            return;
        }
        reported = true;
        Report();
    }
}
