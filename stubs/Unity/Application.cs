// Stand-in for UnityEngine's application services: Application (quit, paths, log events), SystemInfo,
// Screen, Cursor, QualitySettings, Input (no key or button is ever down), PlayerPrefs (in memory).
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

    public enum SystemLanguage { English = 10, Unknown = 43 }
    public enum NetworkReachability { NotReachable = 0, ReachableViaCarrierDataNetwork = 1, ReachableViaLocalAreaNetwork = 2 }

    public class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public delegate void LowMemoryCallback();

        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;
        public static event Func<bool> wantsToQuit;
        public static event Action unloading;
        public static event Action<bool> focusChanged;
        public static event LowMemoryCallback lowMemory;

        public static int targetFrameRate = -1;
        public static bool runInBackground = true;

        static bool s_quitting;

        public static bool isBatchMode => HostLoop.NoGraphics;
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isFocused => !HostLoop.NoGraphics;
        public static bool isMobilePlatform => false;
        public static bool isConsolePlatform => false;
        public static RuntimePlatform platform
            => OperatingSystem.IsWindows() ? (HostLoop.NoGraphics ? RuntimePlatform.WindowsServer : RuntimePlatform.WindowsPlayer)
             : OperatingSystem.IsMacOS() ? (HostLoop.NoGraphics ? RuntimePlatform.OSXServer : RuntimePlatform.OSXPlayer)
             : (HostLoop.NoGraphics ? RuntimePlatform.LinuxServer : RuntimePlatform.LinuxPlayer);
        public static string unityVersion => "2022.3.62f1";
        public static string version => "0.0.0";
        public static string productName => "valheim";
        public static string companyName => "IronGate";
        public static string identifier => "com.irongate.valheim";
        public static SystemLanguage systemLanguage => SystemLanguage.English;
        public static NetworkReachability internetReachability => NetworkReachability.ReachableViaLocalAreaNetwork;
        public static string[] GetCommandLineArgs() => Environment.GetCommandLineArgs();

        static string Game => HostLoop.GameFolder ?? AppContext.BaseDirectory;
        public static string dataPath => Path.Combine(Game, "valheim_Data");
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
        public static string persistentDataPath => Path.Combine(Game, "persistent");
        public static string temporaryCachePath => Path.Combine(Path.GetTempPath(), "valheim");
        public static string consoleLogPath => Path.Combine(Game, "Player.log");
        public static string absoluteURL => "";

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
        public static bool CanStreamedLevelBeLoaded(string levelName) => false;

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
        public const string unsupportedIdentifier = "n/a";
        public static Rendering.GraphicsDeviceType graphicsDeviceType => HostLoop.NoGraphics ? Rendering.GraphicsDeviceType.Null : Rendering.GraphicsDeviceType.OpenGLCore;
        public static string graphicsDeviceName => HostLoop.NoGraphics ? "Null Device" : "Stand-in Device";
        public static string graphicsDeviceVendor => "";
        public static string graphicsDeviceVersion => HostLoop.NoGraphics ? "NULL 1.0 [1.0]" : "OpenGL 4.5";
        public static int graphicsMemorySize => 0;
        public static int graphicsShaderLevel => HostLoop.NoGraphics ? 0 : 50;
        public static string operatingSystem => Environment.OSVersion.ToString();
        public static OperatingSystemFamily operatingSystemFamily
            => OperatingSystem.IsWindows() ? OperatingSystemFamily.Windows : OperatingSystem.IsMacOS() ? OperatingSystemFamily.MacOSX : OperatingSystemFamily.Linux;
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
        public static int processorCount => Environment.ProcessorCount;
        public static string processorType => "";
        public static int processorFrequency => 0;
        public static string deviceName => Environment.MachineName;
        public static string deviceModel => "";
        public static string deviceUniqueIdentifier => unsupportedIdentifier;
        public static bool supportsAsyncGPUReadback => false;
        public static bool supportsComputeShaders => false;
        public static int maxTextureSize => 16384;
    }

    public enum OperatingSystemFamily { Other = 0, MacOSX = 1, Windows = 2, Linux = 3 }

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
        public static float dpi => 96f;
        public static bool fullScreen { get; set; }
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
        public static Resolution currentResolution => new Resolution { width = width, height = height, refreshRate = 60 };
        public static Resolution[] resolutions => new[] { currentResolution };
        public static Rect safeArea => new Rect(0f, 0f, width, height);
        public static int sleepTimeout { get; set; }
        public static void SetResolution(int width, int height, bool fullscreen) { Screen.width = width; Screen.height = height; fullScreen = fullscreen; }
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode) { Screen.width = width; Screen.height = height; fullScreenMode = fullscreenMode; }
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode, int preferredRefreshRate) => SetResolution(width, height, fullscreenMode);
    }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }
    public enum CursorMode { Auto = 0, ForceSoftware = 1 }

    public class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) { }
    }

    public enum ShadowQuality { Disable = 0, HardOnly = 1, All = 2 }
    public enum ShadowResolution { Low = 0, Medium = 1, High = 2, VeryHigh = 3 }
    public enum AnisotropicFiltering { Disable = 0, Enable = 1, ForceEnable = 2 }

    public class QualitySettings
    {
        public static float shadowDistance { get; set; } = 150f;
        public static int vSyncCount { get; set; }
        public static float lodBias { get; set; } = 1f;
        public static int maximumLODLevel { get; set; }
        public static float shadowCascade2Split { get; set; } = 1f / 3f;
        public static Vector3 shadowCascade4Split { get; set; } = new Vector3(0.0667f, 0.2f, 0.467f);
        public static int shadowCascades { get; set; } = 4;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static ShadowResolution shadowResolution { get; set; } = ShadowResolution.High;
        public static AnisotropicFiltering anisotropicFiltering { get; set; }
        public static int antiAliasing { get; set; }
        public static int pixelLightCount { get; set; } = 4;
        public static int globalTextureMipmapLimit { get; set; }
        public static int masterTextureLimit { get; set; }
        public static bool softParticles { get; set; }
        public static bool realtimeReflectionProbes { get; set; }
        public static int GetQualityLevel() => 0;
        public static void SetQualityLevel(int index) { }
        public static void SetQualityLevel(int index, bool applyExpensiveChanges) { }
        public static string[] names => new[] { "Default" };
    }

    public enum TouchPhase { Began = 0, Moved = 1, Stationary = 2, Ended = 3, Canceled = 4 }
    public struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public TouchPhase phase { get; set; }
    }

    public class Input
    {
        public static Vector3 mousePosition => Vector3.zero;
        public static Vector2 mouseScrollDelta => Vector2.zero;
        public static bool anyKey => false;
        public static bool anyKeyDown => false;
        public static string inputString => "";
        public static bool mousePresent => !HostLoop.NoGraphics;
        public static int touchCount => 0;
        public static bool touchSupported => false;
        public static bool imeIsSelected => false;
        public static string compositionString => "";
        public static Vector2 compositionCursorPos { get; set; }
        public static IMECompositionMode imeCompositionMode { get; set; }
        public static bool multiTouchEnabled { get; set; }

        public static bool GetKey(KeyCode key) => false;
        public static bool GetKey(string name) => false;
        public static bool GetKeyDown(KeyCode key) => false;
        public static bool GetKeyDown(string name) => false;
        public static bool GetKeyUp(KeyCode key) => false;
        public static bool GetKeyUp(string name) => false;
        public static bool GetMouseButton(int button) => false;
        public static bool GetMouseButtonDown(int button) => false;
        public static bool GetMouseButtonUp(int button) => false;
        public static bool GetButton(string buttonName) => false;
        public static bool GetButtonDown(string buttonName) => false;
        public static bool GetButtonUp(string buttonName) => false;
        public static float GetAxis(string axisName) => 0f;
        public static float GetAxisRaw(string axisName) => 0f;
        public static Touch GetTouch(int index) => default;
        public static string[] GetJoystickNames() => Array.Empty<string>();
        public static void ResetInputAxes() { }
    }

    public enum IMECompositionMode { Auto = 0, On = 1, Off = 2 }

    public class PlayerPrefs
    {
        static readonly Dictionary<string, object> s_values = new Dictionary<string, object>();

        public static void SetInt(string key, int value) { lock (s_values) s_values[key] = value; }
        public static void SetFloat(string key, float value) { lock (s_values) s_values[key] = value; }
        public static void SetString(string key, string value) { lock (s_values) s_values[key] = value; }
        public static int GetInt(string key) => GetInt(key, 0);
        public static int GetInt(string key, int defaultValue) { lock (s_values) return s_values.TryGetValue(key, out var v) && v is int i ? i : defaultValue; }
        public static float GetFloat(string key) => GetFloat(key, 0f);
        public static float GetFloat(string key, float defaultValue) { lock (s_values) return s_values.TryGetValue(key, out var v) && v is float f ? f : defaultValue; }
        public static string GetString(string key) => GetString(key, "");
        public static string GetString(string key, string defaultValue) { lock (s_values) return s_values.TryGetValue(key, out var v) && v is string s ? s : defaultValue; }
        public static bool HasKey(string key) { lock (s_values) return s_values.ContainsKey(key); }
        public static void DeleteKey(string key) { lock (s_values) s_values.Remove(key); }
        public static void DeleteAll() { lock (s_values) s_values.Clear(); }
        public static void Save() { }
    }
}
