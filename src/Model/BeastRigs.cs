/*
 * Builds procedural creature models: two hounds, a bird, a toad, an elephant, a serpent head, a
 * deer, a rabbit, an ox and a tiger. Each public method creates a new Rig, registers its materials
 * through the shared helpers or Rig.Mat, declares named parts with a parent and pivot offset, then
 * asks the rig for a builder per part and material and adds tubes, blobs, spikes, panels or a
 * torus to it. Geometry coordinates are given relative to the part they are built on, which is why
 * the elephant's trunk tip is placed at the trunk tube's last point. The class holds no state, so
 * every call returns a fresh rig.
 */
using System;
using System.Collections.Generic;

namespace SukunaMod.Model
{
    /// <summary>
    /// A little zoo. Each rig returns a character in roughly metres, standing
    /// on the origin, facing +Z. Nothing here knows about Unity.
    /// </summary>
    public static class BeastRigs
    {
        // ---- shared materials --------------------------------------------

        static int Shadow(Rig r, string tex = "fur") => r.Mat("Shadow", .05f, .05f, .07f, .03f, .025f, .07f, tex, .35f);
        /// <summary>
        /// Counterpart of Shadow with the same signature, so a rig can swap which of the two it
        /// uses for body and belly, as Dog does for its two colours.
        /// </summary>
        static int Pale(Rig r, string tex = "fur") => r.Mat("Pale", .9f, .9f, .93f, .12f, .12f, .16f, tex, .3f);
        /// <summary>
        /// Eye material always uses the "plain" texture; the deer and rabbit register their own
        /// "Eyes" material instead of calling this.
        /// </summary>
        static int Eyes(Rig r) => r.Mat("Eyes", .9f, .92f, 1f, .9f, .9f, 1f, "plain", .25f);

        /// <summary>A swept tube along Z — the body axis of a creature.</summary>
        static void Trunk(MeshBuilder g, float[] zs, float[] ys, float[] hs, float[] ws,
                          float cap0 = 1, float cap1 = 1, Func<int, float, float> mod = null)
        {
            // The spine runs along the centre line (x = 0): station i sits at height ys[i] and
            // depth zs[i], so ys, hs and ws need at least as many entries as zs.
            var spine = new List<V3>();
            for (var i = 0; i < zs.Length; i++) spine.Add(new V3(0, ys[i], zs[i]));
            // hs and ws go through as the two cross-section arrays, one per station; the caps and
            // the optional per-ring modifier are forwarded unchanged.
            g.Tube(spine, hs, ws, V3.Up, 18, cap0, cap1, mod, false, false, 4, 4);
        }

        /// <summary>
        /// Builds one limb tube through the given joints, with a radius that shrinks or grows
        /// linearly from r0 at the first joint to r1 at the last.
        /// </summary>
        static void Leg(MeshBuilder g, V3[] joints, float r0, float r1)
        {
            var rs = new List<float>();
            // Linear taper: with three joints, r0 = .32 and r1 = .27 this gives .32, .295, .27.
            // The divisor is joints.Length - 1, and every caller in this class passes three or
            // four joints.
            for (var i = 0; i < joints.Length; i++) rs.Add(r0 + (r1 - r0) * i / (joints.Length - 1f));
            // The same list goes in as both cross-section arrays, so a limb's section has equal
            // width and height at each joint.
            g.Tube(joints, rs, rs, V3.Fwd, 10, .5f, .6f, null, false, false, 4, 4);
        }

        // ---- dogs ---------------------------------------------------------

