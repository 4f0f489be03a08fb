using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>
/// The UI shared by every view: the overlay windows and the dimmed fade-out behind them, the
/// containers of the room floaters, the server loading wheel, floating texts and the button sound.
/// </summary>
public class CommonUi : MonoBehaviour
{
    public static CommonUi Instance { get; private set; }

    /// <summary>
    /// Holds the overlay windows; AddOverlay moves windows here.
    /// </summary>
    public Transform OverlayContainer;

    /// <summary>
    /// The full-screen dimmer behind the open overlays (a TitanButton and a CanvasGroup); a click
    /// on it closes them all. It is shown while an overlay is open.
    /// </summary>
    public GameObject overlayFadeOut;

    public Transform uiFloaterContainer;

    public Transform worldFloaterContainer;

    public GameObject serverRequestLoadingWheel;

    public AudioSource buttonSound;

    public AudioSource rewardSource;

    public GameObject videoAdPanelPrefab;

    /// <summary>
    /// The object cloned by MakeFloatingText; the clone gets a TextMeshProUGUI when it has none.
    /// </summary>
    public GameObject floatingTextPrefab;

    /// <summary>
    /// Seconds a floating text rises before it disappears.
    /// </summary>
    public float floatingTextDuration = 1f;

    public Color? floatingTextOverchargeGlowColor;

    public MiscButtons MiscButtons;

    // The overlay windows; Init readies each one once the game settings are there.
    public AllianceWindow allianceWindow;
    public JoinAllianceWindow joinAllianceWindow;
    public DonationWindow donationWindow;
    public SocialWindow socialWindow;
    public HeroInfoPanel heroInfoPanel;
    public LeagueRankingWindow leagueRankingWindow;
    public LeagueInfoOnLoginWindow leagueInfoOnLoginWindow;
    public PremiumShopMenu premiumShopMenu;
    public ExpeditionWindow expeditionWindow;
    public ExpeditionResetWindow expeditionResetWindow;
    public EventExpeditionRewardWindow eventExpeditionRewardWindow;
    public ChestUIWindow chestUIWindow;
    public NameEntryWindow nameEntryWindow;

    public AllianceButtons AllianceButtons;

    // Every window registered or shown as an overlay.
    private readonly List<GameObject> overlays = new List<GameObject>();

    // The open overlays, the topmost last.
    private readonly List<GameObject> openOverlays = new List<GameObject>();

    // What the last ToggleServerRequestLoadingWheel asked for.
    private bool loadingWheelShown;

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// The wheel and the fade-out start as the requests and the overlays so far make them.
    /// </summary>
    private void Start()
    {
        if (serverRequestLoadingWheel != null)
        {
            serverRequestLoadingWheel.SetActive(loadingWheelShown);
        }
        UpdateOverlayState();
    }

    /// <summary>
    /// Readies each overlay window (its Instance and the parts it finds) and registers it, hidden.
    /// A window that fails to ready logs why, and the others are readied all the same.
    /// </summary>
    public void Init()
    {
        InitOverlay(allianceWindow, w => w.Init());
        InitOverlay(joinAllianceWindow, w => w.Init());
        InitOverlay(donationWindow, w => w.Init());
        InitOverlay(socialWindow, w => w.Init());
        InitOverlay(heroInfoPanel, w => w.Init());
        InitOverlay(leagueRankingWindow, w => w.Init());
        InitOverlay(leagueInfoOnLoginWindow, w => w.Init());
        InitOverlay(premiumShopMenu, w => w.Init());
        InitOverlay(expeditionWindow, w => w.Init());
        InitOverlay(expeditionResetWindow, w => w.Init());
        InitOverlay(eventExpeditionRewardWindow, w => w.Init());
        InitOverlay(chestUIWindow, w => w.Init());
        // The windows that ready themselves in Awake wait hidden in the container until switched to.
        foreach (Transform child in OverlayContainer)
        {
            if (child.gameObject.activeSelf)
            {
                AddOverlay(child.gameObject);
            }
        }
    }

    private void InitOverlay<T>(T window, Action<T> init) where T : MonoBehaviour
    {
        if (window == null)
        {
            return;
        }
        try
        {
            init(window);
        }
        catch (Exception e)
        {
            Debug.LogError("Overlay " + window.name + " failed to initialize");
            Debug.LogException(e);
        }
        Register(window.gameObject);
        window.gameObject.SetActive(false);
        UpdateOverlayState();
    }

    /// <summary>
    /// Registers a window as an overlay: it moves into the overlay container and stays hidden
    /// until it is switched to.
    /// </summary>
    public void AddOverlay(GameObject overlay)
    {
        Register(overlay);
        overlay.transform.SetParent(OverlayContainer, false);
        overlay.SetActive(false);
        UpdateOverlayState();
    }

    /// <summary>
    /// Toggles an overlay. The topmost open overlay closes. An overlay open under others comes back
    /// to the top, and the ones above it close. Any other overlay opens on top; the open ones close
    /// first unless overCurrent is set, in which case they stay open beneath it. The object is
    /// active as soon as this returns, so callers may start coroutines on it.
    /// </summary>
    public void SwitchOverlay(GameObject overlay, bool overCurrent = false)
    {
        Register(overlay);
        UpdateOverlayState();
        int index = openOverlays.IndexOf(overlay);
        if (index >= 0 && index == openOverlays.Count - 1)
        {
            openOverlays.RemoveAt(index);
            overlay.SetActive(false);
        }
        else if (index >= 0)
        {
            for (int i = openOverlays.Count - 1; i > index; i--)
            {
                GameObject above = openOverlays[i];
                openOverlays.RemoveAt(i);
                above.SetActive(false);
            }
        }
        else
        {
            if (!overCurrent)
            {
                CloseOpenOverlays();
            }
            openOverlays.Add(overlay);
            overlay.SetActive(true);
            overlay.transform.SetAsLastSibling();
        }
        UpdateOverlayState();
    }

