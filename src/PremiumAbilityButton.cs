using System;
using System.Collections;
using System.Collections.Generic;
using ExtensionMethods;
using I2.Loc;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Button for one premium strike. Its charge fills over Ability.speed seconds while the player can
/// pay, and a successful shot empties it.
/// </summary>
public class PremiumAbilityButton : TimedScript, IPointerClickHandler
{

    ///Options for the type of premium abilities that can be triggered. Used to know what functions to trigger and damage numbers
    public enum PremiumAbilityType
    {
        THERMALBEAM,
        MEGABOMB
    }

    ///Background sprites for the buttons that vary in formats and textures depending on the state
    public Sprite backgroundActiveSelected;

    public Sprite backgroundActiveUnselected;
    public Sprite backgroundInactiveSelected;
    public Sprite backgroundInactiveUnselected;

    public WobbleParameters chargeReadyEffectParameters;

    public WobbleParameters roomDestroyedEffectParameters;

    ///References to the buttons
    private Image buttonDisabled;

    ///Reference of the FightUi so that information can be shared between them (only one instance created inside the scene)
    private FightUi fightUi;

    ///Images for the button, one normal and one disabled
    private Image icon;

    private Image iconDisabled;
    private Image background;

    ///Labels to display infromative text
    private TextMeshProUGUI priceTag, chargeCounter;

    ///INTERNAL STATE VARIABLES
    private float charge;

    private RoomType? previousRoomType;

    ///Read access to check if a premium button (both ability and megabomb) is completely charged in order to be usable
    public bool IsCharged
    {
        // Update clamps charge to Ability.speed, so a full charge is exactly equal to it.
        get { return charge >= Ability.speed; }
    }

    ///Struct that holds the information of a premium ability, so that when used it determines the damage, cooldown, radius and costs of the ability
    public PremiumAbility Ability { get; private set; }

    ///Enum variable which denotes the AbilityType of a certain button which is set to a value after the ability is set, and is used in pointer down events etc.
    public PremiumAbilityType AbilityType { get; private set; }

    private bool selected;

    private float damageAfterShield;

    /// <summary>
    /// Whether the button is selected. Changing it updates the background of the button.
    /// </summary>
    public bool Selected
    {
        get { return selected; }
        set
        {
            selected = value;
            UpdateBackground();
        }
    }

    /// <summary>
    /// Occurs when someone clicks on the Premium Buttons and only if the player has enough gems for the ability or owns charges of it
    /// Opens a confirmation panel, which when accepting, does the ability shot itself
    /// </summary>
    /// <param name="eventData">Event data.</param>
    public void OnPointerClick(PointerEventData eventData)
    {
        // The click goes through when gems cover the cost or at least one owned charge of this
        // ability exists.
        if (PlayerDataManager.Instance.Premium < Ability.cost
            && !(AbilityType == PremiumAbilityType.MEGABOMB && PlayerDataManager.Instance.MegaBombCharges > 0
                 || AbilityType == PremiumAbilityType.THERMALBEAM && PlayerDataManager.Instance.ThermalBeamCharges > 0))
        {
            return;
        }

        fightUi.PremiumAbilityPointerClick(this, eventData);
    }

    /// <summary>
    /// Method to initialize the premium abilities and to assign variables and references accordingly,
    /// among them which abilitytype it represents, and its possible costs and damage.
    /// </summary>
    /// <param name="fightUiIn">Reference to the fightui which controls everything during the fight (creation, updating etc.)</param>
    /// <param name="abilityIn">The ability object that holds all statistical information about this ability/consumable</param>
    /// <param name="type">Type.</param>
    public void Init(FightUi fightUiIn, PremiumAbility abilityIn, PremiumAbilityType type)
    {
        fightUi = fightUiIn;
        Ability = abilityIn;
        AbilityType = type;
        background = GetComponent<Image>();
        icon = transform.Find("AbilityIcon").GetComponent<Image>();
        priceTag = transform.Find("CostPanel/CostLabel").GetComponent<TextMeshProUGUI>();
        chargeCounter = transform.Find("ChargePanel/ChargeLabel").GetComponent<TextMeshProUGUI>();
        iconDisabled = transform.Find("AbilityIconDisabled").GetComponent<Image>();
        iconDisabled.sprite = icon.sprite;
        buttonDisabled = transform.Find("AbilityButtonDisabled").GetComponent<Image>();

        // The charge starts just below full, so the first Update tops it up and clears the grey
        // fill. A new button is ready at once instead of waiting a full charge.
        charge = Ability.speed - 0.0001f;
        UpdateIcon();
    }

