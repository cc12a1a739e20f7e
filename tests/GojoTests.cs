/*
 * Checks each of Gojo's techniques in the example level by driving keys, look commands and waits
 * through Game and Host. Every test first calls Gojo(), which resets the game, grants the Gojo
 * power and waits 0.1 s for GojoController.Instance to exist. Foes() lists the level's three
 * enemies, nearest first. Energy is checked in ranges because it regenerates between a cast and
 * the assert, and a refused cast is recognised by energy rising above where it was set.
 */
using System.Linq;
using Example;
using SukunaMod;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>Gojo's techniques as a player casts them, in the example's level: enemies at z 6, 10 and 14, a wall at z 30.</summary>
public class GojoTests
{
    private static GojoController Gojo() { Game.Fresh(); Powers.Grant(Game.Me, Powers.Kind.Gojo); Host.Wait(0.1f); return GojoController.Instance; }
    private static Enemy[] Foes() => Host.Enemies().Select(e => e.Enemy).ToArray();

    [Fact]
    public void BluePullsTheEnemiesAndPropsInItsRadiusThenCollapsesOnThem()
    {
        var g = Gojo();
        var foes = Foes();
        // A crate on the PhysGrabObject layer at x 4, z 14, beside the farthest enemy, shows that
        // Blue pulls props as well as enemies.
        var crate = new GameObject("Crate") { layer = LayerMask.NameToLayer("PhysGrabObject") };
        crate.transform.position = new Vector3(4f, 1.5f, 14f);
        crate.AddComponent<Rigidbody>();
        crate.AddComponent<SphereCollider>();
        crate.AddComponent<PhysGrabObject>();
        Game.Key(Key.R);
        Assert.InRange(g.Energy, 275f, 277f);
        Host.Wait(4f);
        // Blue's core lies at z 14.5. The enemy at z 6 is outside its radius and keeps its full
        // 200, the two at 10 and 14 die within 1 m of the core, and the crate ends within 2 m.
        var core = new Vector3(0f, 1.5f, 14.5f);
        Assert.Equal(200, foes[0].Health.healthCurrent);
        Assert.All(foes.Skip(1), f => Assert.True(f.Health.dead && Vector3.Distance(Combat.Center(f), core) < 1f));
        Assert.True(Vector3.Distance(crate.transform.position, core) < 2f);
    }

    [Fact]
    public void RedHurtsAndThrowsBackTheEnemiesInTheConeOnly()
    {
        Gojo();
        var foes = Foes();
        // The farthest enemy is moved behind the player to z -4, outside Red's forward cone.
        foes[2].EnemyTeleported(new Vector3(0f, 0f, -4f));
        Game.Key(Key.F);
        Host.Wait(0.5f);
        // F casts Red: the z 6 enemy drops from 200 to 109, is stunned and thrown past z 9, and
        // the one behind keeps 200.
        Assert.Equal(109, foes[0].Health.healthCurrent);
        Assert.True(foes[0].IsStunned() && Combat.Center(foes[0]).z > 9f);
        Assert.Equal(200, foes[2].Health.healthCurrent);
    }

    [Fact]
    public void BlinkMovesThePlayer12MetresWhereTheyLook()
    {
        var g = Gojo();
        // The default look sends the player 12 m along z, landing at height 0.05.
        Host.Do("key 4");
        Assert.True(Vector3.Distance(new Vector3(0f, 0.05f, 12f), Game.Me.transform.position) < 0.01f);
        Assert.InRange(g.Energy, 285f, 286f);
    }

    [Fact]
    public void BlinkIntoNothingUpDownOrUnder1MetreDoesNothingAndSpendsNothing()
    {
        var g = Gojo();
        // straight down from 3 m up (floor 3 m below), straight up, up into the air, 0.5 m from the wall
        foreach (var (look, y) in new[] { ("look 0 90", 3f), ("look 0 -90", 0f), ("look 180 -40", 0f), ("look 0 0", 0f) })
        {
            Game.Me.transform.position = new Vector3(0f, y, 29f);
            Host.Do(look);
            // Energy is reset to 100 before each try. Afterwards it must sit above 100, from
            // regeneration alone, with Blink's cooldown still 0.
            g.Energy = 100f;
            Game.Key(Key.Digit4);
            Assert.Equal(new Vector3(0f, y, 29f), Game.Me.transform.position);
            Assert.True(g.Energy > 100f && g.Cooldown(TechInfo.Blink) == 0f, look);
        }
    }

    [Fact]
    public void HollowPurpleFiresAfterItsChargeThroughWallsAndIsCancelledIfReleasedEarly()
    {
        var g = Gojo();
        var foes = Foes();
        foes[2].EnemyTeleported(new Vector3(0f, 0f, 34f));
        // A 0.5 s hold is released before the charge ends. PurpleCharge turns negative, nothing is
        // spent and no cooldown starts.
        Host.Hold(Key.C, 0.5f);
        Assert.True(g.PurpleCharge < 0f && g.Energy >= 300f && g.Cooldown(TechInfo.Purple) == 0f);
        Keyboard.current.Press(Key.C);
        Host.Wait(1.3f);
        Assert.Contains("HOLLOW PURPLE  -  release!", GUI.Drawn);
        // Released after 1.3 s, the shot passes the wall at z 30 and kills the enemies at z 6 and
        // 34, while the one at z 10 keeps 200.
        Keyboard.current.Release(Key.C);
        Host.Wait(2.5f);
        Assert.InRange(g.Energy, 210f, 220f);
        Assert.True(foes[0].Health.dead && foes[2].Health.dead);
        Assert.Equal(200, foes[1].Health.healthCurrent);
    }

