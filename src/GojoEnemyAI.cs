/*
 * Runs the Gojo boss as a small state machine, driven from Update on the host only. The spawn
 * timer, OnSeen and Provoke switch states. Fight chooses how to move and starts at most one attack
 * per frame, sending each one through SukunaNet.SendEnemy. Charging holds still, then fires the
 * Purple that Fight began. Countdown fields shared by these methods gate the attacks, the teleport
 * and the Infinity resistance. ProvokedFx and DefeatedFx play effects, and DefeatedFx also marks
 * the boss Dead.
 */
using UnityEngine;
using UnityEngine.AI;

namespace SukunaMod
{
    // Host-side brain. Roams until provoked, then holds casting range and
    // teleports near the target when it is far away or out of sight.
    internal sealed class GojoEnemyAI : BossAI
    {
        /// <summary>
        /// Spawn waits 2 s. Watch is entered only from Roam, through OnSeen. Charging always
        /// returns to Fight. Dead makes Update return at once.
        /// </summary>
        private enum State { Spawn, Roam, Watch, Fight, Charging, Dead }

        private State state;
        /// <summary>
        /// Except for noSightTimer, which counts up, these count down every frame and are allowed
        /// to go negative. A value of zero or less means ready.
        /// </summary>
        private float stateTimer, attackTimer, teleportTimer, infinityDown, noSightTimer;
        private float redCd, blueCd, purpleCd, voidCd, strikeCd;
        /// <summary>
        /// The player the boss stares at while in Watch. It is cleared when Watch ends.
        /// </summary>
        private PlayerAvatar watched;

        protected override void OnSpawned() { SetState(State.Spawn); }

        /// <summary>
        /// Ignored once aggro is on. A player within 6 m is remembered, but the state only moves to
        /// Watch from Roam.
        /// </summary>
        protected override void OnSeen(PlayerAvatar p)
        {
            if (Aggro) return;
            if (Vector3.Distance(p.transform.position, transform.position) < 6f) { watched = p; if (state == State.Roam) SetState(State.Watch); }
        }

        protected override void OnDied() { state = State.Dead; }

        protected override void DropLoot(Vector3 at)
        {
            if (BandanaItem.Item) REPOLib.Modules.Items.SpawnItem(BandanaItem.Item, at + Vector3.up * 0.3f, Quaternion.identity);
        }

        /// <summary>
        /// On the first provoke the boss gets a 1.2 s grace before attacking and announces itself.
        /// Later provokes only refresh aggroTimer to 45 and switch the target when a player is
        /// given. A Charging boss is not pulled out of its cast.
        /// </summary>
        protected override void Provoke(PlayerAvatar who)
        {
            bool fresh = !Aggro;
            aggroTimer = 45f;
            if (who) target = who;
            if (fresh) { attackTimer = 1.2f; Announce(); }
            if (state != State.Charging && state != State.Dead) SetState(State.Fight);
        }

        /// <summary>
        /// Resetting stateTimer matters because Spawn, Watch and Charging all measure elapsed time
        /// from the moment the state was entered.
        /// </summary>
        private void SetState(State s) { state = s; stateTimer = 0f; }

        private void Update()
        {
            if (!Host || !enemy || state == State.Dead) return;
            // Every timer and cooldown ticks before the Busy check, so cooldowns keep running
            // while the boss is busy.
            float dt = Time.deltaTime; stateTimer += dt; aggroTimer -= dt; attackTimer -= dt; teleportTimer -= dt; infinityDown -= dt;
            redCd -= dt; blueCd -= dt; purpleCd -= dt; voidCd -= dt; strikeCd -= dt;
            if (Busy) return;
            // Infinity returns once its downtime is over and it isn't stunned.
            if (infinityDown <= 0f && !enemy.IsStunned() && enemy.HasHealth) enemy.Health.OverrideDamageResistance(0.5f, 0.25f);
            // A stunned boss stops moving and skips both its state logic and its facing for this
            // frame.
            if (enemy.IsStunned()) { enemy.NavMeshAgent.Stop(0.2f); return; }
            switch (state)
            {
                case State.Spawn: if (stateTimer > 2f) SetState(Aggro ? State.Fight : State.Roam); break;
                case State.Roam: if (Aggro) SetState(State.Fight); else Roam(1.6f); break;
                case State.Watch: Watch(); break;
                case State.Fight: Fight(); break;
                case State.Charging: Charging(); break;
            }
            // Spawn and Roam pass null, so no target is faced in those states.
            Face(state == State.Fight || state == State.Charging ? target : state == State.Watch ? watched : null);
        }

        private void Watch()
        {
            if (Aggro) { SetState(State.Fight); return; }
            enemy.NavMeshAgent.Stop(0.2f);
            // Watch ends after 4 s, when the watched player is gone, or when they move more than 9
            // m away.
            if (!watched || stateTimer > 4f || Vector3.Distance(watched.transform.position, transform.position) > 9f) { watched = null; SetState(State.Roam); }
        }

