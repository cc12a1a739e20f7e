/*
 * BepInEx entry point. On load it binds config, prepares technique info and applies every Harmony
 * patch in the assembly. It then sets up networking, sound and the finger item, and creates one
 * hidden, persistent object that carries the three character controllers, the HUD, the panel and
 * the debug keys. PowerHud chooses which controller's HUD is currently shown.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SukunaMod;

[BepInPlugin(ModId, ModName, Version)]
[BepInDependency("REPOLib", "4.3.0")]
public class Plugin : BaseUnityPlugin
{
    public const string ModId = "com.ralreno.repo.sukuna", ModName = "JJK Cursed Techniques", Version = "1.2.5";
    internal static ManualLogSource Log;

    private void Awake()
    {
        Log = Logger;
        SukunaConfig.Bind(Config);
        TechInfo.Init();
        // A patch failure is only logged, so the rest of setup still runs without those patches.
        try { new Harmony(ModId).PatchAll(); }
        catch (System.Exception e) { Log.LogError("Harmony patches failed, fingers may not save or show in the shop: " + e); }

        SukunaNet.Init();
        Sfx.Init();
        FingerItem.TryRegister();
        var go = new GameObject("Sukuna Controller");
        // HideAndDontSave together with DontDestroyOnLoad keeps the controller object alive across
        // scene loads and out of the scene hierarchy.
        go.hideFlags = HideFlags.HideAndDontSave;
        DontDestroyOnLoad(go);
        go.AddComponent<SukunaController>();
        go.AddComponent<GojoController>();
        go.AddComponent<MegumiController>();
        go.AddComponent<Hud>();
        go.AddComponent<SukunaPanel>();
        go.AddComponent<DebugKeys>();
        Log.LogInfo($"{ModName} {Version} loaded. Sukuna, Gojo and Megumi await.");
    }
}

/// <summary>Whichever power HUD is up this frame, checked in the order Sukuna, Gojo, Megumi.</summary>
internal static class PowerHud
{
    /// <summary>
    /// Returns the first controller in order whose HudVisible is true, or null if none is visible.
    /// </summary>
    internal static IPowerHud Current => SukunaController.Instance != null && SukunaController.Instance.HudVisible ? SukunaController.Instance
        : GojoController.Instance != null && GojoController.Instance.HudVisible ? GojoController.Instance
        : MegumiController.Instance != null && MegumiController.Instance.HudVisible ? MegumiController.Instance
        : null;
}
