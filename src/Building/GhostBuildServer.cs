using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimMMO.Server;

namespace ValheimMMO.Building
{
    // The host remembers every plan, because a client can never be believed about one: a ghost is left by
    // asking, so a forged one must be unable to be made, unable to spend a player's materials, and unable to
    // be built or taken down for somebody else. Identity is a stable id, the rest is numbers in the ZDO.
    public static class GhostBuildServer
    {
        /// <summary>
        /// Counts ghosts the server has registered, not every ghost ZDO in the world.
        /// </summary>
        public static int Count => Registry.Count;

        // What each one is for and who left it. Whether it is real is a question for Genuine(), so a ghost
        // the server has never seen is not trusted just because it has the right prefab hash.
        private class Entry
        {
            public long By;
            public string Account;
        }
        private static readonly Dictionary<ZDOID, Entry> Registry = new Dictionary<ZDOID, Entry>();

        // Who has left how many plans, so one AFK session can't fill the server with them. Counted by
        // account, not body, so a handful of fresh characters does not turn the cap off.
        private static readonly Dictionary<string, int> PerAccount = new Dictionary<string, int>(StringComparer.Ordinal);
        private static readonly Dictionary<long, string> AccountOfPlayer = new Dictionary<long, string>();

        // Ghosts whose materials are being taken right now. This is what stops a second confirm spending
        // again while the first is still on its way.
        private static readonly Dictionary<ZDOID, float> Building = new Dictionary<ZDOID, float>();

        // How many requests each peer has in hand, and when it last asked.
        private static readonly Dictionary<long, float> Budget = new Dictionary<long, float>();
        private static readonly Dictionary<long, float> BudgetAt = new Dictionary<long, float>();
        private static readonly List<ZDO> Found = new List<ZDO>();

        // What the server has been asked to do, newest last, at most 60 lines.
        public static readonly List<string> Log = new List<string>();

        private static readonly Dictionary<long, float> ClearedAt = new Dictionary<long, float>();

        private static void Note(string line)
        {
            Log.Add($"{DateTime.UtcNow:HH:mm:ss} {line}");
            // The oldest line is dropped, so the log keeps the 60 newest.
            if (Log.Count > 60) Log.RemoveAt(0);
        }

        private static bool _scanned;
        private static ValheimMMO.Server.ZdoSet _ghosts;

        private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        // ---- integrity ----

        // The secret is this world's, and it lives in the server's config folder, so a client has nothing
        // to forge a receipt with and the same world keeps its records across restarts. Made on first use.
        private static string SecretPath => System.IO.Path.Combine(
            System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "ValheimMMO"), "ghost_build_secret.txt");

