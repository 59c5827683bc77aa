/*
 * Harmony prefixes on Heightmap.IsCultivated and Heightmap.GetCultivationMask answer from the
 * terrain component's paint mask instead of the game's own lookup. Both go through
 * RecordedCultivation, which reads three private TerrainComp fields via cached field refs and
 * returns the green channel at the vertex under the probe. When the vertex is not marked modified,
 * or any lookup step yields nothing, it returns null and the prefix lets the original method run.
 */
using HarmonyLib;

namespace ValheimMMO.World;

/// <summary>Answers terrain cultivation queries from the paint mask recorded in the terrain component.</summary>
[HarmonyPatch]
public static class CultivatedGround
{
    private static readonly AccessTools.FieldRef<TerrainComp, bool[]> ModifiedPaint =
        AccessTools.FieldRefAccess<TerrainComp, bool[]>("m_modifiedPaint");
    private static readonly AccessTools.FieldRef<TerrainComp, UnityEngine.Color[]> PaintMask =
        AccessTools.FieldRefAccess<TerrainComp, UnityEngine.Color[]>("m_paintMask");
    private static readonly AccessTools.FieldRef<TerrainComp, int> CompWidth =
        AccessTools.FieldRefAccess<TerrainComp, int>("m_width");

    /// <summary>
    /// The recorded paint mask value at the vertex under worldPos, or null when none is recorded.
    /// </summary>
    public static float? RecordedCultivation(Heightmap hm, UnityEngine.Vector3 worldPos)
    {
        if (hm == null)
            return null;
        var comp = TerrainComp.FindTerrainCompiler(hm.transform.position);
        if (comp == null)
            return null;
        var modified = ModifiedPaint(comp);
        var paint = PaintMask(comp);
        if (modified == null || paint == null)
            return null;
        hm.WorldToVertexMask(worldPos, out int ix, out int iy);
        // The mask has one more vertex than cells per side: with m_width 64, side is 65 and valid
        // indices run 0 to 4224.
        int side = CompWidth(comp) + 1;
        if (ix < 0 || iy < 0 || ix >= side || iy >= side)
            return null;
        int i = iy * side + ix;
        // Length checks cover arrays shorter than side*side.
        if (i >= modified.Length || i >= paint.Length || !modified[i])
            return null;
        return paint[i].g;
    }

    /// <summary>Heightmap::IsCultivated: the vertex under the probe.</summary>
    [HarmonyPatch(typeof(Heightmap), nameof(Heightmap.IsCultivated))]
    [HarmonyPrefix]
    private static bool Heightmap_IsCultivated(Heightmap __instance,
        UnityEngine.Vector3 worldPos, ref bool __result)
    {
        var recorded = RecordedCultivation(__instance, worldPos);
        if (recorded == null)
            return true;
        // Strictly greater, so 0.6 counts as cultivated but exactly 0.5 does not.
        __result = recorded.Value > 0.5f;
        return false;
    }

    /// <summary>Heightmap::GetCultivationMask: the recorded mask value at the vertex.</summary>
    [HarmonyPatch(typeof(Heightmap), nameof(Heightmap.GetCultivationMask))]
    [HarmonyPrefix]
    private static bool Heightmap_GetCultivationMask(Heightmap __instance,
        UnityEngine.Vector3 worldPos, ref float __result)
    {
        var recorded = RecordedCultivation(__instance, worldPos);
        if (recorded == null)
            return true;
        // Returning false skips the original, so the recorded value is the result as-is.
        __result = recorded.Value;
        return false;
    }
}
