using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace ValheimMMO.Server
{
    // A waiting line for the realm's player slots, kept on the server, where every connection is seen.
    //
    // When a slot frees up, the first player in line has it kept for ReserveSeconds while their game joins. This
    // is what makes the line fair rather than a race. Connections for anyone else are refused while others wait
    // or the realm is full.
    //
    // A player whose game stops asking is marked away. They are dropped after GraceSeconds more, or at once if
    // they already came back once. A player already connected or in the world is let in straight away.
    [HarmonyPatch]
    public static class LoginQueue
    {
        /// <summary>
        /// Also the lowest allowed ReserveSeconds, and the slot count used when neither TestCap nor
        /// MaxPlayers gives one.
        /// </summary>
        public const int AdminHeadroom = 10;
        private const float PollTimeout = 20f;
        private const float TickSeconds = 1f;
        /// <summary>
        /// Once this many wait, a newcomer with no free slot is refused with an error rather than
        /// put in line.
        /// </summary>
        private const int MaxQueue = 2000;
        /// <summary>
        /// Only admissions from the last 1800 s feed the wait estimate.
        /// </summary>
        private const float RateWindow = 1800f;

        public static ConfigEntry<int> ReserveSeconds; // BepInEx clamps these to the range in the descriptions
        public static ConfigEntry<int> GraceSeconds;

        public static void Bind(ConfigFile config)
        {
            ReserveSeconds = config.Bind("Queue", "ReserveSeconds", 60,
                new ConfigDescription("Login queue: how long a freed slot is kept for the first player in line while their game joins",
                    new AcceptableValueRange<int>(AdminHeadroom, 600)));
            GraceSeconds = config.Bind("Queue", "GraceSeconds", 150,
                new ConfigDescription("Login queue: a player whose game stops asking (a crash) keeps the place in line this long, once",
                    new AcceptableValueRange<int>(0, 900)));
        }

        private class Waiting
        {
            public string Account;
            public float Joined;
            public float LastPoll;
            public bool Away;   // stopped polling; dropped once GraceFor has passed
            public bool UsedGrace; // already kept their place once for getting away and coming back
        }

        private class Reservation
        {
            public string Account;
            public float Until;
        }

        /// <summary>
        /// Ordered front to back; a place is its index plus one.
        /// </summary>
        private static readonly List<Waiting> Line = new List<Waiting>();
        /// <summary>
        /// Keyed by account, so an account holds at most one reservation and a new one replaces the
        /// old.
        /// </summary>
        private static readonly Dictionary<string, Reservation> Reserved = new Dictionary<string, Reservation>();
        /// <summary>
        /// Holds at most the 50 newest times.
        /// </summary>
        private static readonly Queue<float> Admissions = new Queue<float>(); // when, over the rate window
        private static float _nextTick;

        // Test overrides, so the limit, the wait and the hold do not have to be the real ones: a test that had
        // to keep forty connections open, or stand quietly for twenty seconds, would be slow enough to be left out.
        public static int TestCap;
        public static float TestPollTimeout;
        /// <summary>
        /// 0 is a valid grace (the range is 0 to 900), so -1 marks "no override".
        /// </summary>
        public static int TestGrace = -1;
        public static int TestReserve;

        // The line only matters on a dedicated server.
        public static bool Active => ZNet.instance != null && ZNet.instance.IsDedicated();
        public static int Cap => TestCap > 0 ? TestCap : NetworkTuning.MaxPlayers?.Value ?? AdminHeadroom;
        public static int Length => Line.Count;
        public static int ReservedCount => Reserved.Count;

        /// <summary>
        /// Unity's real time since startup, unaffected by the game's time scale; every Until,
        /// Joined and LastPoll is in this clock.
        /// </summary>
        private static float Now => Time.realtimeSinceStartup;
        private static float Timeout => TestPollTimeout > 0f ? TestPollTimeout : PollTimeout;
        private static int ReserveFor => TestReserve > 0 ? TestReserve : ReserveSeconds?.Value ?? 60;
        private static int GraceFor => TestGrace >= 0 ? TestGrace : GraceSeconds?.Value ?? 150;

        // -------------------------------------------------------- the one place that counts real players

        // The accounts behind the connected peers, optionally leaving one connection out.
        private static List<string> PeerAccounts(ZRpc except = null)
        {
            // With no exception every peer is kept; a peer without a socket counts under the empty
            // account.
            return ZNet.instance.GetPeers().Where(p => p.m_rpc != except || except == null)
                         .Select(p => p.m_socket?.GetHostName() ?? "").ToList();
        }

        private static int Used(ZRpc except, string exceptAccount)
        {
            var peers = PeerAccounts(except);
            // A reservation whose account is already connected is counted once, as a peer; the
            // asking account's own reservation is left out so it never blocks itself. Example: 8
            // peers and 3 reservations, one of them already connected, gives 8 + 2 = 10.
            int held = Reserved.Values.Count(r => r.Account != exceptAccount && !peers.Contains(r.Account));
            return peers.Count + held;
        }

        private static bool IsAdmin(string account) => !string.IsNullOrEmpty(account) && RealmRules.IsAdmin(account);

        /// <summary>
        /// The order matters: admins, reservation holders and players already connected or in the
        /// world are admitted before the line is looked at, so they never queue.
        /// </summary>
        public static JObject Enter(string account)
        {
            if (!Active) return Admit(0);
            float now = Now;

            if (IsAdmin(account)) return Admit(0);
            if (Reserved.TryGetValue(account, out Reservation rv)) return Admit(rv.Until - now);
            if (CharacterServer.InWorld(account) || PeerAccounts(null).Contains(account)) return Admit(0);

            int pos = Position(account);
            if (pos == 0)
            {
                // Only players still asking block a newcomer; away ones do not.
                bool nobodyAhead = !Line.Any(w => !w.Away);
                if (nobodyAhead && Used(null, account) < Cap)
                {
                    // Not recorded as an admission, so immediate entries leave the estimate alone.
                    Reserve(account, now, false);
                    return Admit(ReserveFor);
                }
                // Checked only after the free-slot path, so a full line still lets someone in when
                // a slot is free and nobody active waits.
                if (Line.Count >= MaxQueue)
                    return new JObject { ["ok"] = false, ["error"] = "The line for this realm is too long right now. Try again later." };
                Line.Add(new Waiting { Account = account, Joined = now, LastPoll = now });
                pos = Line.Count;
                Plugin.Log.LogInfo($"Queue: {account} waits for a slot (place {pos}; {Used(null, null)}/{Cap} taken)");
            }
            else
            {
                var wx = Line[pos - 1];
                // Coming back spends the one grace; if this player goes silent again, they are
                // dropped as soon as the poll timeout passes.
                if (wx.Away) { wx.Away = false; wx.UsedGrace = true; Plugin.Log.LogInfo($"Queue: {account} is back and keeps place {pos} (once)"); }
                wx.LastPoll = now;
            }

            // This may hand the caller a slot at once, so Reserved is checked again before
            // answering.
            Process();
            if (Reserved.TryGetValue(account, out Reservation rr)) return Admit(rr.Until - now);
            // Recomputed, because Process removes players from the front.
            pos = Position(account);
            return new JObject
            {
                ["ok"] = true, ["admit"] = false,
                ["position"] = pos, ["length"] = Line.Count,
                ["eta"] = Estimate(pos), ["players"] = ZNet.instance.GetPeers().Count, ["max"] = Cap
            };
        }

        public static JObject Leave(string account)
        {
            // Leaving without a reservation frees no slot, so Process runs only when a reservation
            // was removed.
            int n = Line.RemoveAll(w => w.Account == account);
            bool wasReserved = Reserved.Remove(account);
            if (n > 0 || wasReserved) Plugin.Log.LogInfo($"Queue: {account} left the line" + (wasReserved ? " (their kept slot is free again)" : ""));
            if (wasReserved) Process(); // their slot goes to the next in line
            return new JObject { ["ok"] = true, ["left"] = n > 0 || wasReserved };
        }

        /// <summary>
        /// An expired or negative remainder is reported as 0, rounded to whole seconds.
        /// </summary>
        private static JObject Admit(float reservedFor) => new JObject { ["ok"] = true, ["admit"] = true, ["reserved"] = Mathf.Max(0, Mathf.RoundToInt(reservedFor)) };

        private static int Position(string account)
        {
            // Zero when the account is not in line.
            return Line.FindIndex(w => w.Account == account) + 1;
        }

        private static void Reserve(string account, float now, bool fromLine)
        {
            Reserved[account] = new Reservation { Account = account, Until = now + ReserveFor };
            if (fromLine)
            {
                // Only admissions from the line are recorded, since only those measure how fast
                // the line moves.
                Admissions.Enqueue(now);
                while (Admissions.Count > 0 && now - Admissions.Peek() > RateWindow) Admissions.Dequeue();
                while (Admissions.Count > 50) Admissions.Dequeue();
                Plugin.Log.LogInfo($"Queue: a slot is kept for {account} for {ReserveFor} s");
            }
        }

        // How long the next ones are likely to wait, from the realm's own recent throughput - only for display.
        private static int Estimate(int position)
        {
            float now = Now;
            while (Admissions.Count > 0 && now - Admissions.Peek() > RateWindow) Admissions.Dequeue();
            // Fewer than two admissions give no rate; -1 means unknown.
            if (Admissions.Count < 2 || position <= 0) return -1;
            // Example: 5 admissions with the oldest 400 s ago give 400 / 4 = 100 s each, so place
            // 3 shows 300 s.
            float span = Mathf.Max(now - Admissions.Peek(), Admissions.Last() - Admissions.Peek());
            return Mathf.RoundToInt(span / (Admissions.Count - 1) * position);
        }

        // ------------------------------------------------------------- tick: expiry and reservations

        public static void Tick()
        {
            // Clears the line and the reservations but keeps the admission times.
            if (!Active) { Line.Clear(); Reserved.Clear(); return; }
            // Runs at most once every TickSeconds, however often it is called.
            if (Now < _nextTick) return;
            _nextTick = Now + TickSeconds;
            float now = Now;

            // Only ready peers end a reservation; a peer still joining keeps its slot held.
            var connected = new HashSet<string>(ZNet.instance.GetPeers().Where(p => p.IsReady()).Select(p => p.m_socket?.GetHostName() ?? ""));
            foreach (var r in Reserved.Values.ToList())
            {
                // Once the player is connected and ready, the peer count covers the slot, so the
                // reservation is dropped.
                if (connected.Contains(r.Account)) { Reserved.Remove(r.Account); continue; }
                if (now > r.Until) { Reserved.Remove(r.Account); Plugin.Log.LogInfo($"Queue: {r.Account} didn't come in time; the kept slot goes to the next in line"); }
            }

            // Walks backwards so RemoveAt does not skip the next entry.
            for (int i = Line.Count - 1; i >= 0; i--)
            {
                var w = Line[i];
                float silent = now - w.LastPoll;
                if (silent <= Timeout) continue;
                // Away is cleared only when the player asks again. Example: with a 20 s timeout
                // and 150 s grace, a player is dropped after 170 s of silence, or after 20 s if
                // the grace is already used.
                w.Away = true;
                // away: their one keeping-the-place is only for a quick crash, not a long absence
                if (w.UsedGrace || silent > Timeout + GraceFor)
                {
                    Line.RemoveAt(i);
                    Plugin.Log.LogInfo($"Queue: {w.Account} lost their place (their game stopped asking)");
                }
            }

            // Runs after expiry so slots freed in this tick are handed out straight away.
            Process();
        }

        // Free slots go to the people at the front who are still asking; connected players and open
        // reservations both count as taken.
        private static void Process()
        {
            float now = Now;
            // Negative when over the cap, and then nobody is admitted.
            int free = Cap - Used(null, null);
            int i = 0;
            while (i < Line.Count && free > 0)
            {
                var w = Line[i];
                // Away players keep their place but are passed over, so someone behind them can be
                // admitted.
                if (w.Away) { i++; continue; }
                // No i++ here: the next entry moves into index i.
                Line.RemoveAt(i);
                Reserve(w.Account, now, true);
                free--;
            }
        }

        // ---------------------------------------------------------------- the one chokepoint below the game UI

        // A client may connect directly, so the limit is also enforced in ZNet.RPC_PeerInfo.
        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.High)]
        private static bool ZNet_RPC_PeerInfo(ZNet __instance, ZRpc rpc)
        {
            // Returning true lets the game's own handler run unchanged.
            if (!__instance.IsServer() || !__instance.IsDedicated() || rpc == null) return true;
            string account = rpc.GetSocket()?.GetHostName() ?? "";
            string why = MayConnect(account, rpc);
            if (why == null) return true;

            Plugin.Log.LogInfo($"Queue: {account} joined directly but {why}: refused (realm full)");
            // Returning false makes Harmony skip the game's handler, so the peer is never set up.
            rpc.Invoke("Error", new object[] { 9 });
            return false;
        }

        // A connection is allowed for an admin or one holding a live reservation; anyone else only while
        // nobody else waits in line and there is a free slot.
        public static string MayConnect(string account, ZRpc joining = null)
        {
            if (!Active) return null;
            if (IsAdmin(account)) return null;
            // Keeps the hold for at least 30 s from now while the connection completes, until Tick
            // sees the peer ready.
            if (Reserved.TryGetValue(account, out Reservation r)) { r.Until = Mathf.Max(r.Until, Now + 30f); return null; }
            // The joining player's own place in line never blocks them; the message counts away
            // players too.
            if (Line.Any(w => !w.Away && w.Account != account)) return $"{Line.Count} wait in line";
            // The connection being checked is left out so it does not count against itself.
            if (Used(joining, account) >= Cap) return $"the realm is full ({Cap})";
            return null;
        }

        // --------------------------------------------------------------------------------- fed to the monitor

        public static object Status() => new
        {
            waiting = Line.Count, reserved = Reserved.Count, cap = Cap,
            players = Active ? ZNet.instance.GetPeers().Count : 0,
            away = Line.Count(w => w.Away),
            estimate = Estimate(1),
            readyFor = ReserveFor, graceSeconds = GraceFor
        };

        public static object Detail() => new
        {
            station = Status(),
            queue = Line.Select((w, i) => new { position = i + 1, account = w.Account, away = w.Away, awayForGrace = w.UsedGrace, waiting = Mathf.Round(Now - w.Joined), seenForSeconds = Mathf.Round(Now - w.LastPoll) }).ToArray(),
            reservations = Reserved.Values.Select(r => new { account = r.Account, holding = Mathf.Round(r.Until - Now) }).ToArray()
        };

        // ---------------------------------------------------------------------------------------------- tests

        public static void ResetForTest()
        {
            // Unlike the inactive branch of Tick, this also clears the admission times and the
            // overrides.
            Line.Clear(); Reserved.Clear(); Admissions.Clear();
            TestCap = 0; TestPollTimeout = 0f; TestReserve = 0; TestGrace = -1;
        }

        // keep a slot for someone coming in from elsewhere (a visit): held like a reservation, but said aloud
        public static void Keep(string account, float seconds)
        {
            if (!Active || string.IsNullOrEmpty(account)) return;
            // At least 30 s, and it replaces any reservation the account had; it is not recorded
            // as an admission.
            Reserved[account] = new Reservation { Account = account, Until = Now + Mathf.Max(30f, seconds) };
            Plugin.Log.LogInfo($"Queue: a slot is kept for a visitor ({account}) for {Mathf.Max(30f, seconds):0} s");
        }

        public static void ReserveForTest(string account, float seconds) =>
            Reserved[account] = new Reservation { Account = account, Until = Now + seconds };

        // behave as if this account has not polled for a while
        public static bool SilenceForTest(string account, float secondsAgo)
        {
            var w = Line.FirstOrDefault(x => x.Account == account);
            if (w == null) return false;
            w.LastPoll = Now - secondsAgo;
            return true;
        }
    }
}
