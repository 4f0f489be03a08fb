/*
 * Drives a weapon mount's particle effects, shot sounds and shoot animation. Init stores the
 * rooms, ship and room type, then loads one effect bundle and one shot sound per trait: one for
 * each active hero in the matching room type, plus the turret trait in every case. Update shows
 * the ready particles for a charged room's trait. Shoot aims the mount, fires the flash at the
 * bundle's current index, advances that index and plays the sound. Init must run first, because
 * particlesReady gates Update, Shoot's effects and OnDisable; the getters hand out pooled
 * instances from the same per-trait bundles.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ExtensionMethods;
using pomeloUnity.server;
using UnityEngine;
using UnityEngine.Audio;


public class CanonController : MonoBehaviour
{
    AudioSource audioSource;

    /// <summary>
    /// Set only after Init has filled both dictionaries; until then Update returns at once,
    /// OnDisable does nothing and Shoot only rotates the mount.
    /// </summary>
    bool particlesReady = false;

    FightRoom[] rooms;
    Ship ship;
    RoomType roomType;

    /// <summary>
    /// One bundle per trait. Every add is guarded by ContainsKey, so a trait's flash and ready
    /// systems are instantiated only the first time it is seen, and its index cursor persists
    /// across shots.
    /// </summary>
    Dictionary<TraitType,effectType > specialAbilityEffectPrefabs;
    /// <summary>
    /// May hold null clips; Shoot checks for null before playing.
    /// </summary>
    Dictionary<TraitType, AudioClip> specialAbilityEffectSounds;

    private Animation shootAnimation;


    /// <summary>
    /// Order matters: both dictionaries must exist before InitialiseEffectsForCurrentHeroes fills
    /// them, and particlesReady is set after that so Update never indexes an unfilled dictionary.
    /// shootAnimation may be null, and Shoot checks for that.
    /// </summary>
    public void Init(FightRoom[] roomsIn, AudioMixerGroup soundgroup, Ship shipIn, RoomType roomTypeIn)
    {
        rooms = roomsIn;
        ship = shipIn;
        roomType = roomTypeIn;

        specialAbilityEffectPrefabs = new Dictionary<TraitType, effectType>();
        specialAbilityEffectSounds = new Dictionary<TraitType, AudioClip>();

        InitialiseEffectsForCurrentHeroes();

        audioSource = gameObject.AddComponent<AudioSource>();

        particlesReady = true;

        audioSource.playOnAwake = false;
        audioSource.outputAudioMixerGroup = soundgroup;

        shootAnimation = GetComponent<Animation>();
    }

    /// <summary>
    /// Cleanup uses the same hero filter as loading. For each active hero in this room type whose
    /// trait has a bundle, its flash and ready particle objects are destroyed; the null checks skip
    /// objects Unity already reports as destroyed.
    /// </summary>
    void OnDestroy()
    {
        List<Hero> heroes = ship.GetActiveHeroes();

        foreach (Hero hero in heroes)
        {
            if (roomType != hero.GetRoomType())
            {
                continue;
            }

            TraitType type = hero.GetTraitType();

            if (!specialAbilityEffectPrefabs.ContainsKey(type))
            {
                continue;
            }

            foreach (ParticleSystem item in specialAbilityEffectPrefabs[type].flash)
            {
                if (item != null)
                {
                    Destroy(item.gameObject);
                }
            }

            foreach (ParticleSystem item in specialAbilityEffectPrefabs[type].ready)
            {
                if (item != null)
                {
                    Destroy(item.gameObject);
                }
            }

        }
    }

    /// <summary>
    /// Load all effects that we can find from the ships heroes.
    /// </summary>
    public void InitialiseEffectsForCurrentHeroes()
    {
        List<Hero> heroes = ship.GetActiveHeroes();
        foreach (Hero hero in heroes)
        {
            if (roomType != hero.GetRoomType())
            {
                continue;
            }

            var type = hero.GetTraitType();

            if (!specialAbilityEffectPrefabs.ContainsKey(type))
            {
                // The folder name under Effects/Prefabs is the trait enum name passed through
                // EnumNameToCamelCase. The sound path below uses the raw enum name instead, e.g.
                // Weapons/Sounds/TURRET_Shot.
                specialAbilityEffectPrefabs.Add(type, LoadEffectType(type.ToString().EnumNameToCamelCase()));

            }
            if (!specialAbilityEffectSounds.ContainsKey(type))
            {
                specialAbilityEffectSounds.Add(type, ResourceLoader.Instance.Load<AudioClip>("Weapons/Sounds/" + type + "_Shot"));
            }
        }

        // The turret bundle is loaded even when no hero matches, because Update falls back to
        // TraitType.TURRET for charged turret rooms without a crew hero and then indexes the
        // dictionary with it.
        if (!specialAbilityEffectPrefabs.ContainsKey(TraitType.TURRET))
        {
            specialAbilityEffectPrefabs.Add(TraitType.TURRET, LoadEffectType(TraitType.TURRET.ToString().EnumNameToCamelCase()));
        }
        if (!specialAbilityEffectSounds.ContainsKey(TraitType.TURRET))
        {
            specialAbilityEffectSounds.Add(TraitType.TURRET, ResourceLoader.Instance.Load<AudioClip>("Weapons/Sounds/" + TraitType.TURRET+ "_Shot"));
        }
    }

    /// <summary>
    /// flash and ready are built independently from the Flash and Ready locators, so their lengths
    /// can differ. flashAndReadyIndex picks the entry the next shot flashes and the ready effect
    /// shows.
    /// </summary>
    private class effectType
    {
        public ParticleSystem[] flash;
        public ParticleSystem[] ready;
        public GameObject impactPrefab;
        public GameObject projectilePrefab;
        public GameObject stayPrefab;
        public int flashAndReadyIndex;
    }

    /// <summary>
    /// stayPrefab stays null when no Stay prefab exists for the trait; the other three resources
    /// are always requested.
    /// </summary>
    effectType LoadEffectType(String type)
    {
        effectType et = new effectType();
        et.flash = LoadParticles(type, "Flash");
        et.ready = LoadParticles(type, "Ready");
        et.impactPrefab = ResourceLoader.Instance.Load<GameObject>("Effects/Prefabs/" + type + "/Impact");
        et.projectilePrefab = ResourceLoader.Instance.Load<GameObject>("Effects/Prefabs/" + type + "/Projectile");
        if (ResourceLoader.Instance.Exists<GameObject>("Effects/Prefabs/" + type + "/Stay"))
        {
            et.stayPrefab = ResourceLoader.Instance.Load<GameObject>("Effects/Prefabs/" + type + "/Stay");
        }
        return et;
    }





    /// <summary>
    /// Walks every loaded trait, not just the active ones, so no bundle's ready effect stays
    /// visible.
    /// </summary>
    void disableAllReadyEffects(Boolean alsoDisableAllFlashEffects)
    {
        foreach (var item in specialAbilityEffectPrefabs)
        {
            foreach (ParticleSystem readyEffect in item.Value.ready)
            {
                readyEffect.gameObject.SetActive(false);
            }
            if (alsoDisableAllFlashEffects)
            {
                foreach (ParticleSystem flashEffect in item.Value.flash)
                {
                    flashEffect.gameObject.SetActive(false);
                }
            }
        }
    }

    /// <summary>
    /// Makes one copy of the prefab under &lt;name&gt;Locator, then under &lt;name&gt;Locator2,
    /// &lt;name&gt;Locator3 and so on until a lookup fails. For example, children FlashLocator and
    /// FlashLocator2 give two systems. The do-while always makes the first copy; if the unnumbered
    /// locator is missing, SetParent(null) leaves it at the scene root.
    /// </summary>
    ParticleSystem[] LoadParticles(string effectType, string effectName)
    {
        List<ParticleSystem> systems = new List<ParticleSystem>();

        var prefab = ResourceLoader.Instance.Load<GameObject>("Effects/Prefabs/" + effectType + "/" + effectName);

        if (prefab == null)
        {            
            Debug.LogWarning(effectName + " effect not found for " + effectType);
            // A missing prefab disables this component and yields an empty array. OnDisable then
            // returns early, because particlesReady is still false while Init is loading.
            enabled = false;
            return new ParticleSystem[0];
        }

        Transform systemLocator = transform.Find(effectName + "Locator");
        // Starts at 1 so that the first pre-increment looks up the locator suffixed 2.
        int idx = 1;
        do
        {
            var effect = UnityEngine.Object.Instantiate(prefab);
            effect.transform.SetParent(systemLocator);
            effect.transform.localPosition = Vector3.zero;
            effect.transform.localRotation = Quaternion.identity;
            systems.Add(effect.GetComponent<ParticleSystem>());
            systemLocator = transform.Find(effectName + "Locator" + (++idx));
        } while (systemLocator != null);

        return systems.ToArray();
    }

    void Update()
    {
        if (!particlesReady)
        {
            return;
        }

        if (SceneController.Instance.CurrentScene == Scene.FIGHT && FightController.Instance!=null && FightController.Instance.FightStarted)
        {
            // During a started fight, a charged (Charge >= 1) undestroyed room with a crew hero
            // selects its trait and ends the scan. A charged crewless turret room selects TURRET
            // but the scan continues, so a later crewed room can still override it.
            TraitType? userForDisplayingReadyEffect = null;
            for (int i = 0; i < rooms.Length; i++)
            {
                if (!rooms[i].IsDestroyed && rooms[i].Charge >= 1f)
                {
                    if (rooms[i].crewHero != null)
                    {
                        userForDisplayingReadyEffect = rooms[i].crewHero.Hero.GetTraitType();
                        break;
                    }
                    else if (rooms[i].Room.data.roomType.GetCategory() == RoomCategory.TURRET)
                    {
                        userForDisplayingReadyEffect = TraitType.TURRET;
                    }
                }
            }
            if (userForDisplayingReadyEffect != null)
            {
                // Only the selected trait's ready system at the current index is switched on.
                // Others are switched off only when no room is charged, or outside a fight.
                effectType et = specialAbilityEffectPrefabs[userForDisplayingReadyEffect.GetValueOrDefault()];

                // just for speeding up, we turn it on here
                if (!et.ready[et.flashAndReadyIndex].gameObject.activeSelf)
                {
                    et.ready[et.flashAndReadyIndex].gameObject.SetActive(true);
                }
            }
            else
            {
                disableAllReadyEffects(false);
            }
        }
        else
        {
            // Outside a running fight, both ready and flash effects are hidden.
            disableAllReadyEffects(true);
        }
    }

    public void Shoot(Vector3 destination, TraitType traitType)
    {
        // LookAt points the forward axis at destination, then a 90-degree local yaw is applied on
        // top of that result.
        transform.LookAt(destination);
        transform.localRotation = transform.localRotation * Quaternion.Euler(0, 90, 0);

        if (particlesReady)
        {
            effectType et = specialAbilityEffectPrefabs[traitType];
            int idx = 0;
            // Only the flash at the current index is shown, and it is scheduled to hide after its
            // particle duration; all other flashes of this trait are hidden.
            foreach (ParticleSystem flashEffect in et.flash)
            {
                if (idx == et.flashAndReadyIndex)
                {
                    flashEffect.gameObject.SetActive(true);
                    StartCoroutine(SetGameObjectInActiveAfterTime(et.flash[et.flashAndReadyIndex].gameObject, et.flash[et.flashAndReadyIndex].duration));
                }
                else
                {
                    flashEffect.gameObject.SetActive(false);
                }
                idx++;
            }

            // The animation restarts only when the index is 0, so with two locators it plays on
            // every second shot.
            if (shootAnimation != null && et.flashAndReadyIndex == 0)
            {
                shootAnimation.Stop();
                shootAnimation.Play();
            }


            // Wraps to 0 once the index reaches the length of either array. With 2 flash and 2
            // ready systems it runs 0, 1, 0, …; with 1 of each it stays 0.
            et.flashAndReadyIndex ++;

            // for at most 2 canons that share one effect, cycle through them
            if (et.flashAndReadyIndex >= et.flash.Length || et.flashAndReadyIndex >= et.ready.Length)
            {
                et.flashAndReadyIndex = 0;
            }

            AudioClip sound = specialAbilityEffectSounds[traitType];
            if (sound != null)
            {
                audioSource.PlayOneShot(sound);
            }
        }


    }

    /// <summary>
    /// Waits in scaled game time; Shoot passes the flash's ParticleSystem.duration.
    /// </summary>
    public IEnumerator SetGameObjectInActiveAfterTime(GameObject gameObjectToSet, float time)
    {
        yield return new WaitForSeconds(time);                
        gameObjectToSet.SetActive(false);
    }

    /// <summary>
    /// Hides every ready and flash effect once the component stops updating, but only after Init
    /// has loaded them.
    /// </summary>
    void OnDisable()
    {
        if (!particlesReady)
        {
            return;
        }

        disableAllReadyEffects(true);
    }

    /// <summary>
    /// Returns the position of the flash the next shot will use. It falls back to the mount's own
    /// position when the trait has no flash systems because its prefab was missing.
    /// </summary>
    public Vector3 GetWeaponSource(TraitType traitType)
    {
        effectType et = specialAbilityEffectPrefabs[traitType];
        if (et.flash.Length == 0)
        {
            return transform.position;
        }
        return et.flash[et.flashAndReadyIndex].transform.position;
    }

    /// <summary>
    /// Each of these getters takes an instance of the trait's prefab from ObjectPoolManager and
    /// returns the named component on it.
    /// </summary>
    public Impact GetImpact(TraitType traitType)
    {
        return ObjectPoolManager.Instance.Get(specialAbilityEffectPrefabs[traitType].impactPrefab).GetComponent<Impact>();
    }

    public StayEffect getStay(TraitType traitType)
    {
        return ObjectPoolManager.Instance.Get(specialAbilityEffectPrefabs[traitType].stayPrefab).GetComponent<StayEffect>();
    }



    public Projectile GetProjectile(TraitType traitType)
    {
        return ObjectPoolManager.Instance.Get(specialAbilityEffectPrefabs[traitType].projectilePrefab).GetComponent<Projectile>();
    }

    
}
