/*
 * Drives the level-8 Sukuna boss on the host. Update counts down every timer and cooldown, halts
 * on stun (dropping a barrage and cancelling a charge or chant), then runs the current state:
 * Spawn, Hunt, Fight, Fuga or Chant. Fight casts at most one new attack per pass through a
 * priority chain gated by attackTimer, health fraction, distance, line of sight and per-attack
 * cooldowns. Fuga and Chant are timed states that release their attack and return to Fight. Every
 * cast goes through SukunaNet.SendEnemy, while ProvokedFx and DefeatedFx play the matching effects
 * and DropLoot places finger items.
 */
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

namespace SukunaMod;

/// <summary>
/// Ryomen Sukuna (level 8). Waits a moment after spawning, roams until a player is near,
/// then fights with every technique. Host-only: runs off his attack timers, burst-heals once
/// under 30% hp and chants World Slash under 40% hp.
/// </summary>
internal sealed class SukunaEnemyAI : BossAI
{
    /// <summary>
    /// Sent as the caster level with each cast.
    /// </summary>
    private const int Level = 8;
    private enum State { Spawn, Hunt, Fight, Fuga, Chant, Dead }
    private State state;
    /// <summary>
    /// attackTimer is the shared pause between attacks; each attack sets it afresh.
    /// </summary>
    private float stateTimer, attackTimer, lookTimer;
    /// <summary>
    /// Each attack keeps its own cooldown. These start at zero, so every attack is ready when he
    /// first fights.
    /// </summary>
    private float dismantleCd, cleaveCd, webCd, fugaCd, shrineCd = 0f, slashCd;
    private float barrageCd;
    /// <summary>
    /// Shots still to fire in the current Dismantle barrage, and the countdown to the next one.
    /// </summary>
    private int barrageLeft;
    private float barrageTick;
    /// <summary>
    /// Allows the emergency heal once per spawn.
    /// </summary>
    private bool healed;

    protected override void OnSpawned()
    {
        healed = false;
        SetState(State.Spawn);
    }

    protected override void OnSeen(PlayerAvatar p) => Provoke(p);

    protected override void OnDied()
    {
        state = State.Dead;
    }

    protected override void DropLoot(Vector3 at)
    {
        //  Drops his fingers in a ring where he falls.
        if (!FingerItem.Item) return;
        // Places the fingers evenly on a 0.35 m ring, 0.3 m up. With 4 fingers they sit at 0°,
        // 90°, 180° and 270°. A count of 0 spawns nothing.
        int count = SukunaConfig.SukunaFingerDrop.Value;
        for (int i = 0; i < count; i++)
        {
            Vector3 offset = Quaternion.Euler(0, i * 360f / count, 0) * Vector3.forward * 0.35f;
            Items.SpawnItem(FingerItem.Item, at + Vector3.up * 0.3f + offset, Quaternion.Euler(0, Random.Range(0f, 360f), 0));
        }
    }

    protected override void Provoke(PlayerAvatar who)
    {
        // Needs either a valid new player or a still-valid current target.
        if (!Valid(who) && !Valid(target)) return;
        // Read before aggroTimer is reset, so fresh means he was not already aggroed.
        bool fresh = !Aggro;
        aggroTimer = 30f;
        // The target is switched only on fresh aggro or when the current one is invalid. Otherwise
        // he keeps fighting the same player.
        if (Valid(who) && (fresh || !Valid(target))) target = who;
        if (fresh)
        {
            attackTimer = 1f;       //  a second of grace after being seen before he acts
            Announce();
        }
        // Only Hunt moves straight to Fight. Spawn makes its own move after 2 s.
        if (state == State.Hunt) SetState(State.Fight);
    }

    private void SetState(State s)
    {
        state = s;
        stateTimer = 0f;
    }

    private void Update()
    {
        if (!Host || !enemy || state == State.Dead) return;
        float dt = Time.deltaTime;
        // Every counter keeps running even while Busy or stunned, so cooldowns expire in the
        // meantime.
        stateTimer += dt;
        aggroTimer -= dt;
        attackTimer -= dt;
        dismantleCd -= dt;
        cleaveCd -= dt;
        webCd -= dt;
        fugaCd -= dt;
        shrineCd -= dt;
        slashCd -= dt;
        barrageCd -= dt;

        if (Busy) return;
        // A stun halts movement, drops the rest of a barrage and aborts a Fuga or chant with a
        // ChargeCancel.
        if (enemy.IsStunned())
        {
            enemy.NavMeshAgent.Stop(0.2f);
            barrageLeft = 0;
            if (state == State.Fuga || state == State.Chant)
            {
                SukunaNet.SendEnemy(Tech.ChargeCancel, this, transform.position, Vector3.up, 0f, 0, 0);
                SetState(State.Fight);
            }
            return;
        }

        switch (state)
        {
            case State.Spawn:
                // Two seconds after spawning he starts fighting if already aggroed, and otherwise
                // starts hunting.
                if (stateTimer > 2f) SetState(Aggro ? State.Fight : State.Hunt);
                break;
            case State.Hunt:
                Hunt();
                break;
            case State.Fight:
                Fight(dt);
                break;
            case State.Fuga:
                DrawFuga();
                break;
            case State.Chant:
                Chant();
                break;
        }
        // No facing target while hunting.
        Face(state == State.Hunt ? null : target);
    }

