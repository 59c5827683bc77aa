using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.Loot;
using ValheimMMO.Raids;
using ValheimMMO.Server;
using ValheimMMO.Stats;

namespace ValheimMMO.Pvp {
    /// <summary>
    /// The PvP gear catalog. Each tier sells armour, jewellery, weapons and shields per class role,
    /// each piece built from its prefab and rolled epic with the same machinery as drops, then
    /// raised to the tier's item level and sold for honor.
    /// </summary>
    [HarmonyPatch] public static class PvpGear {
        public const string KeyPvp = "ValheimMMO.Pvp";
        public const string KeyKey = "ValheimMMO.PvpKey";

        /// <summary>The sale's serial, stamped by the server when it sells the piece.</summary>
        public const string KeySerial = "ValheimMMO.PvpSerial";

        public class Entry {
            public string Key, Slot, Prefab;
            public string TierName;
            public int Tier;
            public int Price, Rank, MinLevel;
            public ItemRole Role;
            public StatFocus Focus;
            public bool Weapon;
        }

        static List<Entry> _catalog;
        static ObjectDB _catalogFor;

        /// <summary>Whether the item carries the PvP stamp.</summary>
        public static bool IsPvp(ItemDrop.ItemData item) => item != null && item.m_customData.ContainsKey(KeyPvp);

        public static List<Entry> Catalog {
            get {
                // A different ObjectDB (a new world or session) makes the old catalog and its
                // templates stale, so both are dropped and rebuilt against the current one.
                if (_catalog != null && _catalogFor != ObjectDB.instance) Invalidate();
                // Until ObjectDB has items, an empty list is returned but not cached, so the next
                // access tries again.
                if (_catalog != null || ObjectDB.instance == null || ObjectDB.instance.m_items.Count == 0)
                    return _catalog ?? new List<Entry>();
                _catalogFor = ObjectDB.instance;
                return _catalog = Build();
            }
        }

        public static void Invalidate() {
            _catalog = null;
            Templates.Clear();
        }

        static List<Entry> Build() {
            List<Entry> list = new List<Entry>();
            GearDef g = PvpData.Db.gear;
            foreach (GearTierDef t in g.tiers) {
                foreach (ItemRole role in new[] { ItemRole.Melee, ItemRole.Ranged, ItemRole.Caster, ItemRole.Hall }) {
                    string cls = role.ToString().ToLowerInvariant();
                    // One entry per focus: melee sells damage and defense, caster and hall damage
                    // and healing, ranged damage only.
                    List<StatFocus> focuses = new List<StatFocus> { StatFocus.Damage };
                    if (role == ItemRole.Melee) focuses.Add(StatFocus.Defense);
                    if (role == ItemRole.Caster || role == ItemRole.Hall) focuses.Add(StatFocus.Healing);

                    if (t.armor != null && t.armor.TryGetValue(cls, out Dictionary<string, string> byClass)) {
                        foreach (string slot in ArmorSlots) {
                            if (!byClass.TryGetValue(slot, out string prefab)) continue;
                            foreach (StatFocus f in focuses) Add(slot, prefab, role, f, false, Share(slot, g), list, t);
                        }
                    }

                    // Jewellery is MMO gear, not vanilla. The cloak is vanilla and sells in the armour slots.
                    foreach (var piece in new[] { new { Slot = "neck", Prefab = "MMO_Necklace" }, new { Slot = "ring", Prefab = "MMO_Ring" }, new { Slot = "trinket", Prefab = "MMO_Trinket" } })
                        foreach (StatFocus f in focuses) Add(piece.Slot, piece.Prefab, role, f, false, Share(piece.Slot, g), list, t);
                }

                foreach (string prefab in t.weapons ?? new List<string>()) {
                    ItemDrop.ItemData data = ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()?.m_itemData;
                    if (data == null) { Plugin.Log.LogWarning($"PvP gear: weapon '{prefab}' not found"); continue; }
                    // Bows count as two-handed and sell in the "twohanded" slot with that slot's
                    // price share.
                    bool twoHanded = data.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon ||
                                     data.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow ||
                                     data.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
                    // A weapon's role comes from its skill, not from the class loop above, so each
                    // weapon is listed once per tier.
                    ItemRole role = ItemRoles.RoleOfSkill(data.m_shared.m_skillType);
                    Add(twoHanded ? "twohanded" : "weapon", prefab, role, StatFocus.Damage, true, Share(twoHanded ? "twohanded" : "weapon", g), list, t);
                }
                foreach (string prefab in t.shields ?? new List<string>()) {
                    // Shields are melee-only, sold in a damage and a defense version.
                    Add("shield", prefab, ItemRole.Melee, StatFocus.Damage, true, Share("shield", g), list, t);
                    Add("shield", prefab, ItemRole.Melee, StatFocus.Defense, true, Share("shield", g), list, t);
                }
            }
            Plugin.Log.LogInfo($"PvP gear: {list.Count} pieces for sale");
            return list;
        }

        /// <summary>
        /// Adds one entry, priced at the tier's price times the slot's share (GearDef.slotPrice),
        /// rounded to tens.
        /// </summary>
        static void Add(string slot, string prefab, ItemRole role, StatFocus focus, bool weapon, float priceShare, List<Entry> list, GearTierDef t) {
            if (ObjectDB.instance.GetItemPrefab(prefab) == null) { Plugin.Log.LogWarning($"PvP gear: '{prefab}' (tier {t.tier}) not found"); return; }
            // The key is unique per tier, slot, prefab, role and focus. It is what Find looks up
            // and what seeds the roll in Make, so changing its format changes every rolled item.
            list.Add(new Entry {
                Key = $"{t.tier}|{slot}|{prefab}|{role}|{focus}",
                Slot = slot, Prefab = prefab, TierName = t.name, Tier = t.tier,
                Role = role, Focus = focus, Weapon = weapon,
                MinLevel = t.minLevel, Rank = weapon ? t.weaponRank : t.armorRank,
                Price = Mathf.Max(1, Mathf.RoundToInt(t.price * priceShare / 10f) * 10),
            });
        }

        /// <summary>
        /// A slot with no share in GearDef.slotPrice costs the full tier price.
        /// </summary>
        static float Share(string slot, GearDef g) => g.slotPrice != null && g.slotPrice.TryGetValue(slot, out float s) ? s : 1f;

        public static Entry Find(string key) => Catalog.FirstOrDefault(e => e.Key == key);

        /// <summary>
        /// What the vendor of this class shows — gear something of that class can actually use:
        /// armour its weights allow, weapons it is proficient with.
        /// </summary>
        public static List<Entry> For(string classId) {
            ItemRole role = ItemRoles.RoleOfClass(classId);
            return Catalog.Where(e => Fits(e, classId, role)).ToList();
        }

        static ItemDrop.ItemData.ItemType ArmorSlotType(string slot) =>
            slot == "helmet" ? ItemDrop.ItemData.ItemType.Helmet :
            slot == "chest" ? ItemDrop.ItemData.ItemType.Chest :
            slot == "legs" ? ItemDrop.ItemData.ItemType.Legs :
            ItemDrop.ItemData.ItemType.Shoulder;   // cape

        /// <summary>
        /// Fitting means usable. Focus plays no part: the entry's role must match the class's (hall
        /// classes also take melee weapons), armour must pass the class's weight rules, and weapons
        /// its proficiency check.
        /// </summary>
        public static bool Fits(Entry e, string classId, ItemRole role) {
            // Hall classes borrow melee weapons only. Melee armour and jewellery stay off their
            // shelf.
            if (e.Role != role && !(role == ItemRole.Hall && e.Weapon && e.Role == ItemRole.Melee)) return false;
            if (!e.Weapon) return !ArmorWeights.BlocksPrefab(ClassRegistry.Get(classId), e.Prefab, ArmorSlotType(e.Slot));
            // Proficiency is checked on a built item, so weapons need their template.
            var item = Template(e);
            return item != null && Proficiency.Check(ClassRegistry.Get(classId), item, true) == Proficiency.Use.Yes;
        }

        /// <summary>
        /// Builds one purchase: the item rolled epic with the purpose and focus the shelf intended,
        /// raised to the tier's item level, given its Resolve and stamped as PvP gear. Deterministic
        /// per choice — the roll comes off the choice's own seed, same on both ends.
        /// </summary>
        public static ItemDrop.ItemData Make(Entry e) {
            var item = ItemCodec.NewItem(e.Prefab, 1, 1);
            if (item == null) return null;
            Binding.Set(item, BindType.Pickup);

            // The seeded roll must not disturb Unity's shared random sequence, so its state is
            // saved and restored even if rolling throws.
            var state = UnityEngine.Random.state;
            try {
                using (LootRng.Keep()) {
                    // GetStableHashCode gives the same seed on every machine, so client and server
                    // roll identical stats for one key.
                    UnityEngine.Random.InitState(e.Key.GetStableHashCode());
                    LootRoller.ApplyRarity(item, Rarity.Epic, e.Tier, e.Role, e.Focus, false, false);
                }
            } finally { UnityEngine.Random.state = state; }

            var tier = PvpData.GearTier(e.Tier);
            int zoneLevel = World.Zones.ItemLevelForTier(e.Tier);
            // Zone level 20 gives item level 26, raised into 26..29 with the default bonus of 3.
            // Resolve is then budgeted at 29.
            int itemLevel = zoneLevel + 6;
            // The bonus is 3 when the tier has no definition, and never outside 0..3.
            int bonus = Mathf.Clamp(tier != null ? tier.itemLevelBonus : 3, 0, 3);
            RaidLoot.RaiseTo(item, itemLevel, itemLevel + bonus);
            AddResolve(item, itemLevel + bonus);

            // The stamp holds the tier name the tooltip shows, or the tier number when the name is
            // null.
            item.m_customData[KeyPvp] = e.TierName ?? e.Tier.ToString();
            item.m_customData[KeyKey] = e.Key;
            return item;
        }

        /// <summary>
        /// A share (PvpDef.gear.resolveShare, at most half) of the item's stats is given up, and that
        /// share of the item's roll budget is spent on Resolve instead: less damage taken from
        /// players, more dealt to them.
        /// </summary>
        static void AddResolve(ItemDrop.ItemData item, int itemLevel) {
            float share = Mathf.Clamp(PvpData.Db.gear.resolveShare, 0f, 0.5f);
            if (share <= 0f) return;
            // The keys are copied first because the loop writes into the same dictionary. The copy
            // is taken before Resolve is added, so Resolve is never scaled down.
            var keys = item.m_customData.Keys.Where(k => k.StartsWith("ValheimMMO.Stat.")).ToList();
            foreach (var k in keys) {
                float v = LootRoller.GetStat(item, k);
                // With share 0.25 a stat of 40 becomes 30. No stat drops below 1. Invariant
                // culture keeps the stored number independent of the machine's locale.
                item.m_customData[k] = Mathf.Max(1f, Mathf.Round(v * (1f - share))).ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            // Budget 200, share 0.25 and a Resolve cost of 2 give 25 points, at least 1.
            float points = Mathf.Max(1f, Mathf.Round(LootRoller.Budget(itemLevel, item) * share / LootRoller.StatCost(StatType.Resolve)));
            item.m_customData["ValheimMMO.Stat." + StatType.Resolve.ToString()] = points.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>One built item per entry, cached for the shelf and the proficiency check.</summary>
        static readonly Dictionary<string, ItemDrop.ItemData> Templates = new Dictionary<string, ItemDrop.ItemData>();

        public static ItemDrop.ItemData Template(Entry e) {
            if (e == null) return null;
            // A null template (the prefab was missing) is rebuilt on the next call, not kept.
            if (!Templates.TryGetValue(e.Key, out var t) || t == null)
                Templates[e.Key] = t = Make(e);
            return t;
        }

        /// <summary>
        /// What the server records at sale and re-checks at every save: prefab, rarity, tier, item
        /// level bonus, stats and proc/unique/on-use — never the character-bound display name.
        /// </summary>
        public static string Signature(ItemDrop.ItemData item) {
            // The serial, tier name and catalog key are left out, so the signature describes only
            // the rolled item. Ordinal order makes it independent of dictionary order.
            var keys = item.m_customData.Keys
                .Where(k => k.StartsWith("ValheimMMO.Stat.")
                         || k == "ValheimMMO.Rarity" || k == "ValheimMMO.Tier" || k == "ValheimMMO.ItemLevelBonus"
                         || k == "ValheimMMO.Proc" || k == "ValheimMMO.Unique" || k == "ValheimMMO.OnUse")
                .OrderBy(k => k, StringComparer.Ordinal);
            var sb = new System.Text.StringBuilder(item.m_dropPrefab != null ? item.m_dropPrefab.name : "?");
            foreach (var k in keys) sb.Append(';').Append(k.Replace("ValheimMMO.", "")).Append('=').Append(item.m_customData[k]);
            return sb.ToString();
        }

        /// <summary>
        /// The identity the ledger vouches for: the sale's serial, the prefab and the signature.
        /// Deliberately not PvpKey. Null for items that are not PvP gear.
        /// </summary>
        public static string Inspect(ItemDrop.ItemData item) {
            if (!IsPvp(item)) return null;
            item.m_customData.TryGetValue(KeySerial, out string serial);
            // The format is serial|prefab|signature. CheckSave splits it into at most three parts,
            // so any '|' stays inside the signature.
            return (serial ?? "") + "|" + (item.m_dropPrefab != null ? item.m_dropPrefab.name : "?") + "|" + Signature(item);
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
            new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        static void ItemData_GetTooltip(ItemDrop.ItemData item, ref string __result) {
            if (item == null) return;
            float resolve = LootRoller.GetItemStat(item, StatType.Resolve);
            // Non-PvP items still get the Resolve line if they carry the stat.
            if (!IsPvp(item) && resolve <= 0f) return;
            var sb = new System.Text.StringBuilder("\n");
            if (IsPvp(item))
                sb.Append($"<color=#e06c5a>Honor gear ({item.m_customData[KeyPvp]})</color>\n");
            if (resolve > 0f)
                sb.Append($"<color=#c8c8c8>Resolve: {resolve:0}% less damage from players, {resolve * PvpData.Db.gear.dealtShare:0.#}% more to players. No effect on creatures. Counts up to {PvpData.Db.gear.resolveCap:0}%.</color>\n");
            __result += sb.ToString();
        }

        static readonly string[] ArmorSlots = { "helmet", "chest", "legs", "cape" };

        public static bool AtVendor(Vector3 pos) {
            foreach (var v in PvpData.Db.vendors) {
                // A vendor with no camp stands at the starter camp.
                var c = World.Camps.Get(string.IsNullOrEmpty(v.camp) ? "starter" : v.camp);
                // Only horizontal distance counts, so height does not matter.
                if (c != null && Utils.DistanceXZ(c.Position, pos) < VendorRange) return true;
            }
            return false;
        }

        const float VendorRange = 75f;

        /// <summary>Skips the vendor-distance check of a purchase; for tests only.</summary>
        public static bool TestSkipVendorCheck;

        /// <summary>
        /// Server end of a purchase: checks the gates, takes the honor, builds the item, records the
        /// sale and sends the item back.
        /// </summary>
        internal static void ServerBuy(long peer, string name, string key, int reportedLevel, string reportedClass) {
            // Level and class come from the server's record. The reported values are used only
            // when the record has none.
            string why = Check(name, key, reportedLevel, reportedClass, out var e, out int level, out string cls);
            if (why != null) { PvpServer.AddLog($"{name} could not buy {key}: {why}"); Reply(peer, false, why, null); return; }

            // Spend's own refusal is answered too, even though Check already compared honor.
            if (!Honor.Spend(name, e.Price, "bought " + e.Prefab))
                { Reply(peer, false, $"You need {e.Price:N0} honor.", null); return; }

            var item = Make(e);
            // The honor already taken is given back when the item cannot be built.
            if (item == null) { Honor.Award(name, e.Price, "refund"); Reply(peer, false, "That item doesn't exist on this server.", null); return; }
            // Twelve hex characters of a new GUID.
            string serial = Guid.NewGuid().ToString("N").Substring(0, 12);
            item.m_customData[KeySerial] = serial;

            // The sale is recorded and saved before the item is sent, so the save check that
            // follows can find it.
            PvpServer.Data.Sold.Add(new PvpServer.Sale {
                Serial = serial, Owner = name, Key = e.Key, Prefab = e.Prefab,
                Sig = Signature(item), Price = e.Price, At = PvpServer.Now });
            PvpServer.Save();
            CharacterServer.Credit(name, 0, 0, 1);
            PvpServer.AddLog($"{name} bought {e.Key} for {e.Price} honor (serial {serial})");
            Reply(peer, true, $"Bought {Localization.instance.Localize(item.m_shared.m_name)} for {e.Price:N0} honor.", item);
        }

        /// <summary>The gates a purchase must pass; the reason it is refused, or null.</summary>
        public static string Check(string name, string key, int reportedLevel, string reportedClass, out Entry e, out int level, out string cls) {
            e = Find(key);
            var rec = CharacterServer.ByName(name);
            level = rec != null ? rec.Level : reportedLevel;
            cls = !string.IsNullOrEmpty(rec?.ClassId) ? rec.ClassId : reportedClass;

            if (e == null) return "The quartermaster doesn't sell that.";
            if (!Fits(e, cls, ItemRoles.RoleOfClass(cls))) return "That isn't gear for your class.";
            if (level < e.MinLevel) return string.Format("You must be level {0} to buy {1} gear.", e.MinLevel, e.TierName);
            // Rank comes from lifetime honor, so spending honor never lowers the rank needed to
            // buy.
            if (Honor.RankOf(Honor.Lifetime(name)) < e.Rank) return string.Format("You need the PvP rank of {0} (rank {1}).", Honor.Title(e.Rank), e.Rank);
            if (Honor.Get(name) < e.Price) return string.Format("You need {0:N0} honor (you have {1:N0}).", e.Price, Honor.Get(name));
            // Positions are the server's to check, not believe: the request carries none at all.
            if (!TestSkipVendorCheck) {
                if (!PvpServer.PositionOf(name, out var pos) || !AtVendor(pos)) return "Talk to an honor quartermaster to buy PvP gear.";
            }
            return null;
        }

        static void Reply(long peer, bool ok, string text, ItemDrop.ItemData item) {
            PvpServer.Send(peer, "bought", p => {
                // The field order must match the reads in ClientBought.
                p.Write(ok); p.Write(text ?? "");
                p.Write(item != null);
                if (item != null) p.Write(ItemCodec.Pack(item));
            });
        }

        /// <summary>Asks the server to sell the piece; the answer arrives in ClientBought. Returns a refusal, or null once asked.</summary>
        public static string Buy(Player p, Entry e) {
            if (p == null || e == null) return "No.";
            // Only the client checks for a free bag slot. The item still arrives when bags fill in
            // the meantime.
            if (!p.GetInventory().HaveEmptySlot()) return "Your bags are full.";
            var d = ProgressionData.Get(p);
            PvpClient.Request("buy", pkg => { pkg.Write(e.Key); pkg.Write(d.Level); pkg.Write(d.ClassId ?? ""); });
            return null;
        }

        internal static void ClientBought(ZPackage pkg) {
            bool ok = pkg.ReadBool();
            string text = pkg.ReadString();
            ItemDrop.ItemData item = pkg.ReadBool() ? ItemCodec.Unpack(pkg.ReadPackage()) : null;
            PvpClient.LastBuy = (ok ? "ok: " : "refused: ") + text;
            PvpClient.Version++;
            var p = Player.m_localPlayer;
            UI.Toast.Show(text, ok ? UI.Theme.Good : UI.Theme.Bad, 3f);
            PvpClient.Show(text);
            if (!ok || item == null || p == null) return;
            // With full bags the item goes to the loot window just above the player, not lost.
            if (!p.GetInventory().AddItem(item)) LootWindow.Add(item, p.transform.position + Vector3.up);
            Binding.Bind(item, p);
        }

        /// <summary>
        /// Checks the PvP items a save gained against the sales ledger: each must have been sold to
        /// this character, unchanged, and no serial may appear twice. Returns the reason the save is
        /// refused, or null.
        /// </summary>
        public static string CheckSave(string character, SaveSummary before, SaveSummary now) {
            var seen = new HashSet<string>();
            foreach (string raw in now.PvpItems) {
                string[] parts = raw.Split(new[] { '|' }, 3);
                string serial = parts[0], prefab = parts.Length > 1 ? parts[1] : "", sig = parts.Length > 2 ? parts[2] : "";
                // Duplicates are checked before the "already there" skip, so two old copies
                // sharing a serial are still refused. Items without a serial skip this check.
                if (serial.Length > 0 && !seen.Add(serial)) return $"two pieces of PvP gear with one serial ('{serial}')";
                // Items unchanged since the previous save are not checked against the ledger
                // again.
                if (before.PvpItems.Contains(raw)) continue;                 // already there before this save
                // Without a serial or without ledger data there is no sale, and the new item is
                // refused.
                var sale = serial.Length > 0 ? PvpServer.Data?.Sold.FirstOrDefault(x => x.Serial == serial) : null;
                if (sale == null) return $"PvP gear the server never sold ({prefab}, serial '{serial}')";
                // Owner names compare case-insensitively.
                if (!string.Equals(sale.Owner, character, StringComparison.OrdinalIgnoreCase))
                    return $"PvP gear sold to {sale.Owner} ({prefab})";
                if (sale.Prefab != prefab || sale.Sig != sig)
                    return $"PvP gear that differs from what was sold ({prefab})";
            }
            return null;
        }
    }
}
