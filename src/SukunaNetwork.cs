using ExitGames.Client.Photon;
using REPOLib.Modules;
using UnityEngine;

namespace SukunaMod;

/// <summary>
/// Replicates casts. Every cast runs on this client at once (the caster's own client needs its
/// Local branches) and goes to the other clients as raw values, so each builds the same Cast.
/// </summary>
internal static class SukunaNet
{
    /// <summary>
    /// Payload: byte tech, int caster view id, int boss NetId (0 for a player cast), Vector3 origin,
    /// Vector3 dir, float extra, int flags, int fingers.
    /// </summary>
    internal static NetworkedEvent Event;

    internal static void Init()
    {
        Event ??= new NetworkedEvent("JJK Cast", Receive);
    }

    internal static void Send(Tech tech, PlayerAvatar caster, Vector3 origin, Vector3 dir, int fingers, float extra = 0f, int flags = 0)
        => Run(tech, caster, null, origin, dir, extra, flags, fingers);

    /// <summary>Host only: the boss AIs run on the host.</summary>
    internal static void SendEnemy(Tech tech, BossAI enemy, Vector3 origin, Vector3 dir, float extra = 0f, int flags = 0, int lvl = 0)
        => Run(tech, null, enemy, origin, dir, extra, flags, lvl);

    /// <summary>Sent by the host for another player, whose own client then runs it as Local.</summary>
    internal static void SendFingerEvent(Tech tech, PlayerAvatar player, int fingers, Vector3 at)
        => Run(tech, player, null, at, Vector3.up, 0f, 0, fingers);

    private static void Run(Tech tech, PlayerAvatar caster, BossAI enemy, Vector3 origin, Vector3 dir, float extra, int flags, int fingers)
    {
        Execute(new Cast(tech, caster, enemy, origin, dir, extra, flags, fingers));
        if (!SemiFunc.IsMultiplayer()) return;
        object[] data = { (byte)tech, caster ? caster.photonView.ViewID : 0, enemy ? enemy.NetId : 0, origin, dir, extra, flags, fingers };
        Event.RaiseEvent(data, NetworkingEvents.RaiseOthers, SendOptions.SendReliable);
    }

    private static void Receive(EventData e)
    {
        var d = (object[])e.CustomData;
        int enemyId = (int)d[2];
        // A caster or boss this client can't find (gone, or not spawned here yet) drops the cast.
        BossAI enemy = enemyId != 0 ? BossAI.Find(enemyId) : null;
        PlayerAvatar caster = enemyId == 0 ? SemiFunc.PlayerAvatarGetFromPhotonID((int)d[1]) : null;
        if (!enemy && !caster) return;
        Execute(new Cast((Tech)(byte)d[0], caster, enemy, (Vector3)d[3], (Vector3)d[4], (float)d[5], (int)d[6], (int)d[7]));
    }

    /// <summary>A failing runner is logged and doesn't stop the caller or the casts after it.</summary>
    private static void Execute(Cast c)
    {
        try { Techniques.Execute(c); }
        catch (System.Exception e) { Plugin.Log.LogError($"Cast {c.Tech} failed: {e}"); }
    }
}
