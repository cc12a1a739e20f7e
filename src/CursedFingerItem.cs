using REPOLib.Modules;
using UnityEngine;

namespace SukunaMod
{
    /// <summary>
    /// Eaten = picked up and toggled. The game's item toggle syncs the state, and the host grants a
    /// finger to the player who toggled it. A player already at the configured finger limit has the
    /// toggle reset instead.
    /// </summary>
    public class CursedFingerItem : MonoBehaviour
    {
        private ItemToggle toggle;
        private ItemAttributes attributes;
        private PhysGrabObject physGrabObject;
        /// <summary>
        /// Stops a second grant in the frames before the object is destroyed.
        /// </summary>
        private bool used;

        private void Awake()
        {
            ItemFactory.GiveOwnIcon(this, FingerItem.Runtime);
        }

        private void Start()
        {
            toggle = GetComponent<ItemToggle>();
            attributes = GetComponent<ItemAttributes>();
            physGrabObject = GetComponent<PhysGrabObject>();

            var notValuable = GetComponent<NotValuableObject>();
            if (notValuable)
            {
                notValuable.hasHealth = false;
            }
        }

        /// <summary>
        /// Throttles the reject event to once a second while the toggle keeps being switched on.
        /// </summary>
        private float rejectCooldown;

        private void Update()
        {
            if (rejectCooldown > 0f)
            {
                rejectCooldown -= Time.deltaTime;
            }

            if (used || !toggle || !toggle.toggleState)
            {
                return;
            }

            // can't be eaten in the shop
            if (SemiFunc.RunIsShop() || RunManager.instance.levelIsShop)
            {
                return;
            }

            // the toggle state changes on every client, but only the host owns the stat
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }

            // If the toggling player can't be resolved, the toggle stays on and this is retried
            // every frame.
            var player = SemiFunc.PlayerAvatarGetFromPhotonID(toggle.playerTogglePhotonID);
            if (!player)
            {
                return;
            }

            var fingers = Fingers.Get(player);
            if (fingers >= SukunaConfig.MaxFingers.Value)
            {
                // already at the limit; undo the toggle
                toggle.ToggleItem(false, -1);
                if (rejectCooldown <= 0f)
                {
                    rejectCooldown = 1f;
                    SukunaNet.SendFingerEvent(Tech.FingerRejected, player, fingers, transform.position);
                }

                return;
            }

            // used is set before the stat write, so only one grant can come from this item.
            used = true;
            fingers++;
            Fingers.SetHost(player.steamID, fingers);
            Powers.Grant(player, Powers.Kind.Sukuna);
            if (attributes && !string.IsNullOrEmpty(attributes.instanceName))
            {
                StatsManager.instance.ItemRemove(attributes.instanceName);
            }

            // The toggle is disabled and the event sent before the object is destroyed.
            toggle.ToggleDisable(true);
            SukunaNet.SendFingerEvent(Tech.FingerEaten, player, fingers, transform.position);

            physGrabObject.DestroyPhysGrabObject();
        }
    }
}
