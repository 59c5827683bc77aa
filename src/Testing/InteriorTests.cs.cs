/*
 * Holds two cases about the spawn and the city interior. VilaNoSpawn waits for tier 1 to stop
 * being founded. It then scans every ZNetView for objects tagged as tier 1 and for merchants with
 * no city tag near the StartTemple icon, and it can also check that building is allowed beside the
 * stones. OficinaVazia waits for CityInterior to report a workshop version of at least 3 and gets
 * the room. It then checks for a floor collider and counts residents, portals, door walls, mod
 * pieces and creatures within 30 m of the room centre.
 */
using System.Collections;
using UnityEngine;
using ValheimMMO.Cities;
using ValheimMMO.Config;

namespace ValheimMMO.Testing
{
    /// <summary>
    /// The spawn and the city interior. Tier 1 is not founded as a city, and no mod object
    /// or loose merchant is left at the start stones. The workshop room built by
    /// <see cref="CityInterior"/> is present, has a floor and is closed. No resident,
    /// portal or creature is inside it.
    /// </summary>
    internal static class InteriorTests
    {
        private const string G = "interior";

        internal static void Registrar()
        {
            MmoTest.Registrar(G, "tier 1 sem nada do mod no spawn", VilaNoSpawn);
            MmoTest.Registrar(G, "oficina do molde vazia e fechada", OficinaVazia);
        }

        private static IEnumerator VilaNoSpawn()
        {
            if (!ModConfig.CitiesEnabled.Value)
            {
                MmoTest.Ok(false, "'21 - Cidades / Enabled' precisa estar ligado para este caso");
                yield break;
            }
            // The explicit Ok after the wait records pass or fail for the same condition,
            // whichever way the 90 s wait ended.
            yield return MmoTest.EsperaAte(() => !ValheimMMO.Cities.CitySystem.IsFounded(1), 90f,
                "o tier 1 deixar de ser cidade");
            MmoTest.Ok(!ValheimMMO.Cities.CitySystem.IsFounded(1), "o tier 1 nao esta fundado como cidade");
            yield return MmoTest.Espera(3f);

            // The first lookup only tests that the StartTemple icon exists. The second call reads
            // its position into sp.
            bool temPedras = ZoneSystem.instance != null && ZoneSystem.instance.GetLocationIcon("StartTemple", out _);
            MmoTest.Ok(temPedras, "as pedras iniciais existem neste mundo");
            if (!temPedras) yield break;
            ZoneSystem.instance.GetLocationIcon("StartTemple", out Vector3 sp);

            int temSpawn = 0, avulsos = 0;
            foreach (ZNetView znv in Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                if (znv == null || !znv.IsValid()) continue;
                var p = znv.GetZDO();
                // Any object whose ZDO has mmo_city equal to 1 counts as a tier-1 leftover and is
                // named in a note.
                if (p.GetInt("mmo_city", 0) == 1)
                {
                    temSpawn++;
                    MmoTest.Nota($"resto do tier 1: '{znv.gameObject.name}' em {znv.transform.position:F1}");
                }
                // A merchant counts as loose when its city tag is 0 or absent, since 0 is the
                // default, and it stands within 60 m of the stones. Merchants tagged with any city
                // are not counted.
                if (p.GetBool("mmo_merchant", false) && p.GetInt("mmo_city", 0) == 0 &&
                    Vector3.Distance(znv.transform.position, sp) < 60f)
                {
                    avulsos++;
                    MmoTest.Nota($"mercador avulso do spawn em {znv.transform.position:F1}");
                }
            }
            MmoTest.Igual(0, temSpawn, "objeto do mod marcado como tier 1");
            MmoTest.Igual(0, avulsos, "mercador avulso do spawn");

            // This check runs only with CityBuildAtSpawn on. A point 3 m along world x from the
            // stones must lie outside every no-build location.
            if (ModConfig.CityBuildAtSpawn.Value)
                MmoTest.Ok(!Location.IsInsideNoBuildLocation(sp + new Vector3(3f, 0, 0)),
                    "da para construir ao lado das pedras iniciais");
        }

        private static IEnumerator OficinaVazia()
        {
            if (!ModConfig.CityInteriorEnabled.Value)
            {
                MmoTest.Ok(false, "'21 - Cidades / InteriorHub' precisa estar ligado para este caso");
                yield break;
            }
            MmoTest.Ok(DungeonDB.instance != null, "banco de salas (DungeonDB) carregado");
            // The workshop counts as built once the world version reaches 3; lower versions keep
            // the wait going until its 90 s limit.
            yield return MmoTest.EsperaAte(() => CityInterior.VersaoNoMundo() >= 3, 90f, "a oficina ser construida");
            yield return MmoTest.Espera(3f);

            MmoTest.Ok(CityInterior.SalaAtual(out Room sala), "a sala da oficina esta instanciada");
            if (sala == null) yield break;
            MmoTest.Nota($"sala '{sala.gameObject.name}' {sala.m_size.x}x{sala.m_size.y}x{sala.m_size.z} em {sala.transform.position:F1}");
            // The probe height is the room centre y plus half the room height, minus 0.5. For
            // example, a centre y of 5000 and an m_size.y of 10 give 5004.5.
            float pisoY = sala.transform.position.y + sala.m_size.y * 0.5f - 0.5f;
            MmoTest.Ok(CityInterior.Piso(sala.transform.position, pisoY, out float topo),
                "ha piso com colisor no centro da sala (a malha chegou, nao so o ZDO)");
            // The floor height is noted only when it is positive.
            if (topo > 0)
                MmoTest.Nota($"piso em y={topo:0.00}");

            int gente = 0, portais = 0, porta = 0, pecas = 0;
            foreach (ZNetView znv in Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                if (znv == null || !znv.IsValid() || Vector3.Distance(znv.transform.position, sala.transform.position) > 30f) continue;
                ZDO p = znv.GetZDO();
                // The else-if chain puts each object in exactly one bucket, in the order Trader,
                // portal flag, stone_wall_4x2 name, then other mod piece. So a Trader that also
                // has the portal flag counts only as a resident.
                if (znv.gameObject.GetComponent<Trader>() != null) gente++;
                else if (p.GetBool("mmo_city_portal", false)) portais++;
                else if (znv.gameObject.name.StartsWith("stone_wall_4x2")) porta++;
                else if (p.GetBool("mmo_city_piece", false)) pecas++;
            }
            MmoTest.Nota($"dentro da sala: {gente} morador(es), {portais} portal(is), " +
                         $"{porta} peca(s) de parede da porta, {pecas} outra(s) peca(s) do mod");
            MmoTest.Igual(0, gente, "morador dentro da oficina");
            MmoTest.Igual(0, portais, "portal dentro da oficina");
            // At least one stone_wall_4x2 within 30 m of the room centre is taken as proof that
            // the door is closed.
            MmoTest.Ok(porta >= 1, "a porta da sala esta fechada (senao da para cair 5000 m)");

            int criaturas = 0;
            foreach (Character c in Object.FindObjectsByType<Character>(FindObjectsSortMode.None))
            {
                // Every non-player Character within 30 m of the room centre counts, whether or not
                // this mod spawned it.
                if (c == null || c is Player || Vector3.Distance(c.transform.position, sala.transform.position) > 30f) continue;
                criaturas++;
                MmoTest.Nota($"criatura dentro da oficina: '{c.gameObject.name}'");
            }
            MmoTest.Igual(0, criaturas, "criatura dentro da oficina");
        }
    }
}
