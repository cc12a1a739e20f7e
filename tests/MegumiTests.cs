/*
 * Casts Megumi's shikigami with their keys and checks damage, movement, healing and energy after
 * timed waits. The constructor gives each test a fresh game with test keys on and presses F10
 * until the player is Megumi. Foe and Hp index the enemies in the order Host.Enemies returns them,
 * and Energy reads MegumiController.Instance.
 */
using System.Linq;
using Example;
using SukunaMod;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>Megumi's Ten Shadows as a player uses them: the power from F10 (Gojo first, then Megumi), then the keys.</summary>
public class MegumiTests
{
    // Power 1.6: the enemies start at 200 in front of the player, at 6 m, 10.5 m (left) and 14.3 m (right).
    public MegumiTests()
    {
        Game.Fresh();
        SukunaConfig.TestKeys.Value = true;
        // At most two presses are made, and the loop stops as soon as Megumi is active.
        for (int i = 0; i < 2 && !Powers.IsMegumi(Game.Me); i++) Game.Key(Key.F10);
        Assert.True(Powers.IsMegumi(Game.Me));
    }

    static Enemy Foe(int i) => Host.Enemies().ElementAt(i).Enemy;
    static int Hp(int i) => Foe(i).Health.healthCurrent;
    static float Energy => MegumiController.Instance.Energy;

    [Fact]
    public void DivineDogsHuntTheNearestEnemyAndBiteIt()
    {
        Game.Key(Key.R);
        Assert.Equal(2, UnityEngine.Object.FindObjectsOfType<ShadowDog>().Length);
        Host.Wait(1.5f);
        // bites of 14 × 1.6 = 22
        Assert.True(Hp(0) < 200 && (200 - Hp(0)) % 22 == 0, $"health {Hp(0)}");
        Assert.Equal(200, Hp(2));
    }

    [Fact]
    public void NueStrikesTheEnemyAimedAt()
    {
        Game.Key(Key.F);
        Host.Wait(0.5f);
        // A single strike takes 72 off the nearest enemy and stuns it.
        Assert.Equal(128, Hp(0));
        Assert.True(Foe(0).IsStunned());
    }

    [Fact]
    public void ShadowTravelMovesThePlayerWhereTheyLookOrNowhere()
    {
        Game.Key(Key.Digit4);
        // The z position is compared to one decimal place, so the player must land about 14 m
        // ahead.
        Assert.Equal(14f, Game.Me.transform.position.z, 1);
        Assert.InRange(Energy, 244f, 246f);
        // too short a hop (at the floor just ahead) and no floor (the sky): no move, nothing spent
        foreach (var look in new[] { "look 0 60", "look 0 -80" })
        {
            Host.Do(look);
            // A pause of 1.1 s between tries means a cooldown from the earlier hop cannot be what
            // blocks the next one.
            Host.Wait(1.1f);
            var (at, was) = (Game.Me.transform.position, Energy);
            Game.Key(Key.Digit4);
            Assert.Equal(at, Game.Me.transform.position);
            // Equal-or-higher allows regeneration while still proving that nothing was spent.
            Assert.True(Energy >= was, look);
        }
    }

    [Fact]
    public void MaxElephantLandsWhereAimedAndFloodsAhead()
    {
        Host.Do("look 0 14");
        Game.Key(Key.C);
        Host.Wait(0.4f);
        // After 0.4 s nothing has landed yet; the damage arrives during the longer wait.
        Assert.Equal(200, Hp(0));
        Host.Wait(2f);
        // 110 × 1.6 on landing; the spray (10 a tick) reaches the far right enemy in its cone
        Assert.Equal(24, Hp(0));
        // The left enemy at index 1 lies outside the spray cone and keeps all 200.
        Assert.Equal(200, Hp(1));
        Assert.InRange(Hp(2), 100, 190);
    }

    [Fact]
    public void ToadSeizesTheEnemyAimedAtAndDragsItIn()
    {
        Game.Key(Key.H);
        Host.Wait(0.5f);
        Assert.Equal(184, Hp(0));
        // The enemy is dragged from 6 m to under 5.5 m and loses 16.
        Assert.True(Combat.Center(Foe(0)).z < 5.5f);
        // nothing aimed at: the tongue catches nobody
        Host.Do("look 180 0");
        // The long wait clears the cooldown, so the second miss comes only from aiming away from
        // every enemy.
        Host.Wait(4f);
        Game.Key(Key.H);
        Host.Wait(0.5f);
        Assert.Equal(184, Hp(0));
    }

