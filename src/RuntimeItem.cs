using System;
using BepInEx;
using BepInEx.Bootstrap;
using REPOLib.Modules;
using UnityEngine;

namespace SukunaMod
{
    /// <summary>
    /// Everything an item asset is made of inside the plugin (the prefab is created at
    /// run time, so none of these fields are Unity references).
    /// </summary>
    internal sealed class ItemSpec
    {
        internal string AssetName;
        internal string DisplayName;
        internal string Description;
        internal string IconResource;
        internal float ValueMax;
        internal Vector3 ColliderSize;
        internal Action<Transform, Vector3, Material, int> BuildModel;
        internal Type Behaviour;
    }

    /// <summary>
    /// One item asset: its ItemSpec, its Item and its icon. Registration is retried
    /// every two seconds until it succeeds; after five failing attempts it gives up.
    /// </summary>
    internal sealed class RuntimeItem
    {
        internal readonly ItemSpec Spec;
        internal Item Item;
        internal Texture2D Icon;
        private bool done;
        private int attempts;
        private float nextAttempt;

        /// <summary>
        /// The asset name goes into Registered as soon as the object exists, whether or not
        /// registration ever succeeds.
        /// </summary>
        internal RuntimeItem(ItemSpec spec)
        {
            Spec = spec;
            ItemFactory.Registered.Add(spec.AssetName);
        }

        internal void TryRegister()
        {
            // Safe to call every frame: it does nothing until the next two-second slot.
            if (done || Time.unscaledTime < nextAttempt)
            {
                return;
            }
            attempts++;
            // Set before Build so an attempt that throws still waits two seconds.
            nextAttempt = Time.unscaledTime + 2f;
            try
            {
                done = ItemFactory.Build(this, attempts);
                if (done && Item)
                {
                    Plugin.Log.LogInfo(Spec.DisplayName + " registered.");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Building the " + Spec.DisplayName + " failed: " + e);
                // Giving up happens only here. A throw on the fifth or later attempt stops
                // retrying, while a false return from Build just waits for the next slot.
                done = attempts >= 5;
            }
        }

        /// <summary>
        /// Each call creates a new Sprite, centred on its pivot. It returns null when there is no
        /// icon.
        /// </summary>
        internal Sprite NewIconSprite()
        {
            if (!Icon)
            {
                return null;
            }
            return Sprite.Create(Icon, new Rect(0f, 0f, Icon.width, Icon.height), new Vector2(0.5f, 0.5f));
        }
    }
}
