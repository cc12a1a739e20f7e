/*
 * Polls the keyboard each frame for developer shortcuts that give the local player fingers or
 * powers, spawn a finger item or a boss, and refill energy. Host-only keys show a notice and
 * return on clients, which also skips any later key pressed in the same frame. Two counters on the
 * component track where the boss and power rotations stand.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace SukunaMod
{
    /// <summary>
    /// Testing keys: F8 eats a finger, F7 spawns a cursed finger, F6 refills cursed energy, F9 spawns the
    /// next boss in rotation, and F10 alternates between granting the Gojo and Megumi powers. All but F6
    /// only work for the host.
    /// </summary>
    internal sealed class DebugKeys : MonoBehaviour
    {
        /// <summary>
        /// Only active with the test keys config on.
        /// </summary>
        private static bool Enabled => SukunaConfig.TestKeys.Value;

        /// <summary>
        /// Index into Bosses.All, taken modulo its length so the rotation wraps around.
        /// </summary>
        private int nextBoss;
        /// <summary>
        /// Even values grant Gojo and odd values Megumi.
        /// </summary>
        private int nextPower;

        private void Update()
        {
            if (!Enabled)
            {
                return;
            }

            var keyboard = Keyboard.current;
            var me = PlayerAvatar.instance;
            // Keys are ignored while a text field is active, so typing in chat does not fire them.
            if (keyboard == null || !me || !SemiFunc.NoTextInputsActive())
            {
                return;
            }

            if (keyboard.f8Key.wasPressedThisFrame)
            {
                if (!SemiFunc.IsMasterClientOrSingleplayer())
                {
                    Hud.Notice("F8 only works for the host", 2f);
                    return;
                }

                // Capped at MaxFingers, so pressing F8 at the limit resends the event without
                // raising the count.
                var value = Mathf.Min(SukunaConfig.MaxFingers.Value, Fingers.Get(me) + 1);
                Fingers.SetHost(me.steamID, value);
                // Granting Sukuna clears the blindfold and shadows stats, which makes the finger
                // power the active one.
                Powers.Grant(me, Powers.Kind.Sukuna);
                SukunaNet.SendFingerEvent(Tech.FingerEaten, me, value, me.transform.position + Vector3.up);
            }

            if (keyboard.f7Key.wasPressedThisFrame)
            {
                if (!SemiFunc.IsMasterClientOrSingleplayer())
                {
                    Hud.Notice("F7 only works for the host", 2f);
                    return;
                }

                if (!FingerItem.Item)
                {
                    Hud.Notice("Cursed Finger item isn't registered (see the log)", 3f);
                    return;
                }

                // Spawns the finger 1.2 units in front of the main camera, or of the avatar when
                // there is no camera.
                var cam = GameDirector.instance && GameDirector.instance.MainCamera
                    ? GameDirector.instance.MainCamera.transform : me.transform;
                REPOLib.Modules.Items.SpawnItem(FingerItem.Item, cam.position + cam.forward * 1.2f,
                    Quaternion.identity);
            }

            if (keyboard.f6Key.wasPressedThisFrame)
            {
                if (SukunaController.Instance)
                {
                    SukunaController.Instance.DebugRefill();
                }

                if (GojoController.Instance)
                {
                    GojoController.Instance.DebugRefill();
                }

                if (MegumiController.Instance)
                {
                    MegumiController.Instance.DebugRefill();
                }

                Hud.Notice("Cursed energy refilled", 1.5f);
            }

            if (keyboard.f9Key.wasPressedThisFrame)
            {
                if (!SemiFunc.IsMasterClientOrSingleplayer())
                {
                    Hud.Notice("F9 only works for the host", 2f);
                    return;
                }

                // cycles through the bosses, spawning each a few steps ahead of the player
                var boss = Bosses.All[nextBoss % Bosses.All.Length];
                // Advanced before the setup check, so an unregistered boss is passed over on the
                // next press instead of blocking the rotation.
                nextBoss++;
                if (!boss.Setup)
                {
                    Hud.Notice(boss.Name + " isn't registered (see the log)", 3f);
                    return;
                }

                // Places the boss 8 units ahead along the avatar's facing, flattened so the offset
                // stays horizontal.
                var toward = Vector3.ProjectOnPlane(me.transform.forward, Vector3.up).normalized;
                var position = me.transform.position + toward * 8f;
                if (boss.Spawn(position))
                {
                    Hud.Notice(boss.Name + " appears", 2f);
                }
                else
                {
                    Hud.Notice(boss.Name + " couldn't be spawned", 2f);
                }
            }

            if (keyboard.f10Key.wasPressedThisFrame)
            {
                if (!SemiFunc.IsMasterClientOrSingleplayer())
                {
                    Hud.Notice("F10 only works for the host", 2f);
                    return;
                }

                // alternate between the two powers - grants one at a time
                var gojo = nextPower++ % 2 == 0;
                // The first press grants Gojo, the second Megumi, and so on; Grant also clears the
                // other power's stat.
                Powers.Grant(me, gojo ? Powers.Kind.Gojo : Powers.Kind.Megumi);
                SukunaNet.SendFingerEvent(gojo ? Tech.BlindfoldWorn : Tech.TalismanUsed, me,
                    Fingers.Get(me), me.transform.position + Vector3.up);
            }
        }
    }
}
