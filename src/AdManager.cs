using System;
using UnityEngine;

// The game's wrapper of video ads. No ad service is available here: no ad is ever available.
public class AdManager
{
    public enum AdType
    {
        DEBUG,
        REVIVE,
        TREASUREBOX
    }

    public static AdManager Instance { get; } = new AdManager();

    public bool VideoAdAvailable()
    {
        return false;
    }

    /// <summary>
    /// adFinished gets whether the ad was watched to the end.
    /// </summary>
    public void ShowVideoAd(AdType type, Action<bool> adFinished = null)
    {
        Debug.Log("Video ad " + type + ": no ad available");
        adFinished?.Invoke(false);
    }

    public void ValidateVideoAdIntegration()
    {
        Debug.Log("Video ads: no ad service");
    }
}
