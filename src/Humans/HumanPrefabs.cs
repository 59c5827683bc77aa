/*
 * Builds one networked enemy prefab for each band and archetype once the game's vanilla prefabs
 * exist. Register only subscribes AddPrefabs to the prefab manager's event. AddPrefabs finds the
 * Player prefab and an AI template, then calls Add for each archetype a band yields, collecting
 * names in Registered and failures in Problems. Add clones the Player and moves its Humanoid-level
 * serialized fields onto a new Humanoid through CopySerialized before deleting the player-only
 * components. It then copies the AI template the same way, overrides stats, senses and drops, and
 * registers the clone. Every name also gets a minimum level through MobLevels, whether or not its
 * prefab was built.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using ValheimMMO.World;

namespace ValheimMMO.Humans
{
    /// <summary>
    /// The camp archetypes, cloned from the Player prefab: the player-only
    /// components are taken off and replaced by a Humanoid and a MonsterAI
    /// copied from a vanilla monster, plus the band's loot.
    /// </summary>
    public static class HumanPrefabs
    {
        /// <summary>
        /// Names that Add registered during the last AddPrefabs run; the list is cleared at the
        /// start of that run.
        /// </summary>
        public static readonly List<string> Registered = new List<string>();
        /// <summary>
        /// Failure messages from the same run: missing templates, failed clones, drop items not
        /// found, and exception messages. It is cleared together with Registered.
        /// </summary>
        public static readonly List<string> Problems = new List<string>();
        /// <summary>
        /// Component type names of the first prefab that reached the end of Add. It is only filled
        /// while empty and AddPrefabs never resets it, so it keeps that first value for the
        /// process; the summary log prints it.
        /// </summary>
        public static string LeftoverComponents = "";

        /// <summary>Player-only components removed from the clone.</summary>
        private static readonly string[] PlayerOnly = { "Player", "PlayerController", "Skills", "Talker" };

        /// <summary>
        /// Only subscribes; the prefabs are built later, when the prefab manager raises
        /// OnVanillaPrefabsAvailable.
        /// </summary>
        public static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += AddPrefabs;
        }

        /// <summary>
        /// Asks the prefab manager first and falls back to the scene's registry only when a scene
        /// exists; the result is null if neither knows the name.
        /// </summary>
        private static GameObject Find(string name)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            if (prefab == null && ZNetScene.instance != null) prefab = ZNetScene.instance.GetPrefab(name);
            return prefab;
        }

        private static void AddPrefabs()
        {
            // Unsubscribing first means a later raise of the event does not build the prefabs a
            // second time.
            PrefabManager.OnVanillaPrefabsAvailable -= AddPrefabs;
            Registered.Clear();
            Problems.Clear();

            GameObject player = Find("Player");
            // The AI comes from Goblin's MonsterAI, or from Draugr's when Goblin or its MonsterAI
            // is absent.
            MonsterAI aiTemplate = Find("Goblin")?.GetComponent<MonsterAI>() ?? Find("Draugr")?.GetComponent<MonsterAI>();
            // Add needs the Player component to fill the Humanoid. Without it, or without an AI
            // template, the method returns before the loops, so no prefab and no level floor is
            // added for any band.
            if (player == null || player.GetComponent<Player>() == null || aiTemplate == null)
            {
                Problems.Add("no Player prefab or no Fuling AI to copy");
                Plugin.Log.LogError("Human enemies: the Player prefab or the Fuling AI is missing; no human enemies this session");
                return;
            }

            foreach (HumanRoster.Band band in HumanRoster.All)
                foreach (Archetype kind in HumanRoster.Archetypes(band))
                {
                    // For example, band "forest" with Archer gives "MMO_Human_Forest_Archer".
                    string name = HumanRoster.PrefabName(band, kind);
                    // Each archetype is isolated: an exception is recorded and logged, and the
                    // loop moves on to the next one.
                    try
                    {
                        if (Add(band, kind, name, player, aiTemplate))
                            Registered.Add(name);
                    }
                    catch (Exception e)
                    {
                        Problems.Add(name + ": " + e.Message);
                        Plugin.Log.LogError(string.Format("Human enemies: {0} failed: {1}", name, e));
                    }
                    // A leader takes his zone's highest level, the others the band's floor.
                    int floor = kind != Archetype.Leader ? band.Floor
                        : Zones.ForBiome(band.Biome) is Zones.Zone z ? z.Max : band.Floor;
                    // This runs after the try whatever its outcome. For a meadows Leader,
                    // Zones.ForBiome(Meadows) supplies a zone whose Max is used; if it returns
                    // none, the band's Floor of 3 applies, as it does for the other archetypes.
                    MobLevels.AddFloor(name, floor);
                }
            Plugin.Log.LogInfo(string.Format("Human enemies: {0} prefabs registered ({1})",
                Registered.Count, LeftoverComponents));
        }

        private static bool Add(HumanRoster.Band band, Archetype archetype, string name,
            GameObject player, MonsterAI aiTemplate)
        {
            // A null clone is reported and the archetype is left out of Registered.
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(name, player);
            if (prefab == null)
            {
                Problems.Add(name + ": clone failed");
                return false;
            }

            // The fields are copied while the Player still exists. Passing typeof(Humanoid)
            // restricts the copy to Humanoid and its bases, so Player's own fields are not
            // touched.
            Player copiedPlayer = prefab.GetComponent<Player>();
            Humanoid humanoid = prefab.AddComponent<Humanoid>();
            CopySerialized(copiedPlayer, humanoid, typeof(Humanoid));

            // Matches on the exact runtime type name, so only components named in PlayerOnly go.
            // ToArray takes the list before anything is destroyed, and DestroyImmediate removes
            // them at once, ahead of the settings and registration below.
            foreach (string type in PlayerOnly)
                foreach (Component c in prefab.GetComponents<Component>()
                    .Where(c => c != null && c.GetType().Name == type).ToArray())
                    UnityEngine.Object.DestroyImmediate(c);

            // The display name, group and faction come from the roster. The boss, event, cinematic
            // and HUD fields are reset from whatever the Player copy carried.
            humanoid.m_name = HumanRoster.DisplayName(band, archetype);
            humanoid.m_group = HumanRoster.Group;
            humanoid.m_faction = band.Faction;
            humanoid.m_boss = false;
            humanoid.m_bossEvent = "";
            humanoid.m_defeatSetGlobalKey = "";
            humanoid.m_dreamCinematic = "";
            humanoid.m_hideHud = false;
            humanoid.m_aiSkipTarget = false;
            humanoid.m_aiCannotTargetOthers = false;
            humanoid.m_deathAnimation = false;
            // For example, a forest Archer gets 45 * 0.8 = 36.
            humanoid.m_health = HumanRoster.HealthOf(band, archetype);
            // Capped run speed; archers and casters run slower than the melee ranks.
            humanoid.m_runSpeed = Mathf.Min(humanoid.m_runSpeed > 0f ? humanoid.m_runSpeed : 6f,
                archetype == Archetype.Archer || archetype == Archetype.Caster ? 6f : 6.5f);
            // Uses the copied walk speed, or 2 when it is not positive, capped at 2.2. Run speed
            // above works the same way: 6 when not positive, capped at 6 for archers and casters
            // and at 6.5 otherwise.
            humanoid.m_walkSpeed = Mathf.Min(humanoid.m_walkSpeed > 0f ? humanoid.m_walkSpeed : 2f, 2.2f);
            // Leaders take 0.4 of damage as stagger, every other archetype 0.3.
            humanoid.m_staggerDamageFactor = archetype == Archetype.Leader ? 0.4f : 0.3f;
            humanoid.m_staggerWhenBlocked = true;
            humanoid.m_tolerateWater = true;
            // Only the AshLands band tolerates fire.
            humanoid.m_tolerateFire = band.Biome == Heightmap.Biome.AshLands;
            // Empties every default and random gear list inherited from the Player, so the copied
            // lists give these enemies nothing.
            humanoid.m_defaultItems = new GameObject[0];
            humanoid.m_randomWeapon = new GameObject[0];
            humanoid.m_randomArmor = new GameObject[0];
            humanoid.m_randomShield = new GameObject[0];
            humanoid.m_randomSets = new Humanoid.ItemSet[0];
            humanoid.m_randomItems = new Humanoid.RandomItem[0];

            MonsterAI ai = prefab.AddComponent<MonsterAI>();
            // Copies the template's MonsterAI fields and their bases onto the new component, then
            // replaces its sound and effect lists and its food list with empty ones.
            CopySerialized(aiTemplate, ai, typeof(MonsterAI));
            ai.m_idleSound = new EffectList();
            ai.m_alertedEffects = new EffectList();
            ai.m_wakeupEffects = new EffectList();
            ai.m_sleepEffects = new EffectList();
            ai.m_consumeItems = new List<ItemDrop>();
            // Camp guards: awake, but they do not hunt players down.
            ai.m_sleeping = false;
            // Hunting and attacking player structures are switched off. Senses are set to view 30,
            // hearing 15 and alert 12, with wandering inside 4.
            ai.m_enableHuntPlayer = false;
            ai.m_attackPlayerObjects = false;
            ai.m_afraidOfFire = false;
            ai.m_avoidFire = false;
            ai.m_avoidWater = true;
            ai.m_spawnMessage = "";
            ai.m_deathMessage = "";
            ai.m_alertedMessage = "";
            ai.m_viewRange = 30f;
            ai.m_hearRange = 15f;
            ai.m_alertRange = 12f;
            ai.m_randomMoveRange = 4f;
            // Archers and casters flee at low health; the others fight on.
            ai.m_fleeIfLowHealth = archetype == Archetype.Archer || archetype == Archetype.Caster ? 0.15f : 0f;
            // Only warriors circle while charging.
            ai.m_circulateWhileCharging = archetype == Archetype.Warrior;
            ai.m_pathAgentType = Pathfinding.AgentType.Humanoid;
            // Mist vision is given only to the Mistlands band.
            ai.m_mistVision = band.Biome == Heightmap.Biome.Mistlands;

            // Reuses a CharacterDrop carried over from the clone if there is one; either way its
            // list is replaced.
            CharacterDrop drop = prefab.GetComponent<CharacterDrop>() ?? prefab.AddComponent<CharacterDrop>();
            drop.m_drops = new List<CharacterDrop.Drop>();
            foreach (string s in band.Drops)
            {
                // Each entry reads item:min:max:chance. For example, "LeatherScraps:1:2:0.5" drops
                // 1 to 2 scraps half the time. An unknown item is recorded and skipped; a parse
                // exception instead ends this archetype in the caller's catch.
                string[] f = s.Split(':');
                GameObject item = Find(f[0]);
                if (item == null)
                {
                    Problems.Add(name + ": no drop " + f[0]);
                    continue;
                }
                drop.m_drops.Add(new CharacterDrop.Drop
                {
                    m_prefab = item,
                    m_amountMin = int.Parse(f[1]),
                    m_amountMax = int.Parse(f[2]),
                    m_chance = float.Parse(f[3], CultureInfo.InvariantCulture),
                    m_levelMultiplier = false,
                });
            }
            // Archers may also drop 4 to 10 arrows at a 0.5 chance, with the prefab looked up from
            // HumanGear.First of the band's Arrow string, when HumanGear.Exists accepts that
            // string.
            if (archetype == Archetype.Archer && HumanGear.Exists(band.Arrow))
                drop.m_drops.Add(new CharacterDrop.Drop
                {
                    m_prefab = Find(HumanGear.First(band.Arrow)),
                    m_amountMin = 4, m_amountMax = 10,
                    m_chance = 0.5f, m_levelMultiplier = false,
                });

            prefab.AddComponent<HumanEnemy>();

            ZNetView view = prefab.GetComponent<ZNetView>();
            // Marks the network view persistent when the clone has one.
            if (view != null) view.m_persistent = true;

            // Captured once, from the first prefab that gets this far.
            if (LeftoverComponents.Length == 0)
                LeftoverComponents = string.Join(", ",
                    prefab.GetComponents<Component>().Select(c => c.GetType().Name).ToArray());

            // Registration comes last, so a failure earlier in Add leaves the clone unregistered.
            PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
            return true;
        }

        /// <summary>
        /// Copies the serialized fields of a type and its bases, up to
        /// MonoBehaviour, from one component to another.
        /// </summary>
        public static void CopySerialized(object from, object to, Type type)
        {
            // Walks from the given type up through its base types and stops before MonoBehaviour
            // or object. DeclaredOnly restricts each level to its own fields, so none is visited
            // twice.
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo field in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    // Skips what Unity does not serialize: readonly, const, NonSerialized and
                    // delegate fields, and non-public fields without SerializeField.
                    if (field.IsInitOnly || field.IsLiteral || field.IsNotSerialized) continue;
                    if (typeof(Delegate).IsAssignableFrom(field.FieldType)) continue;
                    if (!field.IsPublic && field.GetCustomAttributes(typeof(SerializeField), true).Length == 0)
                        continue;
                    // SetValue assigns references, so reference-type values such as lists and
                    // arrays end up held by both components.
                    field.SetValue(to, field.GetValue(from));
                }
        }
    }
}