        /// <summary>
        /// A large hound, white or black.
        /// </summary>
        public static Rig Dog(bool white)
        {
            // White and black hounds share every coordinate; only the rig name, the material swap
            // and the random seed differ.
            var r = new Rig(white ? "White Dog" : "Black Dog");
            // Body and belly swap materials between the two colours, so the white hound gets dark
            // trim and the black hound pale trim.
            var body = white ? Pale(r) : Shadow(r);
            // The trim uses the "plain" texture rather than fur, whichever colour it is.
            var belly = white ? Shadow(r, "plain") : Pale(r, "plain");
            var eye = Eyes(r);
            // Nose is registered on its own so it can go on the head as a separate builder.
            var nose = r.Mat("Nose", .03f, .03f, .04f, 0, 0, 0, "plain", .7f);

            // The body pivot stands .62 above the origin, and head, tail and legs are children of
            // it, so their offsets below are relative to that point.
            r.Part("Body", null, new V3(0, .62f, 0));
            // The head pivot at z = .50 coincides with the end of the muzzle tube built on the
            // body, so head geometry starts where the neck ends.
            r.Part("Head", "Body", new V3(0, .22f, .50f));
            // The tail pivot sits at z = -.50, just past the body tube's rear station at -.46.
            r.Part("Tail", "Body", new V3(0, .08f, -.50f));
            // Leg pivots: even i goes to x = -.12 and odd i to +.12; i < 2 puts the pair at z =
            // .30 (head side) and the rest at -.32, giving legs 0/1 in front and 2/3 behind.
            for (var i = 0; i < 4; i++)
                r.Part("Leg " + i, "Body", new V3(i % 2 == 0 ? -.12f : .12f, -.10f, i < 2 ? .30f : -.32f));

            // Ridge and body.
            var g = r.G("Body", body);
            // Six stations from z = -.46 to .44; the section peaks at the chest (z = .32, height
            // .19, width .15) and narrows toward both ends.
            Trunk(g, new[] { -.46f, -.30f, -.08f, .14f, .32f, .44f },
                     new[] { .02f, .02f, .03f, .00f, -.02f, .02f },
                     new[] { .13f, .155f, .125f, .165f, .19f, .150f },
                     new[] { .12f, .135f, .110f, .135f, .150f, .120f });

            // Muzzle and nose, down the front.
            g.Tube(new[] { new V3(0, .04f, .36f), new V3(0, .14f, .45f), new V3(0, .22f, .50f) },
                   new[] { .13f, .11f, .09f }, new[] { .110f, .095f, .080f }, V3.Fwd, 14, .5f, .5f);

            // The ruff: back-swept spikes that read as a mane rather than antlers.
            var rng = new Random(white ? 3 : 4);
            // The ruff is 22 spikes evenly spaced around a ring behind the head, each pointing
            // outward and back.
            for (var i = 0; i < 22; i++)
            {
                // a walks the full circle, so spike i is at i/22 of a turn; spike 11 sits at angle
                // π, straight out along -X.
                var a = i / 22.0 * Math.PI * 2;
                // rim is a unit direction in the XY plane, its vertical part flattened to .9, so
                // the ring is slightly wider than tall.
                var rim = new V3((float)Math.Cos(a), (float)Math.Sin(a) * .9f, 0);
                // Base points form an ellipse of half-width .12 and half-height .13 around (0,
                // .08, .38) on the body.
                var at = new V3(0, .08f, .38f) + new V3(rim.X * .12f, rim.Y * .13f, 0);
                // The tip leans along .6 of the outward rim plus .8 of the backward axis,
                // normalised, and its length is .10 plus up to .05 from the seeded generator, so
                // each colour gets the same spike lengths on every build.
                var tip = at + (rim * .6f + V3.Back * .8f).Norm * (.10f + .05f * (float)rng.NextDouble());
                // The middle control point is the halfway point nudged .02 farther out along rim,
                // which bends each spike outward.
                g.Spike(at, V3.Lerp(at, tip, .5f) + rim * .02f, tip, .035f, 5, 4);
            }
            // The dorsal hairs: a simple crest rather than random spikes.
            for (var i = 0; i < 7; i++)
            {
                // Seven crest hairs from z = .25 back to -.35 in steps of .10 along the spine.
                var z = .25f - i * .10f;
                var at = new V3(0, .15f, z);
                // Each hair rises and sweeps toward -Z, matching the back-swept ruff.
                g.Spike(at, at + new V3(0, .03f, -.04f), at + new V3(0, .06f, -.10f), .030f, 5, 4);
            }

            // Head: skull, snout, ears, eyes.
            var h = r.G("Head", body);
            // Skull blob sits just behind the head pivot; the head coordinates below are all
            // relative to that pivot.
            h.Blob(Xf.At(0, .02f, -.02f), .11f, .105f, .13f, 18, 12);
            // The snout tube tapers forward from .065 to .034 with no cap at its root and a .8 cap
            // at its point.
            h.Tube(new[] { new V3(0, -.005f, .06f), new V3(0, -.03f, .16f), new V3(0, -.045f, .25f) },
                   new[] { .065f, .048f, .034f }, new[] { .06f, .044f, .03f }, V3.Up, 12, 0, .8f);
            // A flattened blob beneath the snout forms the lower jaw line.
            h.Blob(Xf.At(0, -.07f, .13f), .045f, .022f, .09f, 12, 6);
            // The nose blob at z = .262 sits on the snout tube's tip at z = .25.
            r.G("Head", nose).Blob(Xf.At(0, -.035f, .262f), .026f, .02f, .02f, 10, 8);
            // s = -1 builds the left side and s = 1 the right, so every x offset in this loop is
            // mirrored.
            foreach (var s in new[] { -1f, 1f })
            {
                // Ears point back and out.
                var ear = new V3(s * .065f, .09f, -.03f);
                // Each ear rises about .16 and drifts outward by s * .035 and back by .04 from its
                // base beside the skull.
                h.Spike(ear, ear + new V3(s * .020f, .08f, -.01f), ear + new V3(s * .035f, .16f, -.04f),
                        .035f, 6, 5);
                // Each eye is a small flat blob turned by s * 25 in its second angle, so the two
                // eyes angle away from each other.
                r.G("Head", eye).Blob(Xf.Rot(new V3(s * .058f, .04f, .085f), 0, s * 25, 0),
                                      .018f, .011f, .010f, 8, 6);
                // A thin arc in the trim material runs outward and back from above each eye across
                // the brow.
                r.G("Head", belly).Tube(new[] { new V3(s * .03f, .075f, .09f), new V3(s * .07f, .085f, .06f),
                                                new V3(s * .10f, .070f, 0) },
                                        new[] { .007f, .008f, .004f }, V3.Up, 5);
            }

            // Legs: powerful, bent the way a wolf's are.
            for (var i = 0; i < 4; i++)
            {
                // Legs 0 and 1, the pair at z = .30, take the first joint list and the .078 start
                // radius; legs 2 and 3 take the second list, the .09 radius and a shoulder blob.
                var hind = i < 2;
                // The first list bends its middle joint slightly forward; the second bends it back
                // by .07, then returns to z = 0 at the foot. Both reach y = -.50.
                var leg = hind
                    ? new[] { new V3(0, .05f, 0), new V3(0, -.20f, .02f), new V3(0, -.40f, 0), new V3(0, -.50f, .01f) }
                    : new[] { new V3(0, .06f, 0), new V3(0, -.16f, -.07f), new V3(0, -.34f, -.04f), new V3(0, -.50f, 0) };
                // Each leg's tube narrows from its start radius to .04 at the paw.
                Leg(r.G("Leg " + i, body), leg, hind ? .078f : .09f, .04f);
                // Only legs 2 and 3 get this extra blob at the top of the limb.
                if (!hind)
                    r.G("Leg " + i, body).Blob(Xf.At(0, -.04f, -.02f), .075f, .13f, .10f, 12, 8);
                // The paw sits just below the last joint at -.50 and forward by .035.
                r.G("Leg " + i, body).Blob(Xf.At(0, -.515f, .035f), .04f, .025f, .06f, 10, 6); // paw
            }

            // Tail: well furred, carried low.
            var tail = new[] { new V3(0, 0, 0), new V3(0, -.04f, -.14f),
                               new V3(0, -.16f, -.28f), new V3(0, -.30f, -.34f) };
            // The tail swells from .045 at the root to .07 before tapering to .03, and curves down
            // and back from the tail pivot.
            r.G("Tail", body).Tube(tail, new[] { .045f, .07f, .065f, .03f }, new[] { .045f, .065f, .060f, .030f },
                                   V3.Up, 10, .5f, 1);
            // The returned rig holds the five parts' geometry; nothing in this class keeps a
            // reference to it.
            return r;
        }

        // ---- Nue, the shikigami bird --------------------------------------

