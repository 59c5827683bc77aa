/*
 * Collects live server health numbers: frame times, memory, world object counts, log error rates
 * and per-player network, position and identity rows. Tick runs every frame on the game thread. It
 * records each frame's duration in a ring buffer and advances any census pass in progress. Once a
 * second it calls TakeSample, which builds a Sample and a player list and publishes both under
 * Lock into a bounded history. Public getters read those published values under the same lock, and
 * the nested Perf and LogTap classes supply frame, rate and log data.
 */
using ValheimMMO;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Threading;
using UnityEngine;

namespace ValheimMMO.Server {
  /// <summary>
  /// Live numbers for the admin panel: frame times, process memory, world object counts and
  /// per-player network/latency. Sampled at 1 Hz into a 10-minute history; readers take the lock.
  /// </summary>
  public static class Metrics {
    /// <summary>
    /// At one sample per second, 600 samples cover ten minutes; TakeSample dequeues anything beyond
    /// this.
    /// </summary>
    public const int HistorySeconds = 600;

    /// <summary>
    /// Guards _current, _players, _perf, _census and History; TakeSample and StepCensus write them
    /// on the game thread, and the public getters read them under this lock.
    /// </summary>
    private static readonly object Lock = new object();
    private static readonly Queue<Sample> History = new();
    private static Sample _current;
    /// <summary>
    /// Replaced by a new list on each sample rather than modified, so a list returned by Players is
    /// not changed afterwards by this class.
    /// </summary>
    private static List<PlayerRow> _players = new();

    public static long Started { get { return StartedUnix; } }
    public static int MaxPlayers { get; set; } = 10;

    /// <summary>
    /// Unix seconds taken when Metrics is statically initialized; Started returns this value.
    /// </summary>
    private static readonly long StartedUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    /// <summary>
    /// Maps peer uid to the unix second it was first seen. BuildPlayers adds new uids and removes
    /// uids no longer connected.
    /// </summary>
    private static readonly Dictionary<long, long> ConnectedSince = new();
    // Frame ring: each slot is the frame ms and the realtime it was recorded at.
    private static readonly float[] FrameMs = new float[8192];
    /// <summary>
    /// Parallel to FrameMs: the realtime of each recorded frame, which OwnFrameStats uses to keep
    /// only the last 10 seconds.
    /// </summary>
    private static readonly float[] FrameAt = new float[8192];
    private static int _frameHead;          // next write slot
    private static int _frameCount;         // filled slots (≤ FrameMs.Length)
    /// <summary>
    /// Character name to record, compared case-insensitively; BuildPlayers replaces the whole
    /// dictionary at most every 5 seconds.
    /// </summary>
    static Dictionary<string, CharacterServer.Record> _records = new(StringComparer.OrdinalIgnoreCase);
    private static Dictionary<string, string> _guildOf = new(StringComparer.OrdinalIgnoreCase);
    private static float _nextLookup;
    /// <summary>
    /// Reflection handle to ZoneSystem's m_zones field; if it is null, TakeSample leaves the zone
    /// count at 0.
    /// </summary>
    private static readonly System.Reflection.FieldInfo ZonesField =
      HarmonyLib.AccessTools.Field(typeof(ZoneSystem), "m_zones");

    /// <summary>
    /// Non-null only while a census pass is in progress; TakeSample starts one only when this is
    /// null.
    /// </summary>
    private static ServerSimulation.CensusRun _censusRun;
    private static float _nextSample;
    private static System.Diagnostics.Process _process;
    private static float _nextProcess;
    private static float _processMB;

    // ---- census ------------------------------------------------------------

    /// <summary>Latest census result; the admin panel reads it.</summary>
    public static Newtonsoft.Json.Linq.JObject Census {
      // Returns the last completed census; it stays null until the first pass finishes with a
      // non-null result.
      get { lock (Lock) return _census; }
    }

    private static Newtonsoft.Json.Linq.JObject _census;
    private static float _nextCensus;

