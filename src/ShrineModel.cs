/*
 * Spawns the shrine rig under a new child of parent; Height is its unscaled height.
 */
using UnityEngine;

namespace SukunaMod;

internal static class ShrineModel
{
    internal const float Height = 7.4f;

    internal static GameObject Build(Transform parent)
    {
        GameObject root = new("Shrine Model");
        root.transform.SetParent(parent, false);
        RigFactory.Spawn("shrine", root.transform);
        return root;
    }
}
