using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Steamworks;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace ValheimMMO.Server {
  /// <summary>The game's side of the realms' lobby service: the realm list,
  /// Steam sign-in, characters, the queue and friends, as one JSON request and
  /// one JSON answer per TCP connection to the realm's lobby port.</summary>
  public static class LobbyClient {
    /// <summary>Dev overrides: realm=ip pairs that win over the internet
    /// address, so co-testing happens on the LAN with nothing else changed.</summary>
    public static ConfigEntry<string> LocalAddresses;

    /// <summary>
    /// Counts requests still out; Busy reads it. Quiet sign-ins aren't counted.
    /// </summary>
    static int _inFlight;
    static bool loaded;
    static Callback<GetAuthSessionTicketResponse_t> _ticketReady;
    public static bool FriendsSignIn;
    const float PollSeconds = 5f;

    /// <summary>The realms the game shows on the selection screen: the backend's
    /// directory first, then anything entered by hand in realms.json.</summary>
    public static readonly List<Realm> Realms = new List<Realm>();
    public static string Message = "";
    /// <summary>
    /// Worker threads only enqueue here. Tick runs these on the main thread, so realm fields are
    /// changed there alone.
    /// </summary>
    static readonly ConcurrentQueue<Action> Results = new ConcurrentQueue<Action>();
    /// <summary>
    /// Handles whose ticket Steam has reported ready. Locked because a sign-in worker removes from
    /// it on another thread.
    /// </summary>
    static readonly HashSet<uint> _ready = new HashSet<uint>();
    public static string JoinedRealmName { get; internal set; } = "";

    public class Realm {
      public string Name = "";
      public string Address = "";
      /// <summary>TCP port of the lobby service; 0 = the game port + 3.</summary>
      public int LobbyPort;
      /// <summary>True for a realm in the backend's directory.</summary>
      [JsonIgnore] public bool Official;
      /// <summary>Licensed for the public list. A realm the backend hasn't heard
      /// of stays here, but is never shown to anyone.</summary>
      [JsonIgnore] public bool Listed;
      [JsonIgnore] public bool? ListedOnline;
      [JsonIgnore] public string RealmId = "";
      [JsonIgnore] public string Note = "";
      /// <summary>live / test / community.</summary>
      [JsonIgnore] public string Kind = "live";
      [JsonIgnore] public string Region = "";
      /// <summary>online / offline / maintenance / checking... / old version.</summary>
      [JsonIgnore] public string Status = "";
      /// <summary>Round trip; -1 = not measured.</summary>
      [JsonIgnore] public int Ping = -1;
      [JsonIgnore] public string ServerName = "";
      [JsonIgnore] public string Version = "";
      [JsonIgnore] public int Players;
      [JsonIgnore] public int Max;
      /// <summary>Signed in but not yet in the world (waiting to be admitted).</summary>
      [JsonIgnore] public int Queue;
      /// <summary>Your 1-based place in that waiting line; 0 = not in it.</summary>
      [JsonIgnore] public int Place;
      /// <summary>How many are waiting altogether; also on the row preview.</summary>
      [JsonIgnore] public int Line;
      /// <summary>The admission timer's estimate, in seconds; -1 = unknown.</summary>
      [JsonIgnore] public int Eta = -1;
      [JsonIgnore] public string Maintenance;
      [JsonIgnore] public string Token;
      [JsonIgnore] public JArray Characters;
      [JsonIgnore] public int Slots = 5;
      /// <summary>Signed into this character but logged out, offline mode and
      /// standing by; one click to bring it back and walk into the world.</summary>
      [JsonIgnore] public bool InWorld;
      [JsonIgnore] public bool Admin;
      /// <summary>The server's answer when it holds back a character whose owner
      /// hasn't accepted the current terms: {url, documents:[{document,version,title}]}.</summary>
      [JsonIgnore] public JObject Consent;
      /// <summary>The player chose "not now" at the consent gate. The game respects
      /// that and stops asking until they sign in again.</summary>
      [JsonIgnore] public bool ConsentDeclined;

      /// <summary>Watching the queue; Admitted() fires once it says go in.</summary>
      [JsonIgnore] public bool Waiting;
      [JsonIgnore] public bool SigningIn;
      [JsonIgnore] public bool FriendsKnown;
      /// <summary>"Name (Character)" for them in game and on the web list,
      /// and the bare names for the heading count and the ping.</summary>
      [JsonIgnore] public readonly List<string> SteamOnline = new List<string>();
      [JsonIgnore] public readonly List<string> SteamPlay = new List<string>();
      [JsonIgnore] public readonly List<string> GameFriends = new List<string>();
      [JsonIgnore] public readonly List<string> GuildMates = new List<string>();
      [JsonIgnore] public float FriendsAskedAt = -1000;
      [JsonIgnore] public string DisplayName =>
        Server.Identity.RealmIdentityClient.LicensedName(Host, GamePort)
        ?? Name;
      [JsonIgnore] public bool IsTest =>
        (Server.Identity.RealmIdentityClient.LicensedKind(Host, GamePort)
        ?? Kind) == "test";
      /// <summary>
      /// The host is the text before the last colon. An address with no colon is all host and uses
      /// game port 2456. For "play.example.com:2466", Host is "play.example.com", GamePort 2466 and
      /// Lobby 2469.
      /// </summary>
      [JsonIgnore] public string Host =>
        Address.Contains(":") ? Address.Substring(0, Address.LastIndexOf(':')) : Address;
      [JsonIgnore] public int GamePort =>
        Address.Contains(":") && int.TryParse(Address.Substring(Address.LastIndexOf(':') + 1), out int p)
          ? p : 2456;
      [JsonIgnore] public int Lobby => LobbyPort > 0 ? LobbyPort : GamePort + 3;
      [JsonIgnore] public string ConnectHost => LocalHostFor(this) ?? Host;
      [JsonIgnore] public string ConnectAddress => $"{ConnectHost}:{GamePort}";
    }

    /// <summary>The built-in official realms, used until the directory has answered.</summary>
    static Realm[] Official() {
      return new[] {
        new Realm { Name = "Midgard", Address = "valheim.realms.example:2456", Official = true,
          RealmId = "live", Kind = "live", Region = "EU" },
        new Realm { Name = "Vanaheim", Address = "valheim.realms.example:2466", Official = true,
          RealmId = "vanaheim", Kind = "live", Region = "EU" },
      };
    }

    public static void Bind(ConfigFile config) {
      LocalAddresses = config.Bind("Realms", "LocalAddresses", "",
        "For a realm whose server is on your own network: realm=address pairs, e.g. live=192.168.5.65; test=192.168.5.65. The game connects there instead of the realm's internet address (no VPN or router loopback needed); the realm still has to prove who it is. Empty = the internet address");
      RealmDirectory.Bind(config);
      RealmFriends.Bind(config);
    }

    /// <summary>The LocalAddresses entry for this realm, matched by realm id or
    /// name; null when there is none.</summary>
    static string LocalHostFor(Realm r) {
      var o = LocalAddresses?.Value;
      if (string.IsNullOrWhiteSpace(o)) return null;
      // Pairs may be split by ';' or ','. A pair with no '=' or an empty key is skipped. The first
      // pair whose key matches the realm id or the name (case-insensitive) and has a non-empty
      // address wins.
      foreach (var pair in o.Split(';', ',')) {
        var eq = pair.IndexOf('=');
        if (eq <= 0) continue;
        var key = pair.Substring(0, eq).Trim();
        var ip = pair.Substring(eq + 1).Trim();
        if (ip.Length > 0 && (string.Equals(key, r.RealmId, StringComparison.OrdinalIgnoreCase)
          || string.Equals(key, r.Name, StringComparison.OrdinalIgnoreCase))) return ip;
      }
      return null;
    }

    public static bool CustomRealms => ValheimMMO.Automation.TestBridge.Enabled;

    public static int Version { get; private set; }

    public static bool Busy => _inFlight > 0;

    static string FilePath => Path.Combine(Path.Combine(Paths.ConfigPath, "ValheimMMO"), "realms.json");

    /// <summary>Runs the answers that came back on the main thread and keeps the queue polling.</summary>
    public static void Tick() {
      if (!loaded) Load();
      RealmDirectory.Tick();
      ValheimMMO.Social.DonationGoal.Tick();
      // Version goes up for every result handled, even one that threw.
      while (Results.TryDequeue(out var result)) {
        try { result(); } catch (Exception e) { Plugin.Log.LogWarning($"Lobby: {e.Message}"); }
        Version++;
      }
      TickQueue();
    }

    static void Load() {
      loaded = true;
      // Uses the cached directory if there is one, otherwise the built-in realms.
      Realms.AddRange(RealmDirectory.FromCache() ?? Official().ToList());
      LoadCustom();
    }

    /// <summary>Takes the backend's directory as the official list. Rows already
    /// known keep their live numbers; a realm it no longer lists leaves its place
    /// in line and drops off the list. The player's own realms stay. Does nothing
    /// while only test realms are wanted.</summary>
    public static void ApplyDirectory(List<Realm> listed) {
      if (!loaded) Load();
      // While only test realms are wanted, the directory must not fill the list back up.
      if (TestRealmsOnly) return;
      var next = new List<Realm>();
      foreach (var l in listed) {
        // A directory row is matched to an existing one by both realm id and address, so a realm
        // that moved to a new address comes in as a fresh row and the old one loses its live
        // numbers and drops off.
        var kept = Realms.FirstOrDefault(r => r.Official && r.RealmId == l.RealmId
          && string.Equals(r.Address, l.Address, StringComparison.OrdinalIgnoreCase));
        if (kept == null) { next.Add(l); continue; }
        kept.Name = l.Name; kept.Kind = l.Kind; kept.Note = l.Note;
        kept.Listed = true; kept.ListedOnline = l.ListedOnline;
        // An empty Status means no probe has answered yet; once one has, the probe's own figures
        // win over the directory's.
        if (kept.Status == "") {   // not yet measured; the probe fills these in
          kept.Players = l.Players; kept.Max = l.Max; kept.Queue = l.Queue;
          kept.Version = l.Version;
        }
        next.Add(kept);
      }
      // Waiting on a realm the directory no longer lists: stop queueing for it.
      foreach (var r in Realms.Where(r => r.Official && !next.Contains(r)).ToList())
        if (r.Waiting || _queueRealm == r) LeaveQueue(r);
      // The player's own realms are kept unless the directory now lists the same address, which
      // would otherwise show that realm twice.
      var own = Realms.Where(r => !r.Official &&
        !next.Any(n => string.Equals(n.Address, r.Address, StringComparison.OrdinalIgnoreCase))).ToList();
      Realms.Clear();
      Realms.AddRange(next);
      Realms.AddRange(own);
      Version++;
      ListVersion++;
    }

    public static bool TestRealmsOnly { get; private set; }

    /// <summary>Removes every realm, the player's saved ones included. Only in
    /// builds that allow custom realms.</summary>
    public static void ClearForTest() {
      // Also saves the now-empty list, which empties realms.json.
      if (!CustomRealms) return;
      if (!loaded) Load();
      foreach (var r in Realms.Where(r => r.Waiting).ToList()) LeaveQueue(r);
      TestRealmsOnly = true;
      Realms.Clear(); SaveRealms(); Version++; ListVersion++;
    }

    /// <summary>Bumped whenever the visible list changes shape, so the screen
    /// knows to rebuild its rows.</summary>
    public static int ListVersion { get; private set; }

    /// <summary>Puts the ordinary built-in realm list back.</summary>
    public static void ReloadForTest() {
      foreach (var r in Realms.Where(r => r.Waiting).ToList()) LeaveQueue(r);
      TestRealmsOnly = false;
      Realms.Clear(); Load(); Version++; ListVersion++;
    }

    // ---- realms.json ---------------------------------------------------------

    static void LoadCustom() {
      if (!CustomRealms) return;
      try {
        // Saved realms are added only if their address isn't already listed, compared
        // case-insensitively. Official and the live fields are JsonIgnore, so every realm read
        // back is one of the player's own.
        if (File.Exists(FilePath))
          Realms.AddRange((JsonConvert.DeserializeObject<List<Realm>>(File.ReadAllText(FilePath))
            ?? new List<Realm>())
            .Where(r => !Realms.Any(o => string.Equals(o.Address, r.Address, StringComparison.OrdinalIgnoreCase))));
      } catch (Exception e) { Plugin.Log.LogWarning($"Lobby: could not read {FilePath}: {e.Message}"); }
    }

    static void SaveRealms() {
      Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
      // Only the player's realms are written, and only their Name, Address and LobbyPort; every
      // other field is JsonIgnore.
      Core.AtomicFile.WriteAllText(FilePath, JsonConvert.SerializeObject(Realms.Where(r => !r.Official).ToList(), Formatting.Indented));
    }

    /// <summary>Saves a realm of the player's own and puts it at the end of
    /// the list. Null on success; the message to show otherwise.</summary>
    public static string AddRealm(string name, string address) {
      if (!loaded) Load();
      if (!CustomRealms) return "The realms are fixed in this build.";
      address = (address ?? "").Trim();
      if (address.Length == 0 || address.Contains(" "))
        return "Enter the server's address, like play.example.com:2456";
      // An address with no port gets the default game port 2456.
      if (!address.Contains(":")) address += ":2456";
      if (Realms.Any(r => string.Equals(r.Address, address, StringComparison.OrdinalIgnoreCase)))
        return "That realm is already in the list.";
      Realms.Add(new Realm { Name = string.IsNullOrWhiteSpace(name) ? address : name.Trim(), Address = address });
      SaveRealms();
      Version++;
      return null;
    }

    /// <summary>Removes one of the player's own realms. Only ever the
    /// player's; a directory row can't be removed.</summary>
    public static void RemoveRealm(Realm realm) {
      if (realm == null || realm.Official || !CustomRealms) return;
      Realms.Remove(realm);
      SaveRealms();
      Version++;
    }

    /// <summary>True when the realm reports a newer build than this game's.</summary>
    public static bool Newer(Realm realm) {
      // False when the realm's version doesn't parse.
      return System.Version.TryParse(realm.Version, out var theirs)
        && System.Version.TryParse("0.39.9", out var mine)
        && theirs > mine;
    }

    /// <summary>Everything the player could connect to right now.</summary>
    public static IEnumerable<Realm> Known()
    {
        if (!loaded) Load();
        return Realms
            .Concat(Official().Where(b => !Realms.Any(x =>
                x.RealmId == b.RealmId && string.Equals(x.Address, b.Address, StringComparison.OrdinalIgnoreCase))))
            .ToList();
    }

    /// <summary>Is this host:port one of our realms? Matches by IP too.</summary>
    public static bool IsRealm(string host, int port) {
      return RealmAt(host, port) != null;
    }

    /// <summary>The realm whose game server is host:port, matched by address or
    /// by what its name resolves to, so a login that went in by IP still finds it.</summary>
    public static Realm RealmAt(string host, int port) {
      if (!loaded) Load();
      if (string.IsNullOrEmpty(host)) return null;
      foreach (var r in Known()) {
        if (r.GamePort != port) continue;
        if (string.Equals(r.Host, host, StringComparison.OrdinalIgnoreCase)
            || string.Equals(r.ConnectHost, host, StringComparison.OrdinalIgnoreCase)) return r;
        try {
          // Resolves synchronously on the calling thread, once for each realm on this port whose
          // name didn't match. A lookup that fails is logged and skipped.
          if (System.Net.Dns.GetHostAddresses(r.Host).Any(a => a.ToString() == host)) return r;
        } catch (Exception e) {
          Plugin.Log.LogWarning($"Lobby: can't resolve {r.Host}: {e.Message}");
        }
      }
      return null;
    }

    /// <summary>Quick reachability + status probe: asks the realm's lobby
    /// service for its name, version, players and queue.</summary>
    public static void Refresh(Realm realm) {
      var sw = System.Diagnostics.Stopwatch.StartNew();
      Send(realm, new JObject { ["op"] = "info" },
        reply => {
          // Read on the main thread when the answer is handled, so the ping also includes the wait
          // in Results until the next Tick.
          realm.Ping = (int)sw.ElapsedMilliseconds;
          realm.ServerName = (string)reply["name"] ?? "";
          realm.Version = (string)reply["version"] ?? "";
          realm.Players = (int?)reply["players"] ?? 0;
          realm.Max = (int?)reply["max"] ?? 0;
          realm.Queue = (int?)reply["queue"] ?? 0;
          // Only an exact version match counts as online. A realm that is newer or older both show
          // "old version", and maintenance replaces only "online".
          realm.Status = realm.Version == "0.39.9" ? "online" : "old version";
          realm.Maintenance = (string)reply["maintenance"];
          if (realm.Maintenance != null && realm.Status == "online") realm.Status = "maintenance";
          // Friends sign-in: sign in quietly to an online realm we hold no token
          // for yet, so a realm we can't reach shows no error.
          if (FriendsSignIn && realm.Token == null && realm.Status == "online") SignIn(realm, null, quiet: true);
        },
        _ => { realm.Status = "offline"; realm.Ping = -1; });
    }

    /// <summary>Sends our Steam ticket to the lobby service to get a session
    /// token for this account; on failure, the reason why.</summary>
    public static void SignIn(Realm realm, Action<string> failed = null, bool quiet = false) {
      if (!SteamManager.Initialized) { if (!quiet) Fail(realm, "Steam isn't running.", failed); return; }
      // A second sign-in to the same realm is ignored while one is still under way.
      if (realm.SigningIn) return;
      realm.SigningIn = true;
      // Created once and kept in a static field so it stays registered for every later sign-in.
      // Steam reports the ticket handle here, and the worker below waits for it.
      if (_ticketReady == null)   // the call returns at once; the event says when it's ready
        _ticketReady = Callback<GetAuthSessionTicketResponse_t>.Create(r => { lock (_ready) _ready.Add(r.m_hAuthTicket.m_HAuthTicket); });
      var ticket = new byte[2048];
      SteamNetworkingIdentity dist = default;
      var handle = SteamUser.GetAuthSessionTicket(ticket, ticket.Length, out var n, ref dist);
      var steamId = SteamUser.GetSteamID().m_SteamID.ToString();
      var hex = LobbyProtocol.ToHex(ticket, (int)n);
      // A quiet sign-in leaves Message and Busy alone; the decrement below is guarded the same way
      // so the count stays balanced.
      if (!quiet) { Message = "Signing in with Steam..."; System.Threading.Interlocked.Increment(ref _inFlight); }
      ThreadPool.QueueUserWorkItem(_ => {
        var t0 = System.Diagnostics.Stopwatch.StartNew();
        // Waits up to 5 s, checking every 50 ms, for Steam to say the ticket is ready. If it never
        // does, the ticket is sent anyway.
        while (t0.ElapsedMilliseconds < 5000) {
          lock (_ready) if (_ready.Remove(handle.m_HAuthTicket)) break;
          Thread.Sleep(50);
        }
        // A non-null error here skips the exchange, so the ticket is never sent to that realm.
        var error = Server.Identity.RealmIdentityClient.BeforeSignIn(realm);
        var reply = error == null ? Exchange(realm,
          new JObject { ["op"] = "auth", ["steamId"] = steamId, ["ticket"] = hex },
          out error) : null;
        Results.Enqueue(() => {
          if (!quiet) { System.Threading.Interlocked.Decrement(ref _inFlight); }
          // The ticket is cancelled once the exchange is over, whether sign-in worked or not.
          realm.SigningIn = false; Steamworks.SteamUser.CancelAuthTicket(handle);
          if (reply == null || (bool?)reply["ok"] != true) {
            realm.Token = null;
            if (!quiet) Fail(realm, error ?? (string)reply?["error"] ?? "Could not sign in.", failed);
            return;
          }
          realm.Token = (string)reply["token"];
          TakeList(realm, reply);
          if (!quiet) Message = "";
          RequestFriends(realm);
        });
      });
    }

    /// <summary>Fresh list of this account's characters + how many slots it has.</summary>
    public static void List(Realm realm) {
      Authed(realm, new JObject { ["op"] = "list" },
        r => TakeList(realm, r));
    }

    public static void Create(Realm realm, string name, string classId, int model, string hair, string beard,
        Vector3 skin, Vector3 hairColor, Action<string> created, Action<string> failed, bool gm = false) {
      var request = new JObject {
        ["gm"] = gm, ["op"] = "create", ["name"] = name, ["cls"] = classId,
        ["model"] = model, ["hair"] = hair, ["beard"] = beard,
        ["skin"] = new JArray(skin.x, skin.y, skin.z),
        ["hairColor"] = new JArray(hairColor.x, hairColor.y, hairColor.z),
      };
      Authed(realm, request, r => { TakeList(realm, r); created?.Invoke((string)r["created"]); }, failed);
    }

    public static void Delete(Realm realm, string name, string confirm, Action<string> failed) {
      Authed(realm, new JObject { ["op"] = "delete", ["name"] = name, ["confirm"] = confirm },
        r => TakeList(realm, r), failed);
    }

    /// <summary>Who on my friends list is signed in to this realm.</summary>
    public static void RequestFriends(Realm realm) {
      // Asks at most every 16 s per realm; the -1000 start lets the first ask through. Realms
      // without a token are skipped.
      if (realm?.Token == null || Time.realtimeSinceStartup - realm.FriendsAskedAt < 16) return;
      realm.FriendsAskedAt = Time.realtimeSinceStartup;
      var friends = RealmFriends.SteamFriendIds();
      // Only the first 500 friend ids are sent.
      Send(realm, new JObject { ["op"] = "friends", ["token"] = realm.Token,
        ["ids"] = new JArray(friends.Keys.Take(500).ToArray()),
        ["visible"] = RealmFriends.Visible, ["showName"] = RealmFriends.ShowName },
        reply => {
          realm.SteamOnline.Clear(); realm.SteamPlay.Clear();
          realm.GameFriends.Clear(); realm.GuildMates.Clear();
          foreach (var f in (reply["steam"] as JArray ?? new JArray()).OfType<JObject>()) {
            // Entries for ids not in our own friend map are dropped, and the shown name comes from
            // that map, not from the server.
            if (!friends.TryGetValue((string)f["id"] ?? "", out var name)) continue;
            var label = string.IsNullOrEmpty((string)f["character"]) ? name
              : $"{name} ({(string)f["character"]})";
            realm.SteamPlay.Add(label);
            if ((bool?)f["online"] == true) realm.SteamOnline.Add(label);
          }
          realm.GameFriends.AddRange((reply["friends"] as JArray ?? new JArray())
            .Select(t => (string)t).Where(n => !string.IsNullOrEmpty(n)));
          realm.GuildMates.AddRange((reply["guild"] as JArray ?? new JArray())
            .Select(t => (string)t).Where(n => !string.IsNullOrEmpty(n)));
          realm.FriendsKnown = true;
        },
        _ => { });
    }

    /// <summary>A name was added or removed; ask again now rather than in 16s.</summary>
    public static void FriendsChanged() {
      // Resetting the time lets each signed-in realm ask at once, past the 16 s limit.
      foreach (var r in Realms) { r.FriendsAskedAt = -1000; RequestFriends(r); }
    }

    // ---- The queue -------------------------------------------------------------

    public static Realm Queued => _queueRealm;   // the realm whose line this is in
    static Realm _queueRealm;
    static Action _admitted;
    static Action<string> _queueFailed;
    static float _nextPoll;
    static bool _polling;

    /// <summary>Stand in line and get into a realm's world. The queue is per realm,
    /// joining one leaves the other. <paramref name="admitted"/> fires once, on the
    /// main thread, when the server says we're in.</summary>
    public static void Enter(Realm realm, Action admitted, Action<string> failed) {
      if (realm == null) return;
      // Switching realms leaves the previous line and tells that realm.
      if (_queueRealm != null && _queueRealm != realm) LeaveQueue(_queueRealm);
      _queueRealm = realm;
      _admitted = admitted;
      _queueFailed = failed;
      // Asks at once; TickQueue keeps asking every PollSeconds after that.
      Poll();
    }

    /// <summary>Asks the realm whether we're admitted; if not, the answer
    /// carries our place in line.</summary>
    static void Poll() {
      var realm = _queueRealm;
      // Only one enter request is ever in flight. The next poll is due 5 s after this one was
      // sent, or right after a slower answer arrives.
      if (realm == null || _polling) return;
      _polling = true;
      _nextPoll = Time.realtimeSinceStartup + PollSeconds;
      Authed(realm, new JObject { ["op"] = "enter" }, reply => {
        _polling = false;
        // An answer for a realm we already left or switched away from is dropped, so it can't
        // admit us or change the line's numbers.
        if (_queueRealm != realm) return;   // left (or switched) while waiting
        if ((bool?)reply["admit"] == true) {
          realm.Waiting = false;
          _queueRealm = null;
          // The callback is cleared before it is invoked, so it fires only once, even if it calls
          // Enter again.
          var go = _admitted;
          _admitted = null;
          go?.Invoke();
        } else {
          realm.Waiting = true;
          realm.Place = (int?)reply["position"] ?? 0;
          realm.Line = (int?)reply["length"] ?? 0;
          realm.Eta = (int?)reply["eta"] ?? -1;
          // The same answer carries the room's numbers, so update them too.
          if (reply["players"] != null) realm.Players = (int)reply["players"];
          if (reply["max"] != null) realm.Max = (int)reply["max"];
          // The row's queue count follows the length of the line.
          realm.Queue = realm.Line;
        }
      }, error => {
        _polling = false;
        if (_queueRealm != realm) return;
        // Still signed in and already waiting: keep the place in line and let
        // the next poll try again.
        if (realm.Token != null && realm.Waiting) { Message = ""; return; }
        realm.Waiting = false;
        _queueRealm = null;
        _queueFailed?.Invoke(error);
      });
    }

    static void TickQueue() {
      if (_queueRealm != null && !_polling && Time.realtimeSinceStartup >= _nextPoll) Poll();
    }

    /// <summary>Step out of a queue and tell the realm so.</summary>
    public static void LeaveQueue(Realm realm = null) {
      realm = realm ?? _queueRealm;
      if (realm == null) return;
      // The server is told only if we were in line and still hold a token; its answer is ignored.
      var wasWaiting = realm.Waiting || _queueRealm == realm;
      realm.Waiting = false;
      realm.Place = realm.Line = 0;
      realm.Eta = -1;
      if (_queueRealm == realm) { _queueRealm = null; _admitted = null; _queueFailed = null; }
      if (wasWaiting && realm.Token != null)
        Send(realm, new JObject { ["op"] = "leave", ["token"] = realm.Token }, _ => { }, _ => { });
      Version++;
    }

    /// <summary>Test-only: drops the waiting client without leaving its
    /// queue, like a client whose connection died in line.</summary>
    public static void AbandonQueueForTest() {
      // No leave request is sent, so the server still holds the place.
      if (_queueRealm != null) _queueRealm.Waiting = false;
      _queueRealm = null; _admitted = null;
    }

    static void TakeList(Realm realm, JObject reply) {
      realm.Characters = reply["characters"] as JArray ?? new JArray();
      // 5 slots when the server doesn't say.
      realm.Slots = (int?)reply["slots"] ?? 5;
      realm.InWorld = (bool?)reply["inWorld"] ?? false;
      realm.Admin = (bool?)reply["admin"] ?? false;
      realm.Consent = reply["consent"] as JObject;
      // A "not now" is kept until the server stops gating, after which it is cleared.
      if (realm.Consent == null) realm.ConsentDeclined = false;
    }

    /// <summary>The consent gate's first words, pointing at wherever the terms live.
    /// Falls back to the hub when the page didn't say where.</summary>
    public static string DeclinedLine(Realm realm) {
      var url = ((string)realm.Consent?["url"] ?? "").TrimEnd('/');
      // Trailing slashes are trimmed first, so "/beta" is joined with exactly one slash.
      return $"You can accept in the game or at {(url.Length > 0 ? url + "/beta" : "the website's beta page")} whenever you like.";
    }

    /// <summary>"Not now": respected. One message, then silence until the next sign-in.</summary>
    public static void DeclineConsent(Realm realm) {
      realm.ConsentDeclined = true;
      Message = DeclinedLine(realm);
      Version++;
    }

    /// <summary>Asks again now: the player changed their mind, or just opened the game.</summary>
    public static void RecheckConsent(Realm realm) {
      realm.ConsentDeclined = false;
      Message = "";
      Authed(realm, new JObject { ["op"] = "consent" },
        r => { TakeList(realm, r); Version++; });
      Version++;
    }

    /// <summary>"I agree": both documents, at the versions on screen. If they changed
    /// underneath us, the server says stale and we ask again.</summary>
    public static void AcceptConsent(Realm realm, Action<string> failed = null) {
      var docs = realm.Consent?["documents"] as JArray;
      string terms = null, privacy = null;
      if (docs != null)
        foreach (var d in docs.OfType<JObject>()) {
          if ((string)d["document"] == "terms") terms = (string)d["version"];
          else if ((string)d["document"] == "privacy") privacy = (string)d["version"];
        }
      // With either version missing there is nothing complete to accept, so the gate is fetched
      // again instead.
      if (terms == null || privacy == null) { RecheckConsent(realm); return; }   // nothing to agree to
      Authed(realm, new JObject { ["op"] = "accept", ["terms"] = terms, ["privacy"] = privacy },
        r => {
          TakeList(realm, r);   // the list comes back with the gate shut
          Message = (bool?)r["stale"] == true ? "The terms changed while you read them. Please read them again." : "";
          Version++;
        }, failed);
    }

    static void Authed(Realm realm, JObject request, Action<JObject> done,
        Action<string> failed = null) {
      // Without a token this fails at once and nothing is sent.
      if (realm.Token == null) { Fail(realm, "Please sign in again.", failed); return; }
      request["token"] = realm.Token;
      Send(realm, request, done, error => {
        // The token is dropped only when the error text is exactly this string. Any other wording
        // keeps the token.
        if (error == "Please sign in again.") realm.Token = null;
        Fail(realm, error, failed);
      });
    }

    static void Fail(Realm realm, string error, Action<string> failed) {
      Message = error;
      failed?.Invoke(error);
      Version++;
    }

    static void Send(Realm realm, JObject request, Action<JObject> done, Action<string> failed) {
      System.Threading.Interlocked.Increment(ref _inFlight);
      ThreadPool.QueueUserWorkItem(_ => {
        var reply = Exchange(realm, request, out var error);
        Results.Enqueue(() => {
          System.Threading.Interlocked.Decrement(ref _inFlight);
          // Success needs "ok" to be true. Otherwise the error is the transport's, then the
          // server's own "error", then the fallback text.
          if (reply != null && (bool?)reply["ok"] == true)
            done(reply);
          else failed(error ?? (string)reply?["error"] ?? "The server didn't answer.");
        });
      });
    }

    /// <summary>One connect-send-read-close round trip with the realm's lobby
    /// service, on a worker thread.</summary>
    static JObject Exchange(Realm realm, JObject request, out string error) {
      error = null;
      try {
        using (var client = new TcpClient()) {
          var connecting = client.BeginConnect(realm.ConnectHost, realm.Lobby, null, null);
          // Gives up after 5 s. A wait that ends without a connection counts as unreachable too.
          if (!connecting.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(5)) || !client.Connected) {
            error = $"Can't reach the realm (is it online, and TCP port {realm.Lobby} open?).";
            return null;
          }
          client.EndConnect(connecting);
          client.ReceiveTimeout = 25000;
          client.SendTimeout = 10000;
          var stream = client.GetStream();
          LobbyProtocol.Write(stream, request);
          // A null read becomes EndOfStreamException and is reported as "didn't answer properly".
          return LobbyProtocol.Read(stream, LobbyProtocol.MaxMessage) ?? throw new EndOfStreamException();
        }
      } catch (Exception e) {
        // Only a bare SocketException reads as unreachable. Read or write timeouts reach here as
        // IOException and get the second message.
        error = e is SocketException ? "Can't reach the realm." : "The realm didn't answer properly.";
        return null;
      }
    }
  }
}
