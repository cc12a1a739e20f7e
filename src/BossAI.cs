/*
 * Base behaviour for a boss enemy. Awake caches the Enemy and PhotonView, assigns a negative local
 * id and adds the instance to the static All list, which Find and First search. Start links the
 * model, adds a hitbox and subscribes to the enemy's spawn, hurt, object-hurt, grab, vision and
 * death events. Those hooks act only on the host, except the death bookkeeping, and turn each
 * event into the abstract OnSpawned, Provoke, OnSeen or DropLoot calls that subclasses supply.
 * Protected helpers cover roaming, facing and teleporting. BossHits offers static hit tests around
 * the local player and nearest-player searches.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

namespace SukunaMod
{
    /// <summary>Shared machinery for a named spirit: aggro, hit detection, telegraphing casts and sound.</summary>
    internal abstract class BossAI : MonoBehaviour
    {
        internal Enemy enemy;
        internal BossModel Model;
        internal bool Dead;
        protected Photon.Pun.PhotonView view;
        protected PlayerAvatar target;
        protected float aggroTimer;
        private int localId;
        /// <summary>
        /// Guards DropLoot so one life drops loot once; reset on every spawn.
        /// </summary>
        private bool dropped;

        internal static readonly List<BossAI> All = new List<BossAI>();
        private static int nextLocalId = 1;

        /// <summary>
        /// The Photon view id when there is one, otherwise the negative local id (-1, -2, ...), so
        /// an instance without a network view still gets its own id apart from the positive view
        /// ids.
        /// </summary>
        internal int NetId => view && view.ViewID != 0 ? view.ViewID : localId;
        internal Transform HandPoint => Model && Model.Hand ? Model.Hand : transform;
        internal bool Aggro => aggroTimer > 0f;
        protected static bool Host => SemiFunc.IsMasterClientOrSingleplayer();

        internal Vector3 Center => enemy && enemy.CenterTransform ? enemy.CenterTransform.position : transform.position + Vector3.up;

        /// <summary>
        /// Current over maximum health, with the maximum floored at 1 to avoid dividing by zero:
        /// 450 of 900 gives 0.5. It returns 1 when the enemy has no health component.
        /// </summary>
        internal float HealthFraction => enemy && enemy.HasHealth ? (float)enemy.Health.healthCurrent / Mathf.Max(1, enemy.Health.health) : 1f;

        /// <summary>
        /// Linear search of live bosses; returns the first match or null.
        /// </summary>
        internal static BossAI Find(int id)
        {
            foreach (BossAI a in All)
            {
                if (a && a.NetId == id)
                {
                    return a;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first registered boss of the requested subtype, or null.
        /// </summary>
        internal static T First<T>() where T : BossAI
        {
            foreach (BossAI a in All)
            {
                if (a is T t)
                {
                    return t;
                }
            }
            return null;
        }

        protected virtual void Awake()
        {
            enemy = GetComponent<Enemy>();
            view = GetComponent<Photon.Pun.PhotonView>();
            localId = -(nextLocalId++);
            All.Add(this);
        }

        protected virtual void Start()
        {
            // The model lives on the Visual sibling branch, so it is searched from the parent;
            // this also hands the model a back-reference.
            Model = transform.parent ? transform.parent.GetComponentInChildren<BossModel>(true) : null;
            if (Model)
            {
                Model.Ai = this;
            }
            BossHitbox.Add(enemy, Model ? Model.transform : null, 2.4f, 0.42f);

            // Each listener is added only when the enemy reports that component.
            if (enemy.HasStateSpawn && enemy.StateSpawn)
            {
                enemy.StateSpawn.OnSpawn.AddListener(SpawnHook);
            }
            if (enemy.HasHealth && enemy.Health)
            {
                enemy.Health.onHurt.AddListener(HurtHook);
                enemy.Health.onObjectHurt.AddListener(ObjectHurtHook);
                enemy.Health.onDeath.AddListener(DeathHook);
            }
            if (enemy.HasRigidbody && enemy.Rigidbody)
            {
                enemy.Rigidbody.onGrabbed.AddListener(GrabHook);
            }
            if (enemy.HasVision && enemy.Vision)
            {
                enemy.Vision.onVisionTriggered.AddListener(VisionHook);
            }
        }

        protected virtual void OnDestroy()
        {
            All.Remove(this);
        }

        private void SpawnHook()
        {
            if (!Host)
            {
                return;
            }
            // A respawn clears the death and loot flags, and OnSpawned runs only if
            // SemiFunc.EnemySpawn accepts the spawn.
            dropped = false;
            Dead = false;
            if (SemiFunc.EnemySpawn(enemy))
            {
                OnSpawned();
            }
        }

        private void HurtHook()
        {
            if (!Host || Dead)
            {
                return;
            }
            // The attacker is credited when known; otherwise the nearest valid player within 25 m
            // is blamed without a sight check. Provoke may receive null if no one is near.
            PlayerAvatar who = enemy.Health.onObjectHurtPlayer;
            if (!who)
            {
                who = NearestPlayer(range: 25f, needSight: false);
            }
            Provoke(who);
        }

        private void ObjectHurtHook()
        {
            if (Host && !Dead && enemy.Health.onObjectHurtPlayer)
            {
                Provoke(enemy.Health.onObjectHurtPlayer);
            }
        }

        private void GrabHook()
        {
            if (Host && !Dead && enemy.Rigidbody.onGrabbedPlayerAvatar)
            {
                Provoke(enemy.Rigidbody.onGrabbedPlayerAvatar);
            }
        }

        private void VisionHook()
        {
            if (!Host || Dead)
            {
                return;
            }
            PlayerAvatar p = enemy.Vision.onVisionTriggeredPlayer;
            if (p)
            {
                OnSeen(p);
            }
        }

        /// <summary>
        /// The Dead guard makes this run once per life. OnDied runs on every client, but only the
        /// host broadcasts the defeat, drops loot and despawns. It then sets the despawn timer to
        /// 10,000,000 s, far above the 60–90 s the prefab is given.
        /// </summary>
        private void DeathHook()
        {
            if (Dead)
            {
                return;
            }
            Dead = true;
            OnDied();
            if (!Host)
            {
                return;
            }

            Vector3 at = Center;
            SukunaNet.SendEnemy(Tech.EnemyDefeated, this, at, Vector3.up, 0f, 0);
            if (!dropped)
            {
                dropped = true;
                DropLoot(at);
            }
            enemy.EnemyParent.Despawn();
            enemy.EnemyParent.DespawnedTimer = 10000000f;
        }

        protected virtual void OnDied()
        {
        }

        protected static bool Valid(PlayerAvatar p) => p && !p.deadSet && !p.isDisabled;

        /// <summary>
        /// The distance limit starts at range, so only players strictly closer count. The optional
        /// sight test runs from 1.6 m above the boss to the player's chest. Returns null when no
        /// one qualifies.
        /// </summary>
        protected PlayerAvatar NearestPlayer(float range, bool needSight = false)
        {
            PlayerAvatar best = null;
            float bestDist = range;
            foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
            {
                if (!Valid(p))
                {
                    continue;
                }
                float d = Vector3.Distance(p.transform.position, transform.position);
                if (d >= bestDist)
                {
                    continue;
                }
                if (needSight && !Combat.LineOfSight(transform.position + Vector3.up * 1.6f, BossHits.Center(p)))
                {
                    continue;
                }
                best = p;
                bestDist = d;
            }
            return best;
        }

        /// <summary>
        /// True while there is no enemy, it is despawning, or its parent is not spawned; it marks
        /// frames when behaviour should not run.
        /// </summary>
        protected bool Busy => !enemy || enemy.CurrentState == EnemyState.Despawn || !enemy.EnemyParent.Spawned;

        // ---- movement helpers --------------------------------------------------------------

        protected Vector3 roamTarget;
        private float roamTimer;

        /// <summary>
        /// Re-applies the speed override every call. A new target is chosen every 12 s or on coming
        /// within 1.5 m: a level point 5–18 m away, jittered by up to 2 m and snapped to the
        /// NavMesh within 4 m. If that fails, the old target is kept.
        /// </summary>
        protected void Roam(float speed)
        {
            enemy.NavMeshAgent.OverrideAgent(speed, 6f, 0.2f);
            roamTimer -= Time.deltaTime;
            if (roamTimer <= 0f || Vector3.Distance(transform.position, roamTarget) < 1.5f)
            {
                roamTimer = 12f;
                LevelPoint lp = SemiFunc.LevelPointGet(transform.position, 5f, 18f);
                if (lp && NavMesh.SamplePosition(lp.transform.position + Random.insideUnitSphere * 2f, out NavMeshHit hit, 4f, NavMesh.AllAreas))
                {
                    roamTarget = hit.position;
                }
            }
            enemy.NavMeshAgent.SetDestination(roamTarget);
        }

        /// <summary>
        /// Turns toward the player, or otherwise along the current movement when its squared speed
        /// exceeds 0.05. The direction is flattened to the ground plane, and near-zero directions
        /// are skipped so LookRotation never gets a zero vector.
        /// </summary>
        protected void Face(PlayerAvatar p)
        {
            Vector3 toward = Vector3.zero;
            if (p)
            {
                toward = p.transform.position - transform.position;
            }
            else if (enemy.NavMeshAgent.AgentVelocity.sqrMagnitude > 0.05f)
            {
                toward = enemy.NavMeshAgent.AgentVelocity;
            }
            toward.y = 0f;
            if (toward.sqrMagnitude < 0.01f)
            {
                return;
            }
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(toward), Time.deltaTime * 8f);
        }

        /// <summary>
        /// Picks a point the given distance from the player at a random yaw and snaps it to the
        /// NavMesh within 4 m. On failure the boss stays put and false is returned. On success the
        /// network event carries the start point, the displacement and its length.
        /// </summary>
        protected bool TeleportAround(PlayerAvatar p, float distance, Tech tech)
        {
            Vector3 from = transform.position;
            Vector3 to = p.transform.position + Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward * distance;
            if (!NavMesh.SamplePosition(to, out NavMeshHit hit, 4f, NavMesh.AllAreas))
            {
                return false;
            }
            enemy.EnemyTeleported(hit.position);
            SukunaNet.SendEnemy(tech, this, from, hit.position - from, Vector3.Distance(from, hit.position), 0);
            return true;
        }

        // ---- telegraph ---------------------------------------------------------------------

        protected void Announce()
        {
            // Broadcasts the provoke tell from the hand, or from the boss itself when the model
            // has no hand.
            SukunaNet.SendEnemy(Tech.EnemyProvoked, this, HandPoint.position, transform.forward, 0f, 0);
        }

        internal abstract void ProvokedFx(Cast c);
        internal abstract void DefeatedFx(Cast c);

        protected abstract void OnSpawned();
        protected abstract void OnSeen(PlayerAvatar p);
        protected abstract void Provoke(PlayerAvatar who);
        protected abstract void DropLoot(Vector3 at);
    }

    /// <summary>
    /// Static hit helpers that measure against the player's chest, 0.9 m above the feet.
    /// </summary>
    internal static class BossHits
    {
        /// <summary>The chest, not the ankles.</summary>
        internal static Vector3 Center(PlayerAvatar p) =>
            p.transform.position + Vector3.up * 0.9f;

        /// <summary>
        /// True only when the local player is valid, their chest is within radius of p, and, if
        /// asked, a line of sight runs from p to that chest.
        /// </summary>
        internal static bool LocalNear(Vector3 p, float radius, bool needSight, out PlayerAvatar me)
        {
            if (!LocalTarget(out me))
            {
                return false;
            }
            Vector3 to = Center(me);
            if (Vector3.Distance(to, p) > radius)
            {
                return false;
            }
            return !needSight || Combat.LineOfSight(p, to);
        }

        internal static bool LocalTarget(out PlayerAvatar me)
        {
            // A player without a health component is not a valid target.
            me = PlayerAvatar.instance;
            return me && !me.deadSet && !me.isDisabled && me.playerHealth;
        }

        /// <summary>
        /// Credits the damage to the cast's boss index, or -1 without one, and skips zero or
        /// negative damage. A push under 0.1 in length, or a player with no tumble, means no
        /// knockback. Otherwise the player is made to tumble for tumbleTime seconds and the force
        /// is applied.
        /// </summary>
        internal static void Hurt(Cast c, PlayerAvatar me, int damage, Vector3 push = default, float tumbleTime = 1.5f)
        {
            int id = c.Enemy && c.Enemy.enemy ? SemiFunc.EnemyGetIndex(c.Enemy.enemy) : -1;
            if (damage > 0)
            {
                me.playerHealth.Hurt(damage, true, id, false);
            }
            if (push.sqrMagnitude > 0.01f && me.tumble)
            {
                me.tumble.TumbleRequest(true, false);
                me.tumble.TumbleOverrideTime(tumbleTime);
                me.tumble.TumbleForce(push);
            }
        }

        /// <summary>
        /// Unlike the instance NearestPlayer, this measures to chest height and has no sight check.
        /// </summary>
        internal static PlayerAvatar NearestPlayer(Vector3 from, float range)
        {
            PlayerAvatar best = null;
            float bestDist = range;
            foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
            {
                if (p && !p.deadSet && !p.isDisabled)
                {
                    float d = Vector3.Distance(Center(p), from);
                    if (d < bestDist)
                    {
                        bestDist = d;
                        best = p;
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// Returns the first valid player in list order whose chest lies within radius of the
        /// segment from a to b, not the closest one. at is that chest point, or zero when nobody is
        /// hit.
        /// </summary>
        internal static bool AnyPlayerNear(Vector3 a, Vector3 b, float radius, out Vector3 at)
        {
            foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
            {
                if (!p || p.deadSet || p.isDisabled)
                {
                    continue;
                }
                Vector3 c = Center(p);
                if (Combat.DistanceToSegment(c, a, b) < radius)
                {
                    at = c;
                    return true;
                }
            }
            at = Vector3.zero;
            return false;
        }
    }
}
