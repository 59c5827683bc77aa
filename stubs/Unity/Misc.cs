// Stand-in for the smaller UnityEngine services the plug-in names: the player loop (UnityEngine.LowLevel,
// UnityEngine.PlayerLoop; its update delegates are run by HostLoop.Frame), Profiler, GarbageCollector,
// Graphics, ScreenCapture, UnityWebRequest (no network: a GET of a file: address reads that file of
// this machine, every other request ends with a connection error), JsonUtility.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.PlayerLoop
{
    public struct Initialization { }
    public struct EarlyUpdate { }
    public struct FixedUpdate { }
    public struct PreUpdate { }
    public struct Update { }
    public struct PreLateUpdate { }
    public struct PostLateUpdate { }
    public struct TimeUpdate { }
}

namespace UnityEngine.LowLevel
{
    public struct PlayerLoopSystem
    {
        public delegate void UpdateFunction();
        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;
        public override string ToString() => type?.Name ?? "";
    }

    public class PlayerLoop
    {
        static PlayerLoopSystem s_current = DefaultLoop();

        static PlayerLoopSystem DefaultLoop() => new PlayerLoopSystem
        {
            subSystemList = new[]
            {
                new PlayerLoopSystem { type = typeof(UnityEngine.PlayerLoop.TimeUpdate), subSystemList = new PlayerLoopSystem[0] },
                new PlayerLoopSystem { type = typeof(UnityEngine.PlayerLoop.Initialization), subSystemList = new PlayerLoopSystem[0] },
                new PlayerLoopSystem { type = typeof(UnityEngine.PlayerLoop.EarlyUpdate), subSystemList = new PlayerLoopSystem[0] },
                new PlayerLoopSystem { type = typeof(UnityEngine.PlayerLoop.FixedUpdate), subSystemList = new PlayerLoopSystem[0] },
                new PlayerLoopSystem { type = typeof(UnityEngine.PlayerLoop.PreUpdate), subSystemList = new PlayerLoopSystem[0] },
                new PlayerLoopSystem { type = typeof(UnityEngine.PlayerLoop.Update), subSystemList = new PlayerLoopSystem[0] },
                new PlayerLoopSystem { type = typeof(UnityEngine.PlayerLoop.PreLateUpdate), subSystemList = new PlayerLoopSystem[0] },
                new PlayerLoopSystem { type = typeof(UnityEngine.PlayerLoop.PostLateUpdate), subSystemList = new PlayerLoopSystem[0] },
            }
        };
        public static PlayerLoopSystem GetCurrentPlayerLoop() => s_current;
        public static void SetPlayerLoop(PlayerLoopSystem loop) => s_current = loop;

        /// <summary>Runs the update delegates found under the top-level phase of the given type.</summary>
        internal static void RunPhase(Type phase)
        {
            var top = s_current.subSystemList;
            if (top == null) return;
            foreach (var s in top)
                if (s.type == phase) Run(s);
        }
        static void Run(PlayerLoopSystem s)
        {
            if (s.subSystemList != null)
                foreach (var c in s.subSystemList)
                {
                    if (c.updateDelegate != null)
                    {
                        try { c.updateDelegate(); } catch (Exception e) { Debug.LogException(e); }
                    }
                    Run(c);
                }
        }
    }
}

namespace UnityEngine.Profiling
{
    public sealed class Profiler
    {
        public static bool enabled { get; set; }
        public static bool supported => false;
        public static long GetMonoHeapSizeLong() => GC.GetGCMemoryInfo().HeapSizeBytes;
        public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);
        public static long GetRuntimeMemorySizeLong(Object o) => 0;
        public static long GetTotalAllocatedMemoryLong() => GC.GetTotalMemory(false);
        public static long GetTotalReservedMemoryLong() => GC.GetGCMemoryInfo().HeapSizeBytes;
    }
}