        /// <summary>
        /// Nue: a dark feathered body with a pale face, a beak, a fan of
        /// drooping tail feathers and two long feathered wings.
        /// </summary>
        public static Rig Nue()
        {
            // A body part plus two wing parts; the head, face, tail feathers and talons are all
            // built on the body.
            var r = new Rig("Nue");
            // Dark and pale materials both use the "feather" texture here, not fur.
            var dark = Shadow(r, "feather");
            var pale = Pale(r, "feather");
            var eyeM = Eyes(r);
            // The beak material is reused for the talons below.
            var beak = r.Mat("Beak", .85f, .68f, .30f, .15f, .10f, .02f, "metal", .6f);

            // The body pivot stays at the origin, and the wing pivots sit .14 to either side.
            r.Part("Body", null, V3.Zero);
            r.Part("Wing L", "Body", new V3(-.14f, .08f, .05f));
            r.Part("Wing R", "Body", new V3(.14f, .08f, .05f));

            // The body builder g also carries the head blob, crest spikes and tail feathers.
            var g = r.G("Body", dark);
            // Four stations rise toward the front (y from 0 to .08), so the head end sits higher.
            Trunk(g, new[] { -.32f, -.10f, .15f, .30f }, new[] { 0f, 0f, .03f, .08f },
                  new[] { .12f, .17f, .17f, .12f }, new[] { .13f, .18f, .17f, .12f });

            // A head with a crest of two spikes.
            g.Blob(Xf.At(0, .11f, .30f), .15f, .14f, .14f, 18, 12);
            // Two crest spikes rise up, outward and slightly back from the top of the head.
            foreach (var s in new[] { -1f, 1f })
                g.Spike(new V3(s * .08f, .20f, .30f), new V3(s * .11f, .27f, .28f),
                        new V3(s * .14f, .33f, .24f), .030f, 5, 5);

            // Face, eyes and beak: pale against the dark.
            r.G("Body", pale).Blob(Xf.At(0, .10f, .41f), .125f, .115f, .030f, 18, 10, 2,
                b => 1 - .18f * Math.Max(0, -b.Y) * (1 - Math.Abs(b.X)));
            // The two eye blobs sit just in front of the face disc at z = .41, one on each side of
            // the midline.
            foreach (var s in new[] { -1f, 1f })
                r.G("Body", eyeM).Blob(Xf.At(s * .05f, .12f, .44f), .025f, .020f, .010f, 10, 6);
            // The beak curves down: it starts at y = .09, bulges forward to z = .47 and ends lower
            // at y = .03.
            r.G("Body", beak).Spike(new V3(0, .09f, .43f), new V3(0, .07f, .47f), new V3(0, .03f, .46f),
                                    .018f, 6, 4);

            // The tail: seven long feathers fanning behind, and talons below.
            for (var i = -3; i <= 3; i++)
                g.Blob(Xf.Rot(new V3(i * .04f, .01f, -.45f), 8, i * 9, 0), .030f, .008f, .16f, 10, 4, 2.2f);
            // Two sides (s = -1 and 1) times three toes (i = -1, 0, 1) makes six talons, all in
            // the beak material.
            for (var s = -1; s <= 1; s += 2)
                for (var i = -1; i <= 1; i++)
                {
                    // All three toes on a side share one root below the body; i spreads their tips
                    // sideways by up to .04.
                    var at = new V3(s * .07f, -.14f, .04f);
                    r.G("Body", beak).Spike(at, at + new V3(i * .020f, -.06f, .02f),
                                            at + new V3(i * .040f, -.080f, .070f), .012f, 5, 4);
                }

            // Wings: a bone, a pale leading edge and two rows of feathers.
            foreach (var s in new[] { "L", "R" })
            {
                // sign mirrors every x coordinate and yaw angle, so the two wings are built by
                // identical code.
                var sign = s == "L" ? -1f : 1f;
                var part = "Wing " + s;
                // The wing bone reaches .95 out along the side's X and tapers from .05 to .02.
                r.G(part, dark).Tube(new[] { V3.Zero, new V3(sign * .45f, .03f, .02f), new V3(sign * .95f, 0, -.05f) },
                                     new[] { .05f, .035f, .02f }, V3.Up, 8, .5f, 1);
                // The pale leading edge follows the bone a little forward and above it, ending at
                // .92.
                r.G(part, pale).Tube(new[] { new V3(sign * .05f, .015f, .04f), new V3(sign * .45f, .04f, .05f),
                                             new V3(sign * .92f, .01f, -.02f) },
                                     new[] { .012f, .012f, .008f }, V3.Up, 6, .5f, 1);
                // Fourteen primary feathers are spread evenly from the root (t = 0) to the wing
                // tip (t = 1).
                for (var i = 0; i < 14; i++)
                {
                    // t = i / 13 gives 0 for the first feather and exactly 1 for the last.
                    var t = i / 13f;
                    // Feather roots run from x = .08 to .93 and step back slightly as they go out.
                    var at = new V3(sign * (.08f + .85f * t), 0, -.02f - .04f * t);
                    // Feathers lengthen from .20 at the root to .42 at the tip.
                    var span = .2f + .22f * t;
                    // The sweep grows with t², so inner feathers turn little: 10 at t = 0, 27.5 at
                    // t = .5, 80 at t = 1, each times sign.
                    var yaw = sign * (10 + 70 * t * t);
                    // The centre is pushed back .9 × span along the feather's own yawed direction,
                    // so the blob's near end stays close to its root at the bone.
                    r.G(part, dark).Blob(Xf.Rot(at + V3.Euler(new V3(0, 0, -span * .9f), 0, yaw, 0),
                                                0, yaw, sign * 4),
                                         .060f, .008f, span, 10, 4, 2.2f);
                }
                // A second, shorter row of eight coverts lies over the primaries.
                for (var i = 0; i < 8; i++)
                {
                    // t = i / 7 spreads them from the root to x = .76.
                    var t = i / 7f;
                    var at = new V3(sign * (.06f + .7f * t), .012f, 0);
                    // Each covert is set .07 behind its root and swept by at most 15 at the
                    // outermost.
                    r.G(part, dark).Blob(Xf.Rot(at + new V3(0, 0, -.07f), 0, sign * 15 * t, 0),
                                         .05f, .007f, .100f, 10, 4, 2.2f);
                }
            }
            // Only three parts exist, so the wings are the only parts that move apart from the
            // body.
            return r;
        }

        // ---- toad ---------------------------------------------------------

