/*
 * Attaches a looping whistle to a flying object and, each frame after movement has happened,
 * shifts the whistle's pitch by how fast the object is closing on the active camera. Attach
 * creates and configures the component; LateUpdate then works only from positions, taking velocity
 * from the change in position between frames. Once, when the object passes within 10 m of the
 * camera and starts moving away fast, it asks NukeSound for a one-shot whip crack.
 */
using UnityEngine;

namespace SukunaMod
{
    // 날아가는 화살에 붙는 휘파람 — 청자에 대한 상대속도로 음높이가 도플러 변조된다.
    public class ArrowWhistle : MonoBehaviour
    {
        private AudioSource source;
        private float charge, basePitch;
        private Vector3 lastPosition;
        private bool cracked;
        private float lastDistance = -1f;

        private const float SpeedOfSound = 343f;

        /// <summary>
        /// Adds nothing when the whistle clip is absent. Volume is zero for charge 0.3 or less: at
        /// charge 0.65, InverseLerp gives 0.5 and SmoothStep gives 0.5, so volume is mix × 0.3.
        /// </summary>
        public static void Attach(GameObject arrow, float charge)
        {
            if (SukunaAudio.KettleWhistle == null) return;
            var whistle = arrow.AddComponent<ArrowWhistle>();
            whistle.charge = charge;
            whistle.basePitch = SukunaAudio.WhistlePitch(charge);
            whistle.source = SukunaAudio.Loop(SukunaAudio.KettleWhistle, arrow.transform, Mathf.Lerp(40f, 140f, charge));
            if (whistle.source != null)
            {
                whistle.source.minDistance = 3f;
                whistle.source.volume = Mathf.Clamp01(Plugin.Instance.FugaVolume.Value) * 0.6f * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.3f, 1f, charge));
                whistle.source.pitch = whistle.basePitch;
            }
            // Seeding the last position keeps the first LateUpdate from reading the whole distance
            // from the world origin as one frame's movement.
            whistle.lastPosition = arrow.transform.position;
        }

        private void LateUpdate()
        {
            if (source == null || Time.deltaTime <= 0f) return;
            Vector3 velocity = (transform.position - lastPosition) / Time.deltaTime;
            lastPosition = transform.position;
            Camera cam = StartOfRound.Instance != null ? StartOfRound.Instance.activeCamera : null;
            if (cam == null) return;
            Vector3 toListener = cam.transform.position - transform.position;
            float dist = toListener.magnitude;
            float closing = dist > 0.01f ? Vector3.Dot(velocity, toListener / dist) : 0f;

            // 도플러: 청자 쪽으로 다가가면 높게, 멀어지면 낮게
            float shift = SpeedOfSound / Mathf.Max(60f, SpeedOfSound - Mathf.Clamp(closing, -600f, 280f));
            // Worked numbers: closing at 100 m/s gives 343/243 ≈ 1.41; the clamp caps closing at
            // 280, giving 343/63 ≈ 5.4, which the pitch clamp then limits to 3; receding at 600
            // gives 343/943 ≈ 0.36.
            source.pitch = Mathf.Clamp(basePitch * shift, 0.2f, 3f);

            // 크랙: 지나쳐 멀어지는 순간
            if (!cracked && lastDistance >= 0f && dist > lastDistance && lastDistance < 10f && velocity.sqrMagnitude > 900f)
            {
                // The crack needs the previous frame within 10 m, the distance now growing, and
                // speed above 30 m/s (900 is 30 squared). The flag limits it to one crack per
                // whistle.
                cracked = true;
                NukeSound.WhipCrack(transform.position, charge);
            }
            // Storing the distance after the check means the test compares against the previous
            // frame. The initial −1 blocks the first frame.
            lastDistance = dist;
        }
    }
}
