/*
 * Measures the average frame time over a 30-second window: Count starts a coroutine that zeroes a
 * counter which Update increments once per frame, then logs frames and milliseconds per frame.
 */
using System.Collections;
using UnityEngine;

public class CountFrames : MonoBehaviour 
{
    private int frames;

    public void Count()
    {
        StartCoroutine(CountInternal());
    }

    private IEnumerator CountInternal()
    {
        Debug.Log(TitanTime.TitanUtcNow().ToLongTimeString() + " started recording");

        float startTime = Time.realtimeSinceStartup;
        
        frames = 0;
            
        yield return new WaitForSeconds(30);

        float elapsedTime = Time.realtimeSinceStartup - startTime;

        // For example, 1800 frames counted over 30 s of real time gives 30 / 1800 * 1000 ≈ 16.7 ms
        // per frame.
        float timePerFrame = (elapsedTime / frames) * 1000;
        Debug.Log(frames + " frames, " + timePerFrame + "ms per frame");

    }

    void Update()
    {
        frames++;
    }
}
