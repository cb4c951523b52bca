// Stand-in for the mod loader, written from the mod's calls; not the real thing.
// The mod's settings classes import this namespace but keep their values in a YAML file of their own.
namespace BepInEx.Configuration
{
    public partial class ConfigFile { }
}
