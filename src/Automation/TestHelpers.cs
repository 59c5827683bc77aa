using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

// Small helpers the test commands (Automation/TestCommands*.cs) call by short names: each one
// answers from the plug-in's own systems, so a test reads the same numbers the game uses.
namespace ValheimMMO.Automation
{
    /// <summary>The boss cone test the dungeon bosses telegraph and hit with (DungeonEncounters.InCone): 7 m and 110° unless told.</summary>
    public static class BossAttacks
    {
        public static bool InCone(Vector3 from, Vector3 dir, Vector3 point, float radius = 7f, float angle = 110f)
            => Dungeons.DungeonEncounters.InCone(from, dir, radius, angle, point);
    }

    /// <summary>Character names as the save and the mail compare them: trimmed, case ignored.</summary>
    public static class WorldSave
    {
        public static bool SameName(string a, string b)
            => string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Prefab names without what the game adds to an instance: "(Clone)" and a trailing " (n)".</summary>
    public static class MonsterIdentity
    {
        public static string StripInstanceId(string name)
        {
            if (string.IsNullOrEmpty(name)) return name ?? "";
            string s = name.Replace("(Clone)", "").Trim();
            int open = s.LastIndexOf(" (", StringComparison.Ordinal);
            if (open > 0 && s.EndsWith(")") && s.Substring(open + 2, s.Length - open - 3).All(char.IsDigit))
                s = s.Substring(0, open);
            return s.Trim();
        }
    }

    /// <summary>Quest XP along the real reward path.</summary>
    public static class QuestApi
    {
        /// <summary>Grants what a quest of <paramref name="level"/> worth one level of XP pays this player (level gap and scaling included).</summary>
        public static void GrantXp(Player p, int level)
        {
            if (p == null) return;
            var q = new Quests.QuestDef { level = Math.Max(1, level), minLevel = Math.Max(1, level), xpLevels = 1f };
            long xp = Quests.QuestManager.RewardXp(q, Core.ProgressionData.Get(p).Level);
            if (xp > 0) Progression.XpSystem.AddXp(p, xp, Progression.XpSource.Quest);
        }
    }

    /// <summary>Recipe keys as the game's known-recipe list holds them: letters, digits and '_' only.</summary>
    public static class GatekeeperKeys
    {
        public static string SanitizeKey(string name)
        {
            var sb = new StringBuilder();
            foreach (char c in name ?? "") sb.Append(c < 128 && (char.IsLetterOrDigit(c) || c == '_') ? c : '_');
            return sb.ToString();
        }
    }

    /// <summary>The gathering hover line the world shows over a gatherable item.</summary>
    public static class GatherHover
    {
        public static string LineFor(Player p, string item)
        {
            if (p == null || !Professions.Gathering.IsGatherable(item, out Professions.GatherProfession g)) return null;
            if (!Professions.Gathering.Knows(p, g)) return g + " (not learned)";
            float skill = Professions.Gathering.Skill(p, g);
            float need = Professions.Gathering.SkillOf(item);
            Professions.SkillColor color = Professions.ProfessionData.ColorOf(skill, need);
            return string.Format("<color={0}>{1} {2:0}</color>", Professions.ProfessionData.HexOf(color), g, need);
        }
    }

    /// <summary>The dungeon-run role of an interior object, its room, and whether it is a captive to free.</summary>
    public static class DungeonSystemsServer
    {
        public static string RoleOf(ZDO z)
        {
            if (z == null) return "";
            if (z.GetString(Dungeons.DungeonMobs.BossKey, "").Length > 0) return "boss";
            if (IsPrisoner(z)) return "prisoner";
            if (z.GetString(Dungeons.DungeonMobs.PackKey, "").Length > 0) return "pack";
            return "trash";
        }

        public static string RoomAt(Raids.VaultLayout layout, ZDO z, int copy)
            => layout == null || z == null ? null : Raids.RaidDefs.RoomAt(layout, copy, z.GetPosition())?.id;

