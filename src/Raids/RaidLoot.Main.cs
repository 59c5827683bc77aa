using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using ValheimMMO.Loot;
using ValheimMMO.Stats;

namespace ValheimMMO.Raids
{
    /// <summary>
    /// Raid boss loot: the server rolls a boss's drops from raids.json (its loot table: how many
    /// items per so many players, the item level, the epic chance, the pool and the raid's
    /// class sets), one item per share for the classes that were there. The items go out by the
    /// party's loot rules (ServerLoot), or to one client of the group that runs them
    /// (ValheimMMO_RaidLoot, Distribute). Set pieces carry their set id and give the set
    /// bonuses while worn (AddSetStats).
    /// </summary>
    public static class RaidLoot
    {
        public const string KeySet = "ValheimMMO.RaidSet";
        public const string KeySource = "ValheimMMO.RaidLoot";

        /// <summary>What the last rolls and hand-outs did, newest last (60 lines).</summary>
        public static readonly List<string> Log = new List<string>();

        private static void Note(string line)
        {
            Log.Add($"{DateTime.UtcNow:HH:mm:ss} {line}");
            if (Log.Count > 60) Log.RemoveAt(0);
        }

        /// <summary>How many items a boss drops for this many eligible players: its items per perPlayers, rounded up, at least one.</summary>
        public static int ItemsFor(BossDef b, int eligible)
        {
            LootDef loot = b?.loot ?? new LootDef();
            int per = Math.Max(1, loot.perPlayers);
            int shares = Math.Max(1, (Math.Max(1, eligible) + per - 1) / per);
            return Math.Max(1, loot.items) * shares;
        }

        /// <summary>The size of a boss's loot table: its pool entries plus the raid's class sets.</summary>
        public static int Count(RaidDef r, BossDef b)
        {
            int pool = b?.loot?.pool?.Count ?? 0;
            int sets = r?.sets?.Count ?? 0;
            return pool + sets;
        }

        /// <summary>
        /// Rolls a boss's drops for the classes that were there: each item goes to the next class
        /// in turn (its role decides the stats), is Epic at the table's chance or else Rare, is a
        /// set piece of that role's set at the set chance, and is raised to the table's item level.
        /// </summary>
        public static List<ItemDrop.ItemData> Generate(RaidDef r, BossDef b, List<string> classes, int eligible, List<string> names = null)
        {
            var items = new List<ItemDrop.ItemData>();
            if (r == null || b == null) return items;
            LootDef loot = b.loot ?? new LootDef();
            List<string> order = (classes ?? new List<string>()).Where(c => !string.IsNullOrEmpty(c)).ToList();
            if (order.Count == 0) order.Add("");
            int count = ItemsFor(b, eligible);
            int start = UnityEngine.Random.Range(0, order.Count);
            for (int i = 0; i < count; i++)
            {
                string classId = order[(start + i) % order.Count];
                ItemRole role = string.IsNullOrEmpty(classId) ? ItemRole.Any : ItemRoles.RoleOfClass(classId);
                Rarity rarity = UnityEngine.Random.value < loot.epicChance ? Rarity.Epic : Rarity.Rare;
                ItemDrop.ItemData item = loot.pool != null && loot.pool.Count > 0
                    ? LootRoller.MakeGear(loot.pool[UnityEngine.Random.Range(0, loot.pool.Count)], r.tier, rarity, role)
                    : LootRoller.CreateGear(r.tier, rarity, role);
                if (item == null) continue;
                SetDef set = SetFor(r, role);
                if (set != null && UnityEngine.Random.value < loot.setChance) item.m_customData[KeySet] = set.id;
                RaiseTo(item, loot.itemLevel, loot.itemLevel + 3);
                Binding.Assign(item, Binding.Source.RaidLoot);
                item.m_customData[KeySource] = r.name + "|" + b.name;
                items.Add(item);
            }
            Note($"{r.name}: {b.name} drops {items.Count} for {Math.Max(1, eligible)} ({string.Join(", ", items.Select(ItemCodec.DisplayName).ToArray())})"
                 + (names != null && names.Count > 0 ? " to " + string.Join(", ", names.ToArray()) : ""));
            return items;
        }

