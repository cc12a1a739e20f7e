/*
 * Drives the three boss fights end to end through the Game and Host helpers. The constructor
 * resets the game, turns the test keys on and gives the player 1000 health, so a boss blow shows
 * as health below 1000 without killing them. Spawn places a boss from its definition and finds its
 * BossAI among the host's enemies, Aim turns a point into a look command, and Beat wears a boss
 * down with direct Hurt calls before finishing it with the player's technique. Several tests flip
 * the static PhotonNetwork flags partway through so that the game acts as a client in a room.
 */
using System;
using System.Globalization;
using System.Linq;
using BepInEx.Logging;
using Example;
using ExitGames.Client.Photon;
using Photon.Pun;
using SukunaMod;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>The three bosses as a host meets them: spawned by F9 or the level, provoked, fought and beaten with the player's techniques.</summary>
public class BossTests
{
    public BossTests()
    {
        Game.Fresh();
        SukunaConfig.TestKeys.Value = true;
        // Both fields are set so the player starts full at 1000; the tests compare against that
        // figure to tell whether a boss has struck.
        Game.Me.playerHealth.maxHealth = Game.Me.playerHealth.health = 1000;
    }

    static int Health => Game.Me.playerHealth.health;
    /// <summary>
    /// Hud and Log join every drawn text or logged line into one string, so Assert.Contains can
    /// find a phrase on any of them.
    /// </summary>
    static string Hud => string.Join("\n", GUI.Drawn);
    static string Log => string.Join("\n", ManualLogSource.Lines);
    /// <summary>The items of that name lying where the boss fell (the level may hide a finger of its own elsewhere).</summary>
    static int Drops(string item, BossAI boss) =>
        Host.Items().Count(i => i.item.itemName == item && Vector3.Distance(i.transform.position, boss.Center) < 1f);

    /// <summary>
    /// Asserts that the spawn succeeded and waits 0.1 s for the enemy to appear. Single then throws
    /// if two enemies share the boss's name, so a test spawns each kind only once. The default z of
    /// 8 matches where F9 puts a boss.
    /// </summary>
    static BossAI Spawn(BossDef def, float z = 8f)
    {
        Assert.True(def.Spawn(new Vector3(0f, 0f, z)));
        Host.Wait(0.1f);
        return Host.Enemies().Single(e => e.enemyName == def.Name).Enemy.GetComponent<BossAI>();
    }

    /// <summary>Turns the player's eyes onto a point, as the example's look does.</summary>
    static void Aim(Vector3 at)
    {
        // The eyes are taken as 1.5 m above the player's position. Yaw is atan2(x, z) and pitch is
        // the negated elevation, both in degrees at 57.2958 per radian. A point 3 m above and 3 m
        // ahead of the eyes gives yaw 0 and pitch -45, so a negative pitch looks up.
        var d = at - Game.Me.transform.position - Vector3.up * 1.5f;
        float yaw = MathF.Atan2(d.x, d.z) * 57.2958f, pitch = -MathF.Atan2(d.y, MathF.Sqrt(d.x * d.x + d.z * d.z)) * 57.2958f;
        // InvariantCulture writes the numbers with a dot whatever the machine's culture.
        Host.Do(string.Format(CultureInfo.InvariantCulture, "look {0} {1}", yaw, pitch));
    }

    /// <summary>The game's own blows bring the boss down to a few points, then the player's Dismantle beats him.</summary>
    static void Beat(BossAI boss)
    {
        // Each Hurt sets the boss to 10 points: from 300, a Hurt of 290 leaves 10. The loop
        // repeats while he stays above 20. Then come up to five rounds of F6, which refills energy
        // and clears cooldowns, an aim at the center and R, 0.6 s apart. Callers press F8 first so
        // that R is Sukuna's Dismantle.
        var health = boss.enemy.Health;
        while (health.healthCurrent > 20) health.Hurt(health.healthCurrent - 10, Vector3.forward);
        for (int i = 0; i < 5 && !health.dead; i++)
        {
            Game.Key(Key.F6);
            Aim(boss.Center);
            Game.Key(Key.R);
            Host.Wait(0.6f);
        }
        // Dead alone does not pass; the enemy's parent must also have despawned.
        Assert.True(boss.Dead && !boss.enemy.EnemyParent.Spawned);
    }