        public static Rig Toad()
        {
            // The toad has a body and a mouth part, but all its geometry, mouth line included, is
            // built on the body.
            var r = new Rig("Toad");
            // Dark and pale both use the "skin" texture.
            var body = Shadow(r, "skin");
            var belly = Pale(r, "skin");
            var eye = Eyes(r);
            // A separate mouth material drives the thin lip line.
            var mouth = r.Mat("Mouth", .25f, .06f, .10f, 0, 0, 0, "plain", .25f);

            // The mouth part's pivot, at the front of the head, has no geometry of its own.
            r.Part("Body", null, V3.Zero);
            r.Part("Mouth", "Body", new V3(0, .38f, .38f));

            // g holds the main lump, eye bumps and all four legs.
            var g = r.G("Body", body);
            // One squat lump: low, wide, back hunched, with a faint warty break-up.
            g.Blob(Xf.At(0, .32f, 0), .40f, .27f, .37f, 28, 18, 2.2f,
                b => 1f + .035f * (float)(Math.Sin(b.X * 23) * Math.Sin(b.Z * 19) * Math.Sin(b.Y * 17))
                       - (b.Y < -.3f ? .10f : 0f));
            // The pale belly blob is smaller and lower than the main lump, so it shows only
            // underneath and at the front.
            r.G("Body", belly).Blob(Xf.At(0, .25f, .10f), .33f, .18f, .29f, 20, 12);
            // Five points sweep in an arc across the front, thicker (.012) in the middle than at
            // the corners (.008).
            r.G("Body", mouth).Tube(new[] { new V3(-.30f, .33f, .20f), new V3(-.16f, .36f, .33f), new V3(0, .37f, .37f),
                                            new V3(.16f, .36f, .33f), new V3(.30f, .33f, .20f) },
                                    new[] { .008f, .012f, .012f, .012f, .008f }, V3.Up, 6);

            // Bulging eyes above the head, the front legs, and the rear legs:
            // big round thighs spread out to the sides with a flat foot under each.
            foreach (var s in new[] { -1f, 1f })
            {
                // Each eye bump rises on top of the head, and the eye blob sits slightly higher
                // and farther forward on it.
                g.Blob(Xf.At(s * .19f, .54f, .19f), .10f, .085f, .10f, 14, 10);
                r.G("Body", eye).Blob(Xf.At(s * .21f, .57f, .27f), .06f, .05f, .035f, 12, 8);
                // The front leg runs down and forward from the shoulder to the ground at y = .03.
                g.Tube(new[] { new V3(s * .25f, .28f, .20f), new V3(s * .33f, .14f, .26f), new V3(s * .35f, .03f, .30f) },
                       new[] { .07f, .055f, .045f }, V3.Fwd, 10);
                // The foot factor 1 + .25|sin(2·atan2(b.Z, b.X))| is 1 along the X and Z axes and
                // 1.25 halfway between, so each front foot gets four splayed lobes.
                g.Blob(Xf.At(s * .36f, .02f, .36f), .09f, .020f, .08f, 12, 6, 2f,
                    b => 1f + .25f * (float)Math.Abs(Math.Sin(Math.Atan2(b.Z, b.X) * 2)));
                // The thigh blob is turned by s * 20 in its second angle, so the two thighs splay
                // outward behind the body.
                g.Blob(Xf.Rot(new V3(s * .34f, .18f, -.18f), 0, s * 20, 0), .15f, .12f, .24f, 16, 10);
                // A flat rear foot under each thigh, wider toward the back.
                g.Blob(Xf.At(s * .42f, .03f, -.05f), .10f, .025f, .15f, 12, 6);
            }
            // Both parts are returned, but only the body carries geometry.
            return r;
        }

        // ---- Max Elephant -------------------------------------------------

