/*
 * Checks the HUD by reading the texts and textures that GUI records after key presses, host
 * commands and waits. The constructor resets the game, enables the test keys and waits 5.1 s so
 * that notices from earlier tests have expired. Each text is read once per frame through Drawn(),
 * and colored textures are matched through Drew().
 */
using System;
using System.Linq;
using Example;
using Photon.Pun;
using SukunaMod;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>What the HUD and the controls menu draw for a player with the test keys on, and the test keys.</summary>
public class HudTests
{
    public HudTests()
    {
        Game.Fresh();
        SukunaConfig.TestKeys.Value = true;
        // what earlier tests put on screen has gone
        Host.Wait(5.1f);
    }

    /// <summary>The texts of the last frame, once each: every text is drawn five times (the outline).</summary>
    private static string[] Drawn() => GUI.Drawn.Where((_, i) => i % 5 == 4).ToArray();

    /// <summary>
    /// Only r, g and b are compared, so a color drawn at any alpha still matches.
    /// </summary>
    private static bool Drew(Color c) => GUI.DrawnTextures.Any(d => d.color.r == c.r && d.color.g == c.g && d.color.b == c.b);

    [Fact]
    public void RailShowsThePowersTechniquesKeysLocksSweepAndEnergyAndMessagesExpireOnTime()
    {
        // Before anything is granted, nothing at all is drawn.
        Assert.Empty(GUI.Drawn);
        Assert.Empty(GUI.DrawnTextures);

        Game.Key(Key.F8);
        // Locked techniques show their unlock finger count, 2, 3, 5, 7, 10 or 15, where an
        // unlocked one shows its key; Dismantle shows R.
        Assert.Equal(new[] { "1 / 20", "100", "R", "Dismantle", "2", "Cleave", "3", "Reverse Cursed Technique", "5", "Spiderweb",
            "7", "Fuga", "10", "Malevolent Shrine", "15", "World-Cutting Slash",
            "RYOMEN SUKUNA HAS AWAKENED", "Finger 1 / 20   -   Unlocked: Dismantle [R]" }, Drawn());
        Assert.Contains(GUI.DrawnTextures, d => d.image == FingerItem.IconTexture);
        // The dark red flash appears at the grant and is gone 0.8 s later.
        var flash = new Color(0.5f, 0f, 0.02f);
        Assert.True(Drew(flash));
        Host.Wait(0.8f);
        Assert.False(Drew(flash));
        // The awakening banner lasts between 4.8 and 5.0 s.
        Host.Wait(4f);
        Assert.Contains("RYOMEN SUKUNA HAS AWAKENED", Drawn());
        Host.Wait(0.2f);
        Assert.DoesNotContain("RYOMEN SUKUNA HAS AWAKENED", Drawn());

        // Cleave's 2 s cooldown: a red sweep over its badge, half of the badge's 24 px after 1 s
        Game.Key(Key.F8);
        Game.Key(Key.F);
        Host.Wait(1f);
        var sweep = Assert.Single(GUI.DrawnTextures, d => d.color.r == 0.75f && d.color.g == 0.04f);
        Assert.InRange(sweep.rect.height, 11f, 12.5f);
        var sukuna = SukunaController.Instance;
        // The energy bar is 5 px tall and 190 px wide when full, scaled by Energy / MaxEnergy.
        Assert.Contains(GUI.DrawnTextures, d => d.rect.height == 5f && Math.Abs(d.rect.width - 190f * sukuna.Energy / sukuna.MaxEnergy) < 0.01f);
        Host.Wait(1.1f);
        Assert.DoesNotContain(GUI.DrawnTextures, d => d.color.r == 0.75f && d.color.g == 0.04f);

        // F10 alternates between Gojo and Megumi, so a second press is needed when the first gave
        // Megumi. H then shows the Infinity status under the GOJO header.
        Game.Key(Key.F10);
        if (!Powers.IsGojo(Game.Me)) Game.Key(Key.F10);
        Game.Key(Key.H);
        Assert.Equal("GOJO", Drawn()[0]);
        Assert.StartsWith("INFINITY  ", Drawn()[1]);
        // without the rail the chant and its bar still show
        Game.Key(Key.F10);
        // From Gojo, F10 leads to Megumi. With the rail hidden, holding Z for 1 s draws the chant
        // lines first and no MEGUMI header.
        SukunaConfig.ShowHud.Value = false;
        Keyboard.current.Press(Key.Z);
        Host.Wait(1f);
        Assert.Equal(new[] { "With this treasure I summon...", "Eight-Handled Sword Divergent Sila Divine General", "Keep holding..." }, Drawn().Take(3));
        Assert.DoesNotContain("MEGUMI", Drawn());
    }

