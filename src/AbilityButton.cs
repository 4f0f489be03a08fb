/*
 * Drives one crew hero's ability button in the fight UI. Init caches the child images, charge
 * text, effects and health slider by path, and Update then shows the current task's charge,
 * health, walking and disabled states each frame. Update also shakes the button once the
 * overcharge factor reaches the maximum. TriggerAtInterval refreshes the icon and background on
 * TimedScript's interval. Init must run before the first Update, because every cached reference
 * stays null until then, and CanShoot reports whether the hero's task is charged and able to work.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class AbilityButton : TimedScript
{
    public Sprite backgroundActiveSelected;
    public Sprite backGroundEliteActiveSelected;
    public Sprite backgroundActiveUnselected;
    public Sprite backgroundInactiveSelected;
    public Sprite backgroundInactiveUnselected;

    public WobbleParameters chargeReadyEffectParameters;

    public WobbleParameters roomDestroyedEffectParameters;

    /// <summary>
    /// Assigned only in Init; every other method reads the hero's current task through it.
    /// </summary>
    public CrewHero CrewHero { get; private set; }

    private Image buttonCharging;

    private Image icon;
    private Image iconCharging;
    private Image background;
    private Image eliteEnabled;

    private GameObject disabledEffect;
    private GameObject walkingEffect;
    private GameObject destroyedEffect;
    /// <summary>
    /// Latches the destroyed effect so it is switched on a single time after Init, which resets the
    /// flag to false.
    /// </summary>
    public bool destroyEffectPlayed;

    private Slider healthBar;

    private RoomType? previousRoomType = null;

    private bool selected;

    public TextMeshProUGUI chargeText;

    public RectTransform rect;

    public int index = -1;

    public bool Selected
    {
        get
        {
            return selected;
        }
        // Redraws the background at once, so a selection change does not wait for the next
        // interval.
        set
        {
            selected = value;
            UpdateBackground();
        }
    }

    public void Init(CrewHero crewHeroIn)
    {
        CrewHero = crewHeroIn;

        index = -1;

        background = GetComponent<Image>();
        icon = transform.Find("AbilityIcon").GetComponent<Image>();
        eliteEnabled = transform.Find("Elite").GetComponent<Image>();
        iconCharging = transform.Find("AbilityIconCharging").GetComponent<Image>();
        // The charging overlay starts with the same base sprite as the icon; UpdateIcon later sets
        // the override sprites on both images.
        iconCharging.sprite = icon.sprite;
        buttonCharging = transform.Find("AbilityButtonCharging").GetComponent<Image>();
        // The elite marker stays hidden until UpdateIcon finds an active boost for the task's room
        // type.
        eliteEnabled.gameObject.SetActive(false);

        chargeText = transform.Find("Charge").GetComponent<TextMeshProUGUI>();

        disabledEffect = transform.Find("DisabledEffect").gameObject;
        walkingEffect = transform.Find("WalkingEffect").gameObject;
        destroyedEffect = transform.Find("DestroyedEffect").gameObject;
        healthBar = transform.Find("HealthBar/Slider").GetComponent<Slider>();

        rect = GetComponent<RectTransform>();

        destroyEffectPlayed = false;

        UpdateIcon();
        UpdateBackground();
    }

    protected override void Update()
    {
        base.Update();

        float charge = 0f;

        if (CrewHero.CurrentTask != null)
        {
            charge = CrewHero.CurrentTask.Charge;

            walkingEffect.SetActive(!CrewHero.IsCurrentlyInRoom());

            healthBar.value = CrewHero.CurrentTask.CurrentHp / CrewHero.CurrentTask.MaxHp;
            // The slider's parent is the whole health bar, so the bar is visible only while the
            // hero has a task.
            healthBar.transform.parent.gameObject.SetActive(true);
        }
        else
        {
            walkingEffect.SetActive(false);
            healthBar.transform.parent.gameObject.SetActive(false);

            // On the first frame without a task, the destroyed effect is played a single time.
            if (!destroyEffectPlayed)
            {
                destroyEffectPlayed = true;
                destroyedEffect.SetActive(true);
            }
        }

        // Rounds down to whole tens, for example a charge of 0.57 gives (int)5.7 = 5, times 10,
        // shown as "50%".
        chargeText.text = ((int)(charge * 10) * 10) + "%";

        float overchargeFactor = GameSettingsManager.Instance.GameSettings.fightSettings.GetOverchargeFactorForChargeTime(charge);

        // A disabled task forces the factor to 0, so the text turns gray, the button stops shaking
        // and both fill overlays cover fully (1 - 0 = 1).
        if (CrewHero.CurrentTask?.IsDisabled == true)
        {
            overchargeFactor = 0;
            disabledEffect.SetActive(true);
        }
        else
            disabledEffect.SetActive(false);

        chargeText.color = overchargeFactor < 1 ? Color.gray : Color.white;

        if (overchargeFactor >= GameSettingsManager.Instance.GameSettings.fightSettings.GetMaxOverchargeValue() && !FightController.Instance.Gameover)
        {
            // The shake angle grows with the overcharge, for example a factor of 1.5 gives a
            // random z rotation between -1.5 and 1.5 degrees on each frame; game over stops it.
            float amount = (overchargeFactor - 1) * 3;
            transform.rotation = Quaternion.Euler(0, 0, Random.Range(-amount, amount));
        }
        else
        {
            transform.rotation = Quaternion.Euler(Vector3.zero);
        }

        // Overlay fill is the uncharged remainder: factor 0 covers everything and factor 1 leaves
        // nothing, while Unity's Image clamps values above 1 to 0.
        iconCharging.fillAmount = (1f - overchargeFactor);
        buttonCharging.fillAmount = (1f - overchargeFactor);
    }

    public override void TriggerAtInterval()
    {
        UpdateIcon();
        UpdateBackground();
    }

    private void UpdateIcon()
    {
        // Room type is null when the hero has no task, and that null selects the no-icon branch
        // below.
        RoomType? roomType = CrewHero.CurrentTask != null ? CrewHero.CurrentTask.Room.data.roomType : (RoomType?)null;

        // A repair station has no trait type: its icon goes by the room type.
        string traitType = CrewHero.Hero.GetRoomType() == RoomType.REPAIR_STATION ? RoomType.REPAIR_STATION.ToString() : CrewHero.Hero.GetTraitType().ToString();

        Sprite sprite;
        if (roomType != null)
        {
            sprite = ResourceLoader.Instance.Load<Sprite>("AbilityIcons/Graphic_Ability_" + traitType);
            // This branch only turns the marker on; it goes off when the hero has no task.
            if (PlayerDataManager.Instance.Alliance != null && PlayerDataManager.Instance.ActiveBoosts != null)
            {
                if (PlayerDataManager.Instance.ActiveBoosts.ContainsKey(roomType.Value))
                {
                    eliteEnabled.gameObject.SetActive(true);
                }
            }
        } else
        {
            sprite = null;
            eliteEnabled.gameObject.SetActive(false);
        }
        // A null override makes each Image fall back to its own sprite, so a hero without a task
        // shows the default icon.
        icon.overrideSprite = sprite;
        iconCharging.overrideSprite = sprite;
    }

    private void UpdateBackground()
    {
        // Task presence and selection together choose one of four background sprites.
        bool hasTask = CrewHero.CurrentTask != null;

        Sprite newSprite;
        if (hasTask && Selected)
            newSprite = backgroundActiveSelected;
        else if (hasTask && !Selected)
            newSprite = backgroundActiveUnselected;
        else if (!hasTask && Selected)
            newSprite = backgroundInactiveSelected;
        else
            newSprite = backgroundInactiveUnselected;

        background.overrideSprite = newSprite;
        // The charging overlay gets the same background, so the partially filled layer matches the
        // button beneath it.
        buttonCharging.overrideSprite = newSprite;
    }

    public bool CanShoot()
    {
        // All three conditions must hold, and a missing task yields false before the task's
        // properties are read.
        return CrewHero.CurrentTask != null && CrewHero.CurrentTask.IsCharged && CrewHero.CurrentTask.CanWork;
    }
}
