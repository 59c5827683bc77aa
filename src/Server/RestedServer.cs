using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Progression;
using ValheimMMO.World;

namespace ValheimMMO.Server
{
    /// <summary>
    /// Rested banking. The client decides *when* someone is resting; this decides whether they
    /// *earned* it. Every few seconds the claim — resting, under a roof, with a comfort value —
    /// arrives from the client and is checked against what the server can see where the character
    /// is: a bed of theirs nearby and the server's own comfort reading from the pieces around them.
    /// On logout the checked comfort goes into a per-*name* ledger with a wall-clock timestamp. On
    /// character select the time away since that timestamp, offline time included, is converted
    /// into banked XP; the bank drains on the character's good saves.
    /// </summary>
    [HarmonyPatch]
    public static class RestedServer
    {
        /// <summary>
        /// Keyed by character name, case-insensitively. It is null while no world is loaded.
        /// </summary>
        private static Dictionary<string, Entry> _ledger;
        private static string _path;
        private static ZRoutedRpc _registeredOn;
        private static float _nextTick;

        public static bool Active { get { return _ledger != null; } }

        /// <summary>Per-second work on the server, main thread. It owns the ledger's lifetime:
        /// leaving a game drops the ledger, and the next server tick loads it again.</summary>
        public static void Tick()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null)
            {
                // State is dropped only once ZNet is gone, i.e. the game was left. A client, or a
                // server whose RPC is not up yet, keeps it.
                if (ZNet.instance == null)
                {
                    _ledger = null;
                    _registeredOn = null;
                    Online.Clear();
                    LastPos.Clear();
                    Samples.Clear();
                }
                return;
            }
            // A new session brings a new ZRoutedRpc instance. Registering once per instance keeps
            // the handler live without registering it twice.
            if (!ReferenceEquals(_registeredOn, ZRoutedRpc.instance))
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<ZPackage>("ValheimMMO_RestedReport", RPC_Report);
            }
            // Loading happens after registration, so a report can arrive before the first Load.
            // RPC_Report does not touch the ledger.
            if (_ledger == null)
                Load();
            BedRestServer.Tick();

            // The presence pass below runs at most once per second. RPC registration, loading and
            // BedRestServer run on every call.
            if (Time.time < _nextTick)
                return;
            _nextTick = Time.time + 1f;

            // Presence check on its own: a peer that left without a clean disconnect is
            // logged out here, so the bank keeps the leaver's numbers.
            List<ZNetPeer> everyone = ZNet.instance.GetPeers();
            _present.Clear();
            foreach (ZNetPeer p in everyone)
                _present.Add(p.m_uid);
            // Vanished uids are collected first because Logout removes from Online, which is being
            // enumerated.
            _goneBuf.Clear();
            foreach (long uid in Online.Keys)
                if (!_present.Contains(uid))
                    _goneBuf.Add(uid);
            foreach (long uid in _goneBuf)
                Logout(uid);
            foreach (ZNetPeer peer in everyone)
            {
                if (!peer.IsReady())
                    continue;
                string name = CharacterServer.CharacterOf(peer.m_uid);
                if (name == null)
                    continue;   // character select — no body in the world yet
                // Refreshed every pass, so a character switched without a disconnect is tracked
                // under its new name.
                Online[peer.m_uid] = name;
                // A peer without a spawned character has no meaningful position.
                if (!peer.m_characterID.IsNone())
                    LastPos[peer.m_uid] = peer.GetRefPos();
            }
        }

        // ----- ledger: one entry per character, on disk as {name: entry}
        private static void Load()
        {
            string dir = Path.Combine(Path.Combine(Paths.ConfigPath, "ValheimMMO"), "characters");
            Directory.CreateDirectory(dir);
            _path = Path.Combine(dir, "rested.json");
            try
            {
                _ledger = AtomicFile.Load(_path, "RestedServer", s => JsonConvert.DeserializeObject<Dictionary<string, Entry>>(s))
                          ?? new Dictionary<string, Entry>();
                // The file is read with the default comparer, so it is copied into a
                // case-insensitive one to match how names are looked up. Two saved names that
                // differ only in case make this copy throw, and the catch below then starts an
                // empty ledger.
                _ledger = new Dictionary<string, Entry>(_ledger, StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Rested: could not read " + _path + ": " + e.Message);
                _ledger = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
            }
        }
        /// <summary>Settle the ledger to disk now.</summary>
        internal static void SaveLedger() { Save(); }
        /// <summary>
        /// Name transfer: the entry exported as a copy — the source character stays — or null when
        /// it has none. Loads the ledger first.
        /// </summary>
        public static Entry TransferExport(string name)
        {
            if (_ledger == null) Load();
            Entry e;
            // The JSON round trip returns a deep copy, so the caller's edits never reach the
            // ledger.
            return name != null && _ledger.TryGetValue(name, out e)
                ? JsonConvert.DeserializeObject<Entry>(JsonConvert.SerializeObject(e))
                : null;
        }
        /// <summary>Name transfer: replace the transferred identity's entry — null removes it — and
        /// save. Loads the ledger first.</summary>
        public static void TransferImport(string name, Entry entry)
        {
            if (_ledger == null) Load();
            // The ledger loads even when the name is rejected.
            if (string.IsNullOrEmpty(name)) return;
            if (entry == null) _ledger.Remove(name);
            else _ledger[name] = entry;
            Save();
        }
        private static void Save()
        {
            // Nothing is written before the first Load.
            if (_ledger == null || _path == null) return;
            // Only IOException is caught. A failed write is logged and the in-memory ledger is
            // kept.
            try { AtomicFile.WriteAllText(_path, JsonConvert.SerializeObject(_ledger, Formatting.Indented)); }
            catch (IOException e) { Plugin.Log.LogWarning("Rested: could not save: " + e.Message); }
        }
        public static Entry Get(string name, bool create = false)
        {
            // Returns null when the ledger is not loaded or the name is empty, even with create
            // set.
            if (_ledger == null || string.IsNullOrEmpty(name))
                return null;
            Entry e;
            if (!_ledger.TryGetValue(name, out e) && create)
                _ledger[name] = e = new Entry();
            return e;
        }

        // ----- claim from the client, re-checked here

        // Keyed by uid like Online/LastPos, and cleared between worlds in Tick.
        private static readonly Dictionary<long, Sample> Samples = new Dictionary<long, Sample>();
        private static void RPC_Report(long sender, ZPackage pkg)
        {
            string name = CharacterServer.CharacterOf(sender);
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            // Reports from peers with no selected character, or no longer known, are dropped.
            if (name == null || peer == null)
                return;
            // The read order must match the client's write order: bool, int, bool.
            bool rested = pkg.ReadBool();
            int comfort = pkg.ReadInt();
            bool shelter = pkg.ReadBool();
            // Only the latest checked report per uid is kept.
            Samples[sender] = Check(name, rested, comfort, shelter, peer.GetRefPos());
        }

        /// <summary>Whether the client's claim is believable right now. Rested and shelter are the
        /// wire values; the result records what each leg saw, with .Comfort the verified comfort
        /// (0 when refused) and .Where the word naming the outcome.</summary>
        public static Sample Check(string name, bool rested, int comfort, bool shelter, Vector3 pos)
        {
            Sample s = new Sample { Time = Time.time, Pos = pos, Claimed = comfort, Rested = rested, Shelter = shelter };
            // Taking the larger of the two keeps the cap at or above the minimum, so camp comfort
            // always clears it. With Min 4 and Max 3, the cap is 4.
            int islandCap = Mathf.Max(RestedXp.MinComfort?.Value ?? 4, RestedXp.MaxComfort?.Value ?? 15);
            // The camp check comes before the rested and roof checks, so inside a camp the
            // client's claim does not matter.
            s.Camp = Camps.IsInCamp(pos);   // the safe-zone inns always count, at the cap
            if (s.Camp)
            {
                s.Comfort = islandCap;
                s.Where = "camp inn";
                return s;
            }
            if (!rested || !shelter)
            {
                s.Where = rested ? "no roof" : "not rested";
                return s;
            }
            CharacterServer.Record rec = CharacterServer.ByName(name);
            s.Bed = rec != null && OwnBedNear(rec.PlayerId, pos, RestedXp.BedRange?.Value ?? 12f);
            if (!s.Bed)
            {
                s.Where = "no bed of theirs nearby";
                return s;
            }
            // Worked example: a claim of 20 with a cap of 15 and a server reading of 9 gives 9.
            // With no reading and an unverified cap of 6 it gives 6. A negative claim fails the
            // minimum check below.
            int comf = Mathf.Min(comfort, islandCap);
            // The server's own comfort reading around the position; -1 when no comfort
            // piece is in range.
            s.ServerComfort = ServerComfort(pos);
            // The claim still scales the stay but can never exceed what the server can see;
            // without a server reading it is held to the unverified cap.
            comf = s.ServerComfort >= 0 ? Mathf.Min(comf, s.ServerComfort) : Mathf.Min(comf, RestedXp.UnverifiedComfortCap?.Value ?? 6);
            // Below the minimum, Comfort stays 0, which means the claim is refused.
            if (comf < (RestedXp.MinComfort?.Value ?? 4))
            {
                s.Where = $"comfort {comf}";
                return s;
            }
            s.Comfort = comf;
            s.Where = "home";
            return s;
        }

        /// <summary>A bed the character put down, within range of pos — by the owner ZDO field,
        /// which survives logout because it is saved with the world.</summary>
        private static readonly List<ZDO> Found = new List<ZDO>();
        public static bool OwnBedNear(long playerId, Vector3 pos, float range)
        {
            if (playerId == 0 || ZDOMan.instance == null || ZNetScene.instance == null)
                return false;
            Found.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(pos), new SimulationDistance(1, 0, false), Found);
            foreach (ZDO zdo in Found)
            {
                // Ownership is read from the saved owner field, so a bed counts even while its
                // placer is offline.
                if (zdo == null || Vector3.Distance(zdo.GetPosition(), pos) > range || zdo.GetLong(ZDOVars.s_owner) != playerId)
                    continue;
                GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                if (prefab != null && prefab.GetComponent<Bed>() != null)
                    return true;
            }
            return false;
        }

        /// <summary>The comfort level the server computes for pos from the comfort pieces within
        /// StayRadius — -1 when there are none.</summary>
        private static readonly List<Piece> TempPieces = new List<Piece>();
        public static int ServerComfort(Vector3 pos)
        {
            TempPieces.Clear();
            Piece.GetAllComfortPiecesInRadius(pos, StayRadius, TempPieces);
            if (TempPieces.Count == 0)
                return -1;   // nothing counts here: no computed level at all
            float cover;
            bool _g;
            Cover.GetCoverForPoint(pos + Vector3.up, out cover, out _g);
            // Counted as sheltered only with enough cover and a roof overhead.
            bool groupOn = cover >= 0.8f && _g;
            return SE_Rested.CalculateComfortLevel(groupOn, pos);
        }

        /// <summary>The latest report for a character, if one of theirs is connected — for
        /// the in-game test glance.</summary>
        public static Sample LastSample(string name)
        {
            foreach (KeyValuePair<long, string> kv in Online)
            {
                Sample s;
                if (string.Equals(kv.Value, name, StringComparison.OrdinalIgnoreCase) && Samples.TryGetValue(kv.Key, out s))
                    return s;
            }
            return null;
        }

        // ----- detection: a stop in real play is a Logout (or disconnect)
        /// <summary>uid → character name for the connected peers.</summary>
        private static readonly Dictionary<long, string> Online = new Dictionary<long, string>();
        /// <summary>Last known world position of each connected character — the logout
        /// position when they leave.</summary>
        private static readonly Dictionary<long, Vector3> LastPos = new Dictionary<long, Vector3>();

        /// <summary>Presence set for the Tick above; rebuilt each pass.</summary>
        private static readonly HashSet<long> _present = new HashSet<long>();
        /// <summary>Uids vanished since the last pass, collected before logout so the dictionary
        /// is not mutated mid-enumeration.</summary>
        private static readonly List<long> _goneBuf = new List<long>();

        /// <summary>Fresh long enough that "the last report" means where they stopped.</summary>
        private const float SampleFresh = 45f;
        /// <summary>How far from the reported spot the logout position may be, and the radius
        /// searched for comfort pieces.</summary>
        private const float StayRadius = 10f;

        private static void Logout(long uid)
        {
            string name;
            if (!Online.TryGetValue(uid, out name))
                return;
            Online.Remove(uid);
            Sample s;
            // When either lookup misses, s stays null and logoutPos stays Vector3.zero. A missing
            // report then counts as "no report".
            Samples.TryGetValue(uid, out s);
            Vector3 logoutPos;
            LastPos.TryGetValue(uid, out logoutPos);
            // These are removed only after both values have been read.
            Samples.Remove(uid);
            LastPos.Remove(uid);

            Entry e = Get(name, true);
            // Banked only when the last report is fresh, comfortable, and taken near where
            // this character actually logged out.
            bool good = s != null && s.Comfort > 0
                        && Time.time - s.Time <= SampleFresh
                        && Vector3.Distance(s.Pos, logoutPos) <= StayRadius;
            // This is a wall-clock UTC timestamp, not Time.time, so time away survives a server
            // restart.
            e.LogoutUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            e.Comfort = good ? s.Comfort : 0;
            // Where: why they did or did not bank — sent with the next login's bank message.
            e.Where = good ? s.Where : s == null ? "no report" : s.Comfort <= 0 ? s.Where : "moved or report too old";
            Save();
            Plugin.Log.LogInfo($"Rested: {name} logged out ({e.Where}{(good ? ", comfort " + e.Comfort : "")})");
        }

        // ----- on select: bank the time away, at the logout's comfort
        public static void OnSelect(long peer, string name, SaveSummary data)
        {
            // Before the ledger is loaded nothing is banked, and the client gets no bank message.
            if (_ledger == null)
                return;

            Entry e = Get(name, true);
            // A select with no saved logout then reports 0 earned rather than the previous
            // session's amount.
            e.LastEarned = 0;
            double away = 0;
            // Kept before the reset below so the client message and the log report the comfort
            // that was banked.
            int comfort = e.Comfort;
            // No saved logout means no basis for a bank this session.
            if (e.LogoutUnix > 0)
            {
                // Wall-clock seconds turned into hours, e.g. 7200 s gives 2.0 h. A clock that
                // moved backwards counts as 0 rather than as negative time.
                away = Math.Max(0, DateTimeOffset.UtcNow.ToUnixTimeSeconds() - e.LogoutUnix) / 3600.0;
                long before = e.Bank;
                e.Bank = RestedXp.AfterOffline(e.Bank, away, e.Comfort, data != null ? data.Level : 1,
                    Saga.RestedCapFactor(CharacterServer.ByName(name)?.Account));
                e.LastEarned = e.Bank - before;
            }
            // Clearing these means a second select without a logout in between banks nothing.
            e.LogoutUnix = 0;
            e.Comfort = 0;
            Save();

            // The character is set here at once, so a disconnect right after select still logs out
            // through Tick.
            Online[peer] = name;
            ZPackage pkg = new ZPackage();
            // The client must read these in this order: long, long, double, int, string.
            pkg.Write(e.Bank);
            pkg.Write(e.LastEarned);
            pkg.Write(away);
            pkg.Write(comfort);
            pkg.Write(e.Where ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, "ValheimMMO_RestedBank", pkg);
            if (e.LastEarned > 0)
                Plugin.Log.LogInfo($"Rested: {name} banked {e.LastEarned} XP ({away:0.#} h at comfort {comfort}); bank {e.Bank}");
        }

        public static long Allowance(string name) { Entry e = Get(name); return e != null ? e.Bank : 0; }

        /// <summary>A good save just happened: whatever rose beyond the earned gains came out of
        /// the bank. Quest rewards credited between the two saves are not counted as gains, and
        /// the drain is capped at half the remaining gains.</summary>
        public static void OnGoodSave(string name, SaveSummary before, SaveSummary now)
        {
            Entry e = Get(name);
            if (e == null || e.Bank <= 0 || before == null || now == null)
                return;
            int creditedQuests;
            long questTotal;
            long questCredit;
            AntiCheat.QuestCredit(before, now, out creditedQuests, out questTotal, out questCredit, 0L, name);
            // Lifetime XP gained between the saves, less quest credit. For example, totals 1000 →
            // 1600 with 200 quest credit give gained 400 and cap 200. With bank 500 and
            // now.RestedXp 450, the bank becomes min(450, 300) = 300.
            long gained = TotalXp(now.Level, now.Xp) - TotalXp(before.Level, before.Xp) - questCredit;
            // A loss between saves, such as a death penalty, gives a cap of 0, so nothing is
            // drained by gains.
            long cap = Math.Max(0, gained / 2);
            // Since cap is never negative, the result never exceeds the current bank, so a save
            // can only drain it. The client's remaining rested XP can lower it further, and it
            // never goes below 0.
            long after = Math.Max(0, Math.Min(now.RestedXp, e.Bank - cap));
            if (after == e.Bank)
                return;
            Plugin.Log.LogInfo($"Rested: {name} spent {e.Bank - after} banked XP (gained {gained}); bank {after}");
            e.Bank = after;
            Save();
        }

        /// <summary>Total lifetime XP from a (level, xp-within-level) pair — levels are contiguous
        /// from 1, so the sum of the bases is exact.</summary>
        public static long TotalXp(int level, long xp)
        {
            long total = xp;
            // Levels are clamped to 1..60. For level 3 with 50 xp, the total is XpToNext(1) +
            // XpToNext(2) + 50.
            for (int l = 1; l < Mathf.Clamp(level, 1, 60); l++)
                total += XpSystem.XpToNext(l);
            return total;
        }

        /// <summary>Shutdown is the one event that always has players online: save their
        /// absence.</summary>
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        [HarmonyPrefix]
        private static void ZNet_Shutdown()
        {
            if (_ledger == null)
                return;
            // The keys are copied because Logout removes from Online as it goes.
            foreach (long uid in Online.Keys.ToList())
                Logout(uid);
        }

        // ----- test hooks: move the ledger clock
        /// <summary>Backdate a character's last logout by hours. False when there is no logout
        /// to shift.</summary>
        public static bool TestShift(string name, double hours)
        {
            Entry e = Get(name);
            if (e == null || e.LogoutUnix == 0)
                return false;
            // The cast truncates to whole seconds. Positive hours move the logout earlier, so more
            // time away is banked.
            e.LogoutUnix -= (long)(hours * 3600);
            Save();
            return true;
        }

        /// <summary>Test fixture: set the bank, the stored comfort, the logout age (negative clears it),
        /// and/or the saved logout Where word.</summary>
        public static void TestSet(string name, long? bank, int? comfort, double? logoutHoursAgo,
                                     string where)
        {
            Entry e = Get(name, true);
            // The bank is kept non-negative. Comfort is stored as given.
            if (bank.HasValue) e.Bank = Math.Max(0, bank.Value);
            if (comfort.HasValue) e.Comfort = comfort.Value;
            if (where != null) e.Where = where;
            if (logoutHoursAgo.HasValue)
                e.LogoutUnix = logoutHoursAgo.Value < 0
                    ? 0 : DateTimeOffset.UtcNow.ToUnixTimeSeconds() - (long)(logoutHoursAgo.Value * 3600);
            Save();
        }

        /// <summary>One character's ledger entry.</summary>
        public class Entry
        {
            public long Bank;
            public long LogoutUnix;
            public int Comfort;
            public long LastEarned;
            public string Where = "";
        }

        /// <summary>One checked report from a client.</summary>
        public class Sample
        {
            public float Time;
            public Vector3 Pos;
            public int Comfort;
            public int Claimed;
            public bool Rested;
            public bool Shelter;
            public bool Bed;
            public bool Camp;
            /// <summary>
            /// -1 means not measured: the check stopped before this leg, or no comfort piece was in
            /// range.
            /// </summary>
            public int ServerComfort = -1;
            public string Where = "";
        }
    }
}
