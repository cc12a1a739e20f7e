using System;
using UnityEngine;

namespace SukunaMod;

/// <summary>
/// Long-range arrival effects for Fuga, delayed by distance over the configured
/// sound speed (at most two seconds): camera shake that grows as the blast gets
/// closer, a brief FOV kick, the blast sound and an optional muffle dip on the
/// game's diagetic mixer. A close or visible blast flashes and punches at once.
/// </summary>
public class FugaArrival : MonoBehaviour
{
    private float delay, distance, charge, radius, audibleRange;
    private bool lineOfSight;
    private Vector3 point;
    private bool shooterIsLocal, indoors;
    private float age;

    public static void Schedule(Vector3 point, Vector3 normal, float charge, float radius, bool indoors, bool shooterIsLocal)
    {
        Vector3 listener = ListenerPosition();
        // A zero position means neither a camera nor a local player camera was found, so nothing
        // is scheduled.
        if (listener == Vector3.zero) return;
        float distance = Vector3.Distance(listener, point);

        // Charge-scaled audible ring; line of sight is judged from just off
        // the impact surface.
        float audibleRange = Mathf.Lerp(90f, Mathf.Max(100f, Plugin.Instance.FugaRumbleRange.Value), charge);
        // A blast is skipped only when it is both outside the audible ring and more than four
        // blast radii away.
        if (distance > audibleRange && distance > radius * 4f) return;

        int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;
        // The line is traced to a point 1.5u off the surface, so the impact surface itself does
        // not block the line of sight.
        Vector3 offSurface = point + normal.normalized * 1.5f;
        bool lineOfSight = !Physics.Linecast(listener, offSurface, mask, QueryTriggerInteraction.Ignore);

        // Visible blasts within sight range, and anything inside the blast
        // ring, flash and punch right away.
        float sightRange = Mathf.Lerp(40f, 250f, charge);
        if ((lineOfSight && distance < sightRange) || distance < radius * 1.5f)
        {
            // Fades to 30% at the edge of the sight range.
            float near = 1f - Mathf.Clamp01(distance / sightRange) * 0.7f;
            SukunaHud.DoubleFlash(Mathf.Lerp(0.25f, 0.85f, Mathf.Pow(charge, 1.5f)) * near);
            PostFx.Punch(Mathf.Lerp(0.3f, 1f, charge) * near);
        }

        // a GameObject with this component carries the transient MonoBehaviour
        var go = new GameObject("SukunaFugaArrival");
        var arrival = go.AddComponent<FugaArrival>();
        // Example: speed 340 over 100u gives a 0.29s delay. The speed floor of 20 and the 2s cap
        // bound the wait.
        arrival.delay = Mathf.Min(distance / Mathf.Max(20f, Plugin.Instance.FugaSpeedOfSound.Value), 2f);
        arrival.indoors = indoors;
        arrival.distance = distance;
        arrival.charge = charge;
        arrival.radius = radius;
        arrival.audibleRange = audibleRange;
        arrival.lineOfSight = lineOfSight;
        arrival.point = point;
        arrival.shooterIsLocal = shooterIsLocal;
        Plugin.Trace($"fuga felt: distance={distance:0} sight={lineOfSight} delay={arrival.delay:0.00}");
    }

    private static Vector3 ListenerPosition()
    {
        if (StartOfRound.Instance != null && StartOfRound.Instance.activeCamera != null)
            return StartOfRound.Instance.activeCamera.transform.position;
        var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        return local != null && local.gameplayCamera != null
            ? local.gameplayCamera.transform.position : Vector3.zero;
    }

    private void Update()
    {
        age += Time.deltaTime;
        // The object lives until its delay has passed, then fires once and destroys itself.
        if (age < delay) return;
        Arrive();
        UnityEngine.Object.Destroy(gameObject);
    }

    private void Arrive()
    {
        float ringEdge = radius * 1.5f;
        float proximity = distance <= ringEdge ? 1f
            : 1f - Mathf.Clamp01((distance - ringEdge) / Mathf.Max(1f, audibleRange - ringEdge));
        // Example: charge 1 at proximity 0.5 gives a shake of 0.5, which is the Big level.
        float shake = Mathf.Pow(charge, 1.2f) * proximity;
        if (HUDManager.Instance != null)
        {
            if (shake > 0.7f) HUDManager.Instance.ShakeCamera(ScreenShakeType.VeryStrong);
            else if (shake > 0.35f) HUDManager.Instance.ShakeCamera(ScreenShakeType.Big);
            else if (shake > 0.08f) HUDManager.Instance.ShakeCamera(ScreenShakeType.Small);

            // The biggest blasts add a long rumble up close.
            if (charge > 0.9f && distance < radius * 2.5f)
                HUDManager.Instance.ShakeCamera(ScreenShakeType.Long);
        }

        // Shake length grows with charge up to the configured seconds and
        // shortens with distance.
        if (shake > 0.03f)
            FovPunch.Shake(shake, Mathf.Lerp(1f, Mathf.Clamp(Plugin.Instance.FugaShakeSeconds.Value, 1f, 5f), charge) * Mathf.Lerp(0.5f, 1f, proximity));

        // A short FOV kick as it arrives makes the pressure feel physical.
        float kick = Mathf.Lerp(0f, Plugin.Instance.FugaFovKick.Value, shake);
        // The shooter always gets at least a 2 to 5 degree kick, even from a distant blast.
        if (shooterIsLocal) kick = Mathf.Max(kick, Mathf.Lerp(2f, 5f, charge));
        if (kick > .5f) FovPunch.Kick(kick);

        NukeSound.Play(point, charge, distance, lineOfSight, indoors);

        // Big, close blasts briefly muffle the world's audio group.
        float dip = Plugin.Instance.FugaSoundDipSeconds.Value;
        if (dip > 0f && charge > 0.5f && distance < radius * 4f) SoundDip.Start(dip);
    }
}

public class SoundDip : MonoBehaviour
{
    private static SoundDip current;
    private float until;

    /// <summary>
    /// Only one dip object exists. A new blast while one is active just moves the end time.
    /// </summary>
    public static void Start(float seconds)
    {
        try
        {
            if (SoundManager.Instance == null) return;
            if (current == null) current = new GameObject("SukunaSoundDip").AddComponent<SoundDip>();
            // Unscaled time keeps the dip length independent of the game's time scale.
            current.until = Time.unscaledTime + seconds;
            SoundManager.Instance.SetDiageticMixerSnapshot(2, 0.15f);     // muffled world
        }
        catch (Exception e) { Plugin.Trace("sound dip FAILED: " + e.Message); }
    }

    private void Update()
    {
        if (Time.unscaledTime < until) return;
        try
        {
            if (SoundManager.Instance != null)
                SoundManager.Instance.SetDiageticMixerSnapshot(0, 0.6f);  // back to normal
        }
        catch (Exception e) { Plugin.Trace("sound dip restore FAILED: " + e.Message); }
        // Clearing current first lets the next Start create a fresh dip object instead of using
        // this destroyed one.
        current = null;
        Destroy(gameObject);
    }
}
