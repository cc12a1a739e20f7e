using UnityEngine;

namespace SukunaMod;

/// <summary>What the HUD rail and the controls menu read from the power the local player holds.</summary>
internal interface IPowerHud
{
    bool HudVisible { get; }
    /// <summary>May hold rich-text tags; the HUD strips them.</summary>
    string CountText { get; }
    Texture Icon { get; }
    Color Accent { get; }
    float Energy { get; }
    float MaxEnergy { get; }
    /// <summary>Never null; empty when there is nothing to tag.</summary>
    string EnergyTag { get; }
    bool EnergyPulse { get; }
    TechInfo[] Techs { get; }
    int UnlockLevel { get; }
    bool IsActive(TechInfo t);
    /// <summary>Seconds left, never below 0.</summary>
    float Cooldown(TechInfo t);
    float CostOf(TechInfo t);
}
