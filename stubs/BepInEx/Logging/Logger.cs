// Stand-in for BepInEx's Logger (the log hub: sources in, listeners out; lines go to standard output).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BepInEx.Logging
{
    public static class Logger
    {
        private static readonly object Gate = new object();

        /// <summary>Everything that receives log lines. Starts with the standard-output listener.</summary>
        public static ICollection<ILogListener> Listeners { get; } = new LockedCollection<ILogListener>(new List<ILogListener> { new ConsoleLogListener() });

        /// <summary>Everything that sends log lines; each added source is listened to.</summary>
        public static ICollection<ILogSource> Sources { get; } = new SourceCollection();

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            Sources.Add(source);
            return source;
        }

        internal static void Dispatch(object sender, LogEventArgs e)
        {
            ILogListener[] listeners;
            lock (Gate)
            {
                listeners = Listeners.ToArray();
            }
            foreach (ILogListener listener in listeners)
            {
                try { listener.LogEvent(sender, e); }
                catch (Exception ex) { Console.Error.WriteLine("log listener failed: " + ex.Message); }
            }
        }

        private class LockedCollection<T> : ICollection<T>
        {
            protected readonly List<T> Items;
            public LockedCollection(List<T> items) { Items = items; }
            public int Count { get { lock (Gate) return Items.Count; } }
            public bool IsReadOnly => false;
            public virtual void Add(T item) { lock (Gate) Items.Add(item); }
            public virtual bool Remove(T item) { lock (Gate) return Items.Remove(item); }
            public void Clear() { foreach (T item in this) Remove(item); }
            public bool Contains(T item) { lock (Gate) return Items.Contains(item); }
            public void CopyTo(T[] array, int arrayIndex) { lock (Gate) Items.CopyTo(array, arrayIndex); }
            public IEnumerator<T> GetEnumerator() { T[] copy; lock (Gate) copy = Items.ToArray(); return ((IEnumerable<T>)copy).GetEnumerator(); }
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        }

        private sealed class SourceCollection : LockedCollection<ILogSource>
        {
            public SourceCollection() : base(new List<ILogSource>()) { }

            public override void Add(ILogSource item)
            {
                if (item == null) return;
                base.Add(item);
                item.LogEvent += Dispatch;
            }

            public override bool Remove(ILogSource item)
            {
                if (item == null || !base.Remove(item)) return false;
                item.LogEvent -= Dispatch;
                return true;
            }
        }
    }

    /// <summary>Writes each log line to standard output as "[Level  :Source] text".</summary>
    public class ConsoleLogListener : ILogListener
    {
        /// <summary>Sources whose lines are already on standard output (the engine's own log).</summary>
        public static ICollection<string> SkippedSources { get; } = new HashSet<string>();

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            if (eventArgs.Source != null && SkippedSources.Contains(eventArgs.Source.SourceName)) return;
            Console.Out.WriteLine(eventArgs.ToString());
        }

        public void Dispose() { }
    }

    /// <summary>Writes each log line to a file (BepInEx/LogOutput.log), started empty.</summary>
    public class DiskLogListener : ILogListener
    {
        private readonly StreamWriter _writer;

        public DiskLogListener(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
            _writer = new StreamWriter(stream) { AutoFlush = true };
        }

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            lock (_writer) _writer.WriteLine(eventArgs.ToString());
        }

        public void Dispose()
        {
            lock (_writer) _writer.Dispose();
        }
    }
}