        private static byte[] _secret;
        private static byte[] Secret
        {
            get
            {
                if (_secret != null) return _secret;
                try
                {
                    if (System.IO.File.Exists(SecretPath))
                        _secret = Convert.FromBase64String(System.IO.File.ReadAllText(SecretPath).Trim());
                }
                catch (Exception e) { Plugin.Log.LogWarning($"Ghost building: could not read {SecretPath} ({e.Message}); a new one is made"); }
                // A missing, unreadable or shorter-than-16-byte secret is replaced with 32 fresh
                // random bytes and saved. Every ghost signed with the old one then fails Genuine()
                // and is taken out at the next scan.
                if (_secret == null || _secret.Length < 16)
                {
                    _secret = new byte[32];
                    using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create()) rng.GetBytes(_secret);
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(SecretPath));
                    System.IO.File.WriteAllText(SecretPath, Convert.ToBase64String(_secret));
                }
                return _secret;
            }
        }

        private static string Mac(string text)
        {
            using (var h = new System.Security.Cryptography.HMACSHA256(Secret))
            {
                var b = h.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text));
                var sb = new System.Text.StringBuilder(32);
                // Only the first 16 of the 32 HMAC bytes are kept, as two hex digits each, so
                // every signature is 32 characters long.
                for (int i = 0; i < 16; i++) sb.Append(b[i].ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Two decimals in the invariant culture, so a ZDO signs to the same text on any machine
        /// locale, and float drift that stays inside one hundredth does not break it: 12.3456 and
        /// 12.3471 both give "12.35".
        /// </summary>
        private static string F(float v) => v.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);

        private static string Signature(ZDO z)
        {
            var p = z.GetPosition(); var r = z.GetRotation();
            var bp = z.GetString("mmo_ghost_bp", "");
            return Mac($"ghost|{z.GetInt("mmo_ghost_piece", 0)}|{z.GetLong("mmo_ghost_by", 0)}" +
                       $"|{F(p.x)}|{F(p.y)}|{F(p.z)}|{F(r.x)}|{F(r.y)}|{F(r.z)}|{F(r.w)}" +
                       (string.IsNullOrEmpty(bp) ? "" : "|bp:" + bp));  // a hull's blueprint is part of it, or one could be pinned on a standard plan
        }

        public static bool Genuine(ZDO z) =>
            z != null && z.IsValid() && GhostBuild.IsGhost(z) && z.GetString("mmo_ghost_sig", "") == Signature(z);

        private static List<long> AccountIds(long peer)
        {
            var ids = new List<long>();
            long pid = PlayerIdOf(peer);
            if (pid != 0) ids.Add(pid);
            // Other characters are added only when the character server is active.
            var account = CharacterServer.Active ? CharacterServer.ByPlayerId(pid)?.Account : null;
            if (!string.IsNullOrEmpty(account))
                foreach (var r in CharacterServer.All)
                    if (r != null && r.Account == account && r.PlayerId != 0 && !ids.Contains(r.PlayerId)) ids.Add(r.PlayerId);
            return ids;
        }

        // The character speaking on a peer now: the host's own profile, the territory code's answer when
        // characters are managed, otherwise Valheim's own identity from the character's ZDO.
        internal static long PlayerIdOf(long peer)
        {
            // On a listen host the host's own peer speaks for the local profile. 0 means no
            // character is known.
            if (peer == ZNet.GetUID() && !ZNet.instance.IsDedicated()) return Game.instance?.GetPlayerProfile()?.GetPlayerID() ?? 0L;
            if (CharacterServer.Active) return ValheimMMO.Territory.TerritoryServer.PlayerIdOfPeer(peer);
            var p = ZNet.instance.GetPeer(peer);
            var z = p != null && !p.m_characterID.IsNone() ? ZDOMan.instance.GetZDO(p.m_characterID) : null;
            return z?.GetLong(ZDOVars.s_playerID, 0L) ?? 0L;
        }

        // One account however many characters it has, or null. This is what lets someone cancel a plan one
        // of their own logout bodies left.
        internal static string AccountOfPeer(long peer)
        {
            if (CharacterServer.Active)
            {
                var acct = CharacterServer.ByPlayerId(PlayerIdOf(peer))?.Account;
                if (!string.IsNullOrEmpty(acct)) return acct;
            }
            var pid = PlayerIdOf(peer);
            // The "pid:" prefix keeps fallback keys apart from account names in PerAccount. 0
            // means no known character, so the result is null.
            return pid == 0 ? null : "pid:" + pid;
        }

        private static string AccountOfCreator(long by)
        {
            if (by == 0) return null;
            // Only real account names are cached. The "pid:" fallback is worked out again each
            // time, so it can become an account name once the character server knows the player.
            if (AccountOfPlayer.TryGetValue(by, out var cached)) return cached;
            var acct = CharacterServer.Active ? CharacterServer.ByPlayerId(by)?.Account : null;
            if (!string.IsNullOrEmpty(acct)) { AccountOfPlayer[by] = acct; return acct; }
            return "pid:" + by;
        }

        internal static string NameOf(long peer) =>
            CharacterServer.CharacterOf(peer) ?? ZNet.instance.GetPeer(peer)?.m_playerName
                ?? (peer == ZNet.GetUID() ? Game.instance?.GetPlayerProfile()?.GetName() : null);

        // May this peer build here? Only inside a ward, and only with the Build right there.
        internal static bool BuildsHere(long peer, Vector3 at) =>
            ValheimMMO.Territory.Access.WardAt(at) && ValheimMMO.Territory.TerritoryServer.AllowedFor(peer, at, ValheimMMO.Territory.WardPerm.Build);

        // May this peer act on this ghost? Anyone who may build where it stands, the player who left it, or
        // the account that put it there.
        private static bool Owns(long peer, ZDO ghost)
        {
            long by = ghost.GetLong("mmo_ghost_by", 0L);
            // A ghost with no creator can be acted on by nobody, not even someone with the Build
            // right there.
            if (by == 0) return false;
            if (BuildsHere(peer, ghost.GetPosition())) return true;
            long pid = PlayerIdOf(peer);
            if (pid != 0 && pid == by) return true;
            var account = AccountOfPeer(peer);
            return account != null && account == AccountOfCreator(by);
        }

        // ---- the server's ledger ----

        public static void Tick()
        {
            // Once ZNet is gone every ledger is dropped, so the next session starts empty and
            // scans again.
            if (!IsServer || ZDOMan.instance == null) { if (ZNet.instance == null) Reset(); return; }
            var _ = Ghosts; // opens the list, so anything created from here on is seen
            if (_scanned) return;
            // The first scan waits for the character server, a listen host, or three minutes of
            // uptime on a plain dedicated server.
            if (CharacterServer.Active || !ZNet.instance.IsDedicated() || Time.time > 180f) Scan();
        }

        private static ValheimMMO.Server.ZdoSet Ghosts
        {
            get
            {
                if (_ghosts != null) return _ghosts;
                _ghosts = ValheimMMO.Server.WorldIndex.Track("ghostPieces", GhostBuild.PrefabHash);
                _ghosts.Removed += OnDestroyed;
                return _ghosts;
            }
        }

        private static void Reset()
        {
            Registry.Clear(); PerAccount.Clear(); ClearedAt.Clear(); AccountOfPlayer.Clear();
            Building.Clear(); Budget.Clear(); BudgetAt.Clear();
            _scanned = false;
        }

        private static void OnDestroyed(ZDO z)
        {
            if (z == null || !Registry.TryGetValue(z.m_uid, out var entry)) return;
            Registry.Remove(z.m_uid);
            Building.Remove(z.m_uid);
            // Clamped at zero, so a removal never leaves a negative count.
            if (entry.Account != null && PerAccount.TryGetValue(entry.Account, out var n)) PerAccount[entry.Account] = Mathf.Max(0, n - 1);
        }

        private static void Add(ZDO z)
        {
            // Adding a ghost that is already registered is ignored, so a ghost met again counts
            // once to its account.
            if (Registry.ContainsKey(z.m_uid)) return;
            long by = z.GetLong("mmo_ghost_by", 0L);
            var entry = new Entry { By = by, Account = AccountOfCreator(by) };
            Registry[z.m_uid] = entry;
            if (entry.Account != null) PerAccount[entry.Account] = (PerAccount.TryGetValue(entry.Account, out var n) ? n : 0) + 1;
        }

        // Once the index is ready, every ghost already in the world is checked: genuine ones are counted to
        // their account, forged ones are taken out.
        private static void Scan()
        {
            if (!Ghosts.Ready) return;
            // Set before the walk, so the scan runs once per session whatever it finds.
            _scanned = true;
            int n = 0; var suspect = new List<ZDO>();
            foreach (var z in Ghosts.LiveNow())
            {
                if (Genuine(z)) { Add(z); n++; }
                else suspect.Add(z);
            }
            // Forgeries are destroyed only after every ghost has been checked.
            foreach (var z in suspect) Destroy(z, "forged (found at start)");
            Plugin.Log.LogInfo($"Ghost building: {n} planned pieces in the world" + (suspect.Count > 0 ? $", {suspect.Count} forged ones taken out" : ""));
        }

        // ---- the request path ----

        // The world routes every new ghost here first, genuine or not, before it replicates to anyone.
        public static void Met(ZNetView nv)
        {
            if (!IsServer || nv == null || !nv.IsValid()) return;
            var z = nv.GetZDO();
            if (Genuine(z)) Add(z);
            else Destroy(z, "forged or changed");
        }

        private static void Destroy(ZDO z, string why)
        {
            if (z == null || !z.IsValid()) return;
            Note($"took out ghost {z.m_uid} ({why})");
            // Only forgeries become plugin warnings. Every removal goes to Log.
            if (why.StartsWith("forged")) Plugin.Log.LogWarning($"Ghost building: took out a ghost at {z.GetPosition():F0} by {z.GetLong("mmo_ghost_by", 0)}: {why}");
            // The server takes ownership first, so the destroy is made by this session whoever
            // owned the ZDO before.
            z.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(z);
        }

        // A confirm wins the race against a remove: while one is with the economy, the ghost stays until it
        // has answered either way, so a player never walks away with the materials and the plan both.
        private static bool InPurchase(ZDOID id) => Building.TryGetValue(id, out var since) && Time.time - since < 60f;

        // A small token bucket per peer: twelve requests in hand, earning six back a second.
        private static bool Spend(long peer)
        {
            float now = Time.time;
            float tokens = Budget.TryGetValue(peer, out var t) ? t : 12f;
            // Refill is six tokens a second, capped at twelve. A peer that emptied its bucket gets
            // one request back after about 0.17 s, and a full bucket after 2 s.
            if (BudgetAt.TryGetValue(peer, out var last)) tokens = Mathf.Min(12, tokens + (now - last) * 6f);
            BudgetAt[peer] = now;
            // A refused request costs nothing: the refill so far is stored and the clock moves on.
            if (tokens < 1f) { Budget[peer] = tokens; return false; }
            Budget[peer] = tokens - 1f;
            return true;
        }

        // How many planned pieces are within the radius, read from the ZDO sectors around the spot rather
        // than by scanning the world.
        internal static int CountNear(Vector3 at, float radius)
        {
            // Found is shared, so it is emptied before and after and no result outlives the call.
            Found.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(at),
                new SimulationDistance(Mathf.CeilToInt(radius / 64f) + 1, 0, false), Found, null);
            int hash = GhostBuild.PrefabHash;
            int n = 0; float r2 = radius * radius;
            foreach (var z in Found)
                if (z != null && z.GetPrefab() == hash && (z.GetPosition() - at).sqrMagnitude < r2) n++;
            Found.Clear();
            return n;
        }

        public static void OnRequest(long sender, ZPackage pkg)
        {
            if (!IsServer) return;
            string op;
            // An unreadable opening string is dropped without a reply.
            try { op = pkg.ReadString(); } catch { return; }
            try
            {
                // Confirm is handled ahead of the general checks because the client has already
                // opened an escrow, and that escrow is ended on every path.
                if (op == "confirm")
                {
                    var idc = pkg.ReadZDOID(); long escrow = pkg.ReadLong();
                    string refusedByRules = !GhostBuild.Usable(ZDOMan.instance.GetZDO(idc)) ? "Ghost building is off on this realm."
                                  : NameOf(sender) == null || PlayerIdOf(sender) == 0 ? "Unknown player."
                                  : !Spend(sender) ? "Too many at once: try again."
                                  : null;
                    if (refusedByRules != null)
                    {
                        // A reservation opened on the client is released even when the server refuses to
                        // look at the request, so the player's materials are not left locked.
                        ValheimMMO.Server.EscrowLedger.End(sender, escrow, true, refusedByRules);
                        // A refusal uses the same "built" reply shape as a real attempt.
                        Reply(sender, "built", p => { p.Write(idc); p.Write(false); p.Write(refusedByRules); });
                        return;
                    }
                    Confirm(sender, idc, escrow);
                    return;
                }
                // Other requests from an unknown player, or over budget, are dropped without a
                // reply.
                if (NameOf(sender) == null || PlayerIdOf(sender) == 0) return;
                if (!Spend(sender)) return;
                // Lists every character id on the account, the speaker's own first, with no zeros
                // or repeats.
                if (op == "hello") { var ids = AccountIds(sender); Reply(sender, "ids", p => { p.Write(ids.Count); foreach (var id in ids) p.Write(id); }); return; }
                bool gearOk = Blueprints.Enabled.Value;
                // With ghost building off, remove and clear still work while blueprints are on, so
                // existing plans can be taken down.
                if (!GhostBuild.Enabled.Value && !(gearOk && (op == "remove" || op == "clear"))) { Tell(sender, "Ghost building is off on this realm."); return; }
                switch (op)
                {
                    case "place": Place(sender, pkg.ReadString(), pkg.ReadVector3(), pkg.ReadQuaternion()); break;
                    case "remove": { var z = pkg.ReadZDOID(); if (!GhostBuild.Usable(ZDOMan.instance.GetZDO(z))) { Tell(sender, "Ghost building is off on this realm."); break; } Remove(sender, z); break; }
                    case "clear": Clear(sender); break;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Ghost building: {op} from {NameOf(sender)} failed: {e.Message}"); Tell(sender, "The server could not do that."); }
        }

        private static void Reply(long peer, string kind, Action<ZPackage> body)
        {
            var pkg = new ZPackage();
            pkg.Write(kind);
            body?.Invoke(pkg);
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, "ValheimMMO_GhostReply", pkg);
        }

        private static void Tell(long peer, string text) => Reply(peer, "msg", p => p.Write(text));

        // Where this peer's character is on the server, so distances are measured from there and not from
        // whatever the client claims.
        internal static Vector3? Where(long peer) => Pets.PetServer.PositionOf(peer);

        // Why the spot is not usable, or null: a visit that forbids building, the ghost rules for the spot,
        // or a ward they cannot build in.
        internal static string SpotProblem(long peer, Vector3 at)
        {
            string why = ValheimMMO.Server.Visit.VisitHost.Refuse(peer, "build") ?? GhostBuild.WhyNotHere(at, ValheimMMO.Server.GmBypass.ForPeer(peer));
            if (why != null) return why;
            if (!ValheimMMO.Territory.TerritoryServer.AllowedFor(peer, at, ValheimMMO.Territory.WardPerm.Build))
                return "A ward doesn't let you build here.";
            return null;
        }

        public static string Place(long peer, string prefabName, Vector3 at, Quaternion rot, bool tell = true)
        {
            string why = PlaceProblem(peer, prefabName, at, ref rot);
            // A refused place is always noted, even when the player is not told.
            if (why != null) { if (tell) Tell(peer, why); Note($"{NameOf(peer)}: place {prefabName} refused: {why}"); return why; }
            var z = MakeGhost(peer, prefabName, at, rot, null);
            Note($"{NameOf(peer)}: planned {prefabName} at {at:F1} ({z.m_uid})");
            Reply(peer, "placed", p => { p.Write(z.m_uid); p.Write(prefabName); });
            return null;
        }

        // The one place a ghost is put into the world, so a standard plan and a whole hull come out of the
        // same code.
        internal static ZDO MakeGhost(long peer, string prefabName, Vector3 at, Quaternion rot, string blueprint)
        {
            int hash = GhostBuild.PrefabHash;
            var prefab = ZNetScene.instance.GetPrefab(hash).GetComponent<ZNetView>();
            var z = ZDOMan.instance.CreateNewZDO(at, hash);
            z.Persistent = prefab.m_persistent; z.Type = prefab.m_type; z.Distant = prefab.m_distant;
            z.SetPrefab(hash);
            z.SetRotation(rot);
            long by = PlayerIdOf(peer);
            // Stored as the name's stable hash. BuildProblem() finds the prefab again by this
            // hash.
            z.Set("mmo_ghost_piece", prefabName.GetStableHashCode());
            z.Set("mmo_ghost_by", by);
            if (!string.IsNullOrEmpty(blueprint)) z.Set("mmo_ghost_bp", blueprint);
            z.Set("mmo_ghost_sig", Signature(z));   // last: it covers every field above
            Add(z);
            return z;
        }

        internal static int RoomFor(long peer)
        {
            string account = AccountOfPeer(peer);
            int n = account != null && PerAccount.TryGetValue(account, out var c) ? c : 0;
            // A negative cap counts as zero, and the room never goes below zero.
            return Mathf.Max(0, Mathf.Max(0, GhostBuild.MaxPerAccount.Value) - n);
        }

        internal static void Message(long peer, string text) => Tell(peer, text);

        private static string PlaceProblem(long peer, string prefabName, Vector3 at, ref Quaternion rot)
        {
            var prefab = string.IsNullOrEmpty(prefabName) ? null : ZNetScene.instance.GetPrefab(prefabName);
            string why = GhostBuild.WhyNotPlannable(prefab);
            if (why != null) return why;
            // A garbage quaternion (NaN, or far off unit length) is refused, and a usable one is normalised.
            if (float.IsNaN(rot.x) || float.IsNaN(rot.y) || float.IsNaN(rot.z) || float.IsNaN(rot.w)) return "You can't build there.";
            float len = Mathf.Sqrt(rot.x * rot.x + rot.y * rot.y + rot.z * rot.z + rot.w * rot.w);
            // Lengths from 0.5 to 2 are scaled back to unit length, so (0, 0, 0, 1.5) becomes (0,
            // 0, 0, 1). Anything else is refused.
            if (len < 0.5f || len > 2f) return "You can't build there.";
            rot = new Quaternion(rot.x / len, rot.y / len, rot.z / len, rot.w / len);
            var where = Where(peer);
            // Measured from the server's copy of the character. An unknown position is refused.
            if (where == null || Vector3.Distance(where.Value, at) > GhostBuild.PlaceRange.Value) return "That is too far away to plan.";
            why = SpotProblem(peer, at);
            if (why != null) return why;
            if (GhostBuild.OnlyInWard.Value && !BuildsHere(peer, at)) return "You can only plan inside a ward where you may build.";
            var piece = prefab.GetComponent<Piece>();
            // A station near either the spot or the planner will do.
            if (piece != null && piece.m_craftingStation != null && ZoneSystem.instance != null && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench)
                && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, at) == null
                && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, where.Value) == null)
                return $"You need a {Localization.instance?.Localize(piece.m_craftingStation.m_name) ?? piece.m_craftingStation.m_name} nearby to plan that.";
            string account = AccountOfPeer(peer);
            // A negative cap counts as zero.
            int cap = Mathf.Max(0, GhostBuild.MaxPerAccount.Value);
            if (account != null && PerAccount.TryGetValue(account, out var n) && n >= cap)
                return $"You already have {cap} planned pieces. Build or remove some first (/ghost clear removes them all).";
            // The area radius is at least 1 m. A cap of 0 or less refuses every placement.
            if (CountNear(at, Mathf.Max(1f, GhostBuild.AreaRadius.Value)) >= Mathf.Max(0, GhostBuild.MaxPerArea.Value)) return "There are too many planned pieces around here.";
            return null;
        }

        public static string Remove(long peer, ZDOID id, bool tell = true)
        {
            var z = ZDOMan.instance.GetZDO(id);
            string why = z == null || !GhostBuild.IsGhost(z) ? "That plan is gone."
                : !Owns(peer, z) ? "You need the Build right here to remove that plan."
                : InPurchase(id) ? "That is being built right now."
                : null;
            if (why != null) { if (tell) Tell(peer, why); return why; }
            Destroy(z, "removed by " + NameOf(peer));
            Reply(peer, "removed", p => p.Write(id));
            return null;
        }

        public static int Clear(long peer)
        {
            // One clear per peer every ten seconds. The time is stamped before looking, so a clear
            // that finds nothing still starts the wait.
            if (ClearedAt.TryGetValue(peer, out var at) && Time.time - at < 10f) { Tell(peer, "Wait a moment before clearing again."); return 0; }
            ClearedAt[peer] = Time.time;
            int n = 0; var mine = new List<ZDO>();
            foreach (var z in Ghosts.LiveNow())
                if (!InPurchase(z.m_uid) && Owns(peer, z)) mine.Add(z);
            foreach (var z in mine) { Destroy(z, "cleared by " + NameOf(peer)); n++; }
            var account = AccountOfPeer(peer);
            // Recounted from the registry rather than relying on decrements, so the account's
            // total matches the ghosts still known after the clear.
            if (account != null) PerAccount[account] = Registry.Values.Count(e => e.Account == account);
            Tell(peer, n == 0 ? "You have no planned pieces." : $"Removed {n} planned piece{(n == 1 ? "" : "s")}.");
            Reply(peer, "cleared", null);
            return n;
        }

        // ---- building a ghost ----

        public static int CountOf(long peer)
        {
            string account = AccountOfPeer(peer);
            return account != null && PerAccount.TryGetValue(account, out var n) ? n : 0;
        }

        // Everything that can be wrong with building this ghost for this peer, or null with the ghost and
        // its prefab filled in. Shared by the first look at the request and by the point of purchase (a
        // visit, a reload, or a crash can pass between the two), and by the place when the materials go.
        private static string BuildProblem(long peer, ZDOID id, out ZDO ghost, out GameObject prefab)
        {
            ghost = ZDOMan.instance.GetZDO(id); prefab = null;
            if (ghost == null || !GhostBuild.IsGhost(ghost)) return "That plan is gone.";
            // A ghost whose signature no longer matches is taken out here as well. The caller gets
            // the same answer as for a missing one.
            if (!Genuine(ghost)) { Destroy(ghost, "forged or changed (at build)"); ghost = null; return "That plan is gone."; }
            if (!Owns(peer, ghost)) return "You need the Build right here to build that plan.";
            prefab = ZNetScene.instance.GetPrefab(ghost.GetInt("mmo_ghost_piece", 0));
            string why = GhostBuild.WhyNotPlannable(prefab);
            if (why != null) return why;
            Vector3 ghostAt = ghost.GetPosition();
            var where = Where(peer);
            if (where == null || Vector3.Distance(where.Value, ghostAt) > GhostBuild.ConfirmRange.Value) return "Stand closer to build that.";
            why = SpotProblem(peer, ghostAt);
            if (why != null) return why;
            var piece = prefab.GetComponent<Piece>();
            if (piece.m_craftingStation != null && ZoneSystem.instance != null && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench)
                && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, ghostAt) == null
                && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, where.Value) == null)
                return $"You need a {Localization.instance?.Localize(piece.m_craftingStation.m_name) ?? piece.m_craftingStation.m_name} nearby to build that.";
            return null;
        }

        private static ValheimMMO.Server.EscrowClaim ClaimFor(GameObject prefab)
        {
            var c = new ValheimMMO.Server.EscrowClaim();
            foreach (var kv in GhostBuild.Cost(prefab != null ? prefab.GetComponent<Piece>() : null))
            {
                var ip = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(kv.Key) : null;
                var drop = ip != null ? ip.GetComponent<ItemDrop>() : null;
                // Items with no prefab or ItemDrop in ObjectDB are left out of the claim. Each
                // entry is keyed by item name and quality.
                if (drop != null) c.Add(ValheimMMO.Server.EscrowItems.Key(kv.Key, drop.m_itemData.m_quality), kv.Value);
            }
            return c;
        }

        private static void Confirm(long peer, ZDOID id, long escrow)
        {
            string name = NameOf(peer);
            Action<bool, string> done = (ok, why) =>
            {
                Building.Remove(id);
                Note($"{name}: build {id} {(ok ? "done" : "refused: " + why)}");
                Reply(peer, "built", p => { p.Write(id); p.Write(ok); p.Write(why ?? ""); });
            };
            // Checked now, again by the purchase before anything is spent, and once more in
            // Spawn(), since the world can change between the steps.
            string why = BuildProblem(peer, id, out _, out var prefab);
            if (why == null && InPurchase(id)) why = "That is being built already.";
            if (why != null) { ValheimMMO.Server.EscrowLedger.End(peer, escrow, true, why); done(false, why); return; }
            // Marked before the purchase starts, so a second confirm or a remove arriving
            // meanwhile is turned away. done clears the mark on either outcome.
            Building[id] = Time.time;
            ValheimMMO.Server.EscrowPurchase.Run(peer, name, "ghost build", ClaimFor(prefab), escrow,
                () => BuildProblem(peer, id, out _, out _),
                () => Spawn(peer, id),
                done);
        }

        // The ghost goes and the real piece takes its place, credited to the builder.
        private static string Spawn(long peer, ZDOID id)
        {
            string why = BuildProblem(peer, id, out var z, out var prefab);
            if (why != null) return why;
            Vector3 at = z.GetPosition(); Quaternion rot = z.GetRotation();
            // Credited to the confirming character, who need not be the one who planned it.
            long by = PlayerIdOf(peer);
            Building.Remove(id);
            // The ghost is gone before the real piece is made, and its Building mark is already
            // cleared.
            Destroy(z, "built by " + NameOf(peer));
            var piece = UnityEngine.Object.Instantiate(prefab, at, rot);
            piece.GetComponent<Piece>()?.SetCreator(by, Splatform.PlatformUserID.None);
            piece.GetComponent<WearNTear>()?.OnPlaced();
            foreach (var p in piece.GetComponents<IPlaced>()) p.OnPlaced();
            Plugin.Log.LogInfo($"Ghost building: {NameOf(peer)} built {prefab.name} at {at:F1}");
            return null;
        }
    }
}
