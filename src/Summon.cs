/*
 * Gives hostile shikigami a health pool and a trigger sphere, and applies damage on the host only.
 * Technique code calls HurtSphere, HurtCapsule or HurtBox, and Update polls vanilla weapon
 * hitboxes; both paths end in TakeDamage. The host broadcasts SummonHit and SummonKilled casts
 * carrying the summon's Id. Hit and Killed then find the summon again by that Id in the shared
 * Active list, which OnEnable and OnDisable keep current.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SukunaMod {
    /// <summary>A damageable Ten Shadows shikigami: a trigger hitbox lets weapons
    /// and techniques hurt it. The host tracks its health and broadcasts hits and death.</summary>
    internal sealed class Summon : MonoBehaviour {
        internal static readonly List<Summon> Active = new List<Summon>();

        internal int Id;
        internal BossAI Owner;
        Transform center;
        float radius;
        float hp;
        float lastHitFx = -10f;
        readonly Dictionary<HurtCollider, float> weaponCooldown = new Dictionary<HurtCollider, float>();
        internal bool Frozen => Time.time < frozenUntil;
        float frozenUntil;
        int hitsTaken;
        bool adapts;
        bool dying;

        internal Vector3 Center => center ? center.position : transform.position;

        internal static int IdFor(Cast c, int index) {
            // The id depends only on the technique and the cast origin rounded to hundredths, so
            // each client handling the same cast derives the same value without sending it.
            long h = (long)c.Tech * 73856093 ^ (long)Mathf.RoundToInt(c.Origin.x * 100f) * 19349663 ^ (long)Mathf.RoundToInt(c.Origin.y * 100f) * 83492791 ^ (long)Mathf.RoundToInt(c.Origin.z * 100f) * 50331653;
            // Keeps 22 hash bits shifted up by two and puts index in the low two bits, so indexes
            // 0 to 3 from one cast differ; the final mask keeps the id within 24 bits.
            return (int)(((h & 0x3FFFFF) << 2) | (index & 3)) & 0xFFFFFF;
        }

        internal static Summon Attach(GameObject go, Cast c, int index, float health, Transform center, float radius, bool adapts = false) {
            // Non-hostile casts get no Summon, so their shikigami can't be hurt through these
            // helpers.
            if (!c.Hostile) return null;
            var s = go.AddComponent<Summon>();
            s.Id = IdFor(c, index);
            s.Owner = c.Enemy;
            // Health scales with player count: health 100 with four players gives 100 * 4 / 2 + 50
            // = 250, and with one player 50 + 50 = 100.
            s.hp = health * Mathf.Max(1, SemiFunc.PlayerGetList().Count) / 2f + (health * 0.5f);
            s.center = center ? center : go.transform;
            s.radius = radius;
            s.adapts = adapts;
            var hurt = new GameObject("Shikigami Hitbox");
            if (VanillaHits.EnemyLayer >= 0) hurt.layer = VanillaHits.EnemyLayer;
            hurt.transform.SetParent(s.center, false);
            var sphere = hurt.AddComponent<SphereCollider>();
            sphere.isTrigger = true;
            // Dividing by the center's x world scale makes the trigger's world radius equal to
            // radius when the center is scaled uniformly; the 0.01 floor prevents division by
            // zero.
            sphere.radius = radius / Mathf.Max(0.01f, s.center.lossyScale.x);
            return s;
        }

        void OnEnable() { Active.Add(this); }
        void OnDisable() { Active.Remove(this); }

        /// <summary>Damage and break hit summons. Called from technique weapons.</summary>
        internal static void HurtSphere(Vector3 c, float r, float damage, HashSet<UnityEngine.Object> once = null) {
            HurtWhere(s => Vector3.Distance(s.Center, c) < r + s.radius, damage, once);
        }

        internal static void HurtCapsule(Vector3 a, Vector3 b, float r, float damage, HashSet<UnityEngine.Object> once) {
            HurtWhere(s => Combat.DistanceToSegment(s.Center, a, b) < r + s.radius, damage, once);
        }

        internal static void HurtBox(Vector3 c, Vector3 half, Quaternion rot, float damage) {
            Quaternion inv = Quaternion.Inverse(rot);
            HurtWhere(s => {
                Vector3 p = inv * (s.Center - c);
                return Mathf.Abs(p.x) < half.x + s.radius && Mathf.Abs(p.y) < half.y + s.radius && Mathf.Abs(p.z) < half.z + s.radius;
            }, damage, null);
        }

        static void HurtWhere(Func<Summon, bool> inside, float damage, HashSet<UnityEngine.Object> once) {
            if (!Combat.IsHost || damage <= 0f || Active.Count == 0) return;
            foreach (var s in Active.ToArray()) {
                if (!s || s.dying || !inside(s)) continue;
                // A summon already in once is skipped, so a caller that reuses one set damages
                // each summon at most once.
                if (once != null && !once.Add(s)) continue;
                s.TakeDamage(damage);
            }
        }

        void TakeDamage(float damage) {
            // An adapting summon takes 8 percent less damage for each earlier hit, up to 60
            // percent: the fourth hit is cut by 24 percent, and from the ninth hit on by 60
            // percent.
            if (adapts) { damage *= 1f - Mathf.Min(0.6f, hitsTaken * 0.08f); hitsTaken++; }
            hp -= damage;
            var local = PlayerAvatar.instance;
            if (hp <= 0f) {
                // dying makes HurtWhere and Update skip this summon from now on. With a local
                // avatar, removal waits for the SummonKilled cast handled by Killed; without one,
                // Kill runs here.
                dying = true;
                if (local) SukunaNet.Send(Tech.SummonKilled, local, Center, Vector3.up, 0, Id, 0);
                else Kill();
                return;
            }
            if (Time.time - lastHitFx > 0.2f && local) {
                lastHitFx = Time.time;
                SukunaNet.Send(Tech.SummonHit, local, Center, Vector3.up, 0, Id, 0);
            }
        }

        void Update() {
            if (!Combat.IsHost || dying || VanillaHits.Active.Count == 0) return;
            foreach (var w in VanillaHits.Touching(Center, radius)) {
                // Each weapon hitbox can hurt this summon once per its own enemy damage cooldown,
                // and never more often than every 0.2 seconds.
                float cd = Mathf.Max(0.2f, w.enemyDamageCooldown);
                if (weaponCooldown.TryGetValue(w, out float nextAt) && Time.time < nextAt) continue;
                weaponCooldown[w] = Time.time + cd;
                TakeDamage(w.enemyDamage);
                if (dying) return;
            }
        }

        static Summon Find(int id) {
            foreach (var s in Active) if (s && s.Id == id) return s;
            return null;
        }

        internal static void Hit(Cast c) {
            // The Id arrives in c.Extra as a float and is rounded back; if the summon is gone, the
            // effect plays at the cast origin instead.
            var s = Find(Mathf.RoundToInt(c.Extra));
            Vector3 p = s ? s.Center : c.Origin;
            Vfx.Burst(p, MegumiStats.Shadow, Color.white, 10, 3f, 0.15f, 0.4f, 0f, Vfx.SmokeMat, 0.3f);
            Sfx.Play(SfxId.Slash, p, 0.3f);
        }

        internal static void Killed(Cast c) {
            var s = Find(Mathf.RoundToInt(c.Extra));
            if (s) s.Kill();
        }

        internal static void DismissAll(BossAI owner) {
            foreach (var s in Active.ToArray()) {
                if (!s) continue;
                // Also kills summons whose owner is missing or destroyed.
                if (s.Owner == owner || !s.Owner) s.Kill();
            }
        }

        internal static void FreezeSphere(Vector3 c, float r, float time) {
            foreach (var s in Active) {
                // Unlike the hurt helpers, this test ignores the summon's own radius; Max keeps a
                // longer freeze that is already running.
                if (s && Vector3.Distance(s.Center, c) < r)
                    s.frozenUntil = Mathf.Max(s.frozenUntil, Time.time + time);
            }
        }

        internal void Kill() {
            if (!this) return;
            Vector3 p = Center;
            ShadowFx.Pool(p, 1.2f, 1.2f);
            ShadowFx.Smoke(p, 0.6f, 40);
            Vfx.LightFlash(p, MegumiStats.Glow, 3f, 5f, 0.4f);
            Sfx.Play(SfxId.HeavySlash, p, 0.6f);
            Destroy(gameObject);
        }
    }
}
