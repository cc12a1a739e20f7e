/*
 * Holds the technique table read by the controls menu and by the unlock text: each entry pairs a
 * name with its key entry, cost, cooldown, optional unlock entry and a hint. Init fills the static
 * fields and the three arrays from SukunaConfig, so those entries must exist first, and every
 * static field stays null until Init runs. Only the Sukuna techniques carry unlock entries; the
 * Gojo and Megumi entries pass null.
 */
using BepInEx.Configuration;
using UnityEngine.InputSystem;

namespace SukunaMod {
    /// <summary>One row of the controls menu: a technique with its config key,
    /// cursed energy cost and cooldown.</summary>
    internal sealed class TechInfo {
        internal readonly string Name;
        internal readonly ConfigEntry<Key> Key;
        internal readonly float Cost, Cooldown;
        internal readonly ConfigEntry<int> UnlockEntry;
        internal readonly string Hint;

        internal static TechInfo Dismantle, Cleave, Spiderweb, Fuga, Rct, Shrine, WorldSlash;
        internal static TechInfo[] All;

        internal static TechInfo Blue, Red, Blink, Purple, Infinity, Void, SixEyes;
        internal static TechInfo[] Gojo;

        internal static TechInfo Dogs, Nue, ShadowStep, Elephant, Toad, Garden, Mahoraga;
        internal static TechInfo Serpent, Rabbits, Deer, Ox, Tiger;
        internal static TechInfo[] Megumi;

        internal TechInfo(string name, ConfigEntry<Key> key, float cost, float cooldown, ConfigEntry<int> unlock, string hint) {
            Name = name; Key = key; Cost = cost; Cooldown = cooldown; UnlockEntry = unlock; Hint = hint;
        }

        /// <summary>
        /// A null entry means the technique is available from one finger on; the config value is
        /// read on each access, so a changed setting applies without rebuilding the table.
        /// </summary>
        internal int Unlock => UnlockEntry == null ? 1 : UnlockEntry.Value;
        /// <summary>
        /// The comparison is &gt;=, so a technique is available at exactly its unlock count.
        /// </summary>
        internal bool Unlocked(int fingers) => fingers >= Unlock;

        /// <summary>
        /// Shortens key names for display: Digit5 becomes "5", Numpad7 becomes "NUM7", Key.None
        /// shows "-", and other names are uppercased, so LeftShift shows "LEFTSHIFT". Only
        /// seven-letter Numpad names are shortened, so NumpadEnter stays "NUMPADENTER".
        /// </summary>
        internal string KeyName {
            get {
                if (Key.Value == UnityEngine.InputSystem.Key.None) return "-";
                string s = Key.Value.ToString();
                if (s.StartsWith("Digit")) s = s.Substring(5);
                else if (s.StartsWith("Numpad") && s.Length == 7) s = "Num" + s.Substring(6);
                return s.ToUpperInvariant();
            }
        }

        internal static void Init() {
            // The hint tells how the key is used (tap, hold or toggle) and is empty for a single
            // press.
            Dismantle = new TechInfo("Dismantle", SukunaConfig.DismantleKey, 12, 0.5f, SukunaConfig.DismantleUnlock, "tap / hold");
            Cleave = new TechInfo("Cleave", SukunaConfig.CleaveKey, 20, 2f, SukunaConfig.CleaveUnlock, "");
            Rct = new TechInfo("Reverse Cursed Technique", SukunaConfig.RctKey, 16, 0f, SukunaConfig.RctUnlock, "hold");
            Spiderweb = new TechInfo("Spiderweb", SukunaConfig.SpiderwebKey, 35, 7f, SukunaConfig.SpiderwebUnlock, "");
            Fuga = new TechInfo("Fuga", SukunaConfig.FugaKey, 50, 12f, SukunaConfig.FugaUnlock, "hold");
            Shrine = new TechInfo("Malevolent Shrine", SukunaConfig.ShrineKey, 90, 60, SukunaConfig.ShrineUnlock, "");
            WorldSlash = new TechInfo("World-Cutting Slash", SukunaConfig.WorldSlashKey, 75, 40, SukunaConfig.WorldSlashUnlock, "hold");
            // UnlockText walks All in this order, so on tied unlock counts the earlier entry here
            // is the one named.
            All = new[] { Dismantle, Cleave, Rct, Spiderweb, Fuga, Shrine, WorldSlash };

            Blue = new TechInfo("Blue", SukunaConfig.BlueKey, 25, 2.5f, null, "");
            Red = new TechInfo("Red", SukunaConfig.RedKey, 30, 3, null, "");
            Blink = new TechInfo("Blink", SukunaConfig.BlinkKey, 15, 0.8f, null, "");
            Purple = new TechInfo("Hollow Purple", SukunaConfig.PurpleKey, 120, 25, null, "hold");
            Infinity = new TechInfo("Infinity", SukunaConfig.InfinityKey, 6, 0, null, "toggle");
            Void = new TechInfo("Unlimited Void", SukunaConfig.VoidKey, 200, 75, null, "");
            SixEyes = new TechInfo("Six Eyes", SukunaConfig.SixEyesKey, 1.5f, 0, null, "toggle");
            Gojo = new[] { Blue, Red, Blink, Purple, Infinity, Void, SixEyes };

            Dogs = new TechInfo("Divine Dogs", SukunaConfig.DogsKey, 30, 10, null, "");
            Nue = new TechInfo("Nue", SukunaConfig.NueKey, 25, 3.5f, null, "");
            ShadowStep = new TechInfo("Shadow Travel", SukunaConfig.ShadowStepKey, 15, 1, null, "");
            Elephant = new TechInfo("Max Elephant", SukunaConfig.ElephantKey, 60, 12, null, "");
            Toad = new TechInfo("Toad", SukunaConfig.ToadKey, 20, 4, null, "");
            Garden = new TechInfo("Chimera Shadow Garden", SukunaConfig.GardenKey, 150, 70, null, "");
            Mahoraga = new TechInfo("Mahoraga", SukunaConfig.MahoragaKey, 220, 120, null, "hold");
            Serpent = new TechInfo("Great Serpent", SukunaConfig.SerpentKey, 40, 8, null, "");
            Rabbits = new TechInfo("Rabbit Escape", SukunaConfig.RabbitKey, 25, 14, null, "");
            Deer = new TechInfo("Round Deer", SukunaConfig.DeerKey, 45, 20, null, "");
            Ox = new TechInfo("Piercing Ox", SukunaConfig.OxKey, 35, 7, null, "");
            Tiger = new TechInfo("Tiger Funeral", SukunaConfig.TigerKey, 45, 9, null, "");
            Megumi = new[] { Dogs, Nue, Serpent, Toad, Elephant, Rabbits, Deer, Ox, Tiger, Mahoraga, ShadowStep, Garden };
        }
    }
}
