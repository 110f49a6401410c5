// Stand-in for BepInEx's logging: log levels and ManualLogSource, which prints
// "[Level: Source] text" to the console and keeps every line in Logger.Lines for the host to read.
using System;
using System.Collections.Generic;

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
        All = Fatal | Error | Warning | Message | Info | Debug,
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data);

        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static class Logger
    {
        /// <summary>Stand-in API: every line logged so far, as printed.</summary>
        public static List<string> Lines { get; } = new List<string>();

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        internal static void Write(LogLevel level, string source, object data)
        {
            string line = "[" + level + ": " + source + "] " + (data?.ToString() ?? "null");
            lock (Lines)
            {
                Lines.Add(line);
                Console.WriteLine(line);
            }
        }
    }
}
