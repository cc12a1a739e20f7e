/*
 * Registers a throwable blindfold item and gives it a behaviour that turns the item into a power
 * when it is switched on. BandanaItem forwards its item, icon and registration to one RuntimeItem
 * built from an ItemSpec, and BuildModel builds the mesh, texture and glow for it.
 * GojoBlindfoldItem gives itself the icon in Awake and caches its components in Start. Each frame
 * on the host, outside the shop, it grants the toggling player the Gojo power unless that player's
 * Blindfold count is above zero. A successful grant removes the item from the stats, disables the
 * toggle, sends a network event and destroys the object.
 */
using REPOLib.Modules;
using SukunaMod.Model;
using UnityEngine;

namespace SukunaMod
{
    internal static class BandanaItem
    {
        internal static Item Item => Runtime.Item;
        internal static Texture2D IconTexture => Runtime.Icon;

        internal static void TryRegister() => Runtime.TryRegister();

        /// <summary>
        /// Item, IconTexture and TryRegister all read this one instance, so the spec below is the
        /// single place the item's name, value, collider and behaviour type are set.
        /// </summary>
        internal static readonly RuntimeItem Runtime = new RuntimeItem(new ItemSpec
        {
            AssetName = "Item Gojo Blindfold",
            DisplayName = "Gojo's Blindfold",
            Description = "Satoru Gojo's blindfold. Put it on to see with the Six Eyes and wield Limitless.",
            IconResource = "bandana_icon.png",
            ValueMax = 12500f,
            ColliderSize = new Vector3(0.24f, 0.07f, 0.3f),
            BuildModel = BuildModel,
            Behaviour = typeof(GojoBlindfoldItem)
        });

        /// <summary>
        /// Builds the visible model under the given parent at the collider centre, using a
        /// near-black tint over the base material and a soft blue glow on the same layer.
        /// </summary>
        private static void BuildModel(Transform parent, Vector3 center, Material baseMat, int layer)
        {
            var mesh = ItemFactory.ToMesh(BandanaModel.BuildMesh(), "Gojo Blindfold");
            var tex = ItemFactory.ToTexture(BandanaModel.BuildTexture(), BandanaModel.TexSize, "Gojo Blindfold");
            var mat = ItemFactory.ModelMaterial(baseMat, tex, new Color(0.004f, 0.01f, 0.03f), "Gojo Blindfold");
            // Glossiness is set only on shaders that expose that property.
            if (mat.HasProperty("_Glossiness"))
            {
                mat.SetFloat("_Glossiness", 0.45f);
            }
            var model = ItemFactory.ModelObject("Gojo Blindfold Model", parent, center, mesh, mat, layer);
            ItemFactory.SmallGlow(model.transform, new Color(0.3f, 0.6f, 1f), 0.45f, 1.4f, layer);
        }
    }

    public class GojoBlindfoldItem : MonoBehaviour
    {
        private ItemToggle toggle;
        private ItemAttributes attributes;
        private PhysGrabObject physGrabObject;
        private bool used;
        /// <summary>
        /// Seconds left before another rejection event may be sent; Update counts it down.
        /// </summary>
        private float rejectCooldown;

        private void Awake()
        {
            ItemFactory.GiveOwnIcon(this, BandanaItem.Runtime);
        }

        private void Start()
        {
            toggle = GetComponent<ItemToggle>();
            attributes = GetComponent<ItemAttributes>();
            physGrabObject = GetComponent<PhysGrabObject>();

            NotValuableObject notValuable = GetComponent<NotValuableObject>();
            if (notValuable)
            {
                notValuable.hasHealth = false;
            }
        }

        private void Update()
        {
            if (rejectCooldown > 0f)
            {
                rejectCooldown -= Time.deltaTime;
            }

            // The grant happens once per object: after used is set, or while the toggle is missing
            // or off, nothing runs.
            if (used || !toggle || !toggle.toggleState)
            {
                return;
            }

            if (SemiFunc.RunIsShop() || RunManager.instance.levelIsShop)
            {
                return;
            }

            // Only the master client or a singleplayer game decides the outcome; other clients
            // skip the rest.
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }

            PlayerAvatar player = SemiFunc.PlayerAvatarGetFromPhotonID(toggle.playerTogglePhotonID);
            if (!player)
            {
                return;
            }

            // A player whose Blindfold count is above zero is refused and the toggle is flipped
            // back off. The rejection event goes out at most once a second: refusals at 0.0 s and
            // 0.4 s send one event, and one at 1.1 s sends another.
            if (Blindfold.Get(player) > 0)
            {
                toggle.ToggleItem(false, -1);
                if (rejectCooldown <= 0f)
                {
                    rejectCooldown = 1f;
                    SukunaNet.SendFingerEvent(Tech.BlindfoldRejected, player, 1, transform.position);
                }
                return;
            }

            // used is set before anything else so a later frame cannot grant the power a second
            // time.
            used = true;
            Powers.Grant(player, Powers.Kind.Gojo);

            // The item leaves the saved stats only when it has an instance name to remove by.
            if (attributes && !string.IsNullOrEmpty(attributes.instanceName))
            {
                StatsManager.instance.ItemRemove(attributes.instanceName);
            }

            toggle.ToggleDisable(true);
            SukunaNet.SendFingerEvent(Tech.BlindfoldWorn, player, Fingers.Get(player), transform.position);
            // The object is destroyed last, after the event has read its position.
            physGrabObject.DestroyPhysGrabObject();
        }
    }
}
