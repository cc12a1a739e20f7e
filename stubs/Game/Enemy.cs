// Stand-in for R.E.P.O.'s enemy classes: the parent that spawns and despawns, the enemy with health, stun, freeze, vision and nav agent, the director and setups.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

public enum EnemyState { Spawn = 1, Roaming, Stunned, Despawn }

public enum EnemyType { Heavy = 3, VeryHeavy }

public class LocalizedAsset : ScriptableObject
{
}

public class RarityPreset : ScriptableObject
{
}

public class EnemySetup : ScriptableObject
{
    public enum Status { Active = 1 }

    public Status status = Status.Active;
    public RarityPreset rarityPreset;
    public List<PrefabRef> spawnObjects = new List<PrefabRef>();
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;

    public List<EnemySetup> enemiesDifficulty1 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty2 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty3 = new List<EnemySetup>();
    /// <summary>Every enemy placed in the level, spawned or waiting out its despawn time.</summary>
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();

    private void Awake() => instance = this;
}

/// <summary>
/// The root of an enemy prefab. The Enemy's parent object (the "Enable" object) is switched on while spawned and off while
/// despawned; a despawned enemy comes back when DespawnedTimer runs out.
/// </summary>
public class EnemyParent : MonoBehaviour
{
    public enum Difficulty { Difficulty3 = 2 }

    public string enemyName;
    public LocalizedAsset enemyNameLocalized;
    public Difficulty difficulty;
    public float SpawnedTimeMin, SpawnedTimeMax;
    public float DespawnedTimeMin, DespawnedTimeMax;
    public float DespawnedTimer;
    public bool Spawned;
    public Enemy Enemy;
    public GameObject EnableObject;
    /// <summary>Updates left before OnSpawn fires, so the enemy's behaviours have started and hooked it; -1 when none is due.</summary>
    private int spawnEventWait = -1;

    private void Awake()
    {
        Enemy = GetComponentInChildren<Enemy>(true);
        EnableObject = Enemy && Enemy.transform.parent != transform ? Enemy.transform.parent.gameObject : null;
    }

    public void Spawn()
    {
        Spawned = true;
        DespawnedTimer = 0f;
        spawnEventWait = 1;
        if (EnableObject)
        {
            EnableObject.SetActive(true);
        }
        if (Enemy)
        {
            Enemy.CurrentState = EnemyState.Spawn;
            if (Enemy.Health)
            {
                Enemy.Health.healthCurrent = Enemy.Health.health;
                Enemy.Health.dead = false;
            }
        }
    }

    public void Despawn()
    {
        Spawned = false;
        spawnEventWait = -1;
        DespawnedTimer = Random.Range(DespawnedTimeMin, DespawnedTimeMax);
        if (Enemy)
        {
            Enemy.CurrentState = EnemyState.Despawn;
        }
        if (EnableObject)
        {
            EnableObject.SetActive(false);
        }
    }

    private void Update()
    {
        if (!Spawned)
        {
            if ((DespawnedTimer -= Time.deltaTime) <= 0f)
            {
                Spawn();
            }
            return;
        }
        if (spawnEventWait >= 0 && spawnEventWait-- == 0 && Enemy && Enemy.StateSpawn)
        {
            Enemy.StateSpawn.OnSpawn.Invoke();
        }
    }
}

/// <summary>The enemy itself. Its parts are found when it wakes, each copy finding its own.</summary>
public class Enemy : MonoBehaviour
{
    public EnemyParent EnemyParent;
    public EnemyHealth Health;
    public EnemyRigidbody Rigidbody;
    public EnemyStateSpawn StateSpawn;
    public EnemyStateStunned StateStunned;
    public EnemyVision Vision;
    public EnemyNavMeshAgent NavMeshAgent;
    public bool HasHealth, HasRigidbody, HasStateSpawn, HasStateStunned, HasVision;
    /// <summary>The child named "Center".</summary>
    public Transform CenterTransform;
    public EnemyState CurrentState;
    public EnemyType Type;
    public bool SightingStinger = true;
    public bool EnemyNearMusic = true;
    public float FreezeTimer;

