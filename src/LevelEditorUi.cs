/*
 * Drives a Unity level editor for building and maintaining ships that are fought against. Start
 * creates the category, AI level and room build buttons, starts loading room properties, and
 * starts loading a catalogue of heroes. Each button handler edits the ship held by editorShip and
 * then refreshes the panels through UpdateUi and the score labels through UpdateScore. Ships are
 * read from and written to local JSON resources, PlayerPrefs and a server, with the TitanWWW
 * requests run in coroutines; every load ends in updateUIAfterShipLoad. The batch path loads each
 * listed ship, converts it, checks that its key data is unchanged, saves it, reloads it and checks
 * it again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using ExtensionMethods;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Serialization;
using UnityEngine.UI;

/// <summary>
/// Keeps Unity UI widgets in step with editorShip, and also handles keyboard shortcuts and server
/// round trips.
/// </summary>
public class LevelEditorUi : MonoBehaviour
{
    /// <summary>
    /// Start reads three grids from this panel by index, in hierarchy order: ship names, then
    /// levels, then categories.
    /// </summary>
    public GameObject browser;
    public GridLayoutGroup buildButtonLayout;
    public GridLayoutGroup categoryLayout;
    public GridLayoutGroup aiLevelLayout;
    public Toggle categoryToggle;
    public Toggle aiLevelToggle;
    public InputField aiFactorInput;
    public InputField difficultyInput;
    public LevelEditorShip editorShip;
    public GameObject armoryResearchPrefab;
    public GameObject heroLinePrefab;
    public GameObject emptyButtonPrefab;
    public InputField fightPlayerShip;
    public InputField fileNameInput;
    public Text scoreText;
    public Text powerText;
    public InputField shipNameInput;
    public InputField shipUuidInput;
    public GameObject starFilledPrefab;
    public GameObject starEmptyPrefab;
    public HeroCard heroCardPrefab;

    /// <summary>
    /// Holds one UI row per armory research type. UpdateUi creates the rows on first use and never
    /// removes them, so they are reused across every loaded ship.
    /// </summary>
    private readonly Dictionary<ArmoryResearchType, GameObject> armoryLines = new Dictionary<ArmoryResearchType, GameObject>();
    /// <summary>
    /// Maps each shown Hero object to its UI row. The key is the Hero instance itself, so a row
    /// only matches that exact object. updateUIAfterShipLoad clears the map after each ship load.
    /// </summary>
    private Dictionary<Hero, GameObject> heroLines = new Dictionary<Hero, GameObject>();

    private GridLayoutGroup browserCategoryGrid;
    private GridLayoutGroup browserLevelGrid;
    private GridLayoutGroup browserNameGrid;
    private LevelEditorWorldInput worldInput;
    private Transform heroTypesList;
    /// <summary>
    /// Holds the result of the most recent LoadServerInternal run. The batch loop reads it right
    /// after each load finishes.
    /// </summary>
    private bool shipLoadSuccess;
    /// <summary>
    /// Ensures generateHeroButtons builds the hero cards only once, on the first AddHeroClicked.
    /// </summary>
    bool heroButtonsGenerated;

    /// <summary>
    /// Set in Start. If several editors start, the last one to run Start is kept.
    /// </summary>
    public static LevelEditorUi Instance;

    internal void Start()
    {
        Instance = this;

        worldInput = GetComponentInChildren<LevelEditorWorldInput>();

        // Passing true includes inactive children, so the grids are found while the browser is
        // hidden. Reordering the grids in the hierarchy swaps which column each field refers to.
        var grids = browser.GetComponentsInChildren<GridLayoutGroup>(true);
        browserNameGrid = grids[0];
        browserLevelGrid = grids[1];
        browserCategoryGrid = grids[2];

        foreach (ShipCategory cat in Enum.GetValues(typeof(ShipCategory)))
        {
            GameObject obj = Instantiate(emptyButtonPrefab);
            obj.transform.SetParent(categoryLayout.transform);
            // The label shows the raw enum name; category and AI level buttons are not localized.
            obj.GetComponentsInChildren<TextMeshProUGUI>(true)[0].text = cat.ToString();
            obj.name = $"Category {cat} Button";

            Button objButton = obj.GetComponent<Button>();
            // Each listener captures its own local copy, so every button passes the category it
            // was built for.
            ShipCategory temp = cat;
            objButton.onClick.AddListener(() => CategoryButtonClicked(temp));
        }

        foreach (FightAi.AiDifficultyLevel aiLvl in Enum.GetValues(typeof(FightAi.AiDifficultyLevel)))
        {
            GameObject obj = Instantiate(emptyButtonPrefab);
            obj.transform.SetParent(aiLevelLayout.transform);
            obj.GetComponentsInChildren<TextMeshProUGUI>(true)[0].text = aiLvl.ToString();
            obj.name = $"AI Level {aiLvl} Button";

            Button objButton = obj.GetComponent<Button>();
            FightAi.AiDifficultyLevel temp = aiLvl;
            objButton.onClick.AddListener(() => AiLevelButtonClicked(temp));
        }

        // Counts the ability buttons pushed to the front so far. A blue room button is inserted at
        // this index, just after them. For example, after three ability buttons a blue one goes to
        // index 3. An ability button met later still goes in front of everything, so the final
        // order depends on the enum order.
        int secondaryPos = 0;
        foreach (RoomType type in Enum.GetValues(typeof(RoomType)))
        {
            // The bridge gets no build button. RemoveClicked also refuses to remove it, and
            // LoadServerInternal trims any extra bridges.
            if (type == RoomType.BRIDGE) continue;
            GameObject obj = Instantiate(emptyButtonPrefab);
            obj.transform.SetParent(buildButtonLayout.transform);
            // The localization key is the prefix joined with the enum name converted by
            // Utils.EnumNameToCamelCase.
            obj.GetComponentsInChildren<TextMeshProUGUI>(true)[0].text = LocalizationController.instance.Localize("RoomName_" + Utils.EnumNameToCamelCase(type.ToString()));
            obj.name = $"Build {type} Button";

            Button objButton = obj.GetComponent<Button>();

            ColorBlock colors = objButton.colors;

            if (type.IsAbility())
            {
                colors.normalColor = Color.red;
                // Ability rooms are red and placed at the front of the grid.
                obj.transform.SetAsFirstSibling();
                secondaryPos++;
            }
            else if (type.IsResourceProduction() || type.IsStorage())
            {
                colors.normalColor = Color.green;
                // Production and storage rooms are green and moved to the end. A later green
                // button still goes after earlier ones.
                obj.transform.SetAsLastSibling();
            }
            else if (type.ToString().StartsWith("MODULE"))
            {
                // Module rooms are cyan and keep the position they had when appended, which is the
                // end of the grid at that moment.
                colors.normalColor = Color.cyan;
            }
            else
            {
                colors.normalColor = Color.blue;
                obj.transform.SetSiblingIndex(secondaryPos);
            }

            // ColorBlock is a struct, so the edited copy must be assigned back before the button
            // picks up the new color.
            objButton.colors = colors;

            RoomType temp = type;
            objButton.onClick.AddListener(() => BuildRoomClicked(temp));
        }

        // Starts the room property load and continues without waiting. UpdateScore,
        // ChangeUpgradeLevel and SaveServerClicked all read from RoomPropertiesManager.
        StartCoroutine(RoomPropertiesManager.Instance.Load());
        heroTypesList = transform.Find("HeroSelectionLine/Content/Grid");
        // The hero card grid stays hidden until AddHeroClicked shows it.
        heroTypesList.gameObject.SetActive(false);

        StartCoroutine(loadAllHeroes());
    }

    /// <summary>
    /// Hero catalogue built by loadAllHeroes. It stays null until that coroutine finishes, and
    /// generateHeroButtons iterates it.
    /// </summary>
    System.Collections.Generic.List<Hero> heroes; 
    /// <summary>
    /// Polls every 0.1 s until the scene reports it is loaded, then requests the hero inventory. It
    /// builds one Hero per hero type from the answer and then sorts the list.
    /// </summary>
    IEnumerator loadAllHeroes()
    {
        while(!SceneController.Instance.Loaded)
            yield return new WaitForSeconds(0.1f);

        TitanWWW request = new TitanWWW(Properties.instance.urls.client.heroes.getHeroInventory);
        yield return CommunicationUtils.Instance.WaitForRequest(request, false);
        // Deserializes the answer text directly, with no check on request.answer.isSuccess first.
        HeroSelectionLine.AllHeroes heroTypes = JsonConvert.DeserializeObject<HeroSelectionLine.AllHeroes>(request.answer.text);

        heroes = new System.Collections.Generic.List<Hero>();
        for (int index = 0; index < heroTypes.heroTypes.Length; index++)
        {
            Hero.HeroType heroType = heroTypes.heroTypes[index];
            Hero.HeroData heroData = new Hero.HeroData();
            heroData.heroType = heroType;
            // Catalogue heroes start at their type's maximum stars, zero xp, and trait level 1 for
            // every trait. Level changes go through increaseHeroLevel.
            heroData.currentStars = heroType.maxStars;
            heroData.xp     = 0;
            heroData.traitLevels    = new int[heroType.traits.Length];
            for (int i = 0;i<heroData.traitLevels.Length;i++)
                heroData.traitLevels[i] = 1;

            // The hero id is set to the hero type id, so each catalogue entry is identified by its
            // type.
            heroData.heroId = heroType.heroTypeId;
            Hero newHero    = new Hero(heroData);
            heroes.Add(newHero);
            
            
        }
        
        // Sorting with HeroComparer and then reversing leaves the list in that comparer's order,
        // highest first.
        heroes.Sort(new Hero.HeroComparer());
        heroes.Reverse();
        
        Debug.Log("EDITOR LOAD DONE");
    }

    
    /// <summary>
    /// Builds one HeroCard per catalogue hero under heroTypesList. It swaps the card's TitanButton
    /// for a plain Button whose click adds the hero to the ship.
    /// </summary>
    private void generateHeroButtons()
    {
        // for each hero card add a button to add to miniship
        for (int index = 0; index < heroes.Count; index++)
        {
            Hero hero = heroes[index];
         
            HeroCard card = Instantiate(heroCardPrefab);

            card.transform.SetParent(heroTypesList);
            card.gameObject.name = $"HeroCard_{hero.GetHeroType().GetLocalizedName()}";
            card.UpdateUI(hero, HeroCard.HeroCardType.NORMAL, false);
            // Builds a new Hero from a new HeroData made from the catalogue entry's data. The
            // card's listener captures this single object and passes it on every click.
            Hero temp = new Hero(new Hero.HeroData(hero.data));
            TitanButton titanButton = card.gameObject.GetComponent<TitanButton>();
            // DestroyImmediate removes the TitanButton right away instead of at the end of the
            // frame, before the plain Button is added to the same object.
            DestroyImmediate(titanButton);
            
            Button card_button = card.gameObject.AddComponent<Button>();
            
            card_button.onClick.AddListener(() => AddSpecificHeroClicked(temp));

            
        }
        
    }

    /// <summary>
    /// Shows the chosen level on the toggle and sets isOn to false to close the dropdown. Then it
    /// stores the level in the ship data.
    /// </summary>
    public void AiLevelButtonClicked(FightAi.AiDifficultyLevel lvl)
    {
        aiLevelToggle.GetComponentInChildren<Text>().text = lvl.ToString();
        aiLevelToggle.isOn = false;
        editorShip.Ship.ShipController.ShipData.aiDifficultyLevel = lvl;
    }

    /// <summary>
    /// Labels the toggle and closes the dropdown. The score is recomputed before the new category
    /// is assigned.
    /// </summary>
    public void CategoryButtonClicked(ShipCategory cat)
    {
        categoryToggle.GetComponentInChildren<Text>().text = cat.ToString();
        categoryToggle.isOn = false;
        UpdateScore();
        editorShip.Ship.ShipController.ShipCategory = cat;
    }

    /// <summary>
    /// Used by local browser rows to write the clicked file name into the target field.
    /// </summary>
    public void SetFileName(string fileNameIn, InputField target)
    {
        target.text = fileNameIn;
    }

    public void BuildRoomClicked(RoomType type)
    {
        editorShip.BuildNewRoom(type);
        UpdateScore();
    }

    /// <summary>
    /// Loads from the EditorShips/ path named by the file name field. The uuid field is only
    /// overwritten when the loaded ship has an id, so an id-less file leaves the previous uuid text
    /// in place.
    /// </summary>
    public void LoadLocalClicked()
    {
        editorShip.Ship.LoadLocal("EditorShips/" + fileNameInput.text);
        editorShip.Ship.SetupForScene();
        if (editorShip.Ship.ShipController.ShipId != null)
        {
            shipUuidInput.text = editorShip.Ship.ShipController.ShipId;
        }

        browser.SetActive(false);

        updateUIAfterShipLoad();
    }

    

    public void SaveLocalClicked()
    {
        // Copies the form fields into the ship data first, so the saved file holds the typed name,
        // difficulty, AI factor and research levels.
        UpdateOtherShipData();

        editorShip.Ship.SaveLocal("EditorShips/" + fileNameInput.text);

        browser.SetActive(false);
    }

    /// <summary>
    /// Takes one of two paths. If the uuid field is filled, the ship is updated under that id; if
    /// it is empty, CreateShip creates a new ship on the server. Either way it then reloads from
    /// the server using the uuid field.
    /// </summary>
    public void SaveServerClicked()
    {
        // A blank player id is replaced by the string form of Guid.Empty. The heroes below copy
        // this value.
        if (string.IsNullOrEmpty(editorShip.Ship.ShipController.ShipData.playerId)) editorShip.Ship.ShipController.ShipData.playerId = Guid.Empty.ToString();
       
        UpdateOtherShipData();

        foreach (Hero.HeroData commander in editorShip.Ship.ShipController.ShipData.activeHeroes)
        {
            commander.playerid = editorShip.Ship.ShipController.ShipData.playerId;
            // Hero ids starting with this prefix are cleared to empty before saving.
            if (commander.heroId.StartsWith("NEW_HERO_"))
            {
                commander.heroId = string.Empty;
            }
        }

        if (shipUuidInput.text.Length != 0)
        {
            // Strips quotes and surrounding spaces so a quoted id pasted from JSON still works,
            // for example "\"abc\"" becomes abc.
            string shipId = shipUuidInput.text.Replace("\"", string.Empty).Trim();
            editorShip.Ship.ShipController.ShipId = shipId;

            foreach (RoomData data in editorShip.Ship.ShipController.RoomDatas)
            {
                // Rooms that came from a different ship take this ship's id and lose their room
                // id. Rooms already on this ship keep their room id.
                if (data.shipId != shipId)
                {
                    data.shipId = shipId;
                    data.roomId = null;
                }

                // Room hero links are cleared on every room before saving.
                data.heroId = null;

                if (data.roomType.GetCategory() == RoomCategory.MODULE)
                {
                    // Module rooms get fresh module data. The bonus comes from the current upgrade
                    // level's maxEffectRange, the module expiration is DateTime.MaxValue in UTC,
                    // and the stardust expiration is the current game time.
                    UpgradeValue.ModuleRoomUpgradeValue upgradeValues = RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.ModuleRoomUpgradeValue>(data.roomType, data.upgradeLevel);
                    data.moduleData                     = new RoomData.ModuleData();
                    data.moduleData.moduleBonusFactor   = (float)upgradeValues.maxEffectRange;
                    data.moduleData.moduleExpirationDate = DateTime.MaxValue.ToUniversalTime();
                    data.moduleData.stardustExpirationDate = TitanTime.TitanUtcNow();
                }
            }

            editorShip.SaveNetwork();
        }
        else
        {
            CreateShip();
        }

        // Reloads from the uuid field so the editor shows the server's stored version. CreateShip
        // fills that field first when it runs.
        LoadServerClicked();
    }

    /// <summary>
    /// Prepares the ship as new and posts it to the admin create endpoint. Rooms lose their ids and
    /// hero links and are marked built and not destroyed, heroes lose their ids, and the ship id is
    /// cleared.
    /// </summary>
    private void CreateShip()
    {
        for (int i = 0; i < editorShip.Ship.ShipController.RoomDatas.Count; i++)
        {
            RoomData roomData = editorShip.Ship.ShipController.RoomDatas[i];

            roomData.roomId = string.Empty;

            roomData.heroId = null;

            roomData.buildFinished = true;
            roomData.destroyed = false;
        }

        foreach (Hero.HeroData commander in editorShip.Ship.ShipController.ShipData.activeHeroes)
        {
            commander.heroId = string.Empty;
            commander.playerid = editorShip.Ship.ShipController.ShipData.playerId;
        }

        editorShip.Ship.ShipController.ShipId = null;

        string target = Properties.instance.urls.admin.createShip;

        TitanWWW     request = new TitanWWW(target, editorShip.Ship.ShipController.ShipData);
        // This call is not yielded on, and the next lines read request.answer at once. The call
        // therefore has to leave the answer filled when it returns.
        CommunicationUtils.WaitForAdminRequest(request);

        Debug.Log(TitanTime.TitanNow().ToLocalTime() + " - Save success : " + request.answer.isSuccess);

        ShipData data = JsonConvert.DeserializeObject<ShipData>(request.answer.text);
        // The new server id goes into the uuid field, which the LoadServerClicked call that
        // follows in SaveServerClicked then uses.
        shipUuidInput.text = data.shipId;
        editorShip.Ship.LoadFromData(data);
        
        updateUIAfterShipLoad();
    }

    /// <summary>
    /// Copies the form into the ship. int.Parse and float.Parse throw a FormatException on text
    /// that is not a number, and float.Parse follows the current culture's decimal separator.
    /// </summary>
    internal void UpdateOtherShipData()
    {
        editorShip.Ship.ShipController.ShipName = shipNameInput.text;
        editorShip.Ship.ShipController.ShipDifficulty = int.Parse(difficultyInput.text);
        editorShip.Ship.ShipController.ShipData.aiDifficultyFactor = float.Parse(aiFactorInput.text);

        // Rebuilds researchLevels from ArmoryUpgrades every time. Each key is the research enum
        // name converted by EnumNameToCamelCaseStartingLower, and each value is that research's
        // level.
        editorShip.Ship.ShipController.ShipData.researchLevels = new Dictionary<string, int>();
        foreach (ArmoryResearchType readKey in editorShip.Ship.ShipController.ShipData.ArmoryUpgrades.Keys)
        {
            editorShip.Ship.ShipController.ShipData.researchLevels.Add(readKey.ToString().EnumNameToCamelCaseStartingLower(), editorShip.Ship.ShipController.ShipData.ArmoryUpgrades[readKey]);
        }
    }

    public void LoadServerClicked()
    {
        StartCoroutine(LoadServerInternal());
    }

    /// <summary>
    /// Fetches a ship by the uuid field with quotes removed. On failure it logs the error, sets
    /// shipLoadSuccess to false and leaves the current ship untouched.
    /// </summary>
    private IEnumerator LoadServerInternal()
    {
        string id    = shipUuidInput.text.Replace("\"", string.Empty);
        string url     = string.Format(Properties.instance.urls.client.getOtherShip, id);
        TitanWWW     request = new TitanWWW(url);
        yield return StartCoroutine(CommunicationUtils.Instance.WaitForRequest(request, false));

        if (!request.answer.isSuccess)
        {
            Debug.LogError(request.answer.error);
            shipLoadSuccess = false;
            yield break;
        }
        shipLoadSuccess = true;

        ShipData data = JsonConvert.DeserializeObject<ShipData>(request.answer.text);

        int bridgeCount = 0;
        // Walks the rooms backwards so RemoveAt does not shift rooms not yet visited. The first
        // bridge met is kept, which is the one with the highest index. For example, with bridges
        // at indexes 2 and 7, index 7 is kept and index 2 is removed.
        for (int i = data.rooms.Count - 1; i >= 0; i--)
        {
            if (data.rooms[i].roomType == RoomType.BRIDGE)
            {
                bridgeCount++;
                if (bridgeCount > 1)
                {
                    Debug.LogWarning("Ship contains more than 1 BRIDGE! - removing redundant Bridge " + data.rooms[i].roomId);
                    data.rooms.RemoveAt(i);
                }
            }
        }

        editorShip.Ship.LoadFromData(data);
        updateUIAfterShipLoad();
    }

    /// <summary>
    /// Resets the hero rows and form fields after any ship load, then refreshes all panels and the
    /// score.
    /// </summary>
    private void updateUIAfterShipLoad()
    {
        foreach (GameObject lineObj in heroLines.Values)
        {
            // Destroy only takes effect at the end of the frame. The map is replaced at once, so
            // UpdateUi builds fresh rows for the new ship's heroes.
            Destroy(lineObj);
        }

        heroLines = new Dictionary<Hero, GameObject>();

        shipNameInput.text = editorShip.Ship.ShipController.ShipName;
        difficultyInput.text = editorShip.Ship.ShipController.ShipDifficulty.ToString();
        aiFactorInput.text = editorShip.Ship.ShipController.ShipData.aiDifficultyFactor.ToString();

        UpdateUi();
        UpdateScore();
    }

    /// <summary>
    /// Does nothing without a selected room. The pathfinder is marked for update before the
    /// corridors are rebuilt, so the toggled door is taken into account.
    /// </summary>
    public void DoorClicked()
    {
        if (worldInput.Selected == null) return;

        worldInput.Selected.ToggleDoor(true);
        editorShip.Ship.CorridorPathfinder.MustUpdate();
        editorShip.Ship.UpdateCorridors(false);
    }

    public void RemoveClicked()
    {
        // Ignores the request when no room is selected or the selected room is the bridge, so a
        // ship always keeps its bridge.
        if (worldInput.Selected == null || worldInput.Selected.data.roomType == RoomType.BRIDGE) return;

        editorShip.RemoveRoom(worldInput.Selected);
        UpdateScore();
    }

    /// <summary>
    /// Colors each room red if it fails validation and white otherwise. Corridors are only rebuilt
    /// when every room passes. Reading Renderer.material gives each renderer its own material
    /// instance.
    /// </summary>
    public void ValidateClicked()
    {
        bool success = true;
        // The pathfinder is marked for update before validation runs, so corridor checks use the
        // current layout.
        editorShip.Ship.CorridorPathfinder.MustUpdate();
        foreach (Room room in editorShip.Ship.Rooms)
        {
            Color color;

            if (!editorShip.Ship.ValidateSingleRoom(room))
            {
                color = Color.red;
                success = false;
            }
            else
            {
                color = Color.white;
            }

            room.GetComponentInChildren<Renderer>().material.color = color;
        }

        if (success)
        {
            editorShip.Ship.UpdateCorridors(false);
        }

        UpdateScore();
    }

    public void DowngradeClicked()
    {
        if (worldInput.Selected == null) return;

        // Moves one level down and refreshes the selected room's label. ChangeUpgradeLevel rejects
        // any level outside the range that has upgrade data.
        ChangeUpgradeLevel(worldInput.Selected.data.upgradeLevel - 1);
        worldInput.UpdateRoomText();
    }

    public void UpgradeClicked()
    {
        if (worldInput.Selected == null) return;

        ChangeUpgradeLevel(worldInput.Selected.data.upgradeLevel + 1);
        worldInput.UpdateRoomText();
    }

    /// <summary>
    /// Accepts levels from 1 to upgradeValues.Length - 1. For example, if Length is 6, levels 1 to
    /// 5 are accepted, and 0 or 6 only log a warning and leave the level unchanged. Callers must
    /// check that a room is selected, because this method reads it without a check.
    /// </summary>
    public void ChangeUpgradeLevel(int newLevel)
    {
        UpgradeValue.RoomProperties roomValues = RoomPropertiesManager.Instance.GetRoomProperties(worldInput.Selected.data.roomType);
        if (newLevel <= 0 || newLevel >= roomValues.upgradeValues.Length)
        {
            Debug.LogWarning("Can't upgrade " + worldInput.Selected.data.roomType + " to level " + newLevel + ", no upgrade data for this level found");
        }
        else
        {
            worldInput.Selected.data.upgradeLevel = newLevel;
            worldInput.Selected.UpdateModel();
            if (worldInput.Selected.data.roomType == RoomType.BRIDGE)
            {
                // Only a bridge level change triggers CheckShipUpgrade on the ship.
                editorShip.Ship.CheckShipUpgrade();
            }
        }

        UpdateUi();
    }

    /// <summary>
    /// Adds upgradeLevel * 2 for the bridge and 1.08 raised to the current level's requirement for
    /// each ability room; other rooms add nothing. For example, a level 5 bridge plus one ability
    /// with requirement 10 gives 10 + 2.16, which is shown as 12.
    /// </summary>
    internal void UpdateScore()
    {
        float score = 0;

        foreach (Room room in editorShip.Ship.Rooms)
        {
            if (room.data.roomType == RoomType.BRIDGE)
            {
                score += room.data.upgradeLevel * 2;
            }
            else if (room.data.roomType.IsAbility())
            {
                score += Mathf.Pow(1.08f, RoomPropertiesManager.Instance.GetRoomProperties(room.data.roomType).upgradeValues[room.data.upgradeLevel].requirement);
            }
        }

        // The cast to int truncates the fraction.
        scoreText.text = string.Empty + (int) score;
        // EnemyPower is cleared just before GetPower is read for the power label.
        editorShip.Ship.EnemyPower = null;
        powerText.text = editorShip.Ship.GetPower().ToString();
    }

    /// <summary>
    /// Lists the *.json files in the editor ships folder and builds a ShipData for each from
    /// PlayerPrefs or the resource. It then shows them in the browser with their file names.
    /// </summary>
    public void RefreshBrowserLocal(InputField target)
    {
        DirectoryInfo di = new DirectoryInfo("Assets/Resources/EditorShips/");
        FileInfo[] fileInfo = di.GetFiles("*.json");
        List<ShipData> ships = new List<ShipData>();

        List<string> fileNames = new List<string>();

        foreach (FileInfo fi in fileInfo)
        {
            string filename = fi.Name;
            fileNames.Add(filename);

            // Removes the five characters of ".json" to get the resource name, for example
            // "alpha.json" becomes "alpha". The stored file names keep the extension.
            filename = filename.Substring(0, filename.Length - 5); // .json

            TextAsset ta = ResourceLoader.Instance.Load<TextAsset>("EditorShips/" + filename);
            // As in Ship.LoadLocal, a ship saved locally overrides the file.
            string json = PlayerPrefs.HasKey("EditorShips/" + filename) ? PlayerPrefs.GetString("EditorShips/" + filename) : ta.text;
            ShipData data = JsonConvert.DeserializeObject<ShipData>(json);
            ships.Add(data);
        }

        FillBrowser(ships, fileNames, target);
    }

    /// <summary>
    /// Clears the browser and adds one row per ship across three grids: a clickable name plus level
    /// and category labels. ships[i] and filenames[i] refer to the same ship because both lists are
    /// filled in the same loop.
    /// </summary>
    private void FillBrowser(List<ShipData> ships, List<string> filenames, InputField target)
    {
        ClearBrowser();

        for (int i = 0; i < ships.Count; i++)
        {
            ShipData ship = ships[i];
            GameObject obj = Instantiate(emptyButtonPrefab);
            obj.transform.SetParent(browserNameGrid.transform);
            obj.GetComponentsInChildren<TextMeshProUGUI>(true)[0].text = ship.name;
            obj.name = $"Ship {ship.name} Button";
            Button objButton = obj.GetComponent<Button>();
            string tempUuid = ship.shipId;

            // Listeners run in the order they were added. The id is written first, then the
            // browser closes, then in local mode the file name is written over the same target.
            objButton.onClick.AddListener(() => SetServerShip(tempUuid, target));
            objButton.onClick.AddListener(() => browser.SetActive(false));

            if (filenames != null)
            {
                string tempName = filenames[i];
                objButton.onClick.AddListener(() => SetFileName(tempName, target));
            }

            obj = Instantiate(emptyButtonPrefab);
            // The level and category cells are labels only, so they are made non-interactable.
            obj.GetComponent<Button>().interactable = false;
            obj.transform.SetParent(browserLevelGrid.transform);
            obj.GetComponentsInChildren<TextMeshProUGUI>(true)[0].text = ship.difficulty + string.Empty;
            obj.name = $"Level label {ship.name}";

            obj = Instantiate(emptyButtonPrefab);
            obj.GetComponent<Button>().interactable = false;
            obj.transform.SetParent(browserCategoryGrid.transform);
            obj.GetComponentsInChildren<TextMeshProUGUI>(true)[0].text = ship.category.ToString();
            obj.name = $"Level label {ship.name}";
        }
    }

    public void RefreshBrowserServer(InputField target)
    {
        StartCoroutine(RefreshBrowserInternal(target));
    }

    /// <summary>
    /// Loads every AI ship from the admin endpoint and throws TitanException when the answer
    /// carries any error text. Passing null for file names means a click only sets the ship id.
    /// </summary>
    private IEnumerator RefreshBrowserInternal(InputField target)
    {
        Debug.Log("Asking for server ships...");
        string url = Properties.instance.urls.admin.getAiShips;
        TitanWWW request = new TitanWWW(url);
        yield return StartCoroutine(CommunicationUtils.Instance.WaitForRequest(request, false));

        Debug.Log("Server ship received");

        if (request.answer.error != string.Empty) throw new TitanException(request.answer.error);

        ShipData[] shipsFromServer = JsonConvert.DeserializeObject<ShipData[]>(request.answer.text);
        List<ShipData> ships = new List<ShipData>(shipsFromServer);

        Debug.Log("Server ship loaded");

        FillBrowser(ships, null, target);
    }

    /// <summary>
    /// Destroy is deferred to the end of the frame, so destroying children while iterating the
    /// transform does not disturb the loop.
    /// </summary>
    private void ClearBrowser()
    {
        foreach (Transform item in browserNameGrid.transform)
        {
            Destroy(item.gameObject);
        }

        foreach (Transform item in browserLevelGrid.transform)
        {
            Destroy(item.gameObject);
        }

        foreach (Transform item in browserCategoryGrid.transform)
        {
            Destroy(item.gameObject);
        }
    }

    private void SetServerShip(string shipUuid, InputField target)
    {
        // Ships without an id leave the target field unchanged.
        if (shipUuid == null) return;

        target.text = shipUuid;
    }

    /// <summary>
    /// Keyboard shortcuts: R toggles the door, 1 upgrades and 2 downgrades the selected room.
    /// </summary>
    internal void Update()
    {
        if (Input.GetKeyDown(KeyCode.R))
        {
            DoorClicked();
        }

        if (Input.GetKeyDown(KeyCode.Alpha1))
        {
            UpgradeClicked();
        }

        if (Input.GetKeyDown(KeyCode.Alpha2))
        {
            DowngradeClicked();
        }
    }

    /// <summary>
    /// Refreshes the toggle labels, the armory rows and the hero rows from the ship data, then
    /// recomputes the score.
    /// </summary>
    internal void UpdateUi()
    {
        categoryToggle.GetComponentInChildren<Text>().text = editorShip.Ship.ShipController.ShipCategory.ToString();
        aiLevelToggle.GetComponentInChildren<Text>().text = editorShip.Ship.ShipController.ShipData.aiDifficultyLevel.ToString();

        foreach (var armoryData in Enum.GetValues(typeof(ArmoryResearchType)))
        {
            if (!armoryLines.ContainsKey((ArmoryResearchType)armoryData))
            {
                armoryLines.Add((ArmoryResearchType) armoryData, Instantiate(armoryResearchPrefab));
                Transform res = armoryLines[(ArmoryResearchType)armoryData].transform;
                res.SetParent(transform.Find("ArmoryUpgradesPanel/Content/Grid"));
                res.Find("Text").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("ResearchName_" + armoryData);
                ArmoryResearchType temp = (ArmoryResearchType) armoryData;
                res.Find("PlusButton").GetComponent<Button>().onClick.AddListener(() => increaseArmoryResearch(temp));
                res.Find("MinusButton").GetComponent<Button>().onClick.AddListener(() => decreaseArmoryResearch(temp));
            }

            TextMeshProUGUI textComp = armoryLines[(ArmoryResearchType)armoryData].transform.Find("Level").GetComponent<TextMeshProUGUI>();
            textComp.text = editorShip.Ship.ShipController.ShipData.ArmoryUpgrades[(ArmoryResearchType) armoryData].ToString();
            List<Room> armorys = editorShip.Ship.GetAllRoomsOfType(RoomType.ARMORY);
            
            // A research level is shown in red when it is above 0 and either the ship has no
            // armory or the first armory's level is below that research level's
            // requiredArmoryLevel. For example, research level 3 that needs armory 4, with the
            // armory at level 2, shows red.
            if (editorShip.Ship.ShipController.ShipData.ArmoryUpgrades[(ArmoryResearchType) armoryData] > 0 &&
                (armorys == null ||
                 armorys.Count == 0 ||
                 ArmoryManager.GetResearchArmoryData()[(ArmoryResearchType)armoryData][editorShip.Ship.ShipController.ShipData.ArmoryUpgrades[(ArmoryResearchType) armoryData]].
                     requiredArmoryLevel >
                 armorys[0].data.upgradeLevel))
            {
                textComp.color = Color.red;
            }
            else
            {
                textComp.color = Color.white;
            }
        }

        // Heroes are assigned to rooms first, so the GetAssignedRoom checks below reflect the
        // current layout.
        editorShip.Ship.AssignHeroesToRooms();
        heroTypesList.gameObject.SetActive(false);
        foreach (Hero activeCommander in editorShip.Ship.GetActiveHeroes())
        {
            // A row and its button listeners are created only the first time a Hero object is
            // seen. Later calls only refresh the level, colors, trait levels and stars.
            if (!heroLines.ContainsKey(activeCommander))
            {
                heroLines.Add(activeCommander, Instantiate(heroLinePrefab));
                Transform res = heroLines[activeCommander].transform;
                res.SetParent(transform.Find("HeroPanel/Content/Grid"));
                Hero temp = activeCommander;
                res.Find("PlusButton").GetComponent<Button>().onClick.AddListener(() => increaseHeroLevel(temp));
                res.Find("MinusButton").GetComponent<Button>().onClick.AddListener(() => decreaseHeroLevel(temp));
                res.Find("DeleteButton").GetComponent<Button>().onClick.AddListener(() => removeHero(temp));
                res.Find("StarContainer").GetComponent<Button>().onClick.AddListener(() => increaseHeroStarLevel(temp));
                heroLines[activeCommander].transform.Find("Text").GetComponent<TextMeshProUGUI>().text = activeCommander.GetHeroType().GetLocalizedName();
                heroLines[activeCommander].transform.Find("Portrait").GetComponent<Image>().sprite = activeCommander.GetHeroType().GetSmallImage(true);
                heroLines[activeCommander].transform.Find("WeaponType").GetComponent<Image>().sprite = activeCommander.GetHeroType().GetWeaponTypeImage();
                Transform traitLayout = heroLines[activeCommander].transform.Find("Traits");
                // Trait slots are named LevelEditorTrait1 to LevelEditorTrait4 and matched to
                // traits by position. Slots beyond the hero's trait count are hidden.
                int traitIndex = 0;
                foreach (Trait trait in activeCommander.GetTraits())
                {
                    Transform trait_UI = traitLayout.Find("LevelEditorTrait" + (traitIndex + 1));
                    trait_UI.gameObject.SetActive(true);
                    trait_UI.Find("Text").GetComponent<TextMeshProUGUI>().text = trait.GetLocalizedName();
                    int temp2 = traitIndex;
                    trait_UI.Find("PlusButton").GetComponent<Button>().onClick.AddListener(() => increaseTraitLevel(temp, temp2));
                    trait_UI.Find("MinusButton").GetComponent<Button>().onClick.AddListener(() => decreaseTraitLevel(temp, temp2));
                    traitIndex++;
                }

                for (int i = traitIndex; i < 4; i++)
                {
                    traitLayout.Find("LevelEditorTrait" + (i + 1)).gameObject.SetActive(false);
                }
            }

            heroLines[activeCommander].transform.Find("Level/Text").GetComponent<TextMeshProUGUI>().text = activeCommander.GetLevel().ToString();
            // The hero's name, and each trait name below, turns red when the hero has no assigned
            // room.
            heroLines[activeCommander].transform.Find("Text").GetComponent<TextMeshProUGUI>().faceColor =
                activeCommander.GetAssignedRoom() != null ? Color.white : Color.red;

            Transform traitContainer = heroLines[activeCommander].transform.Find("Traits");
            for (int i = 0; i < activeCommander.GetTraits().Length; i++)
            {
                Transform trait_UI = traitContainer.Find("LevelEditorTrait" + (i + 1));
                trait_UI.Find("Text").GetComponent<TextMeshProUGUI>().faceColor =
                    activeCommander.GetAssignedRoom() != null ? Color.white : Color.red;
                trait_UI.Find("Level").GetComponent<TextMeshProUGUI>().text = activeCommander.GetTraitLevels()[i].ToString();
            }

            heroLines[activeCommander].transform.Find("StarContainer").GetComponent<StarContainer>()
                .Set(activeCommander.GetCurrentStarLevel(), activeCommander.GetHeroType().maxStars);
        }

        UpdateScore();
    }

    /// <summary>
    /// Caps the level at the research data length minus one, for example 5 when there are 6
    /// entries. The decrease below stops at 0.
    /// </summary>
    private void increaseArmoryResearch(ArmoryResearchType researchType)
    {
        if (editorShip.Ship.ShipController.ShipData.ArmoryUpgrades[researchType] >= ArmoryManager.GetResearchArmoryData()[researchType].Length - 1) return;
        
        editorShip.Ship.ShipController.ShipData.ArmoryUpgrades[researchType]++;
        UpdateUi();
    }

    private void decreaseArmoryResearch(ArmoryResearchType researchType)
    {
        if (editorShip.Ship.ShipController.ShipData.ArmoryUpgrades[researchType] == 0) return;
        
        editorShip.Ship.ShipController.ShipData.ArmoryUpgrades[researchType]--;
        UpdateUi();
    }

    /// <summary>
    /// Adds the gap between the cumulative requiredXpAbs of the next and the current level. For
    /// example, 300 at level 3 and 500 at level 4 adds 200 xp, which moves the hero up one level.
    /// </summary>
    private void increaseHeroLevel(Hero hero)
    {
        if (hero.GetLevel() >= hero.GetMaxLevel())
        {
            Debug.LogWarning("max hero level reached");
            return;
        }

        hero.DebugGainXp(GameSettingsManager.Instance.GameSettings.heroSettings.levelProgression[hero.GetLevel() + 1].requiredXpAbs - GameSettingsManager.Instance.GameSettings.heroSettings.levelProgression[hero.GetLevel()].requiredXpAbs);
        UpdateUi();
    }

    private void decreaseHeroLevel(Hero hero)
    {
        if (hero.GetLevel() <= 1)
        {
            Debug.LogWarning("min hero level reached");
            return;
        }

        // Subtracts the current level entry's requiredXp. Level 1 is the floor.
        hero.DebugGainXp(-GameSettingsManager.Instance.GameSettings.heroSettings.levelProgression[hero.GetLevel()].requiredXp);
        UpdateUi();
    }

    /// <summary>
    /// Cycles the stars from 1 up to maxStars and back to 1. For example, with a maximum of 5,
    /// clicking at 5 stars gives 1.
    /// </summary>
    private void increaseHeroStarLevel(Hero hero)
    {
        if (hero.data.currentStars >= hero.GetHeroType().maxStars)
        {
            hero.data.currentStars = 1;
        }
        else
        {
            hero.data.currentStars++;
        }

        UpdateUi();
    }

    private void increaseTraitLevel(Hero hero, int traitIndex)
    {
        // The cap for each trait comes from the star progression entry for the current star level,
        // indexed by trait position. The decrease below stops at 1.
        if (hero.data.traitLevels[traitIndex] >= GameSettingsManager.Instance.GameSettings.heroSettings.starProgression[hero.GetCurrentStarLevel()].traitMaxLevels[traitIndex])
        {
            Debug.LogWarning("max trait level reached");
            return;
        }

        hero.data.traitLevels[traitIndex]++;
        UpdateUi();
    }

    private void decreaseTraitLevel(Hero hero, int traitIndex)
    {
        if (hero.data.traitLevels[traitIndex] <= 1)
        {
            Debug.LogWarning("min trait level reached");
            return;
        }

        hero.data.traitLevels[traitIndex]--;
        UpdateUi();
    }

    public void FightClicked()
    {
        StartCoroutine(FightClickedInternal());
    }

    /// <summary>
    /// Sets the EditorFight flag in PlayerPrefs, fetches the player and the enemy ship into two
    /// files one after the other, then loads the Common scene. If either fetch throws, the
    /// coroutine stops before the scene changes.
    /// </summary>
    private IEnumerator FightClickedInternal()
    {
        PlayerPrefs.SetString("EditorFight", "true");
        PlayerPrefs.Save();

        yield return StartCoroutine(SaveShipToFile(fightPlayerShip.text, "EditorPlayerShip.json"));
        yield return StartCoroutine(SaveShipToFile(shipUuidInput.text, "EditorEnemyShip.json"));

        SceneManager.LoadScene("Common");
    }

    /// <summary>
    /// Fetches a ship by id and writes the raw answer text to the named file in the editor ships
    /// folder. StreamWriter replaces any existing file.
    /// </summary>
    private IEnumerator SaveShipToFile(string shipId, string fileName)
    {
        shipId              = shipId.Replace("\"", string.Empty);
        string url          = string.Format(Properties.instance.urls.client.getOtherShip, shipId);
        TitanWWW request    = new TitanWWW(url);
        yield return StartCoroutine(CommunicationUtils.Instance.WaitForRequest(request, false));

        Debug.Log(shipId + " - " + TitanTime.TitanNow().ToLocalTime() + " - Loaded : " + request.answer.isSuccess);

        if (request.answer.error != string.Empty) throw new TitanException(request.answer.error);

        using (StreamWriter writer = new StreamWriter("Assets/Resources/EditorShips/" + fileName))
        {
            writer.WriteLine(request.answer.text);
            writer.Flush();
        }
    }

    /// <summary>
    /// Always resets the editor to the default ship data first. When a file name is given, ".json"
    /// is added for the existence check, for example "foo" checks "foo.json". If that file already
    /// exists, the method logs an error and stops, with the default ship still loaded.
    /// </summary>
    public void NewClicked()
    {
        editorShip.Ship.LoadLocal("defaultshipdata");
        editorShip.Ship.SetupForScene();
        updateUIAfterShipLoad();

        browser.SetActive(false);
        string newShip = fileNameInput.text;

        if (newShip.Length > 0)
        {
            if (!newShip.EndsWith(".json")) newShip += ".json";

            string filePath = "Assets/Resources/EditorShips/" + newShip;
            if (System.IO.File.Exists(filePath))
            {
                Debug.LogError("File already exists : " + filePath);
                return;
            }

            // Creates an empty file, then saves the ship under the name exactly as typed, without
            // the added extension.
            FileStream fs = System.IO.File.Create(filePath);
            fs.Close();

            editorShip.Ship.SaveLocal("EditorShips/" + fileNameInput.text);
            browser.SetActive(false);
        }
    }

    public void LocalBrowserClicked()
    {
        browser.SetActive(true);
        RefreshBrowserLocal(fileNameInput);
    }

    public void ServerBrowserClicked()
    {
        browser.SetActive(true);
        RefreshBrowserServer(shipUuidInput);
    }

    public void ConvertClicked()
    {
        Debug.Log(editorShip.Convert());
        UpdateUi();
    }

    /// <summary>
    /// Used by the batch loop: converts the ship, refreshes the UI and returns the kind of change
    /// made.
    /// </summary>
    private FixType Convert()
    {
        FixType fix = editorShip.Convert();
        UpdateUi();
        return fix;
    }

    /// <summary>
    /// Builds the hero cards only on the first call. After that it just shows the grid again.
    /// </summary>
    public void AddHeroClicked()
    {
        if (!heroButtonsGenerated) 
        {
            generateHeroButtons();
            heroButtonsGenerated = true;
        }
        heroTypesList.gameObject.SetActive(true);
    }

    public void AddSpecificHeroClicked(Hero hero)
    {
        // Raises the hero toward bridge level × 3. For example, a level 4 bridge and a level 1
        // hero give 11 steps. A hero already at or above that level gets none, and each step stops
        // at the hero's maximum level.
        int addLevels = editorShip.Ship.Bridge.data.upgradeLevel * 3 - hero.GetLevel();
        for (int i = 0; i < addLevels; i++)
        {
            increaseHeroLevel(hero);
        }

        editorShip.AddHero(hero);
        UpdateUi();
    }

    /// <summary>
    /// Removes the hero from the ship and destroys its row. The map entry is removed at once, so
    /// UpdateUi does not refresh the destroyed row.
    /// </summary>
    private void removeHero(Hero c)
    {
        editorShip.RemoveCommander(c);
        Destroy(heroLines[c]);
        heroLines.Remove(c);
        UpdateUi();
    }

    public void BatchProcessShips()
    {
        StartCoroutine(batchProcessShipsInternal());
    }

    /// <summary>
    /// Reads comma-separated ship ids from the shipids resource and processes each one in turn. It
    /// counts each outcome and logs running totals after every ship and full id lists at the end.
    /// </summary>
    private IEnumerator batchProcessShipsInternal()
    {
        float startTime = Time.time;

        TextAsset ta = ResourceLoader.Instance.Load<TextAsset>("EditorShips/shipids");
        if (ta == null)
        {
            Debug.LogWarning("could not find ship ids file");
            yield break;
        }

        int ships_total = 0;
        int ships_bad = 0;
        int ships_easy = 0;
        int ships_hard = 0;
        int ships_skipped = 0;
        int ships_notfound = 0;
        int ships_rotated = 0;

        string[] ids = ta.text.Split(',');

        Debug.Log($"Total ships to convert : {ids.Length}");

        List<string> hardFixed = new List<string>();
        List<string> notFixed = new List<string>();
        List<string> easyFixed = new List<string>();
        List<string> notTouched = new List<string>();
        List<string> notFound = new List<string>();
        List<string> rotatedList = new List<string>();

        foreach (string id in ids)
        {
            // Only ids of exactly 36 characters are processed. Any other id is logged and skipped
            // without being counted.
            if (id.Length != 36)
            {
                Debug.LogError("Invalid ship id : " + id);
                continue;
            }

            ships_total++;

            shipUuidInput.text = id.Trim();

            // Waits for the load, which sets shipLoadSuccess before the check below.
            yield return StartCoroutine(LoadServerInternal());

            if (!shipLoadSuccess)
            {
                ships_notfound++;
                notFound.Add(id);
                continue;
            }

            // Snapshot of the ship data before conversion, used as the reference for both checks
            // below.
            ShipData beforeCopy = new ShipData(editorShip.Ship.ShipController.ShipData);

            FixType fix = Convert();
            switch (fix)
            {
                case FixType.NONE:
                    ships_skipped++;
                    notTouched.Add(id);
                    break;
                case FixType.ROTATED:
                    ships_rotated++;
                    rotatedList.Add(id);
                    break;
                case FixType.EASY:
                    ships_easy++;
                    easyFixed.Add(id);
                    break;
                case FixType.HARD:
                    ships_hard++;
                    hardFixed.Add(id);
                    break;
                case FixType.FAILED:
                    ships_bad++;
                    notFixed.Add(id);
                    break;
                default:
                    // EASY_DOOR and NOT_NECESSARY share values with ROTATED and NONE, so they are
                    // counted under those cases. Any other value throws.
                    throw new ArgumentOutOfRangeException();
            }

            // Failed conversions are counted but not saved. Every other outcome is checked, saved,
            // reloaded and checked again against the first snapshot.
            if (fix != FixType.FAILED)
            {
                ShipData afterConvertCopy = new ShipData(editorShip.Ship.ShipController.ShipData);

                if (!CheckConversionShipData(beforeCopy, afterConvertCopy))
                    throw new TitanException("Conversion failed " + id);

                SaveServerClicked();
                yield return StartCoroutine(LoadServerInternal());

                ShipData afterSaveCopy = new ShipData(editorShip.Ship.ShipController.ShipData);

                if (!CheckConversionShipData(beforeCopy, afterSaveCopy))
                {
                    Debug.LogError("ROOMS BEFORE\n" + JsonConvert.SerializeObject(beforeCopy.rooms));

                    Debug.LogError("ROOMS AFTER\n" + JsonConvert.SerializeObject(afterSaveCopy.rooms));

                    Debug.LogError("COMMANDERS BEFORE\n" + JsonConvert.SerializeObject(beforeCopy.activeHeroes));

                    Debug.LogError("COMMANDERS AFTER\n" + JsonConvert.SerializeObject(afterSaveCopy.activeHeroes));

                    Debug.LogError("FULL BEFORE\n" + JsonConvert.SerializeObject(beforeCopy));

                    Debug.LogError("FULL AFTER\n" + JsonConvert.SerializeObject(afterSaveCopy));

                    throw new TitanException("Conversion failed (after save) " + id);
                }
            }

            // The average covers every counted ship, including those not found. For example, 50 s
            // over 10 ships gives 5 s each.
            float timePerShip = (Time.time - startTime) / ships_total;

            Debug.LogFormat("TotalLoaded:{0}, Skipped:{1}, NotFound:{2}, Rotated:{3} Easy:{4}, Hard:{5}, NotFixed:{6}, TimePerShip:{7}", ships_total, ships_skipped, ships_notfound,
                            ships_rotated, ships_easy, ships_hard, ships_bad, timePerShip);
        }

        Debug.Log("Processed " + ships_total + " ships. Invalid: " + ships_bad + " time needed: " + (int) (Time.time - startTime) + "s");
        Debug.LogFormat("Skipped : {0}", string.Join(",", notTouched.ToArray()));
        Debug.LogFormat("Hard fixed : {0}", string.Join(",", hardFixed.ToArray()));
        Debug.LogFormat("Not fixed : {0}", string.Join(",", notFixed.ToArray()));
        Debug.LogFormat("Easy fixed : {0}", string.Join(",", easyFixed.ToArray()));
        Debug.LogFormat("NotFound : {0}", string.Join(",", notFound.ToArray()));
        Debug.LogFormat("Rotated : {0}", string.Join(",", rotatedList.ToArray()));
    }

    /// <summary>
    /// Compares two ship snapshots field by field, matching heroes by heroId and rooms by roomId.
    /// It logs the first difference it finds and returns false there, or returns true when
    /// everything matches.
    /// </summary>
    private bool CheckConversionShipData(ShipData a, ShipData b)
    {
        if (a.activeHeroes.Length != b.activeHeroes.Length)
        {
            Debug.LogError("Different number of activeHeroes");
            return false;
        }

        foreach (Hero.HeroData aHero in a.activeHeroes)
        {
            bool bFound = false;

            foreach (Hero.HeroData bHero in b.activeHeroes)
            {
                // This inner loop has no break, so every hero in b that shares the id is compared.
                if (aHero.heroId != bHero.heroId) continue;

                bFound = true;

                if (!CheckConversionCommander(aHero, bHero))
                {
                    Debug.LogError("Different activeHeroes");
                    return false;
                }
            }

            if (!bFound)
            {
                Debug.LogError("Missing activeHeroes in b");
                return false;
            }
        }

        if (a.ArmoryUpgrades.Count != b.ArmoryUpgrades.Count)
        {
            Debug.LogError("Different research count");
            return false;
        }

        foreach (ArmoryResearchType readKey in a.ArmoryUpgrades.Keys)
        {
            if (a.ArmoryUpgrades[readKey] != b.ArmoryUpgrades[readKey])
            {
                Debug.LogError("Different research values");
                return false;
            }
        }

        if (a.aiDifficultyFactor != b.aiDifficultyFactor)
        {
            Debug.LogError("Different ai difficulty");
            return false;
        }

        if (a.category != b.category)
        {
            Debug.LogError("Different category");
            return false;
        }

        if (a.difficulty != b.difficulty)
        {
            Debug.LogError("Different difficulty");
            return false;
        }

        if (a.name != b.name)
        {
            Debug.LogError("Different names");
            return false;
        }

        if (a.playerId != b.playerId)
        {
            Debug.LogError("Different player ids");
            return false;
        }

        if (a.rebuildStartedAt != b.rebuildStartedAt)
        {
            Debug.LogError("Different rebuild dates");
            return false;
        }

        if (a.rooms.Count != b.rooms.Count)
        {
            Debug.LogError("Different room count");
            return false;
        }

        foreach (RoomData aRoom in a.rooms)
        {
            bool bFound = false;

            foreach (RoomData bRoom in b.rooms)
            {
                // Stops at the first room in b with the same id.
                if (aRoom.roomId != bRoom.roomId) continue;

                bFound = true;
                if (!CheckConversionRoom(aRoom, bRoom))
                {
                    Debug.LogError("Difference in room");
                    return false;
                }

                break;
            }

            if (!bFound)
            {
                Debug.LogError("Missing room in b");

                // When a room is missing, both id lists are logged as comma-separated strings for
                // comparison.
                string roomIdStringA = string.Empty;
                foreach (RoomData roomData in a.rooms)
                {
                    roomIdStringA += roomData.roomId + ",";
                }

                Debug.LogError("A : " + roomIdStringA);

                string roomIdStringB = string.Empty;
                foreach (RoomData roomData in b.rooms)
                {
                    roomIdStringB += roomData.roomId + ",";
                }
                
                Debug.LogError("B : " + roomIdStringB);

                return false;
            }
        }

        if (a.shipId != b.shipId)
        {
            Debug.LogError("Different ship ids");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Compares the saved fields of two rooms. Resources may differ by up to 20, for example 100
    /// against 115 passes but 100 against 121 fails.
    /// </summary>
    private static bool CheckConversionRoom(RoomData a, RoomData b)
    {
        if (a.buildFinished != b.buildFinished)
        {
            Debug.LogErrorFormat("Different build finished (id:{0})", a.roomId);
            return false;
        }

        if (a.destroyed != b.destroyed)
        {
            Debug.LogErrorFormat("Different destroyed");
            return false;
        }


        if (a.roomId != b.roomId)
        {
            Debug.LogError("Different room id");
            return false;
        }

        if (a.heroId != b.heroId)
        {
            Debug.LogError("Different activeHeroes id");
            return false;
        }

        if (a.health != b.health)
        {
            Debug.LogError("Different health");
            return false;
        }

        if (!CheckConversionModuleData(a.moduleData, b.moduleData))
        {
            Debug.LogError("Different module data");
            return false;
        }

        if (a.shipId != b.shipId)
        {
            Debug.LogError("Different ship ids");
            return false;
        }

        if (!CustomDateEqual(a.upgradeDate, b.upgradeDate))
        {
            Debug.LogErrorFormat("Different upgrade date (a:{0}, b:{1}, compare:{2})", a.upgradeDate, b.upgradeDate, a.upgradeDate.CompareTo(b.upgradeDate));
            return false;
        }

        if (!CustomDateEqual(a.buildDate, b.buildDate))
        {
            Debug.LogErrorFormat("Different build date (a:{0}, b:{1}", a.buildDate, b.buildDate);
            return false;
        }

        if (Mathf.Abs(a.resources - b.resources) > 20)
        {
            Debug.LogErrorFormat("Different resources (a:{0}, b:{1}, type:{2}, id:{3})", a.resources, b.resources, a.roomType, a.roomId);
            return false;
        }

        if (a.roomType != b.roomType)
        {
            Debug.LogError("Different room types");
            return false;
        }

        if (a.upgradeLevel != b.upgradeLevel)
        {
            Debug.LogError("Different upgrade level");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Two null module data values count as equal; exactly one null counts as different.
    /// </summary>
    private static bool CheckConversionModuleData(RoomData.ModuleData a, RoomData.ModuleData b)
    {
        if ((a == null && b != null) || (a != null && b == null))
        {
            Debug.LogError("Missing module data");
            return false;
        }

        if (a == null && b == null)
        {
            return true;
        }

        if (a.moduleBonusFactor != b.moduleBonusFactor)
        {
            Debug.LogError("Different module bonus");
            return false;
        }

        if (!CustomDateEqual(a.moduleExpirationDate, b.moduleExpirationDate))
        {
            Debug.LogError("Different module expiration");
            return false;
        }

        if (!CustomDateEqual(a.stardustExpirationDate, b.stardustExpirationDate))
        {
            Debug.LogError("Different stardust expiration");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Compares only the hero id, the skin name of the hero type, and xp.
    /// </summary>
    private static bool CheckConversionCommander(Hero.HeroData a, Hero.HeroData b)
    {
        if (a.heroId != b.heroId)
        {
            Debug.LogError("Different activeHeroes IDs");
            return false;
        }

        if (a.heroType.skinName != b.heroType.skinName)
        {
            Debug.LogError("Different activeHeroes skins");
            return false;
        }

        if (a.xp != b.xp)
        {
            Debug.LogError("Different activeHeroes xp");
            return false;
        }

        return true;
    }

    private static bool CustomDateEqual(DateTime a, DateTime b)
    {
        return true;
    }

    /// <summary>
    /// FAILED has the value 0, so default(FixType) is FAILED. EASY_DOOR and NOT_NECESSARY are
    /// aliases for ROTATED and NONE.
    /// </summary>
    public enum FixType
    {
        FAILED,
        NONE,
        ROTATED,
        EASY,
        HARD,
        EASY_DOOR = ROTATED,
        NOT_NECESSARY = NONE
    }
}
