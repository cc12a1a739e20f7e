using UnityEngine;

namespace SukunaMod;

// Brief slow-down at the instant a slash connects.
public static class Hitstop
{
    static bool active;
    static float until = -1f;

    public static void Trigger(float seconds)
    {
        // If hitstop is already running, or time is already slowed, ignore.
        if (active || Time.timeScale < 0.99f)
        {
            return;
        }
        active = true;
        // Capped at 0.15 s of real time; unscaled time is used because scaled time barely advances
        // at timeScale 0.06.
        until = Time.unscaledTime + Mathf.Clamp(seconds, 0f, 0.15f);
        Time.timeScale = 0.06f;
    }

    public static void Tick()
    {
        if (!active || Time.unscaledTime < until)
        {
            return;
        }
        active = false;
        // Restores exactly 1, not the previous scale; Trigger only ever starts from about 1.
        Time.timeScale = 1f;
    }
}
