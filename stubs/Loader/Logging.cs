// Stand-in for the mod loader, written from the mod's calls; not the real thing.
// A log source: each line goes to the console.
namespace BepInEx.Logging
{
    public partial class ManualLogSource
    {
        private readonly string _source;
        public ManualLogSource(string sourceName) { _source = sourceName; }

        private void Log(string level, object data) => System.Console.WriteLine($"[{level,-7}:{_source,10}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}
