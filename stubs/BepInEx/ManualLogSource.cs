// Stands in for the BepInEx mod loader: a named log source writing to the console.
using System;

namespace BepInEx.Logging
{
    public enum LogLevel { Warning, Info }

    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data) => Console.Out.WriteLine("[" + level + ": " + SourceName + "] " + data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
