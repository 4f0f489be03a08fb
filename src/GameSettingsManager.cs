using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// Holds the game settings, loaded from the server by Load, and the conversions to premium currency
/// they define.
/// </summary>
public class GameSettingsManager : MonoBehaviour
{
    public string getGameSettingsUrl;

    public static GameSettingsManager Instance { get; private set; }

    public bool IsReady { get; private set; }

    public GameSettings GameSettings { get; private set; }

    void Awake()
    {
        Instance = this;
        IsReady = false;
    }

    public IEnumerator Load()
    {
        var www = new TitanWWW(getGameSettingsUrl);

        yield return StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www));

        // Throwing ends the coroutine, so IsReady stays false.
        if (!www.answer.isSuccess)
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Load_Game_Settings"));
            throw new TitanException("Failed to load game settings", www.answer.statusCode);
        }

        GameSettings = JsonConvert.DeserializeObject<GameSettings>(www.answer.text);
        IsReady = true;
    }

    /// <summary>
    /// Gems worth the given amount of resources, rounded up.
    /// </summary>
    public int ConvertResourcesToPremium(int amount)
    {
        if (amount <= 0)
        {
            return 0;
        }
        return Mathf.CeilToInt(amount / GameSettings.resourcesPerPremium);
    }

    /// <summary>
    /// Gems for the time left of totalSeconds after elapsedSeconds, rounded up. With
    /// allowFreeFinish, the last freeFinishSeconds cost nothing.
    /// </summary>
    public int ConvertSecondsToPremium(float totalSeconds, int elapsedSeconds = 0, bool allowFreeFinish = false)
    {
        float remaining = totalSeconds - elapsedSeconds;
        if (remaining <= 0 || allowFreeFinish && remaining <= GameSettings.freeFinishSeconds)
        {
            return 0;
        }
        return Mathf.CeilToInt(remaining / GameSettings.secondsPerPremium);
    }

    /// <summary>
    /// The storage every ship has for the resource, before its rooms add to it.
    /// </summary>
    public int GetBaseStorage(RoomType type)
    {
        int storage;
        if (GameSettings.baseStorage != null && GameSettings.baseStorage.TryGetValue(type, out storage))
        {
            return storage;
        }
        return 0;
    }

    public double GetCritChance()
    {
        return GameSettings.fightSettings.critChance;
    }

    public double GetCritDamageFactor()
    {
        return GameSettings.fightSettings.critDamageFactor;
    }

    public float GetReviveBaseCost()
    {
        return GameSettings.reviveBaseCost;
    }

    /// <summary>
    /// Up to count different tips, picked at random.
    /// </summary>
    public List<GameSettings.DefeatTip> GetCurrentDefeatTips(int count)
    {
        var left = new List<GameSettings.DefeatTip>(GameSettings.defeatTips ?? new List<GameSettings.DefeatTip>());
        var tips = new List<GameSettings.DefeatTip>();
        while (tips.Count < count && left.Count > 0)
        {
            int index = UnityEngine.Random.Range(0, left.Count);
            tips.Add(left[index]);
            left.RemoveAt(index);
        }
        return tips;
    }

    public int GetSkinCostbyId(string skinId)
    {
        foreach (GameSettings.OfferedShipSkin skin in GameSettings.offeredShipSkins)
        {
            if (skin.shipSkinID == skinId)
            {
                return skin.cost;
            }
        }
        throw new TitanException("No offered ship skin " + skinId, TitanErrorCode.UNKNOWN);
    }
}
