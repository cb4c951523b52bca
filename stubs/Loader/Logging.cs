// Stand-in for the mod loader, written from the mod's calls; not the real thing.
// A log source: each line goes to the console and into a list a test can read.
using System.Collections.Generic;

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public partial class ManualLogSource
    {
        /// <summary>Every line logged by any source, as "[Level:Source] text", oldest first.</summary>
        public static readonly List<string> Lines = new List<string>();

        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            string line = $"[{level,-7}:{SourceName,10}] {data}";
            lock (Lines) Lines.Add(line);
            System.Console.WriteLine(line);
        }
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
    }
}
