using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using ValheimMMO.Progression;
using ValheimMMO.Loot;
using UnityEngine;

namespace ValheimMMO.Classes
{
    /// <summary>Armor weight: the class gate on what a character can wear. Plate must also be learned before it can be worn.
    ///
    /// Weight lives in one table keyed by prefab: the vanilla pieces by name, plus the armor sets and armor pieces catalogues. A weight stored on the item wins; otherwise the prefab table is asked, and a prefab unknown to it falls back to the base its quest reward, legendary or swamp gear definition names.</summary>
    [HarmonyPatch]
    public static class ArmorWeights
    {
        /// <summary>The item's stored weight name in its custom data.</summary>
        public const string KeyWeight = "ValheimMMO.ArmorWeight";
        /// <summary>Player custom data key for learned plate; "1" = learned.</summary>
        public const string KeyPlate = "ValheimMMO.ProfPlate";
        /// <summary>Keys of the plate quests.</summary>
        public const string PlateQuestWarrior = "cw_plate";
        public const string PlateQuestRuneguard = "cg_plate";
        /// <summary>The level at which plate is learned.</summary>
        public const int PlateLevel = 28;
        /// <summary>Prefab -> weight, built on first use.</summary>
        static Dictionary<string, ArmorWeight> _table;
        /// <summary>The ObjectDB that PrefabByName was built from.</summary>
        static ObjectDB _namesFor;
        /// <summary>Why a class that can wear plate still can't while it hasn't learned it.</summary>
        public const string PlateRefusal = "You haven't learned to wear plate armor";

        /// <summary>Has this player learned plate? Read from the player's custom data.</summary>
        public static bool PlateLearned(Player p) { string v; return p != null && p.m_customData.TryGetValue(KeyPlate, out v) && v == "1"; }
        /// <summary>The same test on a custom data map.</summary>
        public static bool PlateLearned(IDictionary<string, string> custom) { string v; return custom != null && custom.TryGetValue(KeyPlate, out v) && v == "1"; }

        /// <summary>A written weight: an ArmorWeight name, or the older names "heavy" (plate) and "light" (leather).</summary>
        public static bool TryParse(string text, out ArmorWeight w)
        {
            // An out parameter must be assigned on every path, so None is set before the early
            // false return.
            w = ArmorWeight.None;
            if (string.IsNullOrEmpty(text)) return false;
            // Only the two older names are trimmed and lowercased here; every other name goes to
            // Enum.TryParse, which ignores case.
            switch (text.Trim().ToLowerInvariant())
            {
                case "heavy": w = ArmorWeight.Plate; return true;
                case "light": w = ArmorWeight.Leather; return true;
                default: return Enum.TryParse(text, true, out w);
            }
        }

        /// <summary>On unless the config rule turns it off.</summary>
        public static bool Enabled { get { return Plugin.ArmorWeightsRule == null || Plugin.ArmorWeightsRule.Value; } }

        /// <summary>The weight table: the vanilla prefabs by name, then the armor sets and armor pieces by their own prefabs. Built once.</summary>
        static Dictionary<string, ArmorWeight> Table
        {
            get
            {
                // Built on first read and then kept, so sets or pieces added to the catalogues
                // after that are not seen.
                if (_table != null) return _table;
                var m = new Dictionary<string, ArmorWeight>();
                // Later writes overwrite earlier ones, so the order decides which weight wins for
                // a prefab listed twice. The armor sets and armor pieces catalogues come last and
                // override the vanilla lists.
                foreach (string p in PlatePieces) m[p] = ArmorWeight.Plate;
                foreach (string p in MailPieces) m[p] = ArmorWeight.Mail;
                foreach (string p in LeatherPieces) m[p] = ArmorWeight.Leather;
                foreach (string p in ClothPieces) m[p] = ArmorWeight.Cloth;
                foreach (string p in NonePieces) m[p] = ArmorWeight.None;
                foreach (var d in ValheimMMO.Loot.ArmorSets.All) m[d.Prefab] = d.Weight;
                foreach (var d in ValheimMMO.Loot.ArmorPieces.Defs) m[d.Prefab] = d.Weight;
                return _table = m;
            }
        }

