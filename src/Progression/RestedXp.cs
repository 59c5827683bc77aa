/*
 * Keeps a per-character bank of rested XP in the player's custom data, fills it for time spent
 * offline at a qualifying spot, and drains it when kills claim their doubled XP through TakeBonus.
 * Here decides whether the current spot counts (a camp inn, or a sheltered, rested home with an
 * owned bed and enough comfort) and what comfort is counted. With the character server active,
 * Tick and the logout hook send the spot's state to the server, and RPC_Bank receives the bank it
 * worked out, held as pending until a local player exists. Otherwise the Save hook writes a
 * timestamped logout record that the first spawn of the next session turns into banked XP through
 * AfterOffline. Tick also keeps a status icon in step with the bank.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Core;

namespace ValheimMMO.Progression
{
    /// Rested XP: logging out in a home with real comfort (or in a camp inn) banks XP while offline; every kill
    /// while the bank holds XP gets double XP, paid out of the bank.
    ///   home : rested, under a roof, a bed of yours within BedRange, comfort >= MinComfort
    ///   camp : a camp inn counts as MaxComfort
    /// With the character server active, the client reports where the player is and the server banks at login;
    /// otherwise the client stores its logout spot and banks itself on the next spawn.
    [HarmonyPatch]
    public static class RestedXp
    {
        /// <summary>
        /// The bank is stored under this key in Player.m_customData as an invariant-culture integer
        /// string; Bank and SetBank are the only readers and writers here.
        /// </summary>
        public const string KeyBank = "ValheimMMO.Rested";
        /// <summary>
        /// Holds "unixSeconds|countedComfort|where", written on each local save and consumed once
        /// by Player_OnSpawned.
        /// </summary>
        private const string KeyLocalLogout = "ValheimMMO.RestedLogout";
        /// <summary>
        /// Client-to-server RPC carrying rested, comfort and shelter, in that order.
        /// </summary>
        public const string ReportRpc = "ValheimMMO_RestedReport";
        /// <summary>
        /// Server-to-client RPC; its payload is read in RPC_Bank in a fixed order.
        /// </summary>
        public const string BankRpc = "ValheimMMO_RestedBank";

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<int> MinComfort;
        internal static ConfigEntry<int> MaxComfort;
        internal static ConfigEntry<int> UnverifiedComfortCap;
        internal static ConfigEntry<int> BedComfortBonus;
        internal static ConfigEntry<float> PercentPer8Hours;
        internal static ConfigEntry<float> MaxLevels;          // most rested XP, in levels of the level at login
        internal static ConfigEntry<float> BedRange;
        internal static ConfigEntry<float> BedMinSeconds;
        internal static ConfigEntry<float> BedPercentPerMinute;
        /// <summary>
        /// The ZRoutedRpc instance the bank handler was registered on, so Tick registers again only
        /// when a new instance appears.
        /// </summary>
        private static ZRoutedRpc _rpcOn;
        private static float _nextReport;
        /// <summary>
        /// Set when a bank arrives before a local player exists; Tick applies it once the player
        /// spawns.
        /// </summary>
        private static bool _pending;
        private static long _pendingBank;     // the server's banked value - the server decides
        private static long _pendingEarned;   // what this login earned
        private static double _pendingHours;
        private static int _pendingComfort;
        private static float _lastSent;
        private static float _nextIcon;
        /// <summary>
        /// Compared by reference with Game.instance, so a new Game object lets the next first spawn
        /// read the record again.
        /// </summary>
        private static Game _spawnedIn;       // the session whose first spawn already read the logout record
        private const string IconName = "ValheimMMO_restedxp";
        public static void Bind(ConfigFile cfg)
        {
            Enabled = ServerConfig.Bind(cfg, "Rested", "Enabled", true, "Rested XP: resting in a home or a camp inn while offline doubles kill XP for a while");
            MinComfort = ServerConfig.Bind(cfg, "Rested", "MinComfort", 4, "Comfort a home needs (shelter, fire and a bed make 4) to bank rested XP");
            MaxComfort = ServerConfig.Bind(cfg, "Rested", "MaxComfort", 15, "Comfort above this doesn't bank faster; a camp inn counts as this much");
            PercentPer8Hours = ServerConfig.Bind(cfg, "Rested", "PercentPer8Hours", 0.5f, "% of a level banked per 8 hours offline for every comfort point from MinComfort up (0.5: a camp inn banks 6% of a level per 8 hours, about the rate of a good inn)");
            MaxLevels = ServerConfig.Bind(cfg, "Rested", "MaxLevels", 1.5f, "Most rested XP a character can bank, in levels (of the level at login)");
            BedRange = ServerConfig.Bind(cfg, "Rested", "BedRange", 12f, "A bed of yours must be this close (m) for a home to count");
            UnverifiedComfortCap = ServerConfig.Bind(cfg, "Rested", "UnverifiedComfortCap", 6, "Server: the most comfort it believes when it can't see the comfort pieces itself");
            BedMinSeconds = ServerConfig.Bind(cfg, "Rested", "BedMinSeconds", 20f, "Lying in your own bed at night for this many seconds gives Well rested (beds never skip the night)");
            BedComfortBonus = ServerConfig.Bind(cfg, "Rested", "BedComfortBonus", 2, "Well rested: comfort added to the Rested buff while you lie in bed (60 s longer per point)");
            BedPercentPerMinute = ServerConfig.Bind(cfg, "Rested", "BedPercentPerMinute", 0.5f, "Well rested: % of a level of rested XP per minute lying in bed at night (the inn banks 0.75% per hour offline; the usual cap applies)");
        }

        /// <summary>
        /// Counts as enabled before Bind has run, so the helpers work with defaults.
        /// </summary>
        public static bool On => Enabled == null || Enabled.Value;

        private static int Min => MinComfort?.Value ?? 4;
        /// <summary>
        /// Max never drops below Min, so for any comfort at or above Min the factor in
        /// FractionPer8Hours is at least 1.
        /// </summary>
        private static int Max => Mathf.Max(Min, MaxComfort?.Value ?? 15);

        /// <summary>Rested XP currently banked on this character.</summary>
        public static long Bank(Player p)
        {
            // A missing, unparsable or negative entry reads as 0.
            if (p == null || !p.m_customData.TryGetValue(KeyBank, out var v)
                || !long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out long xp)) return 0;
            return Math.Max(0L, xp);
        }
        /// Sets the banked rested XP; nothing left removes the entry.
        public static void SetBank(Player p, long xp)
        {
            if (p == null) return;
            // Zero or a negative amount removes the key rather than storing it, so an empty bank
            // leaves no entry behind.
            if (xp <= 0) { p.m_customData.Remove(KeyBank); return; }
            p.m_customData[KeyBank] = xp.ToString(CultureInfo.InvariantCulture);
        }
        /// Removes rested XP from the bank (an effect paying on the next kill); returns what was removed.
        public static long TakeBonus(Player p, long amount)
        {
            if (!On || p == null || amount <= 0) return 0;
            // Pays at most what is banked. Example: bank 300, amount 500 gives left 300, the key
            // is removed, the message shows for the local player and 300 is returned.
            long bank = Bank(p);
            if (bank <= 0) return 0;
            long left = Math.Min(amount, bank);
            SetBank(p, bank - left);
            if (bank - left <= 0 && p == Player.m_localPlayer)
                p.Message(MessageHud.MessageType.TopLeft, "<color=#9fc6ff>You feel normal: your rested XP is spent</color>", 0, null);
            return left;
        }
        /// Fraction of a level banked per 8 hours offline at a comfort level.
        public static float FractionPer8Hours(int comfort) => comfort < Min
            ? 0f : (PercentPer8Hours?.Value ?? 0.5f) / 100f * (Mathf.Min(comfort, Max) - Min + 1);

        /// Most rested XP a character can bank: MaxLevels of the level at login, times a cap booster.
        public static long Cap(int level, float perk = 1f) => level < 60
            ? (long)Math.Round((double)((MaxLevels?.Value ?? 1.5f) * perk * XpSystem.XpToNextRaw(level)))
            : 0L;
        /// <summary>XP earned over hours away sitting in a house at a comfort level (not yet capped).</summary>
        public static long Earned(double hours, int comfort, int level)
            => On && hours > 0 && level < 60
                ? (long)Math.Round(FractionPer8Hours(comfort) * hours / 8d * XpSystem.XpToNextRaw(level))
                : 0L;
        /// <summary>The bank after being offline: adds what was earned while away, capped at what's earnable at this level.
        /// A bank already at or above the cap is left as it is.</summary>
        public static long AfterOffline(long bank, double hours, int comfort, int level, float capPerk = 1f)
        {
            // Example: cap 1500, bank 1450, earned 120 gives min(1500, 1570) = 1500; a bank of
            // 1600 stays 1600 because the early return never lowers it.
            long cap = Cap(level, capPerk);
            if (bank >= cap) return bank;
            return Math.Min(cap, bank + Earned(hours, comfort, level));
        }

        /// <summary>Home counts (owned bed nearby, sheltered, comfort) or a camp inn; or nothing.</summary>
        public class Spot { public bool Rested, Shelter, OwnBed, Camp; public int Comfort, Counted; public string Where = ""; }
        /// <summary>
        /// Shared scratch list reused by OwnBedNear; it is cleared before each search so pieces
        /// from an earlier call don't linger.
        /// </summary>
        private static readonly List<Piece> TempPieces = new List<Piece>();

        /// <summary>
        /// Builds a Spot from live player state. Only the first failing condition is reported in
        /// Where, and Counted stays 0 unless the spot is a camp inn or a full home.
        /// </summary>
        public static Spot Here(Player p)
        {
            var s = new Spot();
            if (p == null) return s;
            s.Rested = p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectRested);
            s.Shelter = p.InShelter();
            s.Comfort = p.GetComfortLevel();
            s.Camp = ValheimMMO.World.Camps.IsInCamp(p.transform.position);
            s.OwnBed = OwnBedNear(p);
            // A camp inn wins outright: it counts as Max comfort without needing rest, a roof or
            // an owned bed.
            if (s.Camp)
            { s.Counted = Max; s.Where = "camp inn"; }
            else if (!s.Rested) s.Where = "not rested (sit by a fire under a roof)";
            else if (!s.Shelter) s.Where = "no roof";
            else if (!s.OwnBed) s.Where = "no bed of yours nearby";
            else if (s.Comfort < Min) s.Where = $"comfort {s.Comfort} (needs {Min})";
            else { s.Counted = Mathf.Min(s.Comfort, Max); s.Where = "home"; }
            return s;
        }

        private static bool OwnBedNear(Player p)
        {
            // Without a player profile ID no bed can match, since the ID is what bed ownership is
            // compared against.
            var id = Game.instance?.GetPlayerProfile()?.GetPlayerID() ?? 0L;
            if (id == 0) return false;
            TempPieces.Clear();
            Piece.GetAllPiecesInRadius(p.transform.position, BedRange?.Value ?? 12f, TempPieces);
            foreach (var piece in TempPieces)
            {
                var bed = piece != null ? piece.GetComponent<Bed>() : null;
                var nv = bed != null ? bed.GetComponent<ZNetView>() : null;
                // A bed counts only when its network object is valid and its stored owner equals
                // this player's ID; pieces without a Bed component are skipped.
                if (nv != null && nv.IsValid() && nv.GetZDO().GetLong(ZDOVars.s_owner, 0L) == id) return true;
            }
            return false;
        }
        private static bool ServerDecides => ValheimMMO.Server.CharacterClient.Active;

        /// <summary>What the client last reported, so unchanged states aren't spammed.</summary>
        public static string LastReport => _lastReport;
        /// <summary>Reads live game state; call every frame while playing.</summary>
        public static void Tick()
        {
            // A new ZRoutedRpc instance means a new connection, so the bank handler is registered
            // on it exactly once.
            if (ZRoutedRpc.instance != null && _rpcOn != ZRoutedRpc.instance)
            {
                _rpcOn = ZRoutedRpc.instance;
                _rpcOn.Register<ZPackage>(BankRpc, RPC_Bank);
            }
            BedRest.Tick();
            var p = Player.m_localPlayer;
            if (p == null) return;
            // Delivers a bank that came in over RPC before the player had spawned.
            if (_pending) ApplyPending(p);
            // The icon is refreshed about once a second rather than every frame.
            if (Time.time >= _nextIcon)
            {
                _nextIcon = Time.time + 1f;
                UpdateIcon(p);
            }
            // Reports are only sent to a deciding server, and the state is checked at most every 5
            // seconds.
            if (!ServerDecides || Time.time < _nextReport) return;
            _nextReport = Time.time + 5f;
            var s = Here(p);
            // An unchanged rested/comfort/shelter state is resent only after 15 seconds have
            // passed since the last send, so with the 5-second check it goes out roughly every 15
            // to 20 seconds.
            if ($"{s.Rested}|{s.Comfort}|{s.Shelter}" == _lastReport && Time.time < _lastSent + 15f) return;
            Report(s);
        }

        /// <summary>The icon follows the bank, not the game's own "Rested" status effect.</summary>
        private static void UpdateIcon(Player p)
        {
            // The effect is found by the stable hash of its name, so an existing icon is updated
            // in place instead of a second one being added.
            int h = IconName.GetStableHashCode();
            long bank = On ? Bank(p) : 0L;
            var existing = p.GetSEMan().GetStatusEffect(h);
            // An empty bank, or the feature switched off, removes the icon.
            if (bank <= 0) { if (existing != null) p.GetSEMan().RemoveStatusEffect(h, true); return; }
            string tip = $"Kills give double XP for the next {bank:N0} XP";
            if (existing != null) { existing.m_tooltip = tip; return; }
            var se = ScriptableObject.CreateInstance<StatusEffect>();
            se.name = IconName;
            se.m_name = "Rested XP";
            se.m_tooltip = tip;
            se.m_ttl = 0f;
            // Borrows the game's Rested icon; if ObjectDB or that effect is absent, the icon is
            // left null.
            se.m_icon = ObjectDB.instance?.GetStatusEffect(SEMan.s_statusEffectRested)?.m_icon;
            p.GetSEMan().AddStatusEffect(se, true);
        }
        private static string _lastReport = "";
        private static string _pendingWhere = "";
        public static string LastLoginNote { get; private set; } = "";
        /// <summary>
        /// The optional arguments override what is sent, but the dedupe key in _lastReport is built
        /// from the spot itself.
        /// </summary>
        public static void Report(Spot s, bool? rested = null, int? comfort = null, bool? shelter = null)
        {
            if (ZRoutedRpc.instance == null || !ServerDecides || s == null) return;
            var pkg = new ZPackage();
            pkg.Write(rested ?? s.Rested);
            pkg.Write(comfort ?? s.Comfort);
            pkg.Write(shelter ?? s.Shelter);
            ZRoutedRpc.instance.InvokeRoutedRPC(ReportRpc, pkg);
            _lastReport = $"{s.Rested}|{s.Comfort}|{s.Shelter}";
            _lastSent = Time.time;
        }
        private static void RPC_Bank(long sender, ZPackage pkg)
        {
            var server = ZNet.instance?.GetServerPeer();
            // Only a packet sent by the server peer is accepted; anything from another sender is
            // dropped.
            if (server == null || sender != server.m_uid) return;
            // Fields are read in the order the server wrote them: bank, earned, hours, comfort,
            // where.
            _pendingBank = pkg.ReadLong();
            _pendingEarned = pkg.ReadLong();
            _pendingHours = pkg.ReadDouble();
            _pendingComfort = pkg.ReadInt();
            _pendingWhere = pkg.ReadString();
            _pending = true;
            if (Player.m_localPlayer != null) ApplyPending(Player.m_localPlayer);
        }
        private static void ApplyPending(Player p)
        {
            // The flag is cleared first so Tick doesn't apply the same bank a second time.
            _pending = false;
            SetBank(p, _pendingBank);
            AnnounceLogin(p, _pendingEarned, _pendingHours, _pendingComfort, _pendingWhere);
        }
        private static void AnnounceLogin(Player p, long earned, double hours, int comfort, string where)
        {
            // Reads the bank after it was set, so the message shows the new total. The note is
            // empty when nothing was earned and the bank is empty, and then no message is shown.
            long bank = Bank(p);
            LastLoginNote = earned > 0 ? $"You rested {hours:0.#} h at {where} (comfort {comfort}) and banked {earned:N0} rested XP: kills give double XP for the next {bank:N0} XP"
                : bank > 0 ? $"Rested: kills give double XP for the next {bank:N0} XP"
                : "";
            if (LastLoginNote.Length > 0)
                p.Message(MessageHud.MessageType.TopLeft, "<color=#9fc6ff>" + LastLoginNote + "</color>", 0, null);
        }

        private static float _descAt = -10f;
        private static string _desc;
        /// <summary>
        /// Caches the text for one second because Here searches the pieces nearby; the first call
        /// always computes, since _desc starts null.
        /// </summary>
        public static string Describe(Player p)
        {
            // 1 Hz at the most: Here() looks through the pieces nearby.
            if (_desc != null && Time.time - _descAt < 1f) return _desc;
            _descAt = Time.time;
            return _desc = DescribeNow(p);
        }
        private static string DescribeNow(Player p)
        {
            var xpNext = XpSystem.XpToNext(ProgressionData.Get(p).Level);
            long bank = Bank(p);
            var s = Here(p);
            string rate = s.Counted > 0
                ? $"Here ({s.Where}, comfort {s.Counted}): logging out banks {FractionPer8Hours(s.Counted) * 100f:0.#}% of a level per 8 hours, up to {MaxLevels?.Value ?? 1.5f:0.#} levels."
                : $"Logging out here banks nothing ({s.Where}). Rest in a home (comfort {Min}+, a roof, your bed within {BedRange?.Value ?? 12f:0} m) or in a camp inn.";
            // Example: bank 1500 with 1000 XP to the next level shows 1.5 levels; when XP to next
            // is 0 it shows 0 instead of dividing.
            return (bank > 0
                ? $"Rested\nKills give double XP for the next {bank:N0} XP ({(xpNext > 0 ? (float)bank / xpNext : 0f):0.##} levels). Quest XP is not doubled."
                : "Not rested\nKills give normal XP.") + "\n" + rate;
        }

        [HarmonyPatch(typeof(Player), "Save")]
        [HarmonyPrefix]
        private static void Player_Save(Player __instance)
        {
            // Only the local player's save writes the record, and only when the client banks for
            // itself; every save overwrites it, so the last save before quitting is the one read.
            if (__instance != Player.m_localPlayer || ServerDecides || !On) return;
            var s = Here(__instance);
            __instance.m_customData[KeyLocalLogout] =
                $"{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}|{s.Counted}|{s.Where}";
        }
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        [HarmonyPostfix]
        private static void Player_OnSpawned(Player __instance)
        {
            // Later spawns in the same Game session return here, so a respawn can't bank again.
            if (__instance != Player.m_localPlayer || ServerDecides || Game.instance == _spawnedIn) return;
            // Only the first spawn of a session reads the record; later respawns find autosaves.
            _spawnedIn = Game.instance;
            if (!__instance.m_customData.TryGetValue(KeyLocalLogout, out string away)) return;
            // The record is removed before parsing, so a malformed or too-short record is dropped
            // rather than retried.
            __instance.m_customData.Remove(KeyLocalLogout);
            var parts = away.Split('|');
            if (parts.Length < 2 || !long.TryParse(parts[0], out long leftAt)
                || !int.TryParse(parts[1], out int comfort) || comfort <= 0) return;
            // Example: a record written 7200 seconds ago gives 2 hours; under 0.05 hours (3
            // minutes) nothing is banked.
            double hours = (DateTimeOffset.UtcNow.ToUnixTimeSeconds() - leftAt) / 3600d;
            if (hours < 0.05) return;
            int level = ProgressionData.Get(__instance).Level;
            long before = Bank(__instance);
            long after = AfterOffline(before, hours, comfort, level, Saga.RestedCapFactor(__instance));
            SetBank(__instance, after);
            // Announces after minus before, so a capped bank reports only what was actually added.
            AnnounceLogin(__instance, after - before, hours, comfort, parts.Length > 2 ? parts[2] : "home");
        }
        [HarmonyPatch(typeof(Game), "Logout")]
        [HarmonyPrefix]
        private static void Game_Logout()
        {
            var p = Player.m_localPlayer;
            // Sends a final report before the logout, so the server has the spot the player left
            // from.
            if (p != null && ServerDecides) Report(Here(p));
        }
        /// <summary>
        /// Applies a bank and its login message directly, the same way the RPC path does, without
        /// going through the server.
        /// </summary>
        public static void TestApplyBank(Player p, long bank, long earned, double hours, int comfort, string where)
        {
            SetBank(p, bank);
            AnnounceLogin(p, earned, hours, comfort, where);
        }
    }
}
