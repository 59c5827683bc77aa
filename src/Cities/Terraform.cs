/*
 * Flattens, smooths and paves the ground around a point for a city. It builds one TerrainOp
 * setting and applies it to every loaded heightmap the operation's radius reaches, claiming each
 * terrain's ownership first.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimMMO.Cities
{
    // Aplana, suaviza e pavimenta o terreno num raio em volta de um centro, em todos os
    // heightmaps carregados da área.
    internal static class Terraform
    {
        public static void Level(Vector3 center, float radius)
        {
            // Stores the radius as passed, before clamping, so CitySystem keeps the requested
            // value.
            CitySystem.LevelCenter = center;
            CitySystem.LevelRadius = radius;
            // Clamped to 2–40 m. A request of 50 levels 40 m and smooths out to 44 m.
            radius = Mathf.Clamp(radius, 2f, 40f);

            TerrainOp.Settings settings = new TerrainOp.Settings
            {
                m_level = true,
                m_levelRadius = radius,
                m_levelOffset = 0f,
                m_square = false,
                m_raise = false,
                m_smooth = true,
                m_smoothRadius = radius + 4f,
                m_smoothPower = 3f,
                m_paintCleared = true,
                m_paintType = TerrainModifier.PaintType.Paved,
                m_paintRadius = radius,
                m_paintHeightCheck = false,
            };

            List<Heightmap> all = new List<Heightmap>();
            // Gathers every loaded heightmap within the settings' radius. Tiles not loaded are not
            // changed.
            Heightmap.FindHeightmap(center, settings.GetRadius(), all);

            int applied = 0;
            foreach (Heightmap hm in all)
            {
                if (hm == null) continue;
                TerrainComp comp = hm.GetAndCreateTerrainCompiler();
                if (comp == null || comp.m_nview == null || !comp.m_nview.IsValid()) continue;

                // Toma a posse do terreno antes de alterá-lo.
                if (!comp.m_nview.IsOwner()) comp.m_nview.ClaimOwnership();
                // Each heightmap gets the same world-space operation centred on center, so the
                // edits line up across tile borders.
                comp.DoOperation(center, Vector3.zero, settings);
                applied++;
            }

            Plugin.Log.LogInfo($"[Cidade] Terraplanagem em {center} (raio {radius:0}) aplicada em {applied} heightmap(s).");
        }
    }
}
