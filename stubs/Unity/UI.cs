// Stand-in for the UnityEngine.UI namespace (Unity UI package); the code only imports it.
namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour { }
}