    [Fact]
    public void ControlsMenuListsEachTechniqueWhileTheGameMenuIsOpenAndTheRailStepsAside()
    {
        // With nothing granted, opening the menu draws nothing, and the second command closes it
        // again.
        Host.Do("menu");
        Assert.Empty(GUI.Drawn);
        Host.Do("menu");

        Game.Key(Key.F8);
        // Each row has six columns: technique, key, cost, cooldown, fingers and a hold note.
        // SkipWhile drops the texts drawn before the header.
        Host.Do("menu");
        Assert.Equal(new[]
        {
            "TECHNIQUE", "KEY", "COST", "COOLDOWN", "FINGERS", "",
            "Dismantle", "R", "12", "0.5 s", "1", "tap / hold",
            "Cleave", "F", "20", "2 s", "2", "",
            "Reverse Cursed Technique", "H", "16", "-", "3", "hold",
            "Spiderweb", "4", "35", "7 s", "5", "",
            "Fuga", "C", "50", "12 s", "7", "hold",
            "Malevolent Shrine", "X", "90", "60 s", "10", "",
            "World-Cutting Slash", "Z", "75", "40 s", "15", "hold",
        }, Drawn().SkipWhile(t => t != "TECHNIQUE"));
        // While the menu is open the rail's counter is gone; on closing, the counter returns as
        // the first text.
        Assert.DoesNotContain("1 / 20", Drawn());
        Host.Do("menu");
        Assert.Equal("1 / 20", Drawn()[0]);
        Assert.DoesNotContain("TECHNIQUE", Drawn());
    }

