/*
 * Applies finger, blindfold and talisman events to each client's per-player stats, then plays the
 * effects and shows HUD text. Each handler first writes the caster's new values through SetLocal
 * keyed by steamID, so the power sets stay exclusive. Eating a finger clears both the blindfold
 * and shadows flags, while the blindfold and the talisman each clear the other but keep the finger
 * count. Only the caster's own client (c.Local) notifies its controller and gets the banner; other
 * clients get a one-line notice.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SukunaMod {
    /// <summary>Applies finger, blindfold and talisman events on every client:
    /// stores the new power state and shows the effects and messages.</summary>
    internal static class FingerEvents {
        internal static void Eaten(Cast c) {
            // c.Fingers already holds the new total, so it is stored as given rather than added
            // to.
            Fingers.SetLocal(c.Caster.steamID, c.Fingers);
            Blindfold.Stat.SetLocal(c.Caster.steamID, 0);
            Shadows.Stat.SetLocal(c.Caster.steamID, 0);
            Vfx.Burst(c.Origin, new Color(0.6f, 0f, 0.05f, 0.9f), new Color(0.05f, 0f, 0f, 0.9f), 40, 3f, 0.18f, 1.2f, -0.2f, Vfx.SmokeMat, 0.2f);
            Vfx.LightFlash(c.Origin, Vfx.Red, 4f, 5f, 0.8f);
            Sfx.Play(SfxId.Eat, c.Origin, 1f);
            int max = SukunaConfig.MaxFingers.Value;
            if (c.Local) {
                if (SukunaController.Instance) SukunaController.Instance.OnFingerEaten(c.Fingers);
                Hud.Flash(new Color(0.5f, 0f, 0.02f, 0.6f), 0.8f);
                // The first finger gets the awakening title and every later one the generic title;
                // the subtitle shows progress against the configured maximum, followed by
                // UnlockText.
                Hud.Banner(c.Fingers == 1 ? "RYOMEN SUKUNA HAS AWAKENED" : "CURSED FINGER CONSUMED",
                    "Finger " + c.Fingers + " / " + max + "   -   " + UnlockText(c.Fingers, max), Vfx.Red, 5f);
            } else {
                Hud.Notice(SemiFunc.PlayerGetName(c.Caster) + " ate a Cursed Finger (" + c.Fingers + " / " + max + ")", 4f);
            }
        }

        /// <summary>
        /// Builds the unlock line from TechInfo.All only: the names and keys of every technique
        /// unlocking at exactly this count, otherwise the nearest later unlock still within max.
        /// For example, with nothing unlocking at 2 and Cleave set to 3, fingers 2 gives "Next
        /// technique: Cleave at 3 fingers". On a tie for the nearest count the earlier entry in All
        /// wins, because the comparison is strict.
        /// </summary>
        static string UnlockText(int fingers, int max) {
            var have = new List<string>();
            TechInfo next = null;
            foreach (var t in TechInfo.All)
                if (t.Unlock == fingers) have.Add(t.Name + " [" + t.KeyName + "]");
                else if (t.Unlock > fingers && t.Unlock <= max && (next == null || t.Unlock < next.Unlock)) next = t;
            if (have.Count > 0) return "Unlocked: " + string.Join(", ", have);
            // Reached when nothing unlocks now and no technique remains at or below max.
            return next != null ? "Next technique: " + next.Name + " at " + next.Unlock + " fingers" : "The King of Curses grows stronger";
        }

        internal static void BlindfoldWorn(Cast c) {
            Blindfold.Stat.SetLocal(c.Caster.steamID, 1);
            Shadows.Stat.SetLocal(c.Caster.steamID, 0);
            // The caster's own client skips the burst and light; only remote players see them
            // here.
            if (!c.Local) {
                Vfx.Burst(c.Origin, GojoStats.BlueCore, GojoStats.Blue, 40, 3f, 0.15f, 1.2f, -0.2f, Vfx.GlowMat, 0.2f);
                Vfx.LightFlash(c.Origin, GojoStats.Blue, 4f, 6f, 0.8f);
            }
            Sfx.Play(SfxId.Heal, c.Origin, 1f);
            if (c.Local) {
                if (GojoController.Instance) GojoController.Instance.OnBlindfoldWorn();
                Hud.Flash(new Color(0.6f, 0.85f, 1f, 0.6f), 0.8f);
                // A nonzero finger count in the event adds the clause about Sukuna sleeping.
                Hud.Banner("THE SIX EYES OPEN", "You wield Limitless" + (c.Fingers > 0 ? "  -  Sukuna sleeps until you eat another finger" : "") + "  -  techniques are listed on the right", GojoStats.Blue, 5f);
            } else {
                Hud.Notice(SemiFunc.PlayerGetName(c.Caster) + " put on Gojo's blindfold", 4f);
            }
        }

        internal static void TalismanUsed(Cast c) {
            Shadows.Stat.SetLocal(c.Caster.steamID, 1);
            Blindfold.Stat.SetLocal(c.Caster.steamID, 0);
            if (!c.Local) {
                Vfx.Burst(c.Origin, MegumiStats.Shadow, Color.black, 40, 3f, 0.2f, 1.2f, 0.3f, Vfx.SmokeMat, 0.3f);
                Vfx.LightFlash(c.Origin, MegumiStats.Glow, 3f, 5f, 0.8f);
            }
            Sfx.Play(SfxId.Chant, c.Origin, 0.7f);
            if (c.Local) {
                if (MegumiController.Instance) MegumiController.Instance.OnTalismanUsed();
                Hud.Flash(new Color(0f, 0f, 0.02f, 0.75f), 0.9f);
                Hud.Banner("THE TEN SHADOWS ANSWER YOU", "Your shadow holds Megumi's shikigami" + (c.Fingers > 0 ? "  -  Sukuna sleeps until you eat another finger" : "") + "  -  techniques are listed on the right", MegumiStats.Glow, 5f);
            } else {
                Hud.Notice(SemiFunc.PlayerGetName(c.Caster) + " took up the Ten Shadows", 4f);
            }
        }

        internal static void Rejected(Cast c) {
            // Only the caster sees the rejection; other clients do nothing.
            if (c.Local)
                Hud.Banner("YOUR BODY CAN'T HOLD MORE", "You already carry " + c.Fingers + " of Sukuna's fingers", Vfx.Red, 2.5f);
        }
    }
}
