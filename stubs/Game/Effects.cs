// Stand-in for R.E.P.O.'s Sound, HurtCollider and explosion effect: sounds are recorded, not heard; hurt volumes hold their settings.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A sound the game plays at a point, with its clips and mix settings.</summary>
public class Sound
{
    /// <summary>Every play, oldest first: the clip picked, where, and at what volume.</summary>
    public static readonly List<(AudioClip Clip, Vector3 Position, float Volume)> Played = new List<(AudioClip, Vector3, float)>();

    public AudioClip[] Sounds;
    public AudioManager.AudioType Type;
    public float Volume = 0.5f, VolumeRandom = 0.1f;
    public float Pitch = 1f, PitchRandom = 0.1f;
    public float SpatialBlend = 1f, Doppler = 1f, ReverbMix = 1f, FalloffMultiplier = 1f;

    /// <summary>Picks one of the clips and plays it once at the position.</summary>
    public AudioSource Play(Vector3 position, float volumeMultiplier = 1f, float falloffMultiplier = 1f, float offscreenVolumeMultiplier = 1f, float offscreenFalloffMultiplier = 1f)
    {
        if (Sounds == null || Sounds.Length == 0)
        {
            return null;
        }
        AudioClip clip = Sounds[Random.Range(0, Sounds.Length)];
        Played.Add((clip, position, (Volume + Random.Range(-VolumeRandom, VolumeRandom)) * volumeMultiplier));
        return null;
    }
}

/// <summary>A volume that hurts players and, with enemyLogic, enemies.</summary>
public class HurtCollider : MonoBehaviour
{
    public Collider Collider;
    public bool enemyLogic;
    public int enemyDamage;
    public float enemyDamageCooldown = 0.25f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEnable()
    {
        if (!Collider)
        {
            Collider = GetComponent<Collider>();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDisable()
    {
    }
}

/// <summary>The game's explosion: fire and smoke particles, a light and a hurt volume; gone after a few seconds.</summary>
public class ParticlePrefabExplosion : MonoBehaviour
{
    public float explosionSize = 1f;
    public int explosionDamage = 50;
    public int explosionDamageEnemy = 100;
    public bool onlyParticleEffect;
    public ParticleSystem particleFire;
    public ParticleSystem particleSmoke;
    public HurtCollider HurtCollider;
    public Gradient lightColorOverTime;

    private void Start() => Destroy(gameObject, 3f);
}
