using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Server;
using ValheimMMO.Territory;

namespace ValheimMMO.Cosmetics
{
    /// Earned cosmetics: the server remembers who has what, and everybody is
    /// told what each character is wearing.
    ///
    /// What is shown is decided here: a client may ask to wear a cosmetic, and
    /// it is only accepted when the character is entitled to it. Free cosmetics
    /// are open to all, a game master may wear any, and everything else needs an
    /// unlock recorded for the account.
    ///
    /// Every connected character is re-checked every few seconds, so a cosmetic
    /// that is no longer allowed is taken off and everyone is told.
    public static class CosmeticsServer
    {
        /// <summary>
        /// Serialised whole to cosmetics.json on every Save. Worn keys must be lower case, because
        /// lookups lower-case the name.
        /// </summary>
        public class Store
        {
            /// account -> cosmetic ids the account has earned.
            public Dictionary<string, List<string>> Unlocks = new Dictionary<string, List<string>>();
            /// character (lower case) -> comma-separated worn cosmetic ids.
            public Dictionary<string, string> Worn = new Dictionary<string, string>();
            /// The cosmetic ids VIPs get. Null means every VIP cosmetic in the catalogue.
            public List<string> VipCosmetics;
        }

        /// <summary>
        /// Both sides must register these exact names; a mismatch drops requests and replies
        /// without error.
        /// </summary>
        public const string ReqRpc = "ValheimMMO_Cosmetics";
        public const string ReplyRpc = "ValheimMMO_CosmeticsReply";

        public static ConfigEntry<bool> Enabled;
        private static Store _store;
        private static ZRoutedRpc _registeredOn;
        private static float _nextCheck;
        /// What each peer was last sent (VIP, entitled set, worn set), so a change in a
        /// character's entitlements is pushed without waiting for a reconnect.
        private static readonly Dictionary<long, string> SentSignature = new Dictionary<long, string>();

        private static string FilePath
        {
            get { return Path.Combine(Path.Combine(Paths.ConfigPath, "ValheimMMO"), "cosmetics.json"); }
        }

        public static void Bind(ConfigFile config)
        {
            Enabled = ServerConfig.Bind(config, "Cosmetics", "Enabled", true, "Earned cosmetics (wings, auras, trails): purely visual, checked and synced by the server");
            // The transmog switch is bound here too, so both are read from the same server config.
            TransmogServer.EnabledCfg = ServerConfig.Bind(config, "Transmog", "Enabled", true, "The transmogrifier: change how your gear looks. Off: the NPC and window are closed and look changes are refused (looks already set stay; collections still fill)");
        }

        /// True only on a dedicated server with cosmetics switched on.
        public static bool Active
        {
            get { return Enabled != null && Enabled.Value && ZNet.instance != null && ZNet.instance.IsDedicated(); }
        }

        public static void Tick()
        {
            if (!Active || ZRoutedRpc.instance == null)
            {
                // With no ZNet the session is over: forgetting the RPC instance and signatures
                // makes the next session register afresh.
                if (ZNet.instance == null)
                {
                    _registeredOn = null;
                    SentSignature.Clear();
                }
                return;
            }
            // Registration happens once per ZRoutedRpc instance; a new instance means a new
            // session, so old signatures are cleared.
            if (!ReferenceEquals(_registeredOn, ZRoutedRpc.instance))
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<ZPackage>(ReqRpc, RPC_Request);
                SentSignature.Clear();
            }
            if (_store == null)
            {
                Load();
            }
            if (Time.time < _nextCheck)
            {
                return;
            }
            // Recheck runs every 5 seconds; setting _nextCheck to 0 elsewhere forces one on the
            // next Tick.
            _nextCheck = Time.time + 5f;
            Recheck();
        }

