/*
 * Models a ship's energy shield. Init reads the depletion rate plus the armory upgrade bonus, fits
 * the mesh to the ship's floor bounds, computes the cap from intact shield rooms and builds one
 * material block per shield type. Update drains the shield each frame in proportion to its points
 * and writes the fill ratio into the active block's alpha. TakeDamage absorbs damage and returns
 * the overflow, Charge tops the shield up to the cap, and UpdateMaxShieldHps recomputes the cap
 * from the active shield heroes. Init must run first; Update returns early while no ship is set.
 */
using UnityEngine;
using ExtensionMethods;

public class Shield : MonoBehaviour
{
    public enum ShieldType { BASIC, GRAVITON };

    public AudioClip chargeSound;

    /// <summary>
    /// Init overwrites this value, and Update removes this percent of the current points each
    /// second.
    /// </summary>
    [Tooltip("Percent / seconds")]
    public float depletionRate;
    public AudioClip[] impactSounds;

    private AudioSource audioSource;

    private float maxShieldHps;

    private MeshRenderer shieldMesh;
    private FightRoom[] shieldRooms;
    private Ship ship;
    public float CurrentShieldHps { get; set; }

    /// <summary>
    /// With a zero maximum, float division gives NaN or infinity rather than throwing.
    /// </summary>
    public float CurrentRatio { get { return CurrentShieldHps / maxShieldHps; } }

    public ShieldType shieldType { get; private set; }

    public Color basicShieldRimColorValue;
    public Color basicShieldInnerTint;
    public Color basicShieldOuterTint;

    public Color gravitonShieldRimColorValue;
    public Color gravitonShieldInnerTint;
    public Color gravitonShieldOuterTint;
    public Color gravitonShieldAnimationColor;

    private MaterialPropertyBlock BasicShieldMaterialBlock;
    private MaterialPropertyBlock GravitonShieldMaterialBlock;

    public void Init(Ship shipIn, ShieldType type)
    {
        shieldType = type;
        ship = shipIn;
        depletionRate = GameSettingsManager.Instance.GameSettings.fightSettings.shieldDepletionRate;

        // The ship's upgrade level indexes the research table, and that level's "depletion_rate"
        // value is added to the base rate.
        int shieldUpgradeLevel = ship.ShipController.ShipData.ArmoryUpgrades[ArmoryResearchType.MEGASHIELDS];
        depletionRate += ArmoryManager.GetResearchArmoryData()[ArmoryResearchType.MEGASHIELDS][shieldUpgradeLevel].values["depletion_rate"];

        shieldMesh = GetComponent<MeshRenderer>();
        shieldMesh.enabled = true;

        shieldRooms = ship.GetShieldRooms();

        CurrentShieldHps = 0;
        UpdateMaxShieldHps();
        FightUi.Instance.UpdateShieldHealthBar(CurrentRatio, ship.isPlayer);

        InitialisePropertyBlocksForShields();

        audioSource = GetComponent<AudioSource>();
        
        // Renderer bounds are in world space, so each ratio stretches the local scale to match the
        // floor; for example, a floor extent of 10 over a mesh extent of 5 doubles x.
        var floorBoundsExtend = ship.FloorBounds.extents;
        var rendererBoundsExtend = shieldMesh.bounds.extents;
        var widthHeightDepthScale = new Vector3(floorBoundsExtend.x / rendererBoundsExtend.x,
                                                floorBoundsExtend.y / rendererBoundsExtend.y,
                                                floorBoundsExtend.z / rendererBoundsExtend.z);

        Vector3 localScale = transform.localScale;
        localScale.x *= widthHeightDepthScale.x;
        localScale.y *= widthHeightDepthScale.y;
        localScale.z *= widthHeightDepthScale.z;
        transform.localScale = localScale;

        transform.position = ship.FloorBounds.center;

        // Running Update once applies the material block now instead of on the next frame.
        Update();
    }

    /// <summary>
    /// Switches the active type; from then on, Update writes alpha into this type's block.
    /// </summary>
    public void setCurrentPropertyBlock(ShieldType shieldTypeIn)
    {
        shieldType = shieldTypeIn;
        if (shieldType == ShieldType.BASIC)
            shieldMesh.SetPropertyBlock(BasicShieldMaterialBlock);
        else if (shieldType == ShieldType.GRAVITON)
            shieldMesh.SetPropertyBlock(GravitonShieldMaterialBlock);
    }


    private void InitialisePropertyBlocksForShields()
    {
        // Each block is built a single time per component, and its alphas start from the ratio at
        // that moment.
        if (BasicShieldMaterialBlock == null)
        {
            BasicShieldMaterialBlock = new MaterialPropertyBlock();
            Color basicShieldRimColorWithAlpha = basicShieldRimColorValue;
            basicShieldRimColorWithAlpha.a = CurrentRatio;
            BasicShieldMaterialBlock.SetColor("_RimColor", basicShieldRimColorWithAlpha);

            Color tempInnerTint = basicShieldInnerTint;
            tempInnerTint.a = CurrentRatio;
            BasicShieldMaterialBlock.SetColor("_InnerTint", tempInnerTint);

            Color tempOuterTint = basicShieldOuterTint;
            tempOuterTint.a = CurrentRatio;
            BasicShieldMaterialBlock.SetColor("_OuterTint", tempOuterTint);
        }

        if (GravitonShieldMaterialBlock == null)
        {
            GravitonShieldMaterialBlock = new MaterialPropertyBlock();
            Color gravitonShieldRimColorValueWithAlphfa = gravitonShieldRimColorValue;
            gravitonShieldRimColorValueWithAlphfa.a = CurrentRatio;
            GravitonShieldMaterialBlock.SetColor("_RimColor", gravitonShieldRimColorValueWithAlphfa);

            Color tempInnerTint = gravitonShieldInnerTint;
            tempInnerTint.a = CurrentRatio;
            GravitonShieldMaterialBlock.SetColor("_InnerTint", tempInnerTint);

            Color tempOuterTint = gravitonShieldOuterTint;
            tempOuterTint.a = CurrentRatio;
            GravitonShieldMaterialBlock.SetColor("_OuterTint", tempOuterTint);

            Color animationColor = gravitonShieldAnimationColor;
            animationColor.a = CurrentRatio;
            GravitonShieldMaterialBlock.SetColor("_Color", animationColor);

            // Only the graviton block sets this flag and the animation color.
            GravitonShieldMaterialBlock.SetFloat("_AdditiveTimedVisible", 1f);
        }
    }

