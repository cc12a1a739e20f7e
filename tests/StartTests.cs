/*
 * Checks the plugin's start-up: its log lines, the Harmony patches owned by Plugin.ModId and the
 * config file it writes. The second test runs the Example.dll program twice as a child process
 * with its own config folder and edits the written file in between. Run sends each command through
 * standard input and returns everything the program printed.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using SukunaMod;

public class StartTests
{
    [Fact]
    public void StartLoadsThePlugInPatchesTheGameAndRegistersItemsAndBosses()
    {
        Game.Fresh();
        var log = string.Join("\n", ManualLogSource.Lines);
        Assert.Contains("JJK Cursed Techniques 1.2.5 loaded. Sukuna, Gojo and Megumi await.", log);
        foreach (var name in new[] { "Cursed Finger", "Gojo's Blindfold", "Ten Shadows Talisman", "Satoru Gojo", "Ryomen Sukuna", "Megumi Fushiguro" })
        {
            Assert.Contains(name + " registered.", log);
        }
        // Only methods patched under the mod's ID are listed; they are sorted ordinally below so
        // the comparison does not depend on Harmony's order.
        var patched = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.ModId)).Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
        Assert.Equal(new[] { "HurtCollider.OnDisable", "HurtCollider.OnEnable", "PlayerHealth.Hurt", "ShopManager.GetAllItemsFromStatsManager", "StatsManager.Start" },
            patched.OrderBy(n => n, System.StringComparer.Ordinal));
        var cfg = File.ReadAllText(Path.Combine(Game.ConfigDirectory, Plugin.ModId + ".cfg"));
        Assert.Contains("[Keys]", cfg);
        Assert.Contains("Dismantle = R", cfg);
        // The expected text uses a bare "\n" line break between the default-value note and the
        // entry.
        Assert.Contains("# Default value: false\nTestKeys = false", cfg);
    }

    /// <summary>The example run as a player runs it: the file it writes, edited, rules the next start.</summary>
    [Fact]
    public void AnEditedConfigTakesEffectOnTheNextStart()
    {
        var dir = Path.Combine(Game.ConfigDirectory, "edited");
        var file = Path.Combine(dir, Plugin.ModId + ".cfg");
        // A run that only quits writes the default config file to edit.
        Run(dir, "quit");
        var cfg = File.ReadAllText(file).Replace("Dismantle = R", "Dismantle = T").Replace("Spiderweb = Digit4", "Spiderweb = G")
            .Replace("TestKeys = false", "TestKeys = true");
        File.WriteAllText(file, cfg);

        // Splitting on "waited" puts the first status after the R press in output[1] and the
        // second status after the T press in output[2].
        var output = Run(dir, "key F8", "key R", "wait 1", "status", "key T", "wait 1", "status", "quit").Split("waited");
        // The Spiderweb edit does not last; after the second run the file reads Digit4 again.
        Assert.Contains("Spiderweb = Digit4", File.ReadAllText(file));
        // R no longer casts; T does: one slash, one hurt enemy
        Assert.DoesNotContain("health 164/200", output[1]);
        Assert.Contains("health 164/200", output[2]);
    }

    private static string Run(string configDirectory, params string[] commands)
    {
        var start = new ProcessStartInfo("dotnet", $"Example.dll --config \"{configDirectory}\"")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = System.AppContext.BaseDirectory
        };
        using var process = Process.Start(start);
        foreach (var command in commands)
        {
            process.StandardInput.WriteLine(command);
        }
        // Output is read to the end before waiting for exit, so a full output pipe cannot stall
        // the child.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }
}
