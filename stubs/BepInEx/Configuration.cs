// Stand-in for BepInEx.Configuration: the plug-in only imports the namespace (it binds no settings),
// so the namespace holds just its config-file type.
namespace BepInEx.Configuration
{
    public class ConfigFile
    {
    }
}
