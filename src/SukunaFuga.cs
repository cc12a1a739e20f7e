using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace SukunaMod;

/// <summary>
/// Fuga: hold the key to conjure a flaming bow and charge it, release the key to keep it drawn and ready.
/// Click to loose the arrow at whatever the camera is aimed at.
/// </summary>
public static class SukunaFuga {
	public enum State : byte { Idle, Charging, Ready }

	static Plugin Cfg => Plugin.Instance;

	/// <summary>A charge shorter than this is a tap: nothing is fired.</summary>
	const float MinCharge = 0.05f;

	/// <summary>How far ahead the bow is aimed when nothing is in the way.</summary>
	const float MaxDistance = 250f;

	static State state;
	static float charge;
	static float nextFugaTime;
	static float openTextAt = -10f;
	/// <summary>Until the mouse is let go again, so the click that loosed the arrow is not also taken for using the held item.</summary>
	static bool swallowClick;

	/// <summary>This player's own bow; other players' bows are kept in <see cref="remoteBows"/>.</summary>
	static FugaBow localBow;
	static readonly Dictionary<int, FugaBow> remoteBows = new();

	/// <summary>True while the bow is in use: the game must not take this click to use the item in hand.</summary>
	public static bool BlocksItemUse => state != State.Idle || swallowClick;

	/// <summary>Seconds until Fuga may be drawn again.</summary>
	public static float CooldownLeft => nextFugaTime - Time.time;

	public static State CurrentState => state;
	public static float Charge => charge;
	/// <summary>Seconds since the bow was last drawn.</summary>
	public static float SinceOpen => Time.time - openTextAt;

	/// <summary>How far the charged shot reaches: from 3 up to the configured maximum.</summary>
	public static float Radius(float charge) {
		// The upper bound is never below 3, so a smaller setting gives a fixed radius of 3; with a
		// maximum of 20 and charge 0.5 this is 11.5.
		return Mathf.Lerp(3f, Mathf.Max(3f, Cfg.FugaMaxRadius.Value), charge);
	}

	/// <summary>The key draws the bow; while it is held the charge grows; releasing the key leaves it ready.
	/// Another press, or no longer being able to act, takes it down again; a click looses the arrow.</summary>
	public static void Update(PlayerControllerB player, UnityEngine.InputSystem.Keyboard keyboard, bool canAct) {
		var mouse = UnityEngine.InputSystem.Mouse.current;
		// The click that fired stays swallowed until the button is released.
		if (swallowClick && (mouse == null || !mouse.leftButton.isPressed)) swallowClick = false;

		// Losing the ability to act takes the bow down and tells the other players; when already
		// idle nothing is sent.
		if (!canAct) {
			if (state != State.Idle) Cancel(player);
			return;
		}

		var key = keyboard[Cfg.FugaKey.Value];
		switch (state) {
		case State.Idle:
			// Pressing during the cooldown is ignored; the press has to come again once it is
			// over.
			if (key.wasPressedThisFrame && Time.time >= nextFugaTime) {
				state = State.Charging;
				charge = 0f;
				openTextAt = Time.time;
				localBow = FugaBow.Create(player.gameplayCamera.transform, true);
				SukunaNet.FugaState(player, state, charge);
			}
			break;
		case State.Charging:
			if (key.isPressed) {
				// With a charge time of 2 seconds, a frame of 0.02 seconds adds 0.01; the 0.1
				// floor keeps a zero or negative setting from dividing by it.
				charge = Mathf.Clamp01(charge + Time.deltaTime / Mathf.Max(0.1f, Cfg.FugaChargeSeconds.Value));
			} else {
				// Letting go keeps the charge reached; the state is sent once here and not each
				// frame while charging.
				state = State.Ready;
				SukunaNet.FugaState(player, state, charge);
			}
			break;
		case State.Ready:
			// The key takes the bow down again; the mouse button is what lets it fly.
			if (key.wasPressedThisFrame) {
				// Cancel resets and returns before the click check, so a key press and a click in
				// the same frame never fire.
				Cancel(player);
				return;
			}
			break;
		}

		if (localBow != null) localBow.Charge = charge;

		// Fired on press, not on hold: one shot per click.
		if (state != State.Idle && mouse != null && mouse.leftButton.wasPressedThisFrame && charge >= MinCharge) Fire(player);
	}

