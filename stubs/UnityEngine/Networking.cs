// Stand-in for the Unity engine: the namespace UnityEngine.Networking, which the app names in a using directive
// but uses nothing from. A namespace exists in an assembly only through a type in it.
namespace UnityEngine.Networking
{
    internal static class NamespaceMarker
    {
    }
}
