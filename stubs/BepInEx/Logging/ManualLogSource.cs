// Stand-in for BepInEx's ManualLogSource (a named log source; plug-ins log through it).
using System;
using System.Runtime.CompilerServices;

namespace BepInEx.Logging
{
    public class ManualLogSource : ILogSource
    {
        public string SourceName { get; }

        public event EventHandler<LogEventArgs> LogEvent;

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        /// <summary>Every line passes here (the Log* helpers call it), so a patch on it sees them all.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Log(LogLevel level, object data)
        {
            LogEvent?.Invoke(this, new LogEventArgs(data, level, this));
        }

        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);

        public void Dispose()
        {
            BepInEx.Logging.Logger.Sources.Remove(this);
        }
    }
}