        /// <summary>
        /// The elephant shikigami: a towering grey body with broad ears, tusks,
        /// four column legs and a trunk rigged from the head.
        /// </summary>
        public static Rig Elephant()
        {
            // Only two parts are animated here, body and trunk, with a trunk-tip pivot; legs, ears
            // and tail are all built on the body.
            var r = new Rig("Max Elephant");
            // The body uses the "stone" texture on the dark material.
            var body = Shadow(r, "stone");
            var cream = Pale(r, "plain");
            var eye = Eyes(r);
            // Ivory goes on the tusks and on the toenails.
            var ivory = r.Mat("Ivory", .92f, .88f, .78f, .1f, .1f, .08f, "plain", .5f);

            // The body pivot is at ground level, so the coordinates below are effectively heights
            // above the ground.
            r.Part("Body", null, V3.Zero);
            // The trunk curve in trunk-local space: it drops 1.12 and reaches .66 forward, curling
            // up at the end.
            var trunk = new[] { V3.Zero, new V3(0, -.30f, .12f), new V3(0, -.62f, .20f),
                                new V3(0, -.92f, .32f), new V3(0, -1.10f, .50f), new V3(0, -1.12f, .66f) };
            // The trunk pivot sits at the front of the head blob.
            r.Part("Trunk", "Body", new V3(0, 1.6f, 2.0f));
            // The tip pivot is placed at the trunk curve's last point, so anything attached there
            // follows the end of the trunk tube.
            r.Part("Trunk Tip", "Trunk", trunk[trunk.Length - 1]);

            // g holds the barrel, head, legs and tail.
            var g = r.G("Body", body);
            // Barrel, low slung, with a ridge along the top.
            Trunk(g, new[] { -1.4f, -.9f, 0, .9f, 1.35f },
                     new[] { 1.55f, 1.6f, 1.6f, 1.7f, 1.75f },
                     new[] { .70f, .82f, .85f, .82f, .65f },
                     new[] { .78f, .95f, 1.0f, .95f, .75f });
            // The head factor is 1.05 wherever b.Y > .6 and 1 elsewhere, so only the crown of the
            // skull is raised.
            g.Blob(Xf.At(0, 1.95f, 1.5f), .6f, .62f, .55f, 22, 16,
                   2f, b => b.Y > .6f ? 1.05f : 1f);

            // Ears: broad panels fanned back either side of the head.
            foreach (var s in new[] { -1f, 1f })
            {
                // Each ear is a 10 × 10 grid whose points come from the lambda, with u running
                // outward and v running downward.
                r.G("Body", body).Panel(10, 10, (u, v) =>
                {
                    // Width out from the head grows with u and narrows by up to a quarter as v
                    // rises; at u = .5, v = 1 it is .42 + .85 × .5 × .75 ≈ .74, times s.
                    var out_ = s * (.42f + .85f * u * (1 - .25f * v));
                    // At v = 0 the edge sits at 2.5 for every u; at v = 1 the centre (u = .5)
                    // drops by 1.3 to 1.2, while the front and back edges drop only .975.
                    var up = 2.5f - 1.3f * v * (.75f + .25f * (1 - Math.Abs(u - .5f) * 2));
                    // The ear's depth shifts back .30 as u goes out, plus a small .07 sine ripple
                    // across the surface.
                    var back = 1.42f - .30f * u + .07f * (float)Math.Sin(v * 9 + u * 4);
                    return new V3(out_, up, back);
                }, 2f, 2f, new V3(0, 0, -1), s > 0 ? -.04f : .04f);
                // The eyes sit on the head blob just in front of the ear root.
                r.G("Body", eye).Blob(Xf.At(s * .36f, 2.13f, 1.94f), .06f, .04f, .035f, 10, 6);
                // Tusk: a long dull spear forward and slightly down.
                r.G("Body", ivory).Spike(new V3(s * .28f, 1.55f, 1.92f), new V3(s * .34f, 1.15f, 2.3f),
                                         new V3(s * .26f, 1.2f, 2.75f), .07f, 10, 8, .15f);
                // Legs: four great columns with a slightly belled foot.
                foreach (var fz in new[] { .85f, -.85f })
                {
                    // Four column legs, one per side for each fz of .85 and -.85, each tapering
                    // from .32 to .27 from 1.2 down to the ground.
                    Leg(g, new[] { new V3(s * .55f, 1.2f, fz), new V3(s * .56f, .6f, fz + .03f),
                                   new V3(s * .56f, .02f, fz) }, .32f, .27f);
                    // Three toenails per foot at -.12, 0 and .12 across it, each .25 in front of
                    // the leg centre: twelve in all.
                    for (var i = -1; i <= 1; i++)
                        r.G("Body", ivory).Blob(Xf.At(s * .56f + i * .12f, .05f, fz + .25f),
                                                .06f, .05f, .04f, 8, 6); // toenails
                }
            }

            // Pale bands across the back.
            for (var i = 0; i < 4; i++)
            {
                // Four bands at z = .6, .1, -.4 and -.9, each an arch over the top of the back.
                var z = .6f - i * .5f;
                // Each band rises from 2.25 at its sides to 2.47 on the spine, just above the
                // barrel.
                r.G("Body", cream).Tube(new[] { new V3(-.55f, 2.25f, z), new V3(0, 2.47f, z), new V3(.55f, 2.25f, z) },
                                        new[] { .04f, .05f, .04f }, V3.Fwd, 6);
            }

            // The tail, then the trunk with a gentle ripple along its rings.
            g.Tube(new[] { new V3(0, 1.9f, -1.5f), new V3(0, 1.5f, -1.62f), new V3(0, 1.05f, -1.6f) },
                   new[] { .060f, .040f, .030f }, V3.Fwd, 8);
            // The trunk radius shrinks linearly along its six points: .21, .184, .158, .132, .106,
            // .08.
            var rs = new List<float>();
            // With six points the divisor is 5, so step i takes .13 × i / 5 off the starting .21.
            for (var i = 0; i < trunk.Length; i++) rs.Add(.21f - .13f * i / (trunk.Length - 1f));
            // The modifier ignores th and scales each ring by 1 ± .03 from sin(ring × 3.1), giving
            // the trunk its rippled rings.
            r.G("Trunk", body).Tube(trunk, rs, rs, V3.Fwd, 14, .5f, .6f,
                (ring, th) => 1 + .03f * (float)Math.Sin(ring * 3.1f));

            // The rig comes back with its trunk and tip pivots ready for animation.
            return r;
        }

        // ---- serpent ------------------------------------------------------

        /// <summary>
        /// The Great Serpent's head: a broad flat skull with a pale ridge, a
        /// hinged lower jaw lined with teeth, and two long fangs.
        /// </summary>
        public static Rig SerpentHead()
        {
            // A head part with a hinged jaw as its only child.
            var r = new Rig("Great Serpent");
            // Both main materials use the "scales" texture.
            var scales = Shadow(r, "scales");
            var belly = Pale(r, "scales");
            var eye = Eyes(r);
            var fang = r.Mat("Fangs", .92f, .9f, .82f, .1f, .1f, .08f, "plain", .5f);
            // The mouth material lines the inside behind the fangs.
            var mouth = r.Mat("Mouth", .3f, .06f, .1f, 0, 0, 0, "plain", .25f);

            // The head pivot is at the origin, and the jaw hangs .15 below and .2 behind it.
            r.Part("Head", null, V3.Zero);
            r.Part("Jaw", "Head", new V3(0, -.15f, -.2f));

            // g carries the skull trunk and the brows.
            var g = r.G("Head", scales);
            // Widths run about twice the heights (.46 against .21 at the broadest), which gives
            // the skull its flat shape; the caps are .5 behind and .6 in front.
            Trunk(g, new[] { -.4f, -.12f, .15f, .45f, .66f },
                     new[] { 0f, .03f, .04f, .02f, 0f },
                     new[] { .2f, .21f, .18f, .12f, .075f },
                     new[] { .4f, .46f, .38f, .24f, .13f }, .5f, .6f);
            // A narrow pale ridge runs along the top of the skull from -.3 to .45.
            r.G("Head", belly).Tube(new[] { new V3(0, .22f, -.3f), new V3(0, .24f, .1f), new V3(0, .15f, .45f) },
                                    new[] { .025f, .035f, .02f }, new[] { .08f, .1f, .05f }, V3.Up, 8, 1, 1);
            // A wide, thin mouth blob sits low inside the head, ahead of the jaw hinge.
            r.G("Head", mouth).Blob(Xf.At(0, -.12f, .15f), .3f, .05f, .45f, 14, 6);
            // s mirrors the brow, eye and fang placement to either side.
            foreach (var s in new[] { -1f, 1f })
            {
                // Brows ride above and slightly outside the eyes.
                g.Blob(Xf.At(s * .26f, .13f, .16f), .09f, .05f, .14f, 12, 8); // brow
                // Each eye is turned outward by s * 30 in its second angle.
                r.G("Head", eye).Blob(Xf.Rot(new V3(s * .3f, .1f, .24f), 0, s * 30, 0), .05f, .03f, .05f, 10, 6);
                // Each fang hangs from the front of the upper jaw, dropping to y = -.28 and
                // curving slightly back.
                r.G("Head", fang).Spike(new V3(s * .15f, -.08f, .5f), new V3(s * .15f, -.18f, .52f),
                                        new V3(s * .13f, -.28f, .48f), .03f, 6, 5, .1f);
            }

            // The lower jaw, with a row of teeth along each side.
            Trunk(r.G("Jaw", scales), new[] { -.05f, .3f, .65f, .8f },
                                      new[] { 0f, -.02f, -.01f, .02f },
                                      new[] { .09f, .08f, .06f, .04f },
                                      new[] { .3f, .28f, .18f, .1f }, .5f, .8f);
            // Six teeth per side, twelve in all, stepping forward and inward along the jaw.
            for (var i = 0; i < 6; i++)
            {
                // t = i / 5 runs from 0 to 1 over the six teeth.
                var t = i / 5f;
                // Teeth advance from z = .25 to .70.
                var z = .25f + .45f * t;
                // The rows close in from x = .22 to .10 to follow the narrowing jaw.
                var x = .22f - .12f * t;
                foreach (var s in new[] { -1f, 1f })
                    r.G("Jaw", fang).Spike(new V3(s * x, .05f, z), new V3(s * x, .1f, z),
                                           new V3(s * x * .95f, .14f, z + .01f), .015f, 5, 3, .1f);
            }
            // Rotating the jaw part opens the mouth without moving the skull.
            return r;
        }