    [Fact]
    public void TestKeysWorkOnlyWhenOnAndAllButTheRefillOnlyForTheHost()
    {
        var keys = new[] { Key.F8, Key.F7, Key.F6, Key.F9, Key.F10 };
        // With the test keys off, none of the five keys draws anything, not even a notice.
        SukunaConfig.TestKeys.Value = false;
        foreach (var key in keys) Game.Key(key);
        SukunaConfig.TestKeys.Value = true;
        Assert.Empty(GUI.Drawn);

        PhotonNetwork.InRoom = true;
        PhotonNetwork.IsMasterClient = false;
        // a rejected F8 skips the rest of that frame's keys: no refill
        Keyboard.current.Press(Key.F6);
        Game.Key(Key.F8);
        Keyboard.current.Release(Key.F6);
        Assert.Equal(new[] { "F8 only works for the host" }, Drawn());
        // Pressed one per frame, F6 works for a client, and the other three are refused.
        foreach (var key in new[] { Key.F7, Key.F9, Key.F10, Key.F6 }) Game.Key(key);
        // four notices at most, the oldest dropped; the refill's lasts 1.5 s, the others 2 s
        Assert.Equal(new[] { "F7 only works for the host", "F9 only works for the host", "F10 only works for the host", "Cursed energy refilled" }, Drawn());
        // After 1.5 s the refill notice has expired, and the 2 s notices remain.
        Host.Wait(1.5f);
        Assert.Equal(new[] { "F7 only works for the host", "F9 only works for the host", "F10 only works for the host" }, Drawn());
        // The client gained no finger, item, boss or power HUD.
        Assert.Equal(0, Fingers.Get(Game.Me));
        Assert.Empty(Host.Items());
        Assert.Equal(3, Host.Enemies().Count());
        Assert.True(PowerHud.Current == null);

        PhotonNetwork.InRoom = false;
        PhotonNetwork.IsMasterClient = true;
        // With the cap at 2, three F8 presses give only 2 fingers.
        SukunaConfig.MaxFingers.Value = 2;
        for (int i = 0; i < 3; i++) Game.Key(Key.F8);
        Assert.Equal(2, Fingers.Get(Game.Me));
        Assert.True(Powers.IsSukuna(Game.Me));
        // F7 drops one Cursed Finger item at (0, 1.5, 1.2).
        Game.Key(Key.F7);
        var finger = Assert.Single(Host.Items());
        Assert.Equal("Cursed Finger", finger.item.itemName);
        Assert.True(Vector3.Distance(new Vector3(0f, 1.5f, 1.2f), finger.transform.position) < 0.1f);

        var sukuna = SukunaController.Instance;
        // R spends energy and starts Dismantle's cooldown, and F6 restores both.
        Game.Key(Key.R);
        Assert.True(sukuna.Energy < sukuna.MaxEnergy && sukuna.Cooldown(TechInfo.Dismantle) > 0f);
        Game.Key(Key.F6);
        Assert.True(sukuna.Energy == sukuna.MaxEnergy && sukuna.Cooldown(TechInfo.Dismantle) == 0f);
        Assert.Contains("Cursed energy refilled", Drawn());

        // the next boss in the rotation Gojo, Sukuna, Megumi, 8 m ahead
        Game.Key(Key.F9);
        var first = Host.Enemies().Last();
        Game.Key(Key.F9);
        var second = Host.Enemies().Last();
        var names = Bosses.All.Select(b => b.Name).ToList();
        Assert.Equal(names[(names.IndexOf(first.enemyName) + 1) % 3], second.enemyName);
        Assert.Contains(first.enemyName + " appears", Drawn());
        Assert.Contains(second.enemyName + " appears", Drawn());
        // The second boss stands within 0.5 m of (0, 0, 8).
        Assert.True(Vector3.Distance(new Vector3(0f, 0f, 8f), second.transform.position) < 0.5f);

        // From Sukuna, F10 gives Gojo or Megumi, and the next F10 swaps to the other.
        Game.Key(Key.F10);
        bool gojo = Powers.IsGojo(Game.Me);
        Assert.True(gojo || Powers.IsMegumi(Game.Me));
        Game.Key(Key.F10);
        Assert.Equal(!gojo, Powers.IsGojo(Game.Me));
        Assert.Equal(gojo, Powers.IsMegumi(Game.Me));
    }

    [Fact]
    public void KeyNamesAndTheUnlockTextFollowTheConfig()
    {
        // Each key binding is checked against the name the HUD shows for it, with None shown as
        // "-".
        foreach (var (k, name) in new[] { (Key.Digit5, "5"), (Key.Numpad3, "NUM3"), (Key.NumpadEnter, "NUMPADENTER"), (Key.None, "-"), (Key.LeftShift, "LEFTSHIFT") })
        {
            SukunaConfig.DismantleKey.Value = k;
            Assert.Equal(name, TechInfo.Dismantle.KeyName);
        }
        // Cleave's unlock is lowered to 1 finger and the cap to 6.
        SukunaConfig.DismantleKey.Value = Key.Digit5;
        SukunaConfig.CleaveUnlock.Value = 1;
        SukunaConfig.MaxFingers.Value = 6;
        // a rebind and a new unlock level show at once; equal levels are named in menu order
        Game.Key(Key.F8);
        // Skip(2) passes the counter and energy. Dismantle on 5 and Cleave on F are both unlocked
        // by one finger, and Reverse Cursed Technique still shows 3.
        Assert.Equal(new[] { "5", "Dismantle", "F", "Cleave", "3", "Reverse Cursed Technique" }, Drawn().Skip(2).Take(6));
        Assert.Contains("Finger 1 / 6   -   Unlocked: Dismantle [5], Cleave [F]", Drawn());
        Game.Key(Key.F8);
        Assert.Contains("Finger 2 / 6   -   Next technique: Reverse Cursed Technique at 3 fingers", Drawn());
        // Four more presses reach the cap of 6.
        for (int i = 0; i < 4; i++) Game.Key(Key.F8);
        // Fuga unlocks at 7, above the cap
        Assert.Contains("Finger 6 / 6   -   The King of Curses grows stronger", Drawn());
    }
}
