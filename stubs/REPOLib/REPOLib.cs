// Stand-in for REPOLib 4: registers items, enemies and network prefabs with the game stand-in, spawns them, and carries networked events.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace REPOLib.Modules
{
    public static class NetworkPrefabs
    {
        public static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();

        /// <summary>Kept by id and put in Resources under it. An id held by a live prefab is refused (null).</summary>
        public static PrefabRef RegisterNetworkPrefab(string prefabId, GameObject prefab)
        {
            if (string.IsNullOrEmpty(prefabId) || !prefab || Prefabs.TryGetValue(prefabId, out GameObject held) && held && held != prefab)
            {
                return null;
            }
            Prefabs[prefabId] = prefab;
            Resources.Register(prefabId, prefab);
            return new PrefabRef { ResourcePath = prefabId };
        }
    }

    public static class Items
    {
        public static readonly List<Item> RegisteredItems = new List<Item>();

        /// <summary>Registers the item's prefab as "Items/&lt;item name&gt;" and hands the Item to the StatsManager. Null when refused.</summary>
        public static PrefabRef RegisterItem(ItemAttributes itemAttributes)
        {
            Item item = itemAttributes ? itemAttributes.item : null;
            if (!item || RegisteredItems.Exists(i => i && i != item && i.name == item.name))
            {
                return null;
            }
            PrefabRef prefab = NetworkPrefabs.RegisterNetworkPrefab("Items/" + item.name, itemAttributes.gameObject);
            if (prefab == null)
            {
                return null;
            }
            item.prefab = prefab;
            RegisteredItems.Remove(item);
            RegisteredItems.Add(item);
            if (StatsManager.instance)
            {
                StatsManager.instance.itemDictionary[item.name] = item;
            }
            return prefab;
        }

        /// <summary>Host only, like REPOLib: a live copy of the item's prefab in the world.</summary>
        public static GameObject SpawnItem(Item item, Vector3 position, Quaternion rotation)
        {
            GameObject prefab = item && item.prefab != null && item.prefab.IsValid() ? item.prefab.Prefab : null;
            if (!prefab || !SemiFunc.IsMasterClientOrSingleplayer())
            {
                return null;
            }
            GameObject go = UnityEngine.Object.Instantiate(prefab, position, rotation);
            go.SetActive(true);
            return go;
        }
    }

    public static class Enemies
    {
        /// <summary>
        /// Host only. Each spawn object of the setup is copied into the world and added to the director's spawned list. It
        /// spawns at once (its OnSpawn event fires at the end of the next frame), or with spawnDespawned it waits out its
        /// despawn time first, as the director's own enemies do.
        /// </summary>
        public static List<EnemyParent> SpawnEnemy(EnemySetup enemySetup, Vector3 position, Quaternion rotation, bool spawnDespawned = true)
        {
            var spawned = new List<EnemyParent>();
            if (!enemySetup || enemySetup.spawnObjects == null || !EnemyDirector.instance || !SemiFunc.IsMasterClientOrSingleplayer())
            {
                return spawned;
            }
            foreach (PrefabRef r in enemySetup.spawnObjects)
            {
                GameObject prefab = r != null && r.IsValid() ? r.Prefab : null;
                if (!prefab)
                {
                    continue;
                }
                GameObject go = UnityEngine.Object.Instantiate(prefab, position, rotation);
                go.SetActive(true);
                EnemyParent parent = go.GetComponent<EnemyParent>();
                if (!parent)
                {
                    UnityEngine.Object.Destroy(go);
                    continue;
                }
                EnemyDirector.instance.enemiesSpawned.Add(parent);
                if (spawnDespawned)
                {
                    parent.Despawn();
                }
                else
                {
                    parent.Spawn();
                }
                spawned.Add(parent);
            }
            return spawned;
        }
    }

    public static class Utilities
    {
        /// <summary>The game routes sounds through its mixer groups; there is no mixer here, so this only checks its argument.</summary>
        public static void FixAudioMixerGroups(GameObject gameObject)
        {
            if (!gameObject)
            {
                throw new ArgumentNullException(nameof(gameObject));
            }
        }
    }

    public static class NetworkingEvents
    {
        public static readonly RaiseEventOptions RaiseOthers = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
    }

    public class NetworkedEvent
    {
        /// <summary>What left this client in a room, oldest first: nobody else is in this process to receive it.</summary>
        public static readonly List<(NetworkedEvent Event, object Content, RaiseEventOptions Options)> Sent =
            new List<(NetworkedEvent, object, RaiseEventOptions)>();
        private static byte nextCode = 1;

        public string Name { get; }
        public byte EventCode { get; }
        public Action<EventData> EventAction { get; }

        public NetworkedEvent(string name, Action<EventData> action)
        {
            Name = name;
            EventAction = action;
            EventCode = nextCode++;
        }

        /// <summary>Single-player sends nothing. In a room it goes out, and comes back at once when this client is among the receivers.</summary>
        public void RaiseEvent(object content, RaiseEventOptions options, SendOptions sendOptions)
        {
            if (!PhotonNetwork.InRoom)
            {
                return;
            }
            Sent.Add((this, content, options));
            if (options.Receivers == ReceiverGroup.All || options.Receivers == ReceiverGroup.MasterClient && PhotonNetwork.IsMasterClient)
            {
                // The one local client is actor 1.
                EventAction?.Invoke(new EventData { Code = EventCode, Sender = 1, CustomData = content });
            }
        }
    }
}