    /// <summary>
    /// Is called every frame and updates the charge and its radial fill visualization on the button.
    /// </summary>
    protected override void Update()
    {
        base.Update();

        // While the player cannot pay, the charge is held at zero. After gaining gems or a charge,
        // a full Ability.speed seconds must pass before the button can shoot.
        if (!canPay())
        {
            charge = 0;
        }

        if (charge < Ability.speed)
        {
            charge += Time.deltaTime;
            if (charge > Ability.speed)
            {
                charge = Ability.speed;
            }

            // This is the fraction still to charge, drawn as the grey overlay. With speed 10 and
            // charge 2.5, the overlay covers 0.75. It is only rewritten while charging, so it
            // stays at 0 once full.
            float ratio = (Ability.speed - charge) / Ability.speed;
            iconDisabled.fillAmount = ratio;
            buttonDisabled.fillAmount = ratio;
        }
    }

    /// <summary>
    /// Updates the icon every tick.
    /// </summary>
    public override void TriggerAtInterval()
    {
        UpdateIcon();
    }

    /// <summary>
    /// Sets the icon, the price tag and the charge counter of the button.
    /// </summary>
    private void UpdateIcon()
    {
        // The sprite path is built from the enum name, so renaming a PremiumAbilityType value
        // needs a matching sprite under AbilityIcons.
        Sprite icon2 = ResourceLoader.Instance.Load<Sprite>(
            "AbilityIcons/Graphic_Ability_" + AbilityType);

        icon.overrideSprite = icon2;
        iconDisabled.overrideSprite = icon2;
        priceTag.text = Ability.cost + string.Empty;
        priceTag.color = canPay() ? Color.white : Properties.instance.notEnoughResourcesColor;
        // When the player owns at least one charge, the charge counter replaces the gem price
        // panel.
        bool showGem = true;
        if (AbilityType == PremiumAbilityType.MEGABOMB)
        {
            chargeCounter.text = PlayerDataManager.Instance.MegaBombCharges + string.Empty;
            if (PlayerDataManager.Instance.MegaBombCharges > 0)
            {
                showGem = false;
            }
        }

        if (AbilityType == PremiumAbilityType.THERMALBEAM)
        {
            chargeCounter.text = PlayerDataManager.Instance.ThermalBeamCharges + string.Empty;
            if (PlayerDataManager.Instance.ThermalBeamCharges > 0)
            {
                showGem = false;
            }
        }

        priceTag.transform.parent.gameObject.SetActive(showGem);
        chargeCounter.transform.parent.gameObject.SetActive(!showGem);
        UpdateBackground();
    }

    private void UpdateBackground()
    {
        // This uses the same charge rule as UpdateIcon. The "Active" sprites go with the gem
        // price, and the "Inactive" sprites are used while a charge is owned.
        bool showGem = true;
        if (AbilityType == PremiumAbilityType.MEGABOMB && PlayerDataManager.Instance.MegaBombCharges > 0
            || AbilityType == PremiumAbilityType.THERMALBEAM && PlayerDataManager.Instance.ThermalBeamCharges > 0)
        {
            showGem = false;
        }

        Sprite background2;
        if (showGem && Selected)
        {
            background2 = backgroundActiveSelected;
        }
        else if (showGem && !Selected)
        {
            background2 = backgroundActiveUnselected;
        }
        else if (!showGem && Selected)
        {
            background2 = backgroundInactiveSelected;
        }
        else
        {
            background2 = backgroundInactiveUnselected;
        }

        background.overrideSprite = background2;
        buttonDisabled.overrideSprite = background2;
    }

