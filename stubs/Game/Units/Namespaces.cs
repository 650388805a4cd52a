// Stand-in for game namespaces that the plug-in imports but takes no type from (Landfall.TABS.AI.Components,
// Landfall.TABS.Modding, Landfall.TABS.UnitPosing, Shots): an import needs the namespace to exist.
namespace Landfall.TABS.AI.Components
{
    internal static class NamespaceMarker { }
}

namespace Landfall.TABS.Modding
{
    internal static class NamespaceMarker { }
}

namespace Landfall.TABS.UnitPosing
{
    internal static class NamespaceMarker { }
}

namespace Shots
{
    internal static class NamespaceMarker { }
}
