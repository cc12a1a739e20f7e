using System.Collections.Generic;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

namespace SukunaMod.Tests;

/// <summary>The rules of a cast: how SukunaNet builds, runs, sends and receives one.</summary>
public class CastTests
{
    static readonly List<Cast> Ran = new();
    static bool patched;
    static void Record(Cast c) => Ran.Add(c);

    /// <summary>The plug-in started as the example starts it, in a new run; every cast run here is recorded.</summary>
    static PlayerAvatar Start()
    {
        if (!patched)
        {
            new Harmony("tests.casts").Patch(AccessTools.Method(typeof(Techniques), nameof(Techniques.Execute)),
                prefix: new HarmonyMethod(typeof(CastTests), nameof(Record)));
            patched = true;
        }
        Game.Fresh();
        NetworkedEvent.Sent.Clear();
        Ran.Clear();
        return Game.Me;
    }

    static void Receive(byte tech, int caster, int boss) =>
        SukunaNet.Event.EventAction(new EventData { CustomData = new object[] { tech, caster, boss, Vector3.zero, Vector3.up, 0f, 0, 0 } });

    [Fact]
    public void SentCastRunsHereAtOnceAndGoesToOthersAsTheSameRawValues()
    {
        var me = Start();
        Vector3 o = new(1f, 0f, 2f), to = new(0f, 0f, 10f);
        SukunaNet.Send(Tech.GojoBlink, me, o, to, 0, 10f);
        var c = Assert.Single(Ran);
        Assert.True(c.Local);
        Assert.Equal(Vector3.forward, c.Dir);
        Assert.Same(me, c.Key);
        Assert.Empty(NetworkedEvent.Sent);   // single-player sends nothing

        PhotonNetwork.InRoom = true;
        SukunaNet.Send(Tech.GojoBlink, me, o, to, 0, 10f);
        var (_, content, options) = Assert.Single(NetworkedEvent.Sent);
        Assert.Same(NetworkingEvents.RaiseOthers, options);
        Assert.Equal(new object[] { (byte)Tech.GojoBlink, me.photonView.ViewID, 0, o, to, 10f, 0, 0 }, (object[])content);
        // Another client builds the same cast from it.
        SukunaNet.Event.EventAction(new EventData { CustomData = content });
        Assert.Equal(3, Ran.Count);
        Assert.Equal((Ran[1].Tech, Ran[1].Origin, Ran[1].Dir, Ran[1].Extra), (Ran[2].Tech, Ran[2].Origin, Ran[2].Dir, Ran[2].Extra));
    }

    [Fact]
    public void IncomingCastResolvesItsCasterOrBossAndIsDroppedWithoutOne()
    {
        var me = Start();
        var boss = new GameObject("Gojo").AddComponent<GojoEnemyAI>();
        int errors = ManualLogSource.Lines.FindAll(l => l.StartsWith("[Error")).Count;
        Receive((byte)Tech.ChargeCancel, me.photonView.ViewID + 1000, 0);
        Receive((byte)Tech.ChargeCancel, 0, boss.NetId - 100);
        Assert.Empty(Ran);
        Assert.Equal(errors, ManualLogSource.Lines.FindAll(l => l.StartsWith("[Error")).Count);

        Receive((byte)Tech.ChargeCancel, me.photonView.ViewID, 0);
        Receive((byte)Tech.ChargeCancel, 0, boss.NetId);
        Assert.Equal(2, Ran.Count);
        Assert.True(Ran[0].Local && !Ran[0].Hostile && Ran[0].Key == me);
        // A hostile cast is keyed on the boss, so its cancel stops the boss's own charges.
        Assert.True(Ran[1].Hostile && !Ran[1].Local && Ran[1].Key == boss);
    }

    [Fact]
    public void SukunaEnergyFromOneFingerPaysEveryCost()
    {
        Start();
        foreach (TechInfo t in TechInfo.All) Assert.True(SukunaStats.MaxEnergy(1) >= t.Cost, t.Name);
        // The boss casts Shrine at level 8 on a player within 12 m.
        Assert.True(SukunaStats.ShrineRadius(8) >= 12f);
    }
}