    /// <summary>
    /// Check if the button is charged, meaning if it is possible to fire the premics or not.
    /// </summary>
    /// <returns><c>true</c>, if shoot was caned, <c>false</c> otherwise.</returns>
    public bool CanShoot()
    {
        return IsCharged;
    }

    private bool canPay()
    {
        return !(PlayerDataManager.Instance.Premium < Ability.cost
                 && (AbilityType == PremiumAbilityType.MEGABOMB && PlayerDataManager.Instance.MegaBombCharges == 0
                     || AbilityType == PremiumAbilityType.THERMALBEAM && PlayerDataManager.Instance.ThermalBeamCharges == 0));
    }

    /// <summary>
    /// Fires a premium ability at the given destination, centered on the enemy room found there.
    /// </summary>
    /// <param name="destination">Destination.</param>
    public void Shoot(Vector3 destination)
    {
        if (!IsCharged)
        {
            Debug.LogWarning("Trying to shoot from a non charged room");
            return;
        }

        if (!canPay())
        {
            Debug.LogWarning("Not enough currency");
            return;
        }

        if (AbilityType == PremiumAbilityType.MEGABOMB)
        {
            SceneController.Instance.StartMegaBomb();
        }
        else if (AbilityType == PremiumAbilityType.THERMALBEAM)
        {
            SceneController.Instance.StartThermalBeam();
        }

        Vector3 source = Vector3.zero;
        var targetRoom = SceneController.Instance.EnemyShip.GetRoomAtPosition(destination);
        // A tap on an enemy room snaps the strike to that room's centre. Otherwise the raw tap
        // position is the target.
        if (targetRoom != null)
        {
            destination = targetRoom.Center;
        }

        switch (AbilityType)
        {
            case PremiumAbilityType.THERMALBEAM:
                // The beam comes from 80 units straight above the target, and that distance
                // becomes the drawn line length.
                source = destination + Vector3.up * 80f;
                StartCoroutine(ExecuteThermalBeam(source, destination, Ability.radius, 0f, Ability.damage));
                break;
            case PremiumAbilityType.MEGABOMB:
                // The bomb starts 30 units along x and -30 along z from the target, at the same
                // height. SampleParabola supplies the arc.
                source = new Vector3(destination.x + 30, destination.y, destination.z - 30);
                StartCoroutine(ExecuteMegaBomb(source, destination, Ability.radius, 0f, Ability.damage));
                break;
            default:
                throw new TitanException("Undefined behaviour for ability " + AbilityType, TitanErrorCode.UNKNOWN);
        }

        // The charge empties only after a shot is actually started; both early returns leave it
        // full.
        charge = 0f;
        CombatLog.Instance.Log(CombatLog.EventType.PREMIUM_ABILTIY, true, AbilityType.ToString());
        // This clears the value RevivePanel.ReviveConfirmed sets after a revive.
        FightUi.Instance.reviveStartTime = 0f;
        FightController.Instance.StartFight("RoomShot");
    }