    [Fact]
    public void ShadowGardenHurtsWhoIsInsideAndFeedsItsCaster()
    {
        Game.Key(Key.X);
        Assert.Equal("GARDEN", PowerHud.Current.EnergyTag);
        float e = Energy;
        Host.Wait(1f);
        // three ticks of 8 × 1.6 on the two enemies inside the 11 m; regen 36 a second inside
        Assert.Equal(161, Hp(0));
        Assert.Equal(161, Hp(1));
        Assert.Equal(200, Hp(2));
        Assert.InRange(Energy - e, 35f, 37f);
        e = Energy;
        Game.Key(Key.R);
        // Divine Dogs cost about 14 energy inside the garden.
        Assert.InRange(e - Energy, 13f, 15f);
        Host.Wait(10f);
        // The garden ends within the next 10 s and the HUD tag is cleared.
        Assert.Equal("", PowerHud.Current.EnergyTag);
    }

    [Fact]
    public void MahoragaComesAfterTheChantAndStrikesHarderEachTime()
    {
        // A multiplier of 0.1 keeps the enemy alive through three strikes, and the 0.16 in the
        // product below is that 0.1 times Power 1.6.
        SukunaConfig.DamageMultiplier.Value = 0.1f;
        // A 0.7 s hold falls short of the chant, so nothing is spent or summoned; the 1.6 s hold
        // that follows completes it and spends about 219.
        Host.Hold(Key.Z, 0.7f);
        Assert.Equal(260f, Energy);
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<MahoragaActor>());
        Host.Hold(Key.Z, 1.6f);
        Assert.InRange(Energy, 40f, 42f);
        Assert.Single(UnityEngine.Object.FindObjectsOfType<MahoragaActor>());
        // 140 × 0.16 × 1, 1.25, 1.5
        var seen = new[] { 200 };
        for (int i = 0; i < 3; i++)
        {
            // The first strike comes after 1.5 s and each later one 1.85 s apart.
            Host.Wait(i == 0 ? 1.5f : 1.85f);
            seen = seen.Append(Hp(0)).ToArray();
        }
        // The losses of 22, 28 and 34 match 22.4, 28 and 33.6.
        Assert.Equal(new[] { 200, 178, 150, 116 }, seen);
    }

    [Fact]
    public void SerpentOxAndTigerHitTheEnemyAimedAt()
    {
        // the Ox hits harder the further it has run: 56 × (1 + run / 10)
        Host.Do("look -17 0");
        Game.Key(Key.B);
        Host.Wait(1.5f);
        Assert.Equal(200, Hp(0));
        int far = 200 - Hp(1);
        Host.Do("look 0 0");
        Game.Key(Key.F6);
        Game.Key(Key.B);
        Host.Wait(1.5f);
        int near = 200 - Hp(0);
        Assert.True(far > near && near > 56, $"{far} {near}");
        Game.Key(Key.V);
        Host.Wait(1f);
        // The Tiger takes exactly 96 more on top of the Ox's damage.
        Assert.Equal(200 - near - 96, Hp(0));
        Game.Key(Key.N);
        Host.Wait(1.5f);
        Assert.True(Foe(0).Health.dead);
    }

    [Fact]
    public void RabbitEscapeSpeedsThePlayerAndStunsWhoIsNear()
    {
        Game.Key(Key.Digit5);
        Host.Wait(0.1f);
        // Only the nearest enemy is stunned, it takes no damage, and the speed returns to 1 after
        // 6.5 s.
        Assert.Equal(1.4f, PlayerController.instance.SpeedMultiplier);
        Assert.True(Foe(0).IsStunned());
        Assert.False(Foe(1).IsStunned());
        Assert.Equal(200, Hp(0));
        Host.Wait(6.5f);
        Assert.Equal(1f, PlayerController.instance.SpeedMultiplier);
    }

    [Fact]
    public void RoundDeerHealsThePlayerOnItsTicks()
    {
        Host.Do("hurt 30");
        Game.Key(Key.Digit6);
        Host.Wait(1f);
        // The 30 damage leaves 70; the first second of ticks heals 12, and within 6 s health is
        // back to full at 100.
        Assert.Equal(82, Game.Me.playerHealth.health);
        Host.Wait(5f);
        Assert.Equal(100, Game.Me.playerHealth.health);
    }

    [Fact]
    public void TooLittleEnergyOrACooldownSpendsAndSummonsNothing()
    {
        MegumiController.Instance.Energy = 20f;
        Game.Key(Key.R);
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<ShadowDog>());
        // A failed summon spends nothing, and the upper bound allows for a little regeneration.
        Assert.InRange(Energy, 20f, 21f);
        Game.Key(Key.F6);
        Game.Key(Key.R);
        Game.Key(Key.R);
        Assert.Equal(2, UnityEngine.Object.FindObjectsOfType<ShadowDog>().Length);
        Assert.InRange(Energy, 230f, 231f);
    }
}
