/*
 * Describes a character or object as a list of materials and a tree of named parts. Each part
 * stores a local position and Euler rotation plus one MeshBuilder per material index. Builders are
 * created on demand through G, material indices come from the order in which materials are added,
 * and World composes a part's transform with its ancestors' by following Parent names.
 */
using System.Collections.Generic;

namespace SukunaMod.Model
{
    // One material of a rig.  Colors are 0..1 floats.
    // tex: plain | cloth | silk | skin | hair | fur | stripes | scales | feather | stone | wood | metal.
    public sealed class RigMat
    {
        public string Name;
        /// <summary>
        /// A defaults to opaque; within this file only Glow sets it.
        /// </summary>
        public float R, G, B, A = 1f;
        /// <summary>
        /// Emission colour, also in 0..1; Mat leaves it at zero unless given.
        /// </summary>
        public float ER, EG, EB;
        public float Gloss = 0.25f;
        /// <summary>
        /// Texture kind name, matched against the kinds TexGen.Make recognises; any other name
        /// samples white there.
        /// </summary>
        public string Tex = "plain";
        public bool Unlit;
    }

    public sealed class RigPart
    {
        public string Name, Parent;
        public V3 Pos;            // local translation
        public V3 Euler;          // local euler angles
        /// <summary>
        /// Keyed by the material index returned from Rig.Mat or Rig.Glow.
        /// </summary>
        public readonly Dictionary<int, MeshBuilder> Geo = new Dictionary<int, MeshBuilder>();
    }

    // Skeleton of parented parts, each holding one mesh builder per material.
    public sealed class Rig
    {
        public readonly string Name;
        public readonly List<RigMat> Mats = new List<RigMat>();
        public readonly List<RigPart> Parts = new List<RigPart>();
        /// <summary>
        /// A repeated part name replaces the entry here, while Parts keeps both parts.
        /// </summary>
        private readonly Dictionary<string, RigPart> byName = new Dictionary<string, RigPart>();

        public Rig(string name) { Name = name; }

        public int Mat(string name, float r, float g, float b,
            float er = 0, float eg = 0, float eb = 0, string tex = "plain", float gloss = 0.25f)
        {
            Mats.Add(new RigMat { Name = name, R = r, G = g, B = b, ER = er, EG = eg, EB = eb, Tex = tex, Gloss = gloss });
            // The index is the material's position in Mats, which is what G and RigPart.Geo
            // expect.
            return Mats.Count - 1;
        }
        public int Glow(string name, float r, float g, float b, float a)
        {
            Mats.Add(new RigMat { Name = name, R = r, G = g, B = b, A = a, Unlit = true });
            return Mats.Count - 1;
        }
        public RigPart Part(string name, string parent, V3 pos,
            float ex = 0, float ey = 0, float ez = 0)
        {
            var p = new RigPart { Name = name, Parent = parent, Pos = pos, Euler = new V3(ex, ey, ez) };
            Parts.Add(p);
            byName[name] = p;
            return p;
        }
        public RigPart this[string name] => byName[name];
        public bool Has(string name) => byName.ContainsKey(name);

        public MeshBuilder G(string part, int mat)
        {
            // Throws KeyNotFoundException for an unknown part; a material's builder is made on
            // first request and reused afterwards.
            var p = byName[part];
            if (!p.Geo.TryGetValue(mat, out var b)) p.Geo[mat] = b = new MeshBuilder();
            return b;
        }

        // World transform of a part, composing ancestors.
        public Xf World(string part)
        {
            var p = byName[part];
            var l = Xf.Rot(p.Pos, p.Euler.X, p.Euler.Y, p.Euler.Z);
            // A null or unregistered parent makes the part a root, so its local transform is its
            // world transform.
            if (p.Parent == null || !byName.ContainsKey(p.Parent)) return l;
            var pw = World(p.Parent);
            // The child's origin maps through the parent as a point and its axes map as
            // directions, applying the parent after the child.
            return new Xf { O = pw.P(l.O), X = pw.D(l.X), Y = pw.D(l.Y), Z = pw.D(l.Z) };
        }
    }
}