        /// <summary>Every entry of the weight table.</summary>
        public static IEnumerable<KeyValuePair<string, ArmorWeight>> AllEntries { get { return Table; } }

        /// <summary>Can this item type be a weighted piece at all (helmet, chest and legs)?</summary>
        public static bool IsWeighted(ItemDrop.ItemData.ItemType type)
        {
            return type == ItemDrop.ItemData.ItemType.Helmet || type == ItemDrop.ItemData.ItemType.Chest
                || type == ItemDrop.ItemData.ItemType.Legs;
        }

        /// <summary>Can this item be a weighted piece: helmet, chest, legs, or a catalogued armor piece.</summary>
        public static bool IsWeighted(ItemDrop.ItemData item)
        {
            return item != null && (IsWeighted(item.m_shared.m_itemType) || ValheimMMO.Loot.ArmorPieces.IsPiece(item));
        }

        /// <summary>The weight the table holds for a prefab name, or null if the table doesn't know it.</summary>
        public static ArmorWeight? Lookup(string prefab)
        {
            // The null check is needed because Dictionary.TryGetValue throws on a null key.
            if (prefab != null && Table.TryGetValue(prefab, out ArmorWeight w)) return w;
            return null;
        }

        /// <summary>The weight by bare prefab name and slot. An unknown armor prefab reads as free and is warned about once.</summary>
        public static ArmorWeight OfPrefab(string prefab, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Chest)
        {
            if (prefab == null) return ArmorWeight.None;
            // Catalogued pieces are checked before the slot test, so a piece in a slot that is not
            // helmet, chest or legs still gets its weight.
            if (ValheimMMO.Loot.ArmorPieces.IsPiecePrefab(prefab)) return ValheimMMO.Loot.ArmorPieces.WeightOfPrefab(prefab);
            if (!IsWeighted(type)) return ArmorWeight.None;
            ArmorWeight? known = Lookup(prefab);
            if (known.HasValue) return known.Value;
            // A definition's own weight wins over its base. The base is then resolved the same
            // way, so a chain of bases is followed until one is known.
            string b = BaseOf(prefab, out ArmorWeight? own);
            if (own.HasValue) return own.Value;
            // The check that the base differs from the prefab stops a definition that names itself
            // as its base from recursing forever.
            if (b != null && b != prefab) return OfPrefab(b, type);
            // HashSet.Add returns false for a name already present, so each unknown prefab is
            // logged once per run.
            if (Warned.Add(prefab)) Plugin.Log.LogWarning("Armor weights: no weight for armor prefab '" + prefab + "' (treated as free for every class)");
            return ArmorWeight.None;
        }

        /// <summary>The weight an item carries: the stored weight if it parses, else the prefab's; None for anything unweighted.</summary>
        public static ArmorWeight Of(ItemDrop.ItemData item)
        {
            if (item == null || !IsWeighted(item)) return ArmorWeight.None;
            // A stored weight that does not parse is ignored, and the prefab's weight is used
            // instead.
            if (item.m_customData.TryGetValue(KeyWeight, out string stored) && TryParse(stored, out ArmorWeight w)) return w;
            return OfPrefab(PrefabNameOf(item), item.m_shared.m_itemType);
        }

        static readonly HashSet<string> Warned = new HashSet<string>();

        /// <summary>The prefab an item instance was spawned from, or null if it can't be found. Uses the drop prefab when set, otherwise matches the item's shared name against the ObjectDB's weighted items.</summary>
        public static string PrefabNameOf(ItemDrop.ItemData item)
        {
            if (item.m_dropPrefab != null) return item.m_dropPrefab.name;
            ObjectDB db = ObjectDB.instance;
            if (db == null || item.m_shared == null) return null;
            // The name map is rebuilt whenever ObjectDB.instance is a different object from the
            // one it was built from, for example after a new world loads.
            if (!(_namesFor == db))
            {
                PrefabByName.Clear();
                foreach (GameObject g in db.m_items)
                {
                    ItemDrop d = g != null ? g.GetComponent<ItemDrop>() : null;
                    // When several weighted prefabs share one shared name, the first in m_items
                    // wins, and the later ones are never reached.
                    if (d != null && IsWeighted(d.m_itemData.m_shared.m_itemType)
                        && !PrefabByName.ContainsKey(d.m_itemData.m_shared.m_name)) PrefabByName[d.m_itemData.m_shared.m_name] = g.name;
                }
                _namesFor = db;
            }
            return PrefabByName.TryGetValue(item.m_shared.m_name, out string p) ? p : null;
        }