    private void Awake()
    {
        EnemyParent = GetComponentInParent<EnemyParent>();
        HasHealth = Health = GetComponent<EnemyHealth>();
        HasStateSpawn = StateSpawn = GetComponent<EnemyStateSpawn>();
        HasStateStunned = StateStunned = GetComponent<EnemyStateStunned>();
        HasVision = Vision = GetComponent<EnemyVision>();
        NavMeshAgent = GetComponent<EnemyNavMeshAgent>();
        HasRigidbody = Rigidbody = (EnemyParent ? EnemyParent.transform : transform).GetComponentInChildren<EnemyRigidbody>(true);
        foreach (Transform t in GetComponentsInChildren<Transform>(true))
        {
            if (t.name == "Center")
            {
                CenterTransform = t;
            }
        }
    }

    public bool IsStunned() => StateStunned && StateStunned.stunTimer > 0f;

    /// <summary>A frozen enemy doesn't move.</summary>
    public void Freeze(float time) => FreezeTimer = Mathf.Max(FreezeTimer, time);

    public void EnemyTeleported(Vector3 teleportPosition)
    {
        transform.position = teleportPosition;
        if (Rigidbody)
        {
            Rigidbody.Follow();
        }
    }

    private void Update()
    {
        FreezeTimer = Mathf.Max(0f, FreezeTimer - Time.deltaTime);
        if (IsStunned())
        {
            CurrentState = EnemyState.Stunned;
        }
        else if (CurrentState == EnemyState.Stunned || CurrentState == EnemyState.Spawn)
        {
            CurrentState = EnemyState.Roaming;
        }
    }
}

public class EnemyHealth : MonoBehaviour
{
    public int health = 100;
    public int healthCurrent;
    public bool dead;
    /// <summary>Whether dying drops a valuable.</summary>
    public bool spawnValuable = true;
    public UnityEvent onHurt = new UnityEvent();
    public UnityEvent onObjectHurt = new UnityEvent();
    public UnityEvent onDeath = new UnityEvent();
    /// <summary>Who threw the object that last hurt this enemy.</summary>
    public PlayerAvatar onObjectHurtPlayer;
    private float damageResistance, damageResistanceTimer;
    private Enemy enemy;

    private void Awake()
    {
        enemy = GetComponent<Enemy>();
        healthCurrent = health;
    }

    /// <summary>Takes the damage (less any resistance); at 0 the enemy dies, drops its valuable and despawns.</summary>
    public void Hurt(int damage, Vector3 hurtDirection)
    {
        if (dead)
        {
            return;
        }
        if (damageResistanceTimer > 0f)
        {
            damage = Mathf.RoundToInt(damage * (1f - damageResistance));
        }
        if (damage <= 0)
        {
            return;
        }
        healthCurrent -= damage;
        onHurt.Invoke();
        if (healthCurrent > 0)
        {
            return;
        }
        healthCurrent = 0;
        dead = true;
        onDeath.Invoke();
        if (spawnValuable)
        {
            var orb = new GameObject("Enemy Valuable");
            orb.transform.position = enemy && enemy.CenterTransform ? enemy.CenterTransform.position : transform.position;
            orb.AddComponent<Rigidbody>();
            orb.AddComponent<PhysGrabObject>();
            orb.AddComponent<ValuableObject>().dollarValueCurrent = 1000f;
        }
        if (enemy && enemy.EnemyParent && enemy.EnemyParent.Spawned)
        {
            enemy.EnemyParent.Despawn();
        }
    }

    public void Heal(int healAmount)
    {
        if (!dead && healAmount > 0)
        {
            healthCurrent = Mathf.Min(health, healthCurrent + healAmount);
        }
    }

    /// <summary>For the time given, damage taken is cut by the fraction value (0.5 halves it).</summary>
    public void OverrideDamageResistance(float value, float time)
    {
        damageResistance = value;
        damageResistanceTimer = time;
    }

    private void Update() => damageResistanceTimer -= Time.deltaTime;
}

/// <summary>The enemy's physical body, carrying its Visual. It follows the Enemy; when a push on its Rigidbody has moved it along the floor, the Enemy moves with it.</summary>
public class EnemyRigidbody : MonoBehaviour
{
    public Rigidbody rb;
    public UnityEvent onGrabbed = new UnityEvent();
    public PlayerAvatar onGrabbedPlayerAvatar;
    private Enemy enemy;
    private Vector3 offset, followed;

