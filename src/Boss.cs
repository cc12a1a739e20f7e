/*
 * Builds custom boss enemies by copying the game's Robe enemy prefab, stripping its Robe
 * behaviours and visuals, attaching a given AI and model component, and registering the copy as a
 * networked prefab with its own EnemySetup. Bosses holds three BossDef entries and forwards
 * registration to each of them. Each BossDef tries to register at most once every three seconds
 * until it succeeds or gives up. Spawn only works on the host, and only after Setup has been
 * filled in. Spawn chances come from per-boss config values.
 */
using System;
using System.Collections.Generic;
using REPOLib.Modules;
using UnityEngine;

namespace SukunaMod
{
    /// <summary>A named spirit that can appear in any run.</summary>
    internal sealed class BossDef
    {
        internal readonly string PrefabName;
        internal readonly string Name;
        /// <summary>
        /// Read at build time, so the config value in effect at registration becomes the prefab's
        /// health.
        /// </summary>
        private readonly Func<int> health;
        private readonly Type ai;
        private readonly Type model;

        internal EnemySetup Setup;
        /// <summary>
        /// Once done is true, TryRegister never tries again, whether or not Setup was set.
        /// </summary>
        private bool done;
        private float nextAttempt;
        private int attempts;

        internal BossDef(string prefabName, string name, Func<int> health, Type ai, Type model)
        {
            PrefabName = prefabName;
            Name = name;
            this.health = health;
            this.ai = ai;
            this.model = model;
        }

        /// <summary>
        /// Waits until the EnemyDirector and RunManager exist, then tries at most every 3 s of
        /// unscaled time. A false result, meaning the Robe was not found yet, keeps retrying with
        /// no limit. attempts counts every try, including false ones, so an exception on the third
        /// or a later try ends the retries.
        /// </summary>
        internal void TryRegister()
        {
            if (done || Time.unscaledTime < nextAttempt || !EnemyDirector.instance || !RunManager.instance)
            {
                return;
            }
            nextAttempt = Time.unscaledTime + 3f;
            attempts++;
            try
            {
                done = Build();
                // done can be true with Setup still null when REPOLib refused the prefab, so
                // success is logged only for a real setup.
                if (done && Setup)
                {
                    Plugin.Log.LogInfo(Name + " registered.");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Building the " + Name + " enemy failed: " + e);
                done = attempts >= 3;
            }
        }

        /// <summary>
        /// Searches the three difficulty lists in order for a setup named "Enemy - Robe" that has
        /// at least one spawn object, and returns the first one found. It returns null when none is
        /// found, which makes Build return false.
        /// </summary>
        private static EnemySetup FindRobe()
        {
            EnemyDirector director = EnemyDirector.instance;
            List<EnemySetup>[] levels = { director.enemiesDifficulty1, director.enemiesDifficulty2, director.enemiesDifficulty3 };
            foreach (List<EnemySetup> level in levels)
            {
                if (level == null)
                {
                    continue;
                }
                foreach (EnemySetup setup in level)
                {
                    if (!setup || setup.name != "Enemy - Robe")
                    {
                        continue;
                    }
                    if (setup.spawnObjects != null && setup.spawnObjects.Count > 0)
                    {
                        return setup;
                    }
                }
            }
            return null;
        }

        /// <summary>The Robe is an object that already works under photon — clearing its costume components off a copy
        /// and wearing a limb animation is a far safer skeleton to ride on than a brand-new networked enemy.</summary>
        private bool Build()
        {
            EnemySetup robe = FindRobe();
            if (!robe)
            {
                return false;
            }
            GameObject source = robe.spawnObjects[0].Prefab;
            if (!source)
            {
                return false;
            }

            // The copy sits under ItemFactory.Holder and takes the boss's prefab name before it is
            // registered.
            GameObject root = UnityEngine.Object.Instantiate(source, ItemFactory.Holder);
            root.name = PrefabName;

            // DestroyImmediate removes the components at once, so the lookups further down in this
            // method no longer see them.
            foreach (EnemyRobe c in root.GetComponentsInChildren<EnemyRobe>(true))
            {
                UnityEngine.Object.DestroyImmediate(c);
            }
            foreach (EnemyRobeAnim c in root.GetComponentsInChildren<EnemyRobeAnim>(true))
            {
                UnityEngine.Object.DestroyImmediate(c);
            }
            // The persistent Robe part loses its component and its whole object is switched off.
            foreach (EnemyRobePersistent c in root.GetComponentsInChildren<EnemyRobePersistent>(true))
            {
                GameObject off = c.gameObject;
                UnityEngine.Object.DestroyImmediate(c);
                off.SetActive(false);
            }
            foreach (Animator a in root.GetComponentsInChildren<Animator>(true))
            {
                UnityEngine.Object.DestroyImmediate(a);
            }

            Enemy enemy = root.GetComponentInChildren<Enemy>(true);
            EnemyParent parent = root.GetComponent<EnemyParent>();
            EnemyHealth health = root.GetComponentInChildren<EnemyHealth>(true);
            // A missing core component throws, which counts toward TryRegister's three-try limit.
            if (!enemy || !parent || !health)
            {
                throw new InvalidOperationException("Robe prefab is missing Enemy/EnemyParent/EnemyHealth");
            }

            // The Robe's Visual is a cloak mesh — hide it, keep the transform for the model.
            Transform visual = null;
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == "Visual")
                {
                    visual = t;
                    break;
                }
            }
            if (!visual)
            {
                throw new InvalidOperationException("Robe prefab has no Visual");
            }
            // The cloak stays in the hierarchy but draws nothing, gives no light and deals no
            // hurt-collider damage.
            foreach (Renderer r in visual.GetComponentsInChildren<Renderer>(true))
            {
                r.enabled = false;
            }
            foreach (Light l in visual.GetComponentsInChildren<Light>(true))
            {
                l.enabled = false;
            }
            foreach (HurtCollider h in visual.GetComponentsInChildren<HurtCollider>(true))
            {
                h.gameObject.SetActive(false);
            }

