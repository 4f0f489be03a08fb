using UnityEngine;
using UnityEngine.UI;

/**
 * Main behaviour for Cargo situated on ships 
 */
public class Cargo : TimedScript {
    public AudioClip coinCollectionSound;
    public float resources;
    public AudioClip titaniumCollectionSound;
    public CargoType type;
    public AudioClip uraniumCollectionSound;
    public GameObject worldFloaterPrefab;

    public Sprite titaniumFloaterFull;
    public Sprite uraniumFloaterFull;
    public Sprite coinFloaterFull;

    private AudioSource audioSource;
    private int capacity;
    private float lastResourceUpdate;
    private Image resourceFloaterImage;
    private int speed;

    public Animator collectionAnimation;
    private GameObject container;

    public Ship ParentShip { get; private set; }

    public GameObject ResourceFloater { get; private set; }

    /// <summary>
    /// Builds the world floater, keeps only the child that matches this cargo's type and destroys
    /// the other two. If no child matches, ResourceFloater stays null and no floater is ever shown.
    /// </summary>
    public void Init(Ship parentShipIn) {
        ParentShip = parentShipIn;

        // Instantiate a world floating prefab and add to base floater container
        var worldFloater = Instantiate(worldFloaterPrefab);
        worldFloater.name = "WorldFloater(CargoShip" + type + ")";
        CommonUi.Instance.AddWorldFloater(worldFloater);
        worldFloater.transform.position = transform.position;

        // Select resource floater prefab based on cargo type
        var titaniumFloater = worldFloater.transform.Find("TitaniumFloater").gameObject;
        if (type == CargoType.TITANIUM) {
            ResourceFloater = titaniumFloater;
        } else {
            Destroy(titaniumFloater.gameObject);
        }

        var uraniumFloater = worldFloater.transform.Find("UraniumFloater").gameObject;
        if (type == CargoType.URANIUM) {
            ResourceFloater = uraniumFloater;
        } else {
            Destroy(uraniumFloater.gameObject);
        }

        var coinFloater = worldFloater.transform.Find("CoinFloater").gameObject;
        if (type == CargoType.COINS) {
            ResourceFloater = coinFloater;
        } else {
            Destroy(coinFloater.gameObject);
        }

        // Setup Resource floater icon image
        if (ResourceFloater != null) {
            // Set initial floater state - on but disabled to setup components
            ResourceFloater.SetActive(false);
            // The CargoFloater component links back to this cargo, so the floater can reach it.
            ResourceFloater.AddComponent<CargoFloater>().LinkedCargo = this;
            resourceFloaterImage = ResourceFloater.GetComponent<Image>();
        }

        // Get container reference and setup initial state
        audioSource = GetComponent<AudioSource>();
        container = transform.Find("CargoContainer").gameObject;
        container.SetActive(false);

        // Update resources and set state
        if (PlayerDataManager.Instance.MapResources != null) {
            // This is skipped while map resources are not loaded. The container then stays hidden,
            // as set above.
            UpdateCargo();
        }

        // Handle initial cargo state - visual + resource update
        if (container.activeSelf) {
            // Only update trigger at interval if already visible
            TriggerAtInterval();


            // Speed 100 makes the collect trigger finish almost at once. The cargo is then set up
            // without playing the full collection.
            if (ResourceFloater != null && !ResourceFloater.activeSelf) {
                // Quick cargo fade-in
                collectionAnimation.speed = 100;
                collectionAnimation.SetTrigger("collect");
            }
        }
    }

    /** Update this cargos resource properties from the common player data store.
     */
    public void UpdateCargo() {
        // Only coins get a production speed. Titanium and uranium keep speed 0, so their amount
        // never grows between updates, and in the build scene their container is hidden.
        capacity = PlayerDataManager.Instance.MapResources.capacity;
        if (type == CargoType.TITANIUM) {
            resources = PlayerDataManager.Instance.MapResources.titanium;
            speed = 0;
        }
        if (type == CargoType.URANIUM) {
            resources = PlayerDataManager.Instance.MapResources.uranium;
            speed = 0;
        }
        if (type == CargoType.COINS) {
            resources = PlayerDataManager.Instance.MapResources.coins;
            speed = PlayerDataManager.Instance.MapResources.speed;
        }
        // The amounts just read are current: growth counts from now.
        lastResourceUpdate = Time.time;

        // Update interactable cargo state based on resource production
        if (SceneController.Instance.CurrentScene == Scene.Build) {
            // Outside the build scene, the container state is left as it was.
            container.SetActive(speed > 0);
        }
    }