    /// <summary>Advance the census a little; publish when a pass finishes.</summary>
    private static void StepCensus() {
      if (_censusRun == null) return;
      try {
        // Step returns false while the pass is unfinished, so the run is kept and resumed on the
        // next frame.
        if (!_censusRun.Step(2.0)) return;
        object result = _censusRun.Result;
        // Cleared before publishing so TakeSample can start the next pass. A null result leaves
        // the previous census in place.
        _censusRun = null;
        if (result == null) return;
        var json = Newtonsoft.Json.Linq.JObject.FromObject(result);
        lock (Lock) _census = json;
      } catch (Exception ex) {
        // A failing pass is dropped, and the next one starts at TakeSample's following 10-second
        // check.
        _censusRun = null;
        Plugin.Log.LogWarning("Admin census: " + ex.Message);
      }
    }

    // Every frame, on the game thread: records the frame time and takes a sample once a second.
    public static void Tick() {
      float now = UnityEngine.Time.realtimeSinceStartup;
      float dt = UnityEngine.Time.unscaledDeltaTime;
      FrameMs[_frameHead] = dt * 1000f;
      FrameAt[_frameHead] = now;
      // Wraps the write index, e.g. 8191 becomes 0, so the oldest slot is overwritten once the
      // ring is full.
      _frameHead = (_frameHead + 1) % FrameMs.Length;
      // Saturates at 8192 and tells OwnFrameStats how many slots hold real frames.
      if (_frameCount < FrameMs.Length) _frameCount++;
      StepCensus();
      // _nextSample starts at 0, so the first Tick samples at once; later samples come about one
      // second apart.
      if (now < _nextSample) return;
      _nextSample = now + 1f;
      try { TakeSample(now); }
      catch (Exception ex) { Plugin.Log.LogWarning("Admin metrics: " + ex.Message); }
    }

    private static void TakeSample(float now) {
      // uptime is realtimeSinceStartup rounded to whole seconds; t is wall-clock unix seconds.
      var s = new Sample { t = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), uptime = Mathf.Round(now), maxPlayers = MaxPlayers };
      var perf = Perf.Snapshot();
      if (perf != null) {
        // Each value is read as nullable, so a missing key yields 0 instead of an exception.
        s.fps = ((float?)perf["fps"]).GetValueOrDefault();
        s.frameAvg = ((float?)perf["frameMsAvg"]).GetValueOrDefault();
        s.frameP95 = ((float?)perf["frameMsP95"]).GetValueOrDefault();
        s.frameMax = ((float?)perf["frameMsMax"]).GetValueOrDefault();
        s.simulation = (string)perf["simulation"];
      } else {
        // A null snapshot means Perf.Snapshot threw, and frame stats come from this class's own
        // ring instead.
        OwnFrameStats(now, s);
      }
      // GetTotalMemory(false) does not force a collection; dividing bytes by 1048576 gives MB.
      s.managedMB = Round1(GC.GetTotalMemory(false) / 1048576f);
      try {
        if (_process == null) _process = System.Diagnostics.Process.GetCurrentProcess();
        // Working set is refreshed every 5 s.
        if (now >= _nextProcess) {
          _nextProcess = now + 5f;
          // Refresh is needed because Process caches WorkingSet64 from when it was first read.
          _process.Refresh();
          _processMB = Round1(_process.WorkingSet64 / 1048576f);
        }
        // Between refreshes each sample repeats the last reading; if reading throws, the sample
        // gets 0.
        s.processMB = _processMB;
      } catch (Exception) { s.processMB = 0f; }
      if (ZDOMan.instance != null) {
        s.zdos = ZDOMan.instance.NrOfObjects();
        s.zdosSent = ZDOMan.instance.GetSentZDOs();
        s.zdosRecv = ZDOMan.instance.GetRecvZDOs();
      }
      if (ZNetScene.instance != null)
        s.instances = ZNetScene.instance.NrOfInstances();
      if (ZoneSystem.instance != null && ZonesField != null) {
        var zones = ZonesField.GetValue(ZoneSystem.instance) as System.Collections.ICollection;
        if (zones != null) s.zones = zones.Count;
      }
      if (ZNet.instance != null) s.saving = ZNet.instance.IsSaving();

