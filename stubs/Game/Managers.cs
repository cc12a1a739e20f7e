// Stand-in for R.E.P.O.'s run-wide managers: stats and save dictionaries, stat sync, shop pools, run and level state, game director, menus, input and audio.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The run's save data: per-player stat dictionaries, the known items and the items placed in the run.</summary>
public class StatsManager : MonoBehaviour
{
    public class UpgradeInfo
    {
        public string displayName;
    }

    public static StatsManager instance;

    /// <summary>The Resources folder of the item assets.</summary>
    public string folderPath = "ScriptableObjects/Items";
    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();
    /// <summary>Stat name, then player Steam id, then value.</summary>
    public Dictionary<string, Dictionary<string, int>> dictionaryOfDictionaries = new Dictionary<string, Dictionary<string, int>>();
    public Dictionary<string, int> stripTheseDictionaries = new Dictionary<string, int>();
    public Dictionary<string, UpgradeInfo> upgradesInfo = new Dictionary<string, UpgradeInfo>();
    /// <summary>Instance name to item name.</summary>
    public Dictionary<string, string> item = new Dictionary<string, string>();

    private void Awake() => instance = this;

    /// <summary>Loads the item assets from the items folder, then those REPOLib registered.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        foreach (Item i in Resources.LoadAll<Item>(folderPath))
        {
            if (i && !itemDictionary.ContainsKey(i.name))
            {
                itemDictionary.Add(i.name, i);
            }
        }
        foreach (Item i in REPOLib.Modules.Items.RegisteredItems)
        {
            if (i)
            {
                itemDictionary[i.name] = i;
            }
        }
    }

    public void ItemRemove(string instanceName)
    {
        if (!string.IsNullOrEmpty(instanceName))
        {
            item.Remove(instanceName);
        }
    }
}

/// <summary>Sends stat changes to every client; with one client it writes the StatsManager's dictionary.</summary>
public class PunManager : MonoBehaviour
{
    public static PunManager instance;

    private void Awake() => instance = this;

    public void UpdateStat(string dictionaryName, string key, int value)
    {
        if (StatsManager.instance && StatsManager.instance.dictionaryOfDictionaries.TryGetValue(dictionaryName, out var dict))
        {
            dict[key] = value;
        }
    }
}

public class ShopManager : MonoBehaviour
{
    public static ShopManager instance;

    public List<Item> potentialItems = new List<Item>();
    public List<Item> potentialItemConsumables = new List<Item>();
    public List<Item> potentialItemUpgrades = new List<Item>();
    public List<Item> potentialItemHealthPacks = new List<Item>();
    public Dictionary<SemiFunc.itemType, List<Item>> potentialSecretItems = new Dictionary<SemiFunc.itemType, List<Item>>();

    private void Awake() => instance = this;

    /// <summary>Refills the shop's pools from the StatsManager's items, each by its type. Disabled items stay out.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetAllItemsFromStatsManager()
    {
        potentialItems.Clear();
        potentialItemConsumables.Clear();
        potentialItemUpgrades.Clear();
        potentialItemHealthPacks.Clear();
        potentialSecretItems.Clear();
        if (!StatsManager.instance)
        {
            return;
        }
        foreach (Item i in StatsManager.instance.itemDictionary.Values)
        {
            if (!i || i.disabled)
            {
                continue;
            }
            switch (i.itemType)
            {
                case SemiFunc.itemType.item_upgrade:
                case SemiFunc.itemType.player_upgrade:
                    potentialItemUpgrades.Add(i);
                    break;
                case SemiFunc.itemType.healthPack:
                    potentialItemHealthPacks.Add(i);
                    break;
                case SemiFunc.itemType.power_crystal:
                case SemiFunc.itemType.grenade:
                case SemiFunc.itemType.mine:
                    potentialItemConsumables.Add(i);
                    break;
                default:
                    potentialItems.Add(i);
                    break;
            }
        }
    }
}

