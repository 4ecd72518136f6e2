// Stand-in for BepInEx.Logging (the mod loader's log sources); writes to the console, not BepInEx's code.
using System;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        /// <summary>
        /// BepInEx's LogLevel also defines Fatal, Message and All.
        /// </summary>
        None = 0,
        Error = 2,
        Warning = 4,
        Info = 16,
        Debug = 32
    }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ManualLogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }

        public override string ToString() => "[" + Level + ": " + Source.SourceName + "] " + Data;
    }

    public class ManualLogSource
    {
        private static readonly object s_ConsoleLock = new object();

        // Every line any source logs, for the host and tests.
        public static event EventHandler<LogEventArgs> MessageLogged;

        public event EventHandler<LogEventArgs> LogEvent;

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, this);
            // Prints to the console itself; a BepInEx source only raises LogEvent and its
            // listeners do the writing.
            lock (s_ConsoleLock) Console.WriteLine(args.ToString());
            LogEvent?.Invoke(this, args);
            MessageLogged?.Invoke(this, args);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