	/// <summary>Puts the bow away locally, without telling the other players.</summary>
	public static void Reset() {
		state = State.Idle;
		charge = 0f;
		swallowClick = false;
		if (localBow != null) Object.Destroy(localBow.gameObject);
		localBow = null;
	}

	static void Cancel(PlayerControllerB player) {
		Reset();
		SukunaNet.FugaState(player, State.Idle, 0f);
	}

	/// <summary>The arrow leaves from where the bow hangs, in front of and below the camera, and flies along the line of sight
	/// to the first surface it meets, or to an enemy standing in the way before that.</summary>
	static void Fire(PlayerControllerB player) {
		var eye = player.gameplayCamera.transform;
		// 0.9 ahead of and 0.12 below the eye, near where the local bow hangs.
		var origin = eye.position + eye.forward * 0.9f - eye.up * 0.12f;

		var sceneryMask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
		int enemyMask = LayerMask.GetMask("Enemies");
		var target = eye.position + eye.forward * MaxDistance;
		var normal = -eye.forward;
		bool hitSurface = false;
		float surface = MaxDistance;
		if (Physics.Raycast(eye.position, eye.forward, out var sight, MaxDistance, sceneryMask, QueryTriggerInteraction.Ignore)) {
			surface = sight.distance;
			target = sight.point;
			normal = sight.normal;
			hitSurface = true;
		}
		// Capped at the sight distance, so an enemy only counts when it stands nearer than the
		// surface the camera sees; triggers are included here, unlike the sight ray.
		if (enemyMask != 0 && Physics.SphereCast(eye.position, 0.3f, eye.forward, out var body, surface, enemyMask, QueryTriggerInteraction.Collide)
			&& body.distance > 0.5f) {
			// The target is put on the line of sight at the enemy's distance, not at the sphere's
			// contact point, and the normal faces back at the shooter.
			target = eye.position + eye.forward * body.distance;
			normal = -eye.forward;
			hitSurface = false;
		}

		// Read before Reset, which zeroes the charge.
		float charged = charge;
		Reset();
		// Set after Reset, which clears it, so the same click is still swallowed on the frames
		// that follow.
		swallowClick = true;
		nextFugaTime = Time.time + Cfg.FugaCooldown.Value;

		SukunaNet.FugaFire(player, origin, target, normal, hitSurface, charged, player.isInsideFactory);
	}

	/// <summary>An arrow is launched: the shooter's own copy and those seen by the other players.</summary>
	public static void Launch(PlayerControllerB shooter, bool dealsDamage, Vector3 origin, Vector3 target,
			Vector3 normal, bool hitSurface, float charge, bool indoors) {
		// The shooter's remote bow goes as the arrow leaves, whatever state message arrives after.
		RemoveRemoteBow(shooter);
		FugaArrow.Create(shooter, dealsDamage, origin, target, normal, hitSurface, charge, indoors);
		SukunaAudio.PlayLaunch(origin, charge);
	}

	/// <summary>Another player's bow, updated from the state sent at each change: a few messages per draw, never one each frame.</summary>
	public static void ApplyRemoteState(PlayerControllerB player, State newState, float newCharge) {
		int id = (int)player.playerClientId;
		// A dead player's bow is removed even if the state still says it is drawn.
		if (newState == State.Idle || player.isPlayerDead) {
			RemoveRemoteBow(player);
			return;
		}

		// A bow destroyed elsewhere shows as null in the dictionary and is made again.
		if (!remoteBows.TryGetValue(id, out var bow) || bow == null) {
			// Hung from their camera, placed as seen from outside.
			bow = FugaBow.Create(player.gameplayCamera.transform, false);
			remoteBows[id] = bow;
		}
		// With no material no bow is made; the next state tries again.
		if (bow == null) return;

		bow.Charge = newCharge;
		// A remote bow is sent only the charge at each change, so it grows locally while charging
		// and stops on Ready.
		bow.Growing = newState == State.Charging;
	}

	static void RemoveRemoteBow(PlayerControllerB player) {
		int id = (int)player.playerClientId;
		// The entry is removed even when the bow is already gone.
		if (remoteBows.TryGetValue(id, out var bow) && bow != null) Object.Destroy(bow.gameObject);
		remoteBows.Remove(id);
	}
}