        private static void Load()
        {
            try
            {
                // A missing or empty file yields null, which starts an empty store.
                _store = AtomicFile.Load(FilePath, "CosmeticsServer", s => JsonConvert.DeserializeObject<Store>(s)) ?? new Store();
            }
            catch (Exception e)
            {
                // A store that cannot be read is kept beside the file under its own name.
                Plugin.Log.LogError("Cosmetics: could not read " + FilePath + ": " + e.Message);
                // The unreadable file is kept as cosmetics.json.bad before the store restarts
                // empty, since the next Save overwrites the original.
                File.Copy(FilePath, FilePath + ".bad", true);
                _store = new Store();
            }
        }

        private static void Save()
        {
            // The ValheimMMO config folder may not exist yet on first save.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            AtomicFile.WriteAllText(FilePath, JsonConvert.SerializeObject(_store, Formatting.Indented));
        }

        public static bool IsVip(string account)
        {
            return account != null && VipList.For(account) != null;
        }

        /// Whether the account has a recorded VIP entry.
        public static bool IsSupporter(string account)
        {
            return account != null && VipList.Recorded(account) != null;
        }

        private static List<string> UnlocksOf(string account)
        {
            List<string> l;
            // With no entry a new empty list is returned, so adding to it records nothing; callers
            // that change unlocks go through _store directly.
            return account != null && _store != null && _store.Unlocks.TryGetValue(account, out l) ? l : new List<string>();
        }

        /// How many known cosmetics an account has unlocked.
        public static int UnlockCountOf(string account)
        {
            return UnlocksOf(account).Count(id => CosmeticCatalog.Get(id) != null);
        }

        /// Whether a character may show a cosmetic: free to all, a game master, or an
        /// explicit unlock. An unknown cosmetic is never allowed.
        public static bool Entitled(string account, CosmeticDef def, string character = null)
        {
            if (def == null)
            {
                return false;
            }
            // A null character skips the game-master check, so AdminInfo's allowed list ignores GM
            // status.
            if (def.Source == CosmeticSource.Free || (character != null && CharacterServer.IsGmName(character)))
            {
                return true;
            }
            return UnlocksOf(account).Contains(def.Id);
        }

        public static IEnumerable<CosmeticDef> EntitledDefs(string account, string character = null)
        {
            return CosmeticCatalog.All.Where(d => Entitled(account, d, character));
        }

        private static string WornOf(string character)
        {
            string csv;
            // Unknown or null characters read as "", the same as wearing nothing.
            return (character != null && _store != null && _store.Worn.TryGetValue(character.ToLowerInvariant(), out csv)) ? csv : "";
        }

        /// Offline reads and writes of a character's worn set and an account's unlocks.
        public static string VisitWorn(string character)
        {
            return WornOf(character);
        }

        public static void VisitSetWorn(string character, string csv)
        {
            if (_store == null || string.IsNullOrEmpty(character)) return;
            SetWorn(character, csv ?? "");
            // Forces the next Tick to recheck, so an online character is trimmed and broadcast.
            _nextCheck = 0f;
        }

        public static List<string> VisitUnlocks(string account)
        {
            return UnlocksOf(account).ToList();
        }

        private static void SetWorn(string character, string csv)
        {
            string key = character.ToLowerInvariant();
            // An empty set removes the row rather than storing "".
            if (csv.Length == 0)
            {
                _store.Worn.Remove(key);
            }
            else
            {
                _store.Worn[key] = csv;
            }
            Save();
        }

        /// The subset of a worn set that this character may actually show.
        private static string Allowed(string account, string csv, string character = null)
        {
            // Unknown ids have a null def, which Entitled refuses, so they are dropped here too.
            return CosmeticCatalog.Clean(CosmeticCatalog.Split(csv).Where(id => Entitled(account, CosmeticCatalog.Get(id), character)));
        }

