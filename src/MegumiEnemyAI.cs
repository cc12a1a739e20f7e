/*
 * Runs the boss on the host only. Update counts down every timer, stops movement while stunned,
 * then dispatches on a state machine; nothing runs in Dead. Spawn leads to Roam or Fight, Roam can
 * turn to Watch when a player comes close, and Provoke switches to Fight and refreshes aggroTimer.
 * Fight handles movement and the shadow step, then, when attackTimer has run out, picks the first
 * technique in a fixed priority list whose cooldown, range and sight allow it. Chant summons
 * Mahoraga once at low health. Every attack goes out through SukunaNet.SendEnemy.
 */
using UnityEngine;
using UnityEngine.AI;

namespace SukunaMod;

/// <summary>
/// Boss that roams until provoked, then fights with shadow summons and
/// chants a final summon at low health.
/// </summary>
internal sealed class MegumiEnemyAI : BossAI
{
    private enum State { Spawn, Roam, Watch, Fight, Chant, Dead }
    private State state;
    /// <summary>
    /// Countdown timers are ready at zero or below; stateTimer instead counts up from the last
    /// SetState.
    /// </summary>
    private float stateTimer, attackTimer, stepCd, noSightTimer;
    /// <summary>
    /// Fields start at 0, so every technique is ready on the first fight.
    /// </summary>
    private float dogsCd, nueCd, toadCd, elephantCd, gardenCd;
    private float serpentCd, rabbitCd, deerCd, oxCd, tigerCd;
    /// <summary>
    /// Makes the low-health chant happen once; cleared on spawn and when a stun breaks the chant.
    /// </summary>
    private bool summoned;
    private PlayerAvatar watched;

    protected override void OnSpawned()
    {
        summoned = false;
        SetState(State.Spawn);
    }

    /// <summary>
    /// Ignored once aggressive; a player within 6 m becomes watched, but only Roam switches to
    /// Watch.
    /// </summary>
    protected override void OnSeen(PlayerAvatar p)
    {
        if (Aggro) return;
        if (Vector3.Distance(p.transform.position, transform.position) < 6f)
        {
            watched = p;
            if (state == State.Roam) SetState(State.Watch);
        }
    }

    protected override void OnDied() => state = State.Dead;

    protected override void DropLoot(Vector3 at)
    {
        // Drops the talisman slightly above the spot with a random yaw, only if that item is
        // registered.
        if (TalismanItem.Item != null)
            REPOLib.Modules.Items.SpawnItem(TalismanItem.Item, at + Vector3.up * 0.3f,
                Quaternion.Euler(0, Random.Range(0f, 360f), 0));
    }

    protected override void Provoke(PlayerAvatar who)
    {
        // Every provoke refreshes the 45 s aggro window; only the first gives a 1 s wind-up, makes
        // the dogs ready and announces the boss.
        bool first = !Aggro;
        aggroTimer = 45f;
        if (who) target = who;
        if (first)
        {
            attackTimer = 1f;
            dogsCd = 0f;
            Announce();
        }
        // A chant or death is never interrupted by a provoke.
        if (state != State.Chant && state != State.Dead) SetState(State.Fight);
    }

    private void SetState(State s)
    {
        state = s;
        stateTimer = 0f;
    }

    private void Update()
    {
        // No timer advances on clients, without an enemy, or after death.
        if (!BossAI.Host || !enemy || state == State.Dead) return;
        float dt = Time.deltaTime;
        stateTimer += dt;
        aggroTimer -= dt;
        attackTimer -= dt;
        stepCd -= dt;
        dogsCd -= dt; nueCd -= dt; toadCd -= dt; elephantCd -= dt; gardenCd -= dt;
        serpentCd -= dt; rabbitCd -= dt; deerCd -= dt; oxCd -= dt; tigerCd -= dt;

        // While Busy the timers still count down but no decision is made.
        if (Busy) return;
        if (enemy.IsStunned())
        {
            enemy.NavMeshAgent.Stop(0.2f);
            // A stun during the chant cancels it for everyone and re-arms it so it can be tried
            // again.
            if (state == State.Chant)
            {
                SukunaNet.SendEnemy(Tech.ChargeCancel, this, transform.position, Vector3.up, 0, 0);
                summoned = false;
                SetState(State.Fight);
            }
            return;
        }

        switch (state)
        {
            case State.Spawn:
                // The boss stands for 2 s after spawning.
                if (stateTimer > 2f) SetState(Aggro ? State.Fight : State.Roam);
                break;
            case State.Roam:
                if (Aggro) SetState(State.Fight);
                else Roam(1.7f);
                break;
            case State.Watch: Watch(); break;
            case State.Fight: Fight(); break;
            case State.Chant: Chant(); break;
        }

        // Faces the target in Fight and Chant, the watched player in Watch, and nothing otherwise.
        Face(state == State.Fight || state == State.Chant ? target : state == State.Watch ? watched : null);
    }