        static readonly Dictionary<string, string> PrefabByName = new Dictionary<string, string>();

        /// <summary>The base prefab a definition names, with its own weight where it carries one: reputation cloaks are free, quest rewards may name a weight, then legendaries and swamp gear name their base.</summary>
        static string BaseOf(string prefab, out ArmorWeight? own)
        {
            own = null;
            // Reputation cloaks return a weight of None and no base, so they are free whatever
            // they look like.
            if (prefab != null && prefab.StartsWith("MMO_RepCloak_")) { own = ArmorWeight.None; return null; }
            var q = ValheimMMO.Loot.QuestRewards.DefOfPrefab(prefab);
            // The quest reward's base is returned even when it carries its own weight. Callers
            // check the out weight first.
            if (q != null) { if (!string.IsNullOrEmpty(q.ArmorWeight) && TryParse(q.ArmorWeight, out ArmorWeight qw)) own = qw; return q.Base; }
            // Definitions are tried in a fixed order: quest rewards, then legendaries, then swamp
            // gear. The first match decides.
            var d = ValheimMMO.Loot.Legendaries.DefOfPrefab(prefab);
            if (d != null) return d.Base;
            var s = ValheimMMO.Loot.SwampGear.Get(prefab);
            return s != null ? s.Base : null;
        }

        /// <summary>The armor kind of a weight; None maps to All.</summary>
        public static ArmorKinds KindOf(ArmorWeight w)
        {
            switch (w)
            {
                case ArmorWeight.Plate: return ArmorKinds.Plate;
                case ArmorWeight.Mail: return ArmorKinds.Mail;
                case ArmorWeight.Leather: return ArmorKinds.Leather;
                case ArmorWeight.Cloth: return ArmorKinds.Cloth;
                // None maps to All, but Allows already lets None through before this mapping is
                // used.
                default: return ArmorKinds.All;
            }
        }
        /// <summary>Can this class wear this weight? No class or no weight always fits.</summary>
        public static bool Allows(ClassDef cls, ArmorWeight w) { return cls == null || w == ArmorWeight.None || (cls.Armor & KindOf(w)) != 0; }

        /// <summary>Is this item refused for the class: a weight the class can't wear, or plate not yet learned (by the given flag, else the local player's).</summary>
        public static bool Blocks(ClassDef cls, ItemDrop.ItemData item, bool? plateLearned = null)
        {
            if (cls == null || !Enabled || !IsWeighted(item)) return false;
            ArmorWeight w = Of(item);
            if (!Allows(cls, w)) return true;
            // An explicit flag lets a caller judge a player other than the local one. Without a
            // flag and without a local player, PlateLearned(null) is false, so plate is refused.
            return w == ArmorWeight.Plate && !(plateLearned.HasValue ? plateLearned.Value : PlateLearned(Player.m_localPlayer));
        }
        /// <summary>Is this item refused by weight alone, ignoring whether plate is learned.</summary>
        public static bool BlocksType(ClassDef cls, ItemDrop.ItemData item)
        {
            // This skips the plate learning check, so an unlearned plate wearer still passes.
            return cls != null && Enabled && IsWeighted(item) && !Allows(cls, Of(item));
        }
        /// <summary>The same rule by bare prefab name and slot.</summary>
        public static bool BlocksPrefab(ClassDef cls, string prefab, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Chest)
        {
            // There is no plate learning check here either.
            return cls != null && Enabled && !Allows(cls, OfPrefab(prefab, type));
        }
        /// <summary>A weight's lowercase name; "free" for None.</summary>
        public static string Name(ArmorWeight w) { return w == ArmorWeight.None ? "free" : w.ToString().ToLowerInvariant(); }

