// Stand-in for BepInEx's BaseUnityPlugin: the MonoBehaviour a plug-in derives from. Logger, Info and
// the metadata come from the class's [BepInPlugin] attribute, as BepInEx's chainloader sets them.
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private PluginInfo info;
        private ManualLogSource logger;

        public PluginInfo Info
        {
            get
            {
                if (info == null)
                {
                    info = new PluginInfo(GetType().GetCustomAttribute<BepInPlugin>(), GetType().Assembly.Location);
                }
                return info;
            }
        }

        protected ManualLogSource Logger
        {
            get
            {
                if (logger == null)
                {
                    logger = new ManualLogSource(Info.Metadata != null ? Info.Metadata.Name : GetType().Name);
                }
                return logger;
            }
        }
    }
}
