// Stand-in for UnityEngine.AI's NavMesh: one flat walkable floor at y = 0 across the whole world.
namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
    }

    public sealed class NavMeshPath
    {
        internal Vector3[] points = new Vector3[0];
        public Vector3[] corners => (Vector3[])points.Clone();
        public void ClearCorners() => points = new Vector3[0];
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        private static Vector3 Floor(Vector3 p) => new Vector3(p.x, 0f, p.z);

        /// <summary>The nearest floor point, straight below or above, if it lies within maxDistance.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            if (Mathf.Abs(sourcePosition.y) > maxDistance) return false;
            hit.position = Floor(sourcePosition);
            return true;
        }

        /// <summary>On an open floor every path is the straight line between the two floor points.</summary>
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.points = new[] { Floor(sourcePosition), Floor(targetPosition) };
            return true;
        }
    }
}
