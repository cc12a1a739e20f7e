/*
 * Describes the cursed finger as a runtime item spec with its collider size, model builder and
 * behaviour component. TryRegister rewrites the spec's maximum value from the configured shop
 * price and then registers it. BuildModel assembles the mesh, texture, tinted material, glow and
 * aura.
 */
using REPOLib.Modules;
using UnityEngine;

namespace SukunaMod
{
    /// <summary>
    /// The cursed finger item: its model is built at runtime through ItemFactory and it is registered
    /// through RuntimeItem.
    /// </summary>
    internal static class FingerItem
    {
        internal static readonly RuntimeItem Runtime = new RuntimeItem(new ItemSpec
        {
            AssetName = "Item Cursed Finger",
            DisplayName = "Cursed Finger",
            Description =
                "One of the twenty fingers of Ryomen Sukuna, the King of Curses. " +
                "Eat it to inherit his cursed techniques.",
            IconResource = "finger_icon.png",
            // replaced by the configured shop price on registration
            ValueMax = 25000f,
            ColliderSize = new Vector3(0.085f, 0.08f, 0.32f),
            BuildModel = BuildModel,
            Behaviour = typeof(CursedFingerItem)
        });

        internal static Item Item => Runtime.Item;
        internal static Texture2D IconTexture => Runtime.Icon;

        internal static void TryRegister()
        {
            // Scales the configured price by 250, so a price of 100 gives 25000; it is set before
            // registering so that registration uses it.
            Runtime.Spec.ValueMax = SukunaConfig.ShopPrice.Value * 250f;
            Runtime.TryRegister();
        }

        private static void BuildModel(Transform parent, Vector3 center, Material baseMat, int layer)
        {
            var mesh = ItemFactory.ToMesh(Model.FingerModel.BuildMesh(), "Cursed Finger");
            var tex = ItemFactory.ToTexture(Model.FingerModel.BuildTexture(), Model.FingerModel.TexSize, "Cursed Finger");
            var material = ItemFactory.ModelMaterial(baseMat, tex, new Color(0.025f, 0.004f, 0.004f),
                "Cursed Finger");
            var model = ItemFactory.ModelObject("Cursed Finger Model", parent, center, mesh, material, layer);

            ItemFactory.SmallGlow(model.transform, new Color(0.8f, 0.05f, 0.05f), 0.4f, 1.3f, layer);

            // the cursed aura
            var aura = new GameObject("Cursed Aura") { layer = layer };
            // Parented without keeping its world position, so the aura sits at the model's local
            // origin.
            aura.transform.SetParent(model.transform, false);
            Vfx.MakeAura(aura, 0.05f, 0.18f, 0.24f);
        }
    }
}
