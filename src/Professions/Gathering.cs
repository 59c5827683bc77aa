using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Currency;

namespace ValheimMMO.Professions
{
    /// <summary>
    /// Gathering professions (Mining, Logging, Herbalism, Skinning). Primary professions like the
    /// crafts: learned at the trainer for a fee (or the free trade), counted together with the
    /// crafts against the primary limit, unlearned freely (the skill is lost). Known ones live in
    /// the player's custom data, the skill under the shared profession skill key. Skill rises by
    /// gathering what the profession owns: kill loot, and what the local player picks up from the
    /// world; gathering also gives a chance of extra yield, and Mining a chance of gems.
    /// </summary>
    [HarmonyPatch]
    public static class Gathering
    {
        public const int LearnCost = 500;
        private const string KeyGather = "ValheimMMO.Gather";

        /// <summary>Extra yield chance at the top of the skill scale.</summary>
        public const float BonusYieldMax = 0.15f;

        public static readonly Dictionary<GatherProfession, string> Description = new Dictionary<GatherProfession, string>
        {
            { GatherProfession.Mining, "Ore, stone and crystal from rocks and deposits. Finds rough gems as you mine; pairs with Engineering and Blacksmithing." },
            { GatherProfession.Logging, "Wood from every tree, from beech to Yggdrasil. Extra logs with skill." },
            { GatherProfession.Herbalism, "Berries, mushrooms, flowers and herbs from the wild. Extra yield with skill; pairs with Alchemy." },
            { GatherProfession.Skinning, "Hides, pelts and scales from the beasts you slay. Extra hides with skill; pairs with Leatherworking." },
            { GatherProfession.Other, "Things anyone gathers; no trainer teaches it." },
        };

        /// <summary>
        /// Items each profession owns, with the zone tier they come from (the skill a gather is
        /// worth comes from the tier unless professions.json lists the item under "nodes").
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<GatherProfession, int>> Items = Table(
            (GatherProfession.Mining, 0, new[] { "Stone", "Flint" }),
            (GatherProfession.Mining, 1, new[] { "CopperOre", "TinOre", "CopperScrap" }),
            (GatherProfession.Mining, 2, new[] { "IronScrap", "IronOre" }),
            (GatherProfession.Mining, 3, new[] { "SilverOre", "Obsidian", "Crystal" }),
            (GatherProfession.Mining, 4, new[] { "BlackMetalScrap", "Tar" }),
            (GatherProfession.Mining, 5, new[] { "CopperScrap", "BlackMarble", "Softtissue" }),
            (GatherProfession.Mining, 6, new[] { "FlametalOre", "FlametalOreNew" }),
            (GatherProfession.Logging, 0, new[] { "Wood" }),
            (GatherProfession.Logging, 1, new[] { "RoundLog", "FineWood" }),
            (GatherProfession.Logging, 2, new[] { "ElderBark" }),
            (GatherProfession.Logging, 5, new[] { "YggdrasilWood" }),
            (GatherProfession.Logging, 6, new[] { "Blackwood" }),
            (GatherProfession.Herbalism, 0, new[] { "Raspberry", "Mushroom", "Dandelion" }),
            (GatherProfession.Herbalism, 1, new[] { "Blueberries", "MushroomYellow", "Thistle", "CarrotSeeds" }),
            (GatherProfession.Herbalism, 2, new[] { "TurnipSeeds" }),
            (GatherProfession.Herbalism, 3, new[] { "OnionSeeds" }),
            (GatherProfession.Herbalism, 4, new[] { "Cloudberry", "Barley", "Flax" }),
            (GatherProfession.Herbalism, 5, new[] { "MushroomJotunPuffs", "MushroomMagecap", "RoyalJelly" }),
            (GatherProfession.Herbalism, 6, new[] { "Fiddleheadfern", "MushroomSmokePuff", "Vineberry" }),
            (GatherProfession.Skinning, 0, new[] { "DeerHide", "LeatherScraps" }),
            (GatherProfession.Skinning, 1, new[] { "TrollHide" }),
            (GatherProfession.Skinning, 3, new[] { "WolfPelt" }),
            (GatherProfession.Skinning, 4, new[] { "LoxPelt" }),
            (GatherProfession.Skinning, 5, new[] { "ScaleHide", "CarapaceShard" }),
            (GatherProfession.Skinning, 6, new[] { "AskHide", "BjornHide" }),
            (GatherProfession.Other, 0, new[] { "Resin", "Feathers", "BoneFragments" }));