    /// <summary>
    /// Coroutine to handle the visual effects as well as the shooting of a thermal beam depending on destination and range.
    /// The beam widens, sweeps across the destination damaging every touched room once (unless a shield is hit), and then narrows again.
    /// </summary>
    /// <returns>The thermal beam.</returns>
    /// <param name="source">Source.</param>
    /// <param name="destination">Destination.</param>
    /// <param name="radius">Radius.</param>
    /// <param name="waitTime">Wait time.</param>
    /// <param name="damage">Damage.</param>
    private IEnumerator ExecuteThermalBeam(Vector3 source, Vector3 destination, float radius, float waitTime, float damage)
    {
        yield return new WaitForSeconds(waitTime);

        FightController.Instance.ThermalBeamCounter++;

        var dealtWith = new List<Room>();

        // This picks a random horizontal direction with each component in [-1, 1]. The beam sweeps
        // 2 * radius through the target along it.
        var laserDirection = new Vector3((UnityEngine.Random.value - 0.5f) * 2, 0, (UnityEngine.Random.value - 0.5f) * 2);
        Vector3 laserStartPosition = destination + (laserDirection.normalized * -radius);
        Vector3 laserEndPosition = destination + (laserDirection.normalized * radius);

        GameObject laser = ObjectPoolManager.Instance.Get(FightController.Instance.thermalBeam);
        laser.transform.position = laserStartPosition;
        laser.GetComponent<Renderer>().material.renderQueue += 1;

        LineRenderer line = laser.GetComponent<LineRenderer>();
        line.SetPosition(1, (destination - source).magnitude * Vector3.up); //Length

        // The laser returns to the pool after 1.4 s: about 0.2 s widening, 1 s sweeping and 0.2 s
        // narrowing in game time.
        ObjectPoolManager.Instance.ResetDelayed(laser, 1.4f);

        float timer = 0;
        while (timer < 1f)
        {
            // The multiplier 5 makes the width grow from 0 to 1 in 0.2 s of game time.
            timer += Time.deltaTime * 5;
            line.SetWidth(timer, timer);
            yield return 0;
        }

        timer = 0;

        GameObject disperse = null;
        bool explode = false;

        while (timer < 1f)
        {
            timer += Time.deltaTime;
            Vector3 laserPosition = Vector3.Lerp(laserStartPosition, laserEndPosition, timer);
            laser.transform.position = laserPosition;

            //hit shield
            bool hitShield = false;
            RaycastHit hit;
            // The shield check runs only while damageAfterShield is zero. That field holds the
            // last damage this button applied and keeps it between shots.
            if ((damageAfterShield == 0) && Physics.Raycast(laserPosition + Vector3.up * 1000.0f, Vector3.down, out hit))
            {
                print("hit: " + hit.collider.name);
                // On a shield hit, the beam is pinned to the hit point, and the disperse effect is
                // not moved this frame.
                if (hit.collider.tag == "Shield")
                {
                    laser.transform.position = hit.point;
                    hitShield = true;
                }
            }

            // The hit radius of 0.75 is fixed. Ability.radius only sets how far the beam sweeps.
            List<Room> touched = GetRoomsTouchedByAOE(laserPosition, 0.75f);
            for (int i = 0; i < touched.Count; i++)
            {
                // dealtWith makes each room take damage once per beam, even though it stays
                // touched over many frames.
                if (!dealtWith.Contains(touched[i]))
                {
                    dealtWith.Add(touched[i]);

                    bool isCriticalHit = false;

                    float tempDamage = damage;
                    if (UnityEngine.Random.value <= GameSettingsManager.Instance.GetCritChance())
                    {
                        isCriticalHit = true;
                        // Critical damage is truncated to a whole number, but normal damage is
                        // not. For example, damage 25 with factor 1.5 gives 37.
                        tempDamage = (int) (damage * GameSettingsManager.Instance.GetCritDamageFactor());
                    }

                    // Passing true lets the target ship's active shield absorb the beam first.
                    ApplyDamage(touched[i].FightRoom, tempDamage, isCriticalHit, true);

                    print("tempDamage = " + damageAfterShield);
                }
            }

            // The disperse effect appears once the sweep is past halfway, then follows the beam.
            if (timer > 0.5f && !hitShield)
            {
                if (!explode)
                {
                    disperse = ObjectPoolManager.Instance.Get(FightController.Instance.thermalBeamDisperse);
                    disperse.transform.position = laserPosition;
                    disperse.GetComponent<Impact>().Play(true);
                    explode = true;
                }
                else
                {
                    disperse.transform.position = laserPosition;
                }
            }

            yield return 0;
        }

        timer = 0;
        while (timer < 1f)
        {
            timer += Time.deltaTime * 5;
            line.SetWidth(1 - timer, 1 - timer);
            yield return 0;
        }
    }

