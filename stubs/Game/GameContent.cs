// Stand-in for what the running game holds before a level: its managers, and the content the plug-in looks up by name (the Robe enemy, the small health pack, the explosion effect).
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public static class GameContent
{
    /// <summary>Hidden, inactive holder of the prefab templates, like prefab assets: nothing in it wakes or updates.</summary>
    public static GameObject Prefabs;
    public static GameObject Managers;
    public static EnemySetup Robe;
    public static Item HealthPackSmall;

    /// <summary>Makes the managers and content. Does nothing while they still exist.</summary>
    public static void Install()
    {
        if (Prefabs)
        {
            return;
        }
        Prefabs = new GameObject("Game Prefabs") { hideFlags = HideFlags.HideAndDontSave };
        Prefabs.SetActive(false);
        Object.DontDestroyOnLoad(Prefabs);

        Managers = new GameObject("Game Managers");
        Object.DontDestroyOnLoad(Managers);
        var run = Managers.AddComponent<RunManager>();
        var stats = Managers.AddComponent<StatsManager>();
        Managers.AddComponent<PunManager>();
        Managers.AddComponent<ShopManager>();
        var director = Managers.AddComponent<EnemyDirector>();
        Managers.AddComponent<AudioManager>();
        Managers.AddComponent<MenuManager>();
        Managers.AddComponent<InputManager>();
        var game = Managers.AddComponent<GameDirector>();
        game.CameraShake = Child("Camera Shake", Managers).AddComponent<CameraShake>();
        game.CameraImpact = Child("Camera Impact", Managers).AddComponent<CameraShake>();

        run.levels = new List<Level> { Asset<Level>("Level - Manor"), Asset<Level>("Level - Wizard"), Asset<Level>("Level - Arctic") };
        run.levelShop = Asset<Level>("Level - Shop");
        run.levelArena = Asset<Level>("Level - Arena");
        run.levelLobby = Asset<Level>("Level - Lobby");

        Robe = Asset<EnemySetup>("Enemy - Robe");
        Robe.rarityPreset = Asset<RarityPreset>("Rarity - Robe");
        Robe.spawnObjects.Add(new PrefabRef { ResourcePath = "Enemies/Enemy - Robe" });
        Resources.Register("Enemies/Enemy - Robe", RobePrefab());
        director.enemiesDifficulty3.Add(Robe);

        HealthPackSmall = Asset<Item>("Item Health Pack Small");
        HealthPackSmall.itemName = "Small Health Pack";
        HealthPackSmall.itemType = SemiFunc.itemType.healthPack;
        HealthPackSmall.status = Item.Status.Spawnable;
        HealthPackSmall.maxAmountInShop = 10;
        HealthPackSmall.value = Asset<Value>("Value - Health Pack Small");
        HealthPackSmall.value.valueMin = 1000f;
        HealthPackSmall.value.valueMax = 1500f;
        HealthPackSmall.prefab = new PrefabRef { ResourcePath = "Items/Item Health Pack Small" };
        Resources.Register(HealthPackSmall.prefab.ResourcePath, HealthPackPrefab());
        Resources.Register(stats.folderPath + "/" + HealthPackSmall.name, HealthPackSmall);
        stats.itemDictionary[HealthPackSmall.name] = HealthPackSmall;

        Resources.Register("Effects/Part Prefab Explosion", ExplosionPrefab());
    }

    /// <summary>
    /// Enemy - Robe [EnemyParent] / Enable / Controller [Enemy, EnemyHealth, spawn, stun, vision, nav agent, EnemyRobe, PhotonView] with a
    /// "Center" child; Enable / Rigidbody [EnemyRigidbody, Rigidbody, capsule] / Visual [EnemyRobeAnim, Animator, renderer, light, an
    /// inactive hurt collider]; Enable / Robe Persistent [EnemyRobePersistent].
    /// </summary>
    private static GameObject RobePrefab()
    {
        GameObject root = Child("Enemy - Robe", Prefabs);
        var parent = root.AddComponent<EnemyParent>();
        parent.enemyName = "Robe";
        parent.difficulty = EnemyParent.Difficulty.Difficulty3;
        parent.SpawnedTimeMin = 300f;
        parent.SpawnedTimeMax = 420f;
        parent.DespawnedTimeMin = 60f;
        parent.DespawnedTimeMax = 120f;
        GameObject enable = Child("Enable", root);

        GameObject controller = Child("Controller", enable);
        controller.AddComponent<PhotonView>();
        controller.AddComponent<Enemy>().Type = EnemyType.Heavy;
        controller.AddComponent<EnemyHealth>().health = 200;
        controller.AddComponent<EnemyStateSpawn>();
        controller.AddComponent<EnemyStateStunned>();
        controller.AddComponent<EnemyVision>();
        controller.AddComponent<EnemyNavMeshAgent>();
        controller.AddComponent<EnemyRobe>();
        Child("Center", controller).transform.localPosition = new Vector3(0f, 1.2f, 0f);

        GameObject body = Child("Rigidbody", enable);
        body.layer = LayerMask.NameToLayer("Enemy");
        body.transform.localPosition = new Vector3(0f, 1.2f, 0f);
        body.AddComponent<Rigidbody>();
        var capsule = body.AddComponent<CapsuleCollider>();
        capsule.height = 2.4f;
        capsule.radius = 0.5f;
        body.AddComponent<EnemyRigidbody>();

        GameObject visual = Child("Visual", body);
        visual.transform.localPosition = new Vector3(0f, -1.2f, 0f);
        visual.AddComponent<Animator>();
        visual.AddComponent<EnemyRobeAnim>();
        AddRenderer(Child("Cloak", visual), "Robe Cloak");
        var light = Child("Eye Light", visual).AddComponent<Light>();
        light.type = LightType.Point;
        light.color = new Color(1f, 0.1f, 0.1f);
        light.range = 3f;
        GameObject hurt = Child("Hurt Collider", visual);
        hurt.AddComponent<BoxCollider>().isTrigger = true;
        hurt.AddComponent<HurtCollider>().enemyDamage = 0;
        hurt.SetActive(false);

        GameObject persistent = Child("Robe Persistent", enable);
        persistent.AddComponent<EnemyRobePersistent>();
        AddRenderer(persistent, "Robe Persistent");
        return root;
    }

    /// <summary>Item Health Pack Small [ItemAttributes, ItemToggle, ItemHealthPack, PhysGrabObject, Rigidbody, PhotonView] / Mesh [sphere renderer and collider].</summary>
    private static GameObject HealthPackPrefab()
    {
        GameObject pack = Child("Item Health Pack Small", Prefabs);
        pack.layer = LayerMask.NameToLayer("PhysGrabObject");
        pack.AddComponent<PhotonView>();
        pack.AddComponent<Rigidbody>();
        pack.AddComponent<PhysGrabObject>();
        pack.AddComponent<ItemAttributes>().item = HealthPackSmall;
        pack.AddComponent<ItemToggle>();
        pack.AddComponent<ItemHealthPack>().healAmount = 25;
        GameObject mesh = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        mesh.name = "Mesh";
        mesh.layer = pack.layer;
        mesh.transform.SetParent(pack.transform, false);
        mesh.transform.localScale = new Vector3(0.3f, 0.2f, 0.3f);
        AddRenderer(mesh, "Health Pack");
        return pack;
    }

    /// <summary>Part Prefab Explosion [ParticlePrefabExplosion] / Particle Fire, Particle Smoke [ParticleSystem], Light, Hurt Collider.</summary>
    private static GameObject ExplosionPrefab()
    {
        GameObject boom = Child("Part Prefab Explosion", Prefabs);
        var fire = Child("Particle Fire", boom).AddComponent<ParticleSystem>();
        var fireRenderer = fire.GetComponent<ParticleSystemRenderer>();
        (fireRenderer ? fireRenderer : fire.gameObject.AddComponent<ParticleSystemRenderer>()).sharedMaterial = NewMaterial("Legacy Shaders/Particles/Additive", "Explosion Fire");
        var smoke = Child("Particle Smoke", boom).AddComponent<ParticleSystem>();
        Child("Light", boom).AddComponent<Light>().color = new Color(1f, 0.6f, 0.2f);
        GameObject hurt = Child("Hurt Collider", boom);
        hurt.AddComponent<SphereCollider>().isTrigger = true;
        var hurtCollider = hurt.AddComponent<HurtCollider>();
        hurtCollider.enemyLogic = true;
        hurtCollider.enemyDamage = 100;
        var explosion = boom.AddComponent<ParticlePrefabExplosion>();
        explosion.particleFire = fire;
        explosion.particleSmoke = smoke;
        explosion.HurtCollider = hurtCollider;
        return boom;
    }

    private static GameObject Child(string name, GameObject parent)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    private static T Asset<T>(string name) where T : ScriptableObject
    {
        var asset = ScriptableObject.CreateInstance<T>();
        asset.name = name;
        return asset;
    }

    private static void AddRenderer(GameObject go, string materialName)
    {
        if (!go.GetComponent<MeshFilter>())
        {
            go.AddComponent<MeshFilter>();
        }
        var renderer = go.GetComponent<MeshRenderer>();
        (renderer ? renderer : go.AddComponent<MeshRenderer>()).sharedMaterial = NewMaterial("Standard", materialName);
    }

    private static Material NewMaterial(string shader, string name)
    {
        Shader found = Shader.Find(shader);
        return found != null ? new Material(found) { name = name } : null;
    }
}