        // ---- deer ---------------------------------------------------------

        /// <summary>
        /// The Round Deer: a pale quadruped with antlers on the head and a
        /// ring of light around its body.
        /// </summary>
        public static Rig Deer()
        {
            // The deer registers its own four materials instead of using the shared helpers.
            var r = new Rig("Round Deer");
            var coat = r.Mat("Coat", .78f, .88f, .8f, .1f, .16f, .12f, "fur", .30f);
            var horn = r.Mat("Antlers", .88f, .84f, .74f, .12f, .12f, .10f, "wood", .40f);
            var eyeM = r.Mat("Eyes", .2f, .25f, .22f, .3f, .5f, .35f, "plain", .25f);
            // The halo uses Glow rather than Mat and is only applied to the ring below.
            var halo = r.Glow("Halo", .8f, 1f, .85f, .4f);

            // Pivots sets up body, head, tail and four legs; for these figures the body sits at .8
            // + .55 × .4 = 1.02.
            Pivots(r, len: 1.2f, girth: .55f, legLen: .8f, headSize: .36f);
            // Pivots would place the head at about (0, .19, .67); this overrides it so the head
            // sits at the top of the neck tube, whose last point is (0, .6, .72).
            r["Head"].Pos = new V3(0, .65f, .75f);

            // The body: a capsule along Z, flat-bellied, tapered at each end.
            var g = r.G("Body", coat);
            // Stations rise slightly toward the front (y .06 at z = .58), with a faint dip
            // mid-body.
            Trunk(g, new[] { -.6f, -.35f, 0, .35f, .58f },
                     new[] { 0f, 0f, -.02f, .02f, .06f },
                     new[] { .20f, .25f, .22f, .26f, .20f },
                     new[] { .17f, .21f, .19f, .21f, .16f });

            // Neck and head, sharper in the muzzle.
            g.Tube(new[] { new V3(0, .1f, .45f), new V3(0, .38f, .62f), new V3(0, .6f, .72f) },
                   new[] { .12f, .09f, .075f }, new[] { .10f, .075f, .065f }, V3.Fwd, 12, .5f, .5f);
            // Head coordinates below are relative to the moved head pivot.
            var h = r.G("Head", coat);
            // The skull blob is centred on the pivot.
            h.Blob(Xf.At(0, 0, 0), .1f, .1f, .12f, 16, 10);
            // The muzzle tube is uncapped at its root and ends in a .8 cap.
            h.Tube(new[] { new V3(0, -.01f, .06f), new V3(0, -.04f, .17f), new V3(0, -.06f, .25f) },
                   new[] { .06f, .045f, .035f }, new[] { .055f, .040f, .030f }, V3.Up, 12, 0, .8f);

            // s mirrors ears, eyes and antlers.
            foreach (var s in new[] { -1f, 1f })
            {
                // Long ears hanging alongside the head.
                h.Blob(Xf.Rot(new V3(s * .10f, .06f, -.04f), 0, 0, s * -50), .025f, .07f, .015f, 10, 6);
                // Eyes sit forward on the skull, in front of the ears.
                r.G("Head", eyeM).Blob(Xf.At(s * .065f, .03f, .07f), .022f, .018f, .014f, 8, 6);

                // Antlers: one stem up and back, two forks, a brow spike, built
                // up between the eye and the ear.
                var g2 = r.G("Head", horn);
                // a is the antler's base, b its first bend and c its top, each given as an offset
                // from a.
                var a = new V3(s * .045f, .09f, -.02f);
                var b = a + new V3(s * .10f, .16f, -.05f);
                var c = a + new V3(s * .20f, .36f, -.02f);
                // The main stem runs from a through b to c, rising .36 and leaning outward.
                g2.Spike(a, b, c, .022f, 6, 8, .25f);
                // The brow tine leaves from b and points forward and up.
                g2.Spike(b, b + new V3(s * .01f, .06f, .07f), b + new V3(s * .02f, .13f, .12f), .013f, 5, 5, .20f);
                // m is 55% of the way from b to c, where the side fork branches.
                var m = V3.Lerp(b, c, .55f);
                // The side fork points outward from the stem.
                g2.Spike(m, m + new V3(s * .07f, .03f, 0), m + new V3(s * .15f, .08f, .04f), .012f, 5, 5, .20f);
                // The top tine continues from c, curling slightly back toward the midline.
                g2.Spike(c, c + new V3(s * -.02f, .05f, .04f), c + new V3(s * -.03f, .09f, .10f), .010f, 5, 4, .20f);
            }

            // Four legs with a hoof each.
            for (var i = 0; i < 4; i++)
            {
                // Legs 0 and 1 (front, via Pivots) take the three-joint list and the .07 start
                // radius; legs 2 and 3 take the four-joint list and .09.
                var hind = i < 2;
                // Both lists end at y = -.78, so all four hooves line up.
                var leg = hind
                    ? new[] { new V3(0, .10f, 0), new V3(0, -.35f, .02f), new V3(0, -.78f, 0) }
                    : new[] { new V3(0, .12f, 0), new V3(0, -.25f, -.10f), new V3(0, -.50f, -.04f), new V3(0, -.78f, 0) };
                // Each leg tapers to .03 at the hoof.
                Leg(r.G("Leg " + i, coat), leg, hind ? .07f : .09f, .03f);
                // Hooves use the antler material.
                r.G("Leg " + i, horn).Blob(Xf.At(0, -.80f, .01f), .035f, .03f, .04f, 8, 6);
            }

            // A pale tail.
            r.G("Tail", coat).Blob(Xf.At(0, .02f, -.04f), .05f, .07f, .05f, 10, 8);

            // The halo: a ring of light around the body.
            r.G("Body", halo).Torus(Xf.Look(new V3(0, .55f, -.15f), V3.Down, V3.Fwd), .78f, .022f, 48, 6);
            // Only the halo uses the glow material.
            return r;
        }

