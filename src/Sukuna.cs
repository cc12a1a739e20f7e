using HarmonyLib;
using UnityEngine;

namespace SukunaMod
{
    /// <summary>
    /// Sukuna's Fingers: the number of cursed fingers a player has eaten.
    /// </summary>
    internal static class Fingers
    {
        /// <summary>
        /// The key is the stat's identity in StatsManager. Renaming it separates the stat from
        /// values already stored under the old key.
        /// </summary>
        internal static readonly PlayerStat Stat = new PlayerStat("playerUpgradeSukunaFingers", "Sukuna's Fingers");

        internal static void EnsureRegistered() => Stat.EnsureRegistered();
        internal static int Get(string steamID) => Stat.Get(steamID);

        internal static int Get(PlayerAvatar player) => player ? Stat.Get(player.steamID) : 0;

        internal static void SetHost(string steamID, int value) => Stat.SetHost(steamID, value);
        /// <summary>
        /// Sets the count on this client only, without going through PunManager.
        /// </summary>
        internal static void SetLocal(string steamID, int value) => Stat.SetLocal(steamID, value);
    }

    /// <summary>
    /// Gojo's Blindfold: set while a player holds the Gojo power.
    /// </summary>
    internal static class Blindfold
    {
        internal static readonly PlayerStat Stat = new PlayerStat("playerUpgradeGojoBlindfold", "Gojo's Blindfold");

        internal static int Get(PlayerAvatar player) => player ? Stat.Get(player.steamID) : 0;
    }

    /// <summary>
    /// Megumi's Ten Shadows: set while a player holds the Megumi power.
    /// </summary>
    internal static class Shadows
    {
        internal static readonly PlayerStat Stat = new PlayerStat("playerUpgradeMegumiShadows", "Ten Shadows");

        internal static int Get(PlayerAvatar player) => player ? Stat.Get(player.steamID) : 0;
    }

    /// <summary>
    /// Which of the three powers a player carries. Gojo takes precedence over Megumi, and both take
    /// precedence over the finger powers.
    /// </summary>
    internal static class Powers
    {
        internal enum Kind { Sukuna, Gojo, Megumi }

        internal static bool IsGojo(PlayerAvatar p) => Blindfold.Get(p) > 0;
        /// <summary>
        /// A blindfold outranks shadows and fingers, so a player holding both counts only as Gojo.
        /// </summary>
        internal static bool IsMegumi(PlayerAvatar p) => !IsGojo(p) && Shadows.Get(p) > 0;
        internal static bool IsSukuna(PlayerAvatar p) => !IsGojo(p) && !IsMegumi(p) && Fingers.Get(p) > 0;

        /// <summary>
        /// Sets the blindfold and shadows stats of `p` so that only the one matching `kind` is held
        /// (host-side).
        /// </summary>
        internal static void Grant(PlayerAvatar p, Kind kind)
        {
            if (!p)
            {
                return;
            }

            SetIfChanged(Blindfold.Stat, p, kind == Kind.Gojo ? 1 : 0);
            SetIfChanged(Shadows.Stat, p, kind == Kind.Megumi ? 1 : 0);
        }

        private static void SetIfChanged(PlayerStat stat, PlayerAvatar p, int value)
        {
            // This avoids sending a replicated update when the value is unchanged.
            if (stat.Get(p.steamID) != value)
            {
                stat.SetHost(p.steamID, value);
            }
        }

        internal static void EnsureRegistered()
        {
            Fingers.Stat.EnsureRegistered();
            Blindfold.Stat.EnsureRegistered();
            Shadows.Stat.EnsureRegistered();
        }
    }

    /// <summary>
    /// The postfix on Start registers all three stats as soon as a StatsManager starts.
    /// </summary>
    [HarmonyPatch(typeof(StatsManager), "Start")]
    internal static class StatsManagerStartPatch
    {
        private static void Postfix()
        {
            Powers.EnsureRegistered();
        }
    }
}
