/*
 * Reads one JSON text asset into a shared settings object the first time instance is read, then
 * keeps that object for the rest of the run. Load fetches the asset, throws when it is absent, and
 * passes its text to Json.NET with AssetConverter attached. Through the converter, every field
 * whose type derives from UnityEngine.Object is resolved by Resources.Load from a path string
 * instead of being parsed as an object. The nested classes only mirror the JSON's nesting. Nothing
 * is written back, because the converter cannot serialize.
 */
using System;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// The client's properties: the server's address and urls, debug switch, timings, colours and the
/// prefabs and sprites the scripts instantiate. Read once from the TextAsset "properties" in
/// Resources (JSON); an asset is written there as its path in Resources.
/// </summary>
public class Properties
{
    public const string ResourcePath = "properties";

    /// <summary>
    /// Null until instance is first read, and no member here clears it.
    /// </summary>
    private static Properties loaded;

    public static Properties instance
    {
        get
        {
            // If Load throws, loaded stays null, so the next read of instance tries the load
            // again.
            if (loaded == null)
            {
                loaded = Load();
            }
            return loaded;
        }
    }

    /// <summary>
    /// Json.NET fills public fields by matching JSON property names, case-insensitively by default.
    /// A key missing from the JSON leaves its field at the default: null, false or 0.
    /// </summary>
    public string serverAddress;
    public bool debugEnabled;
    public float preparationPhaseLength;

    /// <summary>
    /// Color is a struct, not a UnityEngine.Object, so AssetConverter skips it. Json.NET fills it
    /// from an object with r, g, b and a members.
    /// </summary>
    public Color notEnoughResourcesColor;
    public Color crewGlowBlue;
    public Color crewGlowRed;
    public HeroFloaterGlowColors heroFloaterGlowColors;
    public RoomFlashing roomFlashing;

    /// <summary>
    /// These types derive from UnityEngine.Object, so each is read from a path string. For a
    /// component type such as CrewHero, Resources.Load returns that component of the prefab at the
    /// path.
    /// </summary>
    public GameObject room;
    public GameObject corridor;
    public CrewHero crewHero;
    public CrewPatroller crewPatroller;
    public GameObject tutorialArrowPrefab;
    public LootDisplayBox lootDisplayBoxPrefab;
    /// <summary>
    /// Characters is a plain class and is parsed as an object, but its three sprite fields still go
    /// through AssetConverter one by one.
    /// </summary>
    public Characters characters;

    public Urls urls;

    public class Characters
    {
        public Sprite luna;
        public Sprite spaceMarine;
        public Sprite titanfist;
    }

    public class HeroFloaterGlowColors
    {
        public Color laser;
        public Color repair;
        public Color shield;
        public Color rocket;
        public Color emp;
        public Color plasma;
    }

    public class RoomFlashing
    {
        public float selectionSpeed;
        public float empSpeed;
        public Color empColor;
        public float moduleSpeed;
        public Color moduleColor;
        public Color moduleStardustColor;
    }

    /// <summary>
    /// Server urls, paths on the server or absolute. Many are format strings whose slots the
    /// callers fill ({0}, {1}, ...).
    /// </summary>
    public class Urls
    {
        public ClientUrls client;
        public AdminUrls admin;
    }

    /// <summary>
    /// These are format strings: SceneController, for example, passes getOtherShip to string.Format
    /// with the ship id in slot {0}.
    /// </summary>
    public class ClientUrls
    {
        public string getPlayerData;
        public string getGameSettings;
        public string getRoomProperties;
        public string getShip;
        public string getOtherShip;
        public string setTutorialStage;
        public string setPlayerName;
        public string collectCargo;
        public string fuseModuleParts;
        public string getSpecialOffersForShop;
        public string toplistGlobal;
        public string toplistAlliances;
        public string videoAdCallback;
        public RoomUrls rooms;
        public ResearchUrls research;
        public HeroUrls heroes;
        public AllianceUrls alliance;
        public LeagueUrls league;
        public ExpeditionUrls expeditions;
        public GachaUrls gacha;
        public FightUrls fight;
        public ShopUrls shop;
    }

