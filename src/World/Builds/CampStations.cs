using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Core;

namespace ValheimMMO.World.Builds
{
    /// <summary>
    /// A crafting bench (or forge) that a town or outpost built rather than the player. Put a
    /// <see cref="CampStation"/> marker on the hosting object and the game accepts the bench:
    /// always usable, no extensions, no area marker, and at least the level the plan gives it.
    /// </summary>
    [HarmonyPatch]
    public static class CampStations
    {
        /// <summary>The station prefabs a plan may place as camp stations.</summary>
        public static readonly HashSet<string> Prefabs = new HashSet<string>
        {
            "piece_workbench", "forge", "blackforge", "piece_magetable"
        };
        /// <summary>
        /// Mark falls back to this level when none is given. Parse yields 0 for a spec with no
        /// ":level" or with a level that is not a number.
        /// </summary>
        public const int DefaultLevel = 4;

        /// <summary>The CraftingStation methods patched for marked stations.</summary>
        public static readonly string[] PatchedMethods =
        {
            "GetExtensions", "GetStationBuildRange", "TriggerExtensionEffects",
            "ShowAreaMarker", "CheckUsable", "GetLevel"
        };

        public class CampStation : MonoBehaviour
        {
            /// <summary>The station level crafting here is rated at.</summary>
            public int Level;
        }

        public static bool IsStation(string prefab) => prefab != null && Prefabs.Contains(prefab);

        /// <summary>
        /// A plan names a station as "piece_workbench:4": the prefab, then its rated level. A
        /// trailing "@key" gives the station a stable identity.
        /// </summary>
        public static void Parse(string spec, out string prefab, out int level, out string key)
        {
            // Example: "forge:3@east" gives key "east", prefab "forge" and level 3. A null spec
            // gives prefab "" and level 0.
            level = 0;
            key = null;
            prefab = spec ?? "";
            // The "@key" part is cut off first, so a colon inside the key never reaches the level
            // parse.
            int at = prefab.IndexOf('@');
            if (at >= 0)
            {
                key = prefab.Substring(at + 1);
                prefab = prefab.Substring(0, at);
            }
            int colon = prefab.IndexOf(':');
            if (colon >= 0)
            {
                // When TryParse fails, it leaves level at 0, which Mark turns into DefaultLevel.
                int.TryParse(prefab.Substring(colon + 1), out level);
                prefab = prefab.Substring(0, colon);
            }
        }

        public static void Mark(GameObject go, int level)
        {
            // An existing marker is reused, so marking the same object twice only updates its
            // level.
            if (go == null) return;
            (go.GetComponent<CampStation>() ?? go.AddComponent<CampStation>()).Level = level > 0 ? level : DefaultLevel;
        }

        /// <summary>Whether the crafting UI should run the engine's camp rules for this station.</summary>
        public static bool IsCampStation(Component c) => c != null && c.GetComponentInParent<CampStation>() != null;

