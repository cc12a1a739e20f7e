/*
 * Draws an immediate-mode overlay on each repaint: full-screen domain tints, flashes and the
 * world-cut line first, then the active power's panel, each character's charge or chant bar, and
 * finally the banner and notices on top. Other code posts short-lived messages through the static
 * Banner, Flash, Notice and WorldCut methods. Each message is stamped with Time.unscaledTime, so
 * it fades the same way whatever Time.timeScale is. The messages sit in static fields that OnGUI
 * reads and removes once they expire. Sizes are multiplied by a scale taken from screen height,
 * with 1080 as the reference. Anything laid over the world is measured against GameScreenRect
 * rather than the window.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace SukunaMod
{
    /// <summary>
    /// Screen-space overlay of the active power. Its moves sit on a vertical rail at
    /// the right of the game view, with the power's icon, its count and an Energy bar
    /// with its value above them. A move on cooldown shows a red sweep over its key
    /// badge. Charge bars, chant lines, domain tints, banners and notices are drawn
    /// around it.
    /// </summary>
    internal sealed class Hud : MonoBehaviour
    {
        /// <summary>
        /// Only one banner exists at a time, and each Banner call replaces the previous one.
        /// </summary>
        private sealed class BannerMsg
        {
            public string Title;
            public string Sub;
            public Color Color;
            public float Start;
            public float Duration;
        }

        /// <summary>
        /// A full-screen tint whose alpha falls linearly to zero over Duration seconds, after which
        /// DrawOverlays removes it.
        /// </summary>
        private sealed class FlashMsg
        {
            public Color Color;
            public float Start;
            public float Duration;
        }

        private sealed class NoticeMsg
        {
            public string Text;
            public float Start;
            public float Duration;
        }

        /// <summary>
        /// Set by Banner and cleared by DrawBanner once its Duration has passed.
        /// </summary>
        private static BannerMsg banner;
        private static readonly List<FlashMsg> flashes = new List<FlashMsg>();
        /// <summary>
        /// Notice caps this list at four entries, dropping the oldest first.
        /// </summary>
        private static readonly List<NoticeMsg> notices = new List<NoticeMsg>();
        /// <summary>
        /// A 1x1 white texture used to draw every solid rectangle, tinted through GUI.color;
        /// EnsureTextures creates it lazily, together with the vignette.
        /// </summary>
        private static Texture2D white;
        private static Texture2D vignette;
        /// <summary>
        /// Starting far in the past keeps the cut line hidden until the first WorldCut call: at now
        /// = 0 the progress is (0 + 100) / 0.7, about 143, which is well past 1.
        /// </summary>
        private static float worldCutStart = -100f;
        /// <summary>
        /// Line i appears once the chant has run i * 0.5 seconds.
        /// </summary>
        private static readonly string[] ChantLines =
        {
            "Scale of the Dragon",
            "Recoil",
            "Twin Meteors",
        };

        /// <summary>
        /// Scratch buffer that GetWorldCorners fills in place; its contents only hold for the
        /// current GameScreenRect call.
        /// </summary>
        private static readonly Vector3[] corners = new Vector3[4];

        /// <summary>
        /// The screen rect (over Screen space, y measured from the bottom) the player's
        /// in-game render texture is stretched across. Everything that lands on top of
        /// the world measures itself against THIS, not the window: the render texture
        /// keeps the game's aspect ratio, so on a wider window it's a pillarboxed
        /// sub-rect of the screen and window coordinates would drift off the world
        /// (markers beside their enemies, meters and rails sliding apart as the window
        /// changes shape).
        /// </summary>
        internal static Rect GameScreenRect()
        {
            // The whole window, returned whenever the render texture or its RectTransform cannot
            // be found.
            Rect full = new Rect(0f, 0f, Screen.width, Screen.height);
            RenderTextureMain rtm = RenderTextureMain.instance;
            if (!rtm)
            {
                return full;
            }
            RectTransform rt = rtm.transform as RectTransform;
            if (rt == null)
            {
                return full;
            }
            // The root canvas decides the camera. For a ScreenSpaceOverlay canvas the world
            // corners are already screen pixels, so WorldToScreenPoint gets a null camera;
            // otherwise it uses the canvas's worldCamera.
            Canvas canvas = rt.GetComponentInParent<Canvas>();
            if (canvas)
            {
                canvas = canvas.rootCanvas;
            }
            Camera cam = canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            // GetWorldCorners orders the corners bottom-left, top-left, top-right, bottom-right,
            // so indices 0 and 2 are opposite corners.
            rt.GetWorldCorners(corners);
            Vector2 a = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
            Vector2 b = RectTransformUtility.WorldToScreenPoint(cam, corners[2]);
            // Min and max are taken per axis, so a flipped transform still gives a positive size,
            // and the result is clamped to the screen.
            Rect r = Rect.MinMaxRect(
                Mathf.Max(0f, Mathf.Min(a.x, b.x)),
                Mathf.Max(0f, Mathf.Min(a.y, b.y)),
                Mathf.Min(Screen.width, Mathf.Max(a.x, b.x)),
                Mathf.Min(Screen.height, Mathf.Max(a.y, b.y)));
            // A tiny or off-screen canvas measures as nonsense; fall back to the fit.
            if (r.width > Screen.width * 0.3f && r.height > Screen.height * 0.3f)
            {
                return r;
            }
            // Fits the texture's aspect ratio to the full screen height and centres it. On a
            // 2560x1080 window with a 1920x1080 texture, width = min(2560, 1920) = 1920 and x =
            // (2560 - 1920) / 2 = 320.
            RenderTexture tex = rtm.renderTexture;
            if (tex && tex.height > 0)
            {
                float width = Mathf.Min(Screen.width, Screen.height * tex.width / (float)tex.height);
                return new Rect((Screen.width - width) * 0.5f, 0f, width, Screen.height);
            }
            return full;
        }
        /// <summary>
        /// Built by EnsureStyles for the current scale and rebuilt when the scale changes.
        /// </summary>
        private GUIStyle titleStyle;
        private GUIStyle subStyle;
        private GUIStyle countStyle;
        private GUIStyle rowRightStyle;
        private GUIStyle smallRightStyle;
        private GUIStyle badgeStyle;
        private GUIStyle chantStyle;
        private GUIStyle noticeStyle;

        internal static void Banner(string title, string sub, Color color, float duration)
        {
            banner = new BannerMsg
            {
                Title = title, Sub = sub, Color = color,
                Start = Time.unscaledTime, Duration = duration,
            };
        }

        internal static void Flash(Color color, float duration)
        {
            flashes.Add(new FlashMsg { Color = color, Start = Time.unscaledTime, Duration = duration });
        }

        /// <summary>
        /// A fifth notice pushes the oldest one out, so at most four are ever shown.
        /// </summary>
        internal static void Notice(string text, float duration)
        {
            notices.Add(new NoticeMsg { Text = text, Start = Time.unscaledTime, Duration = duration });
            if (notices.Count > 4)
            {
                notices.RemoveAt(0);
            }
        }

        /// <summary>
        /// Starts the 0.7 second cut line drawn by DrawOverlays, together with a 0.35 second white
        /// flash.
        /// </summary>
        internal static void WorldCut()
        {
            worldCutStart = Time.unscaledTime;
            Flash(new Color(1f, 1f, 1f, 0.55f), 0.35f);
        }

        // ------------------------------------------------------------------ draw

        private int stylesFor = -1;

        private void OnGUI()
        {
            // Drawing and the pruning of expired messages happen only on Repaint events; Layout
            // and input events return at once.
            if (Event.current.type != EventType.Repaint)
            {
                return;
            }
            EnsureTextures();
            // A 720-pixel-high screen gives 0.67 and a 2160-pixel screen gives 2. Screens under
            // 540 pixels stay at 0.5.
            float s = Mathf.Max(0.5f, Screen.height / 1080f);
            EnsureStyles(s);
            float now = Time.unscaledTime;

            // A lower GUI.depth draws in front of OnGUI scripts with a higher depth.
            GUI.depth = -50;
            // Overlays are drawn first, so the panel and all text paint over the tints.
            DrawOverlays(s, now);

            IPowerHud ctl = PowerHud.Current;
            if (ctl != null && SukunaConfig.ShowHud.Value && !SukunaPanel.Active)
            {
                DrawPanel(ctl, s);
            }
            // Each controller is checked on its own. DrawCharge and the others draw nothing unless
            // their character is charging or chanting.
            if (SukunaController.Instance)
            {
                DrawCharge(SukunaController.Instance, s);
            }
            if (GojoController.Instance)
            {
                DrawGojo(GojoController.Instance, s);
            }
            if (MegumiController.Instance)
            {
                DrawMegumi(MegumiController.Instance, s);
            }
            DrawBanner(s, now);
            DrawNotices(s, now);
            return;
        }

        private void DrawOverlays(float s, float now)
        {
            // The alpha pulses between 0.45 and 0.55.
            if (ShrineDomain.LocalInside())
            {
                // Red crush around the edges of the vision.
                float pulse = 0.5f + 0.05f * Mathf.Sin(now * 7f);
                GUI.color = new Color(0.65f, 0f, 0.03f, pulse);
                GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), vignette);
            }
            if (VoidDomain.LocalTrapped())
            {
                GUI.color = new Color(0.01f, 0.01f, 0.05f, 0.82f);
                GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), white);
                // Seeding with floor(now * 6) keeps the 90 specks in the same places for a sixth
                // of a second, then scatters them anew.
                System.Random rng = new System.Random(Mathf.FloorToInt(now * 6f));
                int n = 90;
                for (int i = 0; i < n; i++)
                {
                    float x = (float)rng.NextDouble() * Screen.width;
                    float y = (float)rng.NextDouble() * Screen.height;
                    float size = (1f + (float)rng.NextDouble() * 3f) * s;
                    GUI.color = new Color(0.8f, 0.9f, 1f, 0.4f + 0.6f * (float)rng.NextDouble());
                    GUI.DrawTexture(new Rect(x, y, size, size), white);
                }
                Text(new Rect(0, Screen.height * 0.45f, Screen.width, 40f * s), "Infinite information floods your mind...", subStyle, new Color(0.8f, 0.9f, 1f, 0.9f));
            }
            else if (VoidDomain.LocalInside())
            {
                GUI.color = new Color(0.1f, 0.2f, 0.5f, 0.35f);
                GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), vignette);
            }
            if (ShadowGarden.LocalInside())
            {
                GUI.color = new Color(0.03f, 0.02f, 0.08f, 0.6f + 0.05f * Mathf.Sin(now * 3f));
                GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), vignette);
            }
            // The loop walks backward so that RemoveAt does not skip the next entry. A flash with
            // alpha 0.55 and duration 0.35, sampled 0.175 seconds in, has t = 0.5 and draws at
            // alpha 0.275.
            for (int i = flashes.Count - 1; i >= 0; i--)
            {
                FlashMsg f = flashes[i];
                float t = (now - f.Start) / f.Duration;
                if (t >= 1f)
                {
                    flashes.RemoveAt(i);
                    continue;
                }
                Color c = f.Color;
                c.a *= 1f - t;
                GUI.color = c;
                GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), white);
            }
            // Over 0.7 seconds a 44-pixel glow band and a 6-pixel black line fade out together.
            // Both are centred on the screen, not on the game rect.
            float wt = (now - worldCutStart) / 0.7f;
            if (wt >= 0f && wt < 1f)
            {
                float f = 1f - wt;
                float cx = Screen.width * 0.5f;
                GUI.color = new Color(1f, 0.85f, 0.85f, 0.3f * f);
                GUI.DrawTexture(new Rect(cx - 22f * s, 0f, 44f * s, Screen.height), white);
                GUI.color = new Color(0f, 0f, 0f, f);
                GUI.DrawTexture(new Rect(cx - 3f * s, 0f, 6f * s, Screen.height), white);
            }
            // Resets the tint so that later DrawTexture calls are not coloured by the last
            // overlay.
            GUI.color = Color.white;
        }

        private void DrawPanel(IPowerHud ctl, float s)
        {
            // The panel is 82 units for the header plus 30 per move, so three moves at s = 1 make
            // it 172 pixels tall.
            TechInfo[] techs = ctl.Techs;
            float w = 300f * s;
            float row = 30f * s;
            float icon = 24f * s;
            float h = (82f + techs.Length * 30f) * s;
            Rect gameRect = GameScreenRect();
            // Right edge of the game view, vertically centred.
            float right = gameRect.xMax - 34f * s;
            // GameScreenRect measures y from the bottom, while GUI measures it from the top, hence
            // the flip. With a full 1080 screen and h = 172, top = 1080 - 540 - 86 = 454.
            float top = Screen.height - gameRect.center.y - h * 0.5f;

            if (ctl.Icon)
            {
                GUI.color = Color.white;
                GUI.DrawTexture(new Rect(right - 46f * s, top, 46f * s, 46f * s), ctl.Icon);
            }
            // Removes every <...> tag from the count text, so only its plain characters are drawn
            // in the accent colour.
            string count = Regex.Replace(ctl.CountText, "<[^>]+>", "");
            Text(new Rect(right - 52f * s - 200f * s, top, 200f * s, 46f * s), count, countStyle, Color.Lerp(ctl.Accent, Color.white, 0.3f));

            // Energy bar under the count.
            float bw = 190f * s;
            float by = top + 58f * s;
            GUI.color = new Color(0.05f, 0.02f, 0.02f, 0.75f);
            GUI.DrawTexture(new Rect(right - bw, by, bw, 5f * s), white);
            // A MaxEnergy of zero or less gives an empty bar instead of a division by zero.
            float frac = ctl.MaxEnergy > 0f ? Mathf.Clamp01(ctl.Energy / ctl.MaxEnergy) : 0f;
            Color bar = ctl.Accent;
            if (ctl.EnergyPulse)
            {
                // The lerp factor swings between 0 and 1, moving the bar between the full accent
                // and a fifth of it.
                bar = Color.Lerp(bar, bar * 0.2f, 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 10f));
            }
            // Multiplying the colour by 0.2 also scaled its alpha, so the bar is forced back to
            // opaque.
            bar.a = 1f;
            GUI.color = bar;
            GUI.DrawTexture(new Rect(right - bw, by, bw * frac, 5f * s), white);
            string valueTag = ctl.EnergyTag.Length > 0 ? ctl.EnergyTag + "  " : "";
            // Energy is floored for display, so 37.9 shows as 37.
            string value = $"{valueTag}{Mathf.FloorToInt(ctl.Energy)}";
            Text(new Rect(right - bw - 98f * s, by - 8f * s, 90f * s, 20f * s), value, smallRightStyle, Color.Lerp(ctl.Accent, Color.white, 0.6f));

            float y = top + 82f * s;
            foreach (TechInfo t in techs)
            {
                // The first matching state wins: locked, then active, then cooling down, then
                // short of energy, then ready. A move that is both on cooldown and unaffordable
                // therefore shows the cooldown colours.
                bool unlocked = t.Unlocked(ctl.UnlockLevel);
                Color text, block;
                float cd = 0f;
                if (!unlocked)
                {
                    text = new Color(0.65f, 0.55f, 0.55f, 0.3f);
                    block = new Color(0.1f, 0f, 0f, 0.25f);
                }
                else if (ctl.IsActive(t))
                {
                    text = Color.Lerp(ctl.Accent, Color.white, 0.45f);
                    block = new Color(0.3f, 0.1f, 0.1f, 0.75f);
                }
                else if (ctl.Cooldown(t) > 0f)
                {
                    // This is the fraction of cooldown remaining, guarded against a zero total.
                    // With 3 seconds left of 12, cd is 0.25 and the red sweep fills the bottom
                    // quarter of the badge, shrinking downward as the cooldown runs out.
                    cd = Mathf.Clamp01(ctl.Cooldown(t) / Mathf.Max(0.01f, t.Cooldown));
                    text = new Color(0.62f, 0.56f, 0.55f, 0.85f);
                    block = new Color(0.08f, 0f, 0f, 0.6f);
                }
                else if (ctl.Energy < ctl.CostOf(t))
                {
                    text = new Color(0.85f, 0.38f, 0.32f, 0.9f);
                    block = new Color(0.08f, 0f, 0f, 0.6f);
                }
                else
                {
                    text = new Color(0.97f, 0.92f, 0.88f);
                    block = new Color(0.1f, 0f, 0f, 0.65f);
                }

                Rect iconR = new Rect(right - icon, y + (row - icon) * 0.5f, icon, icon);
                GUI.color = block;
                GUI.DrawTexture(iconR, white);
                if (cd > 0f)
                {
                    GUI.color = new Color(0.75f, 0.04f, 0.06f, 0.6f);
                    GUI.DrawTexture(new Rect(iconR.x, iconR.yMax - iconR.height * cd, iconR.width, iconR.height * cd), white);
                }
                // A locked move's badge shows its unlock value instead of its key.
                Text(iconR, unlocked ? t.KeyName : t.Unlock.ToString(), badgeStyle, unlocked ? Color.white : new Color(0.75f, 0.5f, 0.45f, 0.45f));

                // The name is right-aligned so that it ends 9 units left of the badge.
                Text(new Rect(right - w, y, w - icon - 9f * s, row), t.Name, rowRightStyle, text);
                y += row;
            }
            GUI.color = Color.white;
        }

        private void DrawCharge(SukunaController ctl, float s)
        {
            float progress;
            string label;
            // A negative FugaCharge means no charge is in progress. Fuga is checked before the
            // chant, so it wins when both are running.
            if (ctl.FugaCharge >= 0f)
            {
                progress = Mathf.Clamp01(ctl.FugaCharge / SukunaController.FugaChargeTime);
                label = progress >= 1f ? "FUGA  -  release!" : "Open...";
            }
            else if (ctl.ChantTime >= 0f)
            {
                progress = Mathf.Clamp01(ctl.ChantTime / SukunaController.ChantDuration);
                label = "World-Cutting Slash";
                // Lines walk onto the screen as the chant reaches them, dragon first,
                // the twin meteors dropping last.
                float lineH = 40f * s;
                float lineY = Screen.height * 0.36f;
                for (int i = 0; i < ChantLines.Length; i++)
                {
                    float reach = i * 0.5f;
                    if (ctl.ChantTime < reach)
                    {
                        break;
                    }
                    float lt = Mathf.Clamp01((ctl.ChantTime - reach) / 0.15f);
                    Text(new Rect(0, lineY + i * lineH, Screen.width, lineH), ChantLines[i], chantStyle, new Color(1f, 0.9f, 0.9f, lt));
                }
            }
            else
            {
                return;
            }
            // This bar sits at 62% of the screen height, centred on the screen. The Gojo and
            // Megumi bars use the same geometry, so they overlap if several are drawn at once.
            float w = 260f * s;
            float barH = 9f * s;
            float x = (Screen.width - w) * 0.5f;
            float y = Screen.height * 0.62f;
            GUI.color = new Color(0f, 0f, 0f, 0.6f);
            GUI.DrawTexture(new Rect(x - 2f * s, y - 2f * s, w + 4f * s, barH + 4f * s), white);
            GUI.color = progress >= 1f ? new Color(1f, 0.55f, 0.1f) : new Color(0.85f, 0.1f, 0.1f);
            GUI.DrawTexture(new Rect(x, y, w * progress, barH), white);
            Text(new Rect(0, y + barH + 4f * s, Screen.width, 26f * s), label, subStyle, Color.white);
            GUI.color = Color.white;
        }

        /// <summary>
        /// The Hollow Purple charge bar and the Six Eyes marks: a diamond over every
        /// enemy in view, with its name and distance.
        /// </summary>
        private void DrawGojo(GojoController g, float s)
        {
            if (!g.HudVisible)
            {
                return;
            }
            // The bar blends from blue to red as it fills and turns purple once full.
            if (g.PurpleCharge >= 0f)
            {
                float progress = Mathf.Clamp01(g.PurpleCharge / GojoController.PurpleChargeTime);
                float w = 260f * s;
                float barH = 9f * s;
                float x = (Screen.width - w) * 0.5f;
                float y = Screen.height * 0.62f;
                GUI.color = new Color(0f, 0f, 0f, 0.6f);
                GUI.DrawTexture(new Rect(x - 2f * s, y - 2f * s, w + 4f * s, barH + 4f * s), white);
                GUI.color = progress >= 1f ? GojoStats.Purple : Color.Lerp(GojoStats.Blue, GojoStats.Red, progress);
                GUI.DrawTexture(new Rect(x, y, w * progress, barH), white);
                Text(new Rect(0, y + barH + 4f * s, Screen.width, 26f * s), progress >= 1f ? "HOLLOW PURPLE  -  release!" : "Blue... Red...", subStyle, Color.white);
            }
            if (!g.SixEyesOn)
            {
                return;
            }
            // Uses the game director's main camera when it exists, otherwise Camera.main.
            Camera cam = GameDirector.instance ? GameDirector.instance.MainCamera : Camera.main;
            if (!cam)
            {
                return;
            }
            Rect gameRect = GameScreenRect();
            foreach (Enemy e in Combat.Enemies())
            {
                Vector3 world = Combat.Center(e);
                Vector3 p = cam.WorldToViewportPoint(world);
                // Skips enemies behind the camera (z of zero or less) or outside the 0..1
                // viewport.
                if (p.z <= 0f || p.x < 0f || p.x > 1f || p.y < 0f || p.y > 1f)
                {
                    continue;
                }
                // Maps the viewport point into the game rect and flips y for GUI. With p = (0.5,
                // 0.5), a rect with x = 320 and width 1920, and a 1080-pixel screen, the mark
                // lands at (1280, 540).
                float sx = gameRect.x + p.x * gameRect.width;
                float sy = Screen.height - (gameRect.y + p.y * gameRect.height);
                // The viewport z is the distance from the camera in world units, and it is what
                // the label shows in metres.
                float dist = p.z;
                // The diamond shrinks from 16 units at the camera to 8 units at 40 metres or more;
                // at 20 metres it is 12.
                float size = Mathf.Lerp(16f, 8f, Mathf.Clamp01(dist / 40f)) * s;
                GUI.color = new Color(0.55f, 0.85f, 1f, 0.85f);
                // Rotating the square by 45 degrees makes the diamond. The matrix is reset right
                // after, so the name label and later draws are not rotated.
                GUIUtility.RotateAroundPivot(45f, new Vector2(sx, sy));
                GUI.DrawTexture(new Rect(sx - size * 0.5f, sy - size * 0.5f, size, size), white);
                GUI.matrix = Matrix4x4.identity;
                string name = e.EnemyParent ? e.EnemyParent.enemyName : "?";
                Text(new Rect(sx - 100f * s, sy + size * 0.6f, 200f * s, 20f * s), $"{name}  {Mathf.RoundToInt(dist)}m", badgeStyle, new Color(0.75f, 0.9f, 1f, 0.9f));
            }
            GUI.color = Color.white;
        }

        private void DrawMegumi(MegumiController m, float s)
        {
            // A negative ChantTime means no chant is running.
            if (!m.HudVisible || m.ChantTime < 0f)
            {
                return;
            }
            float progress = Mathf.Clamp01(m.ChantTime / Mahoraga.ChantTime);
            float lineH = 40f * s;
            float lineY = Screen.height * 0.36f;
            // The first line fades in over 0.15 seconds. The second appears after 55% of the chant
            // and fades in over the next 10%.
            Text(new Rect(0f, lineY, Screen.width, lineH), "With this treasure I summon...", chantStyle, new Color(0.85f, 0.85f, 1f, Mathf.Clamp01(m.ChantTime / 0.15f)));
            if (progress > 0.55f)
            {
                Text(new Rect(0f, lineY + lineH, Screen.width, lineH), "Eight-Handled Sword Divergent Sila Divine General", chantStyle, new Color(1f, 0.9f, 0.6f, Mathf.Clamp01((progress - 0.55f) / 0.1f)));
            }

            float w = 260f * s;
            float barH = 9f * s;
            float x = (Screen.width - w) * 0.5f;
            float y = Screen.height * 0.62f;
            GUI.color = new Color(0f, 0f, 0f, 0.6f);
            GUI.DrawTexture(new Rect(x - 2f * s, y - 2f * s, w + 4f * s, barH + 4f * s), white);
            GUI.color = progress >= 1f ? MegumiStats.Gold : MegumiStats.Glow;
            GUI.DrawTexture(new Rect(x, y, w * progress, barH), white);
            Text(new Rect(0, y + barH + 4f * s, Screen.width, 26f * s), "Keep holding...", subStyle, Color.white);
            GUI.color = Color.white;
        }

        private void DrawBanner(float s, float now)
        {
            if (banner == null)
            {
                return;
            }
            // The banner is removed once its time has run out.
            float t = now - banner.Start;
            if (t > banner.Duration)
            {
                banner = null;
                return;
            }
            // The banner fades in over 0.15 seconds and out over its last 0.45 seconds. For a 2
            // second banner at t = 1.8, alpha = 1 * 0.2 / 0.45, about 0.44.
            float a = Mathf.Clamp01(t / 0.15f) * Mathf.Clamp01((banner.Duration - t) / 0.45f);
            float y = Screen.height * 0.2f;
            Color c = banner.Color;
            c.a = a;
            Text(new Rect(0, y, Screen.width, 70f * s), banner.Title, titleStyle, c);
            if (!string.IsNullOrEmpty(banner.Sub))
            {
                Text(new Rect(0, y + 66f * s, Screen.width, 40f * s), banner.Sub, subStyle, new Color(1f, 1f, 1f, a));
            }
        }

        private void DrawNotices(float s, float now)
        {
            // Notices stack downward from 90 units below the top. List order puts the oldest at
            // the top.
            float y = 90f * s;
            // Expired notices are pruned first, walking backward so that RemoveAt skips nothing.
            for (int i = notices.Count - 1; i >= 0; i--)
            {
                if (now - notices[i].Start > notices[i].Duration)
                {
                    notices.RemoveAt(i);
                }
            }
            foreach (NoticeMsg n in notices)
            {
                float t = now - n.Start;
                // Each notice fades in over 0.2 seconds and out over its last 0.5 seconds.
                float a = Mathf.Clamp01(t / 0.2f) * Mathf.Clamp01((n.Duration - t) / 0.5f);
                Text(new Rect(0, y, Screen.width, 28f * s), n.Text, noticeStyle, new Color(1f, 0.5f, 0.5f, a));
                y += 28f * s;
            }
        }

        /// <summary>
        /// Draws the text four times in black, offset left, right, up and down, then once in colour
        /// on top. The style's textColor is overwritten on every call. The offset is fontSize / 14
        /// with a minimum of 1, so a 34-point style gets about 2.4 pixels. The outline alpha
        /// follows the text's alpha, so both fade together.
        /// </summary>
        internal static void Text(Rect r, string text, GUIStyle style, Color color)
        {
            Color outline = new Color(0f, 0f, 0f, color.a * 0.85f);
            style.normal.textColor = outline;
            float o = Mathf.Max(1f, style.fontSize / 14f);
            // GUI.color multiplies label colours, so any tint left by an earlier DrawTexture is
            // cleared first.
            GUI.color = Color.white;
            GUI.Label(new Rect(r.x - o, r.y, r.width, r.height), text, style);
            GUI.Label(new Rect(r.x + o, r.y, r.width, r.height), text, style);
            GUI.Label(new Rect(r.x, r.y - o, r.width, r.height), text, style);
            GUI.Label(new Rect(r.x, r.y + o, r.width, r.height), text, style);
            style.normal.textColor = color;
            GUI.Label(r, text, style);
        }

        private void EnsureStyles(float s)
        {
            // Each style copies GUI.skin.label, which is only available during OnGUI, so
            // EnsureStyles has to run from there.
            GUIStyle Make(int size, FontStyle fs, TextAnchor anchor)
            {
                return new GUIStyle(GUI.skin.label)
                {
                    fontSize = Mathf.RoundToInt(size * s),
                    fontStyle = fs,
                    alignment = anchor,
                    wordWrap = false,
                    clipping = TextClipping.Overflow,
                };
            }

            // The scale is kept to hundredths. Going from 1080 to 1440 pixels changes the key from
            // 100 to 133 and rebuilds every style.
            int sig = Mathf.RoundToInt(s * 100f);
            if (stylesFor == sig && titleStyle != null)
            {
                return;
            }
            stylesFor = sig;
            titleStyle = Make(54, FontStyle.Bold, TextAnchor.MiddleCenter);
            subStyle = Make(24, FontStyle.Normal, TextAnchor.MiddleCenter);
            countStyle = Make(34, FontStyle.Bold, TextAnchor.MiddleRight);
            rowRightStyle = Make(17, FontStyle.Bold, TextAnchor.MiddleRight);
            smallRightStyle = Make(13, FontStyle.Bold, TextAnchor.MiddleRight);
            badgeStyle = Make(14, FontStyle.Bold, TextAnchor.MiddleCenter);
            chantStyle = Make(34, FontStyle.BoldAndItalic, TextAnchor.MiddleCenter);
            noticeStyle = Make(20, FontStyle.Bold, TextAnchor.MiddleCenter);
        }

        private static void EnsureTextures()
        {
            // Unity's overloaded null check also recreates a texture that has been destroyed.
            if (!white)
            {
                white = new Texture2D(1, 1, TextureFormat.RGBA32, false) { name = "Sukuna HUD White" };
                white.SetPixel(0, 0, Color.white);
                white.Apply();
            }
            if (!vignette)
            {
                // The vignette is clear in the middle and opaque toward the edges.
                const int size = 128;
                vignette = new Texture2D(size, size, TextureFormat.RGBA32, false)
                {
                    name = "Sukuna Vignette",
                    wrapMode = TextureWrapMode.Clamp,
                };
                Color32[] px = new Color32[size * size];
                for (int y = 0; y < size; y++)
                {
                    for (int x = 0; x < size; x++)
                    {
                        // Pixel centres are mapped to -1..1, and the distance is divided by 1.2.
                        // Alpha is zero below d = 0.35 and eases up to full at d = 1. An edge
                        // midpoint has d of about 0.83 and alpha of about 0.83.
                        float dx = (x + 0.5f) / size * 2f - 1f;
                        float dy = (y + 0.5f) / size * 2f - 1f;
                        float d = Mathf.Sqrt(dx * dx + dy * dy) / 1.2f;
                        float a = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.35f, 1f, d));
                        // The pixels are white, so GUI.color supplies the hue when the vignette is
                        // drawn.
                        px[y * size + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                    }
                }
                vignette.SetPixels32(px);
                vignette.Apply();
            }
        }
    }
}