    private void Hunt()
    {
        if (Aggro) { SetState(State.Fight); return; }
        // Roams, and every 0.5 s checks for a player within 9 m to provoke.
        Roam(2.2f);
        lookTimer -= Time.deltaTime;
        if (lookTimer > 0f) return;
        lookTimer = 0.5f;
        var p = NearestPlayer(9f, true);
        if (p) Provoke(p);
    }

    private void Fight(float dt)
    {
        // A lost target is replaced by the nearest player within 35 m. If none is found or aggro
        // has lapsed, he goes back to hunting.
        if (!Aggro || !Valid(target))
        {
            target = NearestPlayer(35f, false);
            if (!Aggro || !target) { target = null; SetState(State.Hunt); return; }
        }
        Vector3 at = Center;
        Vector3 tp = BossHits.Center(target);
        float dist = Vector3.Distance(at, tp);
        bool see = Combat.LineOfSight(at, tp);
        // Keeping line of sight holds aggro at 10 s or more.
        if (see) aggroTimer = Mathf.Max(aggroTimer, 10f);

        //  footwork: close in while hidden, hold ~4 m when seen
        enemy.NavMeshAgent.OverrideAgent(4.2f, 14f, 0.2f);
        // Moves toward the target beyond 4.5 m or when hidden, and otherwise stands still.
        if (dist > 4.5f || !see) enemy.NavMeshAgent.SetDestination(target.transform.position);
        else enemy.NavMeshAgent.Stop(0.2f);

        Vector3 hand = HandPoint.position;
        Vector3 dir = (tp - hand).normalized;

        //  Ongoing Dismantle barrage; nothing else is cast until it ends.
        if (barrageLeft > 0)
        {
            // The barrage runs before the attackTimer check and ends the turn. Its 8 shots, 0.1 s
            // apart, take about 0.8 s against the 1.4 s pause set when it started.
            barrageTick -= dt;
            if (barrageTick > 0f) return;
            barrageTick = 0.1f;
            barrageLeft--;
            Vector3 shot = (dir + Random.insideUnitSphere * 0.07f).normalized;
            Vector3 side = Vector3.Cross(Vector3.up, shot).normalized * Random.Range(-0.5f, 0.5f);
            SukunaNet.SendEnemy(Tech.DismantleBarrage, this, hand + side, shot, Random.Range(0f, 360f), 0, lvl: Level);
            return;
        }

        // The checks below are in priority order, so a low-health option that is ready wins over a
        // closer-range one.
        if (attackTimer > 0f) return;
        float hpFrac = HealthFraction;

        // A one-time heal of a quarter of his current health, below 30%.
        if (hpFrac < 0.3f && !healed)
        {
            healed = true;
            attackTimer = 1f;
            enemy.Health.Heal(enemy.Health.health / 4);
            SukunaNet.SendEnemy(Tech.Rct, this, at, Vector3.up, 1f, lvl: Level);
        }
        else if (hpFrac < 0.4f && slashCd <= 0f && see)
        {
            slashCd = 35f;
            SukunaNet.SendEnemy(Tech.WorldSlashChant, this, hand, dir, lvl: Level);
            SetState(State.Chant);
        }
        else if (hpFrac < 0.65f && shrineCd <= 0f && dist < 12f)
        {
            shrineCd = 50f;
            attackTimer = 2f;
            Vector3 flat = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
            SukunaNet.SendEnemy(Tech.Shrine, this, transform.position, flat, lvl: Level);
        }
        else if (dist < 3.2f && cleaveCd <= 0f)
        {
            cleaveCd = 2.2f;
            attackTimer = 0.9f;
            // 20% of his Cleaves are black flashes, flagged 1 to receivers.
            bool black = Random.value < 0.2f;
            SukunaNet.SendEnemy(Tech.Cleave, this, at, (tp - at).normalized, 0f, black ? 1 : 0, Level);
        }
        else if (dist < 7f && webCd <= 0f)
        {
            webCd = 9f;
            attackTimer = 1.2f;
            SukunaNet.SendEnemy(Tech.Spiderweb, this, transform.position, dir, Random.Range(0f, 1000f), lvl: Level);
        }
        else if (see && fugaCd <= 0f && dist > 6f && dist < 30f)
        {
            fugaCd = 15f;
            SukunaNet.SendEnemy(Tech.FugaCharge, this, hand, dir, lvl: Level);
            SetState(State.Fuga);
        }
        //  Dismantle barrage at mid-range
        else if (see && barrageCd <= 0f && dist < 20f)
        {
            // barrageTick of 0 makes the first shot fire on the next Fight pass.
            barrageCd = 8f;
            barrageLeft = 8;
            barrageTick = 0f;
            attackTimer = 1.4f;
        }
        else if (see && dismantleCd <= 0f && dist < 30f)
        {
            dismantleCd = 1.4f;
            attackTimer = 0.6f;
            // The same roll split as the player's Dismantle: 25% in 70–110, the rest in -35 to 35.
            float roll = Random.value < 0.25f ? Random.Range(70f, 110f) : Random.Range(-35f, 35f);
            SukunaNet.SendEnemy(Tech.Dismantle, this, hand, dir, roll, lvl: Level);
        }
    }

