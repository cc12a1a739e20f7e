/*
 * Casts Sukuna's techniques with their keys after eating fingers with F8, and checks enemy health,
 * energy, cooldowns and HUD text over timed waits. The constructor gives each test a fresh game
 * with test keys on. Health returns the three enemies' health in Host.Enemies order, and Flashes
 * counts the HUD's private flash list by reflection so that a refused cast can be detected.
 */
using System.Collections;
using System.Linq;
using Example;
using SukunaMod;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>Sukuna's seven techniques, cast with their keys by a player who ate fingers with F8.</summary>
public class SukunaTests
{
    public SukunaTests()
    {
        Game.Fresh();
        SukunaConfig.TestKeys.Value = true;
    }

    private static SukunaController Sukuna => SukunaController.Instance;

    /// <summary>
    /// Each F8 press adds one finger, and the number of fingers decides which techniques are
    /// unlocked.
    /// </summary>
    private static void Eat(int fingers)
    {
        for (int i = 0; i < fingers; i++) Game.Key(Key.F8);
    }

    /// <summary>The three enemies' health, nearest first: (0, 6), (-3, 10), (3, 14).</summary>
    private static int[] Health() => Host.Enemies().Select(e => e.Enemy.Health.healthCurrent).ToArray();

    private static int Flashes() => ((IList)typeof(Hud).GetField("flashes", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null)!).Count;

    [Fact]
    public void DismantleTapCutsTheEnemyAheadAndABarrageLocksTheKeyOnRelease()
    {
        Eat(1);
        Game.Key(Key.R);
        Host.Wait(1f);
        // A single tap takes 36 from the nearest enemy only.
        Assert.Equal(new[] { 164, 200, 200 }, Health());

        float before = Sukuna.Energy;
        Host.Hold(Key.R, 1f);
        // the tap (12) and seven or eight slashes of 4 after 0.35 s, against 10 regen
        Assert.InRange(before - Sukuna.Energy, 26f, 34f);
        Host.Wait(0.3f);
        // Health below 128 means the barrage did more than a second tap's worth.
        Assert.True(Health()[0] < 164 - 36);

        before = Sukuna.Energy;
        Game.Key(Key.R);
        Assert.True(Sukuna.Energy >= before, "a tap inside the 1.2 s lockout casts nothing");
        Host.Wait(1f);
        before = Sukuna.Energy;
        Game.Key(Key.R);
        // Once the lockout is over, a tap spends its 12 again, less whatever regenerates in the
        // meantime.
        Assert.True(Sukuna.Energy < before - 11f);
    }

    [Fact]
    public void CleaveCutsTheTargetInReachAndABlackFlashStartsZone()
    {
        Eat(2);
        // Walking 2 m brings the nearest enemy within Cleave's reach.
        Host.Do("walk 2");
        Game.Key(Key.F);
        Host.Wait(0.1f);
        // 25 + 0.22 × 200 at Power 1.05, or 2.5 times that for a Black Flash
        Assert.Contains(Health()[0], new[] { 200 - 72, 200 - 181 });

        // Waiting 2.05 s lets the cooldown pass before each try, up to 80 tries.
        for (int i = 0; i < 80 && Sukuna.ZoneTime <= 0f; i++)
        {
            Host.Wait(2.05f);
            Game.Key(Key.F);
        }
        Assert.True(Sukuna.ZoneTime > 11f, "no Black Flash in 80 Cleaves");
        Assert.Equal(Sukuna.MaxEnergy, Sukuna.Energy, 0.5f);
        Host.Wait(0.1f);
        Assert.Contains("BLACK FLASH", GUI.Drawn);
        Assert.Contains("energy 110/110 ZONE", Host.Status());
        // regen doubled: Dismantle's 12 comes back in 0.6 s
        Game.Key(Key.R);
        Host.Wait(0.6f);
        Assert.Equal(Sukuna.MaxEnergy, Sukuna.Energy, 0.5f);
        Host.Wait(12f);
        Assert.DoesNotContain("ZONE", Host.Status());
    }

    [Fact]
    public void ReverseCursedTechniqueTradesEnergyForHealthOnlyWhileHurt()
    {
        Eat(3);
        Host.Do("hurt 40");
        Host.Hold(Key.H, 2f);
        // 10.2 hp/s at 3 fingers for 2 s; 16 energy a second, no regen meanwhile
        Assert.Equal(80, Game.Me.playerHealth.health);
        Assert.Equal(Sukuna.MaxEnergy - 32f, Sukuna.Energy, 1f);

        Host.Hold(Key.H, 2.5f);
        Assert.Equal(100, Game.Me.playerHealth.health);
        Host.Wait(10f);
        // At full health, holding the key spends nothing.
        Host.Hold(Key.H, 1f);
        Assert.Equal(Sukuna.MaxEnergy, Sukuna.Energy);
    }

    [Fact]
    public void SpiderwebCutsTheEnemiesInsideIt()
    {
        Eat(5);
        Game.Key(Key.Digit4);
        Host.Wait(0.2f);
        // radius 7: 50 × 1.2 × (1 - 0.4 × 6/7) for the nearest, nothing for the others
        Assert.Equal(new[] { 161, 200, 200 }, Health());
    }

