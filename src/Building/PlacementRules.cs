using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.Building
{
    // The rules that can keep a piece from being placed, in one place, so the
    // ghost and the placement itself can never disagree. A rule is a method
    // that can say no and say why.
    [HarmonyPatch]
    public static class PlacementRules
    {
        // What is being placed, and where.
        public sealed class Query
        {
            public Player Player;
            public Piece Piece;
            public GameObject Ghost;
            public Vector3 At;
        }

        /// <summary>
        /// Returns null to allow the placement, or the message to show the player.
        /// </summary>
        public delegate string Rule(Query q);

        private sealed class Entry
        {
            public string Name;
            public bool GmExempt;
            public Rule Check;
        }

        /// <summary>
        /// The no-cost cheat or the GM bypass lets GmExempt rules be skipped.
        /// </summary>
        private static bool IsGm(Player p) => p.NoCostCheat() || Server.GmBypass.Local;

        // The rules, in the order that wins when two of them object. Each returns
        // null or the words to say.
        private static readonly Entry[] Rules =
        {
            new Entry { Name = "in a fight", GmExempt = true, Check = CombatBuildGuard.PlacementRefusal },
            new Entry { Name = "seat at an entrance", GmExempt = true, Check = SeatClipGuard.PlacementRefusal },
            new Entry { Name = "camp no-build area and roads", GmExempt = true, Check = Territory.CampNoBuild.PlacementRefusal },
            new Entry { Name = "basement", Check = Basements.PlacementRefusal },
            new Entry { Name = "climbing course", GmExempt = true, Check = Puzzles.PuzzleBuilder.PlacementRefusal },
            new Entry { Name = "portal mini ward", Check = Territory.PortalWard.PlacementRefusal },
            new Entry { Name = "ward overlap", Check = Territory.WardZoneClient.PlacementRefusal },
            new Entry { Name = "guild piece", Check = Guilds.GuildHalls.PlacementRefusal },
            new Entry { Name = "ward in a PvP zone", Check = Pvp.PvpPatches.PlacementRefusal },
            new Entry { Name = "ward and portal limit", Check = Territory.TerritoryClient.PlacementRefusal },
        };

        /// <summary>
        /// Rules run in table order and the first objection wins. rule gets that entry's name, or
        /// stays null when nothing objects.
        /// </summary>
        public static string Refusal(Query q, out string rule)
        {
            rule = null;
            var gm = IsGm(q.Player);
            foreach (var r in Rules)
            {
                // For a GM, exempt rules are not evaluated at all.
                if (r.GmExempt && gm) continue;
                var why = r.Check(q);
                if (why != null) { rule = r.Name; return why; }
            }
            return null;
        }

        private static readonly FieldInfo GhostField = AccessTools.Field(typeof(Player), "m_placementGhost");

        // Prefix, and first: taking the permission away afterwards would have to
        // know what the engine is about to do with it, and would quietly not fire
        // when a plugin ran first and changed the answer.
        [HarmonyPatch(typeof(Player), "TryPlacePiece")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool Player_TryPlacePiece(Player __instance, Piece piece, ref bool __result)
        {
            // Other players' placement is left to the engine.
            if (__instance != Player.m_localPlayer) return true;
            var ghost = GhostField.GetValue(__instance) as GameObject;
            var q = new Query
            {
                Player = __instance,
                Piece = piece,
                Ghost = ghost,
                At = ghost != null ? ghost.transform.position : __instance.transform.position,
            };
            var why = Refusal(q, out _);
            if (why == null) return true;
            // Returning false skips the engine's TryPlacePiece, and __result reports that nothing
            // was placed.
            __instance.Message(MessageHud.MessageType.Center, why);
            __result = false;
            return false;
        }

        /// <summary>
        /// What stands in the way and why.
        /// </summary>
        public static object Describe(Player p)
        {
            var ghost = p != null ? GhostField.GetValue(p) as GameObject : null;
            var q = new Query
            {
                Player = p,
                Piece = p != null ? p.GetSelectedPiece() : null,
                Ghost = ghost,
                At = ghost != null ? ghost.transform.position : p != null ? p.transform.position : Vector3.zero,
            };
            var rules = new List<object>();
            foreach (var r in Rules) rules.Add(new { r.Name, r.GmExempt });
            string rule = null;
            var why = p != null ? Refusal(q, out rule) : null;
            return new { rules, refusing = why, rule };
        }
    }
}