    private void DrawFuga()
    {
        enemy.NavMeshAgent.Stop(0.2f);
        // After 1.1 s of charging he fires at the target's current centre, or cancels if the
        // target is gone. Then he pauses 1.5 s.
        if (stateTimer < 1.1f) return;
        if (Valid(target))
        {
            Vector3 hand = HandPoint.position;
            Vector3 dir = (BossHits.Center(target) - hand).normalized;
            SukunaNet.SendEnemy(Tech.Fuga, this, hand + dir * 0.6f, dir, 1f, lvl: Level);
        }
        else SukunaNet.SendEnemy(Tech.ChargeCancel, this, transform.position, Vector3.up, 0f, 0, 0);
        attackTimer = 1.5f;
        SetState(State.Fight);
    }

    private void Chant()
    {
        enemy.NavMeshAgent.Stop(0.2f);
        // Waits the player chant length plus 0.2 s, so 1.8 s, before releasing or cancelling.
        if (stateTimer < SukunaController.ChantDuration + 0.2f) return;
        if (Valid(target))
        {
            Vector3 hand = HandPoint.position;
            Vector3 dir = (BossHits.Center(target) - hand).normalized;
            SukunaNet.SendEnemy(Tech.WorldSlash, this, hand, dir, lvl: Level);
        }
        else SukunaNet.SendEnemy(Tech.ChargeCancel, this, transform.position, Vector3.up, 0f, 0, 0);
        attackTimer = 2f;
        SetState(State.Fight);
    }

    //  Cast FX
    internal override void ProvokedFx(Cast c)
    {
        // Only players within 30 m of the cast origin see the banner and the red flash.
        if (Model) Model.SetAggro(30f);
        Vfx.Burst(c.Origin, new Color(0.6f, 0f, 0.05f, 0.9f), new Color(0.05f, 0f, 0f, 0.9f), 40, 4f, 0.2f, 1f, -0.1f, Vfx.SmokeMat, 0.5f);
        Sfx.Play(SfxId.Domain, c.Origin, 0.5f);
        var me = PlayerAvatar.instance;
        if (me && Vector3.Distance(me.transform.position, c.Origin) < 30f)
        {
            Hud.Banner("RYOMEN SUKUNA", "\"Know your place, fool.\"", Vfx.Red, 3f);
            Hud.Flash(new Color(0.5f, 0f, 0.02f, 0.4f), 0.6f);
        }
    }

    internal override void DefeatedFx(Cast c)
    {
        // Also marks him Dead, so Update stops on any copy that runs this effect.
        state = State.Dead;
        Vfx.Burst(c.Origin, Vfx.Red, Color.black, 70, 6f, 0.25f, 1.3f, -0.1f, Vfx.SmokeMat, 0.6f);
        Vfx.BlackLightning(c.Origin, 8, 2f, 0.6f);
        Vfx.LightFlash(c.Origin, Vfx.Red, 8f, 12f, 1f);
        Vfx.Shake(c.Origin, 6f, 0.6f);
        Sfx.Play(SfxId.Boom, c.Origin, 0.7f);
        // The banner count comes from the local config value, not from what was actually dropped.
        int fingers = SukunaConfig.SukunaFingerDrop.Value;
        Hud.Banner("RYOMEN SUKUNA DEFEATED", $"{fingers} of his fingers lie where he fell", Vfx.Red, 4f);
    }
}
