using UnityEngine;

namespace SukunaMod;

/// <summary>Every technique and event that goes on the wire. It travels as a byte.</summary>
internal enum Tech : byte
{
    Dismantle, DismantleBarrage, Cleave, Spiderweb, FugaCharge, Fuga, Rct, Shrine, WorldSlashChant, WorldSlash,
    ChargeCancel,
    FingerEaten, FingerRejected, BlindfoldWorn, BlindfoldRejected, TalismanUsed, TalismanRejected,
    GojoBlue, GojoRed, GojoPurpleCharge, GojoPurple, GojoBlink, GojoInfinity, GojoVoid,
    MegumiDogs, MegumiNue, MegumiShadowStep, MegumiToad, MegumiElephant, MegumiDomain, MegumiMahoragaChant,
    MegumiMahoraga, MegumiSerpent, MegumiRabbits, MegumiDeer, MegumiOx, MegumiTiger,
    SummonHit, SummonKilled,
    // EnemyFirst is the boss's Blue.
    EnemyFirst, EnemyRed, EnemyPurpleCharge, EnemyPurple, EnemyTeleport, EnemyVoid, EnemyStrike, EnemyProvoked,
    EnemyDefeated,
}

/// <summary>
/// One cast as every runner reads it. Only SukunaNet makes one, and nothing changes it after:
/// Power, Hostile and Local are fixed when it is made, so effects that outlive their caster or
/// boss keep behaving as they did.
/// </summary>
internal sealed class Cast
{
    internal readonly Tech Tech;
    /// <summary>Null for a boss cast.</summary>
    internal readonly PlayerAvatar Caster;
    internal readonly BossAI Enemy;
    /// <summary>Dir is a unit vector; moves send to - from and put the distance in Extra.</summary>
    internal readonly Vector3 Origin, Dir;
    internal readonly float Extra;
    /// <summary>Flags bit 1 is Black Flash. Fingers is the boss level for a boss cast.</summary>
    internal readonly int Flags, Fingers;
    internal readonly float Power;
    internal readonly bool Hostile, Local;

    internal Cast(Tech tech, PlayerAvatar caster, BossAI enemy, Vector3 origin, Vector3 dir, float extra, int flags, int fingers)
    {
        Tech = tech; Caster = caster; Enemy = enemy; Origin = origin; Dir = dir.normalized;
        Extra = extra; Flags = flags; Fingers = fingers;
        Power = SukunaStats.Power(fingers);
        Hostile = enemy != null;
        Local = !Hostile && caster != null && caster == PlayerAvatar.instance;
    }

    /// <summary>The owner of charges and chants: the boss for a hostile cast, else the caster.</summary>
    internal Object Key => Hostile ? Enemy : Caster;
}
