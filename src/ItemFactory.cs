using System;
using System.Collections.Generic;
using System.IO;
using Photon.Pun;
using REPOLib.Modules;
using SukunaMod.Model;
using UnityEngine;

namespace SukunaMod;

/// <summary>
/// Builds the mod's items from an existing game item. The donor prefab is copied into a hidden holder and its health pack behaviour is removed. Its own visuals
/// are switched off and the mod's model is mounted where the donor's model sat. Its collider is fitted to the new model, and its name, description, value and
/// icon are replaced before REPOLib registers it.
/// </summary>
internal static class ItemFactory
{
    /// <summary>The first lit material taken from a donor's model.</summary>
    internal static Material LitTemplate;

    /// <summary>Names of items that are never used as a donor.</summary>
    internal static readonly HashSet<string> Registered = new();

    private static GameObject holder;

    /// <summary>Hidden holder for every prefab this mod builds. It survives scene loads and stays out of save data.</summary>
    internal static Transform Holder
    {
        get
        {
            if (holder)
            {
                return holder.transform;
            }

            holder = new GameObject("SukunaMod Prefabs");
            // An inactive parent keeps every copy instantiated under it dormant, so donor scripts
            // don't run Awake or Start on the stored prefabs.
            holder.SetActive(false);
            holder.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(holder);
            return holder.transform;
        }
    }

    private static List<Item> CandidateItems()
    {
        var items = new List<Item>();
        var seen = new HashSet<Item>();

        void Add(IEnumerable<Item> source)
        {
            foreach (var i in source)
            {
                // The Unity bool check skips null or destroyed items, and `seen` stops an item
                // reached from several sources from being listed twice.
                if (i && !Registered.Contains(i.name) && seen.Add(i))
                {
                    items.Add(i);
                }
            }
        }
        if (StatsManager.instance)
        {
            Add(StatsManager.instance.itemDictionary.Values);
        }

        Add(Resources.LoadAll<Item>(StatsManager.instance ? StatsManager.instance.folderPath : "ScriptableObjects"));
        // This also finds item assets that are loaded but not reachable through the dictionary or
        // the Resources folder.
        Add(Resources.FindObjectsOfTypeAll<Item>());
        return items;
    }

    private static GameObject LoadPrefab(Item it)
    {
        if (it.prefab == null || !it.prefab.IsValid())
        {
            return null;
        }

        GameObject prefab = null;
        // The reference's Prefab property is only tried once a RunManager exists; on failure or
        // without one, the resource path is loaded instead.
        if (RunManager.instance)
        {
            try
            {
                prefab = it.prefab.Prefab;
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug($"PrefabRef lookup failed for {it.name}: {e.Message}");
            }
        }

        return prefab ? prefab : Resources.Load<GameObject>(it.prefab.ResourcePath);
    }

    private static bool Usable(GameObject prefab)
    {
        return prefab
               && prefab.GetComponent<ItemAttributes>()
               && prefab.GetComponent<ItemToggle>()
               && prefab.GetComponent<PhysGrabObject>()
               && prefab.GetComponent<PhotonView>();
    }