        /// <summary>A line naming the classes that can wear the item's weight, or null when every class or none can.</summary>
        public static string WearersLabel(ItemDrop.ItemData item)
        {
            if (!Enabled || !IsWeighted(item)) return null;
            ArmorWeight w = Of(item);
            if (w == ArmorWeight.None) return null;
            List<string> who = ClassRegistry.Classes.Values.Where(c => Allows(c, w)).Select(c => c.Name).ToList();
            // A weight every class can wear, or none can, gives no line. Otherwise the line is the
            // capitalised enum name, then the allowed class names, for example "Mail: " followed
            // by those names joined with ", ".
            if (who.Count == 0 || who.Count == ClassRegistry.Classes.Count) return null;
            return string.Format("{0}: {1}", w, string.Join(", ", who));
        }

        /// <summary>Why a class cannot wear this piece: the plate refusal when only learning is missing, otherwise the weight it can't wear.</summary>
        public static string Why(ClassDef cls, ItemDrop.ItemData item)
        {
            // This assumes the item is refused. If the class may wear plate, the only reason left
            // is that plate is not yet learned.
            return Of(item) == ArmorWeight.Plate && Allows(cls, ArmorWeight.Plate) ? PlateRefusal : cls.Name + "s can't wear " + Name(Of(item)) + " armor";
        }

        /// <summary>A class's wearable kinds as text; plate is listed once learned, or with its level while its zone is open.</summary>
        public static string KindsText(ClassDef cls, bool? plateLearned = null)
        {
            List<string> l = new List<string>();
            if ((cls.Armor & ArmorKinds.Cloth) != 0) l.Add("cloth");
            if ((cls.Armor & ArmorKinds.Leather) != 0) l.Add("leather");
            if ((cls.Armor & ArmorKinds.Mail) != 0) l.Add("mail");
            // Unlike Blocks, a missing flag counts as not learned here. Unlearned plate is listed
            // with its level only while that level's zone is not closed.
            if ((cls.Armor & ArmorKinds.Plate) != 0 && (plateLearned.GetValueOrDefault() || !ValheimMMO.Progression.OpenZones.Closed(PlateLevel))) l.Add(plateLearned.GetValueOrDefault() ? "plate" : "plate (learned at level " + PlateLevel + ")");
            if (l.Count == 0) return "no";
            // For example, cloth, leather and mail read "cloth, leather and mail". One kind reads
            // as just that kind, and no kinds read "no".
            return l.Count == 1 ? l[0] : string.Join(", ", l.Take(l.Count - 1).ToArray()) + " and " + l.Last();
        }

        /// <summary>The armor kinds a role can wear: Off all, Hall mail, any other role the union of its classes' kinds (All if none).</summary>
        public static ArmorKinds KindsOfRole(ItemRole role)
        {
            // Off and Hall are fixed answers and are never cached.
            if (role == ItemRole.Off) return ArmorKinds.All;
            if (role == ItemRole.Hall) return ArmorKinds.Mail;
            if (RoleCache.TryGetValue(role, out ArmorKinds k)) return k;
            k = ArmorKinds.None;
            foreach (ClassDef c in ClassRegistry.Classes.Values) if (ItemRoles.RoleOfClass(c.Id) == role) k |= c.Armor;
            // A role that no class maps to gets All, so it is never restricted. The cache is never
            // cleared, so classes registered after the first call are not counted.
            return RoleCache[role] = k == ArmorKinds.None ? ArmorKinds.All : k;
        }
        /// <summary>Can a role wear this weight at all?</summary>
        public static bool RoleCanWear(ItemRole role, ArmorWeight w)
        {
            // When the rule is off, every role can wear every weight.
            return !Enabled || w == ArmorWeight.None || role == ItemRole.Off || (KindsOfRole(role) & KindOf(w)) != 0;
        }
        static readonly Dictionary<ItemRole, ArmorKinds> RoleCache = new Dictionary<ItemRole, ArmorKinds>();

        /// <summary>Steers a weighted item's role toward one that can wear it: keeps the role if it fits (and isn't Off), otherwise picks a random fitting role, or keeps the role if none fits.</summary>
        public static ItemRole FitRole(ItemDrop.ItemData item, ItemRole role)
        {
            if (!Enabled || !IsWeighted(item)) return role;
            ArmorWeight w = Of(item);
            // Off is left even though it can wear anything, so a weighted item always lands on a
            // concrete role when one fits.
            if (RoleCanWear(role, w) && role != ItemRole.Off) return role;
            var candidates = new[] { ItemRole.Melee, ItemRole.Ranged, ItemRole.Caster, ItemRole.Hall }.Where(r => RoleCanWear(r, w)).ToList();
            // Unity's integer Random.Range excludes its max, so the index runs from 0 to Count -
            // 1.
            return candidates.Count > 0 ? candidates[UnityEngine.Random.Range(0, candidates.Count)] : role;
        }

