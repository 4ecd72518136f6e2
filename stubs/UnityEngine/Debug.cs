// Stand-in for UnityEngine.Debug and Application (Unity's log and application facts); writes to the console, not Unity's code.
using System;

namespace UnityEngine
{
    public enum LogType
    {
        Error = 0,
        Warning = 2,
        Log = 3,
        Exception = 4
    }

    public static class Debug
    {
        public static void Log(object message) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        /// <summary>
        /// The context argument is ignored here; Unity uses it to link the logged message to that
        /// object in the Editor console.
        /// </summary>
        public static void LogException(Exception exception, Object context) => Write(LogType.Exception, exception);

        private static void Write(LogType type, object message)
        {
            string text = message is Exception e ? e.GetType().Name + ": " + e.Message : message?.ToString() ?? "Null";
            string trace = message is Exception ex ? ex.StackTrace ?? string.Empty : string.Empty;
            string level = type == LogType.Log ? "Info" : type == LogType.Warning ? "Warning" : "Error";
            Console.WriteLine("[" + level + ": Unity Log] " + text + (trace.Length > 0 ? Environment.NewLine + trace : string.Empty));
            Application.StandInRaiseLog(text, trace, type);
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        private static string s_LastOpenedUrl;

        // No browser here: the URL is kept and nothing is opened.
        public static void OpenURL(string url) => s_LastOpenedUrl = url;

        internal static void StandInRaiseLog(string condition, string stackTrace, LogType type) =>
            logMessageReceived?.Invoke(condition, stackTrace, type);
    }
}