    /// <summary>Picks a donor: the small health pack first, then any other health pack, then any other equippable item whose prefab loads and has the parts an
    /// item needs.</summary>
    private static bool FindTemplate(int attempts, string forName, out Item src, out GameObject prefab)
    {
        var candidates = CandidateItems();
        var ordered = new List<Item>();
        // Any item is added only once, so the order sets priority without duplicates.
        ordered.AddRange(candidates.FindAll(i => i.name == "Item Health Pack Small"));
        ordered.AddRange(candidates.FindAll(i => i.itemType == SemiFunc.itemType.healthPack && !ordered.Contains(i)));
        ordered.AddRange(candidates.FindAll(i => !ordered.Contains(i)));
        foreach (var candidate in ordered)
        {
            var candidatePrefab = LoadPrefab(candidate);
            // `&&` binds tighter than `||`, so health packs pass without ItemEquippable and every
            // other item needs it. The `!` is sound because Usable already rejected a null prefab.
            if (!Usable(candidatePrefab) || candidate.itemType != SemiFunc.itemType.healthPack && !candidatePrefab!.GetComponent<ItemEquippable>())
            {
                continue;
            }

            src = candidate;
            prefab = candidatePrefab;
            return true;
        }

        src = null;
        prefab = null;
        // Warns on the third attempt and on every multiple of 15, so a long wait doesn't flood the
        // log.
        if (attempts == 3 || attempts % 15 == 0)
        {
            var packs = candidates.FindAll(i => i.itemType == SemiFunc.itemType.healthPack);
            var list = packs.Count == 0 ? "none" : string.Join(", ", packs.ConvertAll(i
                => $"{i.name} -> '{(i.prefab != null ? i.prefab.ResourcePath : "null")}'{(LoadPrefab(i) ? " (loads)" : " (doesn't load)")}"));
            Plugin.Log.LogWarning($"{forName}: no item to build from yet (attempt {attempts}, {candidates.Count} items known, RunManager {(RunManager.instance ? "ready" : "not ready")}). Health packs: {list}");
        }

        return false;
    }

    /// <summary>Builds one item. Returns true when the template exists so the attempts loop can stop.</summary>
    internal static bool Build(RuntimeItem ri, int attempts)
    {
        var spec = ri.Spec;
        if (!FindTemplate(attempts, spec.DisplayName, out Item src, out GameObject prefab))
        {
            return false;
        }

        Plugin.Log.LogInfo($"{spec.DisplayName}: building from \"{src.name}\" ({src.prefab.ResourcePath}).");

        // The copy lands under the inactive holder and stays dormant there.
        var go = UnityEngine.Object.Instantiate(prefab, Holder);
        go.name = spec.AssetName;
        foreach (var healthPack in go.GetComponentsInChildren<ItemHealthPack>(true))
        {
            // Immediate destruction is needed because the copy is finished in this same frame, and
            // a deferred Destroy would leave the healing behaviour present until the frame ends.
            UnityEngine.Object.DestroyImmediate(healthPack);
        }

        var bounds = HideOriginalVisuals(go, out var donorMat, out var layer);
        // When no mesh corners were gathered, or they all coincide, the model is mounted at the
        // prefab origin.
        var center = bounds.size == Vector3.zero ? Vector3.zero : bounds.center;
        // Only the first donor's material is recorded.
        if (donorMat && !LitTemplate)
        {
            LitTemplate = donorMat;
            Plugin.Log.LogInfo($"Item material based on '{donorMat.name}' ({(donorMat.shader ? donorMat.shader.name : "no shader")}).");
        }

        // The model is mounted before the collider is fitted, and both use the same centre.
        spec.BuildModel(go.transform, center, donorMat, layer);
        FitCollider(go, center, spec.ColliderSize);
        go.AddComponent(spec.Behaviour);

        // The donor's Item asset is copied, so the edits below leave the donor untouched.
        var item = UnityEngine.Object.Instantiate(src);
        item.name = spec.AssetName;
        item.itemName = spec.DisplayName;
        item.itemNameLocalized = null;
        item.description = spec.Description;
        item.disabled = false;
        item.status = Item.Status.Spawnable;
        item.maxAmountInShop = 1;
        item.maxPurchase = false;
        item.minPlayerCount = 1;
        var value = ScriptableObject.CreateInstance<Value>();
        value.name = $"Value - {spec.DisplayName}";
        value.valueMax = spec.ValueMax;
        // The price range runs from 85% of the maximum to the maximum. For example, 4000 gives a
        // minimum of 3400.
        value.valueMin = spec.ValueMax * 0.85f;
        item.value = value;
        // A fresh reference, so the copy no longer points at the donor's prefab.
        item.prefab = new PrefabRef();
        // Objects made at runtime would otherwise be freed by Resources.UnloadUnusedAssets.
        item.hideFlags = HideFlags.DontUnloadUnusedAsset;
        value.hideFlags = HideFlags.DontUnloadUnusedAsset;

        var att = go.GetComponent<ItemAttributes>();
        att.item = item;
        // This is null when the embedded image is missing or fails to decode.
        ri.Icon = LoadEmbeddedTexture(spec.IconResource);
        att.icon = ri.NewIconSprite();

        if (Items.RegisterItem(att) == null)
        {
            Plugin.Log.LogError($"REPOLib refused the {spec.DisplayName}.");
            // Returns true even on refusal, so the retry loop stops. ri.Item stays unset.
            return true;
        }

        ri.Item = item;
        return true;
    }

    /// <summary>Turns the donor's own model off: each opaque renderer outside the icon maker is disabled, particle systems are switched off, and lights are
    /// darkened and disabled. Returns the body material and layer of the parts that show the item, and the bounds those parts occupy in the prefab's own space,
    /// which is how the mount knows where the item's middle is.</summary>
    private static Bounds HideOriginalVisuals(GameObject go, out Material baseMat, out int layer)
    {
        baseMat = null;
        layer = go.layer;
        var hasBounds = false;
        var bounds = new Bounds();
        var root = go.transform;
        foreach (var r in go.GetComponentsInChildren<Renderer>(true))
        {
            if (r.GetComponentInParent<SemiIconMaker>(true) || r is ParticleSystemRenderer)
            {
                continue;
            }

            var m = r.sharedMaterial;
            // Queues of 2500 and above are past the opaque range. These renderers stay enabled and
            // don't count toward the bounds.
            if (m && m.renderQueue >= 2500)
            {
                continue;
            }

            var isStandard = m && m.shader && m.shader.name == "Standard";
            // The first mesh material is taken, and a later Standard-shader material replaces a
            // non-Standard one.
            if (r is MeshRenderer && m && (!baseMat || isStandard && baseMat.shader.name != "Standard"))
            {
                baseMat = m;
                layer = r.gameObject.layer;
            }

            var mf = r.GetComponent<MeshFilter>();
            if (mf && mf.sharedMesh)
            {
                var mb = mf.sharedMesh.bounds;
                // Bits 0, 1 and 2 of i pick the sign on x, y and z. For example, i = 5 (binary
                // 101) gives +x, −y, +z.
                for (var i = 0; i < 8; i++)
                {
                    var local = mb.center + Vector3.Scale(mb.extents,
                        new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                    // Mesh space goes to world and then to the root's space, so child offsets,
                    // rotations and scales are included.
                    var p = root.InverseTransformPoint(mf.transform.TransformPoint(local));
                    if (!hasBounds)
                    {
                        bounds = new Bounds(p, Vector3.zero);
                        hasBounds = true;
                    }
                    else
                    {
                        bounds.Encapsulate(p);
                    }
                }
            }

            r.enabled = false;
        }

        foreach (var fx in go.GetComponentsInChildren<ParticleSystem>(true))
        {
            // This deactivates the whole object that carries the system, along with anything else
            // on it.
            fx.gameObject.SetActive(false);
        }

        foreach (var l in go.GetComponentsInChildren<Light>(true))
        {
            l.intensity = 0f;
            l.enabled = false;
        }

        return bounds;
    }

    /// <summary>Keeps one solid box collider and sizes it to the given box around the item's centre, converted into the collider's own space. The centre is pulled
    /// a hair lower.</summary>
    private static void FitCollider(GameObject go, Vector3 center, Vector3 size)
    {
        var colliders = new List<Collider>();
        foreach (var c in go.GetComponentsInChildren<Collider>(true))
        {
            // Triggers and colliders under the icon maker are left alone.
            if (!c.isTrigger && !c.GetComponentInParent<SemiIconMaker>(true))
            {
                colliders.Add(c);
            }
        }

        if (colliders.Count == 0)
        {
            Plugin.Log.LogWarning("Health pack template has no collider; adding one.");
            colliders.Add(go.AddComponent<BoxCollider>());
        }

        // Keeps the first box collider if there is one.
        var box = colliders.Find(c => c is BoxCollider) as BoxCollider;
        // With no box among them, the first solid collider is swapped for a box on the same
        // object.
        if (!box)
        {
            var host = colliders[0].gameObject;
            UnityEngine.Object.DestroyImmediate(colliders[0]);
            colliders.RemoveAt(0);
            box = host.AddComponent<BoxCollider>();
        }

        foreach (var c in colliders)
        {
            if (c && c != box)
            {
                UnityEngine.Object.DestroyImmediate(c);
            }
        }

        var xform = go.transform;
        var bx = box.transform;
        // Each axis of the size is carried into the box's space, and the absolute parts are
        // summed. A box turned 90° about Y with size (0.2, 0.4, 0.1) therefore gets (0.1, 0.4,
        // 0.2). Scale differences are carried over too.
        var ex = bx.InverseTransformVector(xform.TransformVector(new Vector3(size.x, 0f, 0f)));
        var ey = bx.InverseTransformVector(xform.TransformVector(new Vector3(0f, size.y, 0f)));
        var ez = bx.InverseTransformVector(xform.TransformVector(new Vector3(0f, 0f, size.z)));
        box.size = new Vector3(
            Mathf.Abs(ex.x) + Mathf.Abs(ey.x) + Mathf.Abs(ez.x),
            Mathf.Abs(ex.y) + Mathf.Abs(ey.y) + Mathf.Abs(ez.y),
            Mathf.Abs(ex.z) + Mathf.Abs(ey.z) + Mathf.Abs(ez.z));
        // The offset is 0.01 down in the root's space, before conversion.
        box.center = bx.InverseTransformPoint(xform.TransformPoint(center + new Vector3(0f, -0.01f, 0f)));
    }

    internal static Mesh ToMesh(ModelMeshData data, string name)
    {
        var mesh = new Mesh { name = name };
        // Positions and Normals hold 3 floats per vertex and Uvs 2, so each array must hold at
        // least n×3 or n×2 values. With the default 16-bit index format, more than 65535 vertices
        // are rejected.
        var n = data.VertexCount;
        var v = new Vector3[n];
        var nrm = new Vector3[n];
        var uv = new Vector2[n];
        for (var i = 0; i < n; i++)
        {
            v[i] = new Vector3(data.Positions[i * 3], data.Positions[i * 3 + 1], data.Positions[i * 3 + 2]);
            nrm[i] = new Vector3(data.Normals[i * 3], data.Normals[i * 3 + 1], data.Normals[i * 3 + 2]);
            uv[i] = new Vector2(data.Uvs[i * 2], data.Uvs[i * 2 + 1]);
        }

        mesh.vertices = v;
        mesh.normals = nrm;
        mesh.uv = uv;
        // Triangles are set after the vertices because indices must fall within the vertex count.
        mesh.triangles = data.Triangles;
        mesh.RecalculateBounds();
        // Tangents need the normals and UVs set above.
        mesh.RecalculateTangents();
        mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return mesh;
    }

    internal static Texture2D ToTexture(byte[] rgba, int size, string name)
    {
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, true)
        {
            name = name,
            wrapMode = TextureWrapMode.Repeat,
            filterMode = FilterMode.Bilinear
        };
        // rgba fills mip 0 only and must be size × size × 4 bytes.
        tex.SetPixelData(rgba, 0);
        // This builds the mipmaps and drops the CPU copy, so the texture can't be written
        // afterwards.
        tex.Apply(true, true);
        tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return tex;
    }

    /// <summary>The material a model part draws with. The donor's lit item material is kept; otherwise the painted texture is put on a plain one.</summary>
    internal static Material ModelMaterial(Material baseMat, Texture2D tex, Color emission, string name)
    {
        Material mat;
        if (baseMat)
        {
            mat = Vfx.Retexture(baseMat, tex, Color.white);
            if (mat.HasProperty("_EmissionColor"))
            {
                mat.EnableKeyword("_EMISSION");
                mat.SetColor("_EmissionColor", emission);
            }
        }
        else
        {
            // Shader.Find gives null when the shader isn't included, which makes Sprites/Default
            // the fallback.
            mat = new Material(Shader.Find("Standard") ?? Shader.Find("Sprites/Default")) { mainTexture = tex };
        }

        mat.name = name;
        mat.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return mat;
    }

    /// <summary>A standalone object built from mesh data, a material and a transform hung on the item's model mount.</summary>
    internal static GameObject ModelObject(string name, Transform parent, Vector3 localPos, Mesh mesh, Material mat, int layer)
    {
        var part = new GameObject(name) { layer = layer };
        // worldPositionStays false makes the position below relative to the mount.
        part.transform.SetParent(parent, false);
        part.transform.localPosition = localPos;
        part.transform.localRotation = Quaternion.identity;
        part.AddComponent<MeshFilter>().sharedMesh = mesh;
        part.AddComponent<MeshRenderer>().sharedMaterial = mat;
        return part;
    }

    /// <summary>A small point light without shadows, hung a little above the parent.</summary>
    internal static Light SmallGlow(Transform parent, Color color, float intensity, float range, int layer)
    {
        var go = new GameObject("Glow") { layer = layer };
        go.transform.SetParent(parent, false);
        go.transform.localPosition = new Vector3(0f, 0.25f, 0f);
        var l = go.AddComponent<Light>();
        l.type = LightType.Point;
        l.color = color;
        l.range = range;
        l.intensity = intensity;
        l.shadows = LightShadows.None;
        return l;
    }

    private static Texture2D LoadEmbeddedTexture(string resource)
    {
        try
        {
            using var stream = typeof(ItemFactory).Assembly.GetManifestResourceStream(resource);
            // The stream is null when no resource has this exact name.
            if (stream == null)
            {
                return null;
            }

            var ms = new MemoryStream();
            stream.CopyTo(ms);
            // The 2×2 size is a placeholder; LoadImage resizes the texture to the image, and
            // returns false for data it can't decode.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = resource };
            if (!tex.LoadImage(ms.ToArray()))
            {
                return null;
            }

            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return tex;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"{resource} not loaded: {e.Message}");
            return null;
        }
    }

    /// <summary>Gives an item the icon its own <c>RuntimeItem</c> defines.</summary>
    internal static void GiveOwnIcon(Component item, RuntimeItem ri)
    {
        // If there are no attributes or no sprite, the existing icon is kept.
        var att = item.GetComponent<ItemAttributes>();
        var icon = ri.NewIconSprite();
        if (att && icon)
        {
            att.icon = icon;
        }
    }
}
