// Stand-in for BepInEx.Logging: log sources, the central Logger with its listeners, console output, Unity's log forwarded.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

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
        All = Fatal | Error | Warning | Message | Info | Debug
    }

    public interface ILogSource
    {
        string SourceName { get; }
    }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public partial class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ILogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }

        public LogLevel Level { get; }

        public ILogSource Source { get; }

        /// <summary>
        /// BepInEx pads the level and the source name to fixed widths, while this stub joins them
        /// unpadded.
        /// </summary>
        public override string ToString() => "[" + Level + ":" + Source.SourceName + "] " + Data;
    }

    public partial class ManualLogSource : ILogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        /// <summary>
        /// Events go straight to the listeners, so a source works without being registered. In
        /// BepInEx, Log raises the source's LogEvent, which reaches listeners only once the source
        /// is in Logger.Sources. This stub also has no LogFatal or LogMessage.
        /// </summary>
        public void Log(LogLevel level, object data) => Logger.Dispatch(this, new LogEventArgs(data, level, this));

        public void LogError(object data) => Log(LogLevel.Error, data);

        public void LogWarning(object data) => Log(LogLevel.Warning, data);

        public void LogInfo(object data) => Log(LogLevel.Info, data);

        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    /// Every source's events go to each listener; Unity's own log comes in as the source "Unity Log".
    public static partial class Logger
    {
        private static readonly List<ILogListener> listeners = new List<ILogListener> { new ConsoleLogListener() };
        private static readonly ManualLogSource unityLog = new ManualLogSource("Unity Log");

        static Logger()
        {
            Application.logMessageReceived += OnUnityLog;
        }

        public static ICollection<ILogListener> Listeners => listeners;

        /// Runs the static constructor when the loader's assembly loads, so Unity's log is forwarded from the start.
#pragma warning disable CA2255
        [ModuleInitializer]
        internal static void Start() { }
#pragma warning restore CA2255

        internal static void Dispatch(object sender, LogEventArgs eventArgs)
        {
            ILogListener[] current;
            lock (listeners)
            {
                current = listeners.ToArray();
            }
            foreach (ILogListener listener in current)
            {
                listener.LogEvent(sender, eventArgs);
            }
        }

        private static void OnUnityLog(string condition, string stackTrace, LogType type)
        {
            switch (type)
            {
                case LogType.Error:
                case LogType.Assert:
                    unityLog.LogError(condition);
                    break;
                case LogType.Exception:
                    unityLog.LogError(string.IsNullOrEmpty(stackTrace) ? condition : condition + Environment.NewLine + stackTrace);
                    break;
                case LogType.Warning:
                    unityLog.LogWarning(condition);
                    break;
                default:
                    unityLog.LogInfo(condition);
                    break;
            }
        }
    }

    /// Writes each event to standard output; Debug is left out, as in BepInEx's default console settings.
    public partial class ConsoleLogListener : ILogListener
    {
        public LogLevel DisplayedLogLevel { get; set; } = LogLevel.All & ~LogLevel.Debug;

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            if ((eventArgs.Level & DisplayedLogLevel) != 0)
            {
                System.Console.WriteLine(eventArgs.ToString());
            }
        }

        public void Dispose() { }
    }
}
