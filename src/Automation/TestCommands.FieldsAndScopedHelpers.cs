/*
 * Shared static state and small helpers for the test commands. Many fields are Harmony AccessTools
 * handles that read or call private members of game types (inventory, player, input, AI, ZDO
 * manager). Other fields are lists and maps where commands park items, renderers, lights, spawned
 * characters and server replies so a later command can use or restore them. The helpers each take
 * a scope struct by ref that carries the calling command's context (an inventory, a results list,
 * a license setup) and either read from it or append to it, so the caller must fill that scope
 * first. Being static, all of this outlives a single command run until it is cleared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using ValheimMMO.Loot;
using ValheimMMO.Quests;
using ValheimMMO.Classes;
using ValheimMMO.Server;
using ValheimMMO.Stats;
using UnityEngine;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
    /// <summary>
    /// Values are typed as object so entries of any type fit; entries stay here between command
    /// runs until removed.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, object> AiConfigSaved =
        new System.Collections.Generic.Dictionary<string, object>();
    private static readonly System.Collections.Generic.List<ZNetView> PerchPieces =
        new System.Collections.Generic.List<ZNetView>();
    /// <summary>
    /// ArmorClasses, SpellFxClasses and WikiOrder are three separate arrays with the same six ids
    /// in the same order, so editing one leaves the other two unchanged.
    /// </summary>
    private static readonly string[] ArmorClasses = new[]
        { "warrior", "ranger", "runeguard", "volva", "stormcaller", "thul" };

    private static readonly System.Collections.Generic.List<ItemDrop.ItemData> KitTakenOff =
        new System.Collections.Generic.List<ItemDrop.ItemData>();

    private static readonly System.Collections.Generic.List<ItemDrop.ItemData> _bagStash =
        new System.Collections.Generic.List<ItemDrop.ItemData>();
    /// <summary>
    /// A ref into the grid's private element list; reading or assigning through it works on the
    /// live field of the given InventoryGrid, not on a copy.
    /// </summary>
    private static readonly AccessTools.FieldRef<InventoryGrid, System.Collections.Generic.List<InventoryElement>> GridElements =
        AccessTools.FieldRefAccess<InventoryGrid, System.Collections.Generic.List<InventoryElement>>("m_elements");
    /// <summary>
    /// Same method lookup as QsInventoryChanged below; two fields hold the same MethodInfo for
    /// Inventory.Changed.
    /// </summary>
    private static readonly MethodInfo BagsInventoryChanged =
        AccessTools.Method(typeof(Inventory), "Changed");
    private static readonly System.Collections.Generic.List<ItemDrop.ItemData> _stash =
        new System.Collections.Generic.List<ItemDrop.ItemData>();
    private static readonly System.Collections.Generic.List<ItemDrop.ItemData> _held =
        new System.Collections.Generic.List<ItemDrop.ItemData>();
    private static readonly System.Collections.Generic.List<Character> LeaderExtras =
        new System.Collections.Generic.List<Character>();
    /// <summary>
    /// BqPlacePressed and BqPlacementStatus reach private placement fields on a Player instance, so
    /// a command can read or set them directly.
    /// </summary>
    private static readonly AccessTools.FieldRef<Player, float> BqPlacePressed =
        AccessTools.FieldRefAccess<Player, float>("m_placePressedTime");
    private static readonly AccessTools.FieldRef<Player, Player.PlacementStatus> BqPlacementStatus =
        AccessTools.FieldRefAccess<Player, Player.PlacementStatus>("m_placementStatus");
    /// <summary>
    /// Not anchored, so a name matches if any of these words appears anywhere in it, in any case:
    /// "Wood_Roof_45" and "darkwood_raven" both match.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Aloft =
        new System.Text.RegularExpressions.Regex(
            "roof|beam|_top|wolf|dragon|raven|cloth|arch|ceiling",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    /// <summary>
    /// Anchored with ^, so only names that start with one of these words match: "Birch2" matches,
    /// "old_birch" does not.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Plants =
        new System.Text.RegularExpressions.Regex(
            "^(beech|oak|birch|bush|shrub|pickable|sapling|firtree|pinetree|raspberry|ygga|blueberry)",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    /// <summary>
    /// Keys are compared ignoring case, so a lookup of "swords 2h" finds the "Swords 2H" entry
    /// (1.4).
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, float> CalcSwingDefaults =
        new System.Collections.Generic.Dictionary<string, float>(System.StringComparer.OrdinalIgnoreCase)
        {
            { "Swords", 1.1f }, { "Swords 2H", 1.4f }, { "Axes", 1.1f }, { "Axes 2H", 1.4f },
            { "Clubs", 1.1f }, { "Clubs 2H", 1.6f }, { "Knives", 0.9f }, { "Spears", 1.0f },
            { "Polearms", 1.45f }, { "Unarmed", 0.8f }, { "Pickaxes", 1.2f },
            { "ElementalMagic", 1.0f }, { "BloodMagic", 1.0f }
        };
    private static readonly System.Collections.Generic.Dictionary<int, Character> Spawned =
        new System.Collections.Generic.Dictionary<int, Character>();
    private static readonly System.Collections.Generic.List<string> Messages =
        new System.Collections.Generic.List<string>();
    /// <summary>
    /// Reads or overwrites the AI's current target on a given MonsterAI instance.
    /// </summary>
    private static readonly AccessTools.FieldRef<MonsterAI, Character> AiTarget =
        AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
    /// <summary>
    /// TestTeleporting and TestTeleportCooldown are refs into a Player's private teleport fields.
    /// </summary>
    private static readonly AccessTools.FieldRef<Player, bool> TestTeleporting =
        AccessTools.FieldRefAccess<Player, bool>("m_teleporting");
    private static readonly AccessTools.FieldRef<Player, float> TestTeleportCooldown =
        AccessTools.FieldRefAccess<Player, float>("m_teleportCooldown");

    /// <summary>
    /// Default string comparer, so membership checks here are case-sensitive: "Slam" is not in the
    /// set.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> Telegraphed =
        new System.Collections.Generic.HashSet<string>
            { "pulse", "slam", "crush", "cleave", "nova", "debuff" };

    /// <summary>
    /// Also case-sensitive; names must match exactly, spaces included, such as "Rune of Silence".
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> NewAbilities =
        new System.Collections.Generic.HashSet<string>
            { "Pommel Strike", "Sharp Shot", "Rune of Silence", "Counterspell",
              "Hex of Silence", "Cleansing Galdr", "Rune of Cleansing" };

    /// <summary>
    /// FxRight and FxLeft read the items in a Humanoid's right and left hands from private fields.
    /// </summary>
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> FxRight =
        AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> FxLeft =
        AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");

    private static readonly List<FlyKey>
        _flyKeys = new List<FlyKey>();

    /// <summary>
    /// Both lists are declared in one statement and start empty.
    /// </summary>
    private static readonly List<float>
        _flyArcLen = new List<float>(), _flyArcParam = new List<float>();

    private static float _flyRamp = 0.2f;

    private static string _flyEase = "smooth";

    private static float _flyMaxStall = 8f;

    private static bool _flyAreaReady = true;

    private static string _recReason = "";

    private static int _recFps = 30, _recQuality = 95;

    private static float _probeRadius = 0.6f, _probeStep = 0.25f;

    private static readonly List<object>
        _probeClips = new List<object>();

    private static readonly Dictionary<int, Character>
        GuardTestSpawns = new Dictionary<int, Character>();

    /// <summary>
    /// A ref into ZInput's private button table, keyed by button name.
    /// </summary>
    private static readonly AccessTools.FieldRef<ZInput, Dictionary<string, ZInput.ButtonDef>> InputButtons =
        AccessTools.FieldRefAccess<ZInput, Dictionary<string, ZInput.ButtonDef>>("m_buttons");

    private static readonly MethodInfo InputKeyPath =
        AccessTools.Method(typeof(ZInput), "KeyCodeToPath");

    private static readonly AccessTools.FieldRef<Player, int> InteractMask =
        AccessTools.FieldRefAccess<Player, int>("m_interactMask");

    private static readonly List<Renderer>
        HiddenPlayerRenderers = new List<Renderer>();

    /// <summary>
    /// The parameter types are given explicitly, so the lookup binds to the Interact overload
    /// taking (GameObject, bool, bool).
    /// </summary>
    private static readonly MethodInfo
        PlayerInteract = AccessTools.Method(typeof(Player), "Interact",
            new[] { typeof(GameObject), typeof(bool), typeof(bool) });

    /// <summary>
    /// Reads the container the inventory screen currently has open, or writes it.
    /// </summary>
    private static readonly AccessTools.FieldRef<InventoryGui, Container> CurrentContainer =
        AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");

    /// <summary>
    /// A static-field ref, so it is called with no instance; assigning through it changes the input
    /// source for the whole game, not for one object.
    /// </summary>
    private static readonly AccessTools.FieldRef<ZInput.InputSource> PadInputSource =
        AccessTools.StaticFieldRefAccess<ZInput.InputSource>(
            AccessTools.Field(typeof(ZInput), "m_inputSource"));

    private static int _savedTarget = int.MinValue;

    private static readonly List<Light>
        HiddenLights = new List<Light>();

    private static readonly Dictionary<string, bool>
        PerfSaved = new Dictionary<string, bool>();

    private static readonly List<float>
        PerfFrameMs = new List<float>();

    private static float _freeCamFov = 60f;

    private static readonly List<Renderer>
        _photoHidden = new List<Renderer>();

    private static readonly string[] PhotoVegetation = new[]
    {
        "Beech", "Birch", "Oak", "Pine", "Fir", "Spruce", "Bush", "shrub",
        "Rock", "rock", "stubbe", "Log", "Tree", "Cliff", "Boulder",
        "Yggdrasil"
    };

    private static float _photoFog = 1f;

    private static readonly string[] PhotoIndicatorNames = new[]
    {
        "QuestMarker", "QuestGlow", "ValheimMMO_QuestMark_",
        "ValheimMMO_Telegraph", "MMO_Boss", "MMO_PropGlow", "MMO_Affix",
        "MMO_RaceMarkers", "Speaking", "ValheimMMO_Voice_", "ghost_part",
        "RiftGlow", "ValheimMMO_BuildPreview"
    };

    private static readonly List<Behaviour>
        _photoIndicatorBehaviours = new List<Behaviour>();

    private static readonly List<Renderer>
        _photoIndicatorRenderers = new List<Renderer>();

    /// <summary>
    /// A ref to the player's private PvP flag.
    /// </summary>
    private static readonly AccessTools.FieldRef<Player, bool> OwnPvp =
        AccessTools.FieldRefAccess<Player, bool>("m_pvp");

    private static readonly MethodInfo QsInventoryChanged =
        AccessTools.Method(typeof(Inventory), "Changed");

    /// <summary>
    /// FindAmmoM and HaveAmmoM are private Attack methods, called through MethodInfo.Invoke.
    /// </summary>
    private static readonly MethodInfo FindAmmoM =
        AccessTools.Method(typeof(Attack), "FindAmmo");

    private static readonly MethodInfo HaveAmmoM =
        AccessTools.Method(typeof(Attack), "HaveAmmo");

    private static readonly System.Collections.Generic.HashSet<string> AbilityTypes =
        new System.Collections.Generic.HashSet<string> { "sunder", "pulse", "brand", "adds" };

    private static readonly System.Collections.Generic.HashSet<string> Elements =
        new System.Collections.Generic.HashSet<string>
        { "blunt", "slash", "pierce", "fire", "frost", "lightning", "poison", "spirit" };

    private static readonly System.Collections.Generic.Dictionary<string, string> DirectoryVerdicts =
        new System.Collections.Generic.Dictionary<string, string>();

    private static readonly System.Collections.Generic.List<ItemDrop.ItemData> TakenOff =
        new System.Collections.Generic.List<ItemDrop.ItemData>();

    private static int SavedActive = 1;

    /// <summary>
    /// A fixed seed of 7 gives the same number sequence on every run in a process.
    /// </summary>
    private static readonly System.Random SaveRng = new System.Random(7);

    private static int _nextProbeIndex = 100000;

    /// <summary>
    /// A private ZDOMan method, reachable only through this MethodInfo.
    /// </summary>
    private static readonly MethodInfo HandleDestroyedZdo =
        AccessTools.Method(typeof(ZDOMan), "HandleDestroyedZDO");

    private static readonly System.Collections.Generic.Dictionary<string, Newtonsoft.Json.Linq.JObject>
        SharedAuctionReplies = new System.Collections.Generic.Dictionary<string, Newtonsoft.Json.Linq.JObject>();

    /// <summary>
    /// Case-insensitive, so "rush" and "RUSH" both count as members.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> SimSkip =
        new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        { "Rush", "Leap", "Dash", "Disengage", "Camouflage", "Evasion", "Valhalla's Call",
          "Call the Soul", "Purge", "Provoke", "Intimidating Shout", "Concussive Shot" };

    /// <summary>
    /// Internal, so other classes in the assembly can read and change this set.
    /// </summary>
    internal static readonly System.Collections.Generic.HashSet<Character> ArenaKept =
        new System.Collections.Generic.HashSet<Character>();

    private static readonly AccessTools.FieldRef<Humanoid, float>
        DrawTime = AccessTools.FieldRefAccess<Humanoid, float>("m_attackDrawTime");

    private static readonly string[] SpellFxClasses =
        new[] { "warrior", "ranger", "runeguard", "volva", "stormcaller", "thul" };

    private static readonly System.Collections.Generic.Dictionary<string, Newtonsoft.Json.Linq.JObject>
        TransferReplies = new System.Collections.Generic.Dictionary<string, Newtonsoft.Json.Linq.JObject>();

    private static readonly System.Collections.Generic.Dictionary<string, Newtonsoft.Json.Linq.JObject>
        VisitReplies = new System.Collections.Generic.Dictionary<string, Newtonsoft.Json.Linq.JObject>();

    private static readonly string[] WikiOrder =
        new[] { "warrior", "ranger", "runeguard", "volva", "stormcaller", "thul" };
    /// <summary>
    /// Creates the item via ItemCodec.NewItem with 1 as the third argument and throws
    /// ArgumentException naming the prefab if that returns null. Equipped flag and grid cell are
    /// set on the item, then it is appended straight to the inventory's item list, so no Changed
    /// call happens here. Unlike AddItemAt, the target cell is not checked, so the caller has to
    /// pick free cells.
    /// </summary>
    private static ItemDrop.ItemData AddWornItem(string prefab, int stack, int x, int y, [System.Runtime.InteropServices.Optional] [System.Runtime.InteropServices.DefaultParameterValue(false)] bool worn, ref TestCommands.WornItemScope a)
        {
            ItemDrop.ItemData item = ItemCodec.NewItem(prefab, stack, 1) ?? throw new ArgumentException("no item '" + prefab + "'");
            item.m_equipped = worn;
            item.m_gridPos = new Vector2i(x, y);
            a.inv.GetAllItems().Add(item);
            return item;
        }
        /// <summary>
        /// Steps run in this order: create (throwing if the prefab is unknown), run the optional
        /// also callback, check the cell, place. The callback therefore runs before the occupancy
        /// check and before the grid position is set. If cell 2,1 already holds an item, adding
        /// "Wood" there throws InvalidOperationException "Wood: 2,1 is taken", and nothing is
        /// added.
        /// </summary>
        private static ItemDrop.ItemData AddItemAt(string prefab, int stack, int x, int y, [System.Runtime.InteropServices.Optional] [System.Runtime.InteropServices.DefaultParameterValue(null)] Action<ItemDrop.ItemData> also, ref TestCommands.GridItemScope a)
        {
            ItemDrop.ItemData item = ItemCodec.NewItem(prefab, stack, 1) ?? throw new ArgumentException("no item '" + prefab + "'");
            if (also != null) also(item);
            if (a.inv.GetItemAt(x, y) != null) throw new InvalidOperationException(prefab + ": " + x + "," + y + " is taken");
            item.m_gridPos = new Vector2i(x, y);
            a.inv.GetAllItems().Add(item);
            return item;
        }
        /// <summary>
        /// Inclusive on both sides: Near(2f, 2.1f) is true and Near(2f, 2.3f) is false with the
        /// default tolerance of 0.15.
        /// </summary>
        internal static bool Near(float a, float b, float tol = 0.15f)
        {
            return Mathf.Abs(a - b) <= tol;
        }
        /// <summary>
        /// Keeps only NPCs whose CampIdOf equals camp, groups them by role, and puts NPCs with a
        /// null or empty role under "quest". Ids in each array keep their order from Db.npcs. Group
        /// keys are distinct, so ToDictionary cannot hit a duplicate key. A camp with no NPCs gives
        /// an empty dictionary.
        /// </summary>
        internal static System.Collections.Generic.Dictionary<string, string[]> CampRoles(string camp)
        {
            return System.Linq.Enumerable.ToDictionary(
                System.Linq.Enumerable.GroupBy(
                    System.Linq.Enumerable.Where(ValheimMMO.Quests.QuestManager.Db.npcs,
                        (NpcDef n) => CampIdOf(n) == camp),
                    n => string.IsNullOrEmpty(n.role) ? "quest" : n.role),
                g => g.Key,
                g => System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(g, n => n.id)));
        }
        /// <summary>
        /// Appends one line for t and recurses into its children while d is above 0. Indentation is
        /// 2 × (a.depth − d) spaces: with a.depth 2 the root call (d 2) has no indent, children get
        /// 2 spaces, grandchildren 4, and their children are not visited. RectTransform and
        /// CanvasRenderer are left out of the component list. "(off)" uses activeSelf, so a child
        /// hidden only by an inactive parent is not marked.
        /// </summary>
        private static void DumpTransform(Transform t, int d, ref TestCommands.TreeDumpScope a)
        {
            RectTransform rt = t as RectTransform;
            string comps = string.Join(",", t.GetComponents<Component>().Select(c => c.GetType().Name)
                .Where(n => n != "RectTransform" && n != "CanvasRenderer"));
            a.lines.Add(new string(' ', 2 * (a.depth - d)) + t.name + (t.gameObject.activeSelf ? "" : " (off)") +
                " [" + comps + "]" + (rt != null
                    ? " a" + rt.anchorMin + "-" + rt.anchorMax + " p" + rt.pivot +
                      " pos" + rt.anchoredPosition + " size" + rt.rect.size + " scale" + rt.localScale.x.ToString("0.##")
                    : "") + (t.GetComponent<UnityEngine.UI.Image>() is UnityEngine.UI.Image im
                        ? " img[" + (im.sprite ? im.sprite.name : "-") + " " + im.color + " " + im.type + "]"
                        : ""));
            // Each call passes d − 1, so d caps how many levels are dumped below t.
            if (d > 0) foreach (Transform c in t) DumpTransform(c, d - 1, ref a);
        }
        /// <summary>
        /// Missing fields fall back to defaults: level 1, xp and gold 0, class "", and an empty
        /// quest set. Duplicate quest ids collapse in the HashSet. If "quests" is present but is
        /// not an array, the JArray cast throws.
        /// </summary>
        internal static SaveSummary ReadSaveSummary(Newtonsoft.Json.Linq.JToken t)
        {
            return new SaveSummary
            {
                Level = ((int?)t["level"]) ?? 1,
                Xp = ((long?)t["xp"]) ?? 0L,
                Gold = ((long?)t["gold"]) ?? 0L,
                ClassId = (string)t["class"] ?? "",
                QuestsDone = new System.Collections.Generic.HashSet<string>(
                    ((Newtonsoft.Json.Linq.JArray)t["quests"] ?? new Newtonsoft.Json.Linq.JArray())
                        .Select(q => (string)q))
            };
        }
        /// <summary>
        /// Returns null for an empty hand, so a missing weapon yields no report object.
        /// expectedBlow is base damage × factor × the stat multiplier: 20 × 0.5 × 1.2 = 12. The
        /// landed list holds DualWield.Hits entries recorded for this hand. avgScaled is 0 when
        /// none landed, since Average on an empty list would throw.
        /// </summary>
        private static object HandReport(string hand, ItemDrop.ItemData w, float factor, ref TestCommands.DualWieldScope a)
        {
            if (w == null) return null;
            var landed = DualWield.Hits.Where(h => h.Hand == hand).Select(h => h.Damage).ToList();
            return new
            {
                prefab = w.m_dropPrefab != null ? w.m_dropPrefab.name : null,
                blocWeapon = AbilityKit.ItemDamage(w),
                factor,
                expected = StatCalculator.DamageMultiplier(a.s, w.m_shared.m_skillType),
                expectedBlow = AbilityKit.ItemDamage(w) * factor
                    * StatCalculator.DamageMultiplier(a.s, w.m_shared.m_skillType),
                scaledHits = landed.Count,
                avgScaled = landed.Count > 0 ? landed.Average() : 0f
            };
        }
        /// <summary>
        /// Each row is an object array of name, pass flag and detail, with detail defaulting to "".
        /// </summary>
        private static void AddRow(string name, bool ok, [System.Runtime.InteropServices.Optional] [System.Runtime.InteropServices.DefaultParameterValue("")] string detail, ref TestCommands.RowScope a)
        {
            a.rows.Add(new object[] { name, ok, detail });
        }
        /// <summary>
        /// The ZDO long and ZNet time are both in ticks, 10,000,000 per second, so dividing by 1e7
        /// gives seconds: a stored value 300,000,000 ticks ahead of now returns 30. Past or missing
        /// values give a negative difference, which is clamped to 0. An absent or invalid view also
        /// returns 0.
        /// </summary>
        private static double HexFreeSeconds(ref TestCommands.HexScope a)
        {
            if (a.nv == null || !a.nv.IsValid()) return 0;
            return Math.Max(0, (a.nv.GetZDO().GetLong("ValheimMMO_hexfree", 0L) - ZNet.instance.GetTime().Ticks) / 1e7);
        }
        /// <summary>
        /// Measures how much one RaiseSkill(t, 1) call adds, then puts the skill back as it was.
        /// The private GetSkill is reached through Traverse, and sk is the live skill object, so
        /// the restore writes into the player. Gain counts a level step as 1000: accumulator 0.2 →
        /// 0.5 with no level change gives 0.3; level 10 → 11 with accumulator 0.9 → 0.1 gives 1000
        /// − 0.8 = 999.2. Only level and accumulator are restored.
        /// </summary>
        private static float SkillGain(Skills.SkillType t, ref TestCommands.SkillGainScope a)
        {
            var sk = Traverse.Create(a.p.GetSkills()).Method("GetSkill", new object[] { t }).GetValue<Skills.Skill>();
            float l0 = sk.m_level, a0 = sk.m_accumulator;
            a.p.RaiseSkill(t, 1f);
            float got = (sk.m_level - l0) * 1000f + (sk.m_accumulator - a0);
            sk.m_level = l0;
            sk.m_accumulator = a0;
            return got;
        }
        /// <summary>
        /// A false ok increments a.failed before the entry is recorded, so the failed count matches
        /// the number of false entries added here.
        /// </summary>
        private static void Check(string name, bool ok, [System.Runtime.InteropServices.Optional] [System.Runtime.InteropServices.DefaultParameterValue(null)] string detail, ref TestCommands.ResultScope a)
        {
            if (!ok) a.failed++;
            a.results.Add(new { name, ok, detail });
        }
        /// <summary>
        /// Realm, host and port are fixed. Only a null n falls back to a.nonce; an empty string is
        /// kept as given. context defaults to "lobby" and account to "".
        /// </summary>
        private static ValheimMMO.Server.Identity.ProofExpectation Expect([System.Runtime.InteropServices.Optional] [System.Runtime.InteropServices.DefaultParameterValue(null)] string n, [System.Runtime.InteropServices.Optional] [System.Runtime.InteropServices.DefaultParameterValue(false)] bool dev, [System.Runtime.InteropServices.Optional] [System.Runtime.InteropServices.DefaultParameterValue("lobby")] string context, [System.Runtime.InteropServices.Optional] [System.Runtime.InteropServices.DefaultParameterValue("")] string account, ref TestCommands.LicenseScope a)
        {
            return new ValheimMMO.Server.Identity.ProofExpectation
            {
                Context = context, RealmId = "live",
                Host = "valheim.example.org", Port = 2456,
                Nonce = n != null ? n : a.nonce, DevKeysAllowed = dev, Account = account
            };
        }
        /// <summary>
        /// Builds a license document with these defaults: issued one day before b.today, expiring
        /// 200 days after it, 3 grace days, ports [2456], and machine b.me. It is serialized
        /// without whitespace to UTF-8 and signed by a.other over a fixed header line followed by
        /// that body. mangle runs after signing, so any change it makes leaves a payload that
        /// differs from the signed bytes. Payload and signature are base64-encoded into a wrapper
        /// JSON string.
        /// </summary>
        private static string SignedLicense([System.Runtime.InteropServices.Optional] [System.Runtime.InteropServices.DefaultParameterValue(null)] string machine, [System.Runtime.InteropServices.Optional] DateTime? expires, [System.Runtime.InteropServices.Optional] [System.Runtime.InteropServices.DefaultParameterValue(3)] int grace, [System.Runtime.InteropServices.Optional] [System.Runtime.InteropServices.DefaultParameterValue("selftest")] string id, [System.Runtime.InteropServices.Optional] [System.Runtime.InteropServices.DefaultParameterValue(null)] Newtonsoft.Json.Linq.JArray ports, [System.Runtime.InteropServices.Optional] [System.Runtime.InteropServices.DefaultParameterValue(null)] Func<byte[], byte[]> mangle, ref TestCommands.SignerScope a, ref TestCommands.LicenseScope b)
        {
            var doc = new Newtonsoft.Json.Linq.JObject
            {
                ["v"] = 1,
                ["id"] = id, ["realm"] = "live", ["name"] = "Self test",
                ["hostnames"] = new Newtonsoft.Json.Linq.JArray("valheim.example.org"),
                ["ports"] = ports ?? new Newtonsoft.Json.Linq.JArray((object)2456),
                ["machine"] = machine ?? b.me.ToString(),
                ["issued"] = b.today.AddDays(-1).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
                ["expires"] = (expires.HasValue ? expires.Value : b.today.AddDays(200))
                    .ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
                ["graceDays"] = grace,
                ["features"] = new Newtonsoft.Json.Linq.JArray("realm")
            };
            // The bytes that get signed must be the exact bytes that are base64-encoded below; the
            // same doc formatted any other way would give different bytes.
            var body = System.Text.Encoding.UTF8.GetBytes(doc.ToString(Newtonsoft.Json.Formatting.None));
            var sig = a.other.Sign(System.Linq.Enumerable.Concat(
                System.Text.Encoding.UTF8.GetBytes("ValheimMMO server license v1\n"), body).ToArray());
            if (mangle != null) body = mangle(body);
            return new Newtonsoft.Json.Linq.JObject
            {
                ["format"] = "valheimmmo-license-1",
                ["key"] = "selftest-lic",
                ["payload"] = Convert.ToBase64String(body),
                ["sig"] = Convert.ToBase64String(sig)
            }.ToString();
        }
        /// <summary>
        /// Verifies against a.licKey as the only key, with no revoked ids by default, for machine
        /// a.me, port 2456 by default, and date a.today.
        /// </summary>
        private static ValheimMMO.Server.Identity.LicenseVerdict EvaluateLicense(string text, [System.Runtime.InteropServices.Optional] [System.Runtime.InteropServices.DefaultParameterValue(2456)] int port, [System.Runtime.InteropServices.Optional] [System.Runtime.InteropServices.DefaultParameterValue(null)] string[] revoked, ref TestCommands.LicenseScope a)
        {
            return ValheimMMO.Server.Identity.LicenseDoc.Evaluate(text,
                new[] { a.licKey }, revoked ?? new string[0], a.me, port, a.today);
        }
        /// <summary>
        /// Records "slot:wanted" whenever the hash Built reports for field differs from
        /// LookHash(wanted), so an empty a.mismatches means every expected look matched.
        /// </summary>
        private static void ExpectLook(string slot, string field, string wanted, ref TestCommands.LookScope a)
        {
            if (Built(a.vis, field) != LookHash(wanted)) a.mismatches.Add(slot + ":" + wanted);
        }
        /// <summary>
        /// An exact, case-sensitive name match against the animator's parameters.
        /// </summary>
        private static bool HasAnimParam(string p, ref TestCommands.LookScope a)
        {
            return a.anim.parameters.Any(x => x.name == p);
        }
        /// <summary>
        /// GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so indexes 0 and 2
        /// give the bl and tr corners. If c has no RectTransform, the corners stay zero and both
        /// report 0,0. The path is built upward, stopping before a.chat's transform, or at the root
        /// when c is not under it. masked counts RectMask2D and Mask components on c and its
        /// ancestors, inactive ones included. The text fields are null or 0 for anything that is
        /// not a TMP_Text.
        /// </summary>
        private static object DescribeLayout(Component c, ref TestCommands.ChatLayoutScope a)
        {
            if (c == null) return null;
            var rt = c.transform as RectTransform;
            var corners = new Vector3[4];
            if (rt != null) rt.GetWorldCorners(corners);
            string path = c.name;
            for (var p = c.transform.parent; p != null && p != a.chat.transform; p = p.parent)
                path = p.name + "/" + path;
            return new
            {
                path,
                active = c.gameObject.activeInHierarchy,
                type = c.GetType().Name,
                bl = new[] { Mathf.Round(corners[0].x), Mathf.Round(corners[0].y) },
                tr = new[] { Mathf.Round(corners[2].x), Mathf.Round(corners[2].y) },
                masked = c.GetComponentsInParent<UnityEngine.UI.RectMask2D>(true).Length
                    + c.GetComponentsInParent<UnityEngine.UI.Mask>(true).Length,
                wrap = (c as TMPro.TMP_Text) is TMPro.TMP_Text t ? t.margin.ToString() : null,
                overflow = (c as TMPro.TMP_Text) is TMPro.TMP_Text t2 ? t2.overflowMode.ToString() : null,
                preferredHeight = c is TMPro.TMP_Text t3 ? Mathf.Round(t3.preferredHeight) : 0f
            };
        }
        /// <summary>
        /// Each step records the label with both the component's IsTamed() and the raw ZDO tamed
        /// flag, so the two can be compared step by step.
        /// </summary>
        private static void TameStep(string what, ref TestCommands.TameScope a)
        {
            a.steps.Add(new { what, tamedProp = a.c.IsTamed(), tamedZdo = a.zdo.GetBool(ZDOVars.s_tamed, false) });
        }
        /// <summary>
        /// pass is true when got equals want, including when both are false.
        /// </summary>
        private static void Compare(string name, bool got, bool want, ref TestCommands.CheckScope a)
        {
            a.checks.Add(new { name, got, want, pass = got == want });
        }
    }
}
