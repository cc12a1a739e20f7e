/*
 * Gathers the damage, knockback and break-impulse helpers that technique code calls against
 * enemies, door hinges, loose physics props and the local player. Every helper that changes the
 * world first checks IsHost, so clients calling the same helpers do nothing. Area hits go through
 * paired Sphere, Capsule and Box wrappers. Each wrapper runs a physics overlap on a cached layer
 * mask, hurts summons through Summon and then hands the colliders to a shared worker. Door hinges
 * keep their remaining health in one static table shared by every caller. An optional `once` set
 * lets several volumes of one technique hit each object a single time.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SukunaMod
{
    /// <summary>
    /// Shared combat helpers for all the technique controllers. Damage is only ever applied by the host
    /// (enemies use the game's own health system; items and valuables are plain Rigidbodies). Doors are
    /// cut through their PhysGrabHinge, which is destroyed once its tracked health runs out.
    /// </summary>
    internal static class Combat
    {
        /// <summary>
        /// Chooses which break impulse a prop receives in HitObjects and how much SummonDamage
        /// deals; Slash behaves like Light and Sever like Heavy there, while None sets no impulse.
        /// </summary>
        internal enum Impact { None, Light, Medium, Heavy, Slash, Sever }

        /// <summary>
        /// Health of a single door hinge before it is destroyed.
        /// </summary>
        internal const float DoorHealth = 100f;
        /// <summary>
        /// Remaining health per hinge, shared across every technique and kept until the hinge
        /// breaks; a hinge missing from the table counts as full DoorHealth.
        /// </summary>
        private static readonly Dictionary<PhysGrabHinge, float> doorHealth = new Dictionary<PhysGrabHinge, float>();

        internal static bool IsHost => SemiFunc.IsMasterClientOrSingleplayer();

        /// <summary>
        /// -1 marks the mask as not yet looked up; the hinge and prop masks below use the same
        /// pattern, so each layer lookup runs once, on first use.
        /// </summary>
        private static int worldMask = -1;
        /// <summary>
        /// Solid world geometry used by LineOfSight; colliders on other layers do not block sight.
        /// </summary>
        internal static int WorldMask
        {
            get
            {
                if (worldMask == -1)
                {
                    worldMask = LayerMask.GetMask("Default", "StaticGrabObject");
                }

                return worldMask;
            }
        }

        private static int hingeMask = -1;

        /// <summary>
        /// Layers searched for door hinges.
        /// </summary>
        private static int HingeMask
        {
            get
            {
                if (hingeMask == -1)
                {
                    hingeMask = LayerMask.GetMask("PhysGrabObjectHinge", "PhysGrabObject");
                }

                return hingeMask;
            }
        }

        private static int propMask = -1;

        /// <summary>
        /// Layers searched for props, items and valuables.
        /// </summary>
        private static int PropMask
        {
            get
            {
                if (propMask == -1)
                {
                    propMask = LayerMask.GetMask("PhysGrabObject", "PhysGrabObjectCart");
                }

                return propMask;
            }
        }

        /// <summary>
        /// Builds a fresh list of living enemies from the director's spawned parents. An enemy
        /// counts when its parent is spawned and it is active. One without a health component, or
        /// whose Health reference is missing, is included as alive. Returns an empty list when
        /// there is no director yet.
        /// </summary>
        internal static List<Enemy> Enemies()
        {
            var result = new List<Enemy>();
            var director = EnemyDirector.instance;
            if (!director || director.enemiesSpawned == null)
            {
                return result;
            }

            foreach (var parent in director.enemiesSpawned)
            {
                if (parent && parent.Spawned)
                {
                    var enemy = parent.Enemy;
                    if (enemy && enemy.isActiveAndEnabled &&
                        (!enemy.HasHealth || !enemy.Health ||
                         (!enemy.Health.dead && enemy.Health.healthCurrent > 0)))
                    {
                        result.Add(enemy);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Picks an aim point: the centre transform if set, else the rigidbody's position, else one
        /// unit above the root.
        /// </summary>
        internal static Vector3 Center(Enemy e) =>
            e.CenterTransform ? e.CenterTransform.position :
            e.HasRigidbody && e.Rigidbody ? e.Rigidbody.transform.position :
            e.transform.position + Vector3.up;

        /// <summary>
        /// Falls back to 100 for enemies without a usable health component.
        /// </summary>
        internal static int MaxHealth(Enemy e) => e.HasHealth && e.Health ? e.Health.health : 100;

        /// <summary>
        /// True when no world collider lies between the two points; trigger colliders are ignored.
        /// </summary>
        internal static bool LineOfSight(Vector3 from, Vector3 to) =>
            !Physics.Linecast(from, to, WorldMask, QueryTriggerInteraction.Ignore);

        /// <summary>
        /// Applies stun, freeze, knockback and then damage, each only when its amount is positive
        /// and the enemy has the matching component. Knockback is a velocity change along the
        /// normalised direction, so the enemy's mass does not scale it.
        /// </summary>
        internal static void HurtEnemy(Enemy e, float damage, Vector3 dir, float stun, float knockback,
            float freeze = 0f)
        {
            if (!IsHost || !e)
            {
                return;
            }

            if (stun > 0f && e.HasStateStunned && e.StateStunned)
            {
                e.StateStunned.Set(stun);
            }

            if (freeze > 0f)
            {
                e.Freeze(freeze);
            }

            if (knockback > 0f && e.HasRigidbody && e.Rigidbody && e.Rigidbody.rb)
            {
                e.Rigidbody.rb.AddForce(dir.normalized * knockback, ForceMode.VelocityChange);
            }

            // Damage is rounded to whole points first, so a hit of 0.4 rounds to 0 and deals
            // nothing while its stun and push still apply.
            var dmg = Mathf.RoundToInt(damage);
            if (dmg > 0 && e.HasHealth && e.Health)
            {
                e.Health.Hurt(dmg, dir.normalized);
            }
        }

        /// <summary>
        /// Damages the door hinges a set of colliders belongs to. `once` lets a technique dedupe hinges
        /// already hit by an earlier volume; `from` only provides the push direction.
        /// </summary>
        private static void DamageDoors(Collider[] cols, float damage, Vector3 from, HashSet<Object> once)
        {
            // Door cutting can be turned off in config, and clients never track hinge health.
            if (!IsHost || !SukunaConfig.CutDoors.Value)
            {
                return;
            }

            // drop destroyed hinges once the table grows large
            if (doorHealth.Count > 200)
            {
                // Iterates a copy of the keys because removing from a dictionary while enumerating
                // it throws; a destroyed hinge tests false here.
                foreach (var key in new List<PhysGrabHinge>(doorHealth.Keys))
                {
                    if (!key)
                    {
                        doorHealth.Remove(key);
                    }
                }
            }

            // Several colliders often belong to one door, so each hinge is handled only once per
            // call.
            var seen = new HashSet<PhysGrabHinge>();
            foreach (var col in cols)
            {
                var hinge = col.GetComponentInParent<PhysGrabHinge>();
                if (!hinge || hinge.dead || hinge.broken || !seen.Add(hinge))
                {
                    continue;
                }

                // `once` is consulted only after the hinge passes the checks above, so a dead or
                // broken hinge is never recorded in it.
                if (once != null && !once.Add(hinge))
                {
                    continue;
                }

                // Example: a fresh hinge hit for 40 drops to 60; a second hit of 70 leaves -10,
                // which destroys it and removes its entry.
                var remaining = (doorHealth.TryGetValue(hinge, out var hp) ? hp : DoorHealth) - damage;
                if (remaining <= 0f)
                {
                    doorHealth.Remove(hinge);
                    hinge.DestroyHinge();
                }
                else
                {
                    doorHealth[hinge] = remaining;
                    var pgo = hinge.GetComponent<PhysGrabObject>();
                    if (pgo && pgo.rb && !pgo.rb.isKinematic)
                    {
                        // Pushes the door away from `from` on the horizontal plane only; a hinge
                        // directly above or below gives a near-zero vector and is not pushed.
                        var push = Vector3.ProjectOnPlane(pgo.rb.worldCenterOfMass - from, Vector3.up);
                        if (push.sqrMagnitude > 0.0001f)
                        {
                            // The push grows with damage: a 40-point hit adds a velocity change of
                            // 1.5 + 2.4 = 3.9.
                            pgo.rb.AddForce(push.normalized * (1.5f + damage * 0.06f), ForceMode.VelocityChange);
                        }

                        pgo.lightBreakImpulse = true;
                    }
                }
            }
        }

        /// <summary>
        /// Sphere variant; `from` is a separate parameter, so the door can be pushed away from a
        /// point other than the sphere's centre.
        /// </summary>
        internal static void DamageDoorsSphere(Vector3 center, float radius, float damage, Vector3 from,
            HashSet<Object> once = null) =>
            DamageDoors(Physics.OverlapSphere(center, radius, HingeMask, QueryTriggerInteraction.Ignore), damage,
                from, once);

        /// <summary>
        /// Capsule variant; the door is pushed away from the start point `a`.
        /// </summary>
        internal static void DamageDoorsCapsule(Vector3 a, Vector3 b, float radius, float damage,
            HashSet<Object> once = null) =>
            DamageDoors(Physics.OverlapCapsule(a, b, radius, HingeMask, QueryTriggerInteraction.Ignore), damage, a,
                once);

        /// <summary>
        /// Box variant has no `once` set, so each call damages every hinge it overlaps.
        /// </summary>
        internal static void DamageDoorsBox(Vector3 center, Vector3 halfExtents, Quaternion rot, float damage,
            Vector3 from) =>
            DamageDoors(Physics.OverlapBox(center, halfExtents, rot, HingeMask, QueryTriggerInteraction.Ignore),
                damage, from, null);

        /// <summary>
        /// Gives props a break impulse matching the impact and pushes physics objects. Enemies, players,
        /// hinges, carts and this mod's own items are skipped; valuables only take part when item damage
        /// is on. `once` lets a technique dedupe objects already hit by an earlier volume.
        /// </summary>
        private static void HitObjects(Collider[] cols, Impact impact, float force, Vector3 from, Vector3? pushDir,
            float upward, HashSet<Object> once)
        {
            if (!IsHost)
            {
                return;
            }

            // Break impulses fire only with item damage enabled; with it off, valuables are also
            // left untouched below while other props are still pushed.
            var break_ = SukunaConfig.DamageItems.Value && impact != Impact.None;
            var seen = new HashSet<PhysGrabObject>();
            foreach (var col in cols)
            {
                var pgo = col.GetComponentInParent<PhysGrabObject>();
                // Skips objects without a rigidbody, repeats within this call, enemy bodies,
                // tumbling or avatar players, this mod's items and door hinges; hinges take damage
                // through DamageDoors instead.
                if (!pgo || !pgo.rb || !seen.Add(pgo) || pgo.GetComponent<EnemyRigidbody>() ||
                    pgo.GetComponent<PlayerTumble>() || pgo.GetComponentInParent<PlayerAvatar>() ||
                    IsOurItem(pgo) || pgo.GetComponent<PhysGrabHinge>())
                {
                    continue;
                }

                // Carts are neither broken nor pushed.
                if (pgo.impactDetector && pgo.impactDetector.isCart)
                {
                    continue;
                }

                if (!break_ && pgo.GetComponent<ValuableObject>())
                {
                    continue;
                }

                // An object is recorded in `once` only after the filters, so one skipped here can
                // still be hit by a later volume.
                if (once != null && !once.Add(pgo))
                {
                    continue;
                }

                // Impact.None leaves every flag unset, so it only pushes.
                if (break_)
                {
                    switch (impact)
                    {
                        case Impact.Light:
                        case Impact.Slash:
                            pgo.lightBreakImpulse = true;
                            break;
                        case Impact.Medium:
                            pgo.mediumBreakImpulse = true;
                            break;
                        case Impact.Heavy:
                        case Impact.Sever:
                            pgo.heavyBreakImpulse = true;
                            break;
                    }
                }

                // Kinematic bodies and zero force still get the break impulse set above but no
                // push.
                if (force <= 0f || pgo.rb.isKinematic)
                {
                    continue;
                }

                var dir = pgo.rb.worldCenterOfMass - from;
                // The push falls off linearly with distance, down to half strength at 8 units: at
                // 4 units the factor is 1 - 0.5 * 0.5 = 0.75, and beyond 8 it stays 0.5.
                var falloff = 1f - Mathf.Clamp01(dir.magnitude / 8f) * 0.5f;
                // An explicit push direction overrides the outward one, then `upward` tilts it;
                // with upward 0.3 a level direction rises by roughly 17 degrees.
                var d = (pushDir ?? dir).normalized;
                d = (d + Vector3.up * upward).normalized;
                pgo.rb.AddForce(d * force * falloff, ForceMode.VelocityChange);
                // Adds a random spin scaled to half the force.
                pgo.rb.AddTorque(Random.insideUnitSphere * force * 0.5f, ForceMode.VelocityChange);
            }
        }

        /// <summary>
        /// Pulls loose physics objects toward a point and lightly hurts anything caught in the sphere.
        /// </summary>
        internal static void PullObjects(Vector3 center, float radius, float strength)
        {
            if (!IsHost)
            {
                return;
            }

            // Summons inside the pull radius take a flat 4 damage times the configured multiplier
            // on every call.
            Summon.HurtSphere(center, radius, 4f * SukunaConfig.DamageMultiplier.Value);

            var seen = new HashSet<PhysGrabObject>();
            foreach (var col in Physics.OverlapSphere(center, radius, PropMask, QueryTriggerInteraction.Ignore))
            {
                var pgo = col.GetComponentInParent<PhysGrabObject>();
                // Uses the same exclusions as HitObjects, except that kinematic bodies are skipped
                // up front; with item damage off, valuables are not pulled.
                if (!pgo || !pgo.rb || pgo.rb.isKinematic || !seen.Add(pgo) || pgo.GetComponent<EnemyRigidbody>() ||
                    pgo.GetComponent<PlayerTumble>() || pgo.GetComponentInParent<PlayerAvatar>() ||
                    IsOurItem(pgo) || pgo.GetComponent<PhysGrabHinge>() ||
                    (!SukunaConfig.DamageItems.Value && pgo.GetComponent<ValuableObject>()))
                {
                    continue;
                }

                var d = center - pgo.rb.worldCenterOfMass;
                // The pull is capped at twice the remaining distance, so an object 1.5 units away
                // with strength 6 gets a velocity change of 3 instead of 6.
                pgo.rb.AddForce(d.normalized * Mathf.Min(strength, d.magnitude * 2f), ForceMode.VelocityChange);
            }
        }

        /// <summary>
        /// Recognises this mod's three item behaviours, so area effects never push or break them.
        /// </summary>
        internal static bool IsOurItem(PhysGrabObject pgo) =>
            pgo.GetComponent<CursedFingerItem>() || pgo.GetComponent<GojoBlindfoldItem>() ||
            pgo.GetComponent<TenShadowsTalismanItem>();

        /// <summary>
        /// Damage dealt to summons caught in an impact volume, scaled by the configured multiplier.
        /// </summary>
        private static float SummonDamage(Impact impact) =>
            (impact == Impact.Heavy || impact == Impact.Sever ? 90f : impact == Impact.Medium ? 35f : impact == Impact.Light || impact == Impact.Slash ? 12f : 5f) *
            SukunaConfig.DamageMultiplier.Value;

        /// <summary>
        /// Hurts summons first, then breaks and pushes props outward from the centre; both steps
        /// receive the same `once` set.
        /// </summary>
        internal static void HitObjectsSphere(Vector3 center, float radius, Impact impact, float force,
            float upward = 0.3f, HashSet<Object> once = null)
        {
            Summon.HurtSphere(center, radius, SummonDamage(impact), once);
            HitObjects(Physics.OverlapSphere(center, radius, PropMask, QueryTriggerInteraction.Ignore), impact, force,
                center, null, upward, once);
        }

        /// <summary>
        /// Props are pushed along the capsule axis from `a` towards `b` rather than outward, with a
        /// smaller upward tilt of 0.2.
        /// </summary>
        internal static void HitObjectsCapsule(Vector3 a, Vector3 b, float radius, Impact impact, float force,
            HashSet<Object> once = null)
        {
            Summon.HurtCapsule(a, b, radius, SummonDamage(impact), once);
            HitObjects(Physics.OverlapCapsule(a, b, radius, PropMask, QueryTriggerInteraction.Ignore), impact, force,
                a, b - a, 0.2f, once);
        }

        /// <summary>
        /// Box variant takes an explicit push origin and no `once` set.
        /// </summary>
        internal static void HitObjectsBox(Vector3 center, Vector3 halfExtents, Quaternion rot, Impact impact,
            float force, Vector3 from)
        {
            Summon.HurtBox(center, halfExtents, rot, SummonDamage(impact));
            HitObjects(Physics.OverlapBox(center, halfExtents, rot, PropMask, QueryTriggerInteraction.Ignore), impact,
                force, from, null, 0.3f, null);
        }

        /// <summary>
        /// Approximates the local player's chest as 0.9 units above the avatar's root; with no
        /// avatar it returns Vector3.zero, so callers must check `me`.
        /// </summary>
        internal static Vector3 LocalPlayerCenter(out PlayerAvatar me)
        {
            me = PlayerAvatar.instance;
            return me ? me.transform.position + Vector3.up * 0.9f : Vector3.zero;
        }

        /// <summary>
        /// True only when friendly fire is on, the cast is not Local and not Hostile, and the local
        /// avatar is alive with a health component.
        /// </summary>
        internal static bool CanTakeFriendlyFire(Cast c, out PlayerAvatar me)
        {
            me = PlayerAvatar.instance;
            return SukunaConfig.FriendlyFire.Value && !c.Local && !c.Hostile && me && !me.deadSet &&
                   me.playerHealth;
        }

        /// <summary>
        /// Hurts the local player through their own health component.
        /// </summary>
        internal static void HurtLocalPlayer(PlayerAvatar me, int damage)
        {
            if (me && me.playerHealth && damage > 0)
            {
                me.playerHealth.Hurt(damage, true, -1, false);
            }
        }

        /// <summary>
        /// Returns the distance from p to the closest point on segment ab, found by clamping the
        /// projection parameter to [0,1]. Example: a at the origin, b at (10,0,0) and p at (12,3,0)
        /// give 120 / 100 = 1.2, clamped to 1, so the result is the distance to b, about 3.61.
        /// </summary>
        internal static float DistanceToSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            var ab = b - a;
            var lenSq = ab.sqrMagnitude;
            // A near-zero segment would divide by almost nothing, so it is treated as the single
            // point a.
            if (lenSq < 0.000001f)
            {
                return Vector3.Distance(p, a);
            }

            var t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / lenSq);
            return Vector3.Distance(p, a + ab * t);
        }
    }
}
