using System;
using UnityEngine;
using UnityEngine.UI;

[Serializable]
public class AllianceData
{
    public string allianceId;
    public string name;
    public string description;
    public string language;
    public AllianceType inviteType;
    public int level;
    public int rank;
    public int treasury;
    public int? rankingPoints;
    public int? power;
    public float logoPattern;
    public int logoColor1;
    public int logoColor2;
    public int logoSymbol;
    public AllianceMemberData[] members;
    public AllianceMemberData[] memberRequests;

    /// <summary>
    /// Null when no member has that id.
    /// </summary>
    public AllianceMemberData GetPlayerById(string playerUUID)
    {
        return members == null ? null : Array.Find(members, member => member.playerId == playerUUID);
    }

    public Sprite GetSymbol()
    {
        return ResourceLoader.Instance.Load<Sprite>("Alliance/Symbols/Alliance_Symbol_" + logoSymbol);
    }

    /// <summary>
    /// The frame shows the alliance level.
    /// </summary>
    public Sprite GetFrame()
    {
        return ResourceLoader.Instance.Load<Sprite>("Alliance/Frames/Alliance_Frame_" + level);
    }

    /// <summary>
    /// Fills a logo with children Background1, Background2, Symbol and Frame: the two background
    /// halves face opposite ways at logoPattern degrees.
    /// </summary>
    public void FillCompleteIcon(Transform allianceLogo)
    {
        Image background1 = allianceLogo.Find("Background1").GetComponent<Image>();
        background1.transform.eulerAngles = new Vector3(0, 0, logoPattern);
        background1.color = GameSettings.AllianceSettings.GetColor(logoColor1);

        Image background2 = allianceLogo.Find("Background2").GetComponent<Image>();
        background2.transform.eulerAngles = new Vector3(0, 0, logoPattern + 180);
        background2.color = GameSettings.AllianceSettings.GetColor(logoColor2);

        allianceLogo.Find("Symbol").GetComponent<Image>().sprite = GetSymbol();
        allianceLogo.Find("Frame").GetComponent<Image>().sprite = GetFrame();
    }
}
