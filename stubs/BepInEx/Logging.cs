// Stand-in for BepInEx (the mod loader): log sources. Every message goes to the console and to the
// log file (Paths.LogFilePath), and is raised as LogEvent.
using System;
using System.IO;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public sealed class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ManualLogSource source) { Data = data; Level = level; Source = source; }
        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }
        public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
    }

    public class ManualLogSource
    {
        private static readonly object fileLock = new object();

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;

        /// <summary>
        /// In this stub Log itself writes each line to the console and the log file and calls every
        /// listener, while BepInEx's ManualLogSource only raises LogEvent and leaves the writing to
        /// its listeners.
        /// </summary>
        public void Log(LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, this);
            string line = args.ToString();
            Console.WriteLine(line);
            lock (fileLock)
            {
                Directory.CreateDirectory(Paths.BepInExRootPath);
                File.AppendAllText(Paths.LogFilePath, line + Environment.NewLine);
            }
            LogEvent?.Invoke(this, args);
            foreach (ILogListener listener in Logger.Listeners.ToArray()) listener.LogEvent(this, args);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }

    public interface ILogListener
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public static class Logger
    {
        public static readonly System.Collections.Generic.List<ILogListener> Listeners = new System.Collections.Generic.List<ILogListener>();

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }
}