    /// <summary>
    /// Coroutine to handle the visual effects as well as the shooting of a megabomb depending on destination and range.
    /// The projectile flies on a parabola to the destination, explodes and damages the touched rooms in growing rings,
    /// with less damage the further out a room is.
    /// </summary>
    /// <returns>The mega bomb.</returns>
    /// <param name="source">Source.</param>
    /// <param name="destination">Destination.</param>
    /// <param name="radius">Radius.</param>
    /// <param name="waitTime">Wait time.</param>
    /// <param name="damage">Damage.</param>
    private IEnumerator ExecuteMegaBomb(Vector3 source, Vector3 destination, float radius, float waitTime,
        float damage)
    {
        yield return new WaitForSeconds(waitTime);

        FightController.Instance.MegaBombCounter++;

        GameObject projectile = ObjectPoolManager.Instance.Get(FightController.Instance.megaBombProjectile);
        projectile.transform.position = source;
        float timer = 0;
        // The flight takes 2 s of game time, and the projectile goes back to the pool at the
        // moment it lands.
        float duration = 2;
        ObjectPoolManager.Instance.ResetDelayed(projectile, duration);
        while (timer < 1f)
        {
            timer += Time.deltaTime * 1 / duration;
            Vector3 previousPos = projectile.transform.position;
            projectile.transform.position = SampleParabola(source, destination, 6, timer);
            Vector3 moveDirection = (projectile.transform.position - previousPos).normalized;
            projectile.transform.rotation = Quaternion.LookRotation(moveDirection);
            yield return 0;
        }

        CameraControl.Instance.PlayProjectileImpactShake(RoomType.ROCKET);

        var dealtWith = new List<Room>();

        GameObject effect = ObjectPoolManager.Instance.Get(FightController.Instance.megaBombExplosion);

        ParticleSystem ps = effect.GetComponent<ParticleSystem>();
        ps.transform.position = destination;
        ps.transform.Find("Megabomb_Shockwave").GetComponent<ParticleSystem>().startSize = radius * 4;
        ps.Play();

        ps.GetComponent<Renderer>().material.renderQueue += 1;

        // Ring damage starts 0.6 s after the explosion effect, together with a second camera
        // shake.
        yield return new WaitForSeconds(0.6f);

        CameraControl.Instance.PlayProjectileImpactShake(RoomType.ROCKET);

        // There are ten rings 0.08 s apart. Ring j reaches radius * (j + 1) / 10. A room first
        // reached in ring j loses j tenths of its damage, so damage 100 in ring 3 deals 70.
        int iterations = 10;
        for (var j = 0; j < iterations; j++)
        {
            List<Room> touched = GetRoomsTouchedByAOE(destination, (radius / iterations) * (j + 1));
            for (var i = 0; i < touched.Count; i++)
            {
                if (!dealtWith.Contains(touched[i]))
                {
                    dealtWith.Add(touched[i]);

                    bool isCriticalHit = false;

                    float tempDamage = damage;
                    if (UnityEngine.Random.value <= GameSettingsManager.Instance.GetCritChance())
                    {
                        isCriticalHit = true;
                        tempDamage = (int) (damage * GameSettingsManager.Instance.GetCritDamageFactor());
                    }

                    // The falloff is taken from the crit-adjusted damage. Passing false means a
                    // shield never absorbs the bomb.
                    ApplyDamage(touched[i].FightRoom, tempDamage - (tempDamage / iterations) * j, isCriticalHit,
                        false);
                }
            }

            yield return new WaitForSeconds(1f / iterations * 0.8f);
        }

        // The explosion effect is returned only after all ten rings have run.
        ObjectPoolManager.Instance.Reset(effect);
    }

