/*
 * Runs after the shop collects its candidate items and, on the host only, strips the bandana,
 * talisman and finger from every pool, including each secret-item list. Remove reports whether it
 * found the item anywhere, so the finger goes back into the health-pack pool only if some pool had
 * held it.
 */
using HarmonyLib;
using UnityEngine;

namespace SukunaMod
{
    /// <summary>
    /// Keeps the cursed items out of the shop's regular pools; the finger only returns, by chance,
    /// among the health packs.
    /// </summary>
    [HarmonyPatch(typeof(ShopManager), "GetAllItemsFromStatsManager")]
    internal static class ShopPatch
    {
        private static bool Remove(ShopManager shop, Item item)
        {
            if (!item)
            {
                return false;
            }

            var removed = shop.potentialItems.RemoveAll(i => i == item) > 0;
            removed |= shop.potentialItemConsumables.RemoveAll(i => i == item) > 0;
            removed |= shop.potentialItemUpgrades.RemoveAll(i => i == item) > 0;
            removed |= shop.potentialItemHealthPacks.RemoveAll(i => i == item) > 0;
            foreach (var list in shop.potentialSecretItems.Values)
            {
                removed |= list.RemoveAll(i => i == item) > 0;
            }

            return removed;
        }

        private static void Postfix(ShopManager __instance)
        {
            if (SemiFunc.IsNotMasterClient())
            {
                return;
            }

            Remove(__instance, BandanaItem.Item);
            Remove(__instance, TalismanItem.Item);
            var finger = FingerItem.Item;
            // ShopChance is compared against a uniform roll in [0,1], so a value of 0.25 puts the
            // finger back about one time in four.
            if (finger && Remove(__instance, finger) && Random.value < SukunaConfig.ShopChance.Value)
            {
                __instance.potentialItemHealthPacks.Add(finger);
            }
        }
    }
}