        public static bool IsPrisoner(ZDO z) => z != null && z.GetString(Quests.QuestCompanion.KeyBound, "").Length > 0;
    }
}

namespace ValheimMMO.Automation
{
    /// <summary>The humans' band and look, as their prefab and ZDO carry them.</summary>
    public static class HumanIdentity
    {
        /// <summary>The band (faction) a human belongs to, or null for anything else.</summary>
        public static string FactionId(GameObject go)
        {
            if (go == null) return null;
            return Humans.HumanRoster.TryParse(Utils.GetPrefabName(go), out Humans.HumanRoster.Band band, out _) ? band.Id : null;
        }

        /// <summary>The variant a human was dressed from: its seed and, when fixed, its sex.</summary>
        public static class VisualVariant
        {
            public static object State(Character c)
            {
                ZNetView nv = c != null ? c.GetComponent<ZNetView>() : null;
                ZDO z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
                if (z == null) return null;
                int female = z.GetInt(Humans.HumanEnemy.KeyFemale, -1);
                return new { seed = z.GetInt(Humans.HumanEnemy.KeySeed, 0), female = female < 0 ? (bool?)null : female > 0 };
            }
        }
    }

    /// <summary>The bosses the progression keys know (a boss key guards their defeat).</summary>
    public static class Bosses
    {
        public static HashSet<string> BossRegistry
        {
            get
            {
                var set = new HashSet<string>();
                foreach (string boss in World.Zones.BossLevels.Keys)
                {
                    string key = Progression.ProgressionKeys.KeyOfName(boss);
                    if (!string.IsNullOrEmpty(key) && Progression.ProgressionKeys.IsBossKey(key)) set.Add(boss);
                }
                return set;
            }
        }
    }

    /// <summary>Armor set bonus tuning the tests check against: a bonus under this share of a top item's stat budget is cheap.</summary>
    public static class SetBonuses
    {
        public const float ValueFraction = 0.25f;
    }

    /// <summary>A hub reply as the tests store it: a status number, the currency and a note.</summary>
    public class Reply
    {
        public enum Code { Ok = 200, BadGateway = 502, GatewayTimeout = 504 }

        public class Content
        {
            public string Note = "";
        }

        public Code Status = Code.Ok;
        public string Currency = "";
        public Content Body = new Content();

        /// <summary>A hub call that failed: 504 when it timed out, 502 otherwise, the reason as the note.</summary>
        public static Reply FromHubFailure(string reason, bool timedOut)
            => new Reply { Status = timedOut ? Code.GatewayTimeout : Code.BadGateway, Body = new Content { Note = reason ?? "" } };
    }

    /// <summary>How the camp bounty board words an entry.</summary>
    public static class BountyBoard
    {
        public class Target
        {
            public string name;
        }

        public static string Verb(string kind)
        {
            switch (kind)
            {
                case "kill": return "Slay";
                case "collect": return "Bring";
                case "interact": return "Deal with";
                case "dungeon": return "Clear";
                default: return "Do";
            }
        }

        /// <summary>"Slay 3-5 Greydwarf (level 12)": the verb, the count range, the target's name and the level.</summary>
        public static string Line(Quests.BountyEntry e)
        {
            if (e == null) return "";
            string count = e.max > e.min ? e.min + "-" + e.max : e.min.ToString();
            string name = !string.IsNullOrEmpty(e.title) ? e.title : e.label ?? e.target;
            return count + " " + name + (e.level > 0 ? " (level " + e.level + ")" : "");
        }