        // ---- rabbit -------------------------------------------------------

        /// <summary>A rabbit: round and white, with dark eyes.</summary>
        public static Rig Rabbit()
        {
            // The rabbit is a single rigid part.
            var r = new Rig("Rabbit");
            var fur = Pale(r, "fur");
            // Its own dark eye material, unlike the shared Eyes helper.
            var eye = r.Mat("Eyes", .10f, .10f, .15f, .2f, .2f, .5f, "plain", .25f);
            // The body pivot is at the origin, so coordinates are heights above the ground.
            r.Part("Body", null, V3.Zero);
            // g carries every piece except the eyes.
            var g = r.G("Body", fur);
            // Body blob, longer front to back.
            g.Blob(Xf.At(0, .12f, -.02f), .10f, .095f, .13f, 14, 10);
            // The head blob sits higher and forward of the body.
            g.Blob(Xf.At(0, .22f, .11f), .065f, .065f, .07f, 12, 8);
            // A small ball behind the body forms the tail.
            g.Ball(new V3(0, .13f, -.15f), .035f, 8, 6);
            // s mirrors ears, eyes and haunches.
            foreach (var s in new[] { -1f, 1f })
            {
                // Each ear is a thin upright blob tipped by -15 in its first angle and splayed by
                // s * 10.
                g.Blob(Xf.Rot(new V3(s * .025f, .34f, .08f), -15, 0, s * 10), .018f, .09f, .03f, 10, 6); // ear
                // The eyes sit on the front of the head blob.
                r.G("Body", eye).Blob(Xf.At(s * .04f, .235f, .16f), .012f, .012f, .008f, 6, 4);
                // The haunches sit low and to the rear.
                g.Blob(Xf.At(s * .06f, .04f, -.05f), .035f, .04f, .07f, 8, 6); // haunch
            }
            // No child parts, so the rabbit animates as one piece.
            return r;
        }

        // ---- Piercing Ox / tiger: the other summons ------------------------

        /// <summary>
        /// Lays out the body, head, tail and four leg pivots of a quadruped
        /// from its length, girth, leg length and head size.
        /// </summary>
        static void Pivots(Rig r, float len, float girth, float legLen, float headSize)
        {
            // The body pivot is raised by leg length plus 40% of girth; with the Ox's figures
            // (.55, .9) that is .91.
            r.Part("Body", null, new V3(0, legLen + girth * .4f, 0));
            // The head sits forward by half the length plus a fifth of the head size: Ox gives (0,
            // .315, .86).
            r.Part("Head", "Body", new V3(0, girth * .35f, len * .5f + headSize * .2f));
            // The tail sits at the rear, half the length back: Ox gives (0, .18, -.75).
            r.Part("Tail", "Body", new V3(0, girth * .2f, -len * .5f));
            // Even i goes to -X and odd to +X, and i < 2 puts the pair at +Z (front). With the
            // Ox's figures that is x = ±.288, y = -.225, z = ±.54.
            for (var i = 0; i < 4; i++)
                r.Part("Leg " + i, "Body", new V3((i % 2 == 0 ? -1f : 1f) * girth * .32f, -girth * .25f,
                                                  (i < 2 ? 1f : -1f) * len * .36f));
        }

        /// <summary>
        /// The Piercing Ox: a hulking dark bull with two horns sweeping out and
        /// forward. Long-bodied and squat-legged, built for ramming.
        /// </summary>
        public static Rig Ox()
        {
            // Built on the Pivots layout, with head, tail and four leg parts.
            var r = new Rig("Piercing Ox");
            // The body uses dark fur.
            var body = Shadow(r, "fur");
            var belly = Pale(r, "plain");
            var eye = Eyes(r);
            var horn = r.Mat("Horn", .88f, .82f, .7f, .1f, .09f, .07f, "wood", .5f);
            // The hoof material also colours the nostrils.
            var hoof = r.Mat("Hooves", .06f, .05f, .05f, 0, 0, 0, "plain", .6f);

            // Long axis along Z (see Pivots): the head is out at +Z, the tail at -Z.
            Pivots(r, len: 1.5f, girth: .9f, legLen: .55f, headSize: .55f);

            // g carries the barrel and the chest.
            var g = r.G("Body", body);
            // The section peaks around z = .3 (height .55, width .45), which makes the shoulders
            // higher than the rump.
            Trunk(g, new[] { -.78f, -.5f, -.1f, .3f, .62f, .8f },
                     new[] { 0f, 0f, .02f, .12f, .12f, .08f },
                     new[] { .32f, .40f, .42f, .55f, .50f, .36f },
                     new[] { .32f, .38f, .40f, .45f, .42f, .32f });
            // A deep chest.
            g.Blob(Xf.At(0, -.25f, .55f), .16f, .20f, .18f, 12, 8);

            // Head geometry is relative to the head pivot from Pivots.
            var h = r.G("Head", body);
            // The skull blob is centred on the pivot.
            h.Blob(Xf.At(0, 0, 0), .24f, .24f, .27f, 18, 12);
            // The muzzle projects forward and low.
            h.Blob(Xf.At(0, -.1f, .25f), .18f, .14f, .13f, 14, 10, 2.4f); // muzzle
            // A thin pale patch on the brow.
            r.G("Head", belly).Blob(Xf.At(0, .12f, .2f), .12f, .02f, .08f, 12, 6);

            // s mirrors horns, eyes and nostrils.
            foreach (var s in new[] { -1f, 1f })
            {
                // Each horn sweeps out to x = .42, then curves forward to z = .42 and up, with a
                // thick .075 base.
                r.G("Head", horn).Spike(new V3(s * .18f, .16f, .05f), new V3(s * .42f, .22f, .08f),
                                        new V3(s * .45f, .36f, .42f), .075f, 10, 10);
                // Eyes sit forward on the skull.
                r.G("Head", eye).Blob(Xf.At(s * .17f, .06f, .2f), .035f, .025f, .02f, 8, 6);
                // Nostrils sit on the front of the muzzle.
                r.G("Head", hoof).Blob(Xf.At(s * .06f, -.11f, .37f), .025f, .02f, .01f, 8, 6); // nostrils
            }

            // Each leg has three joints; legs 0 and 1 bend their middle joint forward by .03, legs
            // 2 and 3 back by .06.
            for (var i = 0; i < 4; i++)
            {
                // Legs taper from .16 at the top to .09.
                Leg(r.G("Leg " + i, body), new[] { new V3(0, .12f, 0), new V3(0, -.22f, i < 2 ? .03f : -.06f),
                                                   new V3(0, -.52f, 0) }, .16f, .09f);
                // great squared hooves
                r.G("Leg " + i, hoof).Blob(Xf.At(0, -.56f, .02f), .10f, .05f, .12f, 10, 6, 2.6f);
            }
            // The tail hangs down and slightly back from the tail pivot.
            r.G("Tail", body).Tube(new[] { V3.Zero, new V3(0, -.20f, -.06f), new V3(0, -.45f, -.05f) },
                                   new[] { .045f, .030f, .025f }, V3.Fwd, 8);
            // A tuft blob at the end of the tail tube.
            r.G("Tail", body).Blob(Xf.At(0, -.50f, -.05f), .05f, .09f, .05f, 10, 8);
            // Seven parts from Pivots, each carrying its own geometry.
            return r;
        }

