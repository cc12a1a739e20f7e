/*
 * Builds the Gojo rig from named bones and animates it procedurally in LateUpdate. The legs and
 * hip bob follow the walk cycle returned by Step. The arms, elbows and head ease toward poses
 * picked from Fighting and castTimer.
 */
using UnityEngine;

namespace SukunaMod
{
    internal sealed class GojoModel : BossModel
    {
        private Transform hips, chest, head;
        private Transform legL, legR, kneeL, kneeR;
        private Transform armL, armR, elbowL, elbowR;

        protected override void Build()
        {
            Transform root = NewRoot("Gojo Model", 1.12f);
            var r = RigFactory.Spawn("gojo", root, true);
            // Bones are looked up by name in the spawned rig, so these names must match the rig's
            // transforms.
            hips = r["Hips"]; chest = r["Chest"]; head = r["Head"];
            legL = r["Leg L"]; legR = r["Leg R"]; kneeL = r["Leg L Lower"]; kneeR = r["Leg R Lower"];
            armL = r["Arm L"]; armR = r["Arm R"]; elbowL = r["Arm L Lower"]; elbowR = r["Arm R Lower"];
            Hand = r["Hand Point"];
            PointLight(chest, new Vector3(0f, 0.4f, 0.5f), new Color(0.45f, 0.7f, 1f), 3.5f, 1.3f);
            Finish(root);
        }

        private void LateUpdate()
        {
            // Clamping dt keeps the Slerp rates above zero even on a zero-length frame.
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            float walk = Step(dt, out float swing);
            Legs(walk, swing, legL, legR, kneeL, kneeR);
            // The hips bob by up to 3 cm at full swing and full walk, and stay at height 1 when
            // standing.
            hips.localPosition = new Vector3(0f, 1f + Mathf.Abs(swing) * 0.03f * walk, 0f);
            bool fighting = Fighting;
            Quaternion restL = Quaternion.Euler(10f, 0f, 12f), restR = Quaternion.Euler(10f, 0f, -12f);
            Quaternion offL = Quaternion.Euler(-40f, 0f, 15f), offR = Quaternion.Euler(-30f, 0f, -10f);
            Quaternion swingL = Quaternion.Euler(-swing * 18f * walk, 0f, 0f), swingR = Quaternion.Euler(swing * 18f * walk, 0f, 0f);
            // Slerp with dt times a rate eases each bone toward its goal pose a little every frame
            // instead of snapping to it.
            armL.localRotation = Quaternion.Slerp(armL.localRotation, (fighting ? offL : restL) * swingL, dt * 8f);
            // While castTimer is positive, the right arm points straight forward (-90° on X). It
            // also eases in faster, at rate 18 instead of 8.
            Quaternion wantR = castTimer > 0f ? Quaternion.Euler(-90f, 0f, 0f) : (fighting ? offR : restR) * swingR;
            armR.localRotation = Quaternion.Slerp(armR.localRotation, wantR, dt * (castTimer > 0f ? 18f : 8f));
            elbowL.localRotation = Quaternion.Slerp(elbowL.localRotation, Quaternion.Euler(fighting ? -60f : -25f, 0f, 0f), dt * 8f);
            elbowR.localRotation = Quaternion.Slerp(elbowR.localRotation, Quaternion.Euler(castTimer > 0f ? 0f : (fighting ? -50f : -25f), 0f, 0f), dt * 10f);
            // Only when not fighting does the head sway side to side, by up to 10° on a slow sine.
            head.localRotation = Quaternion.Euler(fighting ? 5f : -3f, Mathf.Sin(Time.time * 0.4f) * (fighting ? 0f : 10f), 0f);
        }
    }
}