        /// <summary>The entry's target as the game names it (a creature, an item or a dungeon), or null when the game doesn't know it.</summary>
        public static Target Known(string kind, Quests.BountyEntry e)
        {
            if (e == null || string.IsNullOrEmpty(e.target)) return null;
            if (kind == "dungeon")
            {
                var d = Dungeons.DungeonData.Get(e.target);
                return d != null ? new Target { name = d.name } : null;
            }
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(e.target) : null;
            if (prefab == null && ObjectDB.instance != null) prefab = ObjectDB.instance.GetItemPrefab(e.target);
            if (prefab == null) return null;
            string token = prefab.GetComponent<Character>()?.m_name ?? prefab.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name ?? prefab.name;
            return new Target { name = Localization.instance != null ? Localization.instance.Localize(token) : token };
        }
    }
}

namespace ValheimMMO.Automation
{
    /// <summary>Why the recipe probes resolved an item as they did, newest last (500 lines).</summary>
    public static class ResolverLog
    {
        public static readonly List<string> Lines = new List<string>();

        public static int Count => Lines.Count;

        public static IEnumerable<string> Skip(int n) => Lines.Skip(Math.Max(0, n));

        public static void Add(string line)
        {
            Lines.Add(line);
            if (Lines.Count > 500) Lines.RemoveAt(0);
        }
    }

    /// <summary>The crafting probes' switch: they run quietly, without telling the player a recipe is refused.</summary>
    public static class Recipe_Patch
    {
        public static bool Halt() => true;
    }

    /// <summary>What a craft of an item prefab would make, through its recipe.</summary>
    public static class DoCraft
    {
        /// <summary>The crafted item's name (null when the game has no such item); the recipe it goes by is noted in ResolverLog.</summary>
        public static string resolveItem(string prefab, Player player, int quality, int variant)
        {
            GameObject go = ObjectDB.instance != null && !string.IsNullOrEmpty(prefab) ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                ResolverLog.Add(prefab + ": no such item");
                return null;
            }
            Recipe recipe = ObjectDB.instance.GetRecipe(drop.m_itemData);
            if (recipe == null) ResolverLog.Add(prefab + ": no recipe");
            else
                ResolverLog.Add(prefab + ": recipe " + recipe.name + " at "
                    + (recipe.m_craftingStation != null ? recipe.m_craftingStation.m_name : "hand") + " " + recipe.m_minStationLevel
                    + (quality > 1 ? ", quality " + quality : "") + (variant > 0 ? ", variant " + variant : ""));
            return drop.m_itemData.m_shared.m_name;
        }
    }

    /// <summary>The guild halls' side of crafting: a guild recipe needs the crafter's own hall and its upgrades.</summary>
    public static class ProfessionGuilds
    {
        public static bool Craftable(string prefab, Player player, bool quiet)
        {
            var def = Guilds.GuildHalls.Defs.Items.FirstOrDefault(d => d.Prefab == prefab);
            if (def == null) return true;
            if (player == null) return false;
            bool ok = Guilds.GuildHalls.GuildRecipeAllowed(player, player.transform.position, def.Requires, out string why);
            if (!ok && !quiet) player.Message(MessageHud.MessageType.Center, why);
            return ok;
        }
    }

    /// <summary>Which profession owns an item and at what skill, and what its recipe asks.</summary>
    public static class ItemMap
    {
        /// <summary>The professions an item prefab is gated on (a gate, or the gear recipe's profession), with the skill.</summary>
        public static Dictionary<string, float> ItemProfession(string prefab)
        {
            var map = new Dictionary<string, float>();
            string gate = Professions.Crafting.GateOf(prefab, out int gateSkill);
            if (gate != null) map[gate] = gateSkill;
            string gear = Professions.Crafting.ProfessionOfGear(prefab, out int gearSkill);
            if (gear != null && !map.ContainsKey(gear)) map[gear] = gearSkill;
            return map;
        }

        private static Recipe RecipeOf(string prefab, ObjectDB db)
        {
            GameObject go = db != null && !string.IsNullOrEmpty(prefab) ? db.GetItemPrefab(prefab) : null;
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            return drop != null ? db.GetRecipe(drop.m_itemData) : null;
        }

