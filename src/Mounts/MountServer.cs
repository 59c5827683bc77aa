/*
 * Handles riding tiers and mounts on the server. One routed RPC receives client requests ("hello",
 * "learn", "buy", "summon", "dismiss"), and each answer goes back on a reply RPC as a "result",
 * "mine", "msg" or "ride" package. Owned mounts are stored per account and riding tiers per
 * lowercased character name, in a JSON store that is loaded lazily and saved after each change.
 * Tick must run regularly: it registers the handler once per ZRoutedRpc instance and wipes the
 * session state when the network goes away. Summoning spawns a tamed, saddled creature, records it
 * in an in-memory table by character and gives ownership to the rider's client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Server;
using ValheimMMO.World;
using ValheimMMO.Progression;

namespace ValheimMMO.Mounts
{
    /// <summary>
    /// Riding skill and mounts, server side.
    ///
    /// Owned mounts are kept per ACCOUNT, the riding tier each CHARACTER
    /// knows per character name. A mount is summoned beside its rider and
    /// ridden with Valheim's own saddle riding.
    /// </summary>
    public static class MountServer
    {
        /// <summary>
        /// The server registers ReqRpc in Tick. ReplyRpc carries every answer, and each answer
        /// starts with an op string.
        /// </summary>
        public const string ReqRpc = "ValheimMMO_Mounts";
        public const string ReplyRpc = "ValheimMMO_MountsReply";

        // on the mount's ZDO: its catalog id, who rides it and whose mount it
        // is, and the riding speed it was born with
        public static readonly int MountKey = "ValheimMMO.Mount".GetStableHashCode();
        /// <summary>
        /// This holds the rider's character UserID from RiderIdOf, not the connection's peer id.
        /// </summary>
        public static readonly int RiderKey = "ValheimMMO.MountRider".GetStableHashCode();
        public static readonly int RiderNameKey = "ValheimMMO.MountRiderName".GetStableHashCode();
        /// <summary>
        /// Speed is fixed at summon time, so learning a tier later does not change a mount that is
        /// already out.
        /// </summary>
        public static readonly int SpeedKey = "ValheimMMO.MountSpeed".GetStableHashCode();

        /// <summary>
        /// Stays null until Bind runs; Active treats null as off.
        /// </summary>
        public static ConfigEntry<bool> Enabled;

        // character-lowercased -> mount ZDO
        static readonly Dictionary<string, ZDOID> Out = new Dictionary<string, ZDOID>();
        /// <summary>
        /// Maps each peer to the earliest Time.time at which its next rate-limited request is
        /// accepted. Entries are never removed.
        /// </summary>
        static readonly Dictionary<long, float> NextRequest = new Dictionary<long, float>();

        /// <summary>
        /// Keeps the last 50 request outcomes, oldest first; State exposes them.
        /// </summary>
        public static readonly List<string> Log = new List<string>();

        // Tameable.SetSaddle is private
        static readonly System.Reflection.MethodInfo SetSaddle = AccessTools.Method(typeof(Tameable), "SetSaddle");

        /// <summary>
        /// This is the shape of mounts.json. Both maps start empty, so a missing key reads as
        /// nothing owned and tier 0.
        /// </summary>
        public class Store
        {
            // account token -> owned mount ids
            public Dictionary<string, List<string>> Owned = new Dictionary<string, List<string>>();
            // character (lowercased) -> highest riding tier learned
            public Dictionary<string, int> Riding = new Dictionary<string, int>();
        }

        public static void Bind(ConfigFile config)
        {
            Enabled = ServerConfig.Bind(config, "Mounts", "Enabled", true,
                "Riding tiers and mounts bought at the riding trainers (summoned, ridden with Valheim's saddle riding; "
                + "no mounts indoors)");
        }

        /// <summary>
        /// True only on a server (host or dedicated) with the feature enabled. Clients never handle
        /// requests here.
        /// </summary>
        public static bool Active => Enabled != null && Enabled.Value && ZNet.instance != null && ZNet.instance.IsServer();

        public static void Tick()
        {
            // While inactive, state is wiped only when ZNet itself is gone. Turning Enabled off
            // mid-session keeps the store and the summon table.
            if (!Active || ZRoutedRpc.instance == null)
            {
                if (ZNet.instance == null) { registeredOn = null; store = null; Out.Clear(); }
                return;
            }
            // A reference comparison detects a fresh ZRoutedRpc, so the handler is registered once
            // per network session rather than once per process.
            if (!ReferenceEquals(registeredOn, ZRoutedRpc.instance))
            {
                registeredOn = ZRoutedRpc.instance;
                registeredOn.Register<ZPackage>(ReqRpc, RPC_Request);
                Out.Clear(); // a new world: any old summon is a stranger's leftover
            }
            // Every entry point that reads the store also loads it on demand, so admin calls made
            // before the first Tick still work.
            if (store == null) Load();
        }

        static Store store;
        static ZRoutedRpc registeredOn;

        static string FilePath => Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, "ValheimMMO"), "mounts.json");
        static void Load()
        {
            // If the loader returns null, an empty store is used.
            try { store = AtomicFile.Load(FilePath, "MountServer", s => JsonConvert.DeserializeObject<Store>(s)) ?? new Store(); }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Mounts: could not read " + FilePath + ": " + ex.Message);
                // On a read failure the file is copied aside to mounts.json.bad and an empty store
                // replaces it; the next Save overwrites the original.
                File.Copy(FilePath, FilePath + ".bad", true); store = new Store();
            }
        }
        static void Save()
        {
            // The folder is created first so the very first save has somewhere to go.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            AtomicFile.WriteAllText(FilePath, JsonConvert.SerializeObject(store, Formatting.Indented));
        }

        /// <summary>
        /// For a known account this returns the store's live list, so adding to it changes the
        /// store. Otherwise it returns a fresh list that is kept only when create is true; with
        /// create false, writes to it are lost.
        /// </summary>
        static List<string> OwnedOf(string account, bool create = false)
        {
            if (store == null) Load();
            if (account != null && store.Owned.TryGetValue(account, out var list)) return list;
            list = new List<string>();
            // An empty account never gets an entry, even with create.
            if (create && !string.IsNullOrEmpty(account)) store.Owned[account] = list;
            return list;
        }
        public static int TierOf(string character)
        {
            if (store == null) Load();
            // The name is lowercased. A null or unknown name reads as tier 0, which Summon treats
            // as unable to ride.
            return character != null && store.Riding.TryGetValue(character.ToLowerInvariant(), out var t) ? t : 0;
        }

        // Account of a connection: "local" for the host's own player on a
        // listen server, else the character server's account, else the
        // socket's host name.
        static string AccountOf(long peer)
        {
            // On a listen server the host's own connection maps to the fixed account "local".
            if (peer == ZNet.GetUID() && !ZNet.instance.IsDedicated()) return "local";
            var account = CharacterServer.AccountOf(peer);
            // Without a character-server account the socket host name is used. A missing peer or
            // socket gives null, and RPC_Request drops the request.
            if (account == null)
            {
                var socketPeer = ZNet.instance.GetPeer(peer);
                if (socketPeer == null) return null;
                var soc = socketPeer.m_socket; if (soc == null) return null;
                account = soc.GetHostName();
            }
            return account;
        }
        // the calling connection's character
        static string NameOf(long peer) => ValheimMMO.Pets.PetServer.NameOfPeer(peer);
        // the character's network identity (a mount rides a Character, not a
        // connection)
        static long RiderIdOf(long peer)
        {
            // Uses the UserID part of the character's ZDOID. A peer with no character yet gives 0,
            // and Summon refuses that.
            if (peer == ZNet.GetUID() && Player.m_localPlayer != null) return Player.m_localPlayer.GetZDOID().UserID;
            var p = ZNet.instance.GetPeer(peer);
            return p != null && !p.m_characterID.IsNone() ? p.m_characterID.UserID : 0L;
        }
        // the local player's transform, else the character ZDO's rotation
        static Quaternion RotationOf(long peer)
        {
            if (peer == ZNet.GetUID() && Player.m_localPlayer != null) return Player.m_localPlayer.transform.rotation;
            var p = ZNet.instance.GetPeer(peer);
            var zdo = p != null && !p.m_characterID.IsNone() ? ZDOMan.instance.GetZDO(p.m_characterID) : null;
            // Falls back to the identity rotation, so a missing ZDO only changes the facing, never
            // the outcome.
            return zdo == null ? Quaternion.identity : zdo.GetRotation();
        }

        static void RPC_Request(long sender, ZPackage pkg)
        {
            if (store == null) Load();
            // The op is read first, and each case then reads its own fields in a fixed order that
            // the client must match. Unknown ops are ignored.
            var op = pkg.ReadString();
            var name = NameOf(sender);
            var account = AccountOf(sender);
            // Such requests are dropped with no reply at all.
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(account)) return; // not on a character / no token
            switch (op)
            {
                case "hello": SendMine(sender, name, account, ""); break;
                case "learn":
                {
                    // id is echoed back in Result so the client can match the reply. price is the
                    // price the client saw and is compared against the catalog. charge is passed
                    // on to the escrow.
                    int id = pkg.ReadInt(), tier = pkg.ReadInt();
                    long price = pkg.ReadLong(), charge = pkg.ReadLong();
                    // A null position makes LearnProblem skip the teacher-location check.
                    var near = QuickWins.Hearthstone.BodyOf(sender)?.GetPosition();
                    // The escrow claims the catalog price (0 for an unknown tier) and receives the
                    // check, the action and a completion callback with success and reason.
                    Server.EscrowPurchase.Run(sender, name, "riding " + tier, new Server.EscrowClaim { Gold = MountCatalog.Tier(tier)?.Price ?? 0 }, charge,
                        () => LearnProblem(name, tier, price, near),
                        () => Learn(name, tier, price, near),
                        (ok, why) =>
                        {
                            Note(name, ok ? $"learned riding tier {tier}" : "refused learn: " + why);
                            // Without a reason the success text is used. Speed is formatted with
                            // "0.#", so 7.5 prints "7.5" and 8.0 prints "8".
                            Result(sender, id, ok, why ?? $"You learned {MountCatalog.Tier(tier).Name}. Mounts now run at {MountCatalog.Speed(tier):0.#} m/s.");
                            // A fresh "mine" follows either way, so the client's tier and owned
                            // list match the store.
                            SendMine(sender, name, account, "");
                        });
                    break;
                }
                case "buy":
                {
                    int id = pkg.ReadInt();
                    var mount = pkg.ReadString();
                    long price = pkg.ReadLong(), charge = pkg.ReadLong();
                    Server.EscrowPurchase.Run(sender, name, "mount " + mount, new Server.EscrowClaim { Gold = MountCatalog.Get(mount)?.Price ?? 0 }, charge,
                        () => BuyProblem(name, account, mount, price),
                        () => Buy(name, account, mount, price),
                        (ok, why) =>
                        {
                            Note(name, ok ? "bought " + mount : "refused buy: " + why);
                            Result(sender, id, ok, why ?? $"The {MountCatalog.Get(mount).Name} is yours. Summon it from your action bar or with /mount.");
                            SendMine(sender, name, account, "");
                        });
                    break;
                }
                case "summon":
                {
                    var mount = pkg.ReadString();
                    // A second summon within one second of the last accepted one is dropped with
                    // no reply.
                    if (!Allowed(sender, 1f)) break; // no menu-spam summon load
                    var why = Summon(sender, name, account, mount, out var spawned);
                    Note(name, why == null ? $"summoned {mount} {spawned}" : "refused summon: " + why);
                    // A refusal goes back as "msg" with its reason. A success goes back as "ride"
                    // with the spawned ZDOID.
                    if (why != null) Reply(sender, "msg", p => p.Write(why));
                    else Reply(sender, "ride", p => p.Write(spawned));
                    break;
                }
                // Dismiss sends no reply and is not rate-limited.
                case "dismiss": Dismiss(name); break;
            }
        }

        static bool Allowed(long sender, float gap)
        {
            // The deadline moves only when a request is accepted, so rejected calls do not extend
            // the wait. Example: accepted at t=10 sets 11; a call at 10.5 is rejected and the
            // deadline stays 11.
            if (NextRequest.TryGetValue(sender, out var t) && Time.time < t) return false;
            NextRequest[sender] = Time.time + gap; return true;
        }

        // ---- riding ------------------------------------------------------------

        /// <summary>Why the character cannot learn this riding tier, or null.
        /// <paramref name="at"/> (the buyer's position, when it has one) must be
        /// at the riding camp; a null position never refuses.</summary>
        public static string LearnProblem(string name, int tier, long price, Vector3? at = null)
        {
            // The checks run in order: the tier exists, it is not known yet, the previous tier is
            // known, the price matches, the level is enough, the buyer is at the teacher.
            var tr = MountCatalog.Tier(tier);
            if (tr == null) return "There is no such riding skill.";
            int have = TierOf(name);
            if (have >= tier) return "You already know " + tr.Name + ".";
            // Tiers are learned one step at a time: with tier 1, asking for tier 3 gives "Learn
            // <tier 2> first."
            if (have < tier - 1) return "Learn " + MountCatalog.Tier(tier - 1).Name + " first.";
            if (price != tr.Price) return "The price has changed; try again.";
            // without a character record, fail OPEN
            var rec = CharacterServer.Active && ZNet.instance.IsDedicated() ? CharacterServer.ByName(name) : null;
            // The level check applies only on a dedicated server with CharacterServer active. It
            // allows two levels below the requirement: for a level-20 tier, level 18 passes and
            // level 17 is refused.
            if (rec != null && rec.Level + 2 < tr.Level) return $"{tr.Name} needs level {tr.Level}.";
            if (at.HasValue && !MountCatalog.AtTeacher(at.Value)) return MountCatalog.TeacherHint;
            return null;
        }
        public static string Learn(string name, int tier, long price, Vector3? at = null)
        {
            // The check runs again here, so calling Learn directly (as the escrow or an admin path
            // would) is still guarded.
            var why = LearnProblem(name, tier, price, at);
            if (why != null) return why;
            var tr = MountCatalog.Tier(tier);
            store.Riding[name.ToLowerInvariant()] = tier;
            Save();
            Plugin.Log.LogInfo("Mounts: " + name + " learned " + tr.Name);
            return null;
        }

        // ---- the shop -----------------------------------------------------------

        public static string BuyProblem(string name, string account, string mount, long price)
        {
            // The ownership check uses the account and the tier check uses the character. A new
            // character on an account that already owns a mount is told it already owns it.
            var def = MountCatalog.Get(mount);
            if (def == null || !MountCatalog.Available(def)) return "There is no such mount.";
            if (CharacterServer.IsLegacyName(name)) return "Legacy characters can't add new mounts to the collection.";
            // Reward mounts enter a collection only through GrantReward or the admin methods.
            if (def.Reward) return "The " + def.Name + " is a Saga reward: it can't be bought.";
            if (OwnedOf(account).Contains(def.Id)) return "You already own the " + def.Name + ".";
            if (TierOf(name) < def.MinTier) return "The " + def.Name + " needs " + MountCatalog.Tier(def.MinTier).Name + ".";
            if (price != def.Price) return "The price has changed; try again.";
            return null;
        }
        /// <summary>Grants a Reward mount to an account, idempotently. It works
        /// while the holder is offline (the account's mounts.json entry is what
        /// summoning reads).</summary>
        public static bool GrantReward(string account, string mount)
        {
            var def = MountCatalog.Get(mount);
            // Returns false for an unknown mount, a non-reward mount, an empty account or a mount
            // already owned. It returns true only when the mount was added and saved.
            if (def == null || !def.Reward || string.IsNullOrEmpty(account)) return false;
            var list = OwnedOf(account, true);
            if (list.Contains(def.Id)) return false;
            list.Add(def.Id); Save();
            Plugin.Log.LogInfo($"Mounts: {account} was given the {def.Id} (Saga)");
            return true;
        }

        public static string Buy(string name, string account, string mount, long price)
        {
            var why = BuyProblem(name, account, mount, price);
            if (why != null) return why;
            var def = MountCatalog.Get(mount);
            // create is true so that an account's first purchase creates its entry.
            OwnedOf(account, true).Add(def.Id);
            Save();
            Plugin.Log.LogInfo("Mounts: " + name + " (" + account + ") bought " + def.Id);
            return null;
        }

        /// <summary>Summons the caller's mount beside them: replaces any mount
        /// they already have out. Indoors it refuses and dismisses nothing.</summary>
        public static string Summon(long peer, string name, string account, string mount, out ZDOID spawned)
        {
            // spawned is cleared first, so every early return leaves it as None.
            spawned = ZDOID.None;
            var def = MountCatalog.Get(mount);
            if (def == null || !MountCatalog.Available(def)) return "There is no such mount.";
            if (!OwnedOf(account).Contains(def.Id)) return "You don't own the " + def.Name + ".";
            int tier = TierOf(name);
            if (tier <= 0) return "You don't know how to ride. Arnbjorn at Fuling Front, on the Plains, teaches it.";
            if (tier < def.MinTier) return "The " + def.Name + " needs " + MountCatalog.Tier(def.MinTier).Name + ".";
            var pos = Pets.PetServer.PositionOf(peer);
            if (pos == null) return "You can't summon a mount right now.";
            // Being indoors is checked before Dismiss, so a refused indoor summon leaves the
            // current mount out.
            if (Indoors(pos.Value)) return "You can't summon a mount indoors.";
            long riderId = RiderIdOf(peer);
            if (riderId == 0) return "You can't summon a mount right now."; // not on a character yet
            var prefab = ZNetScene.instance.GetPrefab(def.Prefab);
            if (prefab == null) return "There is no such mount.";

            Dismiss(name); // one at a time: the old one goes even if the spawn fails

            // The mount spawns 0.2 m above the rider's position, facing the same way as the rider.
            var go = UnityEngine.Object.Instantiate(prefab, pos.Value + Vector3.up * 0.2f, RotationOf(peer));
            var ch = go.GetComponent<Character>();
            var nview = go.GetComponent<ZNetView>();
            // A prefab without a Character or a valid ZNetView is destroyed. The old mount has
            // already been dismissed by this point.
            if (ch == null || nview == null || !nview.IsValid())
            {
                UnityEngine.Object.Destroy(go);
                return "The mount could not be summoned.";
            }
            var zdo = nview.GetZDO();
            // Tamed is set both on the instance and on the ZDO.
            ch.SetTamed(true);
            zdo.Set(ZDOVars.s_tamed, true);
            MobLevels.MarkSummoned(ch); // a summoned beast is a companion: no mod level/emblem
            // the identity its RIDER knows (their character's net UserID) and
            // the speed they earned
            zdo.Set(MountKey, def.Id);
            zdo.Set(RiderKey, riderId);
            zdo.Set(RiderNameKey, name);
            // The speed is the tier speed times Saga.RidingFactor. The factor's account comes
            // straight from CharacterServer, without AccountOf's "local" or host-name fallbacks.
            zdo.Set(SpeedKey, MountCatalog.Speed(tier) * Saga.RidingFactor(CharacterServer.AccountOf(peer)));
            // saddle on, in the ZDO and on the instance
            zdo.Set(ZDOVars.s_haveSaddleHash, true);
            var tame = go.GetComponent<Tameable>();
            SetSaddle?.Invoke(tame, new object[] { true });
            // s_user is set to the rider's character UserID, the same value as RiderKey.
            zdo.Set(ZDOVars.s_user, riderId);
            (go.GetComponent<MountTag>() ?? go.AddComponent<MountTag>()).Apply();
            // The host keeps ownership of its own mount; otherwise ownership goes to the rider's
            // connection.
            if (peer != ZNet.GetUID())
                zdo.SetOwner(peer); // the rider's client drives the mount

            spawned = zdo.m_uid;
            // This replaces any earlier entry for the same character name.
            Out[name.ToLowerInvariant()] = spawned;
            return null;
        }

        /// <summary>Does the character have a mount out right now?</summary>
        public static bool HasMountOut(string name) => !string.IsNullOrEmpty(name) && Out.ContainsKey(name.ToLowerInvariant());
        /// <summary>
        /// Any position above y 1000 counts as indoors, as does any position Character.InInterior
        /// reports.
        /// </summary>
        public static bool Indoors(Vector3 pos) => pos.y > 1000f || Character.InInterior(pos);

        public static void Dismiss(string name)
        {
            // The entry is removed before the ZDO lookup, so the name is freed even when the mount
            // is already gone.
            if (string.IsNullOrEmpty(name) || !Out.TryGetValue(name.ToLowerInvariant(), out var zid)) return;
            Out.Remove(name.ToLowerInvariant());
            var zdo = ZDOMan.instance.GetZDO(zid);
            if (zdo == null) return;
            var go = ZNetScene.instance.FindInstance(zid);
            if (go != null)
            {
                var mt = go.GetComponent<MountTag>();
                // When the instance is loaded and has a MountTag, MountTag.Vanish handles the
                // removal. Otherwise the server takes ownership of the ZDO and destroys it.
                if (mt != null) { mt.Vanish(); return; }
            }
            zdo.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(zdo);
        }

        // ---- wire ---------------------------------------------------------------

        static void Reply(long peer, string op, Action<ZPackage> body)
        {
            // The op string goes first, then the body; a null body sends the op alone.
            var o = new ZPackage(); o.Write(op); body?.Invoke(o);
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, ReplyRpc, o);
        }
        static void Result(long peer, int id, bool ok, string message) => Reply(peer, "result", p => { p.Write(id); p.Write(ok); p.Write(message ?? ""); });
        static void SendMine(long peer, string name, string account, string message)
            => Reply(peer, "mine", p => { p.Write(TierOf(name)); p.Write(MountCatalog.Split(OwnedOf(account))); p.Write(message ?? ""); });
        static void Note(string who, string what)
        {
            Log.Add($"{DateTime.UtcNow:HH:mm:ss} {who}: {what}");
            // The log is capped at 50 entries by dropping the oldest.
            if (Log.Count > 50) Log.RemoveAt(0);
        }

        // ---- admin (console verbs call these directly) --------------------------

        /// <summary>A character was deleted: its riding skill must not outlive
        /// it (a later character with the same name would inherit the tier).</summary>
        public static void ForgetCharacter(string name)
        {
            if (store == null) Load();
            // A null name becomes the empty string. The store is saved only if an entry was
            // actually removed.
            if (store.Riding.Remove((name ?? "").ToLowerInvariant())) Save();
        }
        /// <summary>An account's last character was deleted: the mounts and
        /// riding skills go with it.</summary>
        public static void ForgetAccount(string account, IEnumerable<string> characters)
        {
            if (store == null) Load();
            bool dirty = store.Owned.Remove(account ?? "");
            // Each character name is lowercased to match the Riding keys. characters is
            // enumerated, so it must not be null.
            foreach (var c in characters) dirty |= store.Riding.Remove(c.ToLowerInvariant());
            if (dirty) Save();
        }
        public static object AdminGrant(string name, int tier, string mount, bool revoke)
        {
            if (store == null) Load();
            // A negative tier leaves riding untouched, 0 removes it, and 1 through Tiers.Count
            // sets it directly with no step check. Anything above that throws.
            if (tier >= 0)
            {
                if (tier > MountCatalog.Tiers.Count) throw new ArgumentException("tier 0-" + MountCatalog.Tiers.Count);
                if (tier == 0) store.Riding.Remove(name.ToLowerInvariant());
                else store.Riding[name.ToLowerInvariant()] = tier;
            }
            long peer = Pets.PetServer.PeerOfName(name);
            // The account comes from the online peer first, then the character record, then
            // "local" when the server is not dedicated. For an offline name on a dedicated server
            // with no record, it is null.
            string account = peer != 0 ? AccountOf(peer) : CharacterServer.ByName(name)?.Account ?? (ZNet.instance.IsDedicated() ? null : "local");
            if (!string.IsNullOrEmpty(mount))
            {
                var def = MountCatalog.Get(mount) ?? throw new ArgumentException("no mount '" + mount + "' (one of " + string.Join(", ", MountCatalog.All.Select(m => m.Id).ToArray()) + ")");
                if (account == null) throw new ArgumentException("no account known for " + name);
                var list = OwnedOf(account, true);
                // Removing before re-adding keeps a single entry when granting and none when
                // revoking.
                list.Remove(def.Id);
                if (!revoke) list.Add(def.Id);
            }
            // The store is saved unconditionally, even when nothing changed.
            Save();
            if (peer != 0) SendMine(peer, name, account, "");
            return AdminInfo(name, account);
        }

        /// <summary>Admin-unlocks every mount AND the top riding tier for a
        /// name without spending gold.</summary>
        public static int GrantAll(string name)
        {
            if (store == null) Load();
            int maxTier = MountCatalog.Tiers.Count;
            // never downgrade a tier someone already reached
            bool raised = !(store.Riding.TryGetValue(name.ToLowerInvariant(), out var cur) && cur >= maxTier);
            if (raised) store.Riding[name.ToLowerInvariant()] = maxTier;
            long peer = Pets.PetServer.PeerOfName(name);
            // There is no "local" fallback here, so an unresolved account raises the tier but adds
            // no mounts.
            var account = peer != 0 ? AccountOf(peer) : CharacterServer.ByName(name)?.Account;
            int added = 0;
            if (account != null)
            {
                var owned = OwnedOf(account, true);
                // Adds every catalog entry, including reward mounts and ones not currently
                // available. The return value counts only the newly added mounts.
                foreach (var def in MountCatalog.All)
                    if (!owned.Contains(def.Id)) { owned.Add(def.Id); added++; }
            }
            if (added > 0 || raised)
            {
                Save();
                if (peer != 0) SendMine(peer, name, account, "");
            }
            return added;
        }
        /// <summary>
        /// Builds an anonymous snapshot for console output. summoned is the ZDOID as text, or ""
        /// when nothing is out.
        /// </summary>
        public static object AdminInfo(string name, string account) => new
        {
            name, account, tier = TierOf(name), speed = MountCatalog.Speed(TierOf(name)),
            owned = OwnedOf(account).ToArray(),
            summoned = Out.TryGetValue((name ?? "").ToLowerInvariant(), out var z) ? z.ToString() : "",
        };
        public static object State() => new
        {
            active = Active,
            owned = store?.Owned ?? new Dictionary<string, List<string>>(),
            riding = store?.Riding ?? new Dictionary<string, int>(),
            summoned = Out.ToDictionary(kv => kv.Key, kv => (object)new
            {
                // For each summon entry the ZDO is looked up to report whether it still exists,
                // its owner and its s_user value. owned and riding are the store's live
                // dictionaries.
                id = kv.Value.ToString(),
                live = ZDOMan.instance?.GetZDO(kv.Value) != null,
                owner = ZDOMan.instance?.GetZDO(kv.Value)?.GetOwner() ?? 0,
                by = ZDOMan.instance?.GetZDO(kv.Value)?.GetLong(ZDOVars.s_user, 0L) ?? 0,
            }),
            available = MountCatalog.Available().Select(m => m.Id).ToArray(),
            recent = Log.ToArray(),
        };
    }
}
