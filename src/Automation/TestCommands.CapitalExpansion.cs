/*
 * Two read-only diagnostic commands that gather world, camp, build and quest state into anonymous
 * objects describing the capital camp and its expansion. CapitalInfo needs a world generator and a
 * start temple, and it throws if either is missing. When no capital camp exists it returns only a
 * grown=false marker. Otherwise it combines camp positions, biome samples, the capital's town
 * plan, ward and guard figures, NPC roles and two quest definitions. TryHandleCapitalExpansion is
 * one step of a command dispatch: it returns false for any other command name and otherwise fills
 * result and returns true.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.World;
using ValheimMMO.World.Builds;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        /// <summary>Read-only report of the capital camp: where it stands, what surrounds it, its town plan, guards,
        /// dialogue state, two reference quests and, when a local player exists, the adventure guide's view.</summary>
        static object CapitalInfo(int level)
        {
            // Both checks must come first, because distances are measured from the temple and
            // biomes are read from the generator.
            if (WorldGenerator.instance == null || !WorldUtil.TryGetStartTemple(out var temple)) throw new InvalidOperationException("no world yet");
            var cap = Camps.Get("capital");
            var forest = Camps.Get("forest");
            var starter = Camps.Get("starter");
            // Callers must check grown before reading any other field, since this early return
            // carries nothing else.
            if (cap == null) return new { grown = false };
            var capPos = cap.Position;
            var forestPos = forest?.Position;
            // Recomputes the capital's location from the temple and the forest position, which is
            // null when there is no forest camp. The nullable result is compared with the stored
            // position further down.
            var cd = Camps.FindCapital(temple, forestPos);
            var gen = WorldGenerator.instance;
            // Samples the centre and then points 40 units east, west, north and south, in that
            // order. For example, a capital at x=100, z=200 is sampled at (100,200), (140,200),
            // (60,200), (100,240) and (100,160).
            string[] biomes = new Vector2[]
            {
                new Vector2(0f, 0f), new Vector2(40f, 0f), new Vector2(-40f, 0f), new Vector2(0f, 40f), new Vector2(0f, -40f),
            }.Select(o => gen.GetBiome(cap.Position.x + o.x, cap.Position.z + o.y, 0.02f, false).ToString()).ToArray();

            // Returns null for an unknown quest. When the hand-in NPC cannot be found, an empty
            // NpcDef is passed so that CampIdOf still receives an object.
            object Quest(Quests.QuestDef q) => q == null ? null : new
            {
                q.id, q.npc, q.turnIn, q.revealCamp, q.minLevel, requires = q.requires.ToArray(),
                objectives = q.objectives.Select(o => $"{o.type}:{o.target}").ToArray(),
                handIn = Quests.QuestManager.HandInNpc(q),
                handInCamp = CampIdOf(Quests.QuestManager.Npc(Quests.QuestManager.HandInNpc(q)) ?? new Quests.NpcDef()),
            };
            // Either reference quest may be missing, and Quest then reports null for it.
            var mistlands = Quests.QuestManager.Get("m_dark");
            var forestLine = Quests.QuestManager.Get("c_forest");

            // The adventure guide as the local player sees it; absent without a local player.
            object guideLine = null;
            var localPlayer = Player.m_localPlayer;
            if (localPlayer != null)
            {
                var guideEntries = UI.AdventureGuide.Build(localPlayer);
                var capital = guideEntries.FirstOrDefault(e => e.Kind == UI.AdventureGuide.Kind.Camp && e.Id == "capital");
                // picks always asks Suggested for level 9, while noMatch uses the requested level
                // and adds each entry's reason, so the two lists can be compared.
                guideLine = new
                {
                    capital = capital == null ? null : new { capital.Name, capital.Visited, capital.Known, capital.Hidden, capital.Where, facts = capital.Facts.Where(f => f.Label == "Services").Select(f => f.Value).FirstOrDefault() },
                    picks = UI.AdventureGuide.Suggested(guideEntries, 9).Select(e => e.KeyId).ToArray(),
                    noMatch = UI.AdventureGuide.Suggested(guideEntries, level).Select(e => new { e.KeyId, e.Why }).ToArray(),
                };
            }

            // A missing plan leaves every plan-derived field below null, because each read goes
            // through ?.
            var plan = CampBuilder.Plan("capital");
            // Distances are rounded, and -1 marks a missing forest camp. angle is true only when
            // the stored capital lies within 0.01 of the recomputed spot, and index is -1 if the
            // capital is absent from Camps.All. campBottoms lists sorted role keys for every camp
            // except starter and capital. unstood lists capital NPCs for which TrySpot fails.
            return new
            {
                grown = true, cap.Id, cap.Name,
                x = Mathf.Round(cap.Position.x), z = Mathf.Round(cap.Position.z),
                biome = gen.GetBiome(cap.Position.x, cap.Position.z, 0.02f, false).ToString(),
                biomesAround = biomes, distFromStarter = Mathf.Round(Utils.DistanceXZ(temple, cap.Position)),
                distFromForest = forest == null ? -1f : Mathf.Round(Utils.DistanceXZ(forest.Position, cap.Position)),
                forestDist = forest == null ? -1f : Mathf.Round(Utils.DistanceXZ(temple, forest.Position)),
                forestLimit = 400f,
                angle = cd.HasValue && Utils.DistanceXZ(cd.Value, cap.Position) < 0.01f,
                index = Camps.All.FindIndex(c => c.Id == "capital"),
                townPlan = plan?.id, townRadius = plan?.radius, palisadeRadius = plan?.palisade?.radius,
                palisadeGates = plan?.palisade?.gates.ToArray(), starterRadius = CampBuilder.Plan("starter")?.radius,
                flightMaster = cap.FlightMaster?.name,
                wardRadius = Camps.WardRadiusOf(cap), starterWardRadius = starter == null ? 0f : Camps.WardRadiusOf(starter),
                guards = GuardServer.GuardsOf(cap), starterGuards = starter == null ? 0 : GuardServer.GuardsOf(starter),
                prefabRegistered = CampGuardPrefabs.Registered.Contains(CampGuardPrefabs.PrefabName("capital")),
                capitalBottom = CampRoles("capital"),
                capitalOpenings = Quests.QuestManager.Db.npcs.Where(n => CampIdOf(n) == "capital" && !string.IsNullOrEmpty(n.key)).Select(n => n.id).ToArray(),
                starterBottom = CampRoles("starter"),
                campBottoms = Camps.All.Where(c => c.Id != "starter" && c.Id != "capital").ToDictionary(c => c.Id, c => CampRoles(c.Id).Keys.OrderBy(k => k).ToArray()),
                unstood = Quests.QuestManager.Db.npcs.Where(n => CampIdOf(n) == "capital"
                    && ValheimMMO.World.Builds.CampBuilder.TrySpot(n, out _, out _) == false).Select(n => n.id).ToArray(),
                rank = ValheimMMO.Progression.Reputation.Get("capital")?.Id,
                quests = new { mistlands = Quest(mistlands), forest = Quest(forestLine), gunnhildCamp = Quests.QuestManager.Npc("gunnhild")?.camp },
                guide = guideLine,
            };
        }

        /// <summary>capital_expansion action — reports the expansion toggles, the capital's outer-ring buildings and
        /// pieces (planned and placed), and the growth pieces and inn vendor of the given camp.</summary>
        private static bool TryHandleCapitalExpansion(string cmd, JObject args, out object result)
        {
            // Assigning result first satisfies the out parameter on the early-return path.
            result = null;
            if (cmd != "capital_expansion") return false;
            // The camp defaults to "forest" when the argument is absent or null.
            var camp = (string)args["camp"] ?? "forest";
            var cap = Camps.Get("capital");
            var plan = CampBuilder.Plan("capital");
            // capState and fieldState are null for a missing camp, so the counts below fall back
            // to 0 and the dictionaries to null.
            var capState = cap != null ? CampBuilder.Get(cap) : null;
            var field = Camps.Get(camp);
            var fieldState = field != null ? CampBuilder.Get(field) : null;
            // The inn vendor of the requested camp, if any.
            var keeper = Quests.QuestManager.Db.npcs.FirstOrDefault(n => n.role == "vendor" && n.key != null && n.key.StartsWith("inn:") && (n.camp ?? "") == camp);
            // Ring pieces are those whose Group starts with "ring_", and the placed counts include
            // only pieces with a live Go. Growth pieces are grouped by Key and NotKey joined with
            // "|", so a piece with Key "a" and a null NotKey falls under "a|".
            result = new
            {
                ringOn = CapitalExpansion.RingEnabled,
                innsOn = CapitalExpansion.InnsEnabled,
                innAt = CapitalExpansion.InnAt(camp),
                wardRadius = cap != null ? Camps.WardRadiusOf(cap) : 0f,
                ringBuildings = plan?.buildings.Count(b => b.id != null && b.id.StartsWith("ring_")) ?? 0,
                ringPieces = capState?.Build?.Pieces.Count(p => p.Group != null && p.Group.StartsWith("ring_")) ?? 0,
                ringGroups = capState?.Build?.Pieces.Where(p => p.Group != null && p.Group.StartsWith("ring_")).GroupBy(p => p.Group).ToDictionary(g => g.Key, g => g.Count()),
                ringPlaced = capState?.Build?.Pieces.Count(p => p.Group != null && p.Group.StartsWith("ring_") && p.Go != null) ?? 0,
                builderPieces = capState?.Build?.Pieces.Count ?? 0,
                innClear = plan?.clearRadius,
                innCampGrowth = fieldState?.Build?.Pieces.Where(p => p.Group == "growth").GroupBy(p => p.Key + "|" + p.NotKey).ToDictionary(g => g.Key, g => g.Count()),
                innCampPlaced = fieldState?.Build?.Pieces.Where(p => p.Group == "growth" && p.Go != null).GroupBy(p => p.Key + "|" + p.NotKey).ToDictionary(g => g.Key, g => g.Count()),
                innVendor = keeper == null ? null : new { id = keeper.id, keyId = keeper.key, present = keeper.Present, stock = keeper.stock?.Count ?? 0 },
            };
            // Returning true tells the dispatcher that the command was handled.
            return true;
        }
    }
}