/// <summary>
/// The bow before an arrow is let go: a bent, glowing stave and string with a flaming arrow, hung from the camera and growing with the charge,
/// together with the kettle-like charging sounds.
/// </summary>
public class FugaBow : MonoBehaviour {
	static readonly Color BowColor = new(3f, 0.55f, 0.08f);
	static readonly Color StringColor = new(2.5f, 1.2f, 0.4f);
	static readonly Color ShaftColor = new(5f, 2.4f, 0.6f);
	static readonly Color FlameColor = new(4f, 1.1f, 0.12f);
	static readonly Color HeadColor = new(8f, 6f, 3f);

	LineRenderer bow, bowString, shaft, head;
	readonly List<LineRenderer> flames = new();
	SukunaLight glow;

	/// <summary>0..1; set from the local player's charge, or grown here for a remote bow while <see cref="Growing"/>.</summary>
	public float Charge;
	/// <summary>True while this bow is still growing (a remote one is fed only the change of state).</summary>
	public bool Growing;

	/// <summary>How many points the bow is bent through — enough for it to read as a curve, not three straight segments.</summary>
	const int BowPoints = 17;
	AudioSource rush, whistle;

	public static FugaBow Create(Transform camera, bool firstPerson) {
		// With no material nothing is built and null is returned; callers check for null before
		// setting the charge.
		if (SukunaFx.SharedMaterial(BowColor) == null) return null;

		var holder = new GameObject("SukunaFugaBow");
		var t = holder.transform;
		t.SetParent(camera, false);
		// In front of the camera, crosswise to the direction it is aimed along;
		// a little further out to the side when seen by other players.
		t.localPosition = firstPerson ? new Vector3(0.02f, -0.20f, 0.55f) : new Vector3(0.10f, -0.25f, 0.45f);
		t.localRotation = Quaternion.Euler(0f, 0f, -18f);

		var bow = holder.AddComponent<FugaBow>();
		bow.Build();
		return bow;
	}