    [Fact]
    public void F9SpawnsTheNextBossAheadWithItsConfigHealthOnlyForTheHost()
    {
        var names = new[] { "Satoru Gojo", "Ryomen Sukuna", "Megumi Fushiguro" };
        var healths = new[] { SukunaConfig.GojoHealth.Value, SukunaConfig.SukunaHealth.Value, SukunaConfig.MegumiHealth.Value };
        // Three presses spawn each boss once. Health is looked up by name because the rotation may
        // start at any boss.
        for (int i = 0; i < 3; i++)
        {
            Game.Key(Key.F9);
            var boss = Host.Enemies().Last();
            Assert.Contains(boss.enemyName + " appears", Hud);
            Assert.Equal(8f, boss.Enemy.transform.position.z, 1);
            Assert.Equal(healths[Array.IndexOf(names, boss.enemyName)], boss.Enemy.Health.healthCurrent);
        }
        // the rotation: Gojo, Sukuna, Megumi, each once
        var spawned = Host.Enemies().Skip(3).Select(e => Array.IndexOf(names, e.enemyName)).ToArray();
        // Skip(3) drops the level's three ordinary enemies. The spawn order must run start,
        // start+1, start+2 modulo 3, so a start at Megumi (2) gives 2, 0, 1.
        Assert.Equal(new[] { 0, 1, 2 }.Select(i => (spawned[0] + i) % 3), spawned);

        // As a client in a room, the fourth F9 only shows its notice, leaving 6 enemies: 3 from
        // the level and 3 bosses.
        PhotonNetwork.InRoom = true;
        PhotonNetwork.IsMasterClient = false;
        Game.Key(Key.F9);
        Assert.Contains("F9 only works for the host", Hud);
        Assert.Equal(6, Host.Enemies().Count());
    }

    [Fact]
    public void ALevelHidesAFingerAndSendsOneBossLaterButNotTheShopOrAClientsLevel()
    {
        var entries = new[] { SukunaConfig.LevelSpawnChance, SukunaConfig.GojoSpawnChance, SukunaConfig.SukunaSpawnChance, SukunaConfig.MegumiSpawnChance };
        // Setting every chance to 1 forces both a hidden finger and a boss on the next level,
        // whichever boss is drawn.
        foreach (var e in entries) e.Value = 1f;
        Host.NewLevel();
        Host.Wait(5f);
        var finger = Host.Items().Single(i => i.item.itemName == "Cursed Finger").transform.position;
        Assert.Contains("A Cursed Finger was hidden somewhere in this level.", Log);
        Assert.NotEqual(-2f, finger.z);
        // At 29 s only the level's three enemies exist. By 31 s exactly one boss has come,
        // standing within 0.5 m of a path point that is not the truck's.
        Host.Wait(24f);
        Assert.Equal(3, Host.Enemies().Count());
        Host.Wait(2f);
        var boss = Host.Enemies().Skip(3).Single();
        Assert.Contains(boss.enemyName + " is somewhere in this level.", Log);
        Assert.Contains(LevelGenerator.Instance.LevelPathPoints, p => !p.Truck && Vector3.Distance(p.transform.position, boss.Enemy.transform.position) < 0.5f);

        // Neither the shop nor a level started as a client adds a boss or a finger within 31 s,
        // which was long enough above.
        Host.NewLevel(RunManager.instance.levelShop);
        Host.Wait(31f);
        PhotonNetwork.InRoom = true;
        PhotonNetwork.IsMasterClient = false;
        Host.NewLevel();
        Host.Wait(31f);
        Assert.Equal(3, Host.Enemies().Count());
        Assert.Empty(Host.Items());
    }

