using System;
using System.Collections.Generic;
using System.Threading;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace SukunaMod;

public class SukunaController : MonoBehaviour
{
    float dismantleRechargeAt;
    float nextDismantleShot;
    float nextCleaveTime;

    // Current Dismantle charges. -1 = unset.
    int dismantleCharges = -1;
    bool shownControlsTip;
    bool hyperHeldLastFrame;
    float noFallDamageUntil;
    float toggleHeldSince = -1f;
    bool toggleFired;
    bool reportedUpdateError;
    bool reportedHudError;

    static Plugin Cfg => Plugin.Instance;

    void Start()
    {
        SukunaAudio.Init();
        NukeSound.Init();
        // A build failure is only traced; the component still starts.
        try { FireSheets.Build(); }
        catch (Exception ex) { Plugin.Trace("fire sheets failed: " + ex.Message); }
    }

    void Update()
    {
        // Each part logs only its first error per session.
        Interlocked.Increment(ref Plugin.Frames);
        Plugin.Section = "mod update";
        try
        {
            SukunaHud.TickFlash();
            Tick();
        }
        catch (Exception ex)
        {
            // The flag is set after both log calls, so the first error reaches both logs and later
            // ones are silent.
            if (!reportedUpdateError) Plugin.Log.LogError(ex);
            if (!reportedUpdateError) Plugin.Trace("update error: " + ex.Message);
            reportedUpdateError = true;
        }
        Plugin.Section = "mod hud";
        try { UpdateHud(); }
        catch (Exception ex)
        {
            if (!reportedHudError) Plugin.Log.LogError(ex);
            if (!reportedHudError) Plugin.Trace("hud error: " + ex);
            reportedHudError = true;
            SukunaHud.Hide("error");
            // A failure while dumping is swallowed so it cannot escape Update.
            try { SukunaHud.DumpOnFailure(); } catch { }
        }
        Plugin.Section = "game";
    }

