// The host's part, and no more: starts the plug-in as BepInEx does, builds a small level as the game does,
// runs frames at 1/60 s and carries out typed commands the way a player's keys and the game would.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx;
using Photon.Pun;
using SukunaMod;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Example;

public static class Host
{
    public const float Frame = 1f / 60f;
    public static Plugin Plugin;
    public static PlayerAvatar Player;
    private static int levelIndex = -1;

    /// <summary>
    /// Starts the game once: the plug-in first (BepInEx loads it as the game boots), then the game's own
    /// managers and content, then the first level. A client joins a room that someone else hosts.
    /// </summary>
    public static void Start(string configDirectory, bool client = false)
    {
        PhotonNetwork.InRoom = client;
        PhotonNetwork.IsMasterClient = !client;
        BaseUnityPlugin.ConfigDirectory = configDirectory;
        Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        UnityEngine.Object.DontDestroyOnLoad(Plugin);
        GameContent.Install();
        EngineLoop.Step(Frame);
        NewLevel();
    }

    /// <summary>
    /// Loads the next level as the game does: the old scene goes, and a floor, a back wall, level points,
    /// the local player with a camera at their eyes and three ordinary enemies in front of them come.
    /// </summary>
    public static void NewLevel(Level level = null)
    {
        EngineLoop.LoadScene();
        var run = RunManager.instance;
        run.levelCurrent = level ? level : run.levels[++levelIndex % run.levels.Count];
        EnemyDirector.instance.enemiesSpawned.Clear();

        Solid("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(200f, 1f, 200f));
        Solid("Back Wall", new Vector3(0f, 4f, 30f), new Vector3(60f, 8f, 1f));
        var room = new GameObject("Room").AddComponent<RoomVolume>();
        var truck = new GameObject("Truck").AddComponent<RoomVolume>();
        truck.Truck = true;
        Point(new Vector3(0f, 0f, -2f), truck);
        foreach (var at in new[] { new Vector3(-8f, 0f, 8f), new Vector3(8f, 0f, 8f), new Vector3(-8f, 0f, 20f), new Vector3(8f, 0f, 20f) })
        {
            Point(at, room);
        }

        var body = new GameObject("Player");
        body.AddComponent<PhotonView>();
        body.AddComponent<Rigidbody>().isKinematic = true;
        body.AddComponent<CapsuleCollider>();
        body.layer = LayerMask.NameToLayer("Player");
        Player = body.AddComponent<PlayerAvatar>();
        PlayerAvatar.instance = Player;
        Player.steamID = "76561198000000001";
        Player.playerName = "You";
        body.AddComponent<PlayerHealth>();
        body.AddComponent<PlayerTumble>();
        body.AddComponent<PlayerController>();
        var eyes = new GameObject("Main Camera") { tag = "MainCamera" };
        eyes.transform.SetParent(body.transform, false);
        eyes.transform.localPosition = new Vector3(0f, 1.5f, 0f);
        GameDirector.instance.MainCamera = eyes.AddComponent<Camera>();

        // The host of the room spawns the enemies; a client sees them as the host made them.
        bool master = PhotonNetwork.IsMasterClient;
        PhotonNetwork.IsMasterClient = true;
        foreach (var at in new[] { new Vector3(0f, 0f, 6f), new Vector3(-3f, 0f, 10f), new Vector3(3f, 0f, 14f) })
        {
            REPOLib.Modules.Enemies.SpawnEnemy(GameContent.Robe, at, Quaternion.Euler(0f, 180f, 0f), false);
        }
        PhotonNetwork.IsMasterClient = master;
        new GameObject("Level Generator").AddComponent<LevelGenerator>();
        EngineLoop.Step(Frame);
    }

    private static void Solid(string name, Vector3 at, Vector3 size)
    {
        var go = new GameObject(name);
        go.transform.position = at;
        go.AddComponent<BoxCollider>().size = size;
    }

    private static void Point(Vector3 at, RoomVolume room)
    {
        var point = new GameObject("Level Point").AddComponent<LevelPoint>();
        point.transform.position = at;
        point.Room = room;
        point.Truck = room.Truck;
    }

    public static void Wait(float seconds) => EngineLoop.Run(seconds, Frame);

    /// <summary>Holds the key for the given time of frames (at least one), then lets it go.</summary>
    public static void Hold(Key key, float seconds)
    {
        Keyboard.current.Press(key);
        EngineLoop.Run(Math.Max(seconds, Frame), Frame);
        Keyboard.current.Release(key);
        EngineLoop.Step(Frame);
    }

    /// <summary>The game's use key: toggles the item nearest the player, as their own.</summary>
    public static ItemAttributes Use()
    {
        var item = Items().OrderBy(i => Vector3.Distance(i.transform.position, Player.transform.position)).FirstOrDefault();
        if (item)
        {
            var toggle = item.GetComponent<ItemToggle>();
            toggle.ToggleItem(!toggle.toggleState, Player.photonView.ViewID);
            EngineLoop.Step(Frame);
        }
        return item;
    }

    public static IEnumerable<ItemAttributes> Items() =>
        UnityEngine.Object.FindObjectsOfType<ItemAttributes>().Where(i => i.gameObject.activeInHierarchy);

    public static IEnumerable<EnemyParent> Enemies() => EnemyDirector.instance.enemiesSpawned.Where(e => e);

    /// <summary>Carries out one typed command and returns the answer; null for quit.</summary>
    public static string Do(string line)
    {
        var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
        {
            return "";
        }
        float Number(int i, float otherwise) => words.Length > i ? float.Parse(words[i], CultureInfo.InvariantCulture) : otherwise;
        switch (words[0].ToLowerInvariant())
        {
            case "key" when words.Length > 1:
                Hold(ParseKey(words[1]), Frame);
                return $"{words[1]} pressed";
            case "hold" when words.Length > 1:
                Hold(ParseKey(words[1]), Number(2, 1f));
                return $"{words[1]} held {Number(2, 1f):0.##} s";
            case "press" when words.Length > 1:
                // the key stays down through the commands after, until released
                Keyboard.current.Press(ParseKey(words[1]));
                EngineLoop.Step(Frame);
                return $"{words[1]} down";
            case "release" when words.Length > 1:
                Keyboard.current.Release(ParseKey(words[1]));
                EngineLoop.Step(Frame);
                return $"{words[1]} released";
            case "walk":
                // the game's movement keys: the player walks forward (negative: back) along where they face
                Player.transform.position += Player.transform.forward * Number(1, 1f);
                EngineLoop.Step(Frame);
                return $"at {Player.transform.position}";
            case "wait":
                Wait(Number(1, 1f));
                return $"waited {Number(1, 1f):0.##} s";
            case "use":
                // an eaten item is gone by now (a Unity null), its asset is not
                var used = Use();
                return used is null ? "no item to use" : "used " + used.item.itemName;
            case "look":
                // yaw turns the player, pitch (down positive) tilts the eyes
                Player.transform.rotation = Quaternion.Euler(0f, Number(1, 0f), 0f);
                GameDirector.instance.MainCamera.transform.localRotation = Quaternion.Euler(Number(2, 0f), 0f, 0f);
                return $"looking at yaw {Number(1, 0f):0.#}, pitch {Number(2, 0f):0.#}";
            case "hurt":
                // the game hurting the player, as an enemy's blow does
                Player.playerHealth.Hurt((int)Number(1, 10f), true, -1, false);
                EngineLoop.Step(Frame);
                return $"health {Player.playerHealth.health}";
            case "menu":
                var menu = MenuManager.instance;
                menu.currentMenuPage = menu.currentMenuPage ? null : new GameObject("Menu Page").AddComponent<MenuPage>();
                EngineLoop.Step(Frame);
                return menu.currentMenuPage ? "menu open" : "menu closed";
            case "level":
                NewLevel();
                return "level " + RunManager.instance.levelCurrent.name;
            case "shop":
                // the game loads the shop level and stocks it
                NewLevel(RunManager.instance.levelShop);
                ShopManager.instance.GetAllItemsFromStatsManager();
                return Shop();
            case "status":
                return Status();
            case "quit":
                return null;
        }
        return "commands: key K | hold K seconds | press K | release K | walk metres | wait seconds | use | look yaw pitch | hurt N | menu | level | shop | status | quit";
    }

    /// <summary>Unity's key names, with digits as typed ("4" is Digit4).</summary>
    public static Key ParseKey(string name) =>
        Enum.Parse<Key>(name.Length == 1 && char.IsDigit(name[0]) ? "Digit" + name : name, true);

    public static string Shop()
    {
        var shop = ShopManager.instance;
        string Names(List<Item> items) => string.Join(", ", items.Select(i => $"{i.itemName} ({i.value.valueMin:0}-{i.value.valueMax:0})"));
        return $"shop items: {Names(shop.potentialItems)}\nshop health packs: {Names(shop.potentialItemHealthPacks)}";
    }

    public static string Status()
    {
        var s = new StringBuilder();
        var me = Player;
        var power = Powers.IsGojo(me) ? "Gojo" : Powers.IsMegumi(me) ? "Megumi" : Powers.IsSukuna(me) ? "Sukuna" : "none";
        s.Append($"player {me.playerName}: health {me.playerHealth.health}/{me.playerHealth.maxHealth} at {me.transform.position}, power {power}, fingers {Fingers.Get(me)}");
        var hud = PowerHud.Current;
        if (hud != null)
        {
            s.Append($", energy {hud.Energy:0}/{hud.MaxEnergy:0} {hud.EnergyTag}".TrimEnd() + $", icon {(hud.Icon ? hud.Icon.name : "none")}");
        }
        if (PlayerController.instance && PlayerController.instance.SpeedMultiplier != 1f)
        {
            s.Append($", speed x{PlayerController.instance.SpeedMultiplier:0.##}");
        }
        s.AppendLine($"\nlevel {RunManager.instance.levelCurrent.name}");
        foreach (var e in Enemies())
        {
            var health = e.Enemy.Health;
            s.AppendLine($"enemy {e.enemyName}: health {health.healthCurrent}/{health.health}{(health.dead ? " dead" : "")}"
                + $"{(e.Enemy.IsStunned() ? " stunned" : "")}{(e.Enemy.FreezeTimer > 0f ? " frozen" : "")}{(e.Spawned ? "" : " despawned")} at {e.Enemy.CenterTransform.position}");
        }
        foreach (var summon in Summon.Active)
        {
            s.AppendLine($"shikigami {summon.name} at {summon.Center}");
        }
        foreach (var item in Items())
        {
            s.AppendLine($"item {item.item.itemName} at {item.transform.position}{(item.icon ? ", with its icon" : ", no icon")}");
        }
        // The HUD draws each text with an outline: the same text several times over.
        string last = null;
        foreach (var text in GUI.Drawn.Where(t => !string.IsNullOrWhiteSpace(t)))
        {
            if (text != last)
            {
                s.AppendLine("hud: " + text);
            }
            last = text;
        }
        return s.ToString().TrimEnd();
    }
}
