/*
 * Keeps each character's learned sailing tier on the server in a JSON file and enforces it. Tick
 * is called repeatedly: it registers the request handler once per ZRoutedRpc instance, loads the
 * store on first need, and runs Police at most once a second to clear the helm of a ship held by
 * someone below its tier. Client requests are "hello", answered with the sender's tier, or
 * "learn", run through EscrowPurchase with LearnProblem as the check and Learn as the commit.
 * Store keys are lowercased character names, so every lookup, grant and forget lowercases too.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Newtonsoft.Json;
using ValheimMMO.Core;
using ValheimMMO.Pets;
using ValheimMMO.Server;

namespace ValheimMMO.Sailing
{
    /// <summary>
    /// Who may captain what. The server keeps the sailing tier each character has learned,
    /// keyed by character name, in a file. It sells tiers through escrow and, once a second,
    /// takes the helm back from a player who holds a ship above their tier.
    /// </summary>
    public static class SailingServer
    {
        public const string ReqRpc = "ValheimMMO_Sailing";
        public const string ReplyRpc = "ValheimMMO_SailingReply";

        public class Store
        {
            /// <summary>
            /// Values come from Learn or AdminGrant, which only write 1 up to the number of catalog
            /// tiers; a missing key means tier 0.
            /// </summary>
            public Dictionary<string, int> Tiers = new Dictionary<string, int>();   // character -> sailing tier bought
        }
        private static Store _store;
        /// <summary>
        /// The instance the request handler was registered on; a different instance gets the
        /// handler once, the same one never twice.
        /// </summary>
        private static ZRoutedRpc _registeredOn;
        /// <summary>
        /// Time.time at which Police may run next.
        /// </summary>
        private static float _nextPolice;

        private static string FilePath => Path.Combine(Paths.ConfigPath, "ValheimMMO", "sailing.json");

        public static bool Active => SailingCatalog.On && ZNet.instance != null && ZNet.instance.IsServer();

        public static void Tick()
        {
            SailRaceServer.Tick();

            if (!Active || ZRoutedRpc.instance == null)
            {
                // With no ZNet at all, forget both so the next session registers again and rereads
                // the file; when only sailing is off they are kept.
                if (ZNet.instance == null) { _registeredOn = null; _store = null; }
                return;
            }
            if (!ReferenceEquals(_registeredOn, ZRoutedRpc.instance))
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<ZPackage>(ReqRpc, RPC_Request);
            }
            if (_store == null) Load();

            // Take back helms held without the tier, once a second.
            if (UnityEngine.Time.time >= _nextPolice) { _nextPolice = UnityEngine.Time.time + 1f; Police(); }
        }

        private static void Load()
        {
            try
            {
                // A null result from the loader falls back to an empty store.
                _store = AtomicFile.Load(FilePath, "SailingServer", s => JsonConvert.DeserializeObject<Store>(s)) ?? new Store();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Sailing: could not read " + FilePath + ": " + e.Message);
                // The unreadable file is copied aside to ".bad", replacing an earlier copy, and
                // the server goes on with an empty store; the next Save overwrites the original.
                File.Copy(FilePath, FilePath + ".bad", overwrite: true);
                _store = new Store();
            }
        }

        private static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            AtomicFile.WriteAllText(FilePath, JsonConvert.SerializeObject(_store, Formatting.Indented));
        }

        /// <summary>Sailing tier a character has learned, 0 for none.</summary>
        public static int TierOf(string character)
        {
            if (_store == null) Load();
            // A null name gives 0.
            return character != null && _store.Tiers.TryGetValue(character.ToLowerInvariant(), out int t) ? t : 0;
        }

        /// <summary>The character name of a peer.</summary>
        public static string NameOf(long peer) => PetServer.NameOfPeer(peer);

        public static int TierOfPeer(long peer) => TierOf(NameOf(peer));

        private static void RPC_Request(long sender, ZPackage pkg)
        {
            if (_store == null) Load();
            string op = pkg.ReadString();
            string name = NameOf(sender);
            // A sender without a character name gets no reply at all.
            if (string.IsNullOrEmpty(name)) return;

            if (op == "hello") { SendMine(sender, name); return; }
            if (op != "learn") return;

            // Read order must match the client's writes: id, tier, price, quest. The client's
            // price is only compared with the current price in LearnProblem; the escrow claims the
            // catalog price, 0 for an unknown tier.
            int id = pkg.ReadInt(), tier = pkg.ReadInt();
            long price = pkg.ReadLong(), quest = pkg.ReadLong();
            SailingTier t = SailingCatalog.Tier(tier);

            EscrowPurchase.Run(
                sender, name, "sailing " + tier,
                new EscrowClaim { Gold = t?.Price ?? 0 }, quest,
                () => LearnProblem(name, tier, price),
                () => Learn(name, tier, price),
                (ok, why) =>
                {
                    Note(name, ok ? $"learned sailing tier {tier}" : "refused learn: " + why);
                    Result(sender, id, ok, why ?? $"You learned {t.Name}. You may captain a {t.Ship}, and Sailing can grow to {t.SkillCap}.");
                    // After every outcome the sender gets their tier again, so the client's view
                    // follows the store.
                    SendMine(sender, name);
                });
        }

        /// <summary>Why a character may not learn this tier right now, or null.</summary>
        public static string LearnProblem(string name, int tier, long price)
        {
            SailingTier t = SailingCatalog.Tier(tier);
            if (t == null) return "There is no such sailing skill.";
            int have = TierOf(name);
            if (have >= tier) return "You already know " + t.Name + ".";
            // Tiers go in order: with tier 1 known, asking for tier 3 gives "Learn Seafarer
            // first."
            if (have < tier - 1) return "Learn " + SailingCatalog.Tier(tier - 1).Name + " first.";
            if (price != t.Price) return "The price has changed; try again.";
            // The level check runs only on a dedicated server with the character server active.
            CharacterServer.Record rec = CharacterServer.Active && ZNet.instance.IsDedicated()
                ? CharacterServer.ByName(name) : null;
            // Two levels of slack: a level 46 character may learn a tier needing 48, since 46 + 2
            // is not below 48.
            if (rec != null && rec.Level + 2 < t.Level) return $"{t.Name} needs level {t.Level}.";
            return null;
        }

        public static string Learn(string name, int tier, long price)
        {
            // The check runs again here, so a change between the escrow's check and this commit is
            // still caught; the store is written to disk at once.
            string why = LearnProblem(name, tier, price);
            if (why != null) return why;
            SailingTier t = SailingCatalog.Tier(tier);
            _store.Tiers[name.ToLowerInvariant()] = tier;
            Save();
            Plugin.Log.LogInfo("Sailing: " + name + " learned " + t.Name);
            return null;
        }

        /// <summary>Takes the helm back from a player who holds a ship above their sailing tier, and tells them why.</summary>
        private static void Police()
        {
            if (ZDOMan.instance == null) return;
            // Works on a snapshot of the instances, skipping any entry that is not a Ship or has
            // no valid ZDO.
            foreach (IMonoUpdater m in Ship.Instances.ToList())
            {
                Ship s = m as Ship;
                if (s == null) continue;
                ZNetView nv = s.GetComponent<ZNetView>();
                ZDO z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
                if (z == null) continue;

                // The helm field holds a player id, not a peer uid; 0 means nobody holds it.
                long owner = z.GetLong(ZDOVars.s_user, 0);
                if (owner == 0) continue;
                int tier = SailingCatalog.TierFor(s);
                if (tier == 0) continue;                                  // a raft, a race boat, or sailing off

                // Held by a player's id; the peer that plays it is policed.
                long peer = PeerOfPlayerId(owner);
                if (peer == 0) continue;
                string who = NameOf(peer);
                if (string.IsNullOrEmpty(who) || TierOf(who) >= tier) continue;

                string refusal = SailingCatalog.Refusal(s, TierOf(who));
                // Clearing the user and the forward setting frees the helm; since Police runs
                // every second, a player who grabs it again loses it again within a second.
                ZdoTake.ToServer(z);                         // own the ZDO before writing it
                z.Set(ZDOVars.s_user, 0L);
                z.Set(ZDOVars.s_forward, 0, false);
                Note(who, $"took back the helm of a {SailingCatalog.ShipName(s)} {z.m_uid}");
                Deny(peer, refusal, release: true);
            }
        }

        /// <summary>Player id -> the peer that owns it, the host its own character. A dedicated server owns nobody.</summary>
        public static long PeerOfPlayerId(long playerId)
        {
            if (playerId == 0) return 0;
            // The host's own player is matched through the local player and answers with this
            // instance's uid.
            if (!ZNet.instance.IsDedicated() && Player.m_localPlayer != null &&
                Player.m_localPlayer.GetPlayerID() == playerId) return ZNet.GetUID();
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                // Other peers are matched by the player id in their character ZDO; a peer without
                // a character is skipped.
                ZDO z = peer.m_characterID.IsNone() ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
                if (z != null && z.GetLong(ZDOVars.s_playerID, 0) == playerId) return peer.m_uid;
            }
            return 0;
        }

        private static void Reply(long peer, string op, Action<ZPackage> body)
        {
            // Every reply starts with its op string, then the body the caller writes.
            ZPackage pkg = new ZPackage();
            pkg.Write(op);
            body?.Invoke(pkg);
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, ReplyRpc, pkg);
        }

        private static void Result(long peer, int id, bool ok, string message) =>
            Reply(peer, "result", p => { p.Write(id); p.Write(ok); p.Write(message ?? ""); });

        private static void SendMine(long peer, string name) =>
            Reply(peer, "mine", p => p.Write(TierOf(name)));

        /// <summary>
        /// Uses the same reply channel with op "deny", then the message and the release flag;
        /// unlike Reply it does nothing when ZRoutedRpc is missing.
        /// </summary>
        public static void Deny(long peer, string message, bool release)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write("deny");
            pkg.Write(message ?? "");
            pkg.Write(release);
            ZRoutedRpc.instance?.InvokeRoutedRPC(peer, ReplyRpc, pkg);
        }

        public static readonly List<string> Log = new List<string>();

        /// <summary>Adds a timestamped line to the recent log, keeping the last 50.</summary>
        public static void Note(string who, string what)
        {
            // Time of day in UTC only; past 50 lines the oldest is dropped.
            Log.Add($"{DateTime.UtcNow:HH:mm:ss} {who}: {what}");
            if (Log.Count > 50) Log.RemoveAt(0);
        }

        /// <summary>A character gone from the database keeps no name in a data file.</summary>
        public static void ForgetCharacter(string name)
        {
            if (_store == null) Load();
            // A null name becomes an empty key; the file is saved only when an entry was removed,
            // and race data is forgotten either way.
            if (_store.Tiers.Remove((name ?? "").ToLowerInvariant())) Save();
            SailRaceServer.ForgetCharacter(name);
        }

        /// <summary>A deleted account carries no character here into a login it no longer has.</summary>
        public static void ForgetAccount(IEnumerable<string> characters)
        {
            if (_store == null) Load();
            bool changed = false;
            // Race data is forgotten for every character, including those without a tier.
            foreach (string c in characters) { changed |= _store.Tiers.Remove(c.ToLowerInvariant()); SailRaceServer.ForgetCharacter(c); }
            if (changed) Save();
        }

        public static object AdminGrant(string name, int tier)
        {
            if (_store == null) Load();
            // Tier 0 removes the entry, 1 up to the number of tiers sets it; an online holder is
            // told the new tier at once.
            if (tier < 0 || tier > SailingCatalog.Tiers.Count)
                throw new ArgumentException("tier 0-" + SailingCatalog.Tiers.Count);
            if (tier == 0) _store.Tiers.Remove(name.ToLowerInvariant());
            else _store.Tiers[name.ToLowerInvariant()] = tier;
            Save();
            long peer = PetServer.PeerOfName(name);
            if (peer != 0) SendMine(peer, name);
            return new { name, tier = TierOf(name), online = peer != 0 };
        }

        public static object State()
        {
            // When loaded, tiers is the store's own dictionary, not a copy.
            return new { on = Active, tiers = _store?.Tiers ?? new Dictionary<string, int>(), log = Log.ToArray() };
        }
    }
}
