using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Server;

namespace ValheimMMO.Loot
{
    /// <summary>
    /// The server's ledger of the loot it rolled (ServerLoot): each item it hands out carries a
    /// grant id and a mark signed with the realm's grant secret over the item's core (what it
    /// is and what it rolled). The save check accepts a new grant-tagged item only when its mark
    /// holds, it was meant for that character and it is not carried twice; a good save
    /// redeems it. Kept per world in config/ValheimMMO/lootgrants_&lt;world&gt;.json and flushed
    /// through StoreFlush.
    /// </summary>
    public static class LootGrants
    {
        public const string KeyGrant = "ValheimMMO.Grant";
        public const string KeyMark = "ValheimMMO.GrantMark";

        /// <summary>Grants older than this are dropped from the ledger.</summary>
        private const double KeepDays = 60;
        private const int MaxLog = 60;

        public class Grant
        {
            public string Id = "";
            public string Core = "";
            public List<string> Names = new List<string>();
            public bool Redeemed;
            public string RedeemedBy = "";
            public bool Bop;
            public string Source = "";
            public long Issued;
        }

        private class Ledger
        {
            public string Secret = "";
            public List<Grant> Grants = new List<Grant>();
        }

        private static Ledger _ledger;
        private static string _world;
        private static bool _dirty;
        private static float _nextSave;
        private static readonly Dictionary<string, Grant> ById = new Dictionary<string, Grant>(StringComparer.Ordinal);

        public static readonly List<string> Log = new List<string>();
        public static int Issued, Refused;

        /// <summary>True on a server with its ledger (and so its secret) loaded.</summary>
        public static bool Active => _ledger != null && ZNet.instance != null && ZNet.instance.IsServer();

        /// <summary>Every grant in the ledger, oldest first.</summary>
        public static IEnumerable<Grant> All => _ledger != null ? _ledger.Grants : Enumerable.Empty<Grant>();

        private static void Note(string line)
        {
            Log.Add($"{DateTime.UtcNow:HH:mm:ss} {line}");
            if (Log.Count > MaxLog) Log.RemoveAt(0);
        }

        private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        // ---------------------------------------------------------------
        // The store
        // ---------------------------------------------------------------

        private static string PathFor(string world)
        {
            var safe = System.Text.RegularExpressions.Regex.Replace(world, @"[^A-Za-z0-9_\-]", "_");
            return Path.Combine(Path.Combine(Paths.ConfigPath, "ValheimMMO"), "lootgrants_" + safe + ".json");
        }

        private static void Load(string world)
        {
            _world = world;
            string path = PathFor(world);
            try
            {
                _ledger = AtomicFile.Load(path, "LootGrants", JsonConvert.DeserializeObject<Ledger>) ?? new Ledger();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Loot grants: could not read {path}: {e.Message}");
                try { File.Copy(path, path + ".bad", true); } catch (Exception) { }
                _ledger = new Ledger();
            }
            if (_ledger.Grants == null) _ledger.Grants = new List<Grant>();
            // A world of its own gets its own secret, kept with the ledger.
            if (string.IsNullOrEmpty(_ledger.Secret))
            {
                _ledger.Secret = Server.Identity.RealmCrypto.RandomHex(32);
                _dirty = true;
            }
            long cutoff = Now - (long)(KeepDays * 86400);
            int before = _ledger.Grants.Count;
            _ledger.Grants.RemoveAll(g => g.Issued < cutoff);
            if (_ledger.Grants.Count != before) _dirty = true;
            ById.Clear();
            foreach (Grant g in _ledger.Grants) ById[g.Id] = g;
            Plugin.Log.LogInfo($"Loot grants: ledger for {world}: {_ledger.Grants.Count} grants");
        }

        private static void Save()
        {
            _dirty = false;
            if (_ledger == null || _world == null) return;
            string path = PathFor(_world);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            AtomicFile.WriteAllText(path, JsonConvert.SerializeObject(_ledger, Formatting.Indented));
        }

