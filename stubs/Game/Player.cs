// Stand-in for R.E.P.O.'s player classes (PlayerAvatar, PlayerHealth, PlayerController, PlayerTumble): health, death, speed and tumble state.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

/// <summary>One player. The first avatar made is the local one (instance). Put its PhotonView on before it.</summary>
public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;

    public string steamID;
    public string playerName;
    public PhotonView photonView;
    public PlayerHealth playerHealth;
    public PlayerTumble tumble;
    public bool deadSet;
    public bool isDisabled;

    private void Awake()
    {
        if (!instance)
        {
            instance = this;
        }
        photonView = GetComponent<PhotonView>();
        if (!playerHealth)
        {
            playerHealth = GetComponent<PlayerHealth>();
        }
        if (!tumble)
        {
            tumble = GetComponentInChildren<PlayerTumble>(true);
        }
        if (GameDirector.instance && !GameDirector.instance.PlayerList.Contains(this))
        {
            GameDirector.instance.PlayerList.Add(this);
        }
    }

    private void Start()
    {
        if (!photonView)
        {
            photonView = GetComponent<PhotonView>();
        }
        // The save keys players by Steam id; a player made without one is keyed by its view.
        if (string.IsNullOrEmpty(steamID) && photonView)
        {
            steamID = "player" + photonView.ViewID;
        }
    }

    private void OnDestroy()
    {
        if (GameDirector.instance)
        {
            GameDirector.instance.PlayerList.Remove(this);
        }
    }
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;
    public int maxHealth = 100;
    private PlayerAvatar avatar;

    private void Awake()
    {
        avatar = GetComponent<PlayerAvatar>();
        if (avatar)
        {
            avatar.playerHealth = this;
        }
    }

    /// <summary>Lowers health; at 0 the player is dead. Saving grace and the enemy index only feed the game's death screen, which isn't here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int damage, bool savingGrace, int enemyIndex = -1, bool hurtByHost = false)
    {
        if (damage <= 0 || health <= 0 || avatar && avatar.deadSet)
        {
            return;
        }
        health = Mathf.Max(0, health - damage);
        if (health == 0 && avatar)
        {
            avatar.deadSet = true;
        }
    }

    public void Heal(int healAmount, bool effect = true)
    {
        if (healAmount <= 0 || health <= 0 || avatar && avatar.deadSet)
        {
            return;
        }
        health = Mathf.Min(maxHealth, health + healAmount);
    }
}

/// <summary>The local player's body, with its input and speed overrides. Keep it on the avatar's object: moving it moves the avatar.</summary>
public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;

    public Rigidbody rb;
    public float InputDisableTimer;
    public float SpeedMultiplier = 1f;
    private float overrideSpeedTimer;

    private void Awake()
    {
        instance = this;
        rb = GetComponent<Rigidbody>();
    }

    public void OverrideSpeed(float speedMulti, float time = 0.1f, float fovOverride = -1f)
    {
        SpeedMultiplier = speedMulti;
        overrideSpeedTimer = time;
    }

    private void Update()
    {
        InputDisableTimer = Mathf.Max(0f, InputDisableTimer - Time.deltaTime);
        if (overrideSpeedTimer > 0f && (overrideSpeedTimer -= Time.deltaTime) <= 0f)
        {
            SpeedMultiplier = 1f;
        }
    }
}

public class PlayerTumble : MonoBehaviour
{
    public bool isTumbling;
    public float tumbleOverrideTimer;

    private void Awake()
    {
        PlayerAvatar avatar = GetComponentInParent<PlayerAvatar>();
        if (avatar)
        {
            avatar.tumble = this;
        }
    }

    public void TumbleRequest(bool isTumbling, bool playerInput) => this.isTumbling = isTumbling;

    public void TumbleOverrideTime(float time) => tumbleOverrideTimer = time;

    /// <summary>A tumbling player is thrown by the force (a velocity change of the body's Rigidbody).</summary>
    public void TumbleForce(Vector3 force)
    {
        Rigidbody rb = GetComponentInParent<Rigidbody>();
        if (isTumbling && rb)
        {
            rb.AddForce(force, ForceMode.VelocityChange);
        }
    }

    private void Update()
    {
        if (tumbleOverrideTimer > 0f && (tumbleOverrideTimer -= Time.deltaTime) <= 0f)
        {
            isTumbling = false;
        }
    }
}