    [Fact]
    public void SukunaHuntsWhoHeSeesHealsOnceAndDropsHisFingers()
    {
        var sukuna = Spawn(Bosses.Sukuna);
        // Within 2.6 s of spawning, Sukuna has seen the player and spoken. 2 s later his blows
        // have landed.
        Host.Wait(2.6f);
        Assert.Contains("\"Know your place, fool.\"", Hud);
        Host.Wait(2f);
        Assert.True(Health < 1000, $"health {Health}");
        // below 30% he heals a quarter of his health, once
        var health = sukuna.enemy.Health;
        // This leaves exactly 350. The rise to 700 matches a quarter of a 1400 maximum, of which
        // 350 is under 30%.
        health.Hurt(health.healthCurrent - 350, Vector3.forward);
        Host.Wait(4f);
        Assert.Equal(700, health.healthCurrent);
        // 420 more leaves 280, again under 30%, and it stays 280 after 3 s, so the heal does not
        // repeat.
        health.Hurt(420, Vector3.forward);
        Host.Wait(3f);
        Assert.Equal(280, health.healthCurrent);

        // F8 gives a finger and Sukuna's powers, which Beat needs for Dismantle.
        Game.Key(Key.F8);
        Beat(sukuna);
        Assert.Equal(SukunaConfig.SukunaFingerDrop.Value, Drops("Cursed Finger", sukuna));
        Assert.Contains($"{SukunaConfig.SukunaFingerDrop.Value} of his fingers lie where he fell", Hud);
    }

    [Fact]
    public void GojoLeavesThePlayerAloneUntilHurtThenFightsBehindHisInfinity()
    {
        Game.Key(Key.F8);
        var gojo = Spawn(Bosses.Gojo);
        Host.Wait(1f);
        // R's slash meets the Robe at z 6 first, taking it from 200 to 164.
        Game.Key(Key.R);
        Host.Wait(0.5f);
        // the same slash: 36 to the Robe before him, half of it to Gojo
        Assert.Equal(164, Host.Enemies().First().Enemy.Health.healthCurrent);
        Assert.Equal(SukunaConfig.GojoHealth.Value - 18, gojo.enemy.Health.healthCurrent);
        // Being hurt provokes Gojo. His line shows within 1 s and his blows land within the next 4
        // s.
        Host.Wait(1f);
        Assert.Contains("\"I alone am the honored one.\"", Hud);
        Host.Wait(4f);
        Assert.True(Health < 1000, $"health {Health}");

        Beat(gojo);
        Assert.Equal(1, Drops("Gojo's Blindfold", gojo));
        Assert.Contains("SATORU GOJO DEFEATED", Hud);
    }

    [Fact]
    public void MegumisSummonsDieToTechniquesAndTheGamesHurtVolumesAndGoWithHim()
    {
        Game.Key(Key.F8);
        var megumi = Spawn(Bosses.Megumi);
        // The R a second after spawning provokes Megumi, and 1.5 s later his summons exist, among
        // them a ShadowDog.
        Host.Wait(1f);
        Game.Key(Key.R);
        Host.Wait(1.5f);
        var dog = Summon.Active.First(s => s.GetComponent<ShadowDog>());
        // a Dismantle at a dog (90 to its 50)
        Game.Key(Key.F6);
        Aim(dog.Center);
        Game.Key(Key.R);
        Host.Wait(0.3f);
        // A destroyed Unity object tests false, so this checks that the dog was destroyed.
        Assert.False(dog);
        // the game's own hurt volumes: one without enemy logic does nothing, one with it kills
        var next = Summon.Active.First();
        // A trigger sphere with a HurtCollider dealing 1000 to enemies is placed on the next
        // summon. Without enemyLogic, that summon must still be alive 0.1 s later.
        var volume = new GameObject("Weapon Hurt Volume");
        volume.transform.position = next.Center;
        volume.AddComponent<SphereCollider>().isTrigger = true;
        var hurt = volume.AddComponent<HurtCollider>();
        hurt.enemyDamage = 1000;
        Host.Wait(0.1f);
        Assert.True(next);
        // Switching the object off and on around the change re-enables the collider. Enabling must
        // add it to VanillaHits.Active, and disabling must remove it.
        volume.SetActive(false);
        hurt.enemyLogic = true;
        volume.transform.position = next.Center;
        volume.SetActive(true);
        Assert.Contains(hurt, VanillaHits.Active);
        Host.Wait(0.1f);
        Assert.False(next);
        volume.SetActive(false);
        Assert.DoesNotContain(hurt, VanillaHits.Active);

        // After 2 s Megumi has summons again, so the later check that they vanish with him is not
        // empty.
        Host.Wait(2f);
        Assert.NotEmpty(Summon.Active);
        Beat(megumi);
        Host.Wait(0.1f);
        Assert.Empty(Summon.Active);
        Assert.Equal(1, Drops("Ten Shadows Talisman", megumi));
        Assert.Contains("MEGUMI FUSHIGURO DEFEATED", Hud);
    }

