/*
 * Measures average frames per second between calls to Update. Rate stays -1 until an interval with
 * elapsed time.
 */
using UnityEngine;

public class FrameRate
{
    private float previousFrame;
    private float previousTime;
    private float rate = -1;

    public FrameRate()
    {
        Update();    
    }

    public float GetRate()
    {
        return rate;
    }

    public void Update()
    {
        float frameTime = Time.time - previousTime;
        float frameCount = Time.frameCount - previousFrame;

        previousTime = Time.time;
        previousFrame = Time.frameCount;

        if (frameTime > 0)
        {
            // For example, 30 frames over 0.5 seconds gives 60.
            rate = frameCount / frameTime;
        }
    }
}
