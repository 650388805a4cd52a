// Stand-in for BepInEx's PluginInfo: what the loader knows about a loaded plug-in (its metadata and
// the path of its assembly).
namespace BepInEx
{
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; }
        public string Location { get; }

        internal PluginInfo(BepInPlugin metadata, string location)
        {
            Metadata = metadata;
            Location = location;
        }
    }
}