    [Fact]
    public void FugaChargesWithAHandFlameAndFiresOnlyWhenReleasedAfterTheCharge()
    {
        Eat(7);
        static bool Flame() => UnityEngine.Object.FindObjectsOfType<ParticleSystem>().Any(p => p.name == "Fuga Hand Flames");
        float full = Sukuna.Energy;
        // A 0.5 s hold ends before the charge shows, so there is no flame and no cost.
        Host.Hold(Key.C, 0.5f);
        Assert.False(Flame());
        Assert.Equal(full, Sukuna.Energy);

        Keyboard.current.Press(Key.C);
        Host.Wait(0.4f);
        Assert.True(Flame());
        Assert.Contains("Open...", GUI.Drawn);
        Host.Wait(0.5f);
        Assert.Contains("FUGA  -  release!", GUI.Drawn);
        Keyboard.current.Release(Key.C);
        Host.Wait(0.5f);
        Assert.False(Flame());
        // Fuga costs 50, offset by 0.5 s of regeneration at seven fingers.
        Assert.Equal(full - 50f + 0.5f * SukunaStats.EnergyRegen(7), Sukuna.Energy, 0.5f);
        var blast = Health();
        // The nearest enemy loses more than 100, the middle one some, and the farthest none.
        Assert.True(blast[0] < 200 - 100 && blast[1] < 200 && blast[2] == 200, string.Join(",", blast));
        // the fire field keeps burning the nearest
        Host.Wait(1.5f);
        Assert.True(Health()[0] < blast[0]);
    }

    [Fact]
    public void MalevolentShrineStandsTenSecondsAndCutsEveryEnemyInside()
    {
        Eat(10);
        Game.Key(Key.X);
        Assert.Contains("DOMAIN EXPANSION", GUI.Drawn);
        // it rises for 1.1 s, cuts for 10 and sinks for 1.2
        Host.Wait(10.9f);
        // 10.9 s after the cast the shrine is still up; by 11.4 s the player is outside it, and by
        // 12.4 s no shrine is left.
        Assert.True(ShrineDomain.LocalInside());
        // radius 12.5: the two nearer enemies die, the one 14.3 m away is untouched
        Assert.Equal(new[] { 0, 0, 200 }, Health());
        Host.Wait(0.5f);
        Assert.False(ShrineDomain.LocalInside());
        Host.Wait(1f);
        Assert.Empty(ShrineDomain.Active);
    }

    [Fact]
    public void WorldCuttingSlashCutsItsLineAfterTheChantAndNothingIfReleasedEarly()
    {
        Eat(15);
        float full = Sukuna.Energy;
        // Letting go after 1.2 s cuts the chant short, so nothing is spent and nothing is hit.
        Host.Hold(Key.Z, 1.2f);
        Assert.Equal(full, Sukuna.Energy);
        Assert.Equal(new[] { 200, 200, 200 }, Health());

        Keyboard.current.Press(Key.Z);
        Host.Wait(1.2f);
        // Distinct keeps first appearances, so the three chant lines must have shown in this
        // order.
        Assert.Equal(new[] { "Scale of the Dragon", "Recoil", "Twin Meteors" }, GUI.Drawn.Where(t => t is "Scale of the Dragon" or "Recoil" or "Twin Meteors").Distinct());
        Host.Wait(0.5f);
        Keyboard.current.Release(Key.Z);
        // The completed slash fires on release and costs 75.
        Assert.Equal(full - 75f, Sukuna.Energy, 2f);
        // the line runs straight ahead, 2.2 m to each side
        Assert.Equal(new[] { 0, 200, 200 }, Health());
    }

    [Fact]
    public void LockedCoolingDownOrUnaffordableTechniquesCastNothingAndDeathOrTheMenuCancelsACharge()
    {
        Eat(1);
        Host.Do("walk 2");
        Game.Key(Key.F);
        Host.Wait(0.1f);
        // With one finger Cleave is still locked, so nothing is hit.
        Assert.Equal(new[] { 200, 200, 200 }, Health());

        Game.Key(Key.R);
        // The second tap falls inside the cooldown, so only one cut lands.
        Game.Key(Key.R);
        Host.Wait(1f);
        Assert.Equal(new[] { 164, 200, 200 }, Health());

        int flashes = Flashes();
        Sukuna.Energy = 5f;
        Game.Key(Key.R);
        // An energy of 5 is below the tap's cost, so the cast is refused with one HUD flash and no
        // damage.
        Assert.Equal(flashes + 1, Flashes());
        Host.Wait(1f);
        Assert.Equal(new[] { 164, 200, 200 }, Health());

        // Lowering the unlock to one finger lets Fuga charge here; the wait gives the energy time
        // to return.
        SukunaConfig.FugaUnlock.Value = 1;
        Host.Wait(5f);
        Keyboard.current.Press(Key.C);
        Host.Wait(0.5f);
        Host.Do("menu");
        // Opening the menu ends the charge, and it stays ended after the menu closes even though C
        // is still held.
        Assert.Equal(-1f, Sukuna.FugaCharge);
        Host.Do("menu");
        Host.Wait(1f);
        Assert.Equal(-1f, Sukuna.FugaCharge);
        Keyboard.current.Release(Key.C);
        Host.Wait(0.1f);

        Keyboard.current.Press(Key.C);
        Host.Wait(0.5f);
        Host.Do("hurt 100");
        Host.Wait(0.5f);
        // Dying with 100 damage cancels the charge, so the release that follows fires nothing.
        Assert.Equal(-1f, Sukuna.FugaCharge);
        Keyboard.current.Release(Key.C);
        Host.Wait(0.5f);
        Assert.Equal(new[] { 164, 200, 200 }, Health());
    }
}