        private static SetDef SetFor(RaidDef r, ItemRole role)
        {
            if (r.sets == null || r.sets.Count == 0) return null;
            var fit = r.sets.Where(s => string.IsNullOrEmpty(s.role)
                || (Enum.TryParse(s.role, true, out ItemRole sr) && (sr == role || sr == ItemRole.Any || role == ItemRole.Any))).ToList();
            return fit.Count == 0 ? null : fit[UnityEngine.Random.Range(0, fit.Count)];
        }

        /// <summary>
        /// Raises an item to an item level between <paramref name="min"/> and <paramref name="max"/>:
        /// the difference becomes its item level bonus and its stats grow with the stat budget.
        /// An item already at or above the level is left as it is.
        /// </summary>
        public static void RaiseTo(ItemDrop.ItemData item, int min, int max)
        {
            if (item == null) return;
            int before = LootRoller.ItemLevel(item);
            int target = UnityEngine.Random.Range(Math.Min(min, max), Math.Max(min, max) + 1);
            if (target <= before) return;
            float factor = LootRoller.Budget(target, item) / Mathf.Max(0.01f, LootRoller.Budget(before, item));
            foreach (string key in item.m_customData.Keys.Where(k => k.StartsWith(LootRoller.KeyStatPrefix, StringComparison.Ordinal)).ToList())
            {
                float v = LootRoller.GetStat(item, key);
                if (v <= 0f) continue;
                item.m_customData[key] = Mathf.Round(v * factor).ToString(CultureInfo.InvariantCulture);
            }
            float bonus = LootRoller.GetStat(item, LootRoller.KeyItemLevelBonus) + (target - before);
            item.m_customData[LootRoller.KeyItemLevelBonus] = bonus.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The client end of ValheimMMO_RaidLoot: a boss's drops (raid id, boss name, where, the
        /// eligible names, the items) for this group. One name: they are this player's own; else
        /// they go through the party's loot rules.
        /// </summary>
        public static void Distribute(ZPackage pkg)
        {
            Player me = Player.m_localPlayer;
            if (me == null || pkg == null) return;
            string raid = pkg.ReadString();
            string boss = pkg.ReadString();
            Vector3 at = pkg.ReadVector3();
            var names = new List<string>();
            int n = pkg.ReadInt();
            for (int i = 0; i < n; i++) names.Add(pkg.ReadString());
            var items = new List<ItemDrop.ItemData>();
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++)
            {
                ItemDrop.ItemData item = ItemCodec.Unpack(pkg.ReadPackage());
                if (item != null) items.Add(item);
            }
            Note($"{raid}: {boss}: {items.Count} items for {string.Join(", ", names.ToArray())}");
            if (items.Count == 0) return;
            if (names.Count <= 1)
            {
                foreach (ItemDrop.ItemData item in items) LootWindow.Add(item, at);
                return;
            }
            LootDistributor.Distribute(me, items, at);
        }

        /// <summary>
        /// The raid set bonuses of what the player wears: two pieces of a set give its 2-piece
        /// bonus, four pieces its 4-piece bonus as well.
        /// </summary>
        public static void AddSetStats(Player p, StatSheet total)
        {
            Inventory inv = p != null ? p.GetInventory() : null;
            if (inv == null || total == null) return;
            var pieces = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (ItemDrop.ItemData item in StatCalculator.EquippedGear(p, inv))
            {
                if (!item.m_customData.TryGetValue(KeySet, out string set) || string.IsNullOrEmpty(set)) continue;
                pieces[set] = (pieces.TryGetValue(set, out int c) ? c : 0) + 1;
            }
            if (pieces.Count == 0) return;
            foreach (RaidDef r in RaidDefs.All)
            {
                foreach (SetDef s in r.sets ?? new List<SetDef>())
                {
                    if (s.id == null || !pieces.TryGetValue(s.id, out int worn)) continue;
                    if (worn >= 2) Add(total, s.bonus2);
                    if (worn >= 4) Add(total, s.bonus4);
                    pieces.Remove(s.id); // a set id counts once even if two raids list it
                }
            }
        }

        private static void Add(StatSheet total, Dictionary<string, float> bonus)
        {
            if (bonus == null) return;
            foreach (var kv in bonus)
                if (Enum.TryParse(kv.Key, true, out StatType stat)) total[stat] += kv.Value;
        }
    }
}