    [Fact]
    public void InfinityStopsBlowsForEnergyAndShovesNearbyEnemies()
    {
        var g = Gojo();
        var foe = Foes()[0];
        // The enemy is put 1.5 m away. With Infinity on, "hurt 20" leaves health 100, with the
        // blow's price taken from energy. The close enemy is stunned and pushed past z 2 without
        // damage.
        foe.EnemyTeleported(new Vector3(0f, 0f, 1.5f));
        Game.Key(Key.H);
        Assert.Equal("health 100", Host.Do("hurt 20"));
        Assert.InRange(g.Energy, 280f, 281f);
        Assert.True(foe.IsStunned());
        Host.Wait(0.3f);
        Assert.True(Combat.Center(foe).z > 2f);
        Assert.Equal(200, foe.Health.healthCurrent);
    }

    [Fact]
    public void InfinityNeedsMoreThan10EnergyAndABlowBiggerThanTheTankTurnsItOffAndGoesThrough()
    {
        var g = Gojo();
        // 9 energy is too little to turn Infinity on, and 40 is enough. The 50-point blow then
        // exceeds the 40 in the tank, turns Infinity off and takes health from 100 to 50.
        g.Energy = 9f;
        Game.Key(Key.H);
        Assert.False(g.InfinityOn);
        g.Energy = 40f;
        Game.Key(Key.H);
        Assert.True(g.InfinityOn);
        Assert.Equal("health 50", Host.Do("hurt 50"));
        Assert.False(g.InfinityOn);
    }

    [Fact]
    public void UnlimitedVoidStunsAndFreezesTheEnemiesInItForItsLength()
    {
        var g = Gojo();
        var foes = Foes();
        Game.Key(Key.X);
        Assert.InRange(g.Energy, 100f, 101f);
        Host.Wait(6.5f);
        // Each enemy has one status line; exactly two must read full health, stunned and frozen
        // 6.5 s after X. 2 s later none is stunned or frozen.
        Assert.Equal(2, Host.Status().Split('\n').Count(l => l.Contains("health 200/200 stunned frozen")));
        Host.Wait(2f);
        Assert.DoesNotContain(foes, f => f.IsStunned() || f.FreezeTimer > 0f);
    }

    [Fact]
    public void SixEyesHalveCostsAndMarkEnemiesThroughWalls()
    {
        var g = Gojo();
        Foes()[2].EnemyTeleported(new Vector3(0f, 0f, 34f));
        // 4.5 energy is too little for Six Eyes. With 200, Z then R leaves 187 to 190.
        g.Energy = 4.5f;
        Game.Key(Key.Z);
        Assert.False(g.SixEyesOn);
        g.Energy = 200f;
        Game.Key(Key.Z);
        Game.Key(Key.R);
        Assert.InRange(g.Energy, 187f, 190f);
        // Markers read name and distance and include the enemy behind the wall at z 34. Distinct
        // removes the repeats drawn on several frames.
        Assert.Equal(new[] { "Robe  6m", "Robe  10m", "Robe  34m" }, GUI.Drawn.Where(t => t.StartsWith("Robe")).Distinct());
    }

    [Fact]
    public void AboveHalfATankGojoHeals5HealthEvery2Point5SecondsFor10Energy()
    {
        var g = Gojo();
        // Regeneration is cut to a tenth so the heal's cost shows. One heal of 5 runs in 2.6 s (85
        // to 90). Once energy is put at 145, under half a tank, no further heal comes.
        SukunaConfig.CursedEnergyRegenMultiplier.Value = 0.1f;
        Assert.Equal("health 85", Host.Do("hurt 20"));
        Host.Wait(2.6f);
        Assert.Equal(90, Game.Me.playerHealth.health);
        Assert.InRange(g.Energy, 282f, 285f);
        g.Energy = 145f;
        Host.Wait(2.6f);
        Assert.Equal(90, Game.Me.playerHealth.health);
    }

    [Fact]
    public void ACooldownOrTooLittleEnergyStopsACastAndSpendsNothing()
    {
        var g = Gojo();
        var foe = Foes()[0];
        Game.Key(Key.F);
        int hp = foe.Health.healthCurrent;
        float energy = g.Energy;
        // The second F falls within Red's cooldown, so energy only regenerates and the enemy's
        // health is unchanged.
        Game.Key(Key.F);
        Assert.True(g.Energy > energy && foe.Health.healthCurrent == hp);
        Host.Wait(3f);
        foe.EnemyTeleported(new Vector3(0f, 0f, 6f));
        // After 3 s the cooldown has passed, and the enemy is moved back into range at z 6. At 29
        // energy Red is refused for lack of energy, and no cooldown starts.
        g.Energy = 29f;
        Game.Key(Key.F);
        Assert.True(g.Energy > 29f && foe.Health.healthCurrent == hp && g.Cooldown(TechInfo.Red) == 0f);
    }
}
