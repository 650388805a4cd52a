// Stand-in for Unity's UnityEngine.SceneManagement and UnityEngine.Networking namespaces: the plug-in only
// imports them and takes no type from them, so they hold nothing but a marker that makes them exist.
namespace UnityEngine.SceneManagement
{
    internal static class NamespaceMarker
    {
    }
}

namespace UnityEngine.Networking
{
    internal static class NamespaceMarker
    {
    }
}
