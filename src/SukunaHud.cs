/*
 * Draws a HUD over the game's UI: cooldown text, a large fading "Open" label, a charge bar with
 * its label, a heal line, and a full-screen flash. Show builds the text objects once, lazily, as
 * cleaned clones of HUDManager's weightCounter, then on each call sets their text, visibility and
 * bar fill, while Hide only deactivates the root. Flash and DoubleFlash set shared static flash
 * state that TickFlash advances frame by frame, building the flash image the first time one is
 * running. All state is static, and Show does nothing until HUDManager and its weightCounter
 * exist.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SukunaMod
{
    /// <summary>
    /// Built once from the vanilla weightCounter: a clone with its children and
    /// other behaviours removed is TextMeshPro with the right font, outline and
    /// shader and nothing else holding it in place.
    /// </summary>
    public static class SukunaHud
    {
        /// <summary>
        /// Set by Build; once non-null Build returns at once, so the elements are built a single
        /// time.
        /// </summary>
        static GameObject root;
        static TextMeshProUGUI cooldowns, open,
                               barLabel, heal;
        static GameObject bar;
        static RectTransform barFill;
        static Image barFillImage;
        /// <summary>
        /// Replaced in Build by the template's size and multiplied by each text's scale factor.
        /// </summary>
        static float baseSize = 16f;

        public static void Hide(string reason)
        {
            // Logs only when the reason changes, so hiding every frame for the same reason writes
            // one line.
            if (reason != lastHiddenReason)
            {
                Plugin.Trace("hud hidden: " + reason);
                lastHiddenReason = reason;
            }
            if (root != null)
            {
                root.SetActive(false);
            }
        }

        public static void Show(string cooldownText, float openAlpha,
                                bool showBar, float charge, string barText,
                                string healText)
        {
            // Cleared so the next Hide logs its reason again, even if it matches the last one.
            lastHiddenReason = null;
            if (!Build())
            {
                return;
            }
            root.SetActive(true);
            cooldowns.text = cooldownText ?? "";
            open.alpha = Mathf.Clamp01(openAlpha);
            // Below 0.01 alpha the label is deactivated rather than drawn almost invisibly.
            open.gameObject.SetActive(openAlpha > 0.01f);

            bar.SetActive(showBar);
            barLabel.gameObject.SetActive(showBar);
            if (showBar)
            {
                float fill = Mathf.Clamp01(charge);
                // The fill's anchorMin is (0,0) from Build, so anchorMax.x is the filled fraction
                // from the left: charge 0.5 fills half the bar, values outside 0..1 are clamped.
                barFill.anchorMax = new Vector2(fill, 1f);
                // Blending on fill squared keeps the bar orange-red longer: at half charge the
                // colour is only a quarter of the way to pale yellow.
                barFillImage.color = Color.Lerp(new Color(0.9f, 0.25f, 0.05f),
                                                new Color(1f, 0.92f, 0.65f), fill * fill);
                barLabel.text = barText;
            }

            // Null or empty heal text hides the line.
            heal.gameObject.SetActive(!string.IsNullOrEmpty(healText));
            heal.text = healText ?? "";

            // Logged once, on the first successful Show.
            if (!tracedFirstShow)
            {
                tracedFirstShow = true;
                Canvas canvas = root.GetComponentInParent<Canvas>();
                Plugin.Trace("hud shown: active=" + root.activeInHierarchy
                           + " canvas=" + (canvas != null ? canvas.name + " "
                             + canvas.renderMode + " enabled=" + canvas.enabled
                                         : "none")
                           + " rect=" + ((RectTransform)root.transform).rect
                           + " cooldownText='" + cooldowns.text.Replace("\n", " | ")
                           + "' alpha=" + cooldowns.alpha);
            }
        }

        static string lastHiddenReason;
        static bool tracedFirstShow;

        static bool Build()
        {
            if (root != null)
            {
                return true;
            }
            // Without HUDManager or its counter this returns false with root still null, so the
            // next Show tries again.
            HUDManager hud = HUDManager.Instance;
            TextMeshProUGUI weight = hud != null ? hud.weightCounter : null;
            Plugin.Trace("hud build: HUDManager=" + (hud != null)
                       + " weightCounter=" + (weight != null));
            if (weight == null)
            {
                return false;
            }

            Canvas canvas = weight.canvas != null ? weight.canvas.rootCanvas : null;
            // Without a canvas the layer falls back to 5, Unity's built-in UI layer.
            int layer = canvas != null ? canvas.gameObject.layer : 5;
            root = new GameObject("SukunaHud", typeof(RectTransform));
            root.layer = layer;
            if (canvas != null)
            {
                root.transform.SetParent(canvas.transform, false);
                Plugin.Trace("hud build: parent canvas '" + canvas.name
                           + "' mode=" + canvas.renderMode + " layer=" + layer
                           + " scale=" + canvas.scaleFactor
                           + " rect=" + ((RectTransform)canvas.transform).rect);
            }
            else
            {
                // No game canvas to live on: own overlay, like the flash.
                Object.DontDestroyOnLoad(root);
                Canvas own = root.AddComponent<Canvas>();
                own.renderMode = RenderMode.ScreenSpaceOverlay;
                // Overlay canvases with a higher sorting order draw on top; the flash's own canvas
                // uses 600, above this one.
                own.sortingOrder = 500;
                CanvasScaler scaler = root.AddComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(1920, 1080);
                Plugin.Trace("hud build: no game canvas, using own overlay");
            }
            // Fill it: if a parent's rect is the size of the screen, our
            // anchors are fractions of the whole screen, not of the counter.
            Stretch((RectTransform)root.transform, Vector2.zero, Vector2.one);
            root.transform.SetAsLastSibling();

            // A template size of 1 or less is ignored in favour of 16.
            baseSize = weight.fontSize > 1f ? weight.fontSize : 16f;

            // Anchors here are fractions of the root, so of the whole canvas: this block sits 60%
            // to 98% across and 42% to 66% up.
            cooldowns = Text(weight, "Cooldowns",
                             new Vector2(0.60f, 0.42f), new Vector2(0.98f, 0.66f),
                             TextAlignmentOptions.Right, 0.9f);
            open = Text(weight, "Open",
                        new Vector2(0f, 0.62f), new Vector2(1f, 0.80f),
                        TextAlignmentOptions.Center, 3f);
            open.text = "Open";
            open.color = new Color(1f, 0.45f, 0.15f);
            open.fontStyle = FontStyles.Bold;

            // The Fuga charge bar, its label above it and Heal above that.
            bar = new GameObject("FugaBar", typeof(RectTransform), typeof(Image));
            bar.layer = layer;
            bar.transform.SetParent(root.transform, false);
            Stretch((RectTransform)bar.transform,
                    new Vector2(0.34f, 0.225f), new Vector2(0.66f, 0.24f));
            bar.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.6f);
            bar.GetComponent<Image>().raycastTarget = false;
            GameObject fill = new GameObject("Fill", typeof(RectTransform), typeof(Image));
            fill.layer = layer;
            fill.transform.SetParent(bar.transform, false);
            barFill = (RectTransform)fill.transform;
            // The fill starts with zero width; Show widens it through anchorMax.
            Stretch(barFill, Vector2.zero, new Vector2(0f, 1f));
            barFillImage = fill.GetComponent<Image>();
            barFillImage.raycastTarget = false;
            barLabel = Text(weight, "FugaLabel",
                            new Vector2(0.10f, 0.245f), new Vector2(0.90f, 0.29f),
                            TextAlignmentOptions.Center, 1f);
            barLabel.color = new Color(1f, 0.62f, 0.35f);
            heal = Text(weight, "Heal",
                        new Vector2(0.10f, 0.300f), new Vector2(0.90f, 0.345f),
                        TextAlignmentOptions.Center, 1f);
            heal.color = new Color(0.75f, 1f, 0.95f);

            Plugin.Trace("hud built: font=" + weight.font?.name
                       + " baseSize=" + baseSize);
            return true;
        }

        static bool dumped;

        /// <summary>
        /// Once, the first time our clone is blank: the actual text objects, so
        /// the log can say which property lies instead of guessing.
        /// </summary>
        public static void DumpOnFailure()
        {
            // The flag stops repeated dumps for the rest of the session.
            if (dumped)
            {
                return;
            }
            dumped = true;
            HUDManager hud = HUDManager.Instance;
            Dump("vanilla weightCounter", hud != null ? hud.weightCounter : null);
            Dump("our cooldowns", cooldowns);
        }

        /// <summary>
        /// Logs one text object's visibility, colour, font, placement and camera state, then its
        /// parent chain, as a single trace line; a null object is logged as missing.
        /// </summary>
        static void Dump(string label, TextMeshProUGUI text)
        {
            if (text == null)
            {
                Plugin.Trace("dump " + label + ": missing");
                return;
            }
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("dump ").Append(label)
              .Append(": activeInHierarchy=" + text.gameObject.activeInHierarchy)
              .Append(" enabled=" + text.enabled)
              .Append(" layer=" + text.gameObject.layer)
              .Append(" color=" + text.color)
              .Append(" alpha=" + text.alpha)
              .Append(" font=" + text.font?.name)
              .Append(" material=" + text.fontSharedMaterial?.name)
              .Append(" text='" + text.text + "'");
            RectTransform rt = (RectTransform)text.transform;
            sb.Append(" lossyScale=" + rt.lossyScale);
            Vector3[] corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so this prints
            // the bottom-left to top-right span.
            sb.Append(" worldCorners=" + corners[0] + ".." + corners[2]);
            Canvas c = text.canvas;
            if (c != null)
            {
                // This local root is the root canvas, not the HUD's root field.
                Canvas root = c.rootCanvas;
                Camera cam = root.worldCamera;
                sb.Append(" canvas=" + root.name + " mode=" + root.renderMode
                        + " enabled=" + root.enabled + " sort=" + root.sortingOrder
                        + " camera=" + (cam != null ? cam.name + " mask="
                            + cam.cullingMask + " enabled=" + cam.enabled
                            + " target=" + (cam.targetTexture != null
                                            ? cam.targetTexture.name : "screen")
                                         : "none"));
                if (cam != null)
                {
                    sb.Append(" screen=" + cam.WorldToScreenPoint(corners[0])
                            + ".." + cam.WorldToScreenPoint(corners[2]));
                }
            }
            sb.Append(" path=");
            // Walks from the text up to the top of the hierarchy, marking inactive objects, canvas
            // group alpha and non-unit scales.
            for (Transform t = text.transform; t != null; t = t.parent)
            {
                CanvasGroup group = t.GetComponent<CanvasGroup>();
                sb.Append(t.name);
                if (!t.gameObject.activeSelf)
                    sb.Append("(INACTIVE)");
                if (group != null)
                    sb.Append("(group alpha=" + group.alpha + ")");
                if (t.localScale != Vector3.one)
                    sb.Append("(scale=" + t.localScale + ")");
                sb.Append(" < ");
            }
            Plugin.Trace(sb.ToString());
        }

        static TextMeshProUGUI Text(TextMeshProUGUI template, string name,
                                    Vector2 min, Vector2 max,
                                    TextAlignmentOptions alignment, float scale)
        {
            // Cloned under the HUD root with local values kept, so it inherits the template's
            // font, material and TextMeshPro settings.
            GameObject go = Object.Instantiate(template.gameObject, root.transform, false);
            go.name = name;
            go.SetActive(true);
            // Object.Destroy takes effect after the current frame, so removing children while
            // iterating the transform is not disturbed.
            foreach (Transform child in go.transform)
            {
                Object.Destroy(child.gameObject);
            }
            // Transform and CanvasRenderer are not Behaviours, so only other scripts and UI
            // behaviours on the clone are removed.
            foreach (Behaviour behaviour in go.GetComponents<Behaviour>())
            {
                if (!(behaviour is TextMeshProUGUI))
                {
                    Object.Destroy(behaviour);
                }
            }
            RectTransform rect = (RectTransform)go.transform;
            // The template is the vanilla counter's own rect: its transform can
            // carry a scale that shrinks the text to a dot while the object
            // stays active.
            rect.localScale = Vector3.one;
            rect.localRotation = Quaternion.identity;
            rect.pivot = new Vector2(0.5f, 0.5f);
            Stretch(rect, min, max);

            TextMeshProUGUI text = go.GetComponent<TextMeshProUGUI>();
            text.enabled = true;
            // With a base of 16 and scale 0.9 the text is 14.4; "Open" at scale 3 is 48.
            text.fontSize = baseSize * scale;
            text.enableAutoSizing = false;
            text.alignment = alignment;
            text.enableWordWrapping = false;
            // With no wrapping and overflow, text runs past its rect rather than breaking or being
            // cut.
            text.overflowMode = TextOverflowModes.Overflow;
            text.richText = true;
            text.raycastTarget = false;
            // White at full alpha, whatever colour the template carries.
            text.color = Color.white;
            text.alpha = 1f;
            text.text = "";
            return text;
        }
        /// <summary>
        /// flashAge starts above flashSeconds, so TickFlash treats the flash as finished until
        /// Flash is called.
        /// </summary>
        static float flashSeconds = 0.2f, flashAge = 10f;
        static Image flash;
        static float flashStrength;
        static bool doubleFlash;

        /// <summary>Stronger than a plain flash: a second beat right behind
        /// the first, sharp on its way in and long on its way out.</summary>
        public static void DoubleFlash(float strength)
        {
            // Flash clears doubleFlash, so the flag must be set after it; 0.6 seconds matches
            // where DoubleEnvelope reaches zero.
            Flash(strength, 0.6f);
            doubleFlash = true;
        }

        /// <summary>
        /// Takes seconds since the flash began, not progress, and returns a brightness multiplier
        /// from 0 to 1.
        /// </summary>
        static float DoubleEnvelope(float time)
        {
            // A first peak, a tenth of a second dimmed, a rise to a second
            // peak, a decay.
            if (time < 0.05f)
            {
                return 1f;
            }
            if (time < 0.15f)
            {
                return 0.2f;
            }
            if (time < 0.25f)
            {
                // Linear rise: at 0.2 seconds the value is 0.475.
                return Mathf.Lerp(0.2f, 0.75f, (time - 0.15f) / 0.1f);
            }
            // Squared decay reaching zero at 0.6 seconds: at 0.425 seconds it is 0.75 × 0.5² =
            // 0.1875.
            return 0.75f * Mathf.Pow(Mathf.Clamp01(1f - (time - 0.25f) / 0.35f), 2f);
        }

        public static void Flash(float strength, float seconds)
        {
            doubleFlash = false;
            // A new flash never dims one still running: the old strength scaled by its remaining
            // fraction is kept if larger, e.g. 0.8 halfway through gives 0.4, which beats a new
            // 0.3.
            flashStrength = Mathf.Max(flashAge < flashSeconds
                                          ? flashStrength * (1f - flashAge / flashSeconds)
                                          : 0f,
                                      Mathf.Clamp01(strength));
            flashSeconds = Mathf.Max(0.05f, seconds);
            flashAge = 0f;
        }

        /// <summary>Drive every frame, whatever else happens.</summary>
        public static void TickFlash()
        {
            // A finished flash disables the image and stops; nothing is built until a flash is
            // running.
            if (flashAge >= flashSeconds)
            {
                if (flash != null && flash.enabled)
                {
                    flash.enabled = false;
                }
                return;
            }
            // The double flash runs on the unscaled clock, so a slowed game
            // does not stretch it.
            flashAge += doubleFlash ? Time.unscaledDeltaTime : Time.deltaTime;
            if (flash == null && !BuildFlash())
            {
                return;
            }
            float progress = Mathf.Clamp01(flashAge / flashSeconds);
            // Hard on the first frames, gone by the last.
            float envelope = doubleFlash ? DoubleEnvelope(flashAge)
                                         : (1f - progress) * (1f - progress);
            flash.color = new Color(1f, 0.92f, 0.8f, flashStrength * envelope);
            // Disabled on the frame progress reaches 1, so the image is not left drawn at zero
            // alpha.
            flash.enabled = progress < 1f;
        }

        static bool BuildFlash()
        {
            HUDManager hud = HUDManager.Instance;
            Canvas canvas = hud != null && hud.weightCounter != null
                            && hud.weightCounter.canvas != null
                            ? hud.weightCounter.canvas.rootCanvas : null;
            GameObject go = new GameObject("SukunaFlash", typeof(RectTransform), typeof(Image));
            if (canvas != null)
            {
                go.layer = canvas.gameObject.layer;
                go.transform.SetParent(canvas.transform, false);
            }
            else
            {
                Object.DontDestroyOnLoad(go);
                // The flash image needs a canvas parent; both objects are kept across scene loads.
                GameObject canvasGo = new GameObject("SukunaFlashCanvas",
                                                     typeof(RectTransform));
                Object.DontDestroyOnLoad(canvasGo);
                Canvas own = canvasGo.AddComponent<Canvas>();
                own.renderMode = RenderMode.ScreenSpaceOverlay;
                own.sortingOrder = 600;
                go.transform.SetParent(canvasGo.transform, false);
            }
            // Stretch across everything: whatever space its canvas has.
            Stretch((RectTransform)go.transform, Vector2.zero, Vector2.one);
            // As last sibling it draws after everything else on the same canvas.
            go.transform.SetAsLastSibling();
            flash = go.GetComponent<Image>();
            flash.raycastTarget = false;
            flash.enabled = false;
            Plugin.Trace("flash built on " + (canvas != null ? canvas.name : "own overlay"));
            return true;
        }

        /// <summary>
        /// Zero offsets make the rect exactly the anchor area, so min and max are fractions of the
        /// parent's rect.
        /// </summary>
        static void Stretch(RectTransform rect, Vector2 min, Vector2 max)
        {
            rect.anchorMin = min;
            rect.anchorMax = max;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }
    }
}
