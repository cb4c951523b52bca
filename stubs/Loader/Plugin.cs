// Stand-in for the mod loader, written from the mod's calls; not the real thing.
// The plug-in base class and its attribute. Loading is the host's part: a GameObject and AddComponent<Plugin>().
using System;
using System.Reflection;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public partial class BepInPlugin : Attribute
    {
        public string Name { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.Name = Name; }
    }

    public partial class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        /// <summary>A log source named after the plug-in (its BepInPlugin name, else its type name).</summary>
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta?.Name ?? GetType().Name);
        }
    }
}