        private static void RPC_Request(long sender, ZPackage pkg)
        {
            if (_store == null)
            {
                Load();
            }
            string op = pkg.ReadString();
            string account = CharacterServer.AccountOf(sender);
            string character = CharacterServer.CharacterOf(sender);
            // Peers with no known account or character are ignored without a reply.
            if (account == null || character == null)
            {
                return;
            }
            if (op == "hello")
            {
                // On join: trim the worn set to what may be shown, answer the asker,
                // then send it everyone's worn cosmetics.
                string worn = WornOf(character);
                string kept = Allowed(account, worn, character);
                // Everyone is told only when trimming changed the set; the asker always gets its
                // own state before the full list.
                if (kept != worn)
                {
                    SetWorn(character, kept);
                    Broadcast(character, kept);
                }
                SendMine(sender, account, character, "");
                SendAll(sender);
                return;
            }
            if (op != "wear")
            {
                return;
            }
            // A "wear" package is op, id, then on/off, read in that order.
            string id = pkg.ReadString();
            bool on = pkg.ReadBool();
            CosmeticDef def = CosmeticCatalog.Get(id);
            if (def == null)
            {
                SendMine(sender, account, character, "There is no such cosmetic.");
                return;
            }
            // Taking a piece off needs no entitlement; on refusal the stored set is left
            // unchanged.
            if (on && !Entitled(account, def, character))
            {
                SendMine(sender, account, character, "You haven't earned " + def.Name + " yet. You can try it on, but only you will see it.");
                Plugin.Log.LogInfo("Cosmetics: refused " + def.Id + " for " + character + " (" + account + "): not entitled");
                return;
            }
            // One cosmetic per slot: wearing one takes the other off.
            var keptIds = CosmeticCatalog.Split(WornOf(character)).Where(x => CosmeticCatalog.Get(x)?.Slot != def.Slot).ToList();
            if (on)
            {
                keptIds.Add(def.Id);
            }
            // Filtering again also removes pieces the character is no longer entitled to.
            string csv = Allowed(account, CosmeticCatalog.Clean(keptIds), character);
            SetWorn(character, csv);
            SendMine(sender, account, character, "");
            Broadcast(character, csv);
        }

        /// What decides whether a peer needs new cosmetic info: VIP state, entitled set and worn set.
        private static string Signature(string account, string character)
        {
            // Shaped "True|a,b|a": VIP flag, entitled ids, worn ids; NewlyEarned relies on the
            // entitled set being the second field.
            return IsVip(account) + "|" + string.Join(",", EntitledDefs(account, character).Select(d => d.Id).ToArray()) + "|" + WornOf(character);
        }

        private static void SendMine(long peer, string account, string character, string message)
        {
            VipList.Entry vip = account != null ? VipList.For(account) : null;
            ZPackage pkg = new ZPackage();
            pkg.Write("mine");
            pkg.Write(vip != null);
            // Reply order: "mine", VIP flag, expiry (0 when not VIP), entitled ids, worn ids,
            // message.
            pkg.Write(vip != null ? vip.Expires : 0L);
            pkg.Write(string.Join(",", EntitledDefs(account, character).Select(d => d.Id).ToArray()));
            pkg.Write(WornOf(character));
            pkg.Write(message ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, ReplyRpc, pkg);
            // Recorded so Recheck pushes again only when this signature changes.
            SentSignature[peer] = Signature(account, character);
        }

        private static void SendAll(long peer)
        {
            List<KeyValuePair<string, string>> rows = new List<KeyValuePair<string, string>>();
            foreach (ZNetPeer p in ZNet.instance.GetPeers())
            {
                string c = CharacterServer.CharacterOf(p.m_uid);
                // Filtered at send time, so a peer never learns of a piece the wearer may not
                // show; characters wearing nothing are left out.
                string csv = Allowed(CharacterServer.AccountOf(p.m_uid), WornOf(c), c);
                if (c != null && csv.Length > 0)
                {
                    rows.Add(new KeyValuePair<string, string>(c, csv));
                }
            }
            ZPackage pkg = new ZPackage();
            pkg.Write("all");
            // The count precedes the name/set pairs so the receiver knows how many to read.
            pkg.Write(rows.Count);
            foreach (KeyValuePair<string, string> r in rows)
            {
                pkg.Write(r.Key);
                pkg.Write(r.Value);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, ReplyRpc, pkg);
        }

