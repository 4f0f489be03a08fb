using UnityEngine;

/// <summary>
/// Heals a room at a steady rate for a while. Added to the room's object by a repair station,
/// a graviton shield or a healing hero; it removes itself when its time is up, when its room is
/// destroyed, or when duration is set below 0.
/// </summary>
public class RepairAbilityEffect : MonoBehaviour
{
    /// <summary>
    /// Hit points restored per second.
    /// </summary>
    public float amount;

    /// <summary>
    /// Seconds the healing lasts from Init; a value below 0 ends it on the next frame.
    /// </summary>
    public float duration;

    private FightRoom target;
    private float elapsed;

    /// <summary>
    /// The kind of heal, set by SetHealType; a room's own healing hero passes false.
    /// </summary>
    private bool isSelf;

    public void Init(FightRoom fightRoom, float healDuration, float healRate, bool selfHeal)
    {
        target = fightRoom;
        duration = healDuration;
        amount = healRate;
        elapsed = 0;
        SetHealType(selfHeal);

        ParticleSystem particles = GetComponent<ParticleSystem>();
        if (particles != null)
        {
            particles.Play();
        }
    }

    public void SetHealType(bool selfHeal)
    {
        isSelf = selfHeal;
    }

    internal void Update()
    {
        if (target == null)
        {
            return;
        }

        if (duration < 0 || elapsed >= duration || target.IsDestroyed)
        {
            End();
            return;
        }

        float step = Mathf.Min(Time.deltaTime, duration - elapsed);
        elapsed += step;
        if (target.CurrentHp < target.MaxHp)
        {
            target.Heal(amount * step, true);
        }
    }

    private void End()
    {
        ParticleSystem particles = GetComponent<ParticleSystem>();
        if (particles != null)
        {
            particles.Stop();
        }
        target = null;
        Destroy(this);
    }
}
