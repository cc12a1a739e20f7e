/*
 * Builds the boss's visible body from a spawned "megumi" rig and caches its bones, then poses them
 * procedurally in each LateUpdate. Legs and hip bob follow the walk cycle from Step, the arms and
 * elbows are blended toward a casting, fighting or idle pose, and the head tilts by mode.
 */
using UnityEngine;

namespace SukunaMod;

internal sealed class MegumiModel : BossModel
{
    private Transform hips, chest, head;
    private Transform legL, legR, kneeL, kneeR, armL, armR, elbowL, elbowR;

    protected override void Build()
    {
        Transform root = NewRoot("Megumi Model", 1.05f);
        var b = RigFactory.Spawn("megumi", root, true);
        hips = b["Hips"]; chest = b["Chest"]; head = b["Head"];
        legL = b["Leg L"]; legR = b["Leg R"]; kneeL = b["Leg L Lower"]; kneeR = b["Leg R Lower"];
        armL = b["Arm L"]; armR = b["Arm R"]; elbowL = b["Arm L Lower"]; elbowR = b["Arm R Lower"];
        Hand = b["Hand Point"];

        PointLight(chest, new Vector3(0f, 0.4f, 0.5f), new Color(0.55f, 0.5f, 1f), 3f, 1f);
        Finish(root);
    }

    private void LateUpdate()
    {
        // The floor keeps the blend factor above zero on a frame with zero delta time.
        float dt = Mathf.Max(Time.deltaTime, 0.0001f);
        float walk = Step(dt, out float swing);
        Legs(walk, swing, legL, legR, kneeL, kneeR);
        // The hips bob up to 0.03 × walk above their rest height of 1.
        hips.localPosition = new Vector3(0f, 1f + Mathf.Abs(swing) * 0.03f * walk, 0f);

        bool fight = Fighting;
        var swingL = Quaternion.Euler(-swing * 20f * walk, 0f, 0f);
        var swingR = Quaternion.Euler(swing * 20f * walk, 0f, 0f);
        Quaternion tl, tr;
        float el, er;
        // Casting takes priority over the fighting pose, and the fighting pose over idle.
        if (castTimer > 0f) { tl = Quaternion.Euler(-75f, 0f, -28f); tr = Quaternion.Euler(-75f, 0f, 28f); el = er = -45f; }
        else if (fight) { tl = Quaternion.Euler(-35f, 0f, 12f) * swingL; tr = Quaternion.Euler(-35f, 0f, -12f) * swingR; el = er = -55f; }
        else { tl = Quaternion.Euler(5f, 0f, 6f) * swingL; tr = Quaternion.Euler(5f, 0f, -6f) * swingR; el = er = -12f; }
        // Blends faster while casting: at 60 fps about 0.27 of the way per frame instead of 0.13.
        float s = dt * (castTimer > 0f ? 16f : 8f);
        armL.localRotation = Quaternion.Slerp(armL.localRotation, tl, s);
        armR.localRotation = Quaternion.Slerp(armR.localRotation, tr, s);
        elbowL.localRotation = Quaternion.Slerp(elbowL.localRotation, Quaternion.Euler(el, 0f, 0f), s);
        elbowR.localRotation = Quaternion.Slerp(elbowR.localRotation, Quaternion.Euler(er, 0f, 0f), s);

        // Head tilts slightly down; it looks around slowly only while not fighting
        head.localRotation = Quaternion.Euler(
            fight ? 4f : 2f, Mathf.Sin(Time.time * 0.35f) * (fight ? 0f : 10f), 0f);
    }
}
