using UnityEngine;

/// <summary>
/// Bobs the tutorial arrow up and down: it sits yOffset above its anchor and moves by amplitude
/// over each period.
/// </summary>
public class TutoArrowTwean : MonoBehaviour
{
    public float amplitude = 10f;

    public int yOffset;

    /// <summary>
    /// Seconds of one bob.
    /// </summary>
    public float period = 1f;

    private void Update()
    {
        float bob = amplitude * Mathf.Sin(2f * (float)System.Math.PI * Time.time / period);
        transform.localPosition = new Vector3(transform.localPosition.x, yOffset + bob, transform.localPosition.z);
    }
}
