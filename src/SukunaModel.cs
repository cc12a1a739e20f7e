using UnityEngine;

namespace SukunaMod;

/// <summary>The Sukuna boss figure: the four-armed rig, animated like the other bosses.</summary>
internal sealed class SukunaModel : BossModel
{
    private Transform hips, chest, head;
    private Transform legL, legR, kneeL, kneeR;
    private readonly Transform[] arms = new Transform[4], elbows = new Transform[4];

    protected override void Build()
    {
        Transform root = NewRoot("Sukuna Model", 1.1f);
        var r = RigFactory.Spawn("sukuna", root, true);
        hips = r["Hips"]; chest = r["Chest"]; head = r["Head"];
        legL = r["Leg L"]; legR = r["Leg R"]; kneeL = r["Leg L Lower"]; kneeR = r["Leg R Lower"];
        for (int i = 0; i < 4; i++) { arms[i] = r["Arm " + i]; elbows[i] = r["Arm " + i + " Lower"]; }
        // Hand Point hangs from Arm 3, the lower right arm.
        Hand = r["Hand Point"];
        PointLight(chest, new Vector3(0f, 0.4f, 0.5f), new Color(1f, 0.2f, 0.15f), 3.5f, 1.2f);
        Finish(root);
    }

    private void LateUpdate()
    {
        float dt = Mathf.Max(Time.deltaTime, 0.0001f);
        float walk = Step(dt, out float swing);
        Legs(walk, swing, legL, legR, kneeL, kneeR);
        hips.localPosition = new Vector3(0f, 1f + Mathf.Abs(swing) * 0.03f * walk, 0f);
        bool fighting = Fighting;
        for (int i = 0; i < 4; i++)
        {
            // Even arms are on the left; the lower pair spreads wider. Each swings against its leg.
            float side = i % 2 == 0 ? 1f : -1f, spread = (i < 2 ? 12f : 24f) * side;
            Quaternion want = fighting ? Quaternion.Euler(-40f, 0f, spread) : Quaternion.Euler(8f - swing * 18f * walk * side, 0f, spread);
            // While castTimer runs, the lower right arm points straight ahead, turns faster and
            // its elbow straightens.
            bool cast = i == 3 && castTimer > 0f;
            if (cast) want = Quaternion.Euler(-90f, 0f, 0f);
            arms[i].localRotation = Quaternion.Slerp(arms[i].localRotation, want, dt * (cast ? 18f : 8f));
            elbows[i].localRotation = Quaternion.Slerp(elbows[i].localRotation, Quaternion.Euler(cast ? 0f : fighting ? -55f : -20f, 0f, 0f), dt * 10f);
        }
        head.localRotation = Quaternion.Euler(fighting ? 5f : -3f, Mathf.Sin(Time.time * 0.4f) * (fighting ? 0f : 10f), 0f);
    }
}
