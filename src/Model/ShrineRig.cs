namespace SukunaMod.Model
{
    /// <summary>
    /// The shrine behind the domain: a stone plinth, a wooden hall with a glowing doorway on its
    /// +Z front, a broad eave and a pyramid roof. Base at y = 0, top at y = 7.4
    /// (ShrineModel.Height). A placeholder shape: the shrine's art is missing.
    /// </summary>
    public static class ShrineRig
    {
        public static Rig Build()
        {
            var r = new Rig("Shrine");
            int stone = r.Mat("Stone", .30f, .28f, .27f, 0f, 0f, 0f, "stone", .20f);
            int wood = r.Mat("Wood", .32f, .08f, .06f, 0f, 0f, 0f, "wood", .30f);
            int tiles = r.Mat("Roof Tiles", .06f, .06f, .07f, 0f, 0f, 0f, "stone", .40f);
            int door = r.Glow("Doorway", 1f, .12f, .08f, .9f);

            // Plinth y 0..0.8; hall 0.8..4.0; eave 4.0..4.6; roof 4.6..7.4.
            r.Part("Base", null, V3.Zero);
            r.Part("Hall", "Base", new V3(0f, .8f, 0f));
            r.Part("Roof", "Hall", new V3(0f, 3.8f, 0f), 0f, 45f, 0f);
            r.G("Base", stone).Blob(Xf.At(0f, .4f, 0f), 3.0f, .4f, 2.4f, 16, 10, 8f);
            r.G("Hall", wood).Blob(Xf.At(0f, 1.6f, 0f), 2.2f, 1.6f, 1.7f, 16, 10, 8f);
            r.G("Hall", door).Blob(Xf.At(0f, 1.1f, 1.72f), .7f, 1.1f, .03f, 8, 6, 8f);
            r.G("Hall", tiles).Blob(Xf.At(0f, 3.5f, 0f), 3.0f, .3f, 2.6f, 16, 10, 8f);
            // Four sides give a square pyramid, turned 45° by the part to line up with the hall.
            // Its open base sits on the eave, and the end cap adds 0.05 above y = 2.75.
            r.G("Roof", tiles).Tube(new[] { V3.Zero, new V3(0f, 2.75f, 0f) }, new[] { 3.6f, .05f },
                                    V3.Fwd, 4, 0f, 1f);
            return r;
        }
    }
}