        [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.CheckUsable)), HarmonyPostfix]
        static void CraftingStation_CheckUsable(CraftingStation __instance, ref bool __result)
        {
            // This only turns a refusal into acceptance. The marker must be on the station's own
            // object, unlike IsCampStation, which also searches parents.
            if (!__result && __instance != null && __instance.GetComponent<CampStation>() != null)
                __result = true;
        }

        [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.GetExtensions)), HarmonyPrefix]
        static bool CraftingStation_GetExtensions(CraftingStation __instance, ref List<StationExtension> __result)
        {
            // Returning false skips the game's method, so a marked bench always reports no
            // extensions.
            if (__instance.GetComponent<CampStation>() == null) return true;
            __result = new List<StationExtension>();
            return false;
        }

        [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.GetStationBuildRange)), HarmonyPrefix]
        static bool CraftingStation_GetStationBuildRange(CraftingStation __instance, ref float __result)
        {
            if (__instance.GetComponent<CampStation>() == null) return true;
            // A marked bench answers with its bare m_rangeBuild without running the game's method.
            __result = __instance.m_rangeBuild;
            return false;
        }

        [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.TriggerExtensionEffects)), HarmonyPrefix]
        static bool CraftingStation_TriggerExtensionEffects(CraftingStation __instance) =>
            __instance.GetComponent<CampStation>() == null;

        [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.ShowAreaMarker)), HarmonyPrefix]
        static bool CraftingStation_ShowAreaMarker(CraftingStation __instance) =>
            __instance.GetComponent<CampStation>() == null;

        [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.GetLevel)), HarmonyPostfix]
        static void CraftingStation_GetLevel(CraftingStation __instance, ref int __result)
        {
            var camp = __instance != null ? __instance.GetComponent<CampStation>() : null;
            // This only raises the level and never lowers it. For example, a game level of 2 with
            // a marker of 4 gives 4, and a game level of 5 stays 5.
            if (camp != null && __result < camp.Level) __result = camp.Level;
        }

        /// <summary>
        /// The crafting UI reads the station's ZDO and its cheated flag. Both reads go through
        /// null-safe helpers so a station without a network object does not break crafting; if the
        /// game's code no longer has the two expected calls, say so in the log.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting)), HarmonyTranspiler]
        static IEnumerable<CodeInstruction> InventoryGui_DoCrafting_Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var getZdo = AccessTools.Method(typeof(ZNetView), nameof(ZNetView.GetZDO));
            var safeZdo = AccessTools.Method(typeof(CampStations), nameof(SafeZdo));
            var safeCheated = AccessTools.Method(typeof(CampStations), nameof(SafeCheated));
            int replaced = 0;
            foreach (var instruction in instructions)
            {
                // The ZNetView is already on the stack, so the static helper takes it as its
                // argument. Labels and blocks move over so jumps and exception blocks still land
                // on this instruction.
                if (instruction.Calls(getZdo))
                {
                    replaced++;
                    yield return new CodeInstruction(OpCodes.Call, safeZdo)
                        { labels = instruction.labels, blocks = instruction.blocks };
                    continue;
                }
                // IsCheated is matched by name and signature: static, with a single ZDO parameter.
                if (instruction.operand is MethodInfo m && m.Name == "IsCheated" && m.IsStatic
                    && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(ZDO))
                {
                    replaced++;
                    yield return new CodeInstruction(OpCodes.Call, safeCheated)
                        { labels = instruction.labels, blocks = instruction.blocks };
                    continue;
                }
                yield return instruction;
            }
            // Exactly two replacements are expected. With any other count the rewritten code is
            // still returned, and the log says so.
            if (replaced != 2) Plugin.Log.LogError($"CampStations: DoCrafting changed in this game version ({replaced} of 2 ZNetView calls found); crafting at town benches may fail");
        }

        public static ZDO SafeZdo(ZNetView view) => view != null ? view.GetZDO() : null;
        /// <summary>
        /// A missing ZDO counts as not cheated. Only the value 2 counts as cheated.
        /// </summary>
        public static bool SafeCheated(ZDO zdo) => zdo != null && zdo.GetInt(ZDOVars.s_cheated, 0) == 2;

        /// <summary>Whether a station's piece still has support (pieces without wear always do).</summary>
        public static bool IsSupported(CraftingStation s)
        {
            var wear = s != null ? s.GetComponent<WearNTear>() : null;
            return s != null && (wear == null || wear.m_support > 0f);
        }

        /// <summary>Where the game checks a station's roof: its roof check point, else the station.</summary>
        static Vector3 RoofPoint(CraftingStation s) => (s.m_roofCheckPoint != null ? s.m_roofCheckPoint : s.transform).position;

        /// <summary>Whether there is a roof over the station.</summary>
        public static bool HasRoofOver(CraftingStation s) => s != null && Cover.IsUnderRoof(RoofPoint(s));

        /// <summary>Whether something solid stands within 2 m behind the station.</summary>
        public static bool HasShelterBehind(CraftingStation s) =>
            s != null && Physics.Raycast(RoofPoint(s), -s.transform.forward, 2f, ~0, QueryTriggerInteraction.Ignore);

        /// <summary>The game's stations within radius meters of a point.</summary>
        public static List<CraftingStation> Near(Vector3 at, float radius)
        {
            var stations = new List<CraftingStation>();
            // This is read by reflection. If the field is missing or has another type, the result
            // is an empty list.
            var all = AccessTools.Field(typeof(CraftingStation), "m_allStations")?.GetValue(null) as List<CraftingStation>;
            if (all == null) return stations;
            foreach (var s in all)
                if (s != null && Vector3.Distance(s.transform.position, at) <= radius) stations.Add(s);
            return stations;
        }
    }
}
