/*
 * Spawns a timed dome at the caster's origin and keeps every live dome in a static list, so other
 * code can ask whether the local player is inside any dome or inside a hostile one. Init sets the
 * size and length from the cast's hostility, builds the visuals and registers the dome. Update
 * fades the visuals in and out, applies effects every 0.3 seconds while the dome lasts, and
 * destroys it after a further 0.8 second fade. OnDestroy takes the dome back out of the list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SukunaMod
{
    // Unlimited Void: a domain expanded at the caster's position for a fixed duration.
    // A friendly domain freezes enemies inside and, on the host, stuns them.
    // A hostile domain locks the movement and aiming of the local player while they are inside it.
    internal sealed class VoidDomain : MonoBehaviour
    {
        /// <summary>
        /// Init adds each dome and OnDestroy removes it; both queries below skip null entries.
        /// </summary>
        internal static readonly List<VoidDomain> Active = new List<VoidDomain>();
        // True if the local player is inside any hostile dome.
        internal static bool LocalTrapped()
        {
            PlayerAvatar l = PlayerAvatar.instance;
            if (l == null) return false;
            for (int i = 0; i < Active.Count; i++)
            {
                VoidDomain d = Active[i];
                // Contains turns false once the duration ends, so a dome that is fading out no
                // longer traps anyone.
                if (d != null && d.c.Hostile && d.Contains(BossHits.Center(l))) return true;
            }
            return false;
        }

        private Cast c;
        private float radius, duration, t, tick;
        private Material shell;
        private ParticleSystem stars;
        private LineRenderer ring;

        internal static void Run(Cast c)
        {
            new GameObject("Unlimited Void").AddComponent<VoidDomain>().Init(c);
        }

        // True if the local player is inside any domain.
        internal static bool LocalInside()
        {
            PlayerAvatar l = PlayerAvatar.instance;
            if (l == null) return false;
            for (int i = 0; i < Active.Count; i++)
            {
                VoidDomain d = Active[i];
                if (d != null && d.Contains(BossHits.Center(l))) return true;
            }
            return false;
        }

        private bool Contains(Vector3 p)
        {
            // The 0.8 second fade after the duration does not count as inside.
            return t < duration && Vector3.Distance(p, transform.position) < radius;
        }

        private void Init(Cast cast)
        {
            c = cast;
            Active.Add(this);
            // A hostile dome has radius 10 and lasts 3.5 seconds; a friendly one has radius 11 and
            // lasts 7 seconds.
            radius = c.Hostile ? 10f : 11f;
            duration = c.Hostile ? 3.5f : 7f;
            transform.position = c.Origin;      // Domains expand at the caster's position

            shell = new Material(Vfx.Unlit(new Color(0.01f, 0.01f, 0.04f, 0.9f)));
            Vfx.MeshObject("Void Dome", Vfx.InsideSphere, shell, c.Origin, Quaternion.identity, Vector3.one * radius * 2f)
                .transform.SetParent(transform, true);
            Vfx.Prim(PrimitiveType.Sphere, transform, Vector3.zero, Vector3.one * radius * 2f, Quaternion.identity, shell).name = "Void Shell";
            stars = Vfx.Emitter("Void Stars", c.Origin, transform,
                Vfx.GlowMat, Color.white, new Color(0.6f, 0.75f, 1f), 260f, 0.25f, 0.07f, 3f, radius * 0.95f, 0f,
                ParticleSystemShapeType.Sphere);

            ring = Vfx.Line("Void Ring", 73, 0.08f, new Color(0.7f, 0.85f, 1f));
            ring.transform.SetParent(transform, false);   // World-space points, but parented so it is destroyed with the domain
            ring.loop = true;
            // There are 73 points for 72 segments: at i = 72 the angle is 2π, which repeats point
            // 0.
            for (int i = 0; i < 73; i++)
            {
                float a = i / 72f * Mathf.PI * 2f;
                ring.SetPosition(i, c.Origin + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * radius);
            }

            Sfx.Play(SfxId.Domain, c.Origin, 1f);
            Vfx.Shake(c.Origin, 5f, 1f);
            PlayerAvatar l = PlayerAvatar.instance;
            // The banner shows for the caster, or for a player within twice the radius, for
            // example within 22 units of a friendly dome.
            if (l != null && (c.Local || Vector3.Distance(l.transform.position, c.Origin) < radius * 2f))
                Hud.Banner("DOMAIN EXPANSION", "Unlimited Void", GojoStats.Blue, 3f);
        }

        private void Update()
        {
            t += Time.deltaTime;
            // Fade rises from 0 to 1 over the first 0.4 s, stays at 1, then falls to 0 between
            // duration and duration + 0.8. For example, a friendly dome at t = 7.4 gives (7.8 −
            // 7.4) / 0.8 = 0.5.
            float fade = Mathf.Clamp01(t / 0.4f) * Mathf.Clamp01((duration + 0.8f - t) / 0.8f);
            if (shell != null) shell.color = new Color(0.01f, 0.01f, 0.04f, 0.9f * fade);
            if (ring != null) ring.startColor = ring.endColor = new Color(0.7f, 0.85f, 1f, fade);

            tick -= Time.deltaTime;
            // tick starts at 0, so the first pulse fires on the first frame. Each effect lasts 0.4
            // to 0.45 s, longer than the 0.3 s interval, so the effects never lapse while the dome
            // holds.
            if (t < duration && tick <= 0f)
            {
                tick = 0.3f;
                if (!c.Hostile)
                {
                    Summon.FreezeSphere(transform.position, radius, 0.45f);
                    if (Combat.IsHost)
                        foreach (Enemy e in Combat.Enemies())
                            if (Contains(Combat.Center(e)))
                            {
                                // Only enemies that have a stun state are stunned; every enemy
                                // inside is still frozen.
                                if (e.HasStateStunned && e.StateStunned != null) e.StateStunned.Set(1.2f);  // Domain stuns creatures caught inside
                                e.Freeze(0.4f);
                            }
                }
                else
                {
                    // Hostile domain locks the local player's movement and aiming while inside.
                    if (BossHits.LocalTarget(out PlayerAvatar target) && Contains(BossHits.Center(target)) && InputManager.instance != null)
                    {
                        InputManager.instance.DisableMovement(0.45f);
                        InputManager.instance.DisableAiming(0.45f);
                    }
                }
            }

            // This runs once the fade has reached zero, after the last effect pulse.
            if (t >= duration + 0.8f)
            {
                Vfx.StopEmitter(stars, 1f);
                Destroy(gameObject);
            }
        }

        private void OnDestroy()
        {
            Active.Remove(this);
            if (shell != null) Destroy(shell);
        }
    }
}
