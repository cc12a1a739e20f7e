/*
 * Runs the local player's Sukuna techniques once per frame. Update wraps Tick, which first runs
 * the registration hooks and decides whether techniques may be used here, then refreshes energy,
 * zone time and cooldowns, and calls seven per-technique handlers in a fixed order. Each handler
 * reads its configured key, checks unlock, cooldown and energy through CanStart, pays through
 * Spend, and sends the cast through SukunaNet with an origin, a direction, the finger count and a
 * per-technique float. Fuga and World Slash are held charges tracked in FugaCharge and ChantTime,
 * where -1 means idle, and CancelAll clears every held state. The HUD reads the same fields
 * through IPowerHud.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace SukunaMod;

/// <summary>
/// The local player's Sukuna techniques. It gathers input, spends energy and enforces cooldowns,
/// and asks SukunaNet to replicate each cast.
/// </summary>
internal sealed class SukunaController : MonoBehaviour, IPowerHud
{
    /// <summary>
    /// Remaining seconds per technique. Tick subtracts dt from every entry without clamping, so
    /// entries keep falling below zero, and Cooldown reports negatives as 0, meaning ready.
    /// </summary>
    private readonly Dictionary<TechInfo, float> cooldowns = new();
    /// <summary>
    /// Seconds the Dismantle key has been held since its opening cast; -1 means no press is being
    /// tracked.
    /// </summary>
    private float dismantleHeld = -1f;
    /// <summary>
    /// Countdown to the next barrage shot; a shot fires once it reaches zero or below.
    /// </summary>
    private float barrageTimer;
    private bool barrage;
    private bool rctActive;
    /// <summary>
    /// Fractional healing that has built up while RCT channels and is paid out in whole points.
    /// </summary>
    private float rctHeal;
    /// <summary>
    /// Seconds until the next RCT network pulse.
    /// </summary>
    private float rctPulse;
    /// <summary>
    /// Last LevelGenerator seen; Tick compares against it to detect a new floor.
    /// </summary>
    private LevelGenerator level;
    private ParticleSystem handFlame;
    private Light handLight;

    internal const float FugaChargeTime = 0.8f;
    internal const float ChantDuration = 1.6f;
    internal static SukunaController Instance;

    internal int FingerCount;          // fingers the local player has eaten
    internal float Energy;
    internal float MaxEnergy;
    internal float ZoneTime;
    internal bool HudVisible;
    /// <summary>
    /// -1 while idle; otherwise the seconds the Fuga key has been held.
    /// </summary>
    internal float FugaCharge = -1f;
    /// <summary>
    /// -1 while idle; otherwise the seconds World Slash has been chanted.
    /// </summary>
    internal float ChantTime = -1f;

    // IPowerHud
    bool IPowerHud.HudVisible => HudVisible;
    /// <summary>
    /// The finger count is shown at full size, followed by a separator and the configured maximum
    /// drawn at 55% size.
    /// </summary>
    string IPowerHud.CountText => FingerCount + "<size=55%><color=#7D250B> / </color>" + SukunaConfig.MaxFingers.Value + "</size>";
    Texture IPowerHud.Icon => FingerItem.IconTexture;
    Color IPowerHud.Accent => new(0.85f, 0.06f, 0.08f);
    float IPowerHud.Energy => Energy;
    float IPowerHud.MaxEnergy => MaxEnergy;
    string IPowerHud.EnergyTag => ZoneTime > 0f ? "ZONE" : "";
    bool IPowerHud.EnergyPulse => ZoneTime > 0f;
    TechInfo[] IPowerHud.Techs => TechInfo.All;
    /// <summary>
    /// Unlocking is keyed to the finger count, the same value CanStart passes to t.Unlocked.
    /// </summary>
    int IPowerHud.UnlockLevel => FingerCount;
    bool IPowerHud.IsActive(TechInfo t) => IsActive(t);
    float IPowerHud.Cooldown(TechInfo t) => Cooldown(t);
    float IPowerHud.CostOf(TechInfo t) => t.Cost;

    private void Awake() => Instance = this;

    /// <summary>
    /// An unknown technique or a negative remainder both read as 0.
    /// </summary>
    internal float Cooldown(TechInfo t) => cooldowns.TryGetValue(t, out var cd) ? Mathf.Max(0, cd) : 0;
    internal bool IsActive(TechInfo t)
    {
        if (t == TechInfo.Fuga && FugaCharge >= 0) return true;
        if (t == TechInfo.WorldSlash && ChantTime >= 0) return true;
        return t == TechInfo.Rct && rctActive;
    }

    internal void DebugRefill()
    {
        Energy = MaxEnergy;
        cooldowns.Clear();
    }

    /// <summary>
    /// Also refills energy to the new maximum. Tick recomputes both FingerCount and MaxEnergy every
    /// frame anyway.
    /// </summary>
    internal void OnFingerEaten(int fingers)
    {
        FingerCount = fingers;
        MaxEnergy = SukunaStats.MaxEnergy(fingers);
        Energy = MaxEnergy;
    }

    private void Update()
    {
        // Any exception resets held states without sending a cancel, so one failing frame cannot
        // leave a charge or a barrage stuck on.
        try { Tick(); }
        catch (System.Exception ex)
        {
            Plugin.Log.LogError($"Sukuna controller error: {ex}");
            CancelAll(false);
        }
    }

    private void Tick()
    {
        // These calls run every frame before any check, so they also run when the local player is
        // not Sukuna.
        Powers.EnsureRegistered();
        FingerItem.TryRegister();
        BandanaItem.TryRegister();
        TalismanItem.TryRegister();
        Bosses.TryRegister();
        LevelSpawner.Tick();

        var me = PlayerAvatar.instance;
        // Refreshed from Fingers every frame, and 0 when no avatar exists.
        FingerCount = me ? Fingers.Get(me) : 0;
        bool active = me && Powers.IsSukuna(me) && TechniquesAllowedHere();
        HudVisible = active && !me.deadSet;

        // Dropping out of Sukuna or out of a level cancels silently, with no ChargeCancel sent.
        if (!active) { CancelAll(false); return; }
        float dt = Time.deltaTime;

        MaxEnergy = SukunaStats.MaxEnergy(FingerCount);
        // A new LevelGenerator instance means a new floor. Energy is refilled, cooldowns are wiped
        // and zone time ends.
        if (LevelGenerator.Instance != level)      // new floor / round restored
        { level = LevelGenerator.Instance; Energy = MaxEnergy; cooldowns.Clear(); ZoneTime = 0f; }
        if (ZoneTime > 0f) ZoneTime -= dt;

        // No regeneration while RCT channels. Zone doubles the rate: a regen of 5/s becomes 10/s,
        // adding 0.2 over a 0.02 s frame, capped at MaxEnergy.
        if (!rctActive)
        {
            float rate = SukunaStats.EnergyRegen(FingerCount) * (ZoneTime > 0f ? 2f : 1f);
            Energy = Mathf.Min(MaxEnergy, Energy + rate * dt);
        }
        // The keys are copied first because writing to a Dictionary while enumerating its keys
        // throws.
        foreach (var t in new List<TechInfo>(cooldowns.Keys)) cooldowns[t] -= dt;

        // && binds tighter than ||, so this is true when a menu page is open or when player input
        // is temporarily disabled.
        bool uiOpen = MenuManager.instance && MenuManager.instance.currentMenuPage
            || PlayerController.instance && PlayerController.instance.InputDisableTimer > 0f;
        // Blocked input cancels with notify, so other clients also drop an ongoing charge. The
        // Keyboard.current null check must come before the handlers, because Pressed and Held
        // index it.
        if (me.deadSet || me.isDisabled || !SemiFunc.NoTextInputsActive() || uiOpen || Keyboard.current == null)
        { CancelAll(true); return; }

        // Each handler can fire in the same frame, and energy is spent in this order, so later
        // handlers see the energy that earlier ones left.
        HandleDismantle(me, dt);
        HandleCleave(me);
        HandleSpiderweb(me);
        HandleFuga(me, dt);
        HandleRct(me, dt);
        HandleShrine(me);
        HandleWorldSlash(me, dt);
    }

    internal static bool TechniquesAllowedHere()
    {
        // Techniques need a current level from RunManager, a finished level generation, and a run
        // that is a level or an arena.
        if (!RunManager.instance || !RunManager.instance.levelCurrent) return false;
        if (!LevelGenerator.Instance || !LevelGenerator.Instance.Generated) return false;
        return SemiFunc.RunIsLevel() || SemiFunc.RunIsArena();
    }

    private static bool Pressed(TechInfo t)
    {
        var k = t.Key.Value;
        if (k == Key.None) return false;
        // Any exception from the key lookup is treated as not pressed.
        try { return Keyboard.current[k].wasPressedThisFrame; } catch { return false; }
    }

    private static bool Held(TechInfo t)
    {
        var k = t.Key.Value;
        if (k == Key.None) return false;
        try { return Keyboard.current[k].isPressed; } catch { return false; }
    }

    private static bool Aim(out Vector3 origin, out Vector3 dir)
    {
        // Uses the game's main camera and falls back to Camera.main. Without a camera no aimed
        // technique can fire.
        var cam = GameDirector.instance ? GameDirector.instance.MainCamera : null;
        if (!cam) cam = Camera.main;
        if (!cam) { origin = dir = Vector3.zero; return false; }
        origin = cam.transform.position;
        dir = cam.transform.forward;
        return true;
    }

    private bool CanStart(TechInfo t)
    {
        // Being locked or on cooldown fails silently. Only a lack of energy gives the brief red
        // flash.
        if (!t.Unlocked(FingerCount) || Cooldown(t) > 0f) return false;
        if (Energy < t.Cost)
        {
            Hud.Flash(new Color(0.3f, 0f, 0f, 0.25f), 0.15f);
            return false;
        }
        return true;
    }

    private void Spend(TechInfo t, float cooldown = -1f)
    {
        Energy -= t.Cost;
        // A negative cooldown argument, the default, means the technique's own cooldown is used.
        cooldowns[t] = cooldown >= 0 ? cooldown : t.Cooldown;
    }

    // ---- Dismantle / Cleave -------------------------------------------------

    private void HandleDismantle(PlayerAvatar me, float dt)
    {
        var t = TechInfo.Dismantle;
        if (dismantleHeld < 0f)
        {
            // The first press casts one Dismantle at once and begins tracking the hold.
            if (!Pressed(t) || !CanStart(t) || !Aim(out var origin, out var dir)) return;
            Spend(t);
            // 25% of casts get a roll in 70–110; the rest get -35 to 35.
            float roll = Random.value < 0.25f ? Random.Range(70f, 110f) : Random.Range(-35f, 35f);
            SukunaNet.Send(Tech.Dismantle, me, origin + dir * 0.4f, dir, FingerCount, roll);
            dismantleHeld = 0f;
            barrage = false;
            barrageTimer = 0f;
            return;
        }

        // On release the hold ends. If a barrage ran, its cooldown is replaced by 1.2 s.
        if (!Held(t))
        {
            if (barrage) cooldowns[t] = 1.2f;
            dismantleHeld = -1f; barrage = false; return;
        }
        dismantleHeld += dt;
        // The barrage only starts after 0.35 s of holding.
        if (dismantleHeld < 0.35f) return;

        barrage = true;
        barrageTimer -= dt;
        // Shots are at least 0.09 s apart and cost 4 energy each, so at most about 11 shots and 44
        // energy per second.
        if (barrageTimer > 0f) return;
        // Running out of energy or losing the camera ends the barrage, with the same 1.2 s
        // cooldown as a release.
        if (Energy < 4f || !Aim(out var aimO, out var aimD)) { cooldowns[t] = 1.2f; dismantleHeld = -1f; barrage = false; return; }
        Energy -= 4f;
        barrageTimer = 0.09f;
        // Each shot gets a small random spread and a sideways offset of up to 0.5 m, so the
        // barrage fans out.
        aimD = (aimD + Random.insideUnitSphere * 0.06f).normalized;
        Vector3 side = Vector3.Cross(Vector3.up, aimD).normalized * Random.Range(-0.5f, 0.5f);
        SukunaNet.Send(Tech.DismantleBarrage, me, aimO + aimD * 0.4f + side, aimD, FingerCount, Random.Range(0f, 360f));
    }

    private void HandleCleave(PlayerAvatar me)
    {
        var t = TechInfo.Cleave;
        if (!Pressed(t) || !CanStart(t) || !Aim(out var origin, out var dir)) return;
        Spend(t);
        // The zone state is passed in, so the chance can differ while zone is active. A hit starts
        // 12 s of zone and gives back the cost just paid, so the cast costs nothing net, within
        // MaxEnergy.
        bool blackFlash = Random.value < SukunaStats.BlackFlashChance(FingerCount, ZoneTime > 0f);
        if (blackFlash)
        {
            ZoneTime = 12f;
            Energy = Mathf.Min(MaxEnergy, Energy + t.Cost);   // cast cost refunded
        }
        // The trailing int tells receivers whether this was a black flash (1) or not (0).
        SukunaNet.Send(Tech.Cleave, me, origin, dir, FingerCount, 0f, blackFlash ? 1 : 0);
    }

    private void HandleSpiderweb(PlayerAvatar me)
    {
        var t = TechInfo.Spiderweb;
        if (!Pressed(t) || !CanStart(t) || !Aim(out _, out var dir)) return;
        Spend(t);
        // Cast from the avatar's feet rather than the camera. The float is a random value in
        // 0–1000.
        SukunaNet.Send(Tech.Spiderweb, me, me.transform.position, dir, FingerCount, Random.Range(0f, 1000f));
    }

    // ---- Fuga ---------------------------------------------------------------

    private void HandleFuga(PlayerAvatar me, float dt)
    {
        var t = TechInfo.Fuga;
        if (FugaCharge < 0f)
        {
            // Starting a charge only passes CanStart. Energy is not taken until release.
            if (!Pressed(t) || !CanStart(t) || !Aim(out var origin, out var dir)) return;
            FugaCharge = 0f;
            StartHandFlame();
            SukunaNet.Send(Tech.FugaCharge, me, origin, dir, FingerCount);
            Sfx.Play(SfxId.FireCharge, origin, FugaChargeTime);
            return;
        }
        // While held, the charge grows and the hand flame scales with it. At 0.4 s the charge is
        // 0.5, the scale is 1.05 and the light intensity is 2.5.
        if (Held(t))
        {
            FugaCharge += dt;
            UpdateHandFlame(Mathf.Clamp01(FugaCharge / FugaChargeTime));
            return;
        }
        // Release fires only after at least 0.8 s of charge, with enough energy and a camera;
        // otherwise a ChargeCancel goes out. The sent charge can exceed 0.8 s.
        if (FugaCharge >= FugaChargeTime && Energy >= t.Cost && Aim(out var aimO, out var aimD))
        {
            Spend(t);
            SukunaNet.Send(Tech.Fuga, me, aimO + aimD * 0.7f, aimD, FingerCount, FugaCharge);
        }
        else SukunaNet.Send(Tech.ChargeCancel, me, me.transform.position, Vector3.up, FingerCount);
        FugaCharge = -1f;
        StopHandFlame();
    }

    // ---- Reverse Cursed Technique -------------------------------------------

    private void HandleRct(PlayerAvatar me, float dt)
    {
        var t = TechInfo.Rct;
        var health = me.playerHealth;
        // Channels only while the key is held, unlocked, alive, below max health and above 1
        // energy. Reaching full health therefore stops it.
        bool active = t.Unlocked(FingerCount) && Held(t) && health && health.health > 0
            && health.health < health.maxHealth && Energy > 1f;
        if (!active)
        {
            // On stop, any whole points still owed are paid. Without a health component the
            // leftover is dropped.
            if (rctActive && rctHeal >= 1f && health) health.Heal(Mathf.FloorToInt(rctHeal));
            rctActive = false; rctHeal = 0f; return;
        }
        bool started = !rctActive;
        rctActive = true;
        // The cost is drained per second of channelling.
        Energy -= t.Cost * dt;
        // The heal rate is 9 + 0.6 × (fingers − 1) per second; 6 fingers gives 12 HP/s. It is paid
        // in chunks of at least 5, so about every 0.42 s.
        rctHeal += (9f + 0.6f * (FingerCount - 1)) * dt;
        if (rctHeal >= 5f) { int chunk = Mathf.FloorToInt(rctHeal); health.Heal(chunk); rctHeal -= chunk; }
        rctPulse -= dt;
        // Sends right away on start, flagged 1, and then every 0.5 s, flagged 0.
        if (started || rctPulse <= 0f)
        {
            rctPulse = 0.5f;
            SukunaNet.Send(Tech.Rct, me, me.transform.position + Vector3.up, Vector3.up, FingerCount, started ? 1f : 0f);
        }
    }

    // ---- Malevolent Shrine --------------------------------------------------

    private void HandleShrine(PlayerAvatar me)
    {
        var t = TechInfo.Shrine;
        if (!Pressed(t) || !CanStart(t) || !Aim(out _, out var dir)) return;
        Spend(t);
        // The aim is flattened onto the ground plane. Looking almost straight up or down falls
        // back to the avatar's facing.
        Vector3 fwd = Vector3.ProjectOnPlane(dir, Vector3.up);
        if (fwd.sqrMagnitude < 0.0001f) fwd = me.transform.forward;
        SukunaNet.Send(Tech.Shrine, me, me.transform.position, fwd.normalized, FingerCount);
    }

    // ---- World Slash --------------------------------------------------------

    private void HandleWorldSlash(PlayerAvatar me, float dt)
    {
        var t = TechInfo.WorldSlash;
        if (ChantTime < 0f)
        {
            // The chant begins without spending. Cost and aim are checked only when the chant
            // finishes.
            if (!Pressed(t) || !CanStart(t) || !Aim(out var origin, out var dir)) return;
            ChantTime = 0f;
            SukunaNet.Send(Tech.WorldSlashChant, me, origin, dir, FingerCount);
            return;
        }
        // Letting go mid-chant sends ChargeCancel with a 1f flag.
        if (!Held(t))
        {
            SukunaNet.Send(Tech.ChargeCancel, me, me.transform.position, Vector3.up, FingerCount, 1f);
            ChantTime = -1f;
            return;
        }
        ChantTime += dt;
        if (ChantTime < ChantDuration) return;
        // The chant resets once it completes, whether or not the cast can be paid for. A shortfall
        // just ends it with no ChargeCancel.
        ChantTime = -1f;
        if (Energy < t.Cost || !Aim(out var aimO, out var aimD)) return;
        Spend(t);
        SukunaNet.Send(Tech.WorldSlash, me, aimO, aimD, FingerCount);
    }

    // ---- Glue ---------------------------------------------------------------

    private void CancelAll(bool notify)
    {
        var me = PlayerAvatar.instance;
        // A ChargeCancel goes out only if Fuga or the chant was in progress and notify was
        // requested.
        if ((FugaCharge >= 0f || ChantTime >= 0f) && notify && me)
            SukunaNet.Send(Tech.ChargeCancel, me, me.transform.position, Vector3.up, FingerCount);
        FugaCharge = ChantTime = -1f;
        StopHandFlame();
        // Clearing the hold here skips the 1.2 s barrage cooldown that a normal release applies.
        // Pending RCT healing is discarded unpaid.
        dismantleHeld = -1f;
        barrage = false;
        rctActive = false;
        rctHeal = 0f;
    }

    private void StartHandFlame()
    {
        // Any existing flame is removed first so only one emitter exists. The flame is parented to
        // the camera and offset to the lower right in front of the view.
        StopHandFlame();
        var cam = GameDirector.instance ? GameDirector.instance.MainCamera : Camera.main;
        if (!cam) return;
        handFlame = Vfx.Emitter("Fuga Hand Flames", cam.transform.position, cam.transform, Vfx.FireMat,
            Vfx.FireYellow, Vfx.FireOrange, 70f, 0.35f, 0.09f, 0.35f, 0.04f, -0.3f);
        handFlame.transform.localPosition = new Vector3(0.22f, -0.2f, 0.55f);
        var mm = handFlame.main;
        // Local simulation keeps particles with the camera as it moves, and hierarchy scaling lets
        // UpdateHandFlame grow them through localScale.
        mm.simulationSpace = ParticleSystemSimulationSpace.Local;
        mm.scalingMode = ParticleSystemScalingMode.Hierarchy;
        // The light lives on the emitter's object, so destroying the flame removes it too.
        handLight = handFlame.gameObject.AddComponent<Light>();
        handLight.type = LightType.Point;
        handLight.color = Vfx.FireOrange;
        handLight.range = 4f;
        handLight.intensity = 1f;
        handLight.shadows = LightShadows.None;
    }

    private void UpdateHandFlame(float charge)
    {
        if (!handFlame) return;
        // Scale runs from 0.6 to 1.5 and light intensity from 1 to 4 as the charge goes from 0 to
        // 1.
        handFlame.transform.localScale = Vector3.one * (0.6f + 0.9f * charge);
        if (handLight) handLight.intensity = 1f + 3f * charge;
    }

    private void StopHandFlame()
    {
        if (!handFlame) return;
        Destroy(handFlame.gameObject);
        handFlame = null;
        handLight = null;
    }
}
