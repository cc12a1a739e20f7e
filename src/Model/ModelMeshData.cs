namespace SukunaMod.Model
{
    /// <summary>
    /// Flat mesh arrays: three floats per vertex in Positions and Normals, two in Uvs, three
    /// indices per triangle.
    /// </summary>
    public sealed class ModelMeshData
    {
        public float[] Positions;
        public float[] Uvs;
        public int[] Triangles;
        public float[] Normals;

        public int VertexCount => Positions.Length / 3;
    }
}