        /// <summary>
        /// The Tiger Funeral: a long-bodied tiger with a striped coat, a dark
        /// muzzle and clawed paws.
        /// </summary>
        public static Rig Tiger()
        {
            // Built on the Pivots layout, with a coat using the "stripes" texture.
            var r = new Rig("Tiger Funeral");
            // Stripes come from the texture name alone; no stripe geometry is built.
            var coat = r.Mat("Coat", .9f, .88f, .92f, .08f, .07f, .12f, "stripes", .35f);
            // Dark fur for the muzzle and nose.
            var shadow = Shadow(r, "fur");
            var eye = Eyes(r);
            // Claw material for the twelve toe claws.
            var claw = r.Mat("Claws", .92f, .9f, .85f, .1f, .10f, .1f, "plain", .25f);

            // A longer, slimmer body than the Ox: the body pivot sits at .55 + .62 × .4 = .798.
            Pivots(r, len: 1.60f, girth: .62f, legLen: .55f, headSize: .48f);

            // g carries only the body trunk.
            var g = r.G("Body", coat);
            // Six stations with a slight waist at z = -.15, between the haunch and shoulder peaks.
            Trunk(g, new[] { -.82f, -.55f, -.15f, .25f, .6f, .82f },
                     new[] { 0f, 0f, -.02f, 0f, .04f, .06f },
                     new[] { .24f, .30f, .26f, .31f, .33f, .24f },
                     new[] { .22f, .27f, .22f, .27f, .28f, .20f });

            // Head geometry is relative to the head pivot.
            var h = r.G("Head", coat);
            // The skull blob is centred on the pivot.
            h.Blob(Xf.At(0, 0, 0), .20f, .18f, .20f, 18, 12);
            // cheek ruffs and ears
            foreach (var s in new[] { -1f, 1f })
            {
                // The cheek ruffs bulge low and forward on each side.
                h.Blob(Xf.At(s * .12f, -.05f, .12f), .10f, .08f, .09f, 12, 8);
                // The ears are tilted outward by s * -15 in their third angle.
                h.Blob(Xf.Rot(new V3(s * .12f, .16f, -.03f), 0, 0, s * -15), .05f, .06f, .025f, 10, 6);
                // The eyes are angled outward by s * 20.
                r.G("Head", eye).Blob(Xf.Rot(new V3(s * .08f, .05f, .17f), 0, s * 20, 0), .030f, .016f, .012f, 8, 6);
            }
            // Dark muzzle and nose.
            r.G("Head", shadow).Blob(Xf.At(0, -.06f, .2f), .09f, .07f, .07f, 12, 8, 2.3f);
            // The nose tip sits at the front of the dark muzzle blob.
            r.G("Head", shadow).Blob(Xf.At(0, -.03f, .265f), .030f, .022f, .015f, 8, 6);

            // Legs, each with a paw and three claws.
            for (var i = 0; i < 4; i++)
            {
                // Legs 0 and 1 take the straight three-joint list and the .13 radius; legs 2 and 3
                // take the bent four-joint list and .15.
                var hind = i < 2;
                // All legs taper to .075 and end at y = -.5.
                Leg(r.G("Leg " + i, coat), hind
                        ? new[] { new V3(0, .10f, 0), new V3(0, -.2f, .02f), new V3(0, -.5f, 0) }
                        : new[] { new V3(0, .12f, 0), new V3(0, -.15f, -.10f), new V3(0, -.35f, -.05f), new V3(0, -.5f, 0) },
                    hind ? .13f : .15f, .075f);
                // The paw blob sits just below the leg end and slightly forward.
                r.G("Leg " + i, coat).Blob(Xf.At(0, -.53f, .04f), .075f, .040f, .09f, 12, 6);
                // Three claws per paw, at x = -.035, 0 and .035, pointing forward off the toe pad.
                for (var cl = -1; cl <= 1; cl++) // claws on the toe pad
                    r.G("Leg " + i, claw).Spike(new V3(cl * .035f, -.54f, .11f),
                        new V3(cl * .035f, -.55f, .14f), new V3(cl * .035f, -.57f, .15f), .010f, 5, 3);
            }
            // The tail drops, runs back, then lifts at the end to y = -.05, z = -.85.
            var tail = new[] { V3.Zero, new V3(0, -.1f, -.25f), new V3(0, -.3f, -.45f), new V3(0, -.25f, -.7f),
                               new V3(0, -.05f, -.85f) };
            // The tail radii narrow from .06 to .035, and the same array serves as both
            // cross-section arrays.
            float[] tr = { .06f, .05f, .045f, .040f, .035f };
            // Both tail ends are capped.
            r.G("Tail", coat).Tube(tail, tr, tr, V3.Up, 10, 1, 1);
            // The rig is returned with all seven parts built.
            return r;
        }
    }
}
