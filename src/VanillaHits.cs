/*
 * Harmony postfixes on HurtCollider OnEnable and OnDisable add and remove each instance from a
 * shared set. Touching filters that set by distance to a point.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SukunaMod
{
    // Tracks the vanilla HurtCollider volumes that are currently enabled, so abilities can
    // find enemy attacks near a point.
    internal static class VanillaHits
    {
        internal static readonly HashSet<HurtCollider> Active = new HashSet<HurtCollider>();
        /// <summary>
        /// The value -2 marks a layer not yet looked up. NameToLayer returns -1 for a missing
        /// layer, so that result is cached too.
        /// </summary>
        private static int enemyLayer = -2;

        internal static int EnemyLayer
        {
            get
            {
                if (enemyLayer == -2)
                {
                    enemyLayer = LayerMask.NameToLayer("Enemy");
                }
                return enemyLayer;
            }
        }

        internal static IEnumerable<HurtCollider> Touching(Vector3 center, float radius)
        {
            foreach (HurtCollider hurt in Active)
            {
                // Entries are skipped if destroyed, inactive, lacking enemyLogic or dealing no
                // damage.
                if (!hurt || !hurt.isActiveAndEnabled || !hurt.enemyLogic || hurt.enemyDamage <= 0)
                {
                    continue;
                }
                Collider col = hurt.Collider;
                // Bounds.SqrDistance is zero inside the box and is compared against the squared
                // radius, so a point within a large hurt volume always matches.
                if (col && col.bounds.SqrDistance(center) <= radius * radius)
                {
                    yield return hurt;
                }
            }
        }
    }

    [HarmonyPatch(typeof(HurtCollider), "OnEnable")]
    internal static class HurtColliderEnablePatch
    {
        private static void Postfix(HurtCollider __instance)
        {
            VanillaHits.Active.Add(__instance);
        }
    }

    [HarmonyPatch(typeof(HurtCollider), "OnDisable")]
    internal static class HurtColliderDisablePatch
    {
        private static void Postfix(HurtCollider __instance)
        {
            VanillaHits.Active.Remove(__instance);
        }
    }
}