        /// <summary>The ObjectDB's armor and shoulder prefabs that have no weight, neither their own nor through a base.</summary>
        public static List<string> Missing(ObjectDB db)
        {
            var l = new List<string>();
            if (db == null) return l;
            foreach (GameObject g in db.m_items)
            {
                ItemDrop d = g != null ? g.GetComponent<ItemDrop>() : null;
                if (d == null) continue;
                ItemDrop.ItemData.ItemType t = d.m_itemData.m_shared.m_itemType;
                // Shoulders are reported too, although IsWeighted(type) leaves them out, since
                // catalogued shoulder pieces can carry a weight.
                if (!(IsWeighted(t) || t == ItemDrop.ItemData.ItemType.Shoulder)) continue;
                if (Lookup(g.name).HasValue) continue;
                string b = BaseOf(g.name, out ArmorWeight? own);
                // A base counts only through its own table entry. Unlike OfPrefab, this does not
                // follow a chain of bases.
                if (own.HasValue || (b != null && Lookup(b).HasValue)) continue;
                l.Add(g.name);
            }
            return l;
        }

        /// <summary>Adds the item's armor weight to its tooltip.</summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        [HarmonyPostfix]
        static void ItemData_GetTooltip(ItemDrop.ItemData item, ref string __result)
        {
            if (item == null || !Enabled || !IsWeighted(item)) return;
            ArmorWeight w = Of(item);
            if (w == ArmorWeight.None) return;
            string n = Name(w);
            // Name is never empty here because None returned above. "plate" becomes "Plate armor".
            __result = __result + string.Format("\n<color=#c8c8c8>{0}{1} armor</color>", char.ToUpperInvariant(n[0]), n.Substring(1));
        }

        static readonly string[] PlatePieces = new string[]
        {
            "ArmorCarapaceChest", "ArmorCarapaceLegs", "ArmorDeepNorthHeavyChest", "ArmorDeepNorthHeavylegs",
            "ArmorFlametalChest", "ArmorFlametalLegs", "ArmorPaddedCuirass", "ArmorPaddedGreaves",
            "FW_ArmorPaddedCuirass", "FW_ArmorPaddedGreaves", "HelmetCarapace", "HelmetDNHeavy",
            "HelmetFlametal", "HelmetPadded", "SP_ArmorPaddedCuirass", "SP_ArmorPaddedGreaves"
        };

        static readonly string[] MailPieces = new string[]
        {
            "ArmorBronzeChest", "ArmorBronzeLegs", "ArmorIronChest", "ArmorIronLegs",
            "ArmorWolfChest", "ArmorWolfLegs", "FW_ArmorBronzeChest", "FW_ArmorBronzeLegs",
            "FW_HelmetBronze", "HelmetBronze", "HelmetDrake", "HelmetIron",
            "SP_ArmorBronzeChest", "SP_ArmorBronzeLegs", "SP_HelmetBronze"
        };

        static readonly string[] LeatherPieces = new string[]
        {
            "ArmorAshlandsMediumChest", "ArmorAshlandsMediumlegs", "ArmorBerserkerChest", "ArmorBerserkerLegs",
            "ArmorBerserkerUndeadChest", "ArmorBerserkerUndeadLegs", "ArmorDeepNorthMediumChest", "ArmorDeepNorthMediumlegs",
            "ArmorFenringChest", "ArmorFenringLegs", "ArmorLeatherChest", "ArmorLeatherLegs",
            "ArmorLoxChest", "ArmorLoxLegs", "ArmorRootChest", "ArmorRootLegs",
            "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs", "FW_ArmorFenringChest", "FW_ArmorFenringLegs",
            "FW_ArmorTrollLeatherChest", "FW_ArmorTrollLeatherLegs", "HelmetAshlandsMediumHood", "HelmetBerserkerHood",
            "HelmetBerserkerUndead", "HelmetDNMediumHood", "HelmetFenring", "HelmetLeather",
            "HelmetLox", "HelmetRoot", "HelmetTrollLeather", "SP_ArmorFenringChest",
            "SP_ArmorFenringLegs", "SP_ArmorLeatherLegs", "SP_ArmorTrollLeatherChest", "SP_ArmorTrollLeatherLegs"
        };