            parent.enemyName = Name;
            parent.enemyNameLocalized = null;
            parent.difficulty = EnemyParent.Difficulty.Difficulty3;
            // Spawned for 600–900 s, then despawned for 60–90 s before it can return.
            parent.SpawnedTimeMin = 600f;
            parent.SpawnedTimeMax = 900f;
            parent.DespawnedTimeMin = 60f;
            parent.DespawnedTimeMax = 90f;

            health.health = this.health();
            health.spawnValuable = true;
            enemy.Type = EnemyType.VeryHeavy;
            enemy.SightingStinger = false;
            enemy.EnemyNearMusic = false;

            // The AI goes on the Enemy object and the model on Visual; BossAI.Start later finds
            // the model by searching its parent's children.
            enemy.gameObject.AddComponent(ai);
            visual.gameObject.AddComponent(model);

            EnemySetup setup = ScriptableObject.CreateInstance<EnemySetup>();
            setup.name = PrefabName;
            setup.status = EnemySetup.Status.Active;
            setup.rarityPreset = robe.rarityPreset;
            setup.hideFlags = HideFlags.DontUnloadUnusedAsset;

            // If REPOLib returns null, Build still reports true, so retries stop, but Setup stays
            // null and Spawn refuses.
            PrefabRef net = NetworkPrefabs.RegisterNetworkPrefab("Enemies/" + PrefabName, root);
            if (net == null)
            {
                Plugin.Log.LogError("REPOLib refused the " + Name + " enemy prefab.");
                return true;
            }
            Utilities.FixAudioMixerGroups(root);
            setup.spawnObjects = new List<PrefabRef> { net };
            Setup = setup;
            return true;
        }

        internal bool Spawn(Vector3 position)
        {
            if (!Setup || !SemiFunc.IsMasterClientOrSingleplayer())
            {
                return false;
            }
            // Faces a random yaw; success means at least one spawned object came back.
            var spawned = Enemies.SpawnEnemy(Setup, position, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f), false);
            return spawned != null && spawned.Count > 0;
        }
    }

    internal static class Bosses
    {
        internal static readonly BossDef Gojo = new BossDef("Enemy - Gojo", "Satoru Gojo",
            () => SukunaConfig.GojoHealth.Value, typeof(GojoEnemyAI), typeof(GojoModel));
        internal static readonly BossDef Sukuna = new BossDef("Enemy - Sukuna", "Ryomen Sukuna",
            () => SukunaConfig.SukunaHealth.Value, typeof(SukunaEnemyAI), typeof(SukunaModel));
        internal static readonly BossDef Megumi = new BossDef("Enemy - Megumi", "Megumi Fushiguro",
            () => SukunaConfig.MegumiHealth.Value, typeof(MegumiEnemyAI), typeof(MegumiModel));

        internal static readonly BossDef[] All = { Gojo, Sukuna, Megumi };

        /// <summary>
        /// Any entry that is neither Gojo nor Sukuna uses the Megumi chance.
        /// </summary>
        internal static float SpawnChance(BossDef b) =>
            b == Gojo ? SukunaConfig.GojoSpawnChance.Value
            : b == Sukuna ? SukunaConfig.SukunaSpawnChance.Value
            : SukunaConfig.MegumiSpawnChance.Value;

        /// <summary>
        /// Safe to call every frame, since each entry throttles and finishes on its own.
        /// </summary>
        internal static void TryRegister()
        {
            foreach (BossDef b in All)
            {
                b.TryRegister();
            }
        }
    }
}
