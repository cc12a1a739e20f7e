using UnityEngine;
using UnityEngine.Rendering;

namespace SukunaMod;

// Briefly widen the local player's camera at the instant a slash connects, narrow it while
// attacking, and shake it. Everything is applied in HDRP's beginCameraRendering hook and
// always unwound in endCameraRendering.
public static class FovPunch
{
    static float kick;                        // degrees
    const float KickTime = 0.35f;
    // Narrows the view while attacking, in degrees.
    public static float Squeeze;

    static float shake, seed;
    static bool hooked;
    static float appliedFov;
    static Vector3 appliedOffset;
    static Camera appliedTo;

    static float kickAge = 10f;               // >= KickTime at rest
    static float shakeAge = 100f;
    static float shakeTime = 1f;

    public static void Kick(float degrees)
    {
        // Residual is the kick still in effect on a linear decay; a new kick never drops the view
        // below it.
        var residual = kickAge < KickTime ? kick * (1f - kickAge / KickTime) : 0f;
        // Kicks are capped at 14 degrees.
        kick = Mathf.Clamp(Mathf.Max(residual, degrees), 0f, 14f);
        kickAge = 0f;
        Hook();
    }

    // Screen shake: Perlin noise rotation and offset, undone after each render.
    public static void Shake(float strength, float seconds)
    {
        // A weaker shake does not replace a stronger one in progress.
        if (strength < ShakeEnvelope())
        {
            return;
        }
        shake = Mathf.Clamp01(strength);
        // Duration is kept between 0.3 and 5 seconds; shakeTime also divides the sustain term, so
        // it must stay non-zero.
        shakeTime = Mathf.Clamp(seconds, 0.3f, 5f);
        shakeAge = 0f;
        seed = Random.Range(0f, 100f);
        Hook();
    }

    // Attaches to the per-camera rendering callbacks once.
    public static void Hook()
    {
        // If it's already hooked, ignore.
        if (hooked)
        {
            return;
        }
        hooked = true;
        RenderPipelineManager.beginCameraRendering += Begin;
        RenderPipelineManager.endCameraRendering += End;
    }

    public static void Tick()
    {
        if (kickAge < KickTime)
        {
            // Unscaled time keeps the kick and shake moving during hitstop.
            kickAge += Time.unscaledDeltaTime;
        }
        if (shakeAge < shakeTime)
        {
            shakeAge += Time.unscaledDeltaTime;
        }
    }

    // Zero once the shake has run its time.
    static float ShakeEnvelope()
    {
        if (shakeAge >= shakeTime)
        {
            return 0f;
        }
        // Rises linearly over 60 ms, then decays exponentially with a 0.35 s time constant.
        var attack = shakeAge < 0.06f ? shakeAge / 0.06f : Mathf.Exp(-(shakeAge - 0.06f) / KickTime);
        // A sustain tail starting at 22% and falling linearly to zero keeps a faint tremor until
        // shakeTime.
        var sustain = 0.22f * (1f - shakeAge / shakeTime);
        return shake * Mathf.Max(attack, sustain);
    }

    static void Begin(ScriptableRenderContext context, Camera camera)
    {
        var player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (player == null || camera != player.gameplayCamera)
        {
            return; // monitors, spectate targets or other players' cameras
        }

        float fovDelta = 0f;
        if (kickAge < KickTime)
        {
            var t = kickAge / KickTime;
            // Reaches full kick at 20% of KickTime (70 ms), then eases back to zero quadratically.
            var k = t < 0.2f ? t / 0.2f : Mathf.Pow(1f - (t - 0.2f) / 0.8f, 2f);
            fovDelta = kick * k;
        }
        // Squeeze is capped at 8 degrees and subtracted even when no kick is running.
        fovDelta -= Mathf.Clamp(Squeeze, 0f, 8f);

        var strength = ShakeEnvelope();
        Quaternion rotation = Quaternion.identity;
        Vector3 offset = Vector3.zero;
        if (strength > 0.001f)
        {
            // Stronger shakes sample the noise faster: from 9 up to 26 per second, reached at
            // strength 2/3.
            var rate = Mathf.Lerp(9f, 26f, Mathf.Clamp01(strength * 1.5f));
            var at = shakeAge * rate + seed;
            var pitch = (Mathf.PerlinNoise(at, 0.3f) - 0.5f) * 2f;
            var yaw = (Mathf.PerlinNoise(0.7f, at) - 0.5f) * 2f;
            var roll = (Mathf.PerlinNoise(at * 0.8f, 5.1f) - 0.5f) * 2f;
            rotation = Quaternion.Euler(pitch * 9f * strength, yaw * 7f * strength, roll * 6f * strength);
            offset = new Vector3(yaw, pitch, 0f) * 0.12f * strength;
        }

        // Nothing to apply: leaves appliedTo untouched so End makes no change.
        if (Mathf.Abs(fovDelta) < 0.01f && strength <= 0.001f)
        {
            return;
        }

        appliedTo = camera;
        appliedFov = fovDelta;
        appliedRotation = rotation;
        appliedOffset = offset;
        // Only the delta is stored, so End removes exactly what was added even if the game changed
        // the FOV meanwhile.
        camera.fieldOfView += fovDelta;
        // Undone in End once this camera has rendered.
        var cam = camera.transform;
        cam.localRotation *= rotation;
        cam.localPosition += offset;
    }

    static void End(ScriptableRenderContext context, Camera camera)
    {
        // Only the camera changed in Begin is restored; other cameras rendering in between are
        // ignored.
        if (camera != appliedTo)
        {
            return;
        }
        camera.fieldOfView -= appliedFov;
        var cam = camera.transform;
        cam.localRotation *= Quaternion.Inverse(appliedRotation);
        cam.localPosition -= appliedOffset;
        appliedTo = null;
        appliedFov = 0f;
        appliedRotation = Quaternion.identity;
        appliedOffset = Vector3.zero;
    }

    static Quaternion appliedRotation = Quaternion.identity;
}
