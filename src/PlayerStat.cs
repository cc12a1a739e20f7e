/*
 * Wraps one named per-player integer stored in StatsManager's dictionary of dictionaries, keyed by
 * steamID. The stat's dictionary and its bookkeeping entries are created lazily on any read or
 * write, so access works before explicit registration. SetHost routes writes through PunManager
 * when one exists, while SetLocal edits this client's copy directly.
 */
using HarmonyLib;
using UnityEngine;

namespace SukunaMod
{
    /// <summary>
    /// One per-player counter backed by the game's StatsManager dictionary, keyed by the avatar's
    /// steamID. The host sets it through PunManager so it replicates to everyone.
    /// </summary>
    internal sealed class PlayerStat
    {
        internal readonly string DictKey;
        private readonly string displayName;

        internal PlayerStat(string dictKey, string displayName)
        {
            DictKey = dictKey;
            this.displayName = displayName;
        }

        /// <summary>
        /// Adds the stat's dictionary plus matching entries in stripTheseDictionaries and
        /// upgradesInfo; once the dictionary exists, nothing else is checked.
        /// </summary>
        internal void EnsureRegistered()
        {
            var stats = StatsManager.instance;
            if (!stats || stats.dictionaryOfDictionaries.ContainsKey(DictKey))
            {
                return;
            }

            stats.dictionaryOfDictionaries.Add(DictKey, new System.Collections.Generic.Dictionary<string, int>());
            if (!stats.stripTheseDictionaries.ContainsKey(DictKey))
            {
                stats.stripTheseDictionaries.Add(DictKey, 0);
            }

            if (!stats.upgradesInfo.ContainsKey(DictKey))
            {
                stats.upgradesInfo.Add(DictKey, new StatsManager.UpgradeInfo {displayName = displayName});
            }
        }

        private System.Collections.Generic.Dictionary<string, int> Dict
        {
            get
            {
                var stats = StatsManager.instance;
                if (!stats)
                {
                    return null;
                }

                EnsureRegistered();
                return stats.dictionaryOfDictionaries.TryGetValue(DictKey, out var result) ? result : null;
            }
        }

        /// <summary>
        /// Returns 0 for an empty steamID, a missing StatsManager or an absent entry.
        /// </summary>
        internal int Get(string steamID) =>
            string.IsNullOrEmpty(steamID) || Dict == null || !Dict.TryGetValue(steamID, out var v) ? 0 : v;

        /// <summary>
        /// Through PunManager so it replicates; without a PunManager the value is only set locally.
        /// </summary>
        internal void SetHost(string steamID, int value)
        {
            // Negative values are clamped, so -3 is stored as 0.
            value = Mathf.Max(0, value);
            if (PunManager.instance)
            {
                PunManager.instance.UpdateStat(DictKey, steamID, value);
            }
            else
            {
                SetLocal(steamID, value);
            }
        }

        internal void SetLocal(string steamID, int value)
        {
            var dict = Dict;
            if (dict == null || string.IsNullOrEmpty(steamID))
            {
                return;
            }

            // Zero or less removes the entry instead of storing it; Get reads an absent entry as
            // 0, so both cases look the same.
            if (value <= 0)
            {
                dict.Remove(steamID);
            }
            else
            {
                dict[steamID] = value;
            }
        }
    }
}