      // Census: start a new pass every 10 s; StepCensus advances it each frame.
      if (_censusRun == null && now >= _nextCensus && ServerSimulation.Enabled) {
        _nextCensus = now + 10f;
        try { _censusRun = ServerSimulation.CensusBegin(); }
        catch (Exception ex) { Plugin.Log.LogWarning("Admin census: " + ex.Message); }
      }

      LogTap.Counts(out s.errors, out s.warnings);
      var playersList = BuildPlayers(now);
      // Counts only ready peers, while the player list holds every connected peer.
      s.players = playersList.Count(r => r.ready);
      int pinged = 0;
      foreach (var p in playersList) {
        s.netOut += p.outBps;
        s.netIn += p.inBps;
        if (p.ping >= 0) {
          s.pingAvg += p.ping; // Summed; divided below by the number of peers with a known ping.
          pinged++;
          s.pingMax = Math.Max(s.pingMax, p.ping);
        }
      }
      // Integer division, e.g. pings 40 and 61 give 101 / 2 = 50. Peers with ping -1 are left out
      // of both the sum and the count.
      if (pinged > 0) s.pingAvg /= pinged;

      lock (Lock) {
        _current = s;
        _players = playersList;
        // Null when the snapshot failed or has no "counters" object.
        _perf = perf?["counters"] as Newtonsoft.Json.Linq.JObject;
        History.Enqueue(s);
        while (History.Count > HistorySeconds) History.Dequeue();
      }
    }

    // Without ServerPerf, derive frame stats from our own ring.
    private static void OwnFrameStats(float now, Sample s) {
      // Frames of the last 10 s, newest first.
      var window = new List<float>(Math.Min(_frameCount, 2048));
      for (int i = 0; i < _frameCount; i++) {
        // Walks backwards from the newest slot, e.g. with head 0 it reads 8191 first; adding the
        // length keeps the index non-negative.
        int slot = (_frameHead - 1 - i + FrameMs.Length) % FrameMs.Length;
        // Slots are read newest first, so the first frame older than 10 seconds ends the walk.
        if (now - FrameAt[slot] > 10f) break;
        window.Add(FrameMs[slot]);
      }
      // With no recent frames the frame fields stay 0.
      if (window.Count == 0) return;
      window.Sort();
      float avg = 0f;
      foreach (var v in window) avg += v;
      avg /= window.Count;
      // Frame ms -> frames per second: 1000/ms.
      s.frameAvg = Round1(avg);
      // Nearest-rank 95th percentile of the sorted window, e.g. 600 frames give index 570;
      // Math.Min guards tiny windows.
      s.frameP95 = Round1(window[Math.Min(window.Count - 1, (int)(window.Count*0.95f))]);
      s.frameMax = Round1(window[window.Count - 1]);
      // E.g. avg 16.7 ms gives round(59.9) = 60 fps.
      s.fps = avg > 0 ? Mathf.Round(1000f / avg) : 0f;
    }

