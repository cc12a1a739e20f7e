using UnityEngine;

namespace SukunaMod {
    /// <summary>Spawns the Dismantle crescent slash; a barrage uses smaller slashes and a quieter sound.</summary>
    internal static class Dismantle {
        internal static void Run(Cast c, bool barrage) {
            // A single slash is 1.35 and a barrage slash 1.0, plus 0.02 per finger, so a single
            // slash at 10 fingers is 1.55.
            float size = (barrage ? 1f : 1.35f) + 0.02f * c.Fingers;
            // Cast.Extra is the roll of the crescent around the aim direction, in degrees.
            Quaternion rot = Quaternion.LookRotation(c.Dir) * Quaternion.Euler(0f, 0f, c.Extra);
            var slash = Vfx.MeshObject("Dismantle", Vfx.Crescent, Vfx.LineMat, c.Origin, rot, Vector3.one * size);
            slash.AddComponent<SlashProjectile>().Init(c, barrage, size);
            Sfx.Play(SfxId.Slash, c.Origin, barrage ? 0.55f : 1f);
        }
    }
}
