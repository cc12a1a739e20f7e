/*
 * Drives the local player's Gojo powers each frame and feeds their values to the power HUD. Update
 * wraps Tick in a try/catch. Tick checks that the player may use Gojo, resets the tank on a new
 * level and counts down cooldowns. It then applies regeneration minus the drain of the two
 * toggles, broadcasts the Infinity pulse and heals, and only then reads the technique keys in a
 * fixed order. Each technique passes CanStart, pays through Spend and announces itself with
 * SukunaNet.Send. InfinityPatch intercepts PlayerHealth.Hurt so that TryAbsorb can cancel a blow
 * by paying its damage in energy.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SukunaMod
{
    internal sealed class GojoController : MonoBehaviour, IPowerHud
    {
        /// <summary>
        /// Seconds the purple key must be held before release fires instead of cancelling.
        /// </summary>
        internal const float PurpleChargeTime = 1.2f;

        /// <summary>
        /// Set in Awake, so the most recently awakened controller is the one InfinityPatch
        /// consults.
        /// </summary>
        internal static GojoController Instance;

        bool   IPowerHud.HudVisible => HudVisible;
        string IPowerHud.CountText => "GOJO";
        Texture IPowerHud.Icon => BandanaItem.IconTexture;
        Color  IPowerHud.Accent => GojoStats.Blue;
        float  IPowerHud.Energy => Energy;
        float  IPowerHud.MaxEnergy => GojoStats.MaxEnergy;
        string IPowerHud.EnergyTag => InfinityOn ? "INFINITY" : "";
        bool   IPowerHud.EnergyPulse => InfinityOn;
        TechInfo[] IPowerHud.Techs => TechInfo.Gojo;
        int    IPowerHud.UnlockLevel => 1;
        bool   IPowerHud.IsActive(TechInfo t) => IsActive(t);
        float  IPowerHud.Cooldown(TechInfo t) => Cooldown(t);
        float  IPowerHud.CostOf(TechInfo t) => Cost(t);

        internal bool  HudVisible;
        internal bool  InfinityOn, SixEyesOn;
        internal float PurpleCharge = -1f; // ≥ 0 while holding the purple key
        internal float Energy = GojoStats.MaxEnergy;

        /// <summary>
        /// Remaining seconds per technique. Tick lowers them each frame without a floor, so values
        /// go negative and Cooldown clamps them to 0.
        /// </summary>
        private readonly Dictionary<TechInfo, float> cooldowns = new Dictionary<TechInfo, float>();
        /// <summary>
        /// The last LevelGenerator seen; a different instance is how Tick notices a new level.
        /// </summary>
        private LevelGenerator level;
        private float infinityPulse;
        private float rctTimer;

        private void Awake()
        {
            Instance = this;
        }

        /// <summary>
        /// A technique never cast has no entry and reports 0.
        /// </summary>
        internal float Cooldown(TechInfo t) => cooldowns.TryGetValue(t, out float c) ? Mathf.Max(0f, c) : 0f;

        internal bool IsActive(TechInfo t)
        {
            if (t == TechInfo.Purple)
                return PurpleCharge >= 0f;
            if (t == TechInfo.Infinity)
                return InfinityOn;
            return t == TechInfo.SixEyes && SixEyesOn;
        }

        // The Six Eyes halve casting costs while on. Infinity and the Six Eyes themselves are
        // drained per second at their listed cost, so their displayed cost is the real drain.
        private float Cost(TechInfo t)
        {
            if (t == TechInfo.SixEyes || t == TechInfo.Infinity)
                return t.Cost;
            // e.g. a cost of 40 becomes 20 while the Six Eyes are on.
            return t.Cost * (SixEyesOn ? 0.5f : 1f);
        }

        internal void OnBlindfoldWorn()
        {
            // Refills the tank and clears every cooldown, leaving the toggles and any purple
            // charge as they are.
            Energy = GojoStats.MaxEnergy;
            cooldowns.Clear();
        }

        internal void DebugRefill()
        {
            Energy = GojoStats.MaxEnergy;
            cooldowns.Clear();
        }

        // Infinity as actual damage mitigation: called from a Harmony patch on player hurt.
        // Returns true if the blow was absorbed whole.
        internal bool TryAbsorb(int damage)
        {
            if (!HudVisible || !InfinityOn || damage <= 0)
                return false;

            // The tank pays one energy per damage point. If it cannot cover the whole blow,
            // Infinity drops, nothing is spent and the hit lands in full; e.g. 30 energy against
            // 40 damage.
            if (Energy < damage)
            {
                InfinityOn = false;
                return false;
            }

            Energy -= damage;
            Hud.Flash(new Color(0.6f, 0.85f, 1f, 0.25f), 0.2f);
            PlayerAvatar me = PlayerAvatar.instance;
            if (me)
                Vfx.Burst(me.transform.position + Vector3.up, GojoStats.BlueCore, GojoStats.Blue, 12, 2f, 0.1f, 0.3f, 0f, Vfx.GlowMat, 0.6f);
            return true;
        }

        private void Update()
        {
            try
            {
                Tick();
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError("Gojo controller error: " + ex);
                // A failure only logs and drops a purple charge without telling others; the
                // toggles keep their state.
                Cancel(notify: false);
            }
        }

        private void Tick()
        {
            PlayerAvatar me = PlayerAvatar.instance;
            bool gojo = me && Powers.IsGojo(me) && SukunaController.TechniquesAllowedHere();

            // The HUD hides while the player is dead, but the checks below still run for a dead
            // Gojo player.
            HudVisible = gojo && !me.deadSet;
            if (!gojo)
            {
                // Every frame the player is not eligible, any purple charge is dropped and both
                // toggles are forced off.
                Cancel(notify: false);
                InfinityOn = SixEyesOn = false;
                return;
            }

            float dt = Time.deltaTime;

            // A new level resets the tank.
            if (LevelGenerator.Instance != level)
            {
                level = LevelGenerator.Instance;
                Energy = GojoStats.MaxEnergy;
                cooldowns.Clear();
                InfinityOn = SixEyesOn = false;
            }

            // Walks a copy of the keys while writing new values back through the indexer.
            foreach (TechInfo t in new List<TechInfo>(cooldowns.Keys))
                cooldowns[t] -= dt;

            float drain = (InfinityOn ? TechInfo.Infinity.Cost : 0f) + (SixEyesOn ? TechInfo.SixEyes.Cost : 0f);
            // Net change per second is regen × the config multiplier minus the toggle drains; e.g.
            // regen 5 against drain 8 loses 3 per second, clamped to the range 0 to max.
            Energy = Mathf.Clamp(Energy + (GojoStats.Regen * SukunaConfig.CursedEnergyRegenMultiplier.Value - drain) * dt, 0f, GojoStats.MaxEnergy);
            if (Energy <= 0f)
                InfinityOn = SixEyesOn = false;

            if (InfinityOn)
            {
                infinityPulse -= dt;
                if (infinityPulse <= 0f)
                {
                    // Sends an Infinity message every 0.4 s while it is on. HandleToggles zeroes
                    // the timer, so a fresh toggle pulses on the next frame.
                    infinityPulse = 0.4f;
                    SukunaNet.Send(Tech.GojoInfinity, me, me.transform.position + Vector3.up, Vector3.up, 0, 0f, 0);
                }
            }

            // RCT: slow self healing while the tank is above half.
            PlayerHealth health = me.playerHealth;
            // Heals only a living, hurt player while energy exceeds 150. Each heal costs 10 energy
            // for 5 health every 2.5 s. The timer is not reset when these conditions lapse, so the
            // next heal can come at once.
            if (health && health.health > 0 && health.health < health.maxHealth && Energy > 150f)
            {
                rctTimer -= dt;
                if (rctTimer <= 0f)
                {
                    rctTimer = 2.5f;
                    Energy -= 10f;
                    health.Heal(5, false);
                }
            }

            // Blocked input cancels a purple charge and tells others, but the regen, drains and
            // healing above have already run this frame.
            if (me.deadSet || me.isDisabled || !SemiFunc.NoTextInputsActive()
                || (MenuManager.instance && MenuManager.instance.currentMenuPage)
                || (PlayerController.instance && PlayerController.instance.InputDisableTimer > 0f)
                || Keyboard.current == null)
            {
                Cancel(notify: true);
                return;
            }

            // Each handler reads its own key, so several techniques can start in the same frame,
            // each paying from the energy left by the previous one.
            HandleBlue(me);
            HandleRed(me);
            HandleBlink(me);
            HandlePurple(me, dt);
            HandleToggles();
            HandleVoid(me);
        }

        // ---------------------------------------------------------------- input helpers

        private static bool Pressed(TechInfo t)
        {
            Key k = t.Key.Value;
            if (k == Key.None)
                return false;
            // Any exception from the key lookup reads as not pressed.
            try { return Keyboard.current[k].wasPressedThisFrame; }
            catch { return false; }
        }

        private static bool Held(TechInfo t)
        {
            Key k = t.Key.Value;
            if (k == Key.None)
                return false;
            try { return Keyboard.current[k].isPressed; }
            catch { return false; }
        }

        private static bool Aim(out Vector3 origin, out Vector3 dir)
        {
            // Uses the game's main camera and falls back to Camera.main; with neither, no
            // technique that aims can fire.
            Camera cam = GameDirector.instance ? GameDirector.instance.MainCamera : null;
            if (!cam)
                cam = Camera.main;
            if (!cam)
            {
                origin = dir = Vector3.zero;
                return false;
            }
            origin = cam.transform.position;
            dir = cam.transform.forward;
            return true;
        }

        // ---------------------------------------------------------------- techniques

        private bool CanStart(TechInfo t)
        {
            // A cooldown refuses silently, while a shortfall of energy also flashes the HUD.
            if (Cooldown(t) > 0f)
                return false;
            if (Energy < Cost(t))
            {
                Hud.Flash(new Color(0f, 0.1f, 0.3f, 0.25f), 0.15f);
                return false;
            }
            return true;
        }

        private void Spend(TechInfo t)
        {
            Energy -= Cost(t);
            // Paying also restarts the technique's full cooldown.
            cooldowns[t] = t.Cooldown;
        }

        private void HandleBlue(PlayerAvatar me)
        {
            TechInfo t = TechInfo.Blue;
            if (!Pressed(t) || !CanStart(t) || !Aim(out Vector3 origin, out Vector3 dir))
                return;

            float range = 14f;
            // Range is 14, or a wall's distance minus 0.6 with a floor of 1.5; a wall at 5 gives
            // 4.4, and a wall at 1 gives 1.5.
            if (Physics.Raycast(origin, dir, out RaycastHit wall, 14f, Combat.WorldMask, QueryTriggerInteraction.Ignore))
                range = Mathf.Max(1.5f, wall.distance - 0.6f);

            Spend(t);
            SukunaNet.Send(Tech.GojoBlue, me, origin + dir * 0.5f, dir, 0, range, 0);
        }

        private void HandleRed(PlayerAvatar me)
        {
            TechInfo t = TechInfo.Red;
            if (!Pressed(t) || !CanStart(t) || !Aim(out Vector3 origin, out Vector3 dir))
                return;

            Spend(t);
            SukunaNet.Send(Tech.GojoRed, me, origin + dir * 0.3f, dir, 0, 0f, 0);
        }

        private void HandleBlink(PlayerAvatar me)
        {
            TechInfo t = TechInfo.Blink;
            if (!Pressed(t) || !CanStart(t) || !Aim(out Vector3 eye, out Vector3 lookDir))
                return;

            PlayerController pc = PlayerController.instance;
            if (!pc)
                return;

            // Looking straight up or down does not blink.
            Vector3 flat = Vector3.ProjectOnPlane(lookDir, Vector3.up).normalized;
            if (flat.sqrMagnitude < 0.01f)
                return;

            Vector3 from = pc.transform.position;

            float view = 12f;
            // The look ray is swept with a 0.35 sphere and stops 0.5 short of a wall. The point
            // found is lifted 0.3, then a 4-unit downward ray must find ground, or no blink
            // happens and nothing is spent.
            if (Physics.SphereCast(eye, 0.35f, lookDir, out RaycastHit wall, 12f, Combat.WorldMask, QueryTriggerInteraction.Ignore))
                view = Mathf.Max(0f, wall.distance - 0.5f);
            Vector3 lead = eye + lookDir * view + Vector3.up * 0.3f;

            if (!Physics.Raycast(lead, Vector3.down, out RaycastHit land, 4f, Combat.WorldMask, QueryTriggerInteraction.Ignore))
                return;
            Vector3 to = land.point + Vector3.up * 0.05f;

            // Moves shorter than 1 unit are refused and cost nothing.
            if (Vector3.Distance(from, to) < 1f)
                return;

            Spend(t);
            // The transform and the rigidbody are both moved and the velocity is zeroed, so
            // physics does not carry the player back or onward.
            pc.transform.position = to;
            if (pc.rb)
            {
                pc.rb.position = to;
                pc.rb.linearVelocity = Vector3.zero;
            }
            // Sends the start point, the displacement and its length.
            SukunaNet.Send(Tech.GojoBlink, me, from, to - from, 0, Vector3.Distance(from, to), 0);
        }

        private void HandlePurple(PlayerAvatar me, float dt)
        {
            TechInfo t = TechInfo.Purple;

            // PurpleCharge works as a small state machine: −1 is idle, a press starts it at 0,
            // holding adds time, and release either fires or cancels. Only the press is checked by
            // CanStart; nothing is spent until release.
            if (PurpleCharge < 0f)
            {
                if (!Pressed(t) || !CanStart(t) || !Aim(out Vector3 start, out Vector3 startDir))
                    return;
                PurpleCharge = 0f;
                SukunaNet.Send(Tech.GojoPurpleCharge, me, start + startDir * 0.8f, startDir, 0, 0f, 0);
                return;
            }

            if (Held(t))
            {
                PurpleCharge += dt;
                return;
            }

            // Release fires only after 1.2 s held with the cost still affordable; the cooldown is
            // not checked again here. Any other release sends a cancel.
            if (PurpleCharge >= PurpleChargeTime && Energy >= Cost(t) && Aim(out Vector3 origin, out Vector3 dir))
            {
                Spend(t);
                SukunaNet.Send(Tech.GojoPurple, me, origin + dir * 0.8f, dir, 0, 0f, 0);
            }
            else
                SukunaNet.Send(Tech.ChargeCancel, me, me.transform.position, Vector3.up, 0, 0f, 0);
            PurpleCharge = -1f;
        }

        private void HandleToggles()
        {
            if (Pressed(TechInfo.Infinity))
            {
                // A press while on turns the toggle off; a press while off turns it on only above
                // 10 energy. Toggling itself costs nothing, because the drain in Tick pays for it.
                InfinityOn = !InfinityOn && Energy > 10f;
                infinityPulse = 0f;
                Sfx.Play(SfxId.Heal, PlayerAvatar.instance.transform.position, InfinityOn ? 0.6f : 0.3f);
            }
            if (Pressed(TechInfo.SixEyes))
            {
                // Same rule with a threshold of 5 energy.
                SixEyesOn = !SixEyesOn && Energy > 5f;
                if (SixEyesOn)
                    Hud.Flash(new Color(0.6f, 0.85f, 1f, 0.2f), 0.3f);
            }
        }

        private void HandleVoid(PlayerAvatar me)
        {
            TechInfo t = TechInfo.Void;
            if (!Pressed(t) || !CanStart(t) || !Aim(out Vector3 _, out Vector3 dir))
                return;

            Spend(t);
            // Cast from one unit above the player's feet along the camera's direction.
            SukunaNet.Send(Tech.GojoVoid, me, me.transform.position + Vector3.up, dir, 0, 0f, 0);
        }

        // ---------------------------------------------------------------- cleanup

        private void Cancel(bool notify)
        {
            PlayerAvatar me = PlayerAvatar.instance;
            // The cancel is broadcast only for a live charge when notify is set; the charge is
            // always reset.
            if (PurpleCharge >= 0f && notify && me)
                SukunaNet.Send(Tech.ChargeCancel, me, me.transform.position, Vector3.up, 0, 0f, 0);
            PurpleCharge = -1f;
        }
    }

    [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
    internal static class InfinityPatch
    {
        /// <summary>
        /// Acts only when the hurt PlayerHealth is the local player's own. Returning false makes
        /// Harmony skip the original Hurt, so an absorbed blow deals no damage.
        /// </summary>
        private static bool Prefix(PlayerHealth __instance, int damage)
        {
            PlayerAvatar me = PlayerAvatar.instance;
            if (!me || me.playerHealth != __instance || !GojoController.Instance)
                return true;
            return !GojoController.Instance.TryAbsorb(damage);
        }
    }
}