	void Build() {
		bow = Line("Bow", BowColor, BowPoints, 0.018f);
		// Strongest in the middle of the stave, tapering off towards its tips.
		bow.widthCurve = new AnimationCurve(
			new Keyframe(0f, 0.2f),
			new Keyframe(0.5f, 1f),
			new Keyframe(1f, 0.2f));

		bowString = Line("String", StringColor, 3, 0.004f);
		bowString.widthCurve = AnimationCurve.Constant(0f, 1f, 1f);
		shaft = Line("Shaft", ShaftColor, 2, 0.014f);
		// Thinner at the nock, thicker towards the head.
		shaft.widthCurve = new AnimationCurve(new Keyframe(0f, 0.4f), new Keyframe(1f, 1f));
		head = Line("Head", HeadColor, 2, 0.050f);
		head.widthCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f)); // a tip

		for (int i = 0; i < 7; i++) flames.Add(Line("Flame", FlameColor, 9, 0.020f));
		glow = SukunaLight.Create(transform, Vector3.forward * 0.6f, new Color(1f, 0.5f, 0.2f), 0f, 3f, 0f, false, false);

		Refresh();
	}

	LineRenderer Line(string name, Color color, int points, float width) {
		var line = SukunaFx.AddLine(new GameObject(name), SukunaFx.SharedMaterial(color), width);
		line.transform.SetParent(transform, false);
		line.positionCount = points;
		return line;
	}

	void Update() {
		// Same rate as the local charge; the local player's bow is never Growing, so its charge is
		// only set from outside.
		if (Growing) Charge = Mathf.Clamp01(Charge + Time.deltaTime / Mathf.Max(0.1f, Plugin.Instance.FugaChargeSeconds.Value));
		Refresh();
		UpdateKettle();
	}

	/// <summary>
	/// The kettle: a rush of air that rises in volume and pitch as the charge fills,
	/// and a whistle that swells in near the top of the charge, with a slight vibrato.
	/// </summary>
	void UpdateKettle() {
		// Both are made together on the first frame; if either Loop returns null, that one stays
		// silent while the other plays.
		if (rush == null && whistle == null) {
			rush = SukunaAudio.Loop(SukunaAudio.KettleRush, transform, 45f);
			whistle = SukunaAudio.Loop(SukunaAudio.KettleWhistle, transform, 60f);
		}

		float c = Mathf.Clamp01(Charge);
		float vol = Mathf.Clamp01(Plugin.Instance.FugaVolume.Value);

		if (rush != null) {
			// The rush of air fades somewhat as the whistle takes over.
			rush.volume = vol * Mathf.Lerp(0.12f, 0.4f, c) * (1f - 0.4f * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.75f, 1f, c)));
			rush.pitch = Mathf.Lerp(0.7f, 1.5f, c);
		}
		if (whistle != null) {
			// Swells late and sharp, and falls away again if the charge does.
			float swell = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.4f, 1f, c));
			// Squared so the whistle stays quiet until late: at charge 0.7 the swell is 0.5 and
			// the volume 0.105 × vol.
			whistle.volume = vol * 0.42f * swell * swell;
			// A slow wobble that fades while charging, a small fast tremble once full.
			float vibrato = c < 0.98f
				? 0.015f * Mathf.Sin(Time.time * 7f) * (1f - c)
				: 0.004f * Mathf.Sin(Time.time * 31f);
			whistle.pitch = SukunaAudio.WhistlePitch(c) + vibrato;
		}
	}

	/// <summary>The whole thing drawn from the current charge — the string is bent back towards the hand.</summary>
	void Refresh() {
		float c = Mathf.Clamp01(Charge);
		float flare = 0.35f + 0.65f * c;
		// The string's centre is drawn back the more it is charged.
		float pull = 0.04f + 0.22f * c;

		// The bow itself, bent into a curve; the string runs back from its ends.
		for (int i = 0; i < BowPoints; i++) {
			// Runs from −1 to 1 across the points, so the ends are the tips and the middle bulges
			// forward.
			float f = Mathf.Lerp(-1f, 1f, i / (float)(BowPoints - 1));
			float depth = 0.13f + 0.05f * c;
			// The bulge is depth × (1 − f²): deepest at the middle point and zero at both tips.
			bow.SetPosition(i, new Vector3(0f, f * 0.42f * (1f - 0.08f * c), depth * (1f - f * f)));
		}
		// The string goes from tip to the drawn-back centre to the other tip; the nock of the
		// arrow sits at the same drawn point.
		Vector3 tip = bow.GetPosition(BowPoints - 1), otherTip = bow.GetPosition(0);
		Vector3 drawn = new Vector3(0f, 0f, -pull);
		bowString.SetPosition(0, tip);
		bowString.SetPosition(1, drawn);
		bowString.SetPosition(2, otherTip);
		bow.widthMultiplier = 0.018f * flare;

		// The arrow itself, head pointing away.
		float length = 0.7f + 0.25f * c;
		Vector3 head = drawn + Vector3.forward * length;
		shaft.SetPosition(0, drawn);
		shaft.SetPosition(1, head);
		shaft.widthMultiplier = 0.010f + 0.012f * c;
		this.head.SetPosition(0, head - Vector3.forward * 0.02f);
		this.head.SetPosition(1, head + Vector3.forward * (0.10f + 0.08f * c));
		this.head.widthMultiplier = 0.030f + 0.040f * c;

		// Flames licking back along the shaft, flickering each frame.
		for (int i = 0; i < flames.Count; i++) {
			float at = Random.Range(0.1f, 1f);
			Vector3 root = Vector3.Lerp(drawn, head, at) + (Vector3)Random.insideUnitCircle * 0.012f * flare;
			Vector3 reach = new Vector3(Random.Range(-0.03f, 0.03f), Random.Range(0f, 0.06f), -Random.Range(0.05f, 0.18f)) * (0.5f + c);
			SukunaFx.SetSegment(flames[i], root, root + reach);
			flames[i].widthMultiplier = Random.Range(0.01f, 0.030f) * flare;
		}

		// A light near the arrow head, its brightness following the charge.
		if (glow != null) {
			// Flickering like a flame.
			glow.SetIntensity((150f + 1600f * c) * Random.Range(0.85f, 1.15f), 2f + 4f * c);
		}
	}
}

/// <summary>
/// A fuga in flight: a glowing arrow trailing burning sparks, moving in a straight line to its target
/// (or detonating wherever it is after a few seconds).
/// </summary>
public class FugaArrow : MonoBehaviour {
	static readonly Color CoreColor = new(8f, 5f, 2f);
	static readonly Color FlameColor = new(4f, 1.1f, 0.12f);
	static readonly Color TrailColor = new(3f, 0.7f, 0.08f);

	PlayerControllerB shooter;
	bool dealsDamage;
	Vector3 target, normal;
	bool hitSurface;
	float charge, speed, age, trailTimer;
	bool indoors;
	LineRenderer core;
	readonly List<LineRenderer> flames = new();

