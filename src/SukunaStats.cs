using UnityEngine;

namespace SukunaMod;

/// <summary>
/// Sukuna's numbers by finger count, like GojoStats and MegumiStats. The formulas are plain
/// choices that keep the code's limits: 100 energy at 1 finger pays every cost in TechInfo
/// (the highest is Shrine's 90) even with every unlock set to 1, and Shrine at the boss's level 8
/// reaches the 12 m he casts it from.
/// </summary>
internal static class SukunaStats
{
    /// <summary>100 at 1 finger, 10 more per finger: 290 at 20.</summary>
    internal static float MaxEnergy(int fingers) => 100f + 10f * (fingers - 1);

    /// <summary>Per second: 10 at 1 finger, half a point more per finger, times the configured multiplier.</summary>
    internal static float EnergyRegen(int fingers) => (10f + 0.5f * (fingers - 1)) * SukunaConfig.CursedEnergyRegenMultiplier.Value;

    /// <summary>11% at 1 finger, one point more per finger, doubled in Zone.</summary>
    internal static float BlackFlashChance(int fingers, bool inZone) => Mathf.Clamp01((0.1f + 0.01f * fingers) * (inZone ? 2f : 1f));

    /// <summary>10 m plus a quarter metre per finger: 12 m at 8, 15 m at 20.</summary>
    internal static float ShrineRadius(int fingers) => 10f + 0.25f * fingers;

    /// <summary>Damage multiplier: 1 at 1 finger, 5% more per finger, times the configured multiplier.</summary>
    internal static float Power(int fingers) => (1f + 0.05f * (fingers - 1)) * SukunaConfig.DamageMultiplier.Value;
}