        private static Dictionary<string, KeyValuePair<GatherProfession, int>> Table(
            params (GatherProfession prof, int tier, string[] items)[] rows)
        {
            var table = new Dictionary<string, KeyValuePair<GatherProfession, int>>();
            foreach (var row in rows)
            {
                foreach (string item in row.items)
                {
                    // The first listing wins, so an item named twice keeps its lowest tier.
                    if (!table.ContainsKey(item))
                    {
                        table[item] = new KeyValuePair<GatherProfession, int>(row.prof, row.tier);
                    }
                }
            }
            return table;
        }

        public static void Register()
        {
            // The tuning (with its "nodes" table) is read before the first gather asks for it.
            ProfessionData.Ensure();
            Plugin.Log.LogInfo(string.Format("Gathering: {0} gatherable items known ({1} from professions.json)",
                Items.Keys.Union(ProfessionData.Nodes.Keys).Count(), ProfessionData.Nodes.Count));
        }

        /// <summary>
        /// Whether an item (prefab name) belongs to a gathering profession, and which. A "nodes"
        /// entry of professions.json naming a gathering profession wins over the built-in table.
        /// </summary>
        public static bool IsGatherable(string itemPrefab, out GatherProfession profession)
        {
            profession = GatherProfession.Other;
            if (string.IsNullOrEmpty(itemPrefab))
            {
                return false;
            }
            ProfessionData.Ensure();
            if (ProfessionData.Nodes.TryGetValue(itemPrefab, out var node)
                && Enum.TryParse(node.Profession ?? "", out GatherProfession fromNode))
            {
                profession = fromNode;
                return true;
            }
            if (Items.TryGetValue(itemPrefab, out var row))
            {
                profession = row.Key;
                return true;
            }
            return false;
        }

        /// <summary>The skill one gather of this item is worth (its node skill, else its tier's).</summary>
        public static float SkillOf(string itemPrefab)
        {
            float node = ProfessionData.NodeSkill(itemPrefab);
            if (node >= 0f)
            {
                return node;
            }
            return Items.TryGetValue(itemPrefab ?? "", out var row) ? ProfessionData.TierSkill(row.Value) : 0f;
        }

        public static List<GatherProfession> Learned(Player p)
        {
            var list = new List<GatherProfession>();
            if (p == null || !p.m_customData.TryGetValue(KeyGather, out string v))
            {
                return list;
            }
            foreach (string name in v.Split(','))
            {
                if (Enum.TryParse(name, out GatherProfession g) && !list.Contains(g))
                {
                    list.Add(g);
                }
            }
            return list;
        }

        private static void Save(Player p, List<GatherProfession> list)
        {
            p.m_customData[KeyGather] = string.Join(",", list.Select(g => g.ToString()).ToArray());
        }

        public static bool Knows(Player p, GatherProfession g)
        {
            return p != null && Learned(p).Contains(g);
        }

        /// <summary>The profession's skill; 0 when it is not known.</summary>
        public static float Skill(Player p, GatherProfession g)
        {
            return p == null || !Knows(p, g) ? 0f : Crafting.Skill(p, g.ToString());
        }

        public static void SetSkill(Player p, GatherProfession g, float value)
        {
            Crafting.SetSkill(p, g.ToString(), value);
        }

        /// <summary>
        /// Learn a gathering profession from the trainer: within the primary limit, for
        /// LearnCost (or the free trade). Skill starts at 1.
        /// </summary>
        public static bool Learn(Player p, GatherProfession g, out string message)
        {
            if (p == null)
            {
                message = "No character";
                return false;
            }
            if (g == GatherProfession.Other)
            {
                message = "No trainer teaches that";
                return false;
            }
            var learned = Learned(p);
            if (learned.Contains(g))
            {
                message = "You already know " + g;
                return false;
            }
            // Same order as the crafts: limit first, then payment, so a refused learn costs nothing.
            if (Crafting.PrimaryCount(p) >= ProfessionSwitches.PrimaryLimit)
            {
                message = string.Format("You can only know {0} primary professions (gathering and crafting together). Unlearn one first.", ProfessionSwitches.PrimaryLimit);
                return false;
            }
            bool free = FreeTrade.Available(p);
            if (!free && !Gold.TrySpend(p, LearnCost))
            {
                message = "Learning costs " + Economy.Format(LearnCost);
                return false;
            }
            FreeTrade.Settle(p, free);
            learned.Add(g);
            Save(p, learned);
            SetSkill(p, g, 1f);
            ProfessionRanks.SetRank(p, g.ToString(), 1);
            message = "You learned " + g;
            return true;
        }