	public static void Create(PlayerControllerB shooter, bool dealsDamage, Vector3 origin, Vector3 target, Vector3 normal, bool hitSurface, float charge, bool indoors) {
		var holder = new GameObject("SukunaFugaArrow");
		holder.transform.position = origin;
		var dir = target - origin;
		// A target almost at the origin would give no direction, so forward is used.
		holder.transform.rotation = Quaternion.LookRotation(dir.sqrMagnitude > 0.001f ? dir : Vector3.forward);

		var arrow = holder.AddComponent<FugaArrow>();
		arrow.shooter = shooter;
		arrow.dealsDamage = dealsDamage;
		arrow.target = target;
		arrow.normal = normal;
		arrow.hitSurface = hitSurface;
		arrow.charge = charge;
		arrow.indoors = indoors;
		// Charge is raised to 1.5 so speed climbs slowly at first: at charge 0.25 it gains only
		// one eighth of the extra over 60.
		arrow.speed = Mathf.Lerp(60f, Mathf.Max(60f, Plugin.Instance.FugaMaxArrowSpeed.Value), Mathf.Pow(charge, 1.5f));

		var coreMaterial = SukunaFx.SharedMaterial(CoreColor);
		// Without the material the arrow has no lines but still flies, lights and detonates.
		if (coreMaterial != null) {
			float size = 0.6f + charge;
			arrow.core = SukunaFx.AddLine(holder, coreMaterial, 0.05f * size);
			float tail = Mathf.Lerp(1.2f, 9f, charge * charge);
			arrow.core.widthMultiplier = 0.05f * size * Mathf.Lerp(1f, 0.7f, charge);
			SukunaFx.SetSegment(arrow.core, Vector3.back * tail * size, Vector3.forward * 0.3f);
			for (int i = 0; i < 6; i++) {
				var flame = new GameObject("Flame");
				flame.transform.SetParent(holder.transform, false);
				arrow.flames.Add(SukunaFx.AddLine(flame, SukunaFx.SharedMaterial(FlameColor), 0.08f * size));
			}
		}

		// A light travelling with the arrow, and its whistle.
		SukunaLight.Create(holder.transform, Vector3.zero, new Color(1f, 0.5f, 0.2f), 2000f + 8000f * charge, 8f + 10f * charge, 0f, false, false);
		ArrowWhistle.Attach(holder, charge);
	}

	void Update() {
		age += Time.deltaTime;
		var toTarget = target - transform.position;
		float move = speed * Time.deltaTime;
		// After five seconds the arrow jumps to its target and detonates there even if it has not
		// reached it.
		if (toTarget.magnitude <= move || age > 5f) {
			transform.position = target;
			Arrive();
			return;
		}

		transform.position += toTarget.normalized * move;
		// The flames lap around the arrowhead and stream back behind it.
		float size = 0.6f + charge;
		foreach (var flame in flames) {
			Vector3 from = new Vector3(Random.Range(-0.08f, 0.08f), Random.Range(-0.08f, 0.08f), Random.Range(-0.4f, 0.2f)) * size;
			SukunaFx.SetSegment(flame, from, from + new Vector3(
				Random.Range(-0.1f, 0.1f), Random.Range(-0.05f, 0.15f), -Random.Range(0.4f, 1.2f)) * size);
			flame.widthMultiplier = Random.Range(0.04f, 0.10f) * size;
		}

		trailTimer -= Time.deltaTime;
		// At most one spark every 0.015 seconds; a long frame still leaves only one.
		if (trailTimer > 0f) return;
		trailTimer = 0.015f;
		var outward = -transform.forward;
		var root = transform.position + Random.insideUnitSphere * 0.15f * size;
		// The sparks left behind grow longer with the charge.
		float burst = Mathf.Lerp(1f, 4f, charge * charge);
		Needle.Create(root, transform.forward,
			          outward,
			          Random.Range(0.6f, 1.6f) * size * burst, Random.Range(0.03f, 0.07f) * size,
			          TrailColor, TrailColor, Random.Range(0.18f, 0.30f), 0f,
			          (outward + Random.insideUnitSphere * 0.3f) * 3f, 2f, false);
	}

	void Arrive() {
		FugaDetonation.Begin(shooter, dealsDamage, target, normal, hitSurface, charge, indoors);
		Destroy(gameObject);
	}
}