    /// <summary>
    /// Gets the rooms of the enemy ship touched by the AOE of a premic shot, depending on the given range.
    /// </summary>
    /// <returns>The rooms touched by AO.</returns>
    /// <param name="destination">Destination.</param>
    /// <param name="range">Range.</param>
    private List<Room> GetRoomsTouchedByAOE(Vector3 destination, float range)
    {
        return SceneController.Instance.EnemyShip.GetRoomsTouchedByAOE(destination, range);
    }

    /// <summary>
    /// Samples the parabola.
    /// </summary>
    /// <returns>The parabola.</returns>
    /// <param name="start">Start.</param>
    /// <param name="end">End.</param>
    /// <param name="height">Height.</param>
    /// <param name="t">T.</param>
    private static Vector3 SampleParabola(Vector3 start, Vector3 end, float height, float t)
    {
        Vector3 res;
        // If the two heights are within 0.1, the arc is a sine bump on y alone. It peaks at height
        // when t = 0.5.
        if (Mathf.Abs(start.y - end.y) < 0.1f)
        {
            //start and end are roughly level, pretend they are - simpler solution with less steps
            Vector3 travelDirection = end - start;
            Vector3 result = start + t * travelDirection;
            result.y += Mathf.Sin(t * Mathf.PI) * height;
            return result;
        }

        //start and end are not level, gets more complicated
        Vector3 travelDirection2 = end - start;
        // levelDirection is the travel vector with start moved to end's height. right is
        // perpendicular to both, and up is perpendicular to the travel within the vertical plane.
        Vector3 levelDirection = end - new Vector3(start.x, end.y, start.z);
        Vector3 right = Vector3.Cross(travelDirection2, levelDirection);
        Vector3 up = Vector3.Cross(right, travelDirection2);
        // The flip keeps the bulge on the upper side when the end is higher than the start.
        if (end.y > start.y)
        {
            up = -up;
        }

        Vector3 result2 = start + t * travelDirection2;
        // The offset is zero at t = 0 and t = 1, so the path still starts at start and ends at
        // end.
        result2 += Mathf.Sin(t * Mathf.PI) * height * up.normalized;

        return result2;
    }

    /// <summary>
    /// Applies the damage to a room. If the shield may be hit and the room's ship has an active shield, the shield takes the damage first,
    /// plus a shield piercing bonus which reaches the room.
    /// </summary>
    /// <returns>The <see cref="bool"/>.</returns>
    /// <param name="appliedTo">Applied to.</param>
    /// <param name="damage">Damage.</param>
    /// <param name="isCrit">If set to <c>true</c> is crit.</param>
    /// <param name="hitShield">Is true only is the enemy fleet room has an active shield that can be hit</param>
    private bool ApplyDamage(FightRoom appliedTo, float damage, bool isCrit, bool hitShield)
    {
        if (appliedTo != null)
        {
            if (hitShield)
            {
                var shield = appliedTo.Room.ParentShip.FightShip.ActiveShield;

                // The shield absorbs only if it exists and still has a percentage above zero.
                if (shield != null && appliedTo.Room.ParentShip.FightShip.ShieldPercent > 0)
                {
                    Debug.Log("Hit ActiveShield");

                    // shield penetration bonus
                    int perkLevel = SceneController.Instance.PlayerShip.ShipController.ShipData.ArmoryUpgrades[
                        ArmoryResearchType.SHIELD_PIERCING];
                    float shieldPenetration = damage *
                                              ArmoryManager.GetResearchArmoryData()[
                                                  ArmoryResearchType.SHIELD_PIERCING][perkLevel].values[
                                                  "pierce_damage_factor"];

                    damage = shield.TakeDamage(damage);
                    damage += shieldPenetration;
                }
            }

            // This is kept for the beam's shield check in ExecuteThermalBeam and persists across
            // shots.
            damageAfterShield = damage;
            return appliedTo.Damage(damage, true, isCrit, true);
        }
        else
        {
            Debug.Log("Couldn't find Room");
            return false;
        }
    }
}