        /// <summary>The crafting station level the item's recipe needs (0: no recipe).</summary>
        public static int RecipeLevel(string prefab, ObjectDB db) => RecipeOf(prefab, db)?.m_minStationLevel ?? 0;

        /// <summary>The profession skill the item's recipe costs, as the crafting gate reads it.</summary>
        public static Dictionary<string, float> SkillRequirements(string prefab, ObjectDB db)
        {
            var map = new Dictionary<string, float>();
            Recipe recipe = RecipeOf(prefab, db);
            if (recipe == null) return map;
            string prof = Professions.Crafting.RecipeProfession(recipe, out float skill);
            if (prof != null) map[prof] = skill;
            return map;
        }
    }
}

namespace ValheimMMO.Automation
{
    /// <summary>The armor starter kit as the tests pick it: the first fitting piece, made like a starter piece.</summary>
    public static class StarterKit
    {
        /// <summary>The piece the kit takes from the fitting candidates: the first, or null when none fits.</summary>
        public static Loot.ArmorPieces.Def Piece(IEnumerable<Loot.ArmorPieces.Def> candidates) => candidates?.FirstOrDefault();

        /// <summary>A starter piece: bound on pickup, Common, at the piece's tier or the given one, whichever is lower.</summary>
        public static ItemDrop.ItemData MakeFor(Loot.ArmorPieces.Def d, int tier)
        {
            ItemDrop.ItemData item = d != null ? Loot.ItemCodec.NewItem(d.Prefab, 1, 1) : null;
            if (item == null) return null;
            Loot.Binding.Set(item, Loot.BindType.Pickup);
            Loot.LootRoller.ApplyRarity(item, Loot.Rarity.Common, Math.Min(d.Tier, tier), Loot.ItemRole.Any, null, true, true);
            return item;
        }

        /// <summary>The jewelry kind worn in an armor piece's slot, when jewelry can go there.</summary>
        public static Loot.JewelryKind? Jewelry(Loot.PieceSlot slot)
            => Enum.TryParse(slot.ToString(), out Loot.JewelryKind kind) && kind != Loot.JewelryKind.None ? kind : (Loot.JewelryKind?)null;
    }
}

namespace ValheimMMO.Automation
{
    /// <summary>Whether a built dungeon's door stands open: on the server from the copy's gates, on a client from its run track.</summary>
    public static class DungeonDoors
    {
        public static bool Open(Dungeons.DungeonBuilt.Copy built, string door)
            => built != null && built.Layout != null && !Raids.RaidGeometry.GateIsClosed(built.Layout.id, built.Index, door);

        public static bool Open(Dungeons.DungeonSystemsClient.Track track, string door)
            => track != null && door != null && track.DoorsOpen.Contains(door);
    }

    /// <summary>Prefab names of the object hashes a quest object records.</summary>
    public static class DropController
    {
        public static string[] NamesOf(IEnumerable<int> hashes)
        {
            if (hashes == null) return new string[0];
            return hashes.Select(h =>
            {
                GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(h) : null;
                return go != null ? go.name : h.ToString();
            }).ToArray();
        }
    }

    /// <summary>
    /// A marker beside a camp NPC ("ValheimMMO_&lt;npc id&gt;") that looks at its surroundings once
    /// placed: the nearest crafting station within reach (its work seat) and the names of every
    /// station in reach (what the NPC has to work with).
    /// </summary>
    public class NpcEnvDebug : MonoBehaviour
    {
        public const float Reach = 8f;

        public CraftingStation station;
        public string[] Available = new string[0];

        private void Start()
        {
            Look();
        }

        public void Look()
        {
            Vector3 at = transform.position;
            var near = FindObjectsOfType<CraftingStation>()
                .Where(s => s != null && Vector3.Distance(s.transform.position, at) <= Reach)
                .OrderBy(s => Vector3.Distance(s.transform.position, at))
                .ToList();
            station = near.FirstOrDefault();
            Available = near.Select(s => s.m_name).Distinct().ToArray();
        }
    }
}