public class Level : ScriptableObject
{
}

/// <summary>Which level the run is in: one of levels, or the shop, arena or lobby.</summary>
public class RunManager : MonoBehaviour
{
    public static RunManager instance;

    public Level levelCurrent;
    public List<Level> levels = new List<Level>();
    public Level levelShop, levelArena, levelLobby;

    public bool levelIsShop => levelCurrent && levelCurrent == levelShop;

    private void Awake() => instance = this;
}

/// <summary>The level being played. The host builds the level; when the generator starts, the level points placed so far become its path points and the level counts as generated.</summary>
public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;

    public bool Generated;
    public List<LevelPoint> LevelPathPoints = new List<LevelPoint>();

    private void Awake() => Instance = this;

    private void Start()
    {
        if (LevelPathPoints.Count == 0)
        {
            LevelPathPoints.AddRange(FindObjectsOfType<LevelPoint>());
        }
        Generated = true;
    }
}

public class LevelPoint : MonoBehaviour
{
    public bool Truck;
    public bool inStartRoom;
    public RoomVolume Room;
}

public class RoomVolume : MonoBehaviour
{
    public bool Truck;
    public bool Extraction;
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;

    /// <summary>Camera.main when the host hasn't set one.</summary>
    public Camera MainCamera;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
    public CameraShake CameraShake;
    public CameraShake CameraImpact;

    private void Awake() => instance = this;

    private void Update()
    {
        if (!MainCamera)
        {
            MainCamera = Camera.main;
        }
    }
}

/// <summary>A camera shake: the strongest one asked for, weaker with the camera's distance from its source, lasting its time.</summary>
public class CameraShake : MonoBehaviour
{
    public float Strength;
    public float Timer;

    public void ShakeDistance(float strength, float distanceMin, float distanceMax, Vector3 position, float time)
    {
        Camera cam = GameDirector.instance ? GameDirector.instance.MainCamera : null;
        Vector3 from = cam ? cam.transform.position : PlayerAvatar.instance ? PlayerAvatar.instance.transform.position : position;
        float falloff = Mathf.Clamp01((Vector3.Distance(from, position) - distanceMin) / Mathf.Max(0.01f, distanceMax - distanceMin));
        Strength = Mathf.Max(Strength, strength * (1f - falloff));
        Timer = Mathf.Max(Timer, time);
    }

    private void Update()
    {
        if ((Timer -= Time.deltaTime) <= 0f)
        {
            Timer = 0f;
            Strength = 0f;
        }
    }
}

public class MenuPage : MonoBehaviour
{
}

public class MenuManager : MonoBehaviour
{
    public static MenuManager instance;

    /// <summary>The open menu page, if any.</summary>
    public MenuPage currentMenuPage;
    /// <summary>Whether a text field (chat, a name) has the keyboard.</summary>
    public bool textInputActive;

    private void Awake() => instance = this;
}

public class InputManager : MonoBehaviour
{
    public static InputManager instance;

    public float disableMovementTimer;
    public float disableAimingTimer;

    private void Awake() => instance = this;

    public void DisableMovement(float time = 0.1f) => disableMovementTimer = Mathf.Max(disableMovementTimer, time);

    public void DisableAiming(float time = 0.1f) => disableAimingTimer = Mathf.Max(disableAimingTimer, time);

    private void Update()
    {
        disableMovementTimer = Mathf.Max(0f, disableMovementTimer - Time.deltaTime);
        disableAimingTimer = Mathf.Max(0f, disableAimingTimer - Time.deltaTime);
    }
}

/// <summary>The UI image the game renders the world into.</summary>
public class RenderTextureMain : MonoBehaviour
{
    public static RenderTextureMain instance;

    public RenderTexture renderTexture;

    private void Awake() => instance = this;
}

public class AudioManager : MonoBehaviour
{
    public enum AudioType { Default, LowFalloff = 2 }

    public static AudioManager instance;

    private void Awake() => instance = this;
}
