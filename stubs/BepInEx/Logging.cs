// Stand-in for BepInEx's logging API (BepInEx.Logging: LogLevel, ManualLogSource, Logger, ILogListener), written for this project's tests.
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

    /// <summary>A named source of log lines; each line goes to LogEvent and to every listener in Logger.Listeners.</summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public event EventHandler<LogEventArgs> LogEvent;

        public void Log(LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, this);
            LogEvent?.Invoke(this, args);
            foreach (ILogListener listener in Logger.Snapshot()) listener.LogEvent(this, args);
        }

        public void LogFatal(object data) => Log(LogLevel.Fatal, data);

        public void LogError(object data) => Log(LogLevel.Error, data);

        public void LogWarning(object data) => Log(LogLevel.Warning, data);

        public void LogMessage(object data) => Log(LogLevel.Message, data);

        public void LogInfo(object data) => Log(LogLevel.Info, data);

        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static class Logger
    {
        private static readonly List<ILogListener> ListenerList = new List<ILogListener>();

        /// <summary>Receives the lines of every log source.</summary>
        public static ICollection<ILogListener> Listeners => ListenerList;

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        // The stand-in's own source, for the config system's and the chainloader's lines.
        internal static readonly ManualLogSource BepInExLog = new ManualLogSource("BepInEx");

        internal static ILogListener[] Snapshot()
        {
            lock (ListenerList) return ListenerList.ToArray();
        }
    }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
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

        public override string ToString() => "[" + Level + ":" + Source?.SourceName + "] " + Data;
    }

    /// <summary>Prints each line as "[Level:Source] text" to Console.Out.</summary>
    public sealed class ConsoleLogListener : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs eventArgs) => Console.Out.WriteLine(eventArgs.ToString());

        public void Dispose() { }
    }
}