    private void Watch()
    {
        if (Aggro) { SetState(State.Fight); return; }
        enemy.NavMeshAgent.Stop(0.2f);
        // Watching starts within 6 m but only ends beyond 9 m, after 4 s, or when the player is
        // gone.
        if (!watched || stateTimer > 4f ||
            Vector3.Distance(watched.transform.position, transform.position) > 9f)
        {
            watched = null;
            SetState(State.Roam);
        }
    }

    private void Fight()
    {
        if (!Aggro) { target = null; SetState(State.Roam); return; }
        // A lost or invalid target is replaced by the nearest player within 30 m.
        if (!Valid(target)) target = NearestPlayer(30f);
        if (!target) return;

        Vector3 from = Center, to = BossHits.Center(target);
        float dist = Vector3.Distance(from, to);
        bool visible = Combat.LineOfSight(from, to);
        // Counts seconds without line of sight, reset the moment the target is seen.
        noSightTimer = visible ? 0f : noSightTimer + Time.deltaTime;

        // Rabbits at close range, and the shadow step comes ready soon after
        if (dist < 3f && rabbitCd <= 0f && attackTimer <= 0f)
        {
            rabbitCd = 15f;
            stepCd = Mathf.Min(stepCd, 0.5f);
            SukunaNet.SendEnemy(Tech.MegumiRabbits, this, transform.position, Vector3.forward);
        }

        // The Shadow Step: closes from range, repositions when crowded or out of sight
        if (stepCd <= 0f && (dist > 18f || noSightTimer > 3f || dist < 2.5f))
        {
            stepCd = 5f;
            // The step takes the whole frame, and a failed teleport still spends the 5 s cooldown.
            if (TeleportAround(target, 9f, Tech.MegumiShadowStep))
                attackTimer = Mathf.Max(attackTimer, 0.6f);
            return;
        }

        enemy.NavMeshAgent.OverrideAgent(3.4f, 12f, 0.2f);
        // Beyond 13 m or out of sight it chases; under 7 m it backs off 5 m on the navmesh; in
        // between it stands still.
        if (dist > 13f || !visible) enemy.NavMeshAgent.SetDestination(target.transform.position);
        else if (dist < 7f)
        {
            if (NavMesh.SamplePosition(
                    transform.position + (transform.position - target.transform.position).normalized * 5f,
                    out var hit, 3f, NavMesh.AllAreas))
                enemy.NavMeshAgent.SetDestination(hit.position);
        }
        else enemy.NavMeshAgent.Stop(0.2f);

        if (attackTimer > 0f) return;

        float hp = HealthFraction;
        Vector3 muzzle = HandPoint.position;
        Vector3 aim = (to - muzzle).normalized;

        // Below 25% health the chant starts before any other attack.
        if (hp < 0.25f && !summoned)
        {
            summoned = true;
            SukunaNet.SendEnemy(Tech.MegumiMahoragaChant, this, muzzle, aim);
            SetState(State.Chant);
            return;
        }

        // The desperation answer: an ad-hoc Chimera Garden
        if (hp < 0.5f && gardenCd <= 0f && dist < 9f)
        {
            gardenCd = 60f;
            attackTimer = 1.5f;
            SukunaNet.SendEnemy(Tech.MegumiDomain, this, transform.position, aim);
            return;
        }

        if (hp < 0.6f && deerCd <= 0f)
        {
            deerCd = 30f;
            attackTimer = 1f;
            SukunaNet.SendEnemy(Tech.MegumiDeer, this, transform.position, transform.forward);
            return;
        }
        // Each branch returns, so at most one attack below fires per frame, in this priority
        // order.
        if (dogsCd <= 0f)
        {
            dogsCd = 14f;
            attackTimer = 1.2f;
            SukunaNet.SendEnemy(Tech.MegumiDogs, this, transform.position, aim);
            return;
        }
        if (visible && elephantCd <= 0f && dist < 20f && dist > 4f)
        {
            elephantCd = 12f;
            attackTimer = 1.6f;
            SukunaNet.SendEnemy(Tech.MegumiElephant, this,
                target.transform.position, TenShadows.Flat(target.transform.position - transform.position));
            return;
        }
        if (serpentCd <= 0f && dist < 18f)
        {
            serpentCd = 10f;
            attackTimer = 1.4f;
            SukunaNet.SendEnemy(Tech.MegumiSerpent, this,
                target.transform.position, TenShadows.Flat(target.transform.position - transform.position));
            return;
        }
        if (visible && oxCd <= 0f && dist > 5f && dist < 25f)
        {
            oxCd = 9f;
            attackTimer = 1.4f;
            SukunaNet.SendEnemy(Tech.MegumiOx, this, transform.position,
                TenShadows.Flat(target.transform.position - transform.position));
            return;
        }
        if (visible && tigerCd <= 0f && dist < 16f)
        {
            tigerCd = 11f;
            attackTimer = 1.4f;
            // Aims at half a metre above the target's feet and passes the distance along.
            Vector3 tAim = target.transform.position + Vector3.up * 0.5f - transform.position;
            SukunaNet.SendEnemy(Tech.MegumiTiger, this, transform.position, tAim.normalized, tAim.magnitude);
            return;
        }
        if (visible && toadCd <= 0f && dist > 4f && dist < 14f)
        {
            toadCd = 8f;
            attackTimer = 1.2f;
            SukunaNet.SendEnemy(Tech.MegumiToad, this, muzzle, aim);
            return;
        }
        if (visible && nueCd <= 0f && dist < 26f)
        {
            nueCd = 5f;
            attackTimer = 1.2f;
            SukunaNet.SendEnemy(Tech.MegumiNue, this, muzzle + aim * 0.8f, aim);
        }
    }