    private void Awake()
    {
        rb = GetComponent<Rigidbody>();
        EnemyParent parent = GetComponentInParent<EnemyParent>();
        enemy = parent ? parent.GetComponentInChildren<Enemy>(true) : null;
        offset = enemy ? transform.position - enemy.transform.position : Vector3.zero;
        followed = transform.position;
    }

    internal void Follow()
    {
        if (enemy)
        {
            transform.SetPositionAndRotation(enemy.transform.position + offset, enemy.transform.rotation);
        }
        followed = transform.position;
    }

    private void LateUpdate()
    {
        Vector3 pushed = transform.position - followed;
        pushed.y = 0f;
        if (enemy)
        {
            enemy.transform.position += pushed;
        }
        Follow();
    }
}

public class EnemyVision : MonoBehaviour
{
    public UnityEvent onVisionTriggered = new UnityEvent();
    public PlayerAvatar onVisionTriggeredPlayer;
    public float VisionDistance = 12f;
    /// <summary>Cosine of the half-angle of the view cone (60 degrees).</summary>
    public float VisionDot = 0.5f;
    private Enemy enemy;
    private float checkTimer;

    private void Awake()
    {
        enemy = GetComponent<Enemy>();
    }

    /// <summary>Four times a second: each living player within range, inside the view cone and not behind a wall is seen.</summary>
    private void Update()
    {
        if ((checkTimer -= Time.deltaTime) > 0f || !enemy || !enemy.EnemyParent || !enemy.EnemyParent.Spawned)
        {
            return;
        }
        checkTimer = 0.25f;
        Vector3 eye = enemy.CenterTransform ? enemy.CenterTransform.position : transform.position + Vector3.up;
        foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
        {
            if (!p || p.deadSet || p.isDisabled)
            {
                continue;
            }
            Vector3 target = p.transform.position + Vector3.up;
            Vector3 to = target - eye;
            if (to.magnitude > VisionDistance || Vector3.Dot(transform.forward, to.normalized) < VisionDot
                || Physics.Linecast(eye, target, LayerMask.GetMask("Default", "StaticGrabObject"), QueryTriggerInteraction.Ignore))
            {
                continue;
            }
            onVisionTriggeredPlayer = p;
            onVisionTriggered.Invoke();
        }
    }
}

public class EnemyStateSpawn : MonoBehaviour
{
    public UnityEvent OnSpawn = new UnityEvent();
}

public class EnemyStateStunned : MonoBehaviour
{
    public float stunTimer;

    public void Set(float time) => stunTimer = Mathf.Max(stunTimer, time);

    private void Update() => stunTimer = Mathf.Max(0f, stunTimer - Time.deltaTime);
}

/// <summary>Walks the enemy straight toward its destination (the level's floor is flat), unless stopped, frozen or stunned.</summary>
public class EnemyNavMeshAgent : MonoBehaviour
{
    public float DefaultSpeed = 2.5f;
    public Vector3 Destination;
    public Vector3 AgentVelocity;
    private bool hasDestination;
    private float overrideSpeed, overrideTimer, stopTimer;
    private Enemy enemy;

    private void Awake() => enemy = GetComponent<Enemy>();

    public void OverrideAgent(float speed, float acceleration, float time)
    {
        overrideSpeed = speed;
        overrideTimer = time;
    }

    public void SetDestination(Vector3 position)
    {
        Destination = position;
        hasDestination = true;
    }

    public void Stop(float time)
    {
        stopTimer = time;
        AgentVelocity = Vector3.zero;
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        overrideTimer -= dt;
        stopTimer -= dt;
        AgentVelocity = Vector3.zero;
        if (!hasDestination || stopTimer > 0f || dt <= 0f || enemy && (enemy.FreezeTimer > 0f || enemy.IsStunned()))
        {
            return;
        }
        Vector3 to = Destination - transform.position;
        float step = Mathf.Min((overrideTimer > 0f ? overrideSpeed : DefaultSpeed) * dt, to.magnitude);
        if (step > 0.0001f)
        {
            AgentVelocity = to.normalized * (step / dt);
            transform.position += to.normalized * step;
        }
    }
}

/// <summary>The Robe's own AI, animation and persistent parts: nothing the plug-in keeps.</summary>
public class EnemyRobe : MonoBehaviour
{
}

public class EnemyRobeAnim : MonoBehaviour
{
}

public class EnemyRobePersistent : MonoBehaviour
{
}