        static readonly string[] ClothPieces = new string[]
        {
            "ArmorDeepNorthMageChest", "ArmorDeepNorthMagelegs", "ArmorMageChest", "ArmorMageChest_Ashlands",
            "ArmorMageLegs", "ArmorMageLegs_Ashlands", "ArmorRagsChest", "ArmorRagsLegs",
            "FW_ArmorMageChest", "FW_ArmorMageChest_Ashlands", "FW_ArmorMageLegs", "FW_ArmorMageLegs_Ashlands",
            "HelmetDNMage", "HelmetMage", "HelmetMage_Ashlands", "SP_ArmorMageChest",
            "SP_ArmorMageChest_Ashlands", "SP_ArmorMageLegs", "SP_ArmorMageLegs_Ashlands"
        };

        /// <summary>
        /// Listing a piece as None makes it known, so it is free and never triggers the
        /// unknown-prefab warning.
        /// </summary>
        static readonly string[] NonePieces = new string[]
        {
            "ArmorDress1", "ArmorDress10", "ArmorDress2", "ArmorDress3", "ArmorDress4", "ArmorDress5",
            "ArmorDress6", "ArmorDress7", "ArmorDress8", "ArmorDress9", "ArmorHarvester1", "ArmorHarvester2",
            "ArmorTunic1", "ArmorTunic10", "ArmorTunic2", "ArmorTunic3", "ArmorTunic4", "ArmorTunic5",
            "ArmorTunic6", "ArmorTunic7", "ArmorTunic8", "ArmorTunic9", "CapeAsh", "CapeAsksvin",
            "CapeDeepNorth", "CapeDeepNorthMage", "CapeDeerHide", "CapeFeather", "CapeLinen", "CapeLox",
            "CapeOdin", "CapeTest", "CapeTrollHide", "CapeWolf", "Charred_Breastplate", "Charred_Helmet",
            "Charred_HipCloth", "Charred_MageCloths", "DvergerHairFemale", "DvergerHairFemale_Redhair", "DvergerHairMale", "DvergerHairMale_Redbeard",
            "DvergerSuitArbalest", "DvergerSuitArbalest_Ashlands", "DvergerSuitFire", "DvergerSuitIce", "DvergerSuitSupport", "FW_CapeLinen",
            "FW_CapeTrollHide", "FW_CapeWolf", "GoblinArmband", "GoblinBrute_ArmGuard", "GoblinBrute_Backbones", "GoblinBrute_ExecutionerCap",
            "GoblinBrute_HipCloth", "GoblinBrute_ShoulderGuard", "GoblinHelmet", "GoblinLegband", "GoblinLoin", "GoblinShaman_Headdress_antlers",
            "GoblinShaman_Headdress_feathers", "GoblinShoulders", "HelmetCelebration", "HelmetCrownofValheim", "HelmetDverger", "HelmetFishingHat",
            "HelmetHat1", "HelmetHat10", "HelmetHat2", "HelmetHat3", "HelmetHat4", "HelmetHat5",
            "HelmetHat6", "HelmetHat7", "HelmetHat8", "HelmetHat9", "HelmetMidsummerCrown", "HelmetOdin",
            "HelmetPointyHat", "HelmetRootCrown", "HelmetStrawHat", "HelmetSweatBand", "HelmetYule", "JotunHairFemale",
            "JotunHairMale", "JotunHairMale2", "JotunHairMale3", "JotunHairMale4", "JotunHairMale5", "JotunHairMale6",
            "JotunHairMale7", "JotunHairMale8", "SP_ArmorDress1", "SP_ArmorTunic5", "SP_CapeLinen", "SP_CapeTrollHide",
            "SP_CapeWolf", "StoneGolem_clubs", "StoneGolem_hat", "StoneGolem_spikes"
        };
    }
}