    public class ShopUrls
    {
        public string buyBuilder;
        public string buySkin;
        public string setShipSkin;
    }

    public class RoomUrls
    {
        public string getRoom;
        public string createRoom;
        public string createRoomRestWithPremium;
        public string moveRoom;
        public string upgradeRoom;
        public string upgradeRoomInstantPremium;
        public string upgradeRoomRestWithPremium;
        public string finishUpgradePremium;
        public string cancelBuild;
        public string cancelUpgrade;
        public string collectResources;
        public string applyStardust;
        public string applyStardustWithGems;
    }

    public class ResearchUrls
    {
        public string startResearch;
        public string startResearchInstantPremium;
        public string startResearchRestWithPremium;
        public string finishResearchPremium;
        public string cancelResearch;
    }

    public class HeroUrls
    {
        public string getHeroInventory;
        public string addInventorySlots;
        public string evolution;
        public string evolutionTutorial;
        public string fusion;
        public string fusionWithPremium;
        public string fusionTutorial;
        public string sell;
    }

    public class AllianceUrls
    {
        public string getAllianceInfo;
        public string getPendingAllianeRequests;
        public string getSuggestedAlliances;
        public string getSearchSuggestedAlliances;
        public string tryJoinAlliance;
        public string tryToApplyForAlliance;
        public string acceptAllianceMember;
        public string declineAllianceMember;
        public string premoteAllianceMember;
        public string demoteAllianceMember;
        public string kickAllianceMember;
        public string leaveAlliance;
        public string levelUpAlliance;
        public string activateBoostWithGems;
        public string coinDonationToAlliance;
        public string coinDonationToAllianceRestWithPremium;
        public string gemDonationToAlliance;
        public string skipDonationCooldownWithGems;
        public string createAlliance;
        public string editAlliance;
    }

    public class LeagueUrls
    {
        public string getLeagueData;
        public string claimLeagueRewards;
    }

    public class GachaUrls
    {
        public string gacha;
        public string specialGacha;
    }

    public class FightUrls
    {
        public string getStarmap;
        public string battleFinished;
    }

    public class ExpeditionUrls
    {
        public string expeditionReset;
        public string expeditionResetWithPremium;
        public string openChest;
        public string openPremiumChest;
    }

    public class AdminUrls
    {
        public string createShip;
        public string updateShip;
        public string getAiShips;
        public string addRandomHero;
        public string addAllHeroes;
        public string resetFusionTuto;
        public string resetEvolutionTuto;
        public string triggerReconquering;
        public string setPlayerData;
    }

    private static Properties Load()
    {
        TextAsset file = Resources.Load<TextAsset>(ResourcePath);
        if (file == null)
        {
            throw new InvalidOperationException("The client's properties are missing: Resources/" + ResourcePath);
        }
        // The converter is handed to the whole deserialization, so it also applies inside nested
        // objects such as characters.
        return JsonConvert.DeserializeObject<Properties>(file.text, new AssetConverter());
    }

    /// <summary>
    /// Reads an asset field (prefab, component of a prefab, sprite) from its path in Resources.
    /// </summary>
    private class AssetConverter : JsonConverter
    {
        /// <summary>
        /// This is true for every subclass too, such as GameObject, Sprite and components. It is
        /// false for strings, colours and the nested settings classes, which keep the default
        /// handling.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return typeof(UnityEngine.Object).IsAssignableFrom(objectType);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            string path = reader.Value as string;
            // A JSON null or an empty string leaves the field null. Resources.Load also gives null
            // when no asset of that type lies at the path, so a wrong path fails silently here.
            return string.IsNullOrEmpty(path) ? null : Resources.Load(path, objectType);
        }

        /// <summary>
        /// Because this is false, Json.NET does not use the converter when serializing, so
        /// WriteJson is not reached through Json.NET.
        /// </summary>
        public override bool CanWrite
        {
            get { return false; }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
