/*
 * Receives in-game bug reports, help requests and feedback, then stores and serves them. Send lays
 * out a 4-byte header length, the header JSON, the log tail and the JPEG in one buffer and queues
 * it as numbered chunks, and Pump sends them out. On the server, RPC_Chunk puts each sender's
 * chunks back together, and Complete checks the result, limits each account's reports per hour,
 * writes the image and log files and adds an entry to bugs.json. The web UI methods read that list
 * lazily through Load, and Save writes it back. Tick registers the RPCs once per ZRoutedRpc
 * instance and drops uploads that are still incomplete 180 s after their first chunk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using Newtonsoft.Json;
using ValheimMMO.Core;

namespace ValheimMMO.Server;

/// <summary>
/// The in-game bug reporter, server side: players send a short log + one
/// screenshot about something that went wrong (or a help request from "Need
/// help?"). Reports land as plain files under the server config folder,
/// readable straight off disk and from the admin web UI.
///
/// The package is split into small (32 KB) pieces sent over ZRoutedRpc and
/// reassembled here; a watchdog drops uploads that never complete.
/// </summary>
public static class BugReports
{
    public const string ChunkRpc = "ValheimMMO_BugChunk";
    public const string AckRpc   = "ValheimMMO_BugAck";

    public const int ChunkBytes  = 32 * 1024;
    public const int MaxShotBytes = 1536 * 1024;
    public const int MaxLogBytes  = 96 * 1024;
    public const int MaxTitle = 80;
    public const int MaxText  = 2000;
    /// <summary>
    /// Worked bound: the largest package RPC_Chunk accepts is 4 + 16,384 + 98,304 + 1,572,864 =
    /// 1,687,556 bytes, which is 52 chunks of 32,768 bytes, so 53 leaves one chunk spare.
    /// </summary>
    private const int MaxChunks = 53;       // header + 1.5 + 96/32 rounded up, with slack
    /// <summary>
    /// Recycling follows list order, and reports are appended as they arrive, so index 0 is the
    /// oldest.
    /// </summary>
    private const int MaxStored = 1000;     // oldest reports are recycled past this
    /// <summary>
    /// Counted per account over a sliding hour of realtimeSinceStartup; only reports that were
    /// actually stored add to the count.
    /// </summary>
    private const int PerHour = 5;

    /// <summary>One finished report. Files on disk: {id}.jpg, {id}.log.</summary>
    public class Bug
    {
        public int Id;
        public long Time;               // unix seconds
        public string Reporter = "";
        public string Account = "";
        public string Category = "";
        public string Title = "";
        public string Text = "";
        public float X, Y, Z;
        public string Biome = "";
        public string Version = "";
        public string System = "";
        public string World = "";
        public bool HasShot, HasLog;
        public bool Resolved;
        public string ResolvedBy = "";
        public string Note = "";        // answer shown to the reporter
        public long ResolvedAt;
    }

    /// <summary>The client's first chunk: everything but the screenshot itself.</summary>
    public class Header
    {
        public string Category = "";
        public string Title = "";
        public string Text = "";
        public string Biome = "";
        public string Version = "";
        public string System = "";
        public int LogBytes;
        public int ShotBytes;
    }

    public static readonly string[] Categories = { "Bug", "Help", "Feedback" };

    public static bool IsHelp(string category) => category == "Help";
    public static bool IsFeedback(string category) => category == "Feedback";

    /// <summary>Categories older builds sent map onto the current list.</summary>
    public static string Normalize(string category)
    {
        // Unknown or null categories fall through to "Feedback": "Crash or lag" becomes "Bug",
        // while "Other" or null becomes "Feedback".
        if (Array.Exists(Categories, c => c == category)) return category;
        return category == "Need help" ? "Help" : category == "Crash or lag" ? "Bug" : "Feedback";
    }

    private static string Dir => Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, "ValheimMMO"), "bugs");
    private static string ListPath => Path.Combine(Dir, "bugs.json");

    /// <summary>
    /// Stays null until Bind runs, and On reads null as enabled.
    /// </summary>
    private static ConfigEntry<bool> _enabled;
    /// <summary>The whole reporter: window sending, receiving, listings.</summary>
    public static bool On => _enabled == null || _enabled.Value;

    public static void Bind(ConfigFile config)
    {
        _enabled = ServerConfig.Bind(config, "BugReports", "Enabled", true,
            "The in-game bug reporter and \"Need help\" requests (F8, /bug). Off: the window sends nothing and the server stores nothing; stored reports stay readable in the admin web UI");
    }

    /// <summary>How the server answered one of this client's reports.</summary>
    public static event Action<bool, string> Acked;

    /// <summary>
    /// One upload in progress per peer id, while the hourly counts in Recent are kept per account
    /// name, so a reconnect under a new peer id does not reset them.
    /// </summary>
    private static readonly Dictionary<long, Upload> Uploads = new Dictionary<long, Upload>();
    private static readonly Dictionary<string, List<float>> Recent = new Dictionary<string, List<float>>();
    private class Upload
    {
        public string Id;
        public byte[][] Parts;
        public int Received;
        public float Started;
    }

    private static ZRoutedRpc _registeredOn;

    /// <summary>Both ends: register the RPCs; server end also reaps stale uploads.</summary>
    public static void Tick()
    {
        // Clearing the cached instance makes the next live ZRoutedRpc register both handlers
        // again.
        if (ZRoutedRpc.instance == null || ZNet.instance == null) { _registeredOn = null; return; }

        if (_registeredOn != ZRoutedRpc.instance)
        {
            _registeredOn = ZRoutedRpc.instance;
            // The chunk handler is registered on both ends but only acts on the server; the ack
            // handler raises Acked on the client that sent the report.
            _registeredOn.Register<ZPackage>(ChunkRpc, (sender, pkg) => { if (ZNet.instance != null && ZNet.instance.IsServer()) RPC_Chunk(sender, pkg); });
            _registeredOn.Register<bool, string>(AckRpc, (sender, ok, text) => Acked?.Invoke(ok, text));
        }

        if (Uploads.Count > 0)
        {
            // Keys are copied to a list first, because removing entries while enumerating the
            // dictionary would throw; the 180 s counts from the first chunk, even if chunks are
            // still arriving.
            foreach (long peer in new List<long>(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(Uploads, u => UnityEngine.Time.realtimeSinceStartup - u.Value.Started > 180f), u => u.Key)))
                Uploads.Remove(peer);
        }
    }

    // --- Client: send ------------------------------------------------------

    private static readonly Queue<ZPackage> _outgoing = new Queue<ZPackage>();
    public static int SendTotal { get; private set; }
    /// <summary>
    /// SendTotal and SendLeft together give upload progress; for example, 48 total with 10 left
    /// means 38 chunks are gone.
    /// </summary>
    public static int SendLeft => _outgoing.Count;

    /// <summary>
    /// Packs the report into chunks and queues them; <see cref="Pump"/> paces
    /// them out. Null on success, otherwise the reason nothing was queued.
    /// </summary>
    public static string Send(Header header, string log, byte[] shot = null)
    {
        if (ZRoutedRpc.instance == null || ZNet.instance == null) return "Not connected to a realm";
        if (!On) return "Bug reports are closed on this realm";

        byte[] logBytes = Encoding.UTF8.GetBytes(log ?? "");
        // An oversized log keeps its last 96 KB, where the most recent lines are, instead of being
        // rejected.
        if (logBytes.Length > MaxLogBytes)
            logBytes = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Skip(logBytes, logBytes.Length - MaxLogBytes));
        shot = shot ?? new byte[0];
        // Unlike the log, an oversized screenshot cancels the whole send and nothing is queued.
        if (shot.Length > MaxShotBytes) return "The screenshot is too large";

        header.LogBytes = logBytes.Length;
        header.ShotBytes = shot.Length;
        byte[] headBytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(header));

        // Complete reads the buffer back in exactly this order, and BitConverter writes the length
        // prefix in the machine's byte order.
        byte[] all = new byte[4 + headBytes.Length + logBytes.Length + shot.Length];
        BitConverter.GetBytes(headBytes.Length).CopyTo(all, 0);
        headBytes.CopyTo(all, 4);
        logBytes.CopyTo(all, 4 + headBytes.Length);
        shot.CopyTo(all, 4 + headBytes.Length + logBytes.Length);

        string id = Guid.NewGuid().ToString("N");
        // Ceiling division: a 100,000-byte package gives (100,000 + 32,767) / 32,768 = 4 chunks,
        // the last one 1,696 bytes.
        int total = (all.Length + ChunkBytes - 1) / ChunkBytes;
        // Chunks of an earlier report that were still queued are discarded, so only the newest
        // report goes out.
        _outgoing.Clear();
        for (int i = 0; i < total; i++)
        {
            int n = Math.Min(ChunkBytes, all.Length - i * ChunkBytes);
            var pkg = new ZPackage();
            pkg.Write(id);
            pkg.Write(i);
            pkg.Write(total);
            byte[] part = new byte[n];
            Buffer.BlockCopy(all, i * ChunkBytes, part, 0, n);
            pkg.Write(part);
            _outgoing.Enqueue(pkg);
        }
        SendTotal = total;
        return null;
    }

    /// <summary>Client Update: a couple of chunks per frame until the queue is empty.</summary>
    public static void Pump()
    {
        // At two chunks per call, a 48-chunk report takes 24 calls to Pump.
        for (int i = 0; i < 2 && _outgoing.Count > 0; i++)
        {
            // A lost connection empties the queue.
            if (ZRoutedRpc.instance == null) { _outgoing.Clear(); return; }
            ZRoutedRpc.instance.InvokeRoutedRPC(ChunkRpc, _outgoing.Dequeue());
        }
    }

    // --- Server: receive ---------------------------------------------------

    private static void RPC_Chunk(long sender, ZPackage pkg)
    {
        if (!On)
        {
            Uploads.Remove(sender);
            ZRoutedRpc.instance?.InvokeRoutedRPC(sender, AckRpc, false, "Bug reports are closed on this realm.");
            return;
        }

        string id    = pkg.ReadString();
        int    index = pkg.ReadInt();
        int    total = pkg.ReadInt();
        byte[] part  = pkg.ReadByteArray();
        // These bounds are checked before Parts is indexed, so a bad index or size cannot write
        // outside the array.
        if (total < 1 || total > MaxChunks || index < 0 || index >= total || part.Length > ChunkBytes)
        {
            Uploads.Remove(sender); // garbage from this peer: drop what they had
            return;
        }
        if (!Uploads.TryGetValue(sender, out Upload up) || up.Id != id)
        {
            // When an upload is already in progress, chunks with a different id are ignored unless
            // they start a new report at index 0, which then replaces it.
            if (index != 0) return; // mid-stream leftovers of someone else's report
            up = Uploads[sender] = new Upload { Id = id, Parts = new byte[total][], Started = UnityEngine.Time.realtimeSinceStartup };
        }
        // Received counts only distinct slots, so it reaches total only once every part is filled.
        if (up.Parts.Length != total || up.Parts[index] != null) return; // size change or duplicate
        up.Parts[index] = part;
        if (++up.Received < total) return;

        Uploads.Remove(sender);
        // Parts are joined in index order, whatever order they arrived in.
        Complete(sender, System.Linq.Enumerable.ToArray(System.Linq.Enumerable.SelectMany(up.Parts, p => p)));
    }

    private static void Complete(long sender, byte[] all)
    {
        void Reply(bool ok, string text) => ZRoutedRpc.instance.InvokeRoutedRPC(sender, AckRpc, ok, text);

        string name = CharacterServer.CharacterOf(sender);
        string account = CharacterServer.AccountOf(sender);
        // A sender with no character or account is dropped without any reply.
        if (name == null || account == null) return;

        // --- Spam damping ---------------------------------------------------
        if (!Recent.TryGetValue(account, out List<float> recent)) recent = Recent[account] = new List<float>();
        recent.RemoveAll(t => UnityEngine.Time.realtimeSinceStartup - t > 3600f);
        // Example: five stored reports within the last 3,600 s block a sixth until the oldest of
        // them ages out.
        if (recent.Count >= PerHour)
        {
            Reply(false, "You've sent several bug reports this hour. Please wait a while before sending more.");
            return;
        }

        // --- Unpack + guards ------------------------------------------------
        Header header;
        byte[] log, shot;
        try
        {
            int headLen = BitConverter.ToInt32(all, 0);
            // The header may be at most 16 KB, and it must fit inside the received bytes before it
            // is parsed.
            if (headLen <= 0 || headLen > 16 * 1024 || 4 + headLen > all.Length) throw new FormatException("header");
            header = JsonConvert.DeserializeObject<Header>(Encoding.UTF8.GetString(all, 4, headLen)) ?? throw new FormatException("header");
            // The sizes declared in the header must add up to exactly the bytes received, so no
            // trailing or missing data is accepted.
            if (header.LogBytes < 0 || header.LogBytes > MaxLogBytes ||
                header.ShotBytes < 0 || header.ShotBytes > MaxShotBytes ||
                4 + headLen + header.LogBytes + header.ShotBytes != all.Length) throw new FormatException("sizes");
            log = new byte[header.LogBytes];
            Buffer.BlockCopy(all, 4 + headLen, log, 0, header.LogBytes);
            shot = new byte[header.ShotBytes];
            Buffer.BlockCopy(all, 4 + headLen + header.LogBytes, shot, 0, header.ShotBytes);
            // A screenshot has to start with the JPEG start-of-image marker FF D8; an empty one is
            // allowed.
            if (shot.Length > 0 && (shot.Length < 4 || shot[0] != 0xFF || shot[1] != 0xD8))
                throw new FormatException("not a JPG");
        }
        catch (Exception e)
        {
            // Any failure while unpacking, including JSON errors, ends up here with one generic
            // reply.
            Plugin.Log.LogWarning($"Bug report from {name}: unreadable ({e.Message})");
            Reply(false, "The report couldn't be read. Please try again.");
            return;
        }

        string title = Clean(header.Title, MaxTitle);
        string text  = Clean(header.Text, MaxText);
        // Either the title or the text having three characters is enough; only when both are
        // shorter is the report refused.
        if (title.Length < 3 && text.Length < 3)
        {
            Reply(false, "Say what went wrong: a title or a description.");
            return;
        }

        // --- Store ----------------------------------------------------------
        Load();
        ZNetPeer n = ZNet.instance.GetPeer(sender);
        // The stored position is the peer's reference position, or the origin if the peer is
        // already gone.
        UnityEngine.Vector3 pos = n != null ? n.GetRefPos() : UnityEngine.Vector3.zero;
        // The new Id is one past the highest Id still in the list, so the first report ever is #1.
        var bug = new Bug
        {
            Id = _bugs.Count > 0 ? System.Linq.Enumerable.Max(_bugs, x => x.Id) + 1 : 1,
            Time = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            Reporter = name,
            Account = account,
            Category = Normalize(header.Category),
            Title = title,
            Text = text,
            X = pos.x, Y = pos.y, Z = pos.z,
            World = Clean(ZNet.instance.GetWorldName(), 60),
            Biome = Clean(header.Biome, 40),
            Version = Clean(header.Version, MaxTitle),
            System = Clean(header.System, 300),
            HasShot = shot.Length > 0,
            HasLog = log.Length > 0
        };

        // The image and log files are written before the list is saved, and the trim below deletes
        // their files together with their entries.
        Directory.CreateDirectory(Dir);
        if (bug.HasShot) File.WriteAllBytes(Path.Combine(Dir, bug.Id + ".jpg"), shot);
        if (bug.HasLog)  File.WriteAllBytes(Path.Combine(Dir, bug.Id + ".log"), log);
        _bugs.Add(bug);
        while (_bugs.Count > MaxStored)
        {
            DeleteFiles(_bugs[0].Id);
            _bugs.RemoveAt(0);
        }
        Save();

        // Only a report that was stored counts toward the hourly limit; rejected or unreadable
        // ones do not.
        recent.Add(UnityEngine.Time.realtimeSinceStartup);
        Plugin.Log.LogInfo($"Bug report #{bug.Id} from {name}: [{bug.Category}] {bug.Title} (screenshot {shot.Length / 1024} KB, log {log.Length / 1024} KB)");
        Reply(true, IsHelp(bug.Category) ? "Your help request was sent. We'll answer by in-game mail, on the website (Help) and on Discord."
            : IsFeedback(bug.Category) ? "Thank you for your feedback! The team reads every one."
            : $"Thank you! Bug report #{bug.Id} was sent to the developers.");
    }

    private static string Clean(string s, int max)
    {
        // Control characters are removed except newline, then the result is trimmed and cut to
        // max; for example, "  Crash\t\n" becomes "Crash", and null becomes "".
        s = new string(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(s ?? "", c => c == '\n' || !char.IsControl(c)))).Trim();
        return s.Length > max ? s.Substring(0, max) : s;
    }

    // --- Server: registry for the web UI -----------------------------------

    /// <summary>Newest first.</summary>
    public static IEnumerable<Bug> List(bool openOnly, int limit)
    {
        Load();
        // Reports are appended oldest first, so reversing the list puts the newest first.
        IEnumerable<Bug> all = System.Linq.Enumerable.Reverse(System.Linq.Enumerable.AsEnumerable(_bugs));
        if (openOnly) all = System.Linq.Enumerable.Where(all, x => !x.Resolved);
        // The limit is clamped to 1–500, so a limit of 0 still returns one report.
        return System.Linq.Enumerable.Take(all, UnityEngine.Mathf.Clamp(limit, 1, 500));
    }

    public static int OpenCount { get { Load(); return System.Linq.Enumerable.Count(_bugs, x => !x.Resolved); } }

    /// <summary>One report plus its screenshot (base64, null if the file is gone).</summary>
    public static object Get(int id)
    {
        Load();
        // An unknown id throws instead of returning null.
        Bug bug = System.Linq.Enumerable.FirstOrDefault(_bugs, x => x.Id == id) ?? throw new ArgumentException($"no bug report #{id}");
        string jpg = Path.Combine(Dir, id + ".jpg");
        string log = Path.Combine(Dir, id + ".log");
        return new
        {
            bug,
            shot = bug.HasShot && File.Exists(jpg) ? Convert.ToBase64String(File.ReadAllBytes(jpg)) : null,
            log = bug.HasLog && File.Exists(log) ? File.ReadAllText(log, Encoding.UTF8) : null
        };
    }

    /// <summary>Marks a report answered, with a note for the reporter.</summary>
    public static Bug Resolve(int id, string by, string note)
    {
        Load();
        Bug bug = System.Linq.Enumerable.FirstOrDefault(_bugs, x => x.Id == id) ?? throw new ArgumentException($"no bug report #{id}");
        bug.Resolved = true;
        bug.ResolvedBy = by ?? "";
        bug.Note = note ?? "";
        bug.ResolvedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        Save();
        return bug;
    }

    /// <summary>Deletes reports (+ files) older than the cutoff. Returns the count removed.</summary>
    public static int PruneOlderThan(long cutoff)
    {
        Load();
        // The cutoff is in unix seconds, the same unit as Bug.Time; a report exactly at the cutoff
        // is kept.
        List<Bug> gone = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(_bugs, b => b.Time < cutoff));
        foreach (Bug b in gone) DeleteFiles(b.Id);
        _bugs.RemoveAll(b => b.Time < cutoff);
        if (gone.Count > 0) Save();
        return gone.Count;
    }

    /// <summary>GDPR erasure: everything one account has sent.</summary>
    public static int EraseAccount(string account)
    {
        Load();
        // Account names must match exactly, including case.
        List<Bug> gone = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(_bugs, b => b.Account == account));
        foreach (Bug b in gone) DeleteFiles(b.Id);
        _bugs.RemoveAll(b => b.Account == account);
        if (gone.Count > 0) Save();
        return gone.Count;
    }

    private static void DeleteFiles(int id)
    {
        foreach (string ext in new[] { ".jpg", ".log" })
        {
            string p = Path.Combine(Dir, id + ext);
            // Each file is tried on its own, so failing to delete the image still lets the log be
            // removed.
            try { if (File.Exists(p)) File.Delete(p); }
            catch (Exception e) { Plugin.Log.LogWarning($"Bug reports: could not delete {p}: {e.Message}"); }
        }
    }

    private static List<Bug> _bugs;
    private static bool _readFailed;

    private static void Load()
    {
        // The list is read from disk once; after that every caller works on the copy in memory.
        if (_bugs != null) return;
        try
        {
            // A null result is replaced with an empty list.
            _bugs = AtomicFile.Load(ListPath, "BugReports", s => JsonConvert.DeserializeObject<List<Bug>>(s), out _readFailed) ?? new List<Bug>();
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Bug reports: could not read {ListPath}: {e.Message}");
            // An unreadable list starts empty, and the file on disk is left as it was.
            _bugs = new List<Bug>();
            _readFailed = true;
        }
    }

    private static void Save()
    {
        // Once a read has failed, every later Save in this session is skipped, so new reports and
        // resolutions stay in memory only and are not written over the unread file.
        if (_readFailed)
        {
            Plugin.Log.LogWarning($"Bug reports: not writing {ListPath} because it could not be read");
            return;
        }
        Directory.CreateDirectory(Dir);
        AtomicFile.WriteAllText(ListPath, JsonConvert.SerializeObject(_bugs, Formatting.Indented));
    }
}
