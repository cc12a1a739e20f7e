/*
 * Dispatches each received cast on this client to the handler for its technique. Before dispatch,
 * a hostile cast refreshes the boss model's aggression, and most hostile casts also count as a
 * cast by the model. The switch sends player and enemy variants of the same Gojo technique to one
 * handler. It routes finger, blindfold and talisman events to FingerEvents and summon hits and
 * deaths to Summon; a technique with no case does nothing.
 */
using UnityEngine;

namespace SukunaMod {
    /// <summary>Runs a received cast on this client by dispatching on its technique.</summary>
    internal static class Techniques {
        internal static void Execute(Cast c) {
            // Hostile casts keep the boss model aggressive; a teleport or a
            // provocation doesn't count as a cast of its own.
            if (c.Hostile && c.Enemy.Model != null && c.Tech != Tech.EnemyDefeated) {
                if (c.Tech != Tech.EnemyTeleport && c.Tech != Tech.EnemyProvoked)
                    c.Enemy.Model.OnCast();
                c.Enemy.Model.SetAggro(45f);
            }

            switch (c.Tech) {
                case Tech.Dismantle: Dismantle.Run(c, false); break;
                case Tech.DismantleBarrage: Dismantle.Run(c, true); break;
                case Tech.Cleave: Cleave.Run(c); break;
                case Tech.Spiderweb: Spiderweb.Run(c); break;
                case Tech.FugaCharge: Fuga.Charge(c); break;
                case Tech.Fuga: Fuga.Fire(c); break;
                case Tech.Rct: ReverseCursedTechnique.Pulse(c); break;
                case Tech.Shrine: ShrineDomain.Run(c); break;
                case Tech.WorldSlashChant: WorldSlash.Chant(c); break;
                case Tech.WorldSlash: WorldSlash.Run(c); break;
                case Tech.ChargeCancel:
                    // One cancel message goes to all four charge and chant handlers with the same
                    // key, so the sender doesn't have to say which one it is cancelling.
                    Fuga.StopCharge(c.Key);
                    WorldSlash.StopChant(c.Key);
                    HollowPurple.StopCharge(c.Key);
                    Mahoraga.StopChant(c.Key);
                    break;
                case Tech.FingerEaten: FingerEvents.Eaten(c); break;
                case Tech.FingerRejected: FingerEvents.Rejected(c); break;
                case Tech.BlindfoldWorn: FingerEvents.BlindfoldWorn(c); break;
                case Tech.BlindfoldRejected:
                    // Rejection banners appear only on the caster's client.
                    if (c.Local) Hud.Banner("YOU ALREADY SEE WITH THE SIX EYES", "", GojoStats.Blue, 2.5f);
                    break;
                // Player and enemy variants share one handler and receive the same cast data.
                case Tech.GojoBlue: case Tech.EnemyFirst: BlueOrb.Run(c); break;
                case Tech.GojoRed: case Tech.EnemyRed: RedBlast.Run(c); break;
                case Tech.GojoPurpleCharge: case Tech.EnemyPurpleCharge: HollowPurple.Charge(c); break;
                case Tech.GojoPurple: case Tech.EnemyPurple: HollowPurple.Fire(c); break;
                case Tech.GojoBlink: case Tech.EnemyTeleport: Blink.Run(c); break;
                case Tech.GojoInfinity: InfinityPulse.Run(c); break;
                case Tech.GojoVoid: case Tech.EnemyVoid: VoidDomain.Run(c); break;
                case Tech.EnemyStrike: GojoStrike.Run(c); break;
                // Enemy-only effects go to the enemy object carried in the cast.
                case Tech.EnemyProvoked: c.Enemy.ProvokedFx(c); break;
                case Tech.EnemyDefeated: c.Enemy.DefeatedFx(c); break;
                case Tech.TalismanUsed: FingerEvents.TalismanUsed(c); break;
                case Tech.TalismanRejected:
                    if (c.Local) Hud.Banner("THE TEN SHADOWS ALREADY ANSWER YOU", "", MegumiStats.Shadow, 2.5f);
                    break;
                case Tech.MegumiDogs: DivineDogs.Run(c); break;
                case Tech.MegumiNue: NueStrike.Run(c); break;
                case Tech.MegumiShadowStep: ShadowStep.Run(c); break;
                case Tech.MegumiToad: ToadTongue.Run(c); break;
                case Tech.MegumiElephant: MaxElephant.Run(c); break;
                case Tech.MegumiDomain: ShadowGarden.Run(c); break;
                case Tech.MegumiMahoragaChant: Mahoraga.Chant(c); break;
                case Tech.MegumiMahoraga: Mahoraga.Summon(c); break;
                case Tech.MegumiSerpent: GreatSerpent.Run(c); break;
                case Tech.MegumiRabbits: RabbitEscape.Run(c); break;
                case Tech.MegumiDeer: RoundDeer.Run(c); break;
                case Tech.MegumiOx: PiercingOx.Run(c); break;
                case Tech.MegumiTiger: TigerFuneral.Run(c); break;
                // Summon hits and kills are sent by the host's TakeDamage, with the summon id in
                // c.Extra.
                case Tech.SummonHit: Summon.Hit(c); break;
                case Tech.SummonKilled: Summon.Killed(c); break;
            }
        }
    }
}