    void OnTriggerEnter(Collider other)
    {
        Projectile projectile = other.GetComponent<Projectile>();
        // Only projectiles from the other ship are stopped, and only while the shield holds at
        // least 1 point.
        if (projectile.Owner.Room.ParentShip != ship && CurrentShieldHps >= 1f)
            other.GetComponent<Projectile>().HitShield(this);
    }

    internal void Update()
    {
        if (ship == null)
            return;

        //depletion over time
        float tempShieldHps = CurrentShieldHps;
        // Decay is proportional to the current points: a rate of 5, 200 points and a frame of 0.02
        // s remove 0.02 * 5 * 2 = 0.2, leaving 199.8.
        CurrentShieldHps -= Time.deltaTime * depletionRate * (CurrentShieldHps / 100);
        CurrentShieldHps = Mathf.Max(CurrentShieldHps, 0);

        // The health bar is only updated when the value actually changed, so an empty shield sends
        // no updates.
        if (CurrentShieldHps != tempShieldHps)
        {
            FightUi.Instance.UpdateShieldHealthBar(CurrentRatio, ship.isPlayer);
        }

        //shield alpha
        var propertyBlock = shieldType == ShieldType.BASIC ? BasicShieldMaterialBlock : GravitonShieldMaterialBlock;
        // Only the alpha is replaced; the rim's RGB stays as it was stored in the block.
        Color tempRimColor = (Color)propertyBlock.GetVector("_RimColor");
        tempRimColor.a = CurrentRatio;

        if (shieldType == ShieldType.GRAVITON)
        {
            Color tempAnimationColor = (Color)propertyBlock.GetVector("_Color");
            tempAnimationColor.a = CurrentRatio;
            propertyBlock.SetColor("_Color", tempAnimationColor);
        }
        propertyBlock.SetColor("_RimColor", tempRimColor);

        shieldMesh.SetPropertyBlock(propertyBlock);
    }

    public float TakeDamage(float damages)
    {
        float tempShieldHps = CurrentShieldHps;
        CurrentShieldHps = Mathf.Max(0, CurrentShieldHps - damages);
        FightUi.Instance.UpdateShieldHealthBar(CurrentRatio, ship.isPlayer);

        audioSource.PlayOneShot(impactSounds.RandomElement());

        // Returns the damage the shield did not absorb: 50 damage on 30 points leaves 0 and
        // returns 20, while 50 damage on 100 points returns 0.
        return damages - (tempShieldHps - CurrentShieldHps);
    }

    public void Charge(float addedHp)
    {
        // The health bar is not refreshed here; Update refreshes it on the next frame in which
        // depletion changes the value.
        CurrentShieldHps = Mathf.Min(CurrentShieldHps + addedHp, maxShieldHps);
        audioSource.PlayOneShot(chargeSound);
    }

    public void UpdateMaxShieldHps()
    {
        maxShieldHps = 0;
        // Counts the active heroes whose room type is SHIELD, and this count limits how many rooms
        // add to the cap.
        int activeShieldRooms = 0;
        foreach (Hero hero in ship.GetActiveHeroes())
            if (hero.GetRoomType() == RoomType.SHIELD)
                activeShieldRooms++;

        // Intact rooms are summed in array order, as many as there are active shield heroes: 1
        // hero counts the first intact room.
        int currentShieldRoom = 0;
        for (int i = 0; i < shieldRooms.Length; i++)
        {
            if (shieldRooms[i].IsDestroyed)
                continue;
            // Each room's shield points are scaled by the maximum overcharge value, and the room's
            // hero is passed only when it is manned.
            maxShieldHps += shieldRooms[i].GetFinalShieldHp(shieldRooms[i].crewHero != null ? shieldRooms[i].crewHero.Hero : null) * GameSettingsManager.Instance.GameSettings.fightSettings.GetMaxOverchargeValue();
            currentShieldRoom++;
            // The check comes after adding, so zero shield heroes still count the first intact
            // room.
            if (activeShieldRooms <= currentShieldRoom)
                break;
        }

        // Clamps the current points to the new cap, which may have dropped after a room was
        // destroyed.
        CurrentShieldHps = Mathf.Min(CurrentShieldHps, maxShieldHps);
        FightUi.Instance.UpdateShieldHealthBar(CurrentRatio, ship.isPlayer);

        // Disable the shield if 0
        if (maxShieldHps == 0)
            gameObject.SetActive(false);
    }

}
