/*
 * Consumes the talisman when a player toggles it, with the host making the decision. A player who
 * already holds the Ten Shadows is refused. Anyone else is granted the Megumi power, after which
 * the item is removed from saved stats, its object is destroyed and the result is broadcast.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace SukunaMod {
    public class TenShadowsTalismanItem : MonoBehaviour {
        ItemToggle toggle;
        ItemAttributes attributes;
        PhysGrabObject physGrabObject;
        bool used;
        float rejectCooldown;

        void Awake() { ItemFactory.GiveOwnIcon(this, TalismanItem.Runtime); }

        void Start() {
            toggle = GetComponent<ItemToggle>();
            attributes = GetComponent<ItemAttributes>();
            physGrabObject = GetComponent<PhysGrabObject>();
            var notValuable = GetComponent<NotValuableObject>();
            if (notValuable) notValuable.hasHealth = false;
        }

        void Update() {
            if (rejectCooldown > 0f) rejectCooldown -= Time.deltaTime;
            // used stays true after the first grant, so later frames never grant again, even
            // before the object is gone.
            if (used || toggle == null || !toggle.toggleState) return;
            if (SemiFunc.RunIsShop() || RunManager.instance.levelIsShop) return;
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            var eater = SemiFunc.PlayerAvatarGetFromPhotonID(toggle.playerTogglePhotonID);
            if (!eater) return;
            if (Shadows.Get(eater) > 0) {
                toggle.ToggleItem(false);
                // The toggle is reset on every refused frame, but the rejection broadcast goes out
                // at most once per second.
                if (rejectCooldown <= 0f) {
                    rejectCooldown = 1f;
                    SukunaNet.SendFingerEvent(Tech.TalismanRejected, eater, 1, transform.position);
                }
                return;
            }
            used = true;
            Powers.Grant(eater, Powers.Kind.Megumi);
            if (attributes != null && !string.IsNullOrEmpty(attributes.instanceName))
                StatsManager.instance.ItemRemove(attributes.instanceName);
            toggle.ToggleDisable(true);
            // Sends the eater's current finger count so receivers can show whether Sukuna's
            // fingers remain.
            SukunaNet.SendFingerEvent(Tech.TalismanUsed, eater, Fingers.Get(eater), transform.position);
            physGrabObject.DestroyPhysGrabObject();
        }
    }
}
