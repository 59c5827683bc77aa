/*
 * Keeps the current world's blueprint records on the server and answers client blueprint requests:
 * saving the pieces around a workbench, listing and previewing blueprints, buying extra copies,
 * and laying a copy out as building plans. Every request comes in through OnRequest, which
 * rate-limits the peer and routes by op, and answers go back through Reply and Tell. A copy
 * travels as a packed scroll item whose seal is an HMAC over the record id and copy serial. Each
 * use re-reads the record, so a deleted, used or bound copy is refused. The static Found list is
 * shared scratch space for zone scans, and Busy holds a copy serial while that copy is being laid
 * out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Server;
using ValheimMMO.Social;

namespace ValheimMMO.Building
{
    /// <summary>
    /// The server's book of blueprints: one JSON file per world, loaded with the world.
    ///
    /// A blueprint records where each piece stood relative to the workbench it was
    /// saved at; only pieces standing where the saver may build are taken. The
    /// blueprint never leaves the server: whoever holds the item holds a sealed copy,
    /// a serial plus a signature the server made and checks. Copies are scrolls
    /// (place once), bound to the first player other than the maker who receives them.
    /// </summary>
    public static class BlueprintServer
    {
        // Account -> when it last saved one (Time.time).
        private static readonly Dictionary<string, float> SavedAt =
            new Dictionary<string, float>(StringComparer.Ordinal);

        // Per-peer budget (10, refilling 2/s) on every request.
        private static readonly Dictionary<long, float> Budget = new Dictionary<long, float>();
        /// <summary>
        /// Time.time of the peer's last budget update; Spend refills the budget by 2 per second for
        /// the gap since then.
        /// </summary>
        private static readonly Dictionary<long, float> BudgetAt = new Dictionary<long, float>();

        // One copy being laid out at a time, so two quick RPCs cannot each pass the
        // check before either writes its plans.
        private static readonly HashSet<string> Busy = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>True on the server once a world's blueprints are loaded.</summary>
        public static bool Active
        {
            // A loaded store alone is not enough: Tick leaves _store set on a peer that is
            // connected but not the server.
            get { return ZNet.instance != null && ZNet.instance.IsServer() && _store != null; }
        }

        /// <summary>
        /// Unix seconds in UTC, used for the Created, Issued and UsedAt stamps, unlike the
        /// Time.time values kept in SavedAt and Budget.
        /// </summary>
        private static long Now
        {
            get { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }
        }

        /// <summary>What the GM command shows; kept to the last 80 lines.</summary>
        public static readonly List<string> Log = new List<string>();

        /// <summary>
        /// Each line is stamped with the UTC hour, minute and second; once more than 80 lines are
        /// held, the oldest is dropped.
        /// </summary>
        private static void Note(string line)
        {
            Log.Add(string.Format("{0:HH:mm:ss} {1}", DateTime.UtcNow, line));
            if (Log.Count > 80) Log.RemoveAt(0);
        }
        /// <summary>
        /// Set by Tick for the world named in _world; methods that read _store.Blueprints directly
        /// rely on it being loaded, which OnRequest checks through Active.
        /// </summary>
        private static BlueprintStore _store;
        /// <summary>
        /// The world name the store was loaded for; Tick compares against it, so a reload happens
        /// only when the name changes.
        /// </summary>
        private static string _world;
        /// <summary>
        /// Cached key from Secret, read or made once per process and then reused for every Sign.
        /// </summary>
        private static byte[] _secret;

        /// <summary>The open book, or null before one has been loaded.</summary>
        public static BlueprintStore Store
        {
            get { return _store; }
        }

        /// <summary>Called every frame; loads the world's blueprints when the world changes
        /// and drops them once the network is gone.</summary>
        public static void Tick()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                // Only a vanished network clears the state. Clearing _world here makes the next
                // server session reload, even for the same world name.
                if (ZNet.instance == null) { _store = null; _world = null; Busy.Clear(); }
                return;
            }
            string world = ZNet.instance.GetWorldName();
            // An empty name means the world is not ready yet; the same name means the store is
            // already current.
            if (string.IsNullOrEmpty(world) || world == _world) return;
            _world = world;
            _store = JsonStore.Load<BlueprintStore>(JsonStore.PathFor("blueprints", world), "Blueprints");
            Plugin.Log.LogInfo("Blueprints: " + _store.Blueprints.Count(b => !b.Deleted) + " loaded for world " + world);
        }

        /// <summary>
        /// Writes nothing until a world has been loaded; record changes call this straight after
        /// they are made.
        /// </summary>
        private static void Save()
        {
            if (_store != null && _world != null) JsonStore.Save(JsonStore.PathFor("blueprints", _world), _store);
        }

        /// <summary>The blueprint with this id, or null.</summary>
        public static BlueprintRecord Find(string id)
        {
            // Linear search by exact id that includes deleted records, so callers check Deleted
            // themselves.
            return _store == null || string.IsNullOrEmpty(id) ? null : _store.Blueprints.FirstOrDefault(b => b.Id == id);
        }

        /// <summary>
        /// Sits in the config folder rather than a world folder, so one key signs copies for every
        /// world on this server.
        /// </summary>
        private static string SecretPath
        {
            get { return Path.Combine(Path.Combine(Paths.ConfigPath, "ValheimMMO"), "blueprint_secret.txt"); }
        }

        /// <summary>The key every copy is signed with, kept in the config folder.</summary>
        private static byte[] Secret
        {
            get
            {
                // The key is loaded at most once; later calls return the cached bytes.
                if (_secret != null) return _secret;
                try
                {
                    if (File.Exists(SecretPath))
                        _secret = Convert.FromBase64String(File.ReadAllText(SecretPath).Trim());
                }
                catch (Exception ex)
                {
                    // A failed read or bad Base64 leaves _secret null, so the block below makes a
                    // fresh key.
                    Plugin.Log.LogWarning("Blueprints: could not read " + SecretPath + " (" + ex.Message + "); a new one is made");
                }
                // A key shorter than 16 bytes is also replaced. A new key means every seal made
                // with the old one stops matching, so copies already held fail Genuine.
                if (_secret == null || _secret.Length < 16)
                {
                    // 32 random bytes, written out as Base64 so the next start reads the same key.
                    _secret = new byte[32];
                    using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(_secret);
                    Directory.CreateDirectory(Path.GetDirectoryName(SecretPath));
                    File.WriteAllText(SecretPath, Convert.ToBase64String(_secret));
                }
                return _secret;
            }
        }

        /// <summary>The seal on a copy: a 32-hex-character tag over the id and the serial.</summary>
        public static string Sign(string id, string copy)
        {
            // A new HMAC is built on each call, keyed with Secret; the first call may create the
            // key file.
            using (HMACSHA256 hmac = new HMACSHA256(Secret))
            {
                // The fixed prefix and '|' separators keep id "a" with serial "bc" from sealing
                // the same text as id "ab" with serial "c".
                byte[] tag = hmac.ComputeHash(Encoding.UTF8.GetBytes("blueprint|" + id + "|" + copy));
                StringBuilder s = new StringBuilder(32);
                // Only the first 16 of the 32 tag bytes are kept, each written as two lowercase
                // hex digits, which gives the 32-character seal.
                for (int i = 0; i < 16; i++) s.Append(tag[i].ToString("x2"));
                return s.ToString();
            }
        }

        /// <summary>Whether a seal matches the id and serial it claims.</summary>
        public static bool Genuine(string id, string copy, string sig)
        {
            // An empty part fails before any hashing. Otherwise the seal is recomputed and
            // compared as text, so case matters: an uppercase form of a valid seal does not match.
            return !string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(copy) && !string.IsNullOrEmpty(sig)
                   && sig == Sign(id, copy);
        }

        /// <summary>
        /// The "N" format gives 32 hex digits with no dashes, and the first 12 follow the prefix.
        /// For example, a record id is "bp" plus 12 digits and a copy serial is "c" plus 12 digits.
        /// </summary>
        private static string NewId(string prefix)
        {
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        // The item's packed form: prefab, stack, quality and custom data.
        internal static bool ReadPacked(string data, out string prefab, out int stack, out int quality,
                                        out Dictionary<string, string> custom)
        {
            // The outs get defaults first, so a caller reading them after a false return sees
            // null, zeros and an empty map.
            prefab = null; stack = quality = 0; custom = new Dictionary<string, string>();
            try
            {
                // Null data is treated as an empty string and goes through the same decoding; any
                // exception ends in the catch below.
                ZPackage pkg = new ZPackage(Convert.FromBase64String(data ?? ""));
                prefab = pkg.ReadString();
                stack = pkg.ReadInt();
                quality = pkg.ReadInt();
                int n = pkg.ReadInt();
                // A negative entry count, or one over 500, is refused before the loop runs, so a
                // damaged count cannot drive a long read.
                if (n < 0 || n > 500) return false;
                // A repeated key keeps its last value.
                for (int i = 0; i < n; i++) custom[pkg.ReadString()] = pkg.ReadString();
                // Parsing can succeed with an empty prefab, which still counts as not an item.
                return !string.IsNullOrEmpty(prefab);
            }
            catch { return false; }
        }

        /// <summary>
        /// Writes the fields in the order ReadPacked reads them: prefab, stack, quality, entry
        /// count, then the key/value pairs, all as Base64 over the package bytes.
        /// </summary>
        internal static string WritePacked(string prefab, int stack, int quality, Dictionary<string, string> custom)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(prefab);
            pkg.Write(stack);
            pkg.Write(quality);
            pkg.Write(custom.Count);
            foreach (KeyValuePair<string, string> kv in custom)
            {
                pkg.Write(kv.Key);
                pkg.Write(kv.Value);
            }
            return Convert.ToBase64String(pkg.GetArray());
        }

        /// <summary>
        /// A missing key and a null value both come back as "", so callers can pass the result to
        /// Genuine and Find without null checks.
        /// </summary>
        private static string V(Dictionary<string, string> d, string key)
        {
            string v;
            return d.TryGetValue(key, out v) ? (v ?? "") : "";
        }

        // The account a character stands for (name when they have none), and whether
        // a character is a blueprint's maker.
        private static string AccountOfName(string name)
        {
            // The character's account is looked up only while CharacterServer is active.
            string a = CharacterServer.Active ? CharacterServer.ByName(name)?.Account : null;
            // Without an account, the key falls back to "name:" plus the lower-cased name, so two
            // spellings that differ only in case share one key.
            return !string.IsNullOrEmpty(a) ? a : "name:" + (name ?? "").ToLowerInvariant();
        }

        /// <summary>
        /// True when the character matches the stored maker name through ServerPlayers.Same, or
        /// when both resolve to one account. A record without MakerAccount resolves its maker's
        /// name instead.
        /// </summary>
        private static bool MakersAccount(BlueprintRecord r, string character)
        {
            if (r == null || string.IsNullOrEmpty(character)) return false;
            return ServerPlayers.Same(character, r.Maker)
                || AccountOfName(character) == (r.MakerAccount ?? AccountOfName(r.Maker));
        }

        /// <summary>Takes `cost` from this peer's budget, or says no.</summary>
        private static bool Spend(long peer, float cost = 1f)
        {
            // Measured on Unity's Time.time clock, in seconds since the game started.
            float now = Time.time;
            float budget;
            // A peer seen for the first time starts with a full budget of 10.
            budget = Budget.TryGetValue(peer, out budget) ? budget : 10f;
            float at;
            // Refills at 2 per elapsed second, capped at 10. Example: 0.4 left at t=10.0 and a
            // request at t=10.3 gives 0.4 + 0.3 × 2 = 1.0, enough for one full-cost request,
            // leaving 0.
            if (BudgetAt.TryGetValue(peer, out at)) budget = Mathf.Min(10f, budget + (now - at) * 2f);
            BudgetAt[peer] = now;
            // The refilled value and the new timestamp are stored even on a refusal, so credit
            // already earned is kept.
            if (budget < cost) { Budget[peer] = budget; return false; }
            Budget[peer] = budget - cost;
            return true;
        }

        /// <summary>Handles one blueprint request from a client.</summary>
        public static void OnRequest(long sender, string op, string json)
        {
            // Only the server handles these requests.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            JObject m;
            // A missing body reads as an empty object, so every field lookup below falls back to
            // its default. Unparseable JSON ends the call with no reply.
            try { m = string.IsNullOrEmpty(json) ? new JObject() : JObject.Parse(json); }
            catch { return; }
            // Zero when the client sent no escrow id; it is passed to EscrowLedger.End on every
            // refusal path.
            long escrow = (long?)m["EscrowId"] ?? 0;
            string name = GhostBuildServer.NameOf(sender);
            // The checks run in order and the first one that fails wins. The budget is charged
            // last, so a request refused for an earlier reason costs nothing. GM characters may
            // still preview and list. A preview costs 0.5 and every other op costs 1.
            string trouble = !Active ? "Blueprints are not ready yet. Try again in a moment."
                : !Blueprints.Enabled.Value ? "Blueprints are off on this realm."
                : name == null || GhostBuildServer.PlayerIdOf(sender) == 0 ? "Unknown player."
                : CharacterServer.IsGmName(name) && op != "preview" && op != "mine"
                    ? "GM characters can't save or use blueprints."
                : !Spend(sender, op == "preview" ? 0.5f : 1f) ? "Too many at once: try again."
                : null;
            if (trouble != null)
            {
                // Every refusal closes the escrow with its reason before answering.
                EscrowLedger.End(sender, escrow, true, trouble);
                // A preview refusal goes back on the preview channel with the requested id, so the
                // client can match it to its request; other ops get a plain message.
                if (op == "preview") Reply(sender, "preview", new { Id = (string)m["Id"], Error = trouble });
                else Tell(sender, trouble, op);
                return;
            }
            try
            {
                switch (op)
                {
                    case "save": SaveRequest(sender, name, m); break;
                    case "mine": Reply(sender, "mine", Mine(name)); break;
                    case "preview": Preview(sender, name, (string)m["Id"]); break;
                    case "copy": Copy(sender, name, (string)m["Id"], escrow); break;
                    case "place": PlaceRequest(sender, name, m, escrow); break;
                    // An unknown op gets no message; only its escrow is closed.
                    default: EscrowLedger.End(sender, escrow, true, "unknown"); break;
                }
            }
            catch (Exception ex)
            {
                // Any exception inside a handler is logged in full, closes the escrow, and gives
                // the player a generic message rather than the exception text.
                Plugin.Log.LogWarning("Blueprints: " + op + " from " + name + " failed: " + ex);
                EscrowLedger.End(sender, escrow, true, "The server could not do that.");
                Tell(sender, "The server could not do that.", op);
            }
        }

        private static void Reply(long peer, string kind, object body)
        {
            // Without the routed RPC system the reply is dropped.
            if (ZRoutedRpc.instance == null) return;
            // The body is serialized to JSON and sent with `kind` as its label.
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, "ValheimMMO_BlueprintReply",
                kind, JsonConvert.SerializeObject(body));
        }

        // The player reads what the server sent here, so a refused request must not
        // go quiet.
        private static void Tell(long peer, string text, string op = "")
        {
            // Every message to a player is also kept in the GM log with the peer and op.
            Note("to " + peer + " (" + op + "): " + text);
            Reply(peer, "msg", new { Text = text, Op = op });
        }

        /// <summary>The workbench the client says it stands at, checked: its prefab is one
        /// Blueprints.IsWorkbench accepts and the player stands within 6 m of it.</summary>
        private static ZDO BenchOf(long peer, JObject m, out string why)
        {
            // why starts as the refusal text and is cleared only when both checks pass.
            why = "Stand at a workbench to do that.";
            // The client names the bench by its ZDO id. BenchId arrives as a long and is cast to
            // uint with unchecked, so only its low 32 bits count.
            ZDO bench = ZDOMan.instance.GetZDO(new ZDOID((long?)m["BenchUser"] ?? 0, unchecked((uint)((long?)m["BenchId"] ?? 0))));
            GameObject prefab = bench != null ? ZNetScene.instance.GetPrefab(bench.GetPrefab()) : null;
            // An id that names no object, or an object whose prefab Blueprints.IsWorkbench
            // rejects, is refused.
            if (prefab == null || !Blueprints.IsWorkbench(prefab.name)) return null;
            Vector3? me = GhostBuildServer.Where(peer);
            // The distance is measured from GhostBuildServer.Where(peer), not from any position in
            // the request.
            if (me == null || Vector3.Distance(me.Value, bench.GetPosition()) > 6f) return null;
            why = null;
            return bench;
        }

        /// <summary>
        /// Unlike BenchOf, takes no bench id: it scans the objects around the player for a
        /// piece_workbench within 6 m. Only that one prefab counts here, whatever else
        /// Blueprints.IsWorkbench accepts.
        /// </summary>
        private static bool AtWorkbench(long peer)
        {
            Vector3? me = GhostBuildServer.Where(peer);
            if (me == null) return false;
            // Found is shared with Capture, so it is emptied before and after each scan.
            Found.Clear();
            // Searches around the player's zone with a sector distance of 1.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(me.Value), new SimulationDistance(1, 0, false), Found, null);
            int bench = StringExtensionMethods.GetStableHashCode("piece_workbench");
            bool ok = Found.Any(z => z != null && z.GetPrefab() == bench && Vector3.Distance(z.GetPosition(), me.Value) <= 6f);
            Found.Clear();
            return ok;
        }

        /// <summary>Every player-built piece near the workbench, in its frame, inside the
        /// requested box, lowest first. Plans and objects with no creator are passed over;
        /// pieces that can't be planned count as skipped, those where the player may not
        /// build as outside.</summary>
        internal static List<Blueprints.Piece> Capture(long peer, ZDO bench, Vector3 area,
                                                       out int skipped, out int outside)
        {
            skipped = outside = 0;
            Vector3 at = bench.GetPosition();
            // Only the bench's yaw is used; pitch and roll are ignored.
            float yaw = bench.GetRotation().eulerAngles.y;
            // The inverse yaw turns world offsets into the bench's frame, so benches facing
            // different ways store the same local layout for the same build.
            Quaternion undo = Quaternion.Euler(0f, -yaw, 0f);
            // The search radius is half the box's footprint diagonal plus 2 m. Example: 8 × 8
            // gives 11.3 / 2 + 2 ≈ 7.7 m.
            float radius = new Vector2(area.x, area.z).magnitude * 0.5f + 2f;
            Found.Clear();
            // The sector distance is radius / 64 rounded up, plus 1; the 7.7 m example gives 1 + 1
            // = 2.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(at),
                new SimulationDistance(Mathf.CeilToInt(radius / 64f) + 1, 0, false), Found, null);
            List<Blueprints.Piece> pieces = new List<Blueprints.Piece>();
            // Objects of the plan prefab are skipped, so a blueprint never captures other plans.
            int ourHash = GhostBuild.PrefabHash;
            foreach (ZDO z in Found)
            {
                if (z == null || !z.IsValid() || z.GetPrefab() == ourHash) continue;
                Vector3 local = undo * (z.GetPosition() - at);
                // The box test uses the local offset, so objects outside the box are dropped
                // before any prefab lookup.
                if (!Blueprints.InArea(local, area)) continue;
                GameObject prefab = ZNetScene.instance.GetPrefab(z.GetPrefab());
                // Objects without a Piece component, or with no creator stored, are passed over
                // without being counted.
                if (prefab == null || prefab.GetComponent<Piece>() == null || z.GetLong(ZDOVars.s_creator, 0L) == 0L) continue;
                // The plannable check comes before the ward check, so a piece that fails both
                // counts only as skipped.
                if (GhostBuild.WhyNotPlannable(prefab) != null) { skipped++; continue; }
                if (!GhostBuildServer.BuildsHere(peer, z.GetPosition())) { outside++; continue; }
                // Position and rotation are stored relative to the bench.
                pieces.Add(new Blueprints.Piece { Prefab = prefab.name, Pos = local, Rot = undo * z.GetRotation() });
            }
            Found.Clear();
            // Sorted by height, then x, then z, so lower pieces come first and ties keep a fixed
            // order.
            return pieces.OrderBy(p => p.Pos.y).ThenBy(p => p.Pos.x).ThenBy(p => p.Pos.z).ToList();
        }

        /// <summary>
        /// Reads the request, hands the decision to SaveBlueprint, then answers with the new record
        /// and a fresh list.
        /// </summary>
        private static void SaveRequest(long peer, string name, JObject m)
        {
            string why;
            ZDO bench = BenchOf(peer, m, out why);
            // Missing sizes default to 8 wide, 8 deep and 6 high, which ClampArea bounds later. A
            // name CleanName gives back as null is refused in SaveBlueprint.
            string problem = SaveBlueprint(peer, name, Blueprints.CleanName((string)m["Name"]),
                bench, why, (float?)m["W"] ?? 8f, (float?)m["D"] ?? 8f, (float?)m["H"] ?? 6f, out var record);
            if (problem != null) { Tell(peer, problem, "save"); return; }
            Reply(peer, "saved", new { Id = record.Id, Name = record.Name, Pieces = record.Pieces.Count });
            // The list is sent again so the client sees the new blueprint among its own.
            Reply(peer, "mine", Mine(name));
        }

        /// <summary>The whole of a save once the request is read. Returns why not, or
        /// null with `record` set.</summary>
        internal static string SaveBlueprint(long peer, string name, string title, ZDO bench, string benchWhy,
                                             float w, float d, float h, out BlueprintRecord record)
        {
            record = null;
            if (title == null) return "Give the blueprint a name (3 to 32 letters).";
            if (bench == null) return benchWhy ?? "Stand at a workbench to save a blueprint.";
            string account = AccountOfName(name);
            // A negative cooldown setting counts as zero.
            float cooldown = Mathf.Max(0, Blueprints.SaveCooldownSeconds.Value);
            float last;
            // Example with a 60 s cooldown: a save 45.2 s after the last gives 60 − 45.2 = 14.8,
            // shown as "Wait 15 s". SavedAt is kept only in memory.
            if (SavedAt.TryGetValue(account, out last) && Time.time - last < cooldown)
                return "You saved a blueprint a moment ago. Wait " + Mathf.CeilToInt(cooldown - (Time.time - last)) + " s.";
            // A cap of 0 refuses every save, since any count is at least 0.
            int cap = Mathf.Max(0, Blueprints.MaxPerAccount.Value);
            // Deleted blueprints don't count, and counting goes by MakerAccount alone.
            if (_store.Blueprints.Count(b => !b.Deleted && b.MakerAccount == account) >= cap)
                return "You already keep " + cap + " blueprints.";
            // The bench itself must stand where the player may build, in addition to each piece
            // passing the same test in Capture.
            if (!GhostBuildServer.BuildsHere(peer, bench.GetPosition()))
                return "Save blueprints at a workbench inside a ward where you may build.";
            Vector3 area = Blueprints.ClampArea(w, d, h);
            int skipped, outside;
            List<Blueprints.Piece> pieces = Capture(peer, bench, area, out skipped, out outside);
            // The piece limit is at least 1.
            int pieceCap = Mathf.Max(1, Blueprints.MaxPieces.Value);
            // With nothing captured, the message depends on whether pieces were dropped by the
            // ward test.
            if (pieces.Count == 0) return outside > 0
                ? "Every piece in that area stands outside a ward where you may build."
                : "There is nothing here to draw: build something round the workbench first.";
            if (pieces.Count > pieceCap)
                return "That area holds " + pieces.Count + " pieces; a blueprint holds at most " + pieceCap + ". Make the area smaller.";
            // The size is measured from the captured pieces, not from the requested box.
            Vector3 size = Blueprints.Size(pieces);
            Vector3 at = bench.GetPosition();
            // AtX, AtY and AtZ keep where the bench stood; the pieces themselves hold only local
            // offsets.
            record = new BlueprintRecord
            {
                Id = NewId("bp"), Name = title, Maker = name, MakerAccount = account, Created = Now,
                X = size.x, Y = size.y, Z = size.z, AtX = at.x, AtY = at.y, AtZ = at.z,
                Pieces = pieces.Select(Blueprints.Pack).ToList(),
            };
            // The record is added first, then the first copy is issued into it, and the store is
            // saved once before the mail goes out.
            _store.Blueprints.Add(record);
            SavedAt[account] = Time.time;
            BlueprintCopy copy = Issue(record);
            Save();
            // The maker's first copy arrives by mail and counts against MaxCopies like any later
            // copy.
            Give(name, record, copy);
            Note(name + ": saved " + record.Id + " '" + title + "' (" + pieces.Count + " pieces" +
                 (skipped > 0 ? ", " + skipped + " left out (wards, portals, plants...)" : "") +
                 (outside > 0 ? ", " + outside + " outside the ward" : "") + ")");
            Plugin.Log.LogInfo("Blueprints: " + name + " saved '" + title + "' (" + record.Id + ", " +
                               pieces.Count + " pieces) at " + at.ToString("F0"));
            return null;
        }

        // Makes one copy out of a blueprint: the scroll's seal, with a new serial.
        private static BlueprintCopy Issue(BlueprintRecord r)
        {
            // A serial is "c" plus 12 hex digits, stamped with the issue time.
            BlueprintCopy copy = new BlueprintCopy { Serial = NewId("c"), Issued = Now };
            // Adding the copy to the record makes its serial known to CopyOf and CheckSave; the
            // caller must Save.
            r.Copies.Add(copy);
            return copy;
        }

        // The packed scroll for one copy, carrying its id, serial and seal.
        internal static string ItemData(BlueprintRecord r, BlueprintCopy c)
        {
            // When the scroll comes back, only the id, serial and seal are checked; the name,
            // maker and piece count are for display.
            Dictionary<string, string> custom = new Dictionary<string, string>
            {
                ["ValheimMMO.Blueprint"] = r.Id,
                ["ValheimMMO.BlueprintCopy"] = c.Serial,
                ["ValheimMMO.BlueprintSig"] = Sign(r.Id, c.Serial),
                ["ValheimMMO.BlueprintName"] = r.Name,
                ["ValheimMMO.BlueprintMaker"] = r.Maker,
                ["ValheimMMO.BlueprintPieces"] = r.Pieces.Count.ToString(),
            };
            // Always a single scroll of quality 1; CopyOf requires a stack of exactly 1.
            return WritePacked("MMO_Blueprint", 1, 1, custom);
        }

        /// <summary>A copy arrives in the player's mail.</summary>
        private static void Give(string name, BlueprintRecord r, BlueprintCopy c)
        {
            // Sent through MailServer with an amount of 0 and a label tied to the serial.
            MailServer.Give(name, 0, new List<string> { ItemData(r, c) }, "Blueprint",
                "blueprint:" + c.Serial, "mail");
        }

        /// <summary>
        /// Builds the escrow claim for the copy price from Blueprints.CopyPrice.
        /// </summary>
        private static EscrowClaim PriceClaim(out string text)
        {
            EscrowClaim claim = new EscrowClaim();
            Dictionary<string, int> price = Blueprints.CopyPrice();
            foreach (KeyValuePair<string, int> need in price)
            {
                // A price item with no ItemDrop prefab is left out of the claim but still named in
                // the text, which is built from the full price.
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(need.Key) : null;
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                // Each claim key pairs the item name with its prefab's default quality.
                if (drop != null) claim.Add(EscrowItems.Key(need.Key, drop.m_itemData.m_quality), need.Value);
            }
            text = GhostBuild.Describe(price);
            return claim;
        }

        /// <summary>
        /// Used as the precheck and again at commit, so a copy that passed once is refused if the
        /// record was deleted or its copy count filled in between.
        /// </summary>
        private static string CopyProblem(long peer, string name, BlueprintRecord r)
        {
            if (r == null || r.Deleted) return "That blueprint no longer exists.";
            if (!MakersAccount(r, name)) return "Only its maker can copy a blueprint.";
            // The limit is at least 1 and counts every copy, the maker's first included. With a
            // limit of 5, the first copy plus four bought ones fill it.
            if (r.Copies.Count >= Mathf.Max(1, Blueprints.MaxCopies.Value))
                return r.Name + " has been copied " + r.Copies.Count + " times, the most a blueprint may be.";
            // The workbench scan runs after the record checks.
            if (!AtWorkbench(peer)) return "Stand at a workbench to copy a blueprint.";
            return null;
        }

        /// <summary>
        /// Looks up the record and price once, then passes EscrowPurchase a check, a commit step
        /// and a result callback.
        /// </summary>
        private static void Copy(long peer, string name, string id, long escrow)
        {
            string price;
            // r may be null; CopyProblem turns that into a message rather than failing.
            BlueprintRecord r = Find(id);
            EscrowClaim claim = PriceClaim(out price);
            EscrowPurchase.Run(peer, name, "blueprint copy", claim, escrow,
                () => CopyProblem(peer, name, r),
                delegate
                {
                    // The check is repeated inside the commit step because state may have changed
                    // since the first check.
                    string problem = CopyProblem(peer, name, r);
                    if (problem != null) return problem;
                    // Issuing, saving and mailing happen only after the check passes, so a refused
                    // commit leaves the record as it was.
                    BlueprintCopy copy = Issue(r);
                    Save();
                    Give(name, r, copy);
                    Note(name + ": copied " + r.Id + " (" + copy.Serial + ") for " + price);
                    return null;
                },
                delegate(bool ok, string why)
                {
                    // Success sends a confirmation and then a fresh list; failure sends the reason
                    // as a message.
                    if (ok) Reply(peer, "copied", new { Id = r.Id, Name = r.Name });
                    else Tell(peer, why, "copy");
                    if (ok) Reply(peer, "mine", Mine(name));
                });
        }

        /// <summary>Why a request about this scroll must be refused, or null with the
        /// record and copy set. A scroll whose seal fails is forged or stale.</summary>
        internal static string CopyOf(string name, string data, out BlueprintRecord r, out BlueprintCopy c,
                                      out bool forged)
        {
            r = null; c = null; forged = false;
            string prefab;
            int stack, quality;
            Dictionary<string, string> custom;
            // The scroll must decode, be an MMO_Blueprint and be a single item.
            if (!ReadPacked(data, out prefab, out stack, out quality, out custom) ||
                prefab != "MMO_Blueprint" || stack != 1)
                return "That is not a blueprint.";
            string id = V(custom, "ValheimMMO.Blueprint");
            string serial = V(custom, "ValheimMMO.BlueprintCopy");
            // A bad seal is flagged as forged before any lookup, so an id that was never sealed
            // never reaches Find.
            if (!Genuine(id, serial, V(custom, "ValheimMMO.BlueprintSig"))) { forged = true; return "That blueprint is not genuine."; }
            r = Find(id);
            // A correctly sealed scroll whose record is gone is not flagged as forged.
            if (r == null) return "That blueprint no longer exists.";
            c = r.Copies.FirstOrDefault(x => x.Serial == serial);
            // A valid seal on a serial the record doesn't hold is flagged as forged, like a bad
            // seal.
            if (c == null) { forged = true; return "That blueprint is not genuine."; }
            // Deleted records and voided copies share one message.
            if (r.Deleted || c.State == "void") return "That blueprint no longer exists.";
            if (c.State == "used") return "That copy has been used already.";
            // An unbound copy may be used by whoever holds it; a bound one only by its holder,
            // compared through ServerPlayers.Same.
            if (c.BoundTo != null && !ServerPlayers.Same(c.BoundTo, name))
                return "That copy is bound to " + c.BoundTo + ".";
            return null;
        }

        /// <summary>
        /// Whether this player may plan this piece kind.
        /// </summary>
        private static bool Knows(long peer, Piece piece)
        {
            if (piece == null) return false;
            // For the host's own peer, the answer comes from the local player: a known recipe or
            // the no-cost cheat. With no local player, it is allowed.
            if (EscrowLedger.IsHost(peer))
                return Player.m_localPlayer == null || Player.m_localPlayer.IsRecipeKnown(piece.m_name)
                    || Player.m_localPlayer.NoCostCheat();
            // Without the character server nothing is checked, and GM peers know every piece.
            if (!CharacterServer.Active) return true;
            if (CharacterServer.IsGmPeer(peer)) return true;
            // Other players are checked against the known list in their last good character save,
            // by the piece's m_name; with no save, nothing is known.
            SaveSummary sum = CharacterServer.LastGoodOf(peer);
            return sum != null && sum.Known.Contains(piece.m_name);
        }

        /// <summary>The pieces a copy would lay out for this player here. Kinds they can't
        /// plan or don't know yet come back in `Unknown`; pieces that would stand where
        /// they may not build are counted in `Blocked`.</summary>
        internal static Layout Lay(long peer, BlueprintRecord r, Vector3 anchor, float yaw)
        {
            Layout lay = new Layout();
            HashSet<string> unknown = new HashSet<string>();
            // Each stored piece is checked again for this player now, since the placer may not
            // know pieces the saver knew.
            foreach (Blueprints.Piece piece in Blueprints.UnpackAll(r.Pieces))
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(piece.Prefab);
                Piece ghost = prefab != null ? prefab.GetComponent<Piece>() : null;
                // Missing or unplannable prefabs are listed by prefab name, but unknown recipes
                // below are listed by piece name, so Unknown can hold both kinds of name.
                if (ghost == null || GhostBuild.WhyNotPlannable(prefab) != null) { unknown.Add(piece.Prefab); continue; }
                if (!Knows(peer, ghost)) { unknown.Add(ghost.m_name); continue; }
                // Turns the stored local offset into a world spot using the anchor and the chosen
                // yaw.
                Blueprints.Place(piece, anchor, yaw, out Vector3 at, out Quaternion rot);
                // A spot problem is taken first; otherwise the ward test decides.
                string spot = GhostBuildServer.SpotProblem(peer, at)
                    ?? (GhostBuildServer.BuildsHere(peer, at) ? null : "Every piece must stand inside a ward where you may build.");
                // Every blocked piece is counted, but only the first reason is kept.
                if (spot != null) { lay.Blocked++; if (lay.BlockedWhy == null) lay.BlockedWhy = spot; continue; }
                // Keep holds world positions and rotations, ready for MakeGhost.
                lay.Keep.Add(new KeyValuePair<string, Blueprints.Piece>(piece.Prefab,
                    new Blueprints.Piece { Prefab = piece.Prefab, Pos = at, Rot = rot }));
            }
            lay.Unknown = unknown.ToList();
            return lay;
        }

        /// <summary>The copy as it stands against this player now: checked, laid out.
        /// Returns why not, or null with r/c/lay set.</summary>
        private static string LayoutProblem(long peer, string name, string data, Vector3 anchor, float yaw,
                                            out BlueprintRecord r, out BlueprintCopy c, out Layout lay)
        {
            // r and c come from CopyOf; lay stays null when the copy check or the distance check
            // fails.
            lay = null;
            string why = CopyOf(name, data, out r, out c, out bool forged);
            // A forged scroll is reported to AntiCheat under the peer's account, or "?" when the
            // peer has none.
            if (forged) AntiCheat.Report(GhostBuildServer.AccountOfPeer(peer) ?? "?", name,
                "blueprint: a copy the server never made (" + why + ")", true);
            if (why != null) return why;
            Vector3? at = GhostBuildServer.Where(peer);
            // The anchor must be within GhostBuild.PlaceRange of where the player stands.
            if (at == null || Vector3.Distance(at.Value, anchor) > GhostBuild.PlaceRange.Value)
                return "That is too far away: stand where you want the build.";
            lay = Lay(peer, r, anchor, yaw);
            // A single blocked piece refuses the whole copy, while unknown kinds are only left
            // out.
            if (lay.Blocked > 0) return lay.Blocked + " of its pieces would stand where you can't build: " + lay.BlockedWhy;
            if (lay.Keep.Count == 0) return "You know none of its pieces yet.";
            // There must be room for every kept plan under the player's own plan limit.
            if (GhostBuildServer.RoomFor(peer) < lay.Keep.Count)
                return "That needs room for " + lay.Keep.Count + " plans; you may have " + GhostBuild.MaxPerAccount.Value +
                       " at once. Build or remove some first.";
            // Plans already within the area radius plus the new ones must not exceed MaxPerArea.
            // Example: 40 nearby plus 30 new against a limit of 64 gives 70 > 64, so the copy is
            // refused.
            if (GhostBuildServer.CountNear(anchor, Mathf.Max(1f, GhostBuild.AreaRadius.Value)) + lay.Keep.Count
                > Mathf.Max(0, GhostBuild.MaxPerArea.Value))
                return "There are too many planned pieces around here.";
            return null;
        }

        private static void PlaceRequest(long peer, string name, JObject m, long escrow)
        {
            // A missing item reads as "", which CopyOf refuses as not a blueprint.
            string data = (string)m["Item"] ?? "";
            Vector3 anchor = new Vector3((float?)m["X"] ?? 0f, (float?)m["Y"] ?? 0f, (float?)m["Z"] ?? 0f);
            // Yaw wraps into [0, 360), so −90 becomes 270 and 450 becomes 90.
            float yaw = Mathf.Repeat((float?)m["Yaw"] ?? 0f, 360f);
            Place(peer, name, data, anchor, yaw, escrow);
        }

        /// <summary>Lays a copy out: the scroll is taken through escrow, the copy is spent
        /// and every piece it keeps becomes a plan at once. A refusal gives the scroll back.</summary>
        internal static void Place(long peer, string name, string data, Vector3 anchor, float yaw, long escrow)
        {
            // Non-finite coordinates or a NaN yaw are refused before any lookup.
            if (float.IsNaN(anchor.x) || float.IsNaN(anchor.y) || float.IsNaN(anchor.z) ||
                float.IsInfinity(anchor.x) || float.IsInfinity(anchor.y) || float.IsInfinity(anchor.z) || float.IsNaN(yaw))
            { EscrowLedger.End(peer, escrow, true, "bad spot"); Tell(peer, "You can't build there.", "place"); return; }
            // The escrow claim is the scroll itself, with a count of at least one; if the data
            // doesn't parse, the claim stays empty.
            EscrowClaim claim = new EscrowClaim();
            string scrollPrefab; int scrollStack;
            if (EscrowItems.OfPacked(data, out scrollPrefab, out scrollStack))
                claim.Add(scrollPrefab, Mathf.Max(1, scrollStack));
            string serial = null;
            string why = LayoutProblem(peer, name, data, anchor, yaw, out BlueprintRecord r, out BlueprintCopy c, out Layout lay);
            // The serial is locked only after the full layout check has passed.
            if (why == null && c != null)
            {
                serial = c.Serial;
                // Busy.Add fails while another layout of the same serial is in flight. This call
                // then returns early and never releases a lock it does not hold.
                if (!Busy.Add(serial)) why = "That copy is being laid out already.";
            }
            if (why != null)
            {
                EscrowLedger.End(peer, escrow, true, why);
                Note(name + ": place refused: " + why);
                // lay.Unknown is sent back when the layout got that far; otherwise an empty list.
                Reply(peer, "placed", new { Ok = false, Why = why, Unknown = (lay != null ? lay.Unknown : null) ?? new List<string>() });
                return;
            }
            EscrowPurchase.Run(peer, name, "blueprint", claim, escrow,
                () => LayoutProblem(peer, name, data, anchor, yaw, out _, out _, out _),
                delegate
                {
                    // The commit step runs the whole check again and uses the fresh results, not
                    // r, c and lay from above.
                    string problem = LayoutProblem(peer, name, data, anchor, yaw, out BlueprintRecord record, out BlueprintCopy copy, out Layout built);
                    if (problem != null) return problem;
                    // The copy is marked used and saved before any plan is made.
                    copy.State = "used";
                    copy.UsedBy = name;
                    copy.UsedAt = Now;
                    Save();
                    foreach (KeyValuePair<string, Blueprints.Piece> plan in built.Keep)
                        GhostBuildServer.MakeGhost(peer, plan.Key, plan.Value.Pos, plan.Value.Rot, record.Id);
                    Note(name + ": laid out " + record.Id + " (" + copy.Serial + ") at " + anchor.ToString("F1") + ": " +
                         built.Keep.Count + " plans, " + built.Unknown.Count + " kinds left out");
                    Plugin.Log.LogInfo("Blueprints: " + name + " laid out '" + record.Name + "' (" +
                                       built.Keep.Count + " plans) at " + anchor.ToString("F0"));
                    Reply(peer, "placed", new { Ok = true, Count = built.Keep.Count, Name = record.Name, Unknown = built.Unknown, Why = "" });
                    return null;
                },
                delegate(bool ok, string why2)
                {
                    // The lock is released whether the result is success or failure. A failure
                    // reported here carries an empty Unknown list.
                    Busy.Remove(serial);
                    if (!ok)
                    {
                        Note(name + ": place refused: " + why2);
                        Reply(peer, "placed", new { Ok = false, Why = why2, Unknown = new List<string>() });
                    }
                });
        }

        /// <summary>What a client is shown of a blueprint; `pieces` adds its packed pieces
        /// unless it is deleted.</summary>
        internal static BlueprintView ViewOf(BlueprintRecord r, string viewer, bool pieces)
        {
            if (r == null) return null;
            return new BlueprintView
            {
                Id = r.Id, Name = r.Name, Maker = r.Maker, Created = r.Created,
                Count = r.Pieces.Count, Copies = r.Copies.Count, Mine = MakersAccount(r, viewer),
                Deleted = r.Deleted, X = r.X, Y = r.Y, Z = r.Z,
                Pieces = pieces && !r.Deleted ? r.Pieces.ToList() : new List<string>(),
            };
        }

        /// <summary>
        /// Any id can be previewed, not only the player's own; a deleted record still comes back,
        /// marked and without pieces.
        /// </summary>
        private static void Preview(long peer, string name, string id)
        {
            BlueprintRecord r = Find(id);
            if (r == null) Reply(peer, "preview", new { Id = id, Error = "That blueprint no longer exists." });
            else Reply(peer, "preview", ViewOf(r, name, true));
        }

        /// <summary>What `mine` sends: the player's own blueprints, newest first, the copy
        /// price and the save cap.</summary>
        internal static object Mine(string name)
        {
            // Reads _store directly, so it needs a loaded world; OnRequest checks Active before
            // calling it.
            return new
            {
                List = _store.Blueprints.Where(b => !b.Deleted && MakersAccount(b, name)).OrderByDescending(b => b.Created)
                    .Select(b => ViewOf(b, name, false)).ToArray(),
                Price = GhostBuild.Describe(Blueprints.CopyPrice()),
                Cap = Blueprints.MaxPerAccount.Value,
            };
        }

        /// <summary>Why `sender` may not pass `data` on, or null: a copy the server did not
        /// make is refused, and only the maker may pass on a copy that is not bound.</summary>
        public static string TransferProblem(string sender, string data)
        {
            string prefab;
            Dictionary<string, string> custom;
            int stack, quality;
            // Non-blueprint items pass with null, and so does every item while the server is
            // inactive.
            if (!Active || !ReadPacked(data, out prefab, out stack, out quality, out custom) ||
                prefab != "MMO_Blueprint") return null;
            // The same check as a use, with the sender as holder: bad seals and missing, spent,
            // voided or elsewhere-bound copies are refused.
            string forged = CopyOf(sender, data, out BlueprintRecord r, out BlueprintCopy c, out bool bad);
            // A forged scroll is reported under the account AccountOfName gives for the sender.
            if (bad) AntiCheat.Report(AccountOfName(sender), sender, "blueprint: tried to pass on a copy the server never made", true);
            if (forged != null) return forged;
            // A copy the sender didn't make can't be passed on at all.
            if (!MakersAccount(r, sender))
                return "Only its maker can sell or give away a blueprint. A copy you were given is yours alone.";
            // A maker's copy that has already been bound to someone can't be passed on again.
            if (c.BoundTo != null) return "That copy is bound to " + c.BoundTo + ".";
            return null;
        }

        /// <summary>`data` bound to `to` when it is a copy going to someone other than its
        /// maker; the copy's record is bound to whoever it first goes to.</summary>
        public static string BindFor(string to, string data)
        {
            // With the server inactive or an empty recipient, the data comes back untouched.
            if (!Active || string.IsNullOrEmpty(to)) return data;
            string prefab;
            Dictionary<string, string> custom;
            int stack, quality;
            if (!ReadPacked(data, out prefab, out stack, out quality, out custom) ||
                prefab != "MMO_Blueprint") return data;
            BlueprintRecord r = Find(V(custom, "ValheimMMO.Blueprint"));
            BlueprintCopy c = r != null ? r.Copies.FirstOrDefault(x => x.Serial == V(custom, "ValheimMMO.BlueprintCopy")) : null;
            // Unknown records or serials, and copies going to their maker, pass unchanged.
            if (r == null || c == null || MakersAccount(r, to)) return data;
            // The item is marked with the bind flag and the recipient's name.
            custom["ValheimMMO.Bind"] = "BoP";
            custom["ValheimMMO.BoundTo"] = to;
            // The record's BoundTo is set only the first time. Later passes change the item's
            // mark, but CopyOf checks the record's first holder.
            if (c.BoundTo == null) { c.BoundTo = to; Save(); Note("copy " + c.Serial + " of " + r.Id + " bound to " + to); }
            // Rewritten with the same prefab, stack and quality.
            return WritePacked(prefab, stack, quality, custom);
        }

        /// <summary>BindFor over a list of packed items.</summary>
        public static List<string> BindFor(string to, List<string> items)
        {
            // A null list passes as null; otherwise each entry is mapped in order.
            return items == null ? null : items.Select(d => BindFor(to, d)).ToList();
        }

        /// <summary>BindFor over stored items; an entry that changes is copied.</summary>
        public static List<StoredItem> BindFor(string to, List<StoredItem> items)
        {
            // A null list, or any list while the server is inactive, comes back as the same list.
            if (items == null || !Active) return items;
            return items.Select(i =>
            {
                // Only entries marked MMO_Blueprint go through BindFor; nulls and other entries
                // are kept as they are.
                if (i == null || i.Prefab != "MMO_Blueprint") return i;
                string data = BindFor(to, i.Data);
                // An entry whose data comes back unchanged keeps its instance. A bound one becomes
                // a new StoredItem with the same fields and the new data, leaving the original
                // entry untouched.
                return data == i.Data ? i : new StoredItem
                {
                    Data = data, Prefab = i.Prefab, Name = i.Name, Type = i.Type, Stack = i.Stack,
                    Quality = i.Quality, Rarity = i.Rarity, ItemLevel = i.ItemLevel, Tier = i.Tier,
                };
            }).ToList();
        }

        /// <summary>The name a blueprint copy shows (the record's name, else the one it
        /// carries), or null when the data is not a blueprint.</summary>
        public static string NameFor(Dictionary<string, string> custom)
        {
            string id;
            // With no blueprint id in the data the item is not a blueprint, and null is returned.
            if (custom == null || !custom.TryGetValue("ValheimMMO.Blueprint", out id)) return null;
            // The record's name wins; the name carried in the item is used only when Find returns
            // nothing.
            string title = Find(id)?.Name, inData;
            if (title == null) title = custom.TryGetValue("ValheimMMO.BlueprintName", out inData) ? inData : null;
            // An empty or missing name shows as "Blueprint: unnamed".
            return "Blueprint: " + (string.IsNullOrEmpty(title) ? "unnamed" : title);
        }

        /// <summary>Whether this save leaves the server's ledger unable to explain it: two
        /// copies of one serial, one the server did not make, or one already used. `before`
        /// lets a copy that was already on the sheet stay.</summary>
        public static string CheckSave(string character, SaveSummary before, SaveSummary now)
        {
            if (now?.Blueprints == null || now.Blueprints.Count == 0) return null;
            HashSet<string> serials = new HashSet<string>(StringComparer.Ordinal);
            foreach (string text in now.Blueprints)
            {
                // Each entry is id|serial|seal split on '|', and any missing part reads as "".
                string[] f = text.Split('|');
                string id = f.Length > 0 ? f[0] : "", serial = f.Length > 1 ? f[1] : "", sig = f.Length > 2 ? f[2] : "";
                // Each id|serial pair must be unique within this save; a second entry for one pair
                // refuses the whole save.
                if (!serials.Add(id + "|" + serial)) return "two copies of one blueprint copy (" + id + "/" + serial + ")";
                // Entries present unchanged in the previous save skip the seal and used checks, so
                // a copy the player already held stays.
                if ((before == null || !before.Blueprints.Contains(text)) && !Genuine(id, serial, sig))
                    return "a blueprint the server never made (" + id + "/" + serial + ")";
                BlueprintRecord r = Find(id);
                BlueprintCopy c = r?.Copies.FirstOrDefault(x => x.Serial == serial);
                // A copy the record marks as used may not newly appear. A serial the record
                // doesn't hold skips this check, having already passed the seal check.
                if (c != null && c.State == "used" && (before == null || !before.Blueprints.Contains(text)))
                    return "a blueprint copy that was used already (" + id + "/" + serial + ")";
            }
            return null;
        }

        /// <summary>The GM's view of the books, filtered by name, maker or id (empty for all),
        /// newest first, at most 40. Deleted blueprints are kept in the list, marked.</summary>
        public static object GmList(string filter, out string message)
        {
            // The filter is trimmed, and an empty filter matches everything.
            filter = (filter ?? "").Trim();
            // Name and maker match as case-insensitive substrings, while the id must match
            // exactly; deleted records stay in.
            List<BlueprintRecord> shown = (_store?.Blueprints ?? new List<BlueprintRecord>()).Where(b =>
                filter.Length == 0 || b.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0
                || b.Maker.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0 || b.Id == filter)
                .OrderByDescending(b => b.Created).Take(40).ToList();
            // The message names only the first 10 of up to 40 matches; the returned array holds
            // all of them.
            message = shown.Count == 0 ? "No blueprints found." : shown.Count + " blueprint(s): " +
                string.Join("; ", shown.Take(10).Select(b => b.Id + " '" + b.Name + "' by " + b.Maker +
                " (" + b.Pieces.Count + " pieces, " + b.Copies.Count + " copies" + (b.Deleted ? ", deleted" : "") + ")")
                .ToArray());
            // Used counts only copies marked used, so voided copies are not counted there.
            return shown.Select(b => new
            {
                b.Id, b.Name, b.Maker, b.Created, Pieces = b.Pieces.Count, b.Copies.Count,
                Used = b.Copies.Count(c => c.State == "used"), b.Deleted,
            }).ToArray();
        }

        /// <summary>The GM's look at one blueprint: meta, its pieces grouped by kind, and
        /// every copy with its state and holder. Errors when the id is unknown.</summary>
        public static object GmInspect(string id, out string message)
        {
            // An unknown id throws ArgumentException rather than returning null.
            BlueprintRecord r = Find(id) ?? throw new ArgumentException("No such blueprint.");
            // Pieces are unpacked and grouped by prefab, most common first, each written as the
            // prefab name followed by "x" and its count.
            string[] sample = Blueprints.UnpackAll(r.Pieces).GroupBy(p => p.Prefab).OrderByDescending(g => g.Count())
                .Select(g => g.Key + " x" + g.Count()).ToArray();
            // The message shows at most 8 kinds; "given away" counts copies that have a BoundTo.
            message = r.Id + " '" + r.Name + "' by " + r.Maker + ", saved at " + r.AtX.ToString("0") + " " + r.AtY.ToString("0") + " " +
                r.AtZ.ToString("0") + ": " + r.Pieces.Count + " pieces (" + string.Join(", ", sample.Take(8).ToArray()) +
                "), " + r.Copies.Count + " copies (" + r.Copies.Count(c => c.State == "used") + " used, " +
                r.Copies.Count(c => c.BoundTo != null) + " given away)" + (r.Deleted ? ", deleted by " + r.DeletedBy : "");
            return new
            {
                r.Id, r.Name, r.Maker, r.MakerAccount, r.Created, r.Deleted, r.DeletedBy, r.DeletedWhy,
                Size = new[] { r.X, r.Y, r.Z }, At = new[] { r.AtX, r.AtY, r.AtZ }, Sample = sample,
                Copies = r.Copies.Select(c => new { c.Serial, c.Issued, c.State, c.BoundTo, c.UsedBy, c.UsedAt }).ToArray(),
            };
        }

        /// <summary>Deletes a blueprint: every copy not yet used stops working, and the
        /// plans already laid out are left alone.</summary>
        public static string GmDelete(string id, string by, string why)
        {
            // An unknown id and an already deleted record both throw.
            BlueprintRecord r = Find(id) ?? throw new ArgumentException("No such blueprint.");
            if (r.Deleted) throw new InvalidOperationException("That blueprint is deleted already.");
            // The record is kept and marked rather than removed, so old scrolls still resolve and
            // GmList still shows it.
            r.Deleted = true; r.DeletedBy = by; r.DeletedWhy = why;
            // Only issued copies become void; used copies keep their state and usage details.
            foreach (BlueprintCopy c in r.Copies) if (c.State == "issued") c.State = "void";
            Save();
            Note(by + " deleted " + r.Id + " '" + r.Name + "' (" + why + ")");
            Plugin.Log.LogInfo("Blueprints: " + by + " deleted '" + r.Name + "' (" + r.Id + ") by " + r.Maker + ": " + why);
            // The count in the message includes every copy, used ones too.
            return "Deleted blueprint '" + r.Name + "' by " + r.Maker + "; its " + r.Copies.Count + " copies no longer work.";
        }

        /// <summary>
        /// Scratch list shared by AtWorkbench and Capture; each clears it before and after use.
        /// </summary>
        private static readonly List<ZDO> Found = new List<ZDO>();

        /// <summary>
        /// What Lay returns for one copy at one spot.
        /// </summary>
        public class Layout
        {
            /// <summary>
            /// How many pieces would stand where the player may not build; any number above zero
            /// makes LayoutProblem refuse the copy.
            /// </summary>
            public int Blocked;
            /// <summary>
            /// The first reason found for a blocked piece.
            /// </summary>
            public string BlockedWhy;
            /// <summary>
            /// Prefab name paired with a piece in world position and rotation, ready for MakeGhost.
            /// </summary>
            public List<KeyValuePair<string, Blueprints.Piece>> Keep = new List<KeyValuePair<string, Blueprints.Piece>>();
            /// <summary>
            /// Piece kinds left out because they can't be planned or aren't known, one entry per
            /// kind.
            /// </summary>
            public List<string> Unknown = new List<string>();
        }
    }
}
