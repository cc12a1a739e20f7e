/*
 * Builds rigged creature models. Each builder creates an empty holder under the parent and asks
 * RigFactory.Spawn to instantiate a named rig beneath it. It then picks the needed parts out of
 * the returned name-to-Transform map. Dog and General bundle those parts for animation code, while
 * the simpler builders return the holder and hand back parts through out parameters.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SukunaMod;

internal static class ShikigamiModels
{
    /// <summary>
    /// Part handles filled by BuildDog; Root is the holder, and the rest are looked up from the
    /// spawned rig.
    /// </summary>
    internal sealed class Dog
    {
        internal Transform Root = null!;
        internal Transform Body = null!;
        internal Transform Head = null!;
        internal Transform Tail = null!;
        internal readonly Transform[] Legs = new Transform[4];
    }

    /// <summary>
    /// Every builder returns this holder, with the spawned rig nested beneath it.
    /// </summary>
    private static Transform Holder(string name, Transform parent) => BossModel.Pivot(name, parent, Vector3.zero);

    internal static Dog BuildDog(Transform parent, bool white)
    {
        Dog dog = new()
        {
            Root = Holder(white ? "White Dog" : "Black Dog", parent)
        };

        // The white flag picks both the holder name and the rig id. Every lookup below uses the
        // Dictionary indexer, so a rig lacking one of these part names throws
        // KeyNotFoundException.
        Dictionary<string, Transform> parts = RigFactory.Spawn(white ? "dog_white" : "dog_black", dog.Root);
        dog.Body = parts["Body"];
        dog.Head = parts["Head"];
        dog.Tail = parts["Tail"];
        // Legs are named "Leg 0" through "Leg 3", matching the fixed length of Legs.
        for (int i = 0; i < 4; i++) dog.Legs[i] = parts["Leg " + i];

        return dog;
    }

    internal static Transform BuildNue(Transform parent, out Transform wingL, out Transform wingR)
    {
        Transform root = Holder("Nue", parent);
        Dictionary<string, Transform> parts = RigFactory.Spawn("nue", root);
        wingL = parts["Wing L"];
        wingR = parts["Wing R"];
        return root;
    }

    internal static Transform BuildToad(Transform parent, out Transform mouth)
    {
        Transform root = Holder("Toad", parent);
        mouth = RigFactory.Spawn("toad", root)["Mouth"];
        return root;
    }

    internal static Transform BuildElephant(Transform parent, out Transform trunkTip)
    {
        Transform root = Holder("Max Elephant", parent);
        trunkTip = RigFactory.Spawn("elephant", root)["Trunk Tip"];
        return root;
    }

    /// <summary>
    /// Part handles for the Mahoraga rig; the Knee and Elbow fields hold each limb's "Lower"
    /// segment.
    /// </summary>
    internal sealed class General
    {
        internal Transform Root = null!;
        internal Transform Hips = null!;
        internal Transform Chest = null!;
        internal Transform Head = null!;
        internal Transform Wheel = null!;
        internal Transform LegL = null!;
        internal Transform LegR = null!;
        internal Transform KneeL = null!;
        internal Transform KneeR = null!;
        internal Transform ArmL = null!;
        internal Transform ArmR = null!;
        internal Transform ElbowL = null!;
        internal Transform ElbowR = null!;
        internal Transform Blade = null!;
    }

    internal static General BuildMahoraga(Transform parent)
    {
        General general = new()
        {
            Root = Holder("Mahoraga", parent)
        };

        Dictionary<string, Transform> parts = RigFactory.Spawn("mahoraga", general.Root);
        general.Hips = parts["Hips"];
        general.Chest = parts["Chest"];
        general.Head = parts["Head"];
        general.Wheel = parts["Wheel"];
        general.LegL = parts["Leg L"];
        general.LegR = parts["Leg R"];
        general.KneeL = parts["Leg L Lower"];
        general.KneeR = parts["Leg R Lower"];
        general.ArmL = parts["Arm L"];
        general.ArmR = parts["Arm R"];
        general.ElbowL = parts["Arm L Lower"];
        general.ElbowR = parts["Arm R Lower"];
        general.Blade = parts["Sword of Extermination"];

        return general;
    }

    internal static void Layer(Transform root, int layer = 0)
    {
        // Passing true includes inactive children, and the result contains root itself, so the
        // whole hierarchy moves to the layer, 0 by default.
        foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            t.gameObject.layer = layer;
    }
}