        private void Fight()
        {
            // Dropping aggro clears the target. If the target becomes invalid, the nearest player
            // within 30 m replaces it.
            if (!Aggro) { target = null; SetState(State.Roam); return; }
            if (!Valid(target)) target = NearestPlayer(30f, false);
            if (!target) return;
            Vector3 from = Center, to = BossHits.Center(target);
            float dist = Vector3.Distance(from, to);
            bool sees = Combat.LineOfSight(from, to);
            // This resets whenever the target is seen, so only continuous loss of sight counts
            // toward the 3 s blink trigger.
            noSightTimer = sees ? 0f : noSightTimer + Time.deltaTime;
            // Blink when far, or after losing sight for a while.
            if (teleportTimer <= 0f && (dist > 16f || noSightTimer > 3f))
            {
                // The 5 s timer is set even when the teleport fails, which limits how often it is
                // tried. A successful blink guarantees at least 0.6 s before the next attack.
                // Returning skips movement and attacks for this frame.
                teleportTimer = 5f;
                if (TeleportAround(target, 6f, Tech.EnemyTeleport)) attackTimer = Mathf.Max(attackTimer, 0.6f);
                return;
            }
            // Close in when far, back off when close while the strike is cooling down, otherwise hold.
            enemy.NavMeshAgent.OverrideAgent(3.2f, 12f, 0.2f);
            // Distance bands: beyond 9 m the boss chases. Under 3.5 m, while the strike is cooling
            // down, it walks to a navmesh point sampled within 3 m of a spot 4 m directly away
            // from the target. Otherwise it stands still.
            if (dist > 9f) enemy.NavMeshAgent.SetDestination(target.transform.position);
            else if (dist < 3.5f && strikeCd > 0f) { if (NavMesh.SamplePosition(transform.position + (transform.position - target.transform.position).normalized * 4f, out var back, 3f, NavMesh.AllAreas)) enemy.NavMeshAgent.SetDestination(back.position); }
            else enemy.NavMeshAgent.Stop(0.2f);
            if (attackTimer > 0f) return;
            float hpFrac = HealthFraction;
            Vector3 hand = HandPoint.position;
            Vector3 aim = (to - hand).normalized;
            // Attacks are checked in priority order: strike, Void, Purple, Red, Blue. Each branch
            // returns, so only one attack fires per frame. For example, at 30% health within 9 m
            // with Void ready, Void wins over Purple.
            if (dist < 3.2f && strikeCd <= 0f)
            {
                strikeCd = 1.5f; attackTimer = 1.0f;
                SukunaNet.SendEnemy(Tech.EnemyStrike, this, from, (to - from).normalized); return;
            }
            if (hpFrac < 0.35f && voidCd <= 0f && dist < 9f)
            {
                // Setting infinityDown stops the resistance override in Update from being
                // reapplied for 4 s.
                voidCd = 60f; attackTimer = 1.2f; infinityDown = 4f;
                SukunaNet.SendEnemy(Tech.EnemyVoid, this, from, aim); return;
            }
            if (hpFrac < 0.5f && purpleCd <= 0f && sees)
            {
                purpleCd = 22f;
                // No attackTimer is set here, because Charging sets it to 2 once the charge ends.
                SukunaNet.SendEnemy(Tech.EnemyPurpleCharge, this, hand, aim); SetState(State.Charging); return;
            }
            // Red is chosen when Blue is on cooldown, or otherwise on a 55% roll, which leaves the
            // rest to Blue.
            if (sees && dist < 14f && redCd <= 0f && (blueCd > 0f || Random.value < 0.55f))
            {
                redCd = 4f; attackTimer = 1.4f;
                SukunaNet.SendEnemy(Tech.EnemyRed, this, hand, aim); return;
            }
            if (sees && dist < 16f && blueCd <= 0f)
            {
                blueCd = 6f; attackTimer = 1.6f;
                // The extra value is how far the Blue orb travels. It stops 2.8 m short of the
                // target, with a floor of 1.5 m. At 10 m it travels 7.2 m; at 3.5 m it travels 1.5
                // m.
                SukunaNet.SendEnemy(Tech.EnemyFirst, this, hand, aim, Mathf.Max(1.5f, dist - 2.8f)); return;
            }
        }

        /// <summary>
        /// Holds still for 1.4 s, then fires Purple 1 m ahead of the hand if the target is still
        /// valid. Either way the boss returns to Fight with a 2 s attack delay.
        /// </summary>
        private void Charging()
        {
            enemy.NavMeshAgent.Stop(0.2f);
            if (stateTimer < 1.4f) return;
            if (Valid(target))
            {
                Vector3 hand = HandPoint.position, aim = (BossHits.Center(target) - hand).normalized;
                SukunaNet.SendEnemy(Tech.EnemyPurple, this, hand + aim * 1f, aim);
                infinityDown = 5f;
            }
            attackTimer = 2f; SetState(State.Fight);
        }

        /// <summary>
        /// The banner is shown only to a local player within 25 m of the cast origin.
        /// </summary>
        internal override void ProvokedFx(Cast c)
        {
            if (Model) Model.SetAggro(45f);
            Vfx.Burst(c.Origin, GojoStats.BlueCore, GojoStats.Blue, 30, 4f, 0.15f, 0.8f, 0f, Vfx.GlowMat, 0.6f);
            Sfx.Play(SfxId.Domain, c.Origin, 0.4f);
            var me = PlayerAvatar.instance;
            if (me && Vector3.Distance(me.transform.position, c.Origin) < 25f) Hud.Banner("SATORU GOJO", "\"I alone am the honored one.\"", GojoStats.Blue, 3f);
        }

        internal override void DefeatedFx(Cast c)
        {
            // Setting Dead here stops Update from running any more AI on this instance.
            state = State.Dead;
            Vfx.Burst(c.Origin, GojoStats.BlueCore, GojoStats.Purple, 60, 6f, 0.2f, 1.2f, -0.1f, Vfx.GlowMat, 0.6f);
            Vfx.LightFlash(c.Origin, GojoStats.Blue, 8f, 12f, 1f);
            Vfx.Shake(c.Origin, 6f, 0.6f);
            Sfx.Play(SfxId.Boom, c.Origin, 0.7f);
            Hud.Banner("SATORU GOJO DEFEATED", "His blindfold lies where he fell", GojoStats.Blue, 4f);
        }
    }
}
