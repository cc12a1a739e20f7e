/*
 * Turns catalogued rig data into Unity object trees. Get builds one Built per key: meshes keyed by
 * part name and material index, plus one material per rig material. It reuses that entry until its
 * first material is gone. Spawn walks the parts in catalogue order, making a transform for each
 * part and a renderer child for each cached sub-mesh, all sharing the cached assets. Textures are
 * generated once per kind and cached separately.
 */
using System.Collections.Generic;
using SukunaMod.Model;
using UnityEngine;

namespace SukunaMod;

/// <summary>Turns a data Rig into a live hierarchy of Unity objects. Meshes and materials are built once per rig and cached; every call
/// returns a fresh hierarchy that shares the cached assets.</summary>
internal static class RigFactory
{
    private sealed class Built
    {
        public Rig Rig;
        /// <summary>
        /// Keyed by part name and material index. Empty sub-meshes have no entry.
        /// </summary>
        public readonly Dictionary<(string, int), Mesh> Meshes = new();
        public Material[] Mats;
    }

    private static readonly Dictionary<string, Built> cache = new();
    private static readonly Dictionary<string, Texture2D> textures = new();

    /// <summary>Each part of <paramref name="key"/>'s rig → a transform, with one child GameObject per material it uses.</summary>
    internal static Dictionary<string, Transform> Spawn(string key, Transform parent,
        bool shadows = true)
    {
        var built = Get(key);
        var map = new Dictionary<string, Transform>();
        // Spawned objects take the parent's layer, or layer 0 when there is no parent.
        int layer = parent != null ? parent.gameObject.layer : 0;
        foreach (var p in built.Rig.Parts)
        {
            var t = new GameObject(p.Name).transform;
            // A part nests under its named parent only if that parent came earlier in Parts.
            // Otherwise it attaches straight to parent. A repeated part name replaces the earlier
            // map entry.
            if (p.Parent != null && map.TryGetValue(p.Parent, out var up)) t.SetParent(up, false);
            else t.SetParent(parent, false);
            t.localPosition = new Vector3(p.Pos.X, p.Pos.Y, p.Pos.Z);
            t.localRotation = Quaternion.Euler(p.Euler.X, p.Euler.Y, p.Euler.Z);
            t.gameObject.layer = layer;
            map[p.Name] = t;
            foreach (int mi in p.Geo.Keys)
            {
                // Material indices whose sub-mesh was skipped as empty get no child object.
                if (!built.Meshes.TryGetValue((p.Name, mi), out var mesh)) continue;
                var host = new GameObject(built.Rig.Mats[mi].Name) { layer = layer };
                host.transform.SetParent(t, false);
                host.AddComponent<MeshFilter>().sharedMesh = mesh;
                var mr = host.AddComponent<MeshRenderer>();
                mr.sharedMaterial = built.Mats[mi];
                // An unlit material casts no shadow whatever the caller asks for.
                bool unlit = built.Rig.Mats[mi].Unlit;
                mr.shadowCastingMode = shadows && !unlit
                    ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
                // Unlit parts neither cast nor receive shadows.
                mr.receiveShadows = !unlit;
            }
        }
        return map;
    }

    private static Built Get(string key)
    {
        // The cache is reused only while its first material still exists. A destroyed material, or
        // an empty material array, forces a full rebuild of meshes and materials.
        if (cache.TryGetValue(key, out var built) && built.Mats != null &&
            built.Mats.Length > 0 && built.Mats[0] != null)
            return built;
        // An unknown key throws here, because the catalogue is read through the dictionary
        // indexer.
        built = new Built { Rig = RigCatalog.All[key]() };
        foreach (var p in built.Rig.Parts)
            foreach (var kv in p.Geo)
            {
                // Empty sub-meshes are skipped: Unity complains about meshes without triangles.
                if (kv.Value.Empty) continue;
                var mesh = ItemFactory.ToMesh(kv.Value.Build(), built.Rig.Name + " " + p.Name);
                // Marked so that unloading unused assets cannot free a cached mesh while no live
                // object uses it.
                mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
                built.Meshes[(p.Name, kv.Key)] = mesh;
            }
        built.Mats = new Material[built.Rig.Mats.Count];
        for (int i = 0; i < built.Mats.Length; i++)
            built.Mats[i] = MakeMaterial(built.Rig.Mats[i], built.Rig.Name);
        cache[key] = built;
        return built;
    }

    /// <summary>The data catalog names textures by kind; each kind is generated once and cached.</summary>
    internal static Texture2D Texture(string kind)
    {
        // A cached texture that has been destroyed is generated again.
        if (textures.TryGetValue(kind, out var t) && t != null) return t;
        t = ItemFactory.ToTexture(TexGen.Make(kind), TexGen.Size, "Rig " + kind);
        t.anisoLevel = 4;
        textures[kind] = t;
        return t;
    }

    private static Material MakeMaterial(RigMat m, string rig)
    {
        var col = new Color(m.R, m.G, m.B, m.A);
        // Unlit materials skip texture, name, emission and gloss setup.
        if (m.Unlit)
        {
            return Vfx.Unlit(col);
        }
        Material mat;
        var template = ItemFactory.LitTemplate;
        // The lit template is preferred. The Standard shader is used only when no template is
        // available.
        if (template != null) mat = Vfx.Retexture(template, Texture(m.Tex), col);
        else
        {
            var shader = Shader.Find("Standard");
            mat = new Material(shader) { color = col, mainTexture = Texture(m.Tex) };
        }
        mat.name = rig + " " + m.Name;
        // Emission is turned on only when its channels add up to more than zero and the shader has
        // an emission color.
        if (m.ER + m.EG + m.EB > 0f && mat.HasProperty("_EmissionColor"))
        {
            mat.EnableKeyword("_EMISSION");
            mat.SetColor("_EmissionColor", new Color(m.ER, m.EG, m.EB));
        }
        // Gloss is written to whichever of the two smoothness property names the shader has.
        foreach (var prop in new[] { "_Glossiness", "_Smoothness" })
            if (mat.HasProperty(prop)) mat.SetFloat(prop, m.Gloss);
        mat.hideFlags |= HideFlags.DontUnloadUnusedAsset;
        return mat;
    }
}
