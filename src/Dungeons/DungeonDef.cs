/*
 * Plain data classes that describe dungeons: copies, level range, packs, patrols, bosses and their
 * mechanics, loot, rewards and run timers. DungeonDb is the root holding the dungeon list and the
 * mythic, heroic and run settings. Fields are public with initial values, and the JsonIgnore
 * attribute shows they are read with Newtonsoft.Json, which leaves any field missing from the
 * input at its initial value. The few members with logic resolve the zone, parse the faction, look
 * up bosses and list the rooms in use.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValheimMMO.Dungeons;

/// <summary>
/// Root of the dungeon definitions.
/// </summary>
public class DungeonDb
{
    public List<DungeonDef> dungeons = new();
    public MythicDef mythic = new();
    public HeroicDef heroic = new();
    public RunTimesDef runs = new();
}

public class RunTimesDef
{
    /// <summary>
    /// Timers for runs, in the units their names give.
    /// </summary>
    public float neverEnteredSeconds = 120f;
    public float abandonedSeconds = 180f;
    public float waiterMinutes = 20f;
}

public class DungeonDef
{
    public bool enabled = true;
    public string id;
    public string name;
    /// <summary>
    /// An empty, null or unknown name falls back, through Zone, to the zone for this dungeon's
    /// level.
    /// </summary>
    public string zone;     // Meadows/Black Forest/Swamp/Mountain/Plains/Mistlands (empty = by level)
    public int copies = 3;
    public int minLevel = 1;
    public int maxLevel = 60;
    public int level = 1;   // the copy's enemies
    public int maxPlayers = 5;
    public float idleMinutes = 10f;
    public string intro;
    public List<PackDef> trash = new();
    public List<BossDef> bosses = new();
    public CompletionDef completion = new();
    public List<DungeonQuestDef> quests = new();
    public List<DungeonChestDef> chests = new();
    public List<DungeonDoorDef> doors = new();
    public List<DungeonKeyDef> keys = new();
    public string host;
    public string hostGenerator;
    public string anchorCamp;
    public string faction;       // optional Character.Faction value, e.g. Undead or Boss
    public string requiresKey;
    public ValheimMMO.Raids.VaultLayout layout;
    public float aggro;

    /// <summary>
    /// Names match ignoring case, so "swamp" finds the Swamp zone. Anything unmatched uses
    /// ForLevel(level).
    /// </summary>
    public ValheimMMO.World.Zones.Zone Zone =>
        ValheimMMO.World.Zones.All.FirstOrDefault(z => string.Equals(z.Name, zone, StringComparison.OrdinalIgnoreCase))
        ?? ValheimMMO.World.Zones.ForLevel(level);

    /// <summary>Parses the faction by name or number, ignoring case; the players' own faction doesn't count.</summary>
    public bool Faction(out Character.Faction f)
    {
        // f is 0 whenever the method returns false. Enum.TryParse accepts both names and numeric
        // strings, and a successful parse to Players is still rejected.
        f = 0;
        return !string.IsNullOrEmpty(faction)
               && Enum.TryParse(faction, true, out f)
               && f != Character.Faction.Players;
    }

    /// <summary>
    /// Looks a boss up by exact, case-sensitive id and returns null if none matches.
    /// </summary>
    public BossDef Boss(string bossId) => bosses.FirstOrDefault(b => b.id == bossId);
    /// <summary>
    /// The final boss is simply the last entry, so the order of bosses matters. It is null when the
    /// list is empty.
    /// </summary>
    public BossDef FinalBoss => bosses.Count > 0 ? bosses[bosses.Count - 1] : null;

    /// <summary>The rooms its packs and bosses are placed in, by id, each once.</summary>
    [Newtonsoft.Json.JsonIgnore]
    public List<string> rooms => trash.Select(p => p.room).Concat(bosses.Select(b => b.room))
        .Where(r => !string.IsNullOrEmpty(r)).Distinct().ToList();
}

public class PackDef
{
    public string id;
    public string note;
    public float at;      // 0 entrance ... 1 the boss's room
    public string room;
    public float x;
    public float z;
    public float aggro;
    public PatrolDef patrol;
    public List<MobDef> mobs = new();
    public string key;
    public List<string> link = new();
}

public class PatrolDef
{
    public string room;
    public List<WaypointDef> points = new();
    public float speed = 1.6f;
    /// <summary>
    /// A string rather than an enum, so its meaning rests on the code that reads it.
    /// </summary>
    public string mode = "loop";
    public float wait = 2f;
}

/// <summary>
/// A single patrol point, with an optional room of its own.
/// </summary>
public class WaypointDef { public float x; public float z; public string room; }

public class MobSpellDef
{
    public string type;
    public string name;
    public string school = "galdr";
    public float cast = 2.5f;
    public float first = 6f;
    public float every = 14f;
    public float range = 30f;
    public float damage;
    public DebuffDef debuff;
    public float amount = 0.25f;
    public float seconds = 8f;
    public string damageType = "frost";
    public float push = 12f;
    public bool interruptible = true;
    /// <summary>
    /// Names of extra creatures tied to the spell, stored as strings.
    /// </summary>
    public List<string> adds = new();
}

public class DebuffDef
{
    public string id;
    public string name;
    /// <summary>
    /// The allowed values are the two named beside it.
    /// </summary>
    public string kind = "magic";      // magic | disease
    public float seconds = 12f;
    public float damage;
    public float every = 2f;
    public string damageType = "spirit";
    public float slow;
    public float weaken;
}

public class DungeonQuestDef
{
    public string id;
    public string name;
    public string text;
    public List<QuestObjectiveDef> objectives = new();
}

public class QuestObjectiveDef
{
    public string type;
    public string target;
    public int count = 1;
    public string text;
}

public class MobDef
{
    public string prefab;
    public int levelBonus;
    public int count = 1;
    public string rank = "Normal";
    public List<MobSpellDef> spells = new();
}

public class BossDef
{
    // identity / the boss's own speech
    public string id;
    public string name;
    public string prefab;
    public string yell;
    public string deathYell;
    // where
    public string room;
    public float x;
    public float z;
    public string key;
    /// <summary>
    /// Shares its 0-to-1 scale with PackDef.at.
    /// </summary>
    public float at = 1f;      // 0 entrance ... 1 the boss's room
    public int levelBonus = 1;
    // the fight's stat line
    public float health = 20000;
    public float damage = 1.5f;
    public float scale = 1.3f;
    public float leash = 40f;
    public List<MechanicDef> mechanics = new();
    public LootDef loot = new();
}

public class MechanicDef
{
    public string type;
    public string name;
    public string text;
    public float windup;
    public float damage;
    public float push;
    public bool sparesTarget;
    public float afterSeconds;
    public DebuffDef debuff;
    public float first = 10f;
    public float every = 20f;
    public float radius = 30f;
    public string damageType = "blunt";
    public float belowHealth = 1f;
    /// <summary>
    /// A list of health values, separate from the single belowHealth threshold.
    /// </summary>
    public List<float> atHealth = new();
    public List<string> adds = new();
    public string rush = "farthest";
    public float reduction = 0.75f;
    public float factor = 1.3f;
    public float stackPct = 0.08f;
    public int maxStacks = 5;
    public float stackWindow = 8f;
    public float angle = 100f;
    public string safe = "out";
    public float safeRadius = 5f;
    public string targets = "random";
    public int count = 1;
}

public class LootDef
{
    /// <summary>
    /// Number of loot items and the chances for epic and set items, stored as given.
    /// </summary>
    public int items = 2;
    public float epicChance = 0.25f;
    public float setChance = 0.25f;
}

public class CompletionDef
{
    /// <summary>
    /// Read by the reward code as a fraction of a level. RPC_Reward multiplies its levels value by
    /// the XP needed for the next level.
    /// </summary>
    public float xpLevels = 0.3f;
    public long gold = 250;
}