        private static void Broadcast(string character, string csv)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write("set");
            pkg.Write(character);
            pkg.Write(csv);
            // Sent to everybody; an empty set means the character now wears nothing.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, ReplyRpc, pkg);
        }

        /// Re-check every connected character: cosmetics no longer allowed are taken
        /// off and everyone is told; a changed entitlement is pushed to its owner.
        private static void Recheck()
        {
            foreach (ZNetPeer p in ZNet.instance.GetPeers())
            {
                string account = CharacterServer.AccountOf(p.m_uid);
                string character = CharacterServer.CharacterOf(p.m_uid);
                if (account != null && character != null)
                {
                    string worn = WornOf(character);
                    string kept = Allowed(account, worn, character);
                    if (kept != worn)
                    {
                        SetWorn(character, kept);
                        Broadcast(character, kept);
                        Plugin.Log.LogInfo("Cosmetics: " + character + " may no longer wear '" + worn + "' (now '" + kept + "')");
                        SendMine(p.m_uid, account, character, "Some of your cosmetics are no longer yours to wear, so they are put away.");
                    }
                    else
                    {
                        // The worn set still stands, but what the character has may have changed.
                        string before;
                        // Only peers already sent a "mine" reply are compared; others wait for
                        // their hello.
                        if (SentSignature.TryGetValue(p.m_uid, out before))
                        {
                            string now = Signature(account, character);
                            if (before != now)
                            {
                                SendMine(p.m_uid, account, character, NewlyEarned(before, now));
                            }
                        }
                    }
                }
            }
            // Forget peers that are gone.
            foreach (long l in SentSignature.Keys.Where(k => ZNet.instance.GetPeer(k) == null).ToList())
            {
                SentSignature.Remove(l);
            }
        }

        /// The message naming the first cosmetic that appears in the entitled set, or empty.
        private static string NewlyEarned(string before, string now)
        {
            var b = before.Split('|');
            var n = now.Split('|');
            // A signature with fewer than two fields names nothing.
            if (b.Length < 2 || n.Length < 2) return "";
            var had = new HashSet<string>(CosmeticCatalog.Split(b[1]));
            var gained = CosmeticCatalog.Split(n[1]).Where(id => !had.Contains(id))
                .Select(CosmeticCatalog.Get).FirstOrDefault(d => d != null);
            if (gained == null) return "";
            return "New cosmetic: " + gained.Name + ". Wear it from the Character window (Collection, Cosmetics).";
        }

        /// Forget an account's unlocks and the worn sets of its characters.
        public static void ForgetAccount(string account, IEnumerable<string> characters)
        {
            if (_store == null)
            {
                Load();
            }
            bool changed = _store.Unlocks.Remove(account);
            foreach (string c in characters)
            {
                changed |= _store.Worn.Remove(c.ToLowerInvariant());
            }
            // Saves only when an unlock list or a worn set was actually removed.
            if (changed)
            {
                Save();
            }
        }

        // ---- admin ----------------------------------------------------------

        public static object AdminInfo(string account)
        {
            return new
            {
                account = account,
                vip = IsVip(account),
                unlocks = UnlocksOf(account).ToArray(),
                allowed = EntitledDefs(account).Select(d => d.Id).ToArray(),
                characters = CharacterServer.All.Where(r => r.Account == account)
                    .Select(r => new { name = r.Name, worn = WornOf(r.Name) }).ToArray()
            };
        }

        public static object AdminCatalog()
        {
            return new
            {
                all = CosmeticCatalog.All.Select(d => new { id = d.Id, name = d.Name, slot = d.Slot.ToString(), source = d.Source.ToString() }).ToArray(),
                vip = VipCosmeticIds()
            };
        }

        /// The cosmetic ids VIPs get: the operator's list, or every VIP cosmetic in the catalogue.
        public static string[] VipCosmeticIds()
        {
            if (_store == null)
            {
                Load();
            }
            // The catalogue fallback is computed each call and never written to the store.
            return (_store.VipCosmetics ?? CosmeticCatalog.All.Where(d => d.Source == CosmeticSource.Vip).Select(d => d.Id).ToList()).ToArray();
        }

        public static object AdminSetVipCosmetics(IEnumerable<string> ids)
        {
            if (_store == null)
            {
                Load();
            }
            List<string> kept = new List<string>();
            foreach (string id in ids)
            {
                // An unknown id throws before _store is touched, so a bad list leaves the old one
                // in place. Duplicates are dropped and order is kept.
                CosmeticDef def = CosmeticCatalog.Get(id) ?? throw new ArgumentException("no cosmetic '" + id + "'");
                if (!kept.Contains(def.Id))
                {
                    kept.Add(def.Id);
                }
            }
            // An empty list is stored as empty rather than null, so it does not fall back to the
            // catalogue.
            _store.VipCosmetics = kept;
            Save();
            Plugin.Log.LogInfo("Cosmetics: VIP cosmetics are now " + string.Join(",", kept.ToArray()));
            _nextCheck = 0f;
            return AdminCatalog();
        }

        public static object AdminGrant(string account, string id, bool revoke)
        {
            if (_store == null)
            {
                Load();
            }
            CosmeticDef def = CosmeticCatalog.Get(id) ?? throw new ArgumentException("no cosmetic '" + id + "' (one of " + string.Join(", ", CosmeticCatalog.All.Select(d => d.Id).ToArray()) + ")");
            List<string> list;
            if (!_store.Unlocks.TryGetValue(account, out list))
            {
                _store.Unlocks[account] = list = new List<string>();
            }
            // Removing first keeps at most one copy of the id; a revoke of an absent id still
            // saves.
            list.Remove(def.Id);
            if (!revoke)
            {
                list.Add(def.Id);
            }
            // An account left with no unlocks loses its entry.
            if (list.Count == 0)
            {
                _store.Unlocks.Remove(account);
            }
            Save();
            Plugin.Log.LogInfo("Cosmetics: " + (revoke ? "revoked" : "granted") + " " + def.Id + " for " + account);
            _nextCheck = 0f;
            return AdminInfo(account);
        }

        /// Records an unlock for an account. False when the cosmetic is unknown, the
        /// account is empty, or the account already has it.
        public static bool Grant(string account, string id, string why)
        {
            if (_store == null)
            {
                Load();
            }
            CosmeticDef def = CosmeticCatalog.Get(id);
            if (def == null || string.IsNullOrEmpty(account))
            {
                return false;
            }
            List<string> list;
            if (!_store.Unlocks.TryGetValue(account, out list))
            {
                _store.Unlocks[account] = list = new List<string>();
            }
            // A repeat grant returns false without saving or logging.
            if (list.Contains(def.Id))
            {
                return false;
            }
            list.Add(def.Id);
            Save();
            Plugin.Log.LogInfo("Cosmetics: granted " + def.Id + " for " + account + ": " + why);
            _nextCheck = 0f;
            return true;
        }

        public static object State()
        {
            return new
            {
                active = Active,
                worn = _store?.Worn ?? new Dictionary<string, string>(),
                unlocks = _store?.Unlocks ?? new Dictionary<string, List<string>>(),
                peers = ZNet.instance == null ? new object[0] : ZNet.instance.GetPeers().Select(p => new
                {
                    character = CharacterServer.CharacterOf(p.m_uid),
                    vip = IsVip(CharacterServer.AccountOf(p.m_uid)),
                    worn = WornOf(CharacterServer.CharacterOf(p.m_uid))
                }).ToArray()
            };
        }
    }
}
