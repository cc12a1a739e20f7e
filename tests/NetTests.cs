/*
 * Drives SukunaNet's receive side by passing payload arrays straight to its EventAction, and reads
 * its send side through NetworkedEvent.Sent. Other builds a second player with its own PhotonView,
 * and setting InRoom and IsMasterClient switches the test between host and client. The checks show
 * who creates the effect, what the effect carries, and who gets hurt.
 */
using System.Linq;
using Example;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using SukunaMod;
using UnityEngine;

/// <summary>Casts and item events between clients, through SukunaNet's send and receive sides.</summary>
public class NetTests
{
    /// <summary>Another player in the level, with their own view.</summary>
    private static PlayerAvatar Other(Vector3 at)
    {
        // The avatar gets a PlayerHealth so that casts and items can act on it like on the local
        // player.
        var body = new GameObject("Other") { transform = { position = at } };
        body.AddComponent<PhotonView>();
        var p = body.AddComponent<PlayerAvatar>();
        body.AddComponent<PlayerHealth>();
        p.playerName = "Yuji";
        return p;
    }

    private static void Receive(object[] data) => SukunaNet.Event.EventAction(new EventData { CustomData = data });

    [Fact]
    public void AnotherPlayersSlashArrivesAsSentAndHurtsEnemiesOnlyOnTheHost()
    {
        Game.Fresh();
        PhotonNetwork.InRoom = true;
        PhotonNetwork.IsMasterClient = false;
        var yuji = Other(new Vector3(-3f, 0f, 0f));
        var robe = Host.Enemies().Select(e => e.Enemy).First(e => e.CenterTransform.position.x < -1f);
        var at = new Vector3(-3f, 1.2f, 0.4f);
        // The payload order is technique, caster view ID, boss net ID (0 when there is none),
        // origin, direction, extra, flags and fingers.
        object[] slash = { (byte)Tech.Dismantle, yuji.photonView.ViewID, 0, at, Vector3.forward, 30f, 1, 3 };
        Receive(slash);
        // Traverse reads the projectile's private Cast field "c" to compare it with what was sent.
        var c = Traverse.Create(Object.FindObjectsOfType<SlashProjectile>().Single()).Field<Cast>("c").Value;
        Assert.Equal((Tech.Dismantle, yuji, at, Vector3.forward, 30f, 1, 3, false, false),
            (c.Tech, c.Caster, c.Origin, c.Dir, c.Extra, c.Flags, c.Fingers, c.Local, c.Hostile));
        Host.Wait(1f);
        // A non-master client draws the slash but leaves enemy health alone; the replay as master
        // below does cause damage.
        Assert.Equal(200, robe.Health.healthCurrent);

        PhotonNetwork.IsMasterClient = true;
        Receive(slash);
        Host.Wait(1f);
        Assert.True(robe.Health.healthCurrent < 200);
    }

    [Fact]
    public void ABossCastArrivesHostileAndHurtsOnlyThisClientsPlayer()
    {
        Game.Fresh();
        PhotonNetwork.InRoom = true;
        Assert.True(Bosses.Sukuna.Spawn(new Vector3(0f, 0f, 20f)));
        PhotonNetwork.IsMasterClient = false;
        Host.Wait(0.1f);
        var boss = BossAI.First<SukunaEnemyAI>();
        var yuji = Other(new Vector3(2f, 0f, 0f));
        // The caster view ID is 0 and the boss's NetId marks the sender. The cast takes 22 from
        // the local player only, and the other player keeps 100.
        Receive(new object[] { (byte)Tech.Spiderweb, 0, boss.NetId, new Vector3(1f, 0f, 0f), Vector3.forward, 1.5f, 0, 8 });
        Assert.Equal(78, Game.Me.playerHealth.health);
        Assert.Equal(100, yuji.playerHealth.health);
    }

    [Fact]
    public void TheHostsFingerEventForAnotherPlayerIsTheirsOnTheirClient()
    {
        Game.Fresh();
        PhotonNetwork.InRoom = true;
        var yuji = Other(new Vector3(1f, 0f, 0f));
        var finger = Items.SpawnItem(FingerItem.Item, new Vector3(1f, 0.3f, 1f), Quaternion.identity);
        Host.Wait(0.1f);
        // Toggling with the other player's view ID makes the host credit the finger to them, not
        // to the local player.
        finger.GetComponent<ItemToggle>().ToggleItem(true, yuji.photonView.ViewID);
        Host.Wait(0.2f);
        Assert.Equal((1, 0), (Fingers.Get(yuji), Fingers.Get(Game.Me)));
        Assert.Contains(GUI.Drawn, t => t.StartsWith("Yuji ate a Cursed Finger"));
        Assert.DoesNotContain("RYOMEN SUKUNA HAS AWAKENED", GUI.Drawn);

        // This process takes Yuji's seat: what the host sent arrives on Yuji's own client.
        PhotonNetwork.IsMasterClient = false;
        PlayerAvatar.instance = yuji;
        Host.Wait(0.1f);
        // Energy is set to zero, so the refill that follows must come from the replayed host
        // event.
        SukunaController.Instance.Energy = 0f;
        Receive((object[])NetworkedEvent.Sent.Last().Content);
        Assert.Equal(PowerHud.Current.MaxEnergy, PowerHud.Current.Energy);
        Host.Wait(0.1f);
        Assert.Contains("RYOMEN SUKUNA HAS AWAKENED", GUI.Drawn);
    }
}