    public void CloseAllOverlays()
    {
        UpdateOverlayState();
        CloseOpenOverlays();
        UpdateOverlayState();
    }

    public bool IsOverlayOpen()
    {
        UpdateOverlayState();
        return openOverlays.Count > 0;
    }

    /// <summary>
    /// Shows the rules keyed locaKey + 1, locaKey + 2, ... in the rules window; onClose runs when
    /// the player closes it.
    /// </summary>
    public void ShowRules(string locaKey, string title, Action onClose)
    {
        RulesWindow.Instance.UpdateRules(locaKey, title, () =>
        {
            if (onClose != null)
            {
                onClose();
            }
        });
        SwitchOverlay(RulesWindow.Instance.gameObject);
    }

    /// <summary>
    /// True once the windows that open by themselves after the start-up (league result, offers,
    /// ...) are through.
    /// </summary>
    public bool AutoPopDone()
    {
        return SceneController.Instance.Loaded && !SceneController.Instance.LoadingScene && !IsOverlayOpen();
    }

    /// <summary>
    /// Asks for the player's name; ends by reporting "Upgrade-NameEntered" to the tutorial.
    /// </summary>
    public void ShowNameEntryWindow()
    {
        nameEntryWindow.Open();
    }

    /// <summary>
    /// Shows or hides the wheel that tells a server request is running. The callers do not tell
    /// what flag1, flag2 and synced change; the wheel follows show alone.
    /// </summary>
    public void ToggleServerRequestLoadingWheel(bool show, bool flag1 = false, bool flag2 = false, bool synced = false)
    {
        loadingWheelShown = show;
        if (serverRequestLoadingWheel != null)
        {
            serverRequestLoadingWheel.SetActive(show);
        }
    }

    public void PlayButtonSound()
    {
        if (buttonSound != null)
        {
            buttonSound.Play();
        }
    }

    public void AddUiFloater(GameObject uiFloater)
    {
        uiFloater.transform.SetParent(uiFloaterContainer, false);
    }

    public void AddWorldFloater(GameObject worldFloater)
    {
        worldFloater.transform.SetParent(worldFloaterContainer, false);
    }

    /// <summary>
    /// A text that rises from center at speed (world units per second) and disappears after
    /// floatingTextDuration. Critical hits are shown half again as large. The engine's text has no
    /// font size or outline here, so fontSize and glowColor change nothing yet; isDamage marks fight
    /// damage (true) against resource amounts (false) and changes nothing either.
    /// </summary>
    public void MakeFloatingText(Vector3 center, string text, Color color, Vector3 speed, int fontSize, bool isCritical = false, bool isDamage = false, Color? glowColor = null)
    {
        GameObject floatingText = floatingTextPrefab != null ? Instantiate(floatingTextPrefab) : new GameObject("FloatingText");
        floatingText.SetActive(true);
        floatingText.transform.SetParent(worldFloaterContainer, false);
        floatingText.transform.position = center;
        floatingText.transform.localScale = isCritical ? Vector3.one * 1.5f : Vector3.one;
        TextMeshProUGUI label = floatingText.GetComponentInChildren<TextMeshProUGUI>();
        if (label == null)
        {
            label = floatingText.AddComponent<TextMeshProUGUI>();
        }
        label.text = text;
        label.color = color;
        StartCoroutine(RiseAndDisappear(floatingText, speed));
    }

    private IEnumerator RiseAndDisappear(GameObject floatingText, Vector3 speed)
    {
        float startTime = Time.time;
        while (floatingText != null && Time.time - startTime < floatingTextDuration)
        {
            floatingText.transform.position += speed * Time.deltaTime;
            yield return null;
        }
        if (floatingText != null)
        {
            Destroy(floatingText);
        }
    }

    private void Register(GameObject overlay)
    {
        if (!overlays.Contains(overlay))
        {
            overlays.Add(overlay);
        }
    }

    private void CloseOpenOverlays()
    {
        for (int i = openOverlays.Count - 1; i >= 0; i--)
        {
            GameObject open = openOverlays[i];
            openOverlays.RemoveAt(i);
            open.SetActive(false);
        }
    }

    /// <summary>
    /// Brings the open list in line with the windows as they are: overlays that were hidden or
    /// destroyed by other means leave it, and overlays shown by other means count as open beneath
    /// the others. The fade-out is shown behind the topmost open overlay.
    /// </summary>
    private void UpdateOverlayState()
    {
        overlays.RemoveAll(o => o == null);
        openOverlays.RemoveAll(o => o == null || !o.activeSelf);
        for (int i = overlays.Count - 1; i >= 0; i--)
        {
            if (overlays[i].activeSelf && !openOverlays.Contains(overlays[i]))
            {
                openOverlays.Insert(0, overlays[i]);
            }
        }

        if (overlayFadeOut == null)
        {
            return;
        }
        overlayFadeOut.SetActive(openOverlays.Count > 0);
        if (openOverlays.Count > 0)
        {
            Transform top = openOverlays[openOverlays.Count - 1].transform;
            Transform fadeOut = overlayFadeOut.transform;
            if (fadeOut.parent == top.parent)
            {
                int topIndex = top.GetSiblingIndex();
                fadeOut.SetSiblingIndex(fadeOut.GetSiblingIndex() < topIndex ? topIndex - 1 : topIndex);
            }
        }
    }
}