    [Fact]
    public void AHitAGrabOrAThrowProvokesTheBannerShowsToPlayersNearAndBlowsLandOnEachOwnClient()
    {
        // Sukuna, far off, unseen: not yet
        var sukuna = Spawn(Bosses.Sukuna, 26f);
        var gojo = Spawn(Bosses.Gojo);
        var megumi = Spawn(Bosses.Megumi, 40f);
        // After 3 s with nothing done, no boss is provoked. That includes Sukuna, who at 26 m has
        // not seen the player, and health stays 1000.
        Host.Wait(3f);
        Assert.False(sukuna.Aggro || gojo.Aggro || megumi.Aggro);
        Assert.Equal(1000, Health);

        // The avatar fields are set before each Invoke to name the player who grabbed or hurt the
        // boss. A grab provokes Gojo, and an object hurt provokes Megumi.
        gojo.enemy.Rigidbody.onGrabbedPlayerAvatar = Game.Me;
        gojo.enemy.Rigidbody.onGrabbed.Invoke();
        megumi.enemy.Health.onObjectHurtPlayer = Game.Me;
        megumi.enemy.Health.onObjectHurt.Invoke();
        Host.Wait(0.1f);
        Assert.True(gojo.Aggro && megumi.Aggro);
        // Gojo's banner shows, but not Megumi's, whose boss stands 40 m off.
        Assert.Contains("SATORU GOJO", Hud);
        Assert.DoesNotContain("MEGUMI FUSHIGURO", Hud);

        // a client near Megumi hears of it from the host, and a blow sent at them hurts them there
        PhotonNetwork.InRoom = true;
        PhotonNetwork.IsMasterClient = false;
        // As a client, the player is moved to 5 m on Megumi's -z side.
        Game.Me.transform.position = megumi.transform.position + Vector3.forward * -5f;
        // The arrays are handed straight to the event handler under the mod's event code, as if
        // they came from the host. A provoke naming Megumi's NetId makes this client show his
        // banner.
        object[] provoked = { (byte)Tech.EnemyProvoked, 0, megumi.NetId, megumi.Center, Vector3.forward, 0f, 0, 0 };
        SukunaNet.Event.EventAction(new EventData { Code = SukunaNet.Event.EventCode, CustomData = provoked });
        Host.Wait(0.1f);
        Assert.Contains("MEGUMI FUSHIGURO", Hud);
        // The slash starts 5 m in front of the player's center, heads back toward them and is
        // credited to Sukuna. Health goes from 1000 to 988, so the blow lands on this client.
        object[] slash = { (byte)Tech.Dismantle, 0, sukuna.NetId, BossHits.Center(Game.Me) + Vector3.forward * 5f, -Vector3.forward, 0f, 0, 8 };
        SukunaNet.Event.EventAction(new EventData { Code = SukunaNet.Event.EventCode, CustomData = slash });
        Host.Wait(1f);
        Assert.Equal(988, Health);
    }

    [Fact]
    public void ABeatenBossDropsOnceAndNeverComesBackThisLevel()
    {
        var sukuna = Spawn(Bosses.Sukuna);
        var health = sukuna.enemy.Health;
        // The overwhelming Hurt kills him. A further Hurt and a manual onDeath then repeat the
        // death signals, and the drop count must still equal one configured batch.
        health.Hurt(100000, Vector3.forward);
        Host.Wait(0.1f);
        health.Hurt(100, Vector3.forward);
        health.onDeath.Invoke();
        Host.Wait(0.1f);
        Assert.Equal(SukunaConfig.SukunaFingerDrop.Value, Drops("Cursed Finger", sukuna));
        // the game brings a despawned enemy back after 60 to 90 s
        Host.Wait(120f);
        Assert.False(sukuna.enemy.EnemyParent.Spawned);
        Assert.Equal(SukunaConfig.SukunaFingerDrop.Value, Drops("Cursed Finger", sukuna));
    }
}