    /// <summary>
    /// The stored amount is advanced first, so the floater check uses the new value.
    /// </summary>
    public override void TriggerAtInterval() {
        UpdateResources();
        UpdateResourceFloater();
    }

    private void UpdateResources() {
        var now = Time.time;
        var timeDelta = now - lastResourceUpdate;
        lastResourceUpdate = now;

        // Update resources with delta time
        resources += timeDelta * speed / 3600;
        // Speed is in units per hour: at speed 360, a 10 s delta adds 360*10/3600 = 1. The total
        // never exceeds capacity.
        resources = Mathf.Min(capacity, resources);
    }

    /**
     * Show or hide this ship's respective resource floater depending on cargo state
     */
    public void UpdateResourceFloater() {
        if (ResourceFloater == null) {
            return;
        }

        // Resources available for collection: at least 5 and at least 1% of capacity
        if (resources >= 5 && resources >= 0.01f * capacity) {
            // Check if corresponding storage facilities have no capacity left for this resource type.
            var storageFull = type == CargoType.TITANIUM &&
                                   !(ParentShip.BuildShip.GetTotalStorageCapacity(RoomType.TITANIUM_STORAGE) > PlayerDataManager.Instance.Titanium) ||
                                   type == CargoType.URANIUM &&
                                   !(ParentShip.BuildShip.GetTotalStorageCapacity(RoomType.URANIUM_STORAGE) > PlayerDataManager.Instance.Uranium) ||
                                   type == CargoType.COINS &&
                                   !(ParentShip.BuildShip.GetTotalStorageCapacity(RoomType.VAULT) > PlayerDataManager.Instance.Coins);

            // Storage counts as full when total storage capacity is not above the player's stock.
            // Image.overrideSprite reads back the base sprite while no override is set, so the
            // full sprite is only applied when none is applied yet. The floater shows at 5 units
            // or 1% of capacity, whichever is higher: capacity 1000 needs 10, capacity 200 needs
            // 5.
            if (storageFull && resourceFloaterImage.sprite == resourceFloaterImage.overrideSprite) {
                // Set full floater sprite for resource type
                Sprite overrideSprite;
                switch (type) {
                    case CargoType.TITANIUM:
                        overrideSprite = titaniumFloaterFull;
                        break;
                    case CargoType.URANIUM:
                        overrideSprite = uraniumFloaterFull;
                        break;
                    case CargoType.COINS:
                        overrideSprite = coinFloaterFull;
                        break;
                    default:
                        // This is reached only for a value outside the three enum members.
                        throw new TitanException("Unknown cargo type : " + type, TitanErrorCode.UNKNOWN);
                }

                resourceFloaterImage.overrideSprite = overrideSprite;
            } else if (!storageFull && resourceFloaterImage.sprite != resourceFloaterImage.overrideSprite) {
                // Revert to normal empty floater
                resourceFloaterImage.overrideSprite = null; // Let it use the set sprite instead.
            }

            ResourceFloater.SetActive(true);
            container.SetActive(true);
        } else {
            ResourceFloater.SetActive(false);
            container.SetActive(false);
        }
    }

    /// <summary>
    /// The floater was instantiated apart from this object, so it is hidden here explicitly.
    /// </summary>
    internal void OnDisable() {
        if (ResourceFloater != null) {
            ResourceFloater.SetActive(false);
        }
    }

    internal void OnDestroy() {
        if (ResourceFloater != null) {
            Destroy(ResourceFloater);
        }
    }

    /// <summary>
    /// Plays at normal speed, unlike the quick fade-in in Init. The container stays hidden until a
    /// later floater update finds enough resources. A type outside the three plays no sound.
    /// </summary>
    public void PlayCollectionAnimation() {
        switch (type) {
            case CargoType.COINS:
                audioSource.PlayOneShot(coinCollectionSound);
                break;
            case CargoType.TITANIUM:
                audioSource.PlayOneShot(titaniumCollectionSound);
                break;
            case CargoType.URANIUM:
                audioSource.PlayOneShot(uraniumCollectionSound);
                break;
        }

        collectionAnimation.speed = 1;
        collectionAnimation.SetTrigger("collect");
        container.SetActive(false);
    }

    public enum CargoType {
        COINS,
        TITANIUM,
        URANIUM
    }
}