namespace UnityEngine.Scripting
{
    public static class GarbageCollector
    {
        public enum Mode { Disabled = 0, Enabled = 1, Manual = 2 }
        public static event Action<Mode> GCModeChanged;
        static Mode s_mode = Mode.Enabled;
        public static Mode GCMode { get => s_mode; set { if (s_mode == value) return; s_mode = value; GCModeChanged?.Invoke(value); } }
        public static bool isIncremental => false;
        public static ulong incrementalTimeSliceNanoseconds { get; set; } = 3000000;
        public static bool CollectIncremental(ulong nanoseconds = 0) { GC.Collect(); return true; }
    }
}

namespace UnityEngine
{
    public sealed class GraphicsBuffer : IDisposable
    {
        [Flags] public enum Target { Vertex = 1, Index = 2, CopySource = 4, CopyDestination = 8, Structured = 16, Raw = 32, Append = 64, Counter = 128, IndirectArguments = 256, Constant = 512 }
        public GraphicsBuffer(Target target, int count, int stride) { this.target = target; this.count = count; this.stride = stride; m_data = new byte[Math.Max(0, count * stride)]; }
        readonly byte[] m_data;
        public Target target { get; }
        public int count { get; }
        public int stride { get; }
        public string name { get; set; }
        public bool IsValid() => true;
        public void GetData(Array data) => Buffer.BlockCopy(m_data, 0, data, 0, Math.Min(m_data.Length, Buffer.ByteLength(data)));
        public void Release() { }
        public void Dispose() { }
    }

