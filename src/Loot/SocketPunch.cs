/*
 * Loads socket punch definitions from a JSON file, makes one punch item for each kind and tier,
 * registers those items once vanilla prefabs exist, and lets a Jeweler craft punches and use them
 * on belts, bracers and rings. Register reads the file and hands it to Load, which fills the
 * shared static lists Tiers, Kinds, Items and ByPrefab; AddItems later turns each entry of Items
 * into a game item cloned from BaseClone. Crafting runs CanCraft then DoCraft, and punching runs
 * CanPunch then DoPunch, which calls Apply to append an empty socket and record its index under
 * KeyPunch. FitReason is shared by the punching checks and by FittingInBags.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using Newtonsoft.Json.Linq;
using ValheimMMO.Classes;
using ValheimMMO.Professions;

namespace ValheimMMO.Loot
{
    /// <summary>
    /// Socket punches a Jeweler makes and uses to add one prismatic socket, which takes any gem, to
    /// a belt, bracer or ring. A Bind on Equip piece becomes soulbound.
    /// </summary>
    public static class SocketPunch
    {
        /// <summary>
        /// Custom-data key on a punched item; Apply stores the added socket's index under it, Added
        /// only checks that it is there, and ExtraSockets checks its value.
        /// </summary>
        public const string KeyPunch = "ValheimMMO.Punch";
        public const string Profession = "Gemcutting";
        /// <summary>Vanilla item the punch items are cloned from.</summary>
        public const string BaseClone = "IronNails";

        /// <summary>
        /// Specialization allowed to craft and use punches; Load replaces it with the file's "spec"
        /// value and falls back to this same default.
        /// </summary>
        public static string Spec = "Gemcutting.Jeweler";
        /// <summary>
        /// Added sockets allowed per item, compared in FitReason; Load reads it from "maxAdded",
        /// with 1 when absent.
        /// </summary>
        public static int MaxAdded = 1;

        /// <summary>
        /// One tier row from the file: Skill is the Gemcutting level needed for its punches, Gold
        /// and the ore amount join each punch's cost, and Tier is the highest gear tier it fits.
        /// </summary>
        public class TierDef
        {
            public int Tier;
            public string Zone;
            public string Adjective;
            public int Skill;
            public long Gold;
            public string Ore;
            public int OreAmount;
        }

        /// <summary>
        /// One punch kind; Slot comes from Kind and must be Belt, Wrists or Ring, and Materials
        /// holds prefab and count pairs shared by every tier of the kind.
        /// </summary>
        public class PunchDef
        {
            public string Kind;
            public string Id;
            public string Name;
            public string About;
            public JewelryKind Slot;
            public List<KeyValuePair<string, int>> Materials = new List<KeyValuePair<string, int>>();
        }

        /// <summary>
        /// One craftable item, a kind crossed with a tier, carrying its prefab name, display name
        /// and full cost.
        /// </summary>
        public class PunchItem
        {
            public string Prefab;
            public string Name;
            public PunchDef Def;
            public TierDef Tier;
            public ReforgeCost Cost = new ReforgeCost();
        }

        public static readonly List<TierDef> Tiers = new List<TierDef>();
        public static readonly List<PunchDef> Kinds = new List<PunchDef>();
        public static readonly List<PunchItem> Items = new List<PunchItem>();
        /// <summary>
        /// Filled together with Items in Load; the ordinal comparer means a prefab name must match
        /// in exact case to be found.
        /// </summary>
        public static readonly Dictionary<string, PunchItem> ByPrefab = new Dictionary<string, PunchItem>(StringComparer.Ordinal);
        public static readonly List<string> LoadProblems = new List<string>();

        /// <summary>
        /// For example id "Belt" and tier 3 give "MMO_Punch_Belt_3"; Load builds keys with this, so
        /// lookups must use it too.
        /// </summary>
        public static string PrefabOf(string id, int tier) => $"MMO_Punch_{id}_{tier}";

        public static PunchItem Find(string prefab) => prefab != null && ByPrefab.TryGetValue(prefab, out var p) ? p : null;

        public static bool IsPunch(ItemDrop.ItemData item) =>
            item?.m_dropPrefab != null && ByPrefab.ContainsKey(item.m_dropPrefab.name);

        public static void Register(string dllDir)
        {
            try
            {
                // A null from DataFiles.Text is treated as a missing file; a parse or load
                // exception is caught and logged, leaving whatever Load had filled.
                var text = ValheimMMO.Core.DataFiles.Text(Path.Combine(dllDir ?? "", "socket_punches.json"));
                if (text == null) { Plugin.Log.LogWarning("Socket punches: socket_punches.json not found"); return; }
                Load(JObject.Parse(text));
            }
            catch (Exception ex) { Plugin.Log.LogError("Socket punches: could not load socket_punches.json: " + ex.Message); }
            // Subscribed even when loading failed, so AddItems still runs later and simply
            // registers nothing when Items is empty.
            PrefabManager.OnVanillaPrefabsAvailable += AddItems;
        }

        /// <summary>
        /// Clears every shared list first, so a second call replaces the data instead of adding to
        /// it.
        /// </summary>
        public static void Load(JObject root)
        {
            Tiers.Clear();
            Kinds.Clear();
            Items.Clear();
            ByPrefab.Clear();
            LoadProblems.Clear();
            Spec = (string)root["spec"] ?? "Gemcutting.Jeweler";
            MaxAdded = (int?)root["maxAdded"] ?? 1;
            // Gold and oreAmount fall back to 0 when absent; tiers are read before punches because
            // each kind is crossed with every tier already in the list.
            foreach (var j in (root["tiers"] as JArray ?? new JArray()).OfType<JObject>())
                Tiers.Add(new TierDef
                {
                    Tier = (int)j["tier"], Zone = (string)j["zone"], Adjective = (string)j["adjective"],
                    Skill = (int)j["skill"], Gold = (long?)j["gold"] ?? 0,
                    Ore = (string)j["ore"], OreAmount = (int?)j["oreAmount"] ?? 0
                });
            foreach (var j in (root["punches"] as JArray ?? new JArray()).OfType<JObject>())
            {
                var def = new PunchDef { Kind = (string)j["kind"], Id = (string)j["id"], Name = (string)j["name"], About = (string)j["about"] };
                // Kinds that don't parse, or parse to something other than Belt, Wrists or Ring,
                // are recorded as problems and skipped, so no items exist for them.
                if (!Enum.TryParse(def.Kind, out JewelryKind slot)
                    || (slot != JewelryKind.Belt && slot != JewelryKind.Wrists && slot != JewelryKind.Ring))
                { LoadProblems.Add($"punch {def.Id}: kind '{def.Kind}' is not Belt, Wrists or Ring"); continue; }
                def.Slot = slot;
                foreach (var code in (j["materials"] as JArray ?? new JArray()).Select(x => (string)x))
                {
                    // Material codes read as "prefab:count": "Resin:2" gives count 2, "Resin" or
                    // "Resin:x" gives 1, and an empty code is skipped.
                    var kv = (code ?? "").Split(':');
                    if (kv[0].Length > 0) def.Materials.Add(new KeyValuePair<string, int>(kv[0], kv.Length > 1 && int.TryParse(kv[1], out var n) ? n : 1));
                }
                Kinds.Add(def);
                foreach (var tier in Tiers)
                {
                    // The display name is the tier adjective before the kind name, for example
                    // "Fine" and "Belt Punch" give "Fine Belt Punch".
                    var item = new PunchItem { Prefab = PrefabOf(def.Id, tier.Tier), Name = tier.Adjective + " " + def.Name, Def = def, Tier = tier };
                    item.Cost.Gold = tier.Gold;
                    item.Cost.Items.AddRange(def.Materials);
                    // Ore joins the cost only when the tier names one with a positive amount.
                    if (!string.IsNullOrEmpty(tier.Ore) && tier.OreAmount > 0) item.Cost.Items.Add(new KeyValuePair<string, int>(tier.Ore, tier.OreAmount));
                    // A repeated prefab (the same id at the same tier) is logged and the later
                    // copy dropped, while its kind still stays in Kinds.
                    if (ByPrefab.ContainsKey(item.Prefab)) { LoadProblems.Add($"punch {item.Prefab}: duplicate"); continue; }
                    Items.Add(item);
                    ByPrefab[item.Prefab] = item;
                }
            }
            // The null-conditional log calls let Load run before the plugin's logger exists.
            foreach (var p in LoadProblems) Plugin.Log?.LogWarning("Socket punches: " + p);
            Plugin.Log?.LogInfo($"Socket punches: {Kinds.Count} kinds, {Items.Count} punch items");
        }

        static void AddItems()
        {
            // Unsubscribes first so the items are added only once.
            PrefabManager.OnVanillaPrefabsAvailable -= AddItems;
            var n = 0;
            foreach (var p in Items)
                try
                {
                    // Each clone is made inside its own try, so one failing prefab is logged and
                    // skipped while the rest still register; n counts only successes.
                    var clone = new CustomItem(p.Prefab, BaseClone);
                    var s = clone.ItemDrop.m_itemData.m_shared;
                    s.m_name = p.Name;
                    s.m_description = p.Def.About + " Adds one prismatic socket (it takes any gem) to a " + SlotLabel(p.Def.Slot) + " of " + p.Tier.Zone + " gear or earlier. One added socket per piece; a Bind on Equip piece becomes soulbound. Used by a Jeweler with a Gemcutter's Loupe in the bags (Salvage & Reforge, Sockets tab), or on a trade partner's Will not be traded item.";
                    s.m_itemType = ItemDrop.ItemData.ItemType.Material;
                    s.m_maxStackSize = 20;
                    s.m_weight = 0.3f;
                    s.m_value = 0;
                    s.m_teleportable = true;
                    ItemManager.Instance.AddItem(clone);
                    n++;
                }
                catch (Exception ex) { Plugin.Log.LogWarning($"Socket punches: {p.Prefab} failed: {ex.Message}"); }
            Plugin.Log.LogInfo($"Socket punches: {n} punch items registered");
        }

        /// <summary>
        /// Any kind other than the three punch slots is labelled "piece".
        /// </summary>
        public static string SlotLabel(JewelryKind k) => k == JewelryKind.Ring ? "ring" : k == JewelryKind.Wrists ? "bracer" : k == JewelryKind.Belt ? "belt" : "piece";

        /// <summary>
        /// Yields the load problems plus configuration checks lazily, each time it is enumerated.
        /// </summary>
        public static IEnumerable<string> Problems()
        {
            foreach (var p in LoadProblems) yield return p;
            if (MaxAdded != 1) yield return $"maxAdded is {MaxAdded}: the owner's rule is one added socket per item";
            if (Kinds.Count != 3) yield return $"{Kinds.Count} punch kinds (expected Belt, Wrists, Ring)";
            foreach (var t in Tiers)
                if (t.Skill < 1 || t.Skill > 300) yield return $"tier {t.Tier}: skill {t.Skill} outside 1-300";
        }

        public static IEnumerable<Specializations.RecipeRef> RecipeRefs(string specId)
        {
            // Any other specialization gets no punch recipes.
            if (specId != Spec) return Enumerable.Empty<Specializations.RecipeRef>();
            return Items.Select(p => new Specializations.RecipeRef { prefab = p.Prefab, name = p.Name });
        }

        /// <summary>
        /// Counts 1 whenever the punch key is present, whatever its value.
        /// </summary>
        public static int Added(ItemDrop.ItemData item) => item != null && item.m_customData.ContainsKey(KeyPunch) ? 1 : 0;
        public static JewelryKind SlotOf(ItemDrop.ItemData item)
        {
            var k = item != null ? Jewelry.KindOf(item) : JewelryKind.None;
            return k == JewelryKind.Belt || k == JewelryKind.Wrists || k == JewelryKind.Ring ? k : JewelryKind.None;
        }

        /// <summary>
        /// Returns null when the punch fits, otherwise the first failing reason, so the order of
        /// checks decides which message the player sees.
        /// </summary>
        public static string FitReason(ItemDrop.ItemData item, PunchItem punch)
        {
            if (item == null) return "No item";
            if (punch == null) return "Not a socket punch";
            var slot = SlotOf(item);
            if (slot == JewelryKind.None) return "Only belts, bracers and rings take a punched socket";
            if (slot != punch.Def.Slot) return "A " + punch.Def.Name + " only works on a " + SlotLabel(punch.Def.Slot);
            if (!Gems.IsSocketable(item)) return "This piece can't hold sockets (Uncommon or better, not legendary)";
            if (Added(item) >= MaxAdded) return "This piece already has its added socket";
            // The limit of three counts every socket, the added one included.
            if (Gems.SocketCount(item) >= 3) return "This piece has all the sockets it can hold";
            // A punch only fits gear at or below its own tier: a tier 2 punch is refused on tier 3
            // gear.
            if (Reforge.Tier(item) > punch.Tier.Tier) return "A " + punch.Name + " is too rough for gear of this zone";
            return null;
        }

        /// <summary>
        /// Apply runs no fit checks itself; DoPunch calls it only after CanPunch. With two sockets
        /// the item gets a third, empty one and the mark "2".
        /// </summary>
        public static void Apply(ItemDrop.ItemData item, string owner)
        {
            // Appends an empty socket, which takes any gem, and records its index in the punch mark.
            Gems.TryRead(item, out var cur);
            var next = cur.ToList();
            next.Add("");
            Gems.Put(item, next.ToArray());
            item.m_customData[KeyPunch] = (next.Count - 1).ToString(CultureInfo.InvariantCulture);
            BindIfBoE(item, owner);
        }

        /// <summary>
        /// Binds only with an owner name, on a piece that is not yet soulbound and whose bind type
        /// is Equip; returns true when it binds.
        /// </summary>
        public static bool BindIfBoE(ItemDrop.ItemData item, string owner)
        {
            if (item == null || string.IsNullOrEmpty(owner) || Binding.IsSoulbound(item) || Binding.Get(item) != BindType.Equip) return false;
            item.m_customData["ValheimMMO.BoundTo"] = owner;
            return true;
        }

        /// <summary>The extra sockets a punched item counts as, or 0; a problem string on a bad marker or a misplaced piece.</summary>
        public static int ExtraSockets(ItemDrop.ItemData item, out string problem)
        {
            problem = null;
            // An item without the punch key adds nothing and reports no problem.
            if (item == null || !item.m_customData.TryGetValue(KeyPunch, out var v)) return 0;
            // Indexes 0 to 2 are accepted, the range left by the three-socket limit.
            if (!int.TryParse(v, out var added) || added < 0 || added > 2)
            { problem = $"unreadable punched socket '{v}'"; return 0; }
            if (SlotOf(item) == JewelryKind.None) { problem = "a punched socket on a piece that isn't a belt, bracer or ring"; return 0; }
            // When the sockets can't be read, the index check is skipped and the item still counts
            // one extra socket.
            if (Gems.TryRead(item, out var socks) && added >= socks.Length)
            { problem = $"a punched socket {added} on a piece with {socks.Length} sockets"; return 0; }
            return 1;
        }

        public static string Tooltip(ItemDrop.ItemData item) =>
            Added(item) > 0 ? "<color=#e9d8ff>Prismatic socket added by a Jeweler (takes any gem)</color>\n" : null;

        // ----- crafting and the bench's button -----

        public static int SkillFor(PunchItem p) => p?.Tier?.Skill ?? 300;

        /// <summary>
        /// Shared by crafting and punching: the specialization is checked first, then the
        /// Gemcutting skill against the tier's requirement.
        /// </summary>
        public static string CrafterBlock(System.Collections.Generic.Dictionary<string, string> custom, PunchItem p)
        {
            if (p == null) return "Not a socket punch";
            if (Specializations.CurrentOf(custom, Profession) != Spec) return "Only a Jeweler (Gemcutting specialization) can do that";
            if (ProfessionRanks.SkillOf(custom, Profession) < SkillFor(p)) return $"Requires Gemcutting {SkillFor(p)}";
            return null;
        }

        /// <summary>
        /// Checks run from server setting to station tool, profession, specialization and skill,
        /// and only then the materials through Reforge.Missing.
        /// </summary>
        public static string CanCraft(Player p, PunchItem punch, bool checkStation = true)
        {
            if (!Gems.Active) return "Gems are off on this server";
            if (p == null || punch == null) return "No recipe";
            if (checkStation) { var s = ProfessionTools.Problem(p, ProfessionTools.GemTool, "make socket punches"); if (s != null) return s; }
            if (!Crafting.Knows(p, Profession)) return "Requires Gemcutting";
            return CrafterBlock(p.m_customData, punch) ?? Reforge.Missing(p, punch.Cost);
        }

        public static string DoCraft(Player p, PunchItem punch, bool checkStation = true)
        {
            var refused = CanCraft(p, punch, checkStation);
            if (refused != null) return refused;
            // Payment is taken before the item is created.
            if (!Reforge.Pay(p, punch.Cost)) return "Could not pay";
            var item = ItemCodec.NewItem(punch.Prefab, 1, 1);
            if (item == null) return "That punch doesn't exist in this game";
            // With full bags the punch is dropped just above the player.
            if (!p.GetInventory().AddItem(item)) ItemDrop.DropItem(item, 1, p.transform.position + UnityEngine.Vector3.up, UnityEngine.Quaternion.identity);
            ProfessionSkill.SkillUp(p, Profession, SkillFor(punch), 1f);
            Reforge.Changed(p, null);
            Plugin.Log.LogInfo($"Socket punches: {p.GetPlayerName()} made {punch.Name}");
            return null;
        }

        // ----- the salvage chamber's Sockets tab -----

        public static List<PunchItem> FittingInBags(Player p, ItemDrop.ItemData item)
        {
            if (p == null) return new List<PunchItem>();
            // Lists only punches the player holds that also fit the item, lowest tier first.
            return Items.Where(x => Reforge.CountOf(p, x.Prefab) > 0 && FitReason(item, x) == null)
                .OrderBy(x => x.Tier.Tier).ToList();
        }

        public static string CanPunch(Player p, ItemDrop.ItemData item, PunchItem punch, bool checkStation = true)
        {
            if (!Gems.Active) return "Gems are off on this server";
            var reason = Reforge.CommonChecks(p, item, checkStation, ProfessionTools.GemTool, "punch a socket");
            if (reason != null) return reason;
            // An item offered in a trade's service slot is not punched.
            if (ValheimMMO.Social.TradeClient.IsServiceItem(item))
                return "That item is in the trade's service slot";
            // Fit is checked before the profession and skill gates, so a piece that can't take the
            // punch reports that first.
            var fit = FitReason(item, punch);
            if (fit != null) return fit;
            if (!Crafting.Knows(p, Profession)) return "Requires Gemcutting";
            var gate = CrafterBlock(p.m_customData, punch);
            if (gate != null) return gate;
            if (Reforge.CountOf(p, punch.Prefab) < 1) return "You have no " + punch.Name;
            return null;
        }

        public static string DoPunch(Player p, ItemDrop.ItemData item, PunchItem punch, bool checkStation = true)
        {
            var refused = CanPunch(p, item, punch, checkStation);
            if (refused != null) return refused;
            // The punch is taken from the bags before the item is changed.
            if (!Reforge.TakeOne(p, punch.Prefab)) return "Could not take the punch";
            // Read before Apply binds the item, so the soulbound message depends on the state it
            // had before the punch.
            var bind = Binding.WillBindOnEquip(item);
            Apply(item, p.GetPlayerName());
            if (bind) p.Message(MessageHud.MessageType.TopLeft, ItemCodec.DisplayName(item) + " is now soulbound");
            ProfessionSkill.SkillUp(p, Profession, SkillFor(punch), 1f);
            Reforge.Changed(p, item);
            Plugin.Log.LogInfo($"Socket punches: {p.GetPlayerName()} punched a prismatic socket into {ItemCodec.DisplayName(item)} with {punch.Name}");
            return null;
        }
    }
}
