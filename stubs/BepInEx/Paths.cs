// Stand-in for BepInEx's Paths: PluginPath is the plug-ins folder. BepInEx sets it from the game's
// folder; here the host chooses it (default: BepInEx/plugins under the working directory).
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string PluginPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "plugins");
    }
}
