// Stand-in for BepInEx's logging: named log sources writing "[Level:Source] message" lines to the console
// and to LogOutput.log in the BepInEx folder, filtered by the levels BepInEx.cfg sets for each.
using System;
using System.IO;
using BepInEx.Configuration;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
    }

    public class ManualLogSource(string sourceName)
    {
        public string SourceName { get; } = sourceName;

        public void Log(LogLevel level, object data) => LogSinks.Write(level, SourceName, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }

    // The console and the disk log, with the entries of BepInEx.cfg that govern them (read on every line).
    internal static class LogSinks
    {
        private static readonly object Gate = new();
        private static StreamWriter _disk;
        internal static ConfigEntry<LogLevel> ConsoleLevels, DiskLevels;
        internal static ConfigEntry<bool> DiskEnabled;

        internal static void BindCore(ConfigFile core)
        {
            ConsoleLevels = core.Bind("Logging.Console", "LogLevels", LogLevel.Fatal | LogLevel.Error | LogLevel.Warning | LogLevel.Message | LogLevel.Info,
                "Which levels of log line the console shows.");
            DiskEnabled = core.Bind("Logging.Disk", "Enabled", true, "Whether log lines are written to LogOutput.log.");
            DiskLevels = core.Bind("Logging.Disk", "LogLevels", LogLevel.Fatal | LogLevel.Error | LogLevel.Warning | LogLevel.Message | LogLevel.Info | LogLevel.Debug,
                "Which levels of log line LogOutput.log keeps.");
        }

        internal static void Write(LogLevel level, string source, object data)
        {
            var line = $"[{level}:{source}] {data}";
            lock (Gate)
            {
                _ = ConfigFile.CoreConfig;
                if (ConsoleLevels == null || (ConsoleLevels.Value & level) != 0)
                    Console.WriteLine(line);
                if ((DiskEnabled?.Value ?? true) && (DiskLevels == null || (DiskLevels.Value & level) != 0))
                {
                    Directory.CreateDirectory(Paths.BepInExRootPath);
                    _disk ??= new StreamWriter(new FileStream(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"),
                        FileMode.Create, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
                    _disk.WriteLine(line);
                }
            }
        }

        internal static void Reset()
        {
            lock (Gate)
            {
                _disk?.Dispose();
                _disk = null;
            }
        }
    }
}

namespace BepInEx.Core.Logging.Interpolation
{
    // Stand-in for the namespace of BepInEx's interpolated log-text handlers; the log sources here take
    // the finished text, so it only names the namespace.
    public static class InterpolatedLogText;
}
