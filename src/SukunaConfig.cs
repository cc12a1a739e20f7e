/*
 * Declares and binds all of the mod's settings through BepInEx: technique keys for three
 * characters, boss spawn chances and health, Cursed Finger supply and price, balance switches,
 * finger counts that unlock each technique, the HUD toggle and test shortcuts. The static fields
 * stay null until Bind runs once with a ConfigFile, and the rest of the mod reads their Value
 * afterwards. Bind creates every entry first and then overwrites a few stored values that equal
 * fixed numbers, so those rewrites must stay below the entries they touch.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SukunaMod
{
    /// <summary>
    /// Holds settings only: every field is an entry, and reading any of them before Bind has been
    /// called dereferences null.
    /// </summary>
    internal static class SukunaConfig
    {
        /// <summary>
        /// One key entry per technique, grouped by character; the three groups reuse the same
        /// default keys (R, F, Digit4, C, H, X, Z).
        /// </summary>
        internal static ConfigEntry<Key> DismantleKey;
        internal static ConfigEntry<Key> CleaveKey;
        internal static ConfigEntry<Key> SpiderwebKey;
        internal static ConfigEntry<Key> FugaKey;
        internal static ConfigEntry<Key> RctKey;
        internal static ConfigEntry<Key> ShrineKey;
        internal static ConfigEntry<Key> WorldSlashKey;
        internal static ConfigEntry<Key> BlueKey;
        internal static ConfigEntry<Key> RedKey;
        internal static ConfigEntry<Key> BlinkKey;
        internal static ConfigEntry<Key> PurpleKey;
        internal static ConfigEntry<Key> InfinityKey;
        internal static ConfigEntry<Key> VoidKey;
        internal static ConfigEntry<Key> SixEyesKey;
        internal static ConfigEntry<Key> DogsKey;
        internal static ConfigEntry<Key> NueKey;
        internal static ConfigEntry<Key> ShadowStepKey;
        internal static ConfigEntry<Key> ElephantKey;
        internal static ConfigEntry<Key> ToadKey;
        internal static ConfigEntry<Key> GardenKey;
        internal static ConfigEntry<Key> MahoragaKey;
        internal static ConfigEntry<Key> SerpentKey;
        internal static ConfigEntry<Key> RabbitKey;
        internal static ConfigEntry<Key> DeerKey;
        internal static ConfigEntry<Key> OxKey;
        internal static ConfigEntry<Key> TigerKey;

        /// <summary>
        /// Boss and Cursed Finger settings; float chances are limited to 0..1 and health to
        /// 100..10000 by the ranges attached in Bind.
        /// </summary>
        internal static ConfigEntry<float> GojoSpawnChance;
        internal static ConfigEntry<int> GojoHealth;
        internal static ConfigEntry<float> SukunaSpawnChance;
        internal static ConfigEntry<int> SukunaHealth;
        internal static ConfigEntry<int> SukunaFingerDrop;
        internal static ConfigEntry<float> MegumiSpawnChance;
        internal static ConfigEntry<int> MegumiHealth;
        internal static ConfigEntry<int> MaxFingers;
        internal static ConfigEntry<float> ShopChance;
        internal static ConfigEntry<int> ShopPrice;
        internal static ConfigEntry<float> LevelSpawnChance;

        /// <summary>
        /// Global balance settings; the two multipliers accept 0.1 to 10, so a value of 1 leaves
        /// damage and regeneration unchanged.
        /// </summary>
        internal static ConfigEntry<float> DamageMultiplier;
        internal static ConfigEntry<float> CursedEnergyRegenMultiplier;
        internal static ConfigEntry<bool> FriendlyFire;
        internal static ConfigEntry<bool> DamageItems;
        internal static ConfigEntry<bool> CutDoors;

        /// <summary>
        /// Finger counts per Sukuna technique, each limited to 1..20 by one shared range object
        /// created in Bind.
        /// </summary>
        internal static ConfigEntry<int> DismantleUnlock;
        internal static ConfigEntry<int> CleaveUnlock;
        internal static ConfigEntry<int> RctUnlock;
        internal static ConfigEntry<int> SpiderwebUnlock;
        internal static ConfigEntry<int> FugaUnlock;
        internal static ConfigEntry<int> ShrineUnlock;
        internal static ConfigEntry<int> WorldSlashUnlock;

        /// <summary>
        /// Interface and testing switches; TestKeys defaults to off.
        /// </summary>
        internal static ConfigEntry<bool> ShowHud;
        internal static ConfigEntry<bool> TestKeys;

        /// <summary>
        /// Overwrites a float entry with newDefault only when its current value equals oldDefault.
        /// For example, ShopChance read as 0.6 becomes 0.05, while a value of 0.61 is kept.
        /// </summary>
        private static void Migrate(ConfigEntry<float> e, float oldDefault, float newDefault)
        {
            // Compares with a tolerance instead of ==, because a float parsed from the file may
            // differ from the literal in its last bits and an exact match could fail.
            if (Math.Abs(e.Value - oldDefault) < 0.0001f)
                e.Value = newDefault;
        }

        /// <summary>
        /// Must run before any field is read. Each cfg.Bind call returns the value stored in the
        /// file if one exists, or the given default otherwise. Where a range is attached, BepInEx
        /// clamps out-of-range values into it.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            DismantleKey = cfg.Bind("Keys", "Dismantle", Key.R, "Tap: fire a Dismantle slash. Hold: Dismantle barrage.");
            CleaveKey = cfg.Bind("Keys", "Cleave", Key.F, "Cleave the enemy in front of you. Damage adapts to the target's toughness. Can trigger Black Flash.");
            SpiderwebKey = cfg.Bind("Keys", "Spiderweb", Key.Digit4, "Dismantle: Spiderweb. Slash the ground around you in a web pattern.");
            // A stored Spiderweb key of G is replaced by Digit4, so G can't stay bound to
            // Spiderweb even when chosen in the file.
            if (SpiderwebKey.Value == Key.G)
                SpiderwebKey.Value = Key.Digit4;
            FugaKey = cfg.Bind("Keys", "Fuga", Key.C, "Hold to draw the flame arrow (\"Open\"), release to fire Fuga.");
            RctKey = cfg.Bind("Keys", "ReverseCursedTechnique", Key.H, "Hold to heal yourself with Reverse Cursed Technique.");
            ShrineKey = cfg.Bind("Keys", "MalevolentShrine", Key.X, "Domain Expansion: Malevolent Shrine.");
            WorldSlashKey = cfg.Bind("Keys", "WorldCuttingSlash", Key.Z, "Hold to chant, keep holding to unleash the World-Cutting Slash.");

            // Gojo keys sit in their own section but share defaults with the Sukuna keys, so
            // pressing R matches both DismantleKey and BlueKey unless one is rebound.
            BlueKey = cfg.Bind("Gojo Keys", "Blue", Key.R, "Blue (Lapse): an orb that pulls everything around it in and crushes it.");
            RedKey = cfg.Bind("Gojo Keys", "Red", Key.F, "Red (Reversal): a blast that throws everything in front of you away.");
            BlinkKey = cfg.Bind("Gojo Keys", "Blink", Key.Digit4, "Teleport to where you look.");
            PurpleKey = cfg.Bind("Gojo Keys", "HollowPurple", Key.C, "Hold to merge Blue and Red, release to fire Hollow Purple.");
            InfinityKey = cfg.Bind("Gojo Keys", "Infinity", Key.H, "Toggle Infinity: nothing can touch you while your cursed energy lasts.");
            VoidKey = cfg.Bind("Gojo Keys", "UnlimitedVoid", Key.X, "Domain Expansion: Unlimited Void.");
            SixEyesKey = cfg.Bind("Gojo Keys", "SixEyes", Key.Z, "Toggle the Six Eyes: see enemies through walls, techniques cost half.");

            // Megumi has four more techniques than the others, and these four use keys (V, Digit5,
            // Digit6, B, N) that no other group takes by default.
            DogsKey = cfg.Bind("Megumi Keys", "DivineDogs", Key.R, "Divine Dogs: two shadow wolves hunt down the nearest enemies.");
            NueKey = cfg.Bind("Megumi Keys", "Nue", Key.F, "Nue: a shadow bird swoops where you aim and strikes with lightning.");
            ShadowStepKey = cfg.Bind("Megumi Keys", "ShadowTravel", Key.Digit4, "Sink into your shadow and come out where you look.");
            ElephantKey = cfg.Bind("Megumi Keys", "MaxElephant", Key.C, "Max Elephant: drops a giant elephant where you aim, then floods the area in front of it.");
            ToadKey = cfg.Bind("Megumi Keys", "Toad", Key.H, "Toad: its tongue snatches the enemy you aim at and drags it to you.");
            GardenKey = cfg.Bind("Megumi Keys", "ChimeraShadowGarden", Key.X, "Domain Expansion: Chimera Shadow Garden.");
            MahoragaKey = cfg.Bind("Megumi Keys", "Mahoraga", Key.Z, "Hold to chant, keep holding to summon the Divine General Mahoraga.");
            SerpentKey = cfg.Bind("Megumi Keys", "GreatSerpent", Key.V, "Great Serpent: bursts out of the floor under the enemy you aim at and seizes it.");
            RabbitKey = cfg.Bind("Megumi Keys", "RabbitEscape", Key.Digit5, "Rabbit Escape: a flood of rabbits hides you; enemies around you lose track and you run faster.");
            DeerKey = cfg.Bind("Megumi Keys", "RoundDeer", Key.Digit6, "Round Deer: heals you and everyone standing near it.");
            OxKey = cfg.Bind("Megumi Keys", "PiercingOx", Key.B, "Piercing Ox: charges straight ahead, hitting harder the further it runs.");
            TigerKey = cfg.Bind("Megumi Keys", "TigerFuneral", Key.N, "Tiger Funeral: pounces on the enemy you aim at.");

            // Spawn chances are given as fractions from 0 to 1; the default 0.01 here is the
            // lowest of the three bosses.
            SukunaSpawnChance = cfg.Bind("Sukuna Enemy", "SpawnChance", 0.01f,
                new ConfigDescription("Chance that Ryomen Sukuna appears in a level (host setting). He hunts anyone he sees. At most one boss appears per level.",
                    new AcceptableValueRange<float>(0f, 1f)));
            SukunaHealth = cfg.Bind("Sukuna Enemy", "Health", 1400,
                new ConfigDescription("Sukuna's health (vanilla enemies have 10 to 600). He heals a quarter of it once with Reverse Cursed Technique (host setting).",
                    new AcceptableValueRange<int>(100, 10000)));
            // At least one finger is always dropped, because the range starts at 1.
            SukunaFingerDrop = cfg.Bind("Sukuna Enemy", "FingersDropped", 3,
                new ConfigDescription("How many Cursed Fingers Sukuna drops when he's beaten (host setting).",
                    new AcceptableValueRange<int>(1, 10)));

            MegumiSpawnChance = cfg.Bind("Megumi Enemy", "SpawnChance", 0.05f,
                new ConfigDescription("Chance that Megumi Fushiguro appears in a level (host setting). He leaves you alone unless you attack him.",
                    new AcceptableValueRange<float>(0f, 1f)));
            MegumiHealth = cfg.Bind("Megumi Enemy", "Health", 1000,
                new ConfigDescription("Megumi's health (vanilla enemies have 10 to 600) (host setting).",
                    new AcceptableValueRange<int>(100, 10000)));
            GojoSpawnChance = cfg.Bind("Gojo Enemy", "SpawnChance", 0.03f,
                new ConfigDescription("Chance that Satoru Gojo appears in a level (host setting). He leaves you alone unless you attack him.",
                    new AcceptableValueRange<float>(0f, 1f)));
            GojoHealth = cfg.Bind("Gojo Enemy", "Health", 1200,
                new ConfigDescription("Gojo's health (vanilla enemies have 10 to 600). Infinity halves damage he takes unless it's down (host setting).",
                    new AcceptableValueRange<int>(100, 10000)));

            // MaxFingers and every unlock share the upper bound of 20, so any unlock value fits
            // under the default cap. A lower MaxFingers, such as 10, leaves the default
            // WorldCuttingSlash unlock of 15 out of reach.
            MaxFingers = cfg.Bind("Cursed Finger", "MaxFingers", 20,
                new ConfigDescription("How many Cursed Fingers one player can consume. Every finger makes Sukuna stronger.",
                    new AcceptableValueRange<int>(1, 20)));
            ShopChance = cfg.Bind("Cursed Finger", "ShopChance", 0.05f,
                new ConfigDescription("Chance that a Cursed Finger is for sale in a shop visit (host setting).",
                    new AcceptableValueRange<float>(0f, 1f)));
            // The price is stored in thousands, so the default of 100 reads as about 100,000
            // according to the description.
            ShopPrice = cfg.Bind("Cursed Finger", "ShopPrice", 100,
                new ConfigDescription("Approximate shop price in thousands of dollars (host setting).",
                    new AcceptableValueRange<int>(1, 100)));
            LevelSpawnChance = cfg.Bind("Cursed Finger", "LevelSpawnChance", 0.1f,
                new ConfigDescription("Chance that a Cursed Finger is hidden somewhere in a level (host setting).",
                    new AcceptableValueRange<float>(0f, 1f)));

            DamageMultiplier = cfg.Bind("Balance", "DamageMultiplier", 1f,
                new ConfigDescription("Multiplies the damage of every technique.", new AcceptableValueRange<float>(0.1f, 10f)));
            CursedEnergyRegenMultiplier = cfg.Bind("Balance", "CursedEnergyRegenMultiplier", 1f,
                new ConfigDescription("Multiplies how fast cursed energy comes back.", new AcceptableValueRange<float>(0.1f, 10f)));
            FriendlyFire = cfg.Bind("Balance", "FriendlyFire", false, "Techniques can hurt other players.");
            // DamageItems and CutDoors default to true, unlike FriendlyFire, so techniques affect
            // props and doors unless turned off.
            DamageItems = cfg.Bind("Balance", "DamageItems", true,
                "Techniques damage what they hit: valuables lose value or break, items take damage, everything gets knocked around. Off: valuables are left alone and other props are only pushed (host setting).");
            CutDoors = cfg.Bind("Balance", "CutDoors", true,
                "Techniques damage doors: a few Dismantle slashes (or one big technique) break a door off its hinges (host setting).");

            // A single range instance serves all seven unlock entries; with the defaults, the
            // unlocks rise 1, 2, 3, 5, 7, 10, 15.
            var unlockRange = new AcceptableValueRange<int>(1, 20);
            DismantleUnlock = cfg.Bind("Unlocks", "Dismantle", 1, new ConfigDescription("Fingers eaten before Dismantle (and its barrage) can be used.", unlockRange));
            CleaveUnlock = cfg.Bind("Unlocks", "Cleave", 2, new ConfigDescription("Fingers needed for Cleave (and Black Flash).", unlockRange));
            RctUnlock = cfg.Bind("Unlocks", "ReverseCursedTechnique", 3, new ConfigDescription("Fingers needed for Reverse Cursed Technique.", unlockRange));
            SpiderwebUnlock = cfg.Bind("Unlocks", "Spiderweb", 5, new ConfigDescription("Fingers needed for Spiderweb.", unlockRange));
            FugaUnlock = cfg.Bind("Unlocks", "Fuga", 7, new ConfigDescription("Fingers needed for Fuga.", unlockRange));
            ShrineUnlock = cfg.Bind("Unlocks", "MalevolentShrine", 10, new ConfigDescription("Fingers needed for Domain Expansion: Malevolent Shrine.", unlockRange));
            // Setting every unlock to 1 makes all techniques available at the first finger, as the
            // description states.
            WorldSlashUnlock = cfg.Bind("Unlocks", "WorldCuttingSlash", 15, new ConfigDescription("Fingers needed for the World-Cutting Slash. Set everything to 1 to get the whole moveset from the first finger.", unlockRange));

            ShowHud = cfg.Bind("Interface", "ShowHud", true, "Show the cursed energy bar and technique list.");
            // These rewrites run after all four float entries are bound, since Migrate reads and
            // writes e.Value. Each call replaces one exact stored number with the current default,
            // for example a Sukuna chance of 0.08 becomes 0.01.
            Migrate(ShopChance, 0.6f, 0.05f);
            Migrate(SukunaSpawnChance, 0.08f, 0.01f);
            Migrate(GojoSpawnChance, 0.1f, 0.03f);
            Migrate(MegumiSpawnChance, 0.1f, 0.05f);
            // Same kind of rewrite for the int entry: an exact stored 10 becomes 100, and any
            // other price is kept.
            if (ShopPrice.Value == 10)
                ShopPrice.Value = 100;
            // Bound last, after the rewrites; it only adds an entry and changes no other value.
            TestKeys = cfg.Bind("Testing", "TestKeys", false,
                "Shortcuts for trying the mod out. F8 (host): eat a finger. F7 (host): spawn a Cursed Finger in front of you to hand to someone. " +
                "F6: refill cursed energy and reset cooldowns. F9 (host): spawn a boss in front of you (Gojo, Sukuna, Megumi in turn). F10 (host): become Gojo, then Megumi. " +
                "Leave off for normal games.");
        }
    }
}
