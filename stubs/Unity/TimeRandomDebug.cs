// Stand-in for UnityEngine.Time (clock advanced by HostLoop.Frame), Random (seedable xorshift128
// generator) and Debug (log to standard output).
using System;
using System.Diagnostics;

namespace UnityEngine
{
    public class Time
    {
        static readonly Stopwatch s_clock = Stopwatch.StartNew();
        static double s_time, s_unscaledTime, s_fixedTime;
        static float s_deltaTime, s_unscaledDeltaTime, s_smoothDeltaTime;
        static int s_frameCount;

        public static float timeScale = 1f;
        public static float fixedDeltaTime = 0.02f;
        public static float maximumDeltaTime = 0.3333333f;
        public static int captureFramerate;

        public static float time => (float)s_time;
        public static double timeAsDouble => s_time;
        public static float unscaledTime => (float)s_unscaledTime;
        public static float deltaTime => s_deltaTime;
        public static float unscaledDeltaTime => s_unscaledDeltaTime;
        public static float smoothDeltaTime => s_smoothDeltaTime;
        public static int frameCount => s_frameCount;
        public static float realtimeSinceStartup => (float)s_clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => s_clock.Elapsed.TotalSeconds;

        internal static void Advance(float dt)
        {
            if (dt < 0f) dt = 0f;
            float clamped = Math.Min(dt, maximumDeltaTime);
            s_frameCount++;
            s_unscaledDeltaTime = dt;
            s_unscaledTime += dt;
            s_deltaTime = clamped * timeScale;
            s_time += s_deltaTime;
            s_fixedTime = s_time;
            s_smoothDeltaTime = s_frameCount == 1 ? s_deltaTime : s_smoothDeltaTime * 0.8f + s_deltaTime * 0.2f;
        }
    }

    public static class Random
    {
        [Serializable]
        public struct State
        {
            [SerializeField] internal uint s0, s1, s2, s3;
        }

        static State s_state = Seed(Environment.TickCount);
        static readonly object s_lock = new object();

        static State Seed(int seed)
        {
            var st = new State();
            st.s0 = (uint)seed;
            st.s1 = st.s0 * 1812433253u + 1u;
            st.s2 = st.s1 * 1812433253u + 1u;
            st.s3 = st.s2 * 1812433253u + 1u;
            return st;
        }

        static uint Next()
        {
            lock (s_lock)
            {
                uint t = s_state.s0;
                t ^= t << 11;
                t ^= t >> 8;
                s_state.s0 = s_state.s1; s_state.s1 = s_state.s2; s_state.s2 = s_state.s3;
                s_state.s3 = s_state.s3 ^ (s_state.s3 >> 19) ^ t;
                return s_state.s3;
            }
        }

        public static void InitState(int seed) { lock (s_lock) s_state = Seed(seed); }
        public static State state { get { lock (s_lock) return s_state; } set { lock (s_lock) s_state = value; } }
        [Obsolete] public static int seed { get => (int)state.s0; set => InitState(value); }

        /// <summary>A float in [0, 1], both ends included.</summary>
        public static float value => (Next() & 0x7FFFFFu) / 8388607f;