        /// <summary>Writes the ledger if it has unsaved changes.</summary>
        public static void FlushIfDirty()
        {
            if (_dirty) Save();
        }

        /// <summary>ServerLoot's tick: the ledger follows the world, and is written at most every 30 s.</summary>
        public static void Tick()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                if (ZNet.instance == null && _ledger != null)
                {
                    if (_dirty) Save();
                    _ledger = null;
                    _world = null;
                    ById.Clear();
                }
                return;
            }
            string world = ZNet.instance.GetWorldName();
            if (!string.IsNullOrEmpty(world) && world != _world) Load(world);
            if (_dirty && Time.time >= _nextSave)
            {
                _nextSave = Time.time + 30f;
                Save();
            }
        }

        // ---------------------------------------------------------------
        // Marks
        // ---------------------------------------------------------------

        /// <summary>The realm's grant secret: the configured one, else the world's own.</summary>
        private static string Secret
        {
            get
            {
                string configured = ServerLoot.GrantSecret != null ? ServerLoot.GrantSecret.Value : "";
                if (!string.IsNullOrEmpty(configured) && configured.Length >= 16) return configured;
                return _ledger?.Secret ?? "";
            }
        }

        /// <summary>Keys that change as an item lives (its grant tags, durability, where it sits) and so are no part of its core.</summary>
        private static bool Volatile(string key) =>
            key == KeyGrant || key == KeyMark || key.StartsWith("ValheimMMO.Bound", StringComparison.Ordinal)
            || key == "ValheimMMO.JewelrySlot";

        /// <summary>
        /// What the item is: prefab, quality, variant and the rolled custom data (sorted), hashed.
        /// The same item gives the same core wherever it is carried.
        /// </summary>
        public static string CoreOf(ItemDrop.ItemData item)
        {
            if (item == null) return "";
            var sb = new StringBuilder();
            sb.Append(item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared?.m_name ?? "").Append('|')
              .Append(item.m_quality).Append('|').Append(item.m_variant);
            foreach (var kv in item.m_customData.Where(kv => !Volatile(kv.Key)).OrderBy(kv => kv.Key, StringComparer.Ordinal))
                sb.Append('|').Append(kv.Key).Append('=').Append(kv.Value);
            return Server.Identity.RealmCrypto.Sha256Hex(sb.ToString()).Substring(0, 32);
        }

        private static string Sign(string id, string core)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(Secret)))
            {
                return Server.Identity.RealmCrypto.Hex(hmac.ComputeHash(Encoding.UTF8.GetBytes(id + "|" + core))).Substring(0, 32);
            }
        }

        private static bool MarkHolds(string id, string value)
        {
            // The summary carries "mark/core": the mark must be the secret's signature of that core.
            int slash = (value ?? "").IndexOf('/');
            if (slash <= 0) return false;
            string mark = value.Substring(0, slash);
            string core = value.Substring(slash + 1);
            return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(mark), Encoding.ASCII.GetBytes(Sign(id, core)));
        }

        // ---------------------------------------------------------------
        // Issue and assign
        // ---------------------------------------------------------------

        /// <summary>
        /// Records a rolled item as granted to <paramref name="names"/> and tags it with its id
        /// and mark. Null when no ledger is active.
        /// </summary>
        public static string Issue(ItemDrop.ItemData item, IEnumerable<string> names, string source)
        {
            if (!Active || item == null) return null;
            string id = "g" + Server.Identity.RealmCrypto.RandomHex(8);
            item.m_customData.Remove(KeyGrant);
            item.m_customData.Remove(KeyMark);
            string core = CoreOf(item);
            var grant = new Grant
            {
                Id = id,
                Core = core,
                Names = (names ?? Enumerable.Empty<string>()).Where(n => !string.IsNullOrEmpty(n))
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                Bop = Binding.Get(item) == BindType.Pickup,
                Source = source ?? "",
                Issued = Now,
            };
            item.m_customData[KeyGrant] = id;
            item.m_customData[KeyMark] = Sign(id, core);
            _ledger.Grants.Add(grant);
            ById[id] = grant;
            _dirty = true;
            Issued++;
            Note($"issued {id} ({source}) to {string.Join(", ", grant.Names.ToArray())}");
            return id;
        }

        /// <summary>The item went to one player: only they may carry it in from now on.</summary>
        public static void Assign(ItemDrop.ItemData item, string name)
        {
            if (item == null || string.IsNullOrEmpty(name) || !item.m_customData.TryGetValue(KeyGrant, out string id)) return;
            Grant g = Find(id);
            if (g == null) return;
            g.Names = new List<string> { name };
            _dirty = true;
            Note($"{id} assigned to {name}");
        }

        public static Grant Find(string id) => id != null && ById.TryGetValue(id, out Grant g) ? g : null;

        // ---------------------------------------------------------------
        // The save check
        // ---------------------------------------------------------------

        /// <summary>
        /// SaveSummary's walk over a saved item: a grant-tagged item adds its id with "mark/core",
        /// and an id seen twice in one save is a duplicate.
        /// </summary>
        public static void Inspect(ItemDrop.ItemData item, SaveSummary s)
        {
            if (item == null || s == null || !item.m_customData.TryGetValue(KeyGrant, out string id) || string.IsNullOrEmpty(id)) return;
            item.m_customData.TryGetValue(KeyMark, out string mark);
            if (s.Grants.ContainsKey(id))
            {
                s.GrantDupes.Add(id);
                return;
            }
            s.Grants[id] = (mark ?? "") + "/" + CoreOf(item);
        }

        /// <summary>
        /// The first problem with the grant-tagged items of a save, or null. Items already in the
        /// last good save pass; new ones must carry a mark that holds and, when this ledger issued
        /// them, be meant for this character and not be redeemed by another.
        /// </summary>
        public static string CheckSave(string name, SaveSummary last, SaveSummary now)
        {
            if (!Active || now == null) return null;
            if (now.GrantDupes.Count > 0)
            {
                Refused++;
                string dup = now.GrantDupes.First();
                Note($"{name}: refused, {dup} is carried twice");
                return "the same looted item is carried twice (" + dup + ")";
            }
            foreach (var kv in now.Grants)
            {
                if (last != null && last.Grants.TryGetValue(kv.Key, out string was) && was == kv.Value) continue;
                if (!MarkHolds(kv.Key, kv.Value))
                {
                    Refused++;
                    Note($"{name}: refused, {kv.Key} has no valid mark");
                    return "a looted item was changed or forged (" + kv.Key + ")";
                }
                Grant g = Find(kv.Key);
                if (g == null) continue; // another realm of the hub signed it: the mark is the proof
                if (g.Names.Count > 0 && !g.Names.Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    Refused++;
                    Note($"{name}: refused, {kv.Key} was for {string.Join(", ", g.Names.ToArray())}");
                    return "a looted item that was not yours (" + kv.Key + ")";
                }
                if (g.Redeemed && !string.Equals(g.RedeemedBy, name, StringComparison.OrdinalIgnoreCase))
                {
                    Refused++;
                    Note($"{name}: refused, {kv.Key} was redeemed by {g.RedeemedBy}");
                    return "a looted item another character already carries (" + kv.Key + ")";
                }
            }
            return null;
        }

        /// <summary>A save went through: the grants it newly carries are redeemed by this character.</summary>
        public static void OnGoodSave(string name, SaveSummary before, SaveSummary now)
        {
            if (!Active || now == null) return;
            foreach (string id in now.Grants.Keys)
            {
                if (before != null && before.Grants.ContainsKey(id)) continue;
                Grant g = Find(id);
                if (g == null || g.Redeemed) continue;
                g.Redeemed = true;
                g.RedeemedBy = name ?? "";
                _dirty = true;
                Note($"{id} redeemed by {name}");
            }
        }
    }
}
