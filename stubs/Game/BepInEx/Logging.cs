/*
 * Stand-in for the mod loader's logging: a named log source whose every entry goes to the
 * console, to the loader's log file (<BepInExRootPath>/LogOutput.log, one "[Level:Source] message"
 * line per entry) and to the source's LogEvent listeners.
 */
using System;
using System.IO;

namespace BepInEx.Logging
{
    public enum LogLevel { Error, Warning, Message, Info, Debug }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public string Source { get; }

        public LogEventArgs(object data, LogLevel level, string source)
        {
            Data = data;
            Level = level;
            Source = source;
        }
    }

    public class ManualLogSource
    {
        private static readonly object fileLock = new object();

        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void Log(LogLevel level, object data)
        {
            string line = $"[{level}:{SourceName}] {data}";
            Console.WriteLine(line);
            lock (fileLock)
            {
                Directory.CreateDirectory(Paths.BepInExRootPath);
                File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
            }
            LogEvent?.Invoke(this, new LogEventArgs(data, level, SourceName));
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