    // ---- The Chant --------------------------------------------------

    private void Chant()
    {
        enemy.NavMeshAgent.Stop(0.2f);
        // Stands still for 1.8 s of chanting before the summon appears.
        if (stateTimer < 1.8f) return;

        // Summon a little way towards the target, or on his own spot if the navmesh has no room
        Vector3 away = TenShadows.Flat(Valid(target) ? target.transform.position - transform.position
                                                     : transform.forward);
        Vector3 at = transform.position + away * 2.5f;
        // The spot 2.5 m toward the target is moved onto the navmesh within 2 m, else the boss's
        // own position is used.
        if (NavMesh.SamplePosition(at, out var hit, 2f, NavMesh.AllAreas)) at = hit.position;
        else at = transform.position;

        SukunaNet.SendEnemy(Tech.MegumiMahoraga, this, at, away);
        // summoned stays true, so the fight continues without another chant.
        attackTimer = 1.5f;
        SetState(State.Fight);
    }

    internal override void ProvokedFx(Cast c)
    {
        if (Model != null) Model.SetAggro(45f);
        ShadowFx.Smoke(c.Origin, 0.5f, 30);
        Sfx.Play(SfxId.Domain, c.Origin, 0.35f);
        var me = PlayerAvatar.instance;
        // The banner only shows to a local player within 25 m of the boss.
        if (me && Vector3.Distance(me.transform.position, c.Origin) < 25f)
            Hud.Banner("MEGUMI FUSHIGURO", "\"I'll save people unequally.\"", MegumiStats.Glow, 3f);
    }

    internal override void DefeatedFx(Cast c)
    {
        state = State.Dead;
        // Sets Dead first so Update stops, then dismisses every summon this boss owns.
        Summon.DismissAll(this);
        ShadowFx.Pool(c.Origin, 2f, 2f);
        ShadowFx.Smoke(c.Origin, 0.8f, 60);
        Vfx.LightFlash(c.Origin, MegumiStats.Glow, 6f, 10f, 1f);
        Vfx.Shake(c.Origin, 5f, 0.5f);
        Sfx.Play(SfxId.Boom, c.Origin, 0.6f);
        Hud.Banner("MEGUMI FUSHIGURO DEFEATED", "His talisman lies where he fell", MegumiStats.Glow, 4f);
    }
}