        /// <summary>Forget a gathering profession: its skill, rank and specialization go with it. No refund.</summary>
        public static void Unlearn(Player p, GatherProfession g)
        {
            if (p == null)
            {
                return;
            }
            var learned = Learned(p);
            learned.Remove(g);
            Save(p, learned);
            p.m_customData.Remove("ValheimMMO.Prof." + g);
            ProfessionRanks.ClearRank(p, g.ToString());
            Specializations.Clear(p, g.ToString());
        }

        /// <summary>
        /// The player gathered <paramref name="amount"/> of an item: a skill-up roll for the
        /// profession that owns it (when known), a chance of extra yield from skill and pets,
        /// the group-quest gather favour and, for Mining, a gem find.
        /// </summary>
        public static void OnGathered(Player p, string itemPrefab, int amount)
        {
            if (p == null || amount <= 0 || !IsGatherable(itemPrefab, out GatherProfession g))
            {
                return;
            }
            Quests.GroupQuestClient.OnGathered(p, itemPrefab, amount);
            if (!Knows(p, g))
            {
                return;
            }
            ProfessionSkill.SkillUp(p, g.ToString(), SkillOf(itemPrefab));
            float skill = Skill(p, g);
            float chance = BonusYieldMax * ProfessionData.Unit(skill) + Pets.PetBonus.GatherChance(p);
            if (chance > 0f && UnityEngine.Random.value < chance)
            {
                GiveExtra(p, itemPrefab, amount);
            }
            if (g == GatherProfession.Mining)
            {
                Loot.Gems.OnMined(p, itemPrefab, ProfessionData.Unit(skill) * 100f);
            }
        }

        /// <summary>The extra yield: one more of the item (into the bags, or at the feet when full).</summary>
        private static void GiveExtra(Player p, string itemPrefab, int amount)
        {
            GameObject prefab = ObjectDB.instance?.GetItemPrefab(itemPrefab);
            if (prefab == null)
            {
                return;
            }
            int extra = Mathf.Max(1, amount / 4);
            var item = Loot.ItemCodec.NewItem(itemPrefab, extra, 1);
            if (item == null)
            {
                return;
            }
            if (!p.GetInventory().AddItem(item))
            {
                ItemDrop.DropItem(item, extra, p.transform.position + Vector3.up, Quaternion.identity);
            }
            p.Message(MessageHud.MessageType.TopLeft, "<color=#5fd35f>Extra yield: " + extra + " " + Localization.instance.Localize(item.m_shared.m_name) + "</color>");
        }

        // - World pickups (mined ore, chopped logs, picked berries) reach the local player through
        //   Humanoid.Pickup; a drop the player threw themselves is not a gather.
        private static string _pickedPrefab;
        private static int _pickedStack;

        [HarmonyPatch(typeof(Humanoid), "Pickup"), HarmonyPrefix]
        private static void Humanoid_Pickup_Prefix(Humanoid __instance, GameObject go)
        {
            _pickedPrefab = null;
            if (__instance != Player.m_localPlayer || go == null)
            {
                return;
            }
            var drop = go.GetComponent<ItemDrop>();
            if (drop == null || Quests.QuestDropGuard.IsPlayerDropped(drop))
            {
                return;
            }
            string name = Utils.GetPrefabName(go);
            if (!IsGatherable(name, out _))
            {
                return;
            }
            _pickedPrefab = name;
            _pickedStack = drop.m_itemData.m_stack;
        }

        [HarmonyPatch(typeof(Humanoid), "Pickup"), HarmonyPostfix]
        private static void Humanoid_Pickup_Postfix(bool __result)
        {
            string name = _pickedPrefab;
            _pickedPrefab = null;
            if (__result && name != null)
            {
                OnGathered(Player.m_localPlayer, name, _pickedStack);
            }
        }
    }
}
