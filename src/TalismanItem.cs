/*
 * Describes the talisman item once as a RuntimeItem spec and exposes its registered Item and icon
 * through it. The spec's BuildModel callback builds the mesh, texture and dark material in code,
 * then adds a faint glow to the model.
 */
using BepInEx.Configuration;
using SukunaMod.Model;
using UnityEngine;

namespace SukunaMod {
    internal static class TalismanItem {
        /// <summary>
        /// Behaviour names TenShadowsTalismanItem, the component that consumes the talisman when it
        /// is used.
        /// </summary>
        internal static readonly RuntimeItem Runtime = new RuntimeItem(new ItemSpec {
            AssetName = "Item Ten Shadows Talisman",
            DisplayName = "Ten Shadows Talisman",
            Description = "Megumi Fushiguro's talisman. Use it and your shadow will answer with the Ten Shadows' shikigami.",
            IconResource = "talisman_icon.png",
            ValueMax = 10000f,
            ColliderSize = new Vector3(0.085f, 0.03f, 0.22f),
            BuildModel = BuildModel,
            Behaviour = typeof(TenShadowsTalismanItem),
        });

        internal static Item Item => Runtime.Item;
        internal static Texture2D IconTexture => Runtime.Icon;
        internal static void TryRegister() => Runtime.TryRegister();

        static void BuildModel(Transform parent, Vector3 center, Material baseMat, int layer) {
            // The mesh and texture are generated again on every BuildModel call.
            Mesh mesh = ItemFactory.ToMesh(TalismanModel.BuildMesh(), "Ten Shadows Talisman");
            Texture2D tex = ItemFactory.ToTexture(TalismanModel.BuildTexture(), TalismanModel.TexSize, "Ten Shadows Talisman");
            Material itemMat = ItemFactory.ModelMaterial(baseMat, tex, new Color(0.006f, 0.005f, 0.012f), "Ten Shadows Talisman");
            GameObject model = ItemFactory.ModelObject("Ten Shadows Talisman Model", parent, center, mesh, itemMat, layer);
            ItemFactory.SmallGlow(model.transform, new Color(0.5f, 0.45f, 1f), 0.4f, 1.3f, layer);
        }
    }
}
