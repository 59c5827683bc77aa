// Stand-in for UnityEngine's application services: Application (quit, paths, log events), SystemInfo,
// Screen, Cursor, QualitySettings, Input (keys the host presses, no mouse button), PlayerPrefs (in memory).
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11,
        LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17, LinuxServer = 41, WindowsServer = 42, OSXServer = 43
    }

    public class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;
        public static event Func<bool> wantsToQuit;
        public static event Action unloading;

        public static int targetFrameRate = -1;

        static bool s_quitting;
        public static bool isPlaying => true;
        public static bool isFocused => !HostLoop.NoGraphics;
        public static RuntimePlatform platform
            => OperatingSystem.IsWindows() ? (HostLoop.NoGraphics ? RuntimePlatform.WindowsServer : RuntimePlatform.WindowsPlayer)
             : OperatingSystem.IsMacOS() ? (HostLoop.NoGraphics ? RuntimePlatform.OSXServer : RuntimePlatform.OSXPlayer)
             : (HostLoop.NoGraphics ? RuntimePlatform.LinuxServer : RuntimePlatform.LinuxPlayer);
        public static string unityVersion => "2022.3.62f1";
        public static string version => "0.0.0";
        public static string identifier => "com.irongate.valheim";
        public static string[] GetCommandLineArgs() => Environment.GetCommandLineArgs();

        static string Game => HostLoop.GameFolder ?? AppContext.BaseDirectory;
        public static string dataPath => Path.Combine(Game, "valheim_Data");
        public static string persistentDataPath => Path.Combine(Game, "persistent");
        public static string temporaryCachePath => Path.Combine(Path.GetTempPath(), "valheim");

        public static void Quit() => Quit(0);
        public static void Quit(int exitCode)
        {
            if (s_quitting) { HostLoop.ExitCode = exitCode; HostLoop.QuitRequested = true; return; }
            if (wantsToQuit != null)
                foreach (Func<bool> f in wantsToQuit.GetInvocationList())
                    if (!f()) return;
            s_quitting = true;
            HostLoop.ExitCode = exitCode;
            HostLoop.QuitRequested = true;
            MonoBehaviour.BroadcastApplicationQuit();
            try { quitting?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
        }

        public static void OpenURL(string url) => Debug.Log("OpenURL: " + url);

        internal static void RaiseLog(string condition, string stack, LogType type)
        {
            try
            {
                logMessageReceived?.Invoke(condition, stack, type);
                logMessageReceivedThreaded?.Invoke(condition, stack, type);
            }
            catch (Exception) { }
        }
    }

    public class SystemInfo
    {
        public static Rendering.GraphicsDeviceType graphicsDeviceType => HostLoop.NoGraphics ? Rendering.GraphicsDeviceType.Null : Rendering.GraphicsDeviceType.OpenGLCore;
        public static string graphicsDeviceName => HostLoop.NoGraphics ? "Null Device" : "Stand-in Device";
        public static string operatingSystem => Environment.OSVersion.ToString();
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
        public static string deviceName => Environment.MachineName;
        public static bool supportsAsyncGPUReadback => false;
    }

    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public int refreshRate { get; set; }
        public override string ToString() => width + " x " + height + " @ " + refreshRate + "Hz";
    }

    public class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static bool fullScreen { get; set; }
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
        public static Resolution currentResolution => new Resolution { width = width, height = height, refreshRate = 60 };
        public static Resolution[] resolutions => new[] { currentResolution };
        public static void SetResolution(int width, int height, bool fullscreen) { Screen.width = width; Screen.height = height; fullScreen = fullscreen; }
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode) { Screen.width = width; Screen.height = height; fullScreenMode = fullscreenMode; }
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode, int preferredRefreshRate) => SetResolution(width, height, fullscreenMode);
    }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    public class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public enum ShadowQuality { Disable = 0, HardOnly = 1, All = 2 }

    public class QualitySettings
    {
        public static float shadowDistance { get; set; } = 150f;
        public static int vSyncCount { get; set; }
        public static float lodBias { get; set; } = 1f;
        public static float shadowCascade2Split { get; set; } = 1f / 3f;
        public static Vector3 shadowCascade4Split { get; set; } = new Vector3(0.0667f, 0.2f, 0.467f);
        public static int shadowCascades { get; set; } = 4;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static int antiAliasing { get; set; }
        public static string[] names => new[] { "Default" };
    }

    public enum TouchPhase { Began = 0, Moved = 1, Stationary = 2, Ended = 3, Canceled = 4 }
    public struct Touch
    {
        public Vector2 position { get; set; }
        public TouchPhase phase { get; set; }
    }

    public class Input
    {
        public static Vector3 mousePosition => Vector3.zero;
        public static Vector2 mouseScrollDelta => Vector2.zero;

        // The keyboard: the host presses keys (HostLoop.PressKeys); each is down from the frame it was pressed in
        // to the last frame it is held (the same frame for a plain press).
        internal static readonly Dictionary<KeyCode, (int From, int To)> s_downFrame = new Dictionary<KeyCode, (int, int)>();
        static (int From, int To) Held(KeyCode key) { lock (s_downFrame) return s_downFrame.TryGetValue(key, out var f) ? f : (-2, -2); }

        public static bool GetKey(KeyCode key) => Held(key).From <= Time.frameCount && Time.frameCount <= Held(key).To;
        public static bool GetKey(string name) => false;
        public static bool GetKeyDown(KeyCode key) => Held(key).From == Time.frameCount;
        public static bool GetKeyDown(string name) => false;
        public static bool GetKeyUp(KeyCode key) => Held(key).To == Time.frameCount - 1;
        public static bool GetKeyUp(string name) => false;
        public static bool GetMouseButton(int button) => false;
        public static bool GetMouseButtonDown(int button) => false;
        public static bool GetMouseButtonUp(int button) => false;
        public static bool GetButton(string buttonName) => false;
        public static bool GetButtonDown(string buttonName) => false;
        public static bool GetButtonUp(string buttonName) => false;
    }
}
