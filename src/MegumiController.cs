/*
 * Drives the local player's shadow techniques once per frame. Update calls Tick, which checks the
 * player may use them, refills energy and clears cooldowns when the level instance changes, counts
 * cooldowns down and regenerates energy, then gives each technique handler a chance to read its
 * key. Each one-press handler passes the same gate: key pressed this frame, CanStart, a camera to
 * aim from, then Spend and a SukunaNet.Send. Mahoraga is a held chant tracked by ChantTime, and
 * Cancel ends it. The same state is shown to the HUD through IPowerHud.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SukunaMod;

/// <summary>Local player's shadow techniques, paid from a cursed energy bar with per-technique cooldowns.</summary>
internal sealed class MegumiController : MonoBehaviour, IPowerHud
{
    /// <summary>
    /// Set in Awake, so it points at whichever controller woke last.
    /// </summary>
    internal static MegumiController Instance;
    /// <summary>
    /// Regeneration is capped at MaxEnergy; CanStart or the chant's own check compares Energy with
    /// the cost before Spend subtracts it.
    /// </summary>
    internal float Energy = MaxEnergy;
    internal bool HudVisible;
    /// <summary>
    /// -1 means no chant is running; zero or more is the seconds the Mahoraga key has been held so
    /// far.
    /// </summary>
    internal float ChantTime = -1f;

    private const float MaxEnergy = 260f;
    /// <summary>
    /// Remaining seconds per technique; an entry is only added by Spend and keeps counting below
    /// zero, which Cooldown clamps away.
    /// </summary>
    private readonly Dictionary<TechInfo, float> cooldowns = new();
    /// <summary>
    /// Remembered so that Tick can tell when a new level has been generated.
    /// </summary>
    private LevelGenerator level;

    bool IPowerHud.HudVisible => HudVisible;
    string IPowerHud.CountText => "MEGUMI";
    Texture IPowerHud.Icon => TalismanItem.IconTexture;
    Color IPowerHud.Accent => MegumiStats.Glow;
    float IPowerHud.Energy => Energy;
    float IPowerHud.MaxEnergy => MaxEnergy;
    string IPowerHud.EnergyTag => ShadowGarden.LocalInOwn() ? "GARDEN" : "";
    bool IPowerHud.EnergyPulse => ShadowGarden.LocalInOwn();
    TechInfo[] IPowerHud.Techs => TechInfo.Megumi;
    int IPowerHud.UnlockLevel => 1;
    /// <summary>
    /// Mahoraga shows as active for the whole time its chant is running.
    /// </summary>
    bool IPowerHud.IsActive(TechInfo t) => t == TechInfo.Mahoraga && ChantTime >= 0f;
    float IPowerHud.Cooldown(TechInfo t) => Cooldown(t);
    float IPowerHud.CostOf(TechInfo t) => Cost(t);

    private void Awake() => Instance = this;

    /// <summary>
    /// A technique never used has no entry and reads 0; an entry at -0.3 also reads 0, so it is
    /// ready.
    /// </summary>
    internal float Cooldown(TechInfo t) => cooldowns.TryGetValue(t, out var r) ? Mathf.Max(0f, r) : 0f;
    /// <summary>
    /// Inside the player's own garden every cost is halved, e.g. a cost of 40 becomes 20.
    /// </summary>
    private static float Cost(TechInfo t) => t.Cost * (ShadowGarden.LocalInOwn() ? 0.5f : 1f);

    internal void OnTalismanUsed()
    {
        Energy = MaxEnergy;
        cooldowns.Clear();
    }

    internal void DebugRefill()
    {
        Energy = MaxEnergy;
        cooldowns.Clear();
    }

    // ---- per-frame --------------------------------------------------

    private void Update()
    {
        // Any exception is logged and ends the chant silently, so a failing frame does not leave
        // ChantTime running.
        try { Tick(); }
        catch (System.Exception e) { Plugin.Log.LogError("Megumi controller error: " + e); Cancel(false); }
    }

    private void Tick()
    {
        var me = PlayerAvatar.instance;
        bool active = me && Powers.IsMegumi(me) && SukunaController.TechniquesAllowedHere();
        // The HUD hides while dead, but energy and cooldowns keep ticking because active stays
        // true.
        HudVisible = active && !me.deadSet;
        if (!active) { Cancel(false); return; }
        float dt = Time.deltaTime;

        // A new LevelGenerator instance means a new level: energy is refilled and every cooldown
        // cleared.
        if (LevelGenerator.Instance != level)
        {
            level = LevelGenerator.Instance;
            Energy = MaxEnergy;
            cooldowns.Clear();
        }

        // The keys are copied first so the dictionary is not written while its own key collection
        // is being enumerated.
        foreach (var t in new List<TechInfo>(cooldowns.Keys)) cooldowns[t] -= dt;
        // Example: multiplier 1 inside the own garden gives 3 × MegumiStats.Regen energy per
        // second.
        float rate = SukunaConfig.CursedEnergyRegenMultiplier.Value *
                     (ShadowGarden.LocalInOwn() ? 3f : 1f) * MegumiStats.Regen;
        Energy = Mathf.Min(MaxEnergy, Energy + rate * dt);

        // When input is blocked the chant is cancelled with a notice to others; timers and regen
        // above have already run this frame.
        if (me.deadSet || me.isDisabled || !SemiFunc.NoTextInputsActive() ||
            (MenuManager.instance && MenuManager.instance.currentMenuPage) ||
            (PlayerController.instance && PlayerController.instance.InputDisableTimer > 0f) ||
            Keyboard.current == null)
        {
            Cancel(true);
            return;
        }

        // Handlers run in this order and are independent, so several techniques can fire in one
        // frame if their keys are pressed together.
        HandleDogs(me);
        HandleNue(me);
        HandleShadowStep(me);
        HandleToad(me);
        HandleElephant(me);
        HandleGarden(me);
        HandleMahoraga(me, dt);
        // With fromEye the camera position is sent as the origin; otherwise the player's feet
        // position is.
        Simple(me, TechInfo.Serpent, Tech.MegumiSerpent, fromEye: true);
        Simple(me, TechInfo.Rabbits, Tech.MegumiRabbits, fromEye: false);
        Simple(me, TechInfo.Deer, Tech.MegumiDeer, fromEye: false);
        Simple(me, TechInfo.Ox, Tech.MegumiOx, fromEye: false);
        Simple(me, TechInfo.Tiger, Tech.MegumiTiger, fromEye: true);
    }

    private void Simple(PlayerAvatar me, TechInfo t, Tech tech, bool fromEye)
    {
        if (!Pressed(t) || !CanStart(t) || !Aim(out var origin, out var dir)) return;
        Spend(t);
        SukunaNet.Send(tech, me, fromEye ? origin : me.transform.position, dir, 0, 0f);
    }

    // ---- input ------------------------------------------------------

    private static bool Pressed(TechInfo t)
    {
        // An unbound key never counts, and a key lookup that throws is treated as not pressed.
        if (t.Key.Value == Key.None) return false;
        try { return Keyboard.current[t.Key.Value].wasPressedThisFrame; }
        catch { return false; }
    }

    private static bool Held(TechInfo t)
    {
        if (t.Key.Value == Key.None) return false;
        try { return Keyboard.current[t.Key.Value].isPressed; }
        catch { return false; }
    }

    /// <summary>
    /// Prefers the game's main camera and falls back to Camera.main; with no camera both outputs
    /// are zero and the technique does not start.
    /// </summary>
    private static bool Aim(out Vector3 origin, out Vector3 dir)
    {
        Camera c = GameDirector.instance ? GameDirector.instance.MainCamera : null;
        if (!c) c = Camera.main;
        if (!c) { origin = dir = Vector3.zero; return false; }
        origin = c.transform.position;
        dir = c.transform.forward;
        return true;
    }

    private bool CanStart(TechInfo t)
    {
        if (Cooldown(t) > 0f) return false;
        // Lack of energy flashes the screen; a running cooldown fails without a flash.
        if (Energy < Cost(t)) { Hud.Flash(new Color(0.05f, 0f, 0.2f, 0.25f), 0.15f); return false; }
        return true;
    }

    private void Spend(TechInfo t)
    {
        Energy -= Cost(t);
        // The cooldown always restarts at its full length.
        cooldowns[t] = t.Cooldown;
    }

    // ---- techniques -------------------------------------------------

    private void HandleDogs(PlayerAvatar me)
    {
        var t = TechInfo.Dogs;
        if (!Pressed(t) || !CanStart(t) || !Aim(out _, out var dir)) return;
        Spend(t);
        SukunaNet.Send(Tech.MegumiDogs, me, me.transform.position, dir, 0, 0f);
    }

    private void HandleNue(PlayerAvatar me)
    {
        var t = TechInfo.Nue;
        if (!Pressed(t) || !CanStart(t) || !Aim(out var origin, out var dir)) return;
        Spend(t);
        // Nue appears 0.9 ahead of and 0.2 above the camera.
        SukunaNet.Send(Tech.MegumiNue, me,
            origin + dir * 0.9f + Vector3.up * 0.2f, dir, 0, 0f);
    }

    private void HandleShadowStep(PlayerAvatar me)
    {
        var t = TechInfo.ShadowStep;
        // Every check below runs before Spend, so a step that finds no place costs nothing.
        if (!Pressed(t) || !CanStart(t) || !Aim(out var origin, out var dir)) return;
        var pc = PlayerController.instance;
        if (!pc) return;

        Vector3 from = pc.transform.position;
        float dist = 14f;
        // A 0.35-radius sweep up to 14 m stops half a metre short of a wall: a wall at 6.2 m gives
        // 5.7 m, one at 0.3 m gives 0.
        if (Physics.SphereCast(origin, 0.35f, dir, out var wall, dist, Combat.WorldMask,
                QueryTriggerInteraction.Ignore))
            dist = Mathf.Max(0f, wall.distance - 0.5f);
        // Looks for floor from 0.3 m above the chosen point down to 4 m; without floor the step is
        // abandoned.
        if (!Physics.Raycast(origin + dir * dist + Vector3.up * 0.3f, Vector3.down, out var floor, 4f,
                Combat.WorldMask, QueryTriggerInteraction.Ignore)) return;
        Vector3 to = floor.point + Vector3.up * 0.05f;
        // Landing spots under 1 m away are ignored.
        if (Vector3.Distance(from, to) < 1f) return;

        Spend(t);
        pc.transform.position = to;
        // The rigidbody is moved as well and its velocity zeroed, so the body stands at the new
        // spot with no momentum from before.
        if (pc.rb) { pc.rb.position = to; pc.rb.linearVelocity = Vector3.zero; }
        // The start point, the displacement and its length are sent so others can show the step.
        SukunaNet.Send(Tech.MegumiShadowStep, me, from, to - from, 0, Vector3.Distance(from, to));
    }

    private void HandleToad(PlayerAvatar me)
    {
        var t = TechInfo.Toad;
        if (!Pressed(t) || !CanStart(t) || !Aim(out var origin, out var dir)) return;
        Spend(t);
        SukunaNet.Send(Tech.MegumiToad, me, origin, dir, 0, 0f);
    }

    private void HandleElephant(PlayerAvatar me)
    {
        var t = TechInfo.Elephant;
        if (!Pressed(t) || !CanStart(t) || !Aim(out var origin, out var dir)) return;
        // Aims 22 m ahead, or 0.6 m out from the face of any wall hit before that.
        Vector3 spot = origin + dir * 22f;
        if (Physics.Raycast(origin, dir, out var wall, 22f, Combat.WorldMask,
                QueryTriggerInteraction.Ignore))
            spot = wall.point + wall.normal * 0.6f;
        // A spot under 3.5 m from the player horizontally, e.g. a wall right ahead, is replaced by
        // one exactly 3.5 m along the flattened aim.
        if (Vector3.Distance(Vector3.ProjectOnPlane(spot - me.transform.position, Vector3.up),
                Vector3.zero) < 3.5f)
            spot = me.transform.position + TenShadows.Flat(dir) * 3.5f;
        Spend(t);
        SukunaNet.Send(Tech.MegumiElephant, me, ShadowFx.Ground(spot, 10f), TenShadows.Flat(dir), 0, 0f);
    }

    private void HandleGarden(PlayerAvatar me)
    {
        var t = TechInfo.Garden;
        if (!Pressed(t) || !CanStart(t) || !Aim(out _, out var dir)) return;
        Spend(t);
        SukunaNet.Send(Tech.MegumiDomain, me, me.transform.position, dir, 0, 0f);
    }

    // ---- the chant --------------------------------------------------

    private void HandleMahoraga(PlayerAvatar me, float dt)
    {
        var t = TechInfo.Mahoraga;
        // Starting the chant spends nothing; it only needs the key, a finished cooldown, enough
        // energy and a camera.
        if (ChantTime < 0f)
        {
            if (!Pressed(t) || !CanStart(t) || !Aim(out var origin, out var dir)) return;
            ChantTime = 0f;
            SukunaNet.Send(Tech.MegumiMahoragaChant, me, origin, dir, 0, 0f);
            return;
        }

        // Letting go of the key breaks the chant and tells the others.
        if (!Held(t))
        {
            SukunaNet.Send(Tech.ChargeCancel, me, me.transform.position, Vector3.up, 0, 0f);
            ChantTime = -1f;
            return;
        }
        ChantTime += dt;
        if (ChantTime < Mahoraga.ChantTime) return;

        // ChantTime is reset first, so a failed check after the full chant ends it without
        // spending; energy is checked again but the cooldown is not.
        ChantTime = -1f;
        if (Energy < Cost(t) || !Aim(out var aimO, out var aimD)) return;
        Spend(t);
        Vector3 flat = TenShadows.Flat(aimD);
        // Summons 3 m ahead horizontally; a wall closer than that moves it 1 m short, at least 0.5
        // m: a wall at 2.2 m gives 1.2 m, at 1.1 m gives 0.5 m.
        Vector3 at = me.transform.position + flat * 3f;
        if (Physics.Raycast(me.transform.position + Vector3.up, flat, out var wall, 3f,
                Combat.WorldMask, QueryTriggerInteraction.Ignore))
            at = me.transform.position + flat * Mathf.Max(0.5f, wall.distance - 1f);
        SukunaNet.Send(Tech.MegumiMahoraga, me, at, flat, 0, 0f);
    }

    /// <summary>Ends a running chant, telling the others about it when asked to.</summary>
    private void Cancel(bool notify)
    {
        var me = PlayerAvatar.instance;
        // Only sends when a chant was actually running, notice was asked for and the local player
        // exists.
        if (ChantTime >= 0f && notify && me)
            SukunaNet.Send(Tech.ChargeCancel, me, me.transform.position, Vector3.up, 0, 0f);
        ChantTime = -1f;
    }
}