    public class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass) { }
        public static void Blit(Texture source, Material mat) { }
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset) { }
        public static void DrawTexture(Rect screenRect, Texture texture) { }
    }

    public static class ScreenCapture
    {
        // No renderer: the screen is blank. The file is a PNG of the screen's size.
        public static void CaptureScreenshot(string filename) => CaptureScreenshot(filename, 1);
        public static void CaptureScreenshot(string filename, int superSize) =>
            System.IO.File.WriteAllBytes(filename, CaptureScreenshotAsTexture(Math.Max(1, superSize)).EncodeToPNG());
        public static Texture2D CaptureScreenshotAsTexture() => new Texture2D(Screen.width, Screen.height);
        public static Texture2D CaptureScreenshotAsTexture(int superSize) => new Texture2D(Screen.width * superSize, Screen.height * superSize);
    }

}

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        public bool isDone => true;
        public byte[] data => GetData() ?? Array.Empty<byte>();
        public string text => GetText() ?? "";
        public string error => null;
        protected virtual byte[] GetData() => null;
        protected virtual string GetText() => data.Length == 0 ? "" : System.Text.Encoding.UTF8.GetString(data);
        public virtual void Dispose() { }
    }
    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        internal byte[] m_data;
        protected override byte[] GetData() => m_data;
        public static string GetContent(UnityWebRequest www) => www?.downloadHandler?.text ?? "";
    }
    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        public DownloadHandlerAudioClip(string url, AudioType audioType) { }
        public DownloadHandlerAudioClip(Uri uri, AudioType audioType) { }
        public bool compressed { get; set; }
        public static AudioClip GetContent(UnityWebRequest www) => null;
    }
    public class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
        public virtual void Dispose() { }
    }
    public sealed class UploadHandlerRaw : UploadHandler { public UploadHandlerRaw(byte[] data) { this.data = data; } }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress = 0, Success = 1, ConnectionError = 2, ProtocolError = 3, DataProcessingError = 4 }
        public const string kHttpVerbGET = "GET", kHttpVerbHEAD = "HEAD", kHttpVerbPOST = "POST", kHttpVerbPUT = "PUT", kHttpVerbCREATE = "CREATE", kHttpVerbDELETE = "DELETE";
        public UnityWebRequest() { }
        public UnityWebRequest(string url) { this.url = url; }
        public UnityWebRequest(Uri uri) { url = uri?.ToString(); }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler) { this.url = url; this.method = method; this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler; }

        public string url { get; set; }
        public Uri uri { get => url == null ? null : new Uri(url); set => url = value?.ToString(); }
        public string method { get; set; } = kHttpVerbGET;
        public int timeout { get; set; }
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public bool disposeUploadHandlerOnDispose { get; set; } = true;
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public bool isDone { get; private set; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            isDone = true;
            result = Result.ConnectionError;
            error = "Cannot connect to destination host";
            downloadHandler ??= new DownloadHandlerBuffer();
            if (method == kHttpVerbGET && Uri.TryCreate(url, UriKind.Absolute, out Uri address) && address.IsFile)
            {
                try
                {
                    byte[] body = System.IO.File.ReadAllBytes(address.LocalPath);
                    if (downloadHandler is DownloadHandlerBuffer buffer) buffer.m_data = body;
                    result = Result.Success;
                    error = null;
                }
                catch (Exception e) when (e is System.IO.IOException || e is UnauthorizedAccessException) { error = "Cannot read " + address.LocalPath + ": " + e.Message; }
            }
            return new UnityWebRequestAsyncOperation { webRequest = this };
        }
        public void Abort() { isDone = true; result = Result.ConnectionError; error = "Request aborted"; }
        public void Dispose()
        {
            if (disposeDownloadHandlerOnDispose) downloadHandler?.Dispose();
            if (disposeUploadHandlerOnDispose) uploadHandler?.Dispose();
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);
        public static UnityWebRequest Get(Uri uri) => Get(uri?.ToString());
        public static UnityWebRequest Delete(string uri) => new UnityWebRequest(uri, kHttpVerbDELETE);
        public static UnityWebRequest Head(string uri) => new UnityWebRequest(uri, kHttpVerbHEAD);
        public static UnityWebRequest Put(string uri, byte[] bodyData) => new UnityWebRequest(uri, kHttpVerbPUT, new DownloadHandlerBuffer(), new UploadHandlerRaw(bodyData));
        public static UnityWebRequest Put(string uri, string bodyData) => Put(uri, System.Text.Encoding.UTF8.GetBytes(bodyData ?? ""));
        public static UnityWebRequest Post(string uri, string postData) => new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(postData ?? "")));
        public static UnityWebRequest Post(string uri, string postData, string contentType) => Post(uri, postData);
        public static UnityWebRequest Post(string uri, WWWForm formData) => new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), new UploadHandlerRaw(formData?.data ?? Array.Empty<byte>()));
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAudioClip(uri, audioType), null);
        public static UnityWebRequest GetAudioClip(Uri uri, AudioType audioType) => GetAudioClip(uri?.ToString(), audioType);
    }
}

namespace UnityEngine
{
    public class WWWForm
    {
        readonly List<KeyValuePair<string, string>> m_fields = new List<KeyValuePair<string, string>>();
        public Dictionary<string, string> headers => new Dictionary<string, string> { ["Content-Type"] = "application/x-www-form-urlencoded" };
        public byte[] data => System.Text.Encoding.UTF8.GetBytes(string.Join("&", m_fields.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value))));
    }
}

namespace Unity.Profiling
{
    public readonly struct ProfilerCategory
    {
        readonly string m_name;
        public ProfilerCategory(string categoryName) { m_name = categoryName; }
        public string Name => m_name ?? "";
        public static ProfilerCategory Render => new ProfilerCategory("Render");
        public static ProfilerCategory Memory => new ProfilerCategory("Memory");
        public static ProfilerCategory Internal => new ProfilerCategory("Internal");
    }

    public struct ProfilerMarker
    {
        public ProfilerMarker(string name) { }
        public ProfilerMarker(ProfilerCategory category, string name) { }
        public void Begin() { }
        public void Begin(UnityEngine.Object contextUnityObject) { }
        public void End() { }
        public AutoScope Auto() => default;
        public struct AutoScope : IDisposable { public void Dispose() { } }
    }
}