        public static float Range(float minInclusive, float maxInclusive)
        {
            return minInclusive + (maxInclusive - minInclusive) * value;
        }
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive) return minInclusive;
            if (minInclusive < maxExclusive)
            {
                uint span = (uint)(maxExclusive - minInclusive);
                return minInclusive + (int)(Next() % span);
            }
            else
            {
                uint span = (uint)(minInclusive - maxExclusive);
                return minInclusive - (int)(Next() % span);
            }
        }

        public static Vector2 insideUnitCircle
        {
            get
            {
                float ang = Range(0f, Mathf.PI * 2f);
                float r = Mathf.Sqrt(value);
                return new Vector2(Mathf.Cos(ang) * r, Mathf.Sin(ang) * r);
            }
        }
        public static Vector3 onUnitSphere
        {
            get
            {
                float z = Range(-1f, 1f);
                float ang = Range(0f, Mathf.PI * 2f);
                float rr = Mathf.Sqrt(Math.Max(0f, 1f - z * z));
                return new Vector3(rr * Mathf.Cos(ang), rr * Mathf.Sin(ang), z);
            }
        }
        public static Vector3 insideUnitSphere => onUnitSphere * (float)Math.Pow(value, 1.0 / 3.0);
        public static Quaternion rotation
        {
            get
            {
                float u1 = value, u2 = value * Mathf.PI * 2f, u3 = value * Mathf.PI * 2f;
                float a = Mathf.Sqrt(1f - u1), b = Mathf.Sqrt(u1);
                return new Quaternion(a * Mathf.Sin(u2), a * Mathf.Cos(u2), b * Mathf.Sin(u3), b * Mathf.Cos(u3));
            }
        }
    }

    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public interface ILogHandler
    {
        void LogFormat(LogType logType, Object context, string format, params object[] args);
        void LogException(Exception exception, Object context);
    }

    public interface ILogger : ILogHandler
    {
        ILogHandler logHandler { get; set; }
        bool logEnabled { get; set; }
        LogType filterLogType { get; set; }
        bool IsLogTypeAllowed(LogType logType);
        void Log(LogType logType, object message);
        void Log(object message);
        void Log(string tag, object message);
        void LogWarning(string tag, object message);
        void LogError(string tag, object message);
        void LogException(Exception exception);
        void LogFormat(LogType logType, string format, params object[] args);
    }

    public class Logger : ILogger
    {
        public Logger(ILogHandler logHandler) { this.logHandler = logHandler; logEnabled = true; filterLogType = LogType.Log; }
        public ILogHandler logHandler { get; set; }
        public bool logEnabled { get; set; }
        public LogType filterLogType { get; set; }
        public bool IsLogTypeAllowed(LogType logType) => logEnabled && (logType == LogType.Exception || filterLogType == LogType.Exception || logType <= filterLogType);
        public void Log(LogType logType, object message) { if (IsLogTypeAllowed(logType)) logHandler.LogFormat(logType, null, "{0}", message); }
        public void Log(object message) => Log(LogType.Log, message);
        public void Log(string tag, object message) => Log(LogType.Log, tag + ": " + message);
        public void LogWarning(string tag, object message) => Log(LogType.Warning, tag + ": " + message);
        public void LogError(string tag, object message) => Log(LogType.Error, tag + ": " + message);
        public void LogException(Exception exception) => logHandler.LogException(exception, null);
        public void LogException(Exception exception, Object context) => logHandler.LogException(exception, context);
        public void LogFormat(LogType logType, string format, params object[] args) { if (IsLogTypeAllowed(logType)) logHandler.LogFormat(logType, null, format, args); }
        public void LogFormat(LogType logType, Object context, string format, params object[] args) { if (IsLogTypeAllowed(logType)) logHandler.LogFormat(logType, context, format, args); }
    }

    sealed class ConsoleLogHandler : ILogHandler
    {
        public void LogFormat(LogType logType, Object context, string format, params object[] args)
        {
            string msg = args == null || args.Length == 0 ? format : string.Format(format, args);
            Debug.Emit(logType, msg, "");
        }
        public void LogException(Exception exception, Object context) => Debug.Emit(LogType.Exception, exception?.GetType().FullName + ": " + exception?.Message, exception?.StackTrace ?? "");
    }

    public class Debug
    {
        static readonly ILogger s_logger = new Logger(new ConsoleLogHandler());
        static readonly object s_out = new object();
        public static ILogger logger => s_logger;

        internal static void Emit(LogType type, string message, string stack)
        {
            string prefix = type switch
            {
                LogType.Warning => "[Warning] ",
                LogType.Error => "[Error] ",
                LogType.Assert => "[Assert] ",
                LogType.Exception => "[Exception] ",
                _ => ""
            };
            lock (s_out) Console.Out.WriteLine(prefix + message + (string.IsNullOrEmpty(stack) ? "" : "\n" + stack));
            Application.RaiseLog(message, stack, type);
        }

        public static void Log(object message) => s_logger.Log(LogType.Log, message);
        public static void Log(object message, Object context) => s_logger.Log(LogType.Log, message);
        public static void LogFormat(string format, params object[] args) => s_logger.LogFormat(LogType.Log, format, args);
        public static void LogFormat(Object context, string format, params object[] args) => s_logger.LogFormat(LogType.Log, format, args);
        public static void LogWarning(object message) => s_logger.Log(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => s_logger.Log(LogType.Warning, message);
        public static void LogError(object message) => s_logger.Log(LogType.Error, message);
        public static void LogError(object message, Object context) => s_logger.Log(LogType.Error, message);
        public static void LogException(Exception exception) => s_logger.LogException(exception);
        public static void LogException(Exception exception, Object context) => s_logger.LogException(exception);
        public static void Assert(bool condition) { if (!condition) s_logger.Log(LogType.Assert, "Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) s_logger.Log(LogType.Assert, message); }
        public static void Assert(bool condition, string message) { if (!condition) s_logger.Log(LogType.Assert, message); }
        public static void Break() { }
    }
}
