using UnityEngine;

/// <summary>
/// A pooled hit effect: plays the particle systems under it.
/// </summary>
public class Impact : MonoBehaviour
{
    /// <summary>
    /// With returnToPool the effect goes back to the pool once its longest particle system has
    /// run, for callers that never return it themselves.
    /// </summary>
    public void Play(bool returnToPool)
    {
        float duration = 0;
        foreach (ParticleSystem particles in GetComponentsInChildren<ParticleSystem>(true))
        {
            particles.Play();
            duration = Mathf.Max(duration, particles.duration);
        }

        if (returnToPool)
        {
            ObjectPoolManager.Instance.ResetDelayed(gameObject, duration);
        }
    }
}