    void Tick()
    {
        SukunaNet.Tick();
        SukunaKnockback.Tick();
        SukunaCombat.Tick();
        RechargeDismantle();
        FovPunch.Tick();
        Hitstop.Tick();
        PostFx.Tick();

        // Fuga's charge wind-up should squeeze the camera inward instead of opening it.
        FovPunch.Squeeze = SukunaFuga.CurrentState == SukunaFuga.State.Idle
            ? 0f
            : 5f * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.5f, 1f, SukunaFuga.Charge));
        if (FovPunch.Squeeze > 0f) FovPunch.Hook();

        PlayerControllerB player = LocalPlayer();
        if (player == null)
        {
            // With no live local player, the grace window and any Fuga or heal state are dropped,
            // so a respawned player starts fresh.
            hyperHeldLastFrame = false;
            noFallDamageUntil = 0f;
            SukunaFuga.Reset();
            SukunaRct.Reset();
            return;
        }

        Keyboard keyboard = Keyboard.current;
        UpdatePowerToggle(player, keyboard);

        if (!Cfg.PowersEnabled.Value)
        {
            hyperHeldLastFrame = false;
            noFallDamageUntil = 0f;

            // Never leave a Fuga charge running after the powers were switched off; other clients are told too.
            if (SukunaFuga.CurrentState != SukunaFuga.State.Idle)
                SukunaNet.FugaState(player, SukunaFuga.State.Idle, 0f);
            SukunaFuga.Reset();
            SukunaRct.Reset();
            return;
        }

        ShowControlsTipOnce();

        bool usable = keyboard != null && CanUseAbilities(player);
        bool hyperHeld = usable && keyboard[Cfg.HyperSpeedKey.Value].isPressed;
        // The grace window starts on the release edge. Example: AfterHyperSeconds 2, released at
        // t=10, fall damage is blocked until t=12.
        if (hyperHeldLastFrame && !hyperHeld)
            noFallDamageUntil = Time.time + Cfg.AfterHyperSeconds.Value;
        hyperHeldLastFrame = hyperHeld;
        if (hyperHeld || Time.time < noFallDamageUntil)
            PreventFallDamage(player);

        // Fuga is a hold-to-charge that fires on left click.
        SukunaFuga.Update(player, keyboard, usable);
        SukunaRct.Update(player, keyboard, usable);

        if (!usable)
            return;

        // Only a press with a charge left and the minimum interval passed fires; holding the key
        // fires at most once, since wasPressedThisFrame is true for one frame only.
        if (keyboard[Cfg.DismantleKey.Value].wasPressedThisFrame && dismantleCharges > 0 && Time.time >= nextDismantleShot)
        {
            dismantleCharges--;
            nextDismantleShot = Time.time + Cfg.DismantleMinInterval.Value;
            // Starts the recharge timer only if none is running, so spending a second charge does
            // not push back the recharge already in progress.
            if (dismantleRechargeAt <= 0f)
                dismantleRechargeAt = Time.time + Cfg.DismantleCooldown.Value;
            Dismantle(player);
        }
        if (keyboard[Cfg.CleaveKey.Value].wasPressedThisFrame && Time.time >= nextCleaveTime)
        {
            nextCleaveTime = Time.time + Cfg.CleaveCooldown.Value;
            Cleave(player);
        }
        if (hyperHeld)
            HyperSpeedMove(player);
    }

    /// <summary>Gains back up to one Dismantle charge per cooldown since the last one fired.</summary>
    void RechargeDismantle()
    {
        // At least one charge, even if the config holds zero or a negative number.
        int max = Mathf.Max(1, Cfg.DismantleCharges.Value);
        if (dismantleCharges < 0 || dismantleCharges > max)
            dismantleCharges = max;                      // first frame, or the config limit went down
        if (dismantleCharges >= max)
        {
            dismantleRechargeAt = 0f;
            return;
        }
        if (dismantleRechargeAt <= 0f)                   // a charge was just spent
            dismantleRechargeAt = Time.time + Cfg.DismantleCooldown.Value;

        // Catches up on several charges after a long gap and chains each deadline from the
        // previous one, not from now. Example: cooldown 4s, max 3, 1 charge, due at 10, time 18.5:
        // a charge at 10, the next due at 14, another at 14, then the timer clears to 0.
        while (dismantleCharges < max && Time.time >= dismantleRechargeAt)
        {
            dismantleCharges++;
            dismantleRechargeAt = dismantleCharges < max ? dismantleRechargeAt + Cfg.DismantleCooldown.Value : 0f;
        }
    }

    void UpdateHud()
    {
        PlayerControllerB player = LocalPlayer();
        // Cfg is checked first because every later test reads it.
        string reason = Cfg == null ? "no config"
            : !Cfg.PowersEnabled.Value ? "powers off"
            : player == null ? "no local player"
            : player.inTerminalMenu ? "terminal"
            : player.quickMenuManager != null && player.quickMenuManager.isMenuOpen ? "pause menu"
            : null;
        if (reason != null) { SukunaHud.Hide(reason); return; }

        string cooldowns = "";
        if (Cfg.ShowCooldowns.Value)
            cooldowns = DismantleLine() + "\n"
                      + CooldownLine(Cfg.CleaveKey.Value, "Cleave", nextCleaveTime - Time.time) + "\n"
                      + CooldownLine(Cfg.FugaKey.Value, "Fuga", SukunaFuga.CooldownLeft);

        // Flash alpha: linear fade-in 0 to 0.15s, then a linear fade-out from 0.8 to 1.6s.
        float t = SukunaFuga.SinceOpen;
        // Example: t=0.075 gives 0.5, 0.15 to 0.8 holds at 1, t=1.2 gives 0.5.
        float flash = t < 0f || t > 1.6f ? 0f
            : t < 0.15f ? t / 0.15f
            : 1f - Mathf.Clamp01((t - 0.8f) / 0.8f);

        bool charging = SukunaFuga.CurrentState != SukunaFuga.State.Idle;
        float charge = SukunaFuga.Charge;
        // While Charging only the percentage shows; the other non-idle states add the fire and
        // cancel hints.
        string fugaLine = SukunaFuga.CurrentState == SukunaFuga.State.Charging
            ? $"FUGA  {charge * 100f:0}%"
            : $"FUGA  {charge * 100f:0}%    [LMB] fire    [{Cfg.FugaKey.Value}] cancel";

        SukunaHud.Show(cooldowns, flash, charging, charge, fugaLine, SukunaRct.HudText(player));
    }

    string DismantleLine()
    {
        int max = Mathf.Max(1, Cfg.DismantleCharges.Value);
        // The clamp keeps the string lengths below non-negative, since dismantleCharges is -1
        // until RechargeDismantle first runs and new string throws on a negative count.
        int ready = Mathf.Clamp(dismantleCharges, 0, max);

        // One bar per charge: red = remaining, grey = spent.
        string bars = "<color=#FF5A4D>" + new string('I', ready)
                    + "</color><color=#59595999>" + new string('I', max - ready) + "</color>";

        string status = ready >= max
            ? "<color=#FF5A4D>READY</color>"
            : $"<color=#BFBFBFD9>{Mathf.Max(0f, dismantleRechargeAt - Time.time):0.0}s</color>";

        string tag = ready > 0
            ? $"<color=#FF5A4D>[{Cfg.DismantleKey.Value}] Dismantle</color>"
            : $"<color=#BFBFBFD9>[{Cfg.DismantleKey.Value}] Dismantle</color>";
        return $"{tag}  <b>{bars}</b>  {status}";
    }

    static string CooldownLine(Key key, string name, float left) =>
        left > 0f ? $"<color=#BFBFBFD9>[{key}] {name}  {left:0.0}s</color>"
                  : $"<color=#FF5A4D>[{key}] {name}  READY</color>";

    static PlayerControllerB LocalPlayer()
    {
        if (GameNetworkManager.Instance == null) return null;
        PlayerControllerB player = GameNetworkManager.Instance.localPlayerController;
        // Dead or uncontrolled players count as absent, so every caller takes the same path as for
        // no player.
        return player != null && player.isPlayerControlled && !player.isPlayerDead ? player : null;
    }

    /// <summary>
    /// True when the player is in actual gameplay: no ship terminal, chat box, pause menu,
    /// ladder climb or special animation. Stops keybinds (and Hyper Speed) firing while interacting with the game.
    /// </summary>
    static bool CanUseAbilities(PlayerControllerB player)
    {
        if (player.inTerminalMenu || player.isTypingChat) return false;
        if (player.quickMenuManager != null && player.quickMenuManager.isMenuOpen) return false;
        if (player.inSpecialInteractAnimation || player.isClimbingLadder) return false;
        return true;
    }

    static void PreventFallDamage(PlayerControllerB player)
    {
        player.takingFallDamage = false;
        // Caps the fall speed the game has built up at -30, whatever the height fallen.
        if (player.fallValueUncapped < -30f)
            player.fallValueUncapped = -30f;
    }

    // The whole chord has to be held; releasing any key drops the progress.
    void UpdatePowerToggle(PlayerControllerB player, Keyboard keyboard)
    {
        // Keys from the config are read every frame, so a rebind takes effect on the next frame.
        if (keyboard == null || player.isTypingChat || player.inTerminalMenu ||
            !keyboard[Cfg.ToggleKey1.Value].isPressed ||
            !keyboard[Cfg.ToggleKey2.Value].isPressed ||
            !keyboard[Cfg.ToggleKey3.Value].isPressed)
        {
            toggleHeldSince = -1f;
            toggleFired = false;
            return;
        }
        // Timestamp of the first frame all three keys were down.
        if (toggleHeldSince < 0f) toggleHeldSince = Time.time;
        // toggleFired allows one flip per hold; the keys must be released and held again to flip
        // back.
        if (toggleFired || Time.time - toggleHeldSince < Cfg.ToggleHoldSeconds.Value)
            return;

        toggleFired = true;
        bool on = !Cfg.PowersEnabled.Value;
        Cfg.PowersEnabled.Value = on;
        // The setting is already flipped even when no HUD is there to show the tip.
        if (HUDManager.Instance == null) return;
        if (on)
        {
            shownControlsTip = true;             // re-enabling is not a reason to repeat the tip
            HUDManager.Instance.DisplayTip("Sukuna", "Powers ON. " + ControlsText(), false, false, "LC_Tip1");
        }
        else
        {
            HUDManager.Instance.DisplayTip("Sukuna",
                $"Powers OFF. Hold [{Cfg.ToggleKey1.Value}] + [{Cfg.ToggleKey2.Value}] + [{Cfg.ToggleKey3.Value}] to turn them back on.",
                false, false, "LC_Tip1");
        }
    }

    void ShowControlsTipOnce()
    {
        if (shownControlsTip || HUDManager.Instance == null) return;
        shownControlsTip = true;
        HUDManager.Instance.DisplayTip("Ryomen Sukuna", ControlsText(), false, false, "LC_Tip1");
    }

    static string ControlsText() =>
        $"[{Cfg.DismantleKey.Value}] Dismantle   [{Cfg.CleaveKey.Value}] Cleave   " +
        $"Hold [{Cfg.FugaKey.Value}] Fuga (LMB fires)   Hold [{Cfg.RctKey.Value}] Heal   Hold [{Cfg.HyperSpeedKey.Value}] Hyper speed";

    void Dismantle(PlayerControllerB player)
    {
        Transform cam = player.gameplayCamera.transform;
        float range = Cfg.DismantleRange.Value;
        float hitRange = range;

        // Measure the streak against scenery only, so it stops at the first wall.
        bool obstructed = Physics.Raycast(cam.position, cam.forward, out RaycastHit wall, range,
            StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
        if (obstructed) hitRange = wall.distance;

        // All layers, triggers included, up to the wall found above; the 0.7 radius widens the
        // streak.
        RaycastHit[] hits = Physics.SphereCastAll(cam.position, 0.7f, cam.forward, hitRange, ~0, QueryTriggerInteraction.Collide);
        HitAll(player, hits, SlashKind.Dismantle, Cfg.DismantleDamage.Value, cam.forward);

        // When nothing was struck, wall keeps its default values; the obstructed flag passed with
        // it says which case applies.
        SukunaNet.Slash(SlashKind.Dismantle, cam.position + cam.forward * 0.8f, cam.forward, cam.up, hitRange,
            UnityEngine.Random.Range(int.MinValue, int.MaxValue), obstructed, wall.point, wall.normal);
    }

    void Cleave(PlayerControllerB player)
    {
        Transform cam = player.gameplayCamera.transform;
        float reach = Cfg.CleaveRadius.Value;
        float maxReach = Mathf.Max(Cfg.CleaveReach.Value, reach);
        Vector3 origin = cam.position + cam.forward * (reach * 0.75f);

        // The slash is a capsule along the view direction.
        Vector3 capsuleFrom = cam.position + cam.forward * 0.5f;
        // Example: radius 3, reach 5: the capsule runs from 0.5 to 2 m with radius 3, so its far
        // edge reaches 5 m. The 0.5 floor keeps the end from falling behind the start.
        Vector3 capsuleTo = cam.position + cam.forward * Mathf.Max(0.5f, maxReach - reach);
        Collider[] hits = Physics.OverlapCapsule(capsuleFrom, capsuleTo, reach, ~0, QueryTriggerInteraction.Collide);

        // Shake the camera only when something was actually hit.
        int hitCount = HitAll(player, hits, SlashKind.Cleave, Cfg.CleaveDamage.Value, cam.forward);
        if (hitCount > 0 && HUDManager.Instance != null)
            HUDManager.Instance.ShakeCamera(ScreenShakeType.Small);

        int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
        bool obstructed = Physics.Raycast(cam.position, cam.forward, out RaycastHit wall, maxReach, mask, QueryTriggerInteraction.Ignore);

        // Without a wall ahead, look for ground below the slash.
        float len = obstructed ? Mathf.Max(1f, wall.distance) : maxReach;
        // With a wall found, the short-circuit skips this raycast, so wall keeps the wall hit.
        bool ground = obstructed || Physics.Raycast(origin, Vector3.down, out wall, 4f, mask, QueryTriggerInteraction.Ignore);

        SukunaNet.Slash(SlashKind.Cleave, cam.position + cam.forward * 0.6f, cam.forward, cam.up, len,
            UnityEngine.Random.Range(int.MinValue, int.MaxValue), ground, wall.point, wall.normal);
    }

    /// <summary>
    /// Hyper Speed: while the key is held the player moves at the configured speed in the direction they
    /// are pressing, relative to where they are facing. Moved straight through the character
    /// controller. The direction comes from the movement action, so it follows the player's own rebinds.
    /// </summary>
    static void HyperSpeedMove(PlayerControllerB player)
    {
        Transform cam = player.gameplayCamera.transform;

        Vector2 move = Vector2.zero;
        if (IngamePlayerSettings.Instance != null && IngamePlayerSettings.Instance.playerInput != null)
        {
            InputAction action = IngamePlayerSettings.Instance.playerInput.actions.FindAction("Move", false);
            if (action != null) move = action.ReadValue<Vector2>();
        }
        if (move.sqrMagnitude < 0.01f)
            move = Vector2.up;                   // no direction from the controller: just charge ahead

        Vector3 forward = Vector3.ProjectOnPlane(cam.forward, Vector3.up).normalized;
        Vector3 right = Vector3.ProjectOnPlane(cam.right, Vector3.up).normalized;
        // Normalised so diagonal input is no faster than straight input.
        Vector3 direction = (forward * move.y + right * move.x).normalized;

        // HyperSpeed is in units per second; deltaTime keeps it frame-rate independent.
        player.thisController.Move(direction * Cfg.HyperSpeed.Value * Time.deltaTime);
        player.sprintMeter = Mathf.Max(player.sprintMeter, 0.5f);   // no exhaustion creeping in mid-sprint
    }

    /// <summary>Damages every unique IHittable behind the colliders the slash passed through.</summary>
    static int HitAll(PlayerControllerB player, RaycastHit[] hits, SlashKind kind, int force, Vector3 direction)
    {
        Collider[] colliders = new Collider[hits.Length];
        for (int i = 0; i < hits.Length; i++) colliders[i] = hits[i].collider;
        return HitAll(player, colliders, kind, force, direction);
    }

    /// <summary>
    /// Fuga's explosion: damages and pushes enemies inside the blast radius, and stuns
    /// living enemies further out up to 2.5 times that radius.
    /// </summary>
    internal static void FugaBlastDamage(PlayerControllerB shooter, Vector3 center, float charge)
    {
        float radius = SukunaFuga.Radius(charge);
        // Example: min 20, max 100, charge 0.5 gives 60.
        int damage = Mathf.RoundToInt(Mathf.Lerp(Cfg.FugaMinDamage.Value, Cfg.FugaMaxDamage.Value, charge));
        Collider[] hits = Physics.OverlapSphere(center, radius, ~0, QueryTriggerInteraction.Collide);
        // The kind is ignored for the blast; the Dismantle and mark branches below require a
        // non-blast hit. Push runs from 40% at zero charge to full.
        HitAll(shooter, hits, SlashKind.Cleave, damage, Vector3.zero, true, center,
            Cfg.FugaKnockback.Value * Mathf.Lerp(0.4f, 1f, charge), radius);

        float stun = Mathf.Lerp(0.5f, 1f, charge) * Mathf.Max(0f, Cfg.FugaStunSeconds.Value);
        if (stun <= 0f) return;

        HashSet<EnemyAI> stunned = new HashSet<EnemyAI>();
        foreach (Collider col in Physics.OverlapSphere(center, radius * 2.5f, ~0, QueryTriggerInteraction.Collide))
        {
            if (col == null || !col.TryGetComponent(out EnemyAICollisionDetect cd) || cd.mainScript == null) continue;
            EnemyAI enemy = cd.mainScript;
            // Added to the set before the distance test, so an enemy with several colliders is
            // judged once.
            if (enemy.isEnemyDead || !stunned.Add(enemy)) continue;
            // Measured from the enemy's transform position, not from the collider that overlapped.
            if (Vector3.Distance(enemy.transform.position, center) <= radius) continue;   // already caught by the blast
            SukunaNet.EnemyStun(enemy, shooter, stun);
        }
    }

    static int HitAll(PlayerControllerB player, Collider[] colliders, SlashKind kind, int force, Vector3 direction,
        bool blast = false, Vector3 blastCenter = default, float blastPush = 0f, float blastRadius = 1f)
    {
        Vector3 camPos = player.gameplayCamera.transform.position;
        int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
        HashSet<UnityEngine.Object> done = new HashSet<UnityEngine.Object>();
        int hitCount = 0;

        foreach (Collider col in colliders)
        {
            // Never hits the attacker's own colliders.
            if (col == null || col.transform.IsChildOf(player.transform)) continue;
            if (!col.TryGetComponent(out IHittable hittable)) continue;

            // Enemies expose several colliders, so dedupe on the enemy rather than the collider.
            UnityEngine.Object key = col;
            EnemyAI aliveEnemy = null;
            if (hittable is EnemyAICollisionDetect cd && cd.mainScript != null)
            {
                aliveEnemy = cd.mainScript;
                if (aliveEnemy.isEnemyDead) continue;
                key = aliveEnemy;
            }
            // The blast never hits players; slashes hit them only when HitPlayers is on.
            if (hittable is PlayerControllerB && (blast || !Cfg.HitPlayers.Value)) continue;
            if (blast && aliveEnemy == null) continue;   // the blast only hits enemies
            // Deduped only after the filters, so a skipped collider never claims the key.
            if (!done.Add(key)) continue;

            if (blast)
            {
                // The blast is radial, so it shouldn't be a one-sided shove like a slash.
                direction = col.bounds.center - blastCenter;
                // A target at the centre is pushed straight up.
                direction = direction.sqrMagnitude > 0.01f ? direction.normalized : Vector3.up;
            }
            else
            {
                // Only slashes need line of sight; the blast skips this test.
                if (Physics.Linecast(camPos, col.bounds.center, out RaycastHit blocked, mask, QueryTriggerInteraction.Ignore) &&
                    !blocked.collider.transform.IsChildOf(col.transform.root))
                    continue;               // wall between, unless it belongs to the target itself
            }

            if (aliveEnemy == null)
            {
                // Targets that are not live enemies get a plain hit with no enemy sync over the
                // network.
                hittable.Hit(force, direction, player, true, 1);
                hitCount++;
                continue;
            }

            // Dismantle staggers the target, and Cleave hits harder against one
            // that carries a mark from a previous Dismantle.
            int liveForce = force;
            bool stagger = false, cleaveMarked = false;
            float stun = 0f;
            if (!blast && kind == SlashKind.Dismantle)
            {
                stagger = true;
                if (SukunaCombat.CanStagger(aliveEnemy)) stun = Cfg.DismantleStunSeconds.Value;
            }
            else if (!blast && kind == SlashKind.Cleave && SukunaCombat.IsMarked(aliveEnemy))
            {
                cleaveMarked = true;
                liveForce += Mathf.Max(0, Cfg.CleaveMarkBonus.Value);
                if (HUDManager.Instance != null) HUDManager.Instance.ShakeCamera(ScreenShakeType.Big);
            }

            // Capture state before the hit, including the damage budget of an enemy that can't die.
            int hpBefore = aliveEnemy.enemyHP;
            bool indestructible = aliveEnemy.enemyType != null && !aliveEnemy.enemyType.canDie;
            int budget = indestructible ? UnkillableHP(aliveEnemy) : 0;
            int budgetAfter = 0;
            if (indestructible)
            {
                unkillableDamage.TryGetValue(aliveEnemy, out int prev);
                // Capped at the budget. Example: budget 100, 90 already dealt, force 30 gives 100.
                budgetAfter = Mathf.Min(prev + liveForce, budget);
            }

            hittable.Hit(liveForce, direction, player, true, 1);
            hitCount++;

            if (blast)
            {
                // Push falls off to half strength at the edge of the blast.
                float falloff = 1f - 0.5f * Mathf.Clamp01(Vector3.Distance(col.bounds.center, blastCenter) / Mathf.Max(0.1f, blastRadius));
                Vector3 flat = Vector3.ProjectOnPlane(direction, Vector3.up);
                if (blastPush > 0f && flat.sqrMagnitude > 0.001f)
                    SukunaNet.Knockback(aliveEnemy, flat.normalized * blastPush * falloff);

                SukunaNet.EnemyHit(aliveEnemy, player, hpBefore, budgetAfter, budget);
            }
            else
            {
                SukunaNet.EnemyHit(kind, aliveEnemy, col.bounds.center, direction,
                    UnityEngine.Random.Range(int.MinValue, int.MaxValue), player, stagger, cleaveMarked, stun,
                    hpBefore, budgetAfter, budget);

                // Cleave pushes the sliced target away from the player.
                if (kind == SlashKind.Cleave && Cfg.CleaveKnockback.Value > 0f)
                {
                    Vector3 push = Vector3.ProjectOnPlane(aliveEnemy.transform.position - player.transform.position, Vector3.up);
                    // Falls back to the slash direction when the enemy stands on top of the
                    // player.
                    if (push.sqrMagnitude < 0.01f) push = Vector3.ProjectOnPlane(direction, Vector3.up);
                    SukunaNet.Knockback(aliveEnemy, push.normalized * Cfg.CleaveKnockback.Value);
                }
            }

            // Enemies that can't die are removed once their damage budget is used up.
            if (indestructible)
                DamageUnkillable(aliveEnemy, liveForce);
        }
        return hitCount;
    }

    // Damage dealt so far to each enemy that can never die.
    static readonly Dictionary<EnemyAI, int> unkillableDamage = new Dictionary<EnemyAI, int>();

    static void DamageUnkillable(EnemyAI enemy, int force)
    {
        unkillableDamage.TryGetValue(enemy, out int total);
        total += force;

        // The running total is kept until it reaches the enemy's HP.
        if (total < UnkillableHP(enemy))
        {
            unkillableDamage[enemy] = total;
            return;
        }

        unkillableDamage.Remove(enemy);
        // Entries for destroyed enemies compare equal to null and are pruned here; they are
        // gathered first because a dictionary cannot be changed while it is enumerated.
        List<EnemyAI> dead = new List<EnemyAI>();
        foreach (EnemyAI e in unkillableDamage.Keys)
            if (e == null) dead.Add(e);
        foreach (EnemyAI e in dead) unkillableDamage.Remove(e);

        RemoveEnemy(enemy);
    }

    static int UnkillableHP(EnemyAI enemy)
    {
        if (enemy is SpringManAI) return Cfg.CoilHeadHP.Value;
        if (enemy is JesterAI) return Cfg.JesterHP.Value;
        return Cfg.DefaultUnkillableHP.Value;
    }

    /// <summary>
    /// On the server, destroy the enemy where the game allows it, otherwise despawn it.
    /// Clients ask the server to destroy it; enemies that can't be destroyed are left to the host.
    /// </summary>
    static void RemoveEnemy(EnemyAI enemy)
    {
        // The server removes the enemy directly; an enemy that allows neither path is left in
        // place.
        if (enemy.IsServer)
        {
            if (enemy.enemyType.canBeDestroyed)
            {
                enemy.KillEnemy(destroy: true);
            }
            else if (enemy.thisNetworkObject != null && enemy.thisNetworkObject.IsSpawned)
            {
                enemy.thisNetworkObject.Despawn(destroy: true);
            }
            return;
        }

        if (enemy.enemyType.canBeDestroyed)
        {
            // Route through the base game's own RPC.
            enemy.KillEnemyServerRpc(destroy: true);
        }
        else
        {
            Plugin.Log.LogWarning(enemy.enemyType.enemyName + " can only be removed by the host.");
        }
    }
}