    private static List<PlayerRow> BuildPlayers(float now) {
      var list = new List<PlayerRow>();
      // Without ZNet no peers exist, so connection times are forgotten.
      if (ZNet.instance == null) { ConnectedSince.Clear(); return list; }
      // Character records and guild membership are rebuilt at most every 5 seconds, not on every
      // sample.
      if (now >= _nextLookup) {
        _nextLookup = now + 5f;
        var r = new Dictionary<string, CharacterServer.Record>(StringComparer.OrdinalIgnoreCase);
        foreach (var rec in CharacterServer.All) r[rec.Name] = rec;
        _records = r;
        var g = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var guild in ValheimMMO.Guilds.GuildServer.All)
          foreach (var m in guild.Members)
            if (m.Name != null) g[m.Name] = guild.Name;
        _guildOf = g;
      }
      long nowUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
      var sizes = Perf.Rates();
      var seen = new HashSet<long>();
      foreach (var peer in ZNet.instance.GetPeers()) {
        seen.Add(peer.m_uid);
        // Keeps the first-seen time for a uid across samples, so connectedSince stays fixed while
        // the peer stays connected.
        if (!ConnectedSince.TryGetValue(peer.m_uid, out var since)) ConnectedSince[peer.m_uid] = since = nowUnix;
        string ch = CharacterServer.CharacterOf(peer.m_uid);
        var row = new PlayerRow {
          uid = peer.m_uid, name = peer.m_playerName, account = SafeHost(peer),
          character = ch, ready = peer.IsReady(), verified = AntiCheat.IsVerified(peer.m_uid),
          connectedSince = since,
        };
        if (ch != null && _records.TryGetValue(ch, out var rec)) {
          row.level = rec.Level; row.classId = rec.ClassId;
        }
        // The guild is looked up by character name, then by player name, then by the empty string.
        if (_guildOf.TryGetValue(ch ?? peer.m_playerName ?? "", out var guildName)) row.guild = guildName;
        Vector3 pos = peer.m_refPos;
        // The character object's position replaces the reference position when the peer has a
        // character ZDO that can be found.
        if (!peer.m_characterID.IsNone() && ZDOMan.instance != null) {
          ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
          if (zdo != null) pos = zdo.GetPosition();
        }
        row.pos = new[] { Mathf.Round(pos.x), Mathf.Round(pos.y), Mathf.Round(pos.z) };
        Vector2s z = ZoneSystem.GetZone(pos);
        row.zoneId = new int[] { z.x, z.y };
        if (WorldGenerator.instance != null) {
          // Biome at the player's x/z position, using the arguments given here.
          Heightmap.Biome b = WorldGenerator.instance.GetBiome(pos.x, pos.z, 0.02f, false);
          // The mod's own zone name when one exists, Valheim's biome name otherwise.
          row.biome = b.ToString();
          row.zone = ValheimMMO.World.Zones.ForBiome(b)?.Name ?? row.biome;
        }
        // Rates from ServerPerf take priority; when Rates returned null, every peer falls back to
        // its socket.
        if (sizes != null && sizes.TryGetValue(peer.m_uid, out var sz)) {
          row.outBps = sz.Sent;
          row.inBps = sz.Recv;
          row.ping = sz.Ping;
          row.queue = sz.Queue;
        } else if (peer.m_socket != null) {
          // Socket fallback when ServerPerf has no rate for this peer.
          try {
            // Only ping and the two rates are kept; the rates are truncated to int.
            peer.m_socket.GetConnectionQuality(out float _, out float _, out int ping, out float outRate, out float inRate);
            row.ping = ping;
            row.outBps = (int)outRate;
            row.inBps = (int)inRate;
            row.queue = peer.m_socket.GetSendQueueSize();
          } catch (Exception) { }
        }
        row.fps = PingProbe.FpsOf(peer.m_uid);
        row.streamer = ValheimMMO.Social.StreamerMode.Is(row.character);
        list.Add(row);
      }
      // Copies the keys so entries can be removed while iterating.
      foreach (var stale in new List<long>(ConnectedSince.Keys)) if (!seen.Contains(stale)) ConnectedSince.Remove(stale);
      return list;
    }

    private static string SafeHost(ZNetPeer peer) {
      // Null when the peer has no socket or the host name lookup throws.
      try { return peer.m_socket?.GetHostName(); } catch (Exception) { return null; }
    }

    /// <summary>
    /// Rounds to one decimal, e.g. 12.345 becomes 123.45, then 123, then 12.3.
    /// </summary>
    private static float Round1(float v) { return Mathf.Round(v * 10f) / 10f; }

    public static Sample Current { get { lock (Lock) return _current; } }
    /// <summary>ServerPerf's counters from the last sample.</summary>
    public static Newtonsoft.Json.Linq.JObject PerfCounters {
      get { lock (Lock) return _perf; }
    }

    private static Newtonsoft.Json.Linq.JObject _perf;

    public static List<Sample> HistoryFor(int seconds) {
      lock (Lock) {
        // Keeps the newest samples in oldest-first order, e.g. 600 stored and seconds 60 skip 540.
        // A seconds value of 0 or less is treated as 1.
        int skip = Math.Max(0, History.Count - Math.Max(1, seconds));
        var list = new List<Sample>();
        foreach (var s in History) { if (skip-- > 0) continue; list.Add(s); }
        return list;
      }
    }

    /// <summary>
    /// Returns the list published by the last sample, not a copy.
    /// </summary>
    public static List<PlayerRow> Players { get { lock (Lock) return _players; } }

    public class Sample {
      public long t;
      public float uptime;    // seconds since the server started
      public float fps;
      public float frameAvg;  // ms
      public float frameP95;
      public float frameMax;
      public float managedMB;
      public float processMB;
      public int players;     // ready peers
      public int maxPlayers;
      public int zdos;        // tracked world objects
      public int instances;   // loaded entities
      public int zones;       // loaded zones
      public int zdosSent;
      public int zdosRecv;
      // ServerPerf's simulation state; null without ServerPerf.
      public string simulation;
      // Whole-server network: sum of per-peer rates + player ping spread.
      public long netOut;
      public long netIn;
      /// <summary>
      /// Mean over peers with a known ping; see TakeSample.
      /// </summary>
      public int pingAvg;
      public int pingMax;
      // Errors/warnings logged in the last 60 s.
      public int errors;
      public int warnings;
      // Valheim is saving the world.
      public bool saving;
    }

    public class PlayerRow {
      public long uid;
      public string name;
      public string account;     // native host name
      public string character;   // linked name
      public string classId;
      public string guild;
      public string zone;        // mod zone name, else the biome name
      public string biome;
      public int level;
      public float[] pos;        // current position, rounded
      public int[] zoneId;
      public int outBps;
      public int inBps;
      /// <summary>
      /// -1 marks an unknown ping; TakeSample leaves such peers out of the ping average and
      /// maximum.
      /// </summary>
      public int ping = -1;
      public int fps = -1;
      public int queue;          // send queue: grows = peer can't keep up
      public bool verified;      // anti-cheat verified
      public bool ready;
      public bool streamer;      // streamer mode on
      public long connectedSince;
    }

    /// <summary>
    /// Adapter over ServerPerf: its snapshot as JSON and per-peer rates.
    /// </summary>
    internal static class Perf {
      /// <summary>
      /// Per-peer values copied out of ServerPerf so readers don't hold its objects.
      /// </summary>
      public class Rate {
        public int Sent;
        public int Recv;
        public int Ping = -1;
        public int Queue;
      }

      public static bool Available { get { return true; } }

      public static Newtonsoft.Json.Linq.JObject Snapshot() {
        // Any exception gives null, which makes TakeSample use OwnFrameStats.
        try { return Newtonsoft.Json.Linq.JObject.FromObject(ServerPerf.Snapshot()); }
        catch (Exception) { return null; }
      }

      /// <summary>
      /// Peers whose rate entry is null are skipped, so BuildPlayers uses their socket instead.
      /// </summary>
      public static Dictionary<long, Rate> Rates() {
        var result = new Dictionary<long, Rate>();
        try {
          foreach (var kv in ServerPerf.PeerRates) {
            var r = kv.Value;
            if (r == null) continue;
            result[kv.Key] = new Rate { Sent = r.SentPerSec, Recv = r.RecvPerSec, Ping = r.Ping, Queue = r.QueueBytes };
          }
        } catch (InvalidOperationException) { return null; } // collection changed mid-snapshot: try next second
        return result;
      }
    }

    /// <summary>Log listener: keeps the last log lines and counts errors/warnings of the last 60 s.</summary>
    public class LogTap : BepInEx.Logging.ILogListener {
      /// <summary>
      /// Once more than this many lines are held, the oldest are removed first.
      /// </summary>
      const int Keep = 1000;
      private static readonly object LogLock = new();
      private static readonly LinkedList<Line> Lines = new();
      private static readonly System.Collections.Generic.Queue<float> Errors = new();
      private static readonly System.Collections.Generic.Queue<float> Warnings = new();
      /// <summary>
      /// Monotonic time for the 60-second error and warning windows, so wall-clock changes don't
      /// affect the counts.
      /// </summary>
      private static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();

      static LogTap _instance;
      /// <summary>
      /// Only one listener is ever added; later calls do nothing.
      /// </summary>
      public static void Install() {
        if (_instance != null) return;
        _instance = new LogTap();
        BepInEx.Logging.Logger.Listeners.Add(_instance);
      }

      public class Line {
        public long t;          // unix seconds
        public string level;
        public string source;
        public string text;
      }
      public void LogEvent(object sender, BepInEx.Logging.LogEventArgs e) {
        string text = e.Data?.ToString() ?? "";
        // Long messages are cut to 2000 characters plus an ellipsis before being stored.
        if (text.Length > 2000) text = text.Substring(0, 2000) + "...";
        // Error/warning counts use a monotonic stopwatch clock.
        float now = (float)Clock.Elapsed.TotalSeconds;
        lock (LogLock) {
          Lines.AddLast(new Line { t = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), level = e.Level.ToString(), source = e.Source?.SourceName, text = text });
          while (Lines.Count > Keep) Lines.RemoveFirst();
          // Level is a flags value: Error or Fatal counts as an error, and Warning counts only
          // when neither is set.
          if ((e.Level & (BepInEx.Logging.LogLevel.Error | BepInEx.Logging.LogLevel.Fatal)) != 0) Errors.Enqueue(now);
          else if ((e.Level & BepInEx.Logging.LogLevel.Warning) != 0) Warnings.Enqueue(now);
          Trim(now);
        }
      }
      /// <summary>
      /// Timestamps are enqueued in rising order, so removing from the front until one is within 60
      /// seconds trims all expired entries.
      /// </summary>
      private static void Trim(float now) {
        while (Errors.Count > 0 && now - Errors.Peek() > 60f) Errors.Dequeue();
        while (Warnings.Count > 0 && now - Warnings.Peek() > 60f) Warnings.Dequeue();
      }

      /// <summary>
      /// Trims first so counts are correct even when nothing has been logged for a while.
      /// </summary>
      public static void Counts(out int errors, out int warnings) {
        lock (LogLock) { Trim((float)Clock.Elapsed.TotalSeconds); errors = Errors.Count; warnings = Warnings.Count; }
      }

      public static List<Line> Tail(int count, string minLevel, string filter) {
        // Maps a level name to the set of levels it includes; null or an unknown name selects all
        // levels.
        var mask = (minLevel ?? "").ToLowerInvariant() switch {
          "error" => BepInEx.Logging.LogLevel.Error | BepInEx.Logging.LogLevel.Fatal,
          "warning" => BepInEx.Logging.LogLevel.Error | BepInEx.Logging.LogLevel.Fatal | BepInEx.Logging.LogLevel.Warning,
          "info" => BepInEx.Logging.LogLevel.Error | BepInEx.Logging.LogLevel.Fatal | BepInEx.Logging.LogLevel.Warning | BepInEx.Logging.LogLevel.Message | BepInEx.Logging.LogLevel.Info,
          _ => BepInEx.Logging.LogLevel.All,
        };
        var result = new List<Line>();
        lock (LogLock) {
          // Walks from the newest line and stops once count lines match, so a count of 0 or less
          // returns nothing.
          for (var n = Lines.Last; n != null && result.Count < count; n = n.Previous) {
            // The stored level string is parsed back to flags; lines that fail to parse are
            // skipped.
            if (!Enum.TryParse(n.Value.level, out BepInEx.Logging.LogLevel lvl) || (lvl & mask) == 0) continue;
            if (!string.IsNullOrEmpty(filter) && n.Value.text.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) continue;
            result.Add(n.Value);
          }
        }
        // Matches were gathered newest first; reversing returns them oldest first.
        result.Reverse();
        return result;
      }

      public void Dispose() { }
    }
  }
}
