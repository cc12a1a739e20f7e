/*
 * Leaves a dark, ragged blotch on a surface by projecting an HDRP decal with a texture drawn in
 * code. A single decal material is built on first use and shared by every mark. Each mark's
 * component counts down its own life, fades the projector over the last 30% and then destroys its
 * object. If building or placing any mark throws, the failure flag turns off all later marks.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace SukunaMod
{
    // 그을음 자국 — HDRP DecalProjector에 그을음 텍스처를 씌워 바닥에 남기고 서서히 지운다.
    public class Scorch : MonoBehaviour
    {
        private static Material material;
        private static bool failed;
        private DecalProjector projector;
        private float life, age;

        public static void Create(Vector3 point, Vector3 normal, float size, float life)
        {
            // Rejecting a zero or negative life also keeps the division in Update safe.
            if (failed || life <= 0f) return;
            try
            {
                // Built only once; the texture and material are reused by every later scorch.
                if (material == null)
                {
                    Shader shader = Shader.Find("HDRP/Decal");
                    if (shader == null) throw new Exception("HDRP/Decal not found");
                    material = new Material(shader) { name = "SukunaScorch" };
                    material.SetTexture("_BaseColorMap", ScorchTexture());
                    material.SetColor("_BaseColor", new Color(0.02f, 0.015f, 0.01f, 0.95f));
                    HDMaterial.ValidateMaterial(material);
                    Plugin.Trace("scorch material built");
                }
                GameObject deco = new GameObject("SukunaScorch");
                // The projector sits 0.3 m out from the surface and faces into it. Its random spin
                // keeps repeated marks from looking identical.
                deco.transform.position = point + normal * 0.3f;
                deco.transform.rotation = Quaternion.LookRotation(-normal)
                    * Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(0f, 360f)); // 법선이 투영 방향의 반대
                Scorch scorch = deco.AddComponent<Scorch>();
                scorch.projector = deco.AddComponent<DecalProjector>();
                scorch.projector.material = material;
                scorch.projector.size = new Vector3(size, size, 1.5f); // 두께 1.5m
                // Shifting the box 0.6 m along the projection direction moves it off the
                // projector's position toward and through the surface.
                scorch.projector.pivot = new Vector3(0f, 0f, 0.6f);    // 투영 방향으로 치우침
                scorch.life = life;
            }
            catch (Exception e)
            {
                failed = true;
                Plugin.Trace("scorch FAILED: " + e.Message);
            }
        }

        private void Update()
        {
            age += Time.deltaTime;
            // Example with a 10 s life: full opacity until 7 s, then at 8.5 s k = 0.85 gives a
            // fade of 0.5.
            float k = age / life;
            if (k >= 1f) { Destroy(gameObject); return; }
            if (projector != null) projector.fadeFactor = k < 0.7f ? 1f : 1f - (k - 0.7f) / 0.3f;
        }

        // 가장자리가 노이즈로 흐트러진 원
        private static Texture2D ScorchTexture()
        {
            // Pixels are white, so the material's base colour sets the tint and only alpha carries
            // the shape.
            const int n = 128;
            Color32[] pixels = new Color32[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float dx = (x + 0.5f) / n * 2f - 1f, dy = (y + 0.5f) / n * 2f - 1f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    float theta = Mathf.Atan2(dy, dx);
                    // Sampling Perlin noise on a circle through cos and sin gives an edge radius
                    // between 0.75 and 0.95 that matches up all the way around.
                    float edge = 0.75f + 0.2f * Mathf.PerlinNoise(Mathf.Cos(theta) * 2f + 3f, Mathf.Sin(theta) * 2f + 3f);
                    float noise = Mathf.PerlinNoise(dx * 4f + 10f, dy * 4f + 10f);
                    // Alpha ramps from 0 to 1 over a third of a unit inside the edge. The inner
                    // noise mottles opacity between 60% and 100%.
                    float alpha = Mathf.Clamp01((edge - r) * 3f) * (0.6f + 0.4f * noise);
                    pixels[y * n + x] = new Color32(255, 255, 255, (byte)(alpha * 255f));
                }
            Texture2D tex = new Texture2D(n, n, TextureFormat.RGBA32, true);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.SetPixels32(pixels);
            // Builds mipmaps and then makes the texture non-readable, which drops its CPU-side
            // copy.
            tex.Apply(true, true);
            return tex;
        }
    }
}
