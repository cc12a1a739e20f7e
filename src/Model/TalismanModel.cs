namespace SukunaMod.Model
{
    /// <summary>
    /// The Ten Shadows talisman: a thin near-black slip with rounded corners, long axis Z,
    /// centred, 0.07 × 0.008 × 0.20. A placeholder shape: the talisman's art is missing.
    /// </summary>
    public static class TalismanModel
    {
        public const int TexSize = 256;

        public static ModelMeshData BuildMesh()
        {
            MeshBuilder b = new MeshBuilder();
            // Power 8 squares the ellipsoid off into a slab.
            b.Blob(Xf.At(V3.Zero), 0.035f, 0.004f, 0.10f, 16, 10, 8f);
            return b.Build();
        }

        public static byte[] BuildTexture() => FingerModel.Plain(TexSize, 14, 12, 20);
    }
}
