/*
 * Test routines that inspect the cities in the running world, registered with MmoTest by
 * Registrar. PreparaVila moves the local player to an outdoor city, founding it beside its altar
 * first if needed, and reports the centre through a callback. MedidaDeTodasAsCidades checks the
 * fence ring of every founded outdoor city. FundaEMedeTodasAsCidades founds missing cities on the
 * host and then runs that check. AnelDeTodosOsTiers builds and checks a temporary ring for each
 * tier. Each routine is a coroutine that must wait for teleports, terrain and instanced pieces
 * before it reads the world.
 */
using System.Collections;
using UnityEngine;
using ValheimMMO.Cities;

namespace ValheimMMO.Testing
{
    /// <summary>
    /// Medição das cidades: mede o anel do cercado da cidade FUNDADA de cada tier (peças flutuando,
    /// enterradas ou tortas em relação à tangente do cercado) e compara a contagem com a esperada.
    /// Se a cidade ainda não existe no mundo, funda pela via normal (Found junto ao altar dela) e
    /// mede depois.
    /// </summary>
    internal static class VilaTests
    {
        private const string G = "vila";

        /// <summary>
        /// Adds three tests to MmoTest. The found-and-measure test is filed under the "tour" group
        /// rather than G, so it is not run together with the two measuring tests.
        /// </summary>
        internal static void Registrar()
        {
            MmoTest.Registrar(G, "medida de todas as cidades", MedidaDeTodasAsCidades);
            MmoTest.Registrar("tour", "funda e mede as oito cidades", FundaEMedeTodasAsCidades);
            MmoTest.Registrar(G, "anel de todos os oito tiers", AnelDeTodosOsTiers);
        }

        /// <summary>
        /// Read again on every access, so the wait predicates always see the current local player.
        /// That is why the coroutines test it for null again after each wait.
        /// </summary>
        private static Player Eu => Player.m_localPlayer;

        /// <summary>
        /// Coroutine `out` não existe em C#: devolve a posição do centro pelo Action.
        /// Se a cidade do tier já está fundada, só viaja até ela; senão funda junto ao altar.
        /// Antes de cada viagem espera o cooldown de teleporte do jogador liberar.
        /// </summary>
        internal static IEnumerator PreparaVila(System.Action<Vector3?> devolve)
        {
            // Sends null first, so a caller that stops at any of the early yield breaks below
            // still has null, meaning no city is ready. The real centre is sent only at the very
            // end.
            devolve(null);
            if (Eu == null) { MmoTest.Ok(false, "sem jogador local"); yield break; }

            // Prefiro um tier fundado que mora ao ar livre; sem nenhum, o tier 1
            // (ou o 2, quando a cidade do tier 1 e de interior).
            int tierAlvo = 0;
            // Takes the first founded tier, in Defs order, whose centre is at or below y 2000.
            // Centres above that height are treated as interior cities everywhere in this class.
            foreach (CityDef def in CitySystem.Defs)
            {
                if (CitySystem.FoundedPos(def.Tier, out Vector3 fp) && fp.y <= 2000f) { tierAlvo = def.Tier; break; }
            }
            if (tierAlvo == 0)
            {
                // No founded outdoor city exists, so tier 1 is the target. When
                // CityInterior.Habilitado is set, tier 2 is used instead.
                tierAlvo = CityInterior.Habilitado ? 2 : 1;
            }
            MmoTest.Nota($"medindo a cidade do tier {tierAlvo} (a do tier 1 e de interior quando InteriorHub esta ligado)");
            if (!CitySystem.FoundedPos(tierAlvo, out Vector3 centro))
            {
                CityDef def = CitySystem.ByTier(tierAlvo);
                if (def == null)
                {
                    MmoTest.Ok(false, $"nao existe definicao de cidade tier {tierAlvo}");
                    yield break;
                }
                // Resolves the tier's altar position, using the player's position as the
                // reference, and returns the altar name in anc for the messages. A null result
                // means this world has no such altar, and the test fails.
                Vector3? altar = CitySystem.AnchorPositionFor(tierAlvo, ((Component)Eu).transform.position, out string anc);
                if (altar == null)
                {
                    MmoTest.Ok(false, $"altar '{anc}' do tier {tierAlvo} nao existe neste mundo");
                    yield break;
                }
                // Each teleport waits up to 40 s until the player is not teleporting and
                // m_teleportCooldown is at least 2. The same guard appears before every TeleportTo
                // in this class.
                yield return MmoTest.EsperaAte(() => Eu != null && !Eu.IsTeleporting() && Eu.m_teleportCooldown >= 2f,
                    40f, $"poder viajar ao altar do tier {tierAlvo}");
                // Lands 2 m above the altar. Arrival is accepted within 60 m, which leaves room
                // for wherever the teleport places the player.
                Eu.TeleportTo(altar.Value + new Vector3(0f, 2f, 0f), Quaternion.identity, true);
                yield return MmoTest.EsperaAte(() => Eu != null && !Eu.IsTeleporting()
                        && Vector3.Distance(((Component)Eu).transform.position, altar.Value) < 60f,
                    150f, $"chegar ao altar '{anc}'");
                // Espera o chao em volta do altar carregar antes de fundar.
                yield return MmoTest.EsperaAte(() => AnelComChao(altar.Value, 6), 120f,
                    $"o terreno em volta do altar '{anc}' carregar");
                // The return value is ignored here, and a non-empty err is only logged. Whether
                // founding worked is decided by the FoundedPos check below, after a 3 s pause.
                CitySystem.Found(def, altar.Value, Eu, out string err);
                if (!string.IsNullOrEmpty(err)) MmoTest.Nota($"fundacao: {err}");
                yield return MmoTest.Espera(3f);
            }
            if (!CitySystem.FoundedPos(tierAlvo, out centro))
            {
                MmoTest.Ok(false, $"cidade do tier {tierAlvo} nao foi fundada");
                yield break;
            }
            // From here on, both paths (already founded or just founded) share the same trip to
            // the city centre. Arrival there must be within 30 m.
            yield return MmoTest.EsperaAte(() => Eu != null && !Eu.IsTeleporting() && Eu.m_teleportCooldown >= 2f,
                40f, "poder teleportar ao centro da vila");
            Eu.TeleportTo(centro + new Vector3(0f, 1f, 0f), Quaternion.identity, true);
            yield return MmoTest.EsperaAte(() => Eu != null && !Eu.IsTeleporting()
                    && Vector3.Distance(((Component)Eu).transform.position, centro) < 30f,
                150f, "chegar ao centro da vila");
            Vector3 alvo = centro;
            // Waits up to 90 s for at least 10 city pieces within 30 m. If the wait times out, the
            // test still goes on, and it fails only when the count below is zero.
            yield return MmoTest.EsperaAte(() => ContaPecasPerto(alvo, 30f) >= 10,
                90f, "as pecas da vila instanciarem em volta do centro");

            int pecas = ContaPecasPerto(centro, 30f);
            MmoTest.Nota($"vila carregada: centro em {centro:F1}, {pecas} peca(s) do mod num raio de 30 m");
            if (pecas == 0)
            {
                MmoTest.Ok(false, "nenhuma peca de cidade em volta do centro depois de esperar");
                yield break;
            }
            devolve(centro);
        }

        // ==================== helpers de leitura do mundo ====================

        /// <summary>
        /// Quantas PEÇAS DE CIDADE (ZDO marcado 'mmo_city_piece') existem perto de um ponto.
        /// </summary>
        internal static int ContaPecasPerto(Vector3 centro, float raio)
        {
            // Scans every loaded ZNetView, so only pieces in loaded zones are counted. Distance is
            // full 3D here, while the measuring loops use CityBuilder.PlanoDist.
            int n = 0;
            foreach (ZNetView nv in Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                if (nv == null || !nv.IsValid()) continue;
                ZDO z = nv.GetZDO();
                if (z == null || !z.GetBool("mmo_city_piece", false)) continue;
                if (Vector3.Distance(((Component)nv).transform.position, centro) <= raio) n++;
            }
            return n;
        }

        /// <summary>
        /// Cuts the name at the first "(Clone)" to give the prefab name, so "piece(Clone)" becomes
        /// "piece". A name without that marker is returned as it is.
        /// </summary>
        private static string NomePrefab(GameObject go)
        {
            string n = go.name;
            int i = n.IndexOf("(Clone)");
            return i < 0 ? n : n.Substring(0, i);
        }

        /// <summary>Caixa envolvente REAL da peça: só colliders não-trigger, incluindo as filhas;
        /// sem nenhum, cai para os renderers ligados.</summary>
        private static bool CaixaReal(GameObject go, out Bounds b)
        {
            b = default;
            bool tem = false;
            foreach (Collider c in go.GetComponentsInChildren<Collider>())
            {
                if (c == null || c.isTrigger) continue;
                if (!tem) { b = c.bounds; tem = true; } else b.Encapsulate(c.bounds);
            }
            if (tem) return true;
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
            {
                if (r == null || !r.enabled) continue;
                if (!tem) { b = r.bounds; tem = true; } else b.Encapsulate(r.bounds);
            }
            return tem;
        }

        /// <summary>
        /// Gets the prefab's box in its own local axes through CityBuilder.CaixaLocalDoPrefab.
        /// Because the axes are local, comparing size.x with size.z shows whether the long side
        /// runs along the piece's right or its forward axis. Returns false if ZNetScene is not
        /// ready, the prefab is unknown, or no box is found.
        /// </summary>
        private static bool TamanhoReal(string prefabName, out Vector3 tamanho)
        {
            tamanho = Vector3.zero;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            if (prefab == null) return false;
            if (!CityBuilder.CaixaLocalDoPrefab(prefab, out Bounds lb)) return false;
            tamanho = lb.size;
            return true;
        }

        /// <summary>Os anéis de dois RAIOS em volta do altar têm chão legível em pelo menos
        /// 'pontosMinimos' pontos.</summary>
        private static bool AnelComChao(Vector3 altar, int pontosMinimos)
        {
            // Probes 8 directions, 45 degrees apart, at radii 40 m and 70 m, which gives 16
            // points. Each point whose ground height ZoneSystem can read counts once, and the
            // callers ask for at least 6.
            if (ZoneSystem.instance == null) return false;
            int ok = 0;
            for (int i = 0; i < 8; i++)
            {
                float a = i * Mathf.PI * 2f / 8f;
                foreach (float raio in new float[] { 40f, 70f })
                {
                    Vector3 p = altar + new Vector3(Mathf.Cos(a) * raio, 0f, Mathf.Sin(a) * raio);
                    if (ZoneSystem.instance.GetGroundHeight(p, out float h)) ok++;
                }
            }
            return ok >= pontosMinimos;
        }

        /// <summary>Ângulo em graus do vetor centro->ponto no plano (0 = +z, 90 = +x).</summary>
        private static float AnguloDe(Vector3 centro, Vector3 p)
        {
            Vector3 v = p - centro;
            float a = Mathf.Atan2(v.x, v.z) * Mathf.Rad2Deg;
            return a < 0f ? a + 360f : a;
        }

        // ==================== a medição ====================

        /// <summary>
        /// Percorre as cidades fundadas e mede cada uma sem plantar nada: variação do terreno em
        /// volta do centro e o anel do cercado (flutuando, enterrada, torta em relação à tangente)
        /// contra a contagem esperada. Cidades de interior só são anotadas.
        /// </summary>
        private static IEnumerator MedidaDeTodasAsCidades()
        {
            // Counts the founded cities, both interior and outdoor. The final check needs this
            // count to be above zero.
            int fundadas = 0;
            foreach (CityDef def in CitySystem.Defs)
            {
                if (!CitySystem.FoundedPos(def.Tier, out Vector3 centro))
                {
                    MmoTest.Nota($"[{def.Tier}] {def.Name}: NAO FUNDADA");
                    continue;
                }
                fundadas++;
                // Interior cities are noted and skipped, because none of their pieces sit on the
                // outdoor terrain that this check samples.
                if (centro.y > 2000f)
                {
                    MmoTest.Nota($"[{def.Tier}] {def.Name}: cidade de INTERIOR em {centro:F0} "
                        + "-- medida por 'interior/cidade inicial dentro da sala'");
                    continue;
                }
                yield return MmoTest.EsperaAte(() => Eu != null && !Eu.IsTeleporting() && Eu.m_teleportCooldown >= 2f,
                    30f, $"poder teleportar para o tier {def.Tier}");
                // The player can disappear during the wait.
                if (Eu == null) yield break;
                Eu.TeleportTo(centro + new Vector3(0f, 2f, 0f), Quaternion.identity, true);
                yield return MmoTest.EsperaAte(() => Eu != null && !Eu.IsTeleporting()
                        && Vector3.Distance(((Component)Eu).transform.position, centro) < 30f,
                    120f, $"chegar ao tier {def.Tier}");
                // A fixed 5 s pause after arriving so nearby pieces can instance. Unlike
                // PreparaVila, there is no wait for a minimum piece count.
                yield return MmoTest.Espera(5f);

                float minH = float.MaxValue;
                float maxH = float.MinValue;
                int amostras = 0;
                // A square grid from -14 m to +14 m in steps of 3.5 m on each axis, so 9 by 9
                // gives at most 81 samples. Points whose ground cannot be read are left out of the
                // min, the max and the count.
                for (float dx = -14f; dx <= 14f; dx += 3.5f)
                {
                    for (float dz = -14f; dz <= 14f; dz += 3.5f)
                    {
                        Vector3 ponto = centro + new Vector3(dx, 0f, dz);
                        if (ZoneSystem.instance.GetGroundHeight(ponto, out float h))
                        {
                            minH = Mathf.Min(minH, h);
                            maxH = Mathf.Max(maxH, h);
                            amostras++;
                        }
                    }
                }
                // With no readable sample, minH and maxH are still at their start values, so the
                // text names the case instead of printing them.
                string terreno = amostras == 0
                    ? "terreno nao amostrado"
                    : $"terreno varia {maxH - minH:0.##} m em {amostras} amostras (min {minH:0.#}, max {maxH:0.#})";

                int cercas = 0, flutuando = 0, enterradas = 0, tortas = 0;
                float piorFlut = 0f, piorEnt = 0f, piorTorta = 0f;
                string prefabAnel = "";
                foreach (ZNetView nv in Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
                {
                    if (nv == null || !nv.IsValid()) continue;
                    ZDO z = nv.GetZDO();
                    if (z == null || !z.GetBool("mmo_city_piece", false)) continue;
                    GameObject go = ((Component)nv).gameObject;
                    Vector3 pos = go.transform.position;
                    // Only pieces within 26 m on the ground plane of the centre are measured. The
                    // fence ring is picked out below by prefab name, case-insensitively.
                    if (CityBuilder.PlanoDist(pos, centro) > 26f) continue;
                    string nome = NomePrefab(go);
                    bool ehCerca = nome.IndexOf("fence", System.StringComparison.OrdinalIgnoreCase) >= 0
                        || nome.IndexOf("stake", System.StringComparison.OrdinalIgnoreCase) >= 0
                        || nome.IndexOf("halfwall", System.StringComparison.OrdinalIgnoreCase) >= 0
                        || nome.IndexOf("stone_wall", System.StringComparison.OrdinalIgnoreCase) >= 0;
                    if (!ehCerca) continue;
                    cercas++;
                    // Only the first matching prefab name is reported. A ring made of mixed
                    // prefabs still shows one name.
                    if (prefabAnel.Length == 0) prefabAnel = nome;

                    Bounds caixa = default;
                    bool temCaixa = false;
                    // Merges the world-space bounds of every non-trigger collider on the piece and
                    // its children. A piece without such colliders is skipped for the height check
                    // but still checked for tilt.
                    foreach (Collider c in go.GetComponentsInChildren<Collider>())
                    {
                        if (c == null || c.isTrigger) continue;
                        if (!temCaixa) { caixa = c.bounds; temCaixa = true; } else caixa.Encapsulate(c.bounds);
                    }
                    if (temCaixa && ZoneSystem.instance.GetGroundHeight(pos, out float chao))
                    {
                        // Gap between the bottom of the collider box and the ground under the
                        // piece's pivot. For example, a bottom at 10.4 over ground at 10.0 gives
                        // 0.4, which is above 0.25, so the piece counts as floating. Gaps from
                        // -0.25 to 0.25 count as on the ground.
                        float folga = caixa.min.y - chao;
                        if (folga > 0.25f) { flutuando++; piorFlut = Mathf.Max(piorFlut, folga); }
                        else if (folga < -0.25f) { enterradas++; piorEnt = Mathf.Max(piorEnt, -folga); }
                    }

                    // The tangent is the radial direction from the centre turned 90 degrees in the
                    // horizontal plane, which is how a piece lying along the ring should face.
                    Vector3 radial = new Vector3(pos.x - centro.x, 0f, pos.z - centro.z).normalized;
                    Vector3 tangente = new Vector3(-radial.z, 0f, radial.x);
                    Vector3 eixo = go.transform.right;
                    bool temTam = TamanhoReal(nome, out Vector3 tam);
                    // Uses the right axis by default. It switches to forward only when the prefab
                    // is longer in local z. If the size lookup fails, right is kept and quadrada
                    // stays false.
                    if (temTam && tam.z > tam.x) eixo = go.transform.forward;
                    // Flattens the axis onto the plane and takes the absolute dot product with the
                    // tangent, so the result runs from 0 to 90 degrees and a piece turned 180
                    // degrees is not crooked. An axis 30 degrees off the tangent gives a dot of
                    // 0.866 and acos gives 30 degrees, above the 20 limit. A radial axis gives 90.
                    float desvio = Mathf.Acos(Mathf.Clamp01(Mathf.Abs(Vector3.Dot(new Vector3(eixo.x, 0f, eixo.z).normalized, tangente)))) * Mathf.Rad2Deg;
                    // A footprint whose sides differ by less than 0.4 m has no long axis and is
                    // never judged crooked.
                    bool quadrada = temTam && Mathf.Abs(tam.x - tam.z) < 0.4f;
                    if (desvio > 20f && !quadrada) { tortas++; piorTorta = Mathf.Max(piorTorta, desvio); }
                }

                MmoTest.Nota($"[{def.Tier}] {def.Name}: {terreno}");
                MmoTest.Nota($"       anel '{prefabAnel}': {cercas} peca(s), {flutuando} flutuando "
                    + $"(pior {piorFlut:0.##} m), {enterradas} enterrada(s) (pior {piorEnt:0.##} m), "
                    + $"{tortas} torta(s) (pior {piorTorta:0.#} graus)");
                // Floating and crooked pieces fail the test. Buried pieces are only reported here,
                // unlike in AnelDeTodosOsTiers.
                MmoTest.Ok(flutuando == 0, $"[{def.Tier}] {def.Name}: {flutuando} peca(s) do anel flutuando (pior {piorFlut:0.##} m)");
                MmoTest.Ok(tortas == 0, $"[{def.Tier}] {def.Name}: {tortas} peca(s) do anel torta(s) (pior {piorTorta:0.#} graus)");
                float raioCercado = CityBuilder.RaioDoCercado(def.Tier);
                // A non-positive fence radius for the tier yields 0 expected pieces, and then the
                // count check is skipped.
                int esperado = raioCercado > 0f ? CityBuilder.ContagemEsperada(def.Tier, raioCercado) : 0;
                if (esperado > 0)
                {
                    // Adds one for the gate, and allows a difference of 2. With 24 expected, 21
                    // fences give 22 and pass, while 20 fences give 21 and fail.
                    MmoTest.Ok(Mathf.Abs(cercas + 1 - esperado) <= 2,
                        $"[{def.Tier}] {def.Name}: {cercas} cerca(s) + portao, esperado {esperado} no total");
                }
            }
            MmoTest.Nota($"{fundadas} de {CitySystem.Defs.Length} cidade(s) fundada(s)");
            MmoTest.Ok(fundadas > 0, "existe pelo menos uma cidade fundada para medir");
        }

        /// <summary>
        /// Limits how many cities one run of FundaEMedeTodasAsCidades may found. Reaching the limit
        /// ends the loop with a note.
        /// </summary>
        private const int FundacoesPorRodada = 2;

        /// <summary>
        /// Só no host: funda junto ao altar as cidades que faltam (no máximo duas por rodada, até
        /// três tentativas cada, salvando o mundo depois de cada uma) e fecha com a medição.
        /// </summary>
        private static IEnumerator FundaEMedeTodasAsCidades()
        {
            // Fails straight away on a client. The check is ZNet.instance.IsServer(), and the
            // message says the altar locations are held on the server.
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                MmoTest.Ok(false, "so roda no host: a lista de locations dos altares vive no servidor");
                yield break;
            }
            // Saves the earlier god-mode state so it can be restored after the loop, including
            // when the loop ends early through a break.
            bool deusAntes = Eu != null && Eu.InGodMode();
            if (Eu != null) Eu.SetGodMode(true);

            int fundadasAgora = 0;
            foreach (CityDef def in CitySystem.Defs)
            {
                if (fundadasAgora >= FundacoesPorRodada)
                {
                    MmoTest.Nota($"limite de {FundacoesPorRodada} fundacao(oes) por rodada atingido; rode de novo para continuar");
                    break;
                }
                // Tiers that are already founded are skipped and do not count toward the limit.
                if (CitySystem.FoundedPos(def.Tier, out Vector3 _)) continue;
                if (Eu == null) { MmoTest.Ok(false, "sem jogador local"); break; }

                Vector3? altar = CitySystem.AnchorPositionFor(def.Tier, ((Component)Eu).transform.position, out string anc);
                if (altar == null)
                {
                    MmoTest.Nota($"[{def.Tier}] {def.Name}: altar '{anc}' nao existe neste mundo");
                    continue;
                }
                yield return MmoTest.EsperaAte(() => Eu != null && !Eu.IsTeleporting() && Eu.m_teleportCooldown >= 2f,
                    40f, $"poder viajar ao altar do tier {def.Tier}");
                // The player can be gone after any wait. In that case the loop ends, god mode is
                // restored, and the measurement still runs.
                if (Eu == null) break;
                Eu.TeleportTo(altar.Value + new Vector3(0f, 2f, 0f), Quaternion.identity, true);
                yield return MmoTest.EsperaAte(() => Eu != null && !Eu.IsTeleporting()
                        && Vector3.Distance(((Component)Eu).transform.position, altar.Value) < 60f,
                    150f, $"chegar ao altar '{anc}'");
                if (Eu == null) break;
                yield return MmoTest.EsperaAte(() => AnelComChao(altar.Value, 6), 120f,
                    $"o terreno em volta do altar '{anc}' carregar");

                bool ok = false;
                string erro = "nao tentado";
                // Up to three attempts with 8 s between failures. When all three fail, erro holds
                // the message from the last attempt.
                for (int tentativa = 1; tentativa <= 3 && !ok; tentativa++)
                {
                    ok = CitySystem.Found(def, altar.Value, Eu, out erro);
                    if (!ok) yield return MmoTest.Espera(8f);
                }
                MmoTest.Nota(ok
                    ? $"[{def.Tier}] {def.Name}: fundada junto ao altar '{anc}'"
                    : $"[{def.Tier}] {def.Name}: NAO FUNDOU -- {erro}");
                // The same message is used whether founding worked or not, so on success it shows
                // whatever erro returned.
                MmoTest.Ok(ok, $"[{def.Tier}] {def.Name} pode ser fundada ({erro})");
                if (!ok) continue;

                fundadasAgora++;
                yield return MmoTest.Espera(4f);
                try
                {
                    // Saves the world after each successful founding, 4 s after it. An exception
                    // is caught and noted so the remaining tiers still run.
                    ZNet.instance.Save(true, false, false);
                    MmoTest.Nota($"[{def.Tier}] mundo salvo depois de fundar");
                }
                catch (System.Exception e)
                {
                    MmoTest.Nota($"[{def.Tier}] falha ao salvar: {e.Message}");
                }
                yield return MmoTest.Espera(3f);
            }

            if (Eu != null) Eu.SetGodMode(deusAntes);
            // Ends by running the full measurement of every founded city as a nested coroutine.
            yield return MedidaDeTodasAsCidades();
        }

        /// <summary>
        /// Para cada tier, planta um anel de cercado de teste ao lado da primeira cidade ao ar livre
        /// fundada, mede as peças (contagem, flutuando, enterradas, tortas) e limpa o anel depois.
        /// </summary>
        private static IEnumerator AnelDeTodosOsTiers()
        {
            if (Eu == null) { MmoTest.Ok(false, "sem jogador"); yield break; }

            Vector3 vila = Vector3.zero;
            bool achou = false;
            foreach (CityDef kv in CitySystem.Defs)
            {
                // The first founded outdoor city, by the same y 2000 rule, only gives an anchor
                // point. Test rings are built away from it, not inside it.
                if (CitySystem.FoundedPos(kv.Tier, out Vector3 f) && f.y <= 2000f) { vila = f; achou = true; break; }
            }
            if (!achou)
            {
                MmoTest.Ok(false, "nenhuma cidade ao ar livre fundada para servir de ancora");
                yield break;
            }

            foreach (CityDef def in CitySystem.Defs)
            {
                // Each tier gets its own spot east of the anchor: 220 m plus 70 m per tier. Tier 1
                // is 290 m away, tier 8 is 780 m, and neighbouring tiers are 70 m apart. The
                // height is snapped to the ground when it can be read.
                Vector3 centro = vila + new Vector3(220f + def.Tier * 70f, 0f, 0f);
                if (ZoneSystem.instance.GetGroundHeight(centro, out float alturaCentro)) centro.y = alturaCentro;

                yield return MmoTest.EsperaAte(() => Eu != null && !Eu.IsTeleporting() && Eu.m_teleportCooldown >= 2f,
                    30f, $"poder ir ao ponto de teste do tier {def.Tier}");
                if (Eu == null) yield break;
                // Lands 21 m south of the test centre, which is 6 m outside the 15 m ring. Arrival
                // is accepted within 40 m.
                Eu.TeleportTo(centro + new Vector3(0f, 2f, -21f), Quaternion.identity, true);
                yield return MmoTest.EsperaAte(() => Eu != null && !Eu.IsTeleporting()
                        && Vector3.Distance(((Component)Eu).transform.position, centro) < 40f,
                    120f, $"chegar ao ponto do tier {def.Tier}");
                yield return MmoTest.Espera(3f);
                // Requires all 12 points, 30 degrees apart on the 15 m ring line, to have readable
                // ground, so the ring is never built over terrain that has not loaded.
                yield return MmoTest.EsperaAte(() =>
                {
                    int legiveis = 0;
                    for (int idx = 0; idx < 12; idx++)
                    {
                        float ang = idx * Mathf.PI * 2f / 12f;
                        Vector3 amostra = centro + new Vector3(Mathf.Cos(ang) * 15f, 0f, Mathf.Sin(ang) * 15f);
                        if (ZoneSystem.instance.GetGroundHeight(amostra, out float _)) legiveis++;
                    }
                    return legiveis == 12;
                }, 90f, $"o chao do anel do tier {def.Tier} ficar legivel");

                // Clears fence pieces within 26 m before building and again after measuring.
                // Without this, leftovers from an earlier run would be added to the count.
                CityBuilder.LimpaCerca(centro, 26f);
                yield return MmoTest.Espera(1f);
                CityBuilder.BuildFenceRing(centro, 15f, 90f, def.Tier);
                yield return MmoTest.Espera(2f);

                // quadradas counts pieces whose footprint sides differ by less than 0.4 m. They
                // have no long axis, so they are never checked for tilt.
                int pecas = 0, flutuando = 0, enterradas = 0, tortas = 0, quadradas = 0;
                float piorFlut = 0f, piorEnt = 0f, piorTorta = 0f;
                string prefabAnel = "";
                foreach (ZNetView nv in Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
                {
                    if (nv == null || !nv.IsValid()) continue;
                    ZDO z = nv.GetZDO();
                    if (z == null || !z.GetBool("mmo_city_piece", false)) continue;
                    GameObject go = ((Component)nv).gameObject;
                    // Unlike the check of the founded cities, pieces here are picked by
                    // CitySystem.EhPecaDeCercado instead of by name substrings, and the count has
                    // no gate allowance.
                    if (CityBuilder.PlanoDist(go.transform.position, centro) > 26f || !CitySystem.EhPecaDeCercado(go.name)) continue;
                    pecas++;
                    string nome = NomePrefab(go);
                    if (prefabAnel.Length == 0) prefabAnel = nome;

                    Bounds caixa = default;
                    bool temCaixa = false;
                    foreach (Collider c in go.GetComponentsInChildren<Collider>())
                    {
                        if (c == null || c.isTrigger) continue;
                        if (!temCaixa) { caixa = c.bounds; temCaixa = true; } else caixa.Encapsulate(c.bounds);
                    }
                    Vector3 pos = go.transform.position;
                    if (temCaixa && ZoneSystem.instance.GetGroundHeight(pos, out float chao))
                    {
                        float folga = caixa.min.y - chao;
                        if (folga > 0.25f) { flutuando++; piorFlut = Mathf.Max(piorFlut, folga); }
                        else if (folga < -0.25f) { enterradas++; piorEnt = Mathf.Max(piorEnt, -folga); }
                    }

                    // When the prefab size cannot be read, the piece is counted but not checked
                    // for tilt or squareness.
                    if (TamanhoReal(nome, out Vector3 tam))
                    {
                        float maior = Mathf.Max(tam.x, tam.z);
                        float menor = Mathf.Min(tam.x, tam.z);
                        if (maior - menor < 0.4f)
                        {
                            quadradas++;
                        }
                        else
                        {
                            Vector3 radial = new Vector3(pos.x - centro.x, 0f, pos.z - centro.z).normalized;
                            Vector3 tangente = new Vector3(-radial.z, 0f, radial.x);
                            Vector3 eixo = tam.z > tam.x ? go.transform.forward : go.transform.right;
                            float desvio = Mathf.Acos(Mathf.Clamp01(Mathf.Abs(Vector3.Dot(new Vector3(eixo.x, 0f, eixo.z).normalized, tangente)))) * Mathf.Rad2Deg;
                            if (desvio > 20f) { tortas++; piorTorta = Mathf.Max(piorTorta, desvio); }
                        }
                    }
                }

                // Expected count for a 15 m ring, matching the radius given to BuildFenceRing. It
                // must match exactly.
                int esperado = CityBuilder.ContagemEsperada(def.Tier, 15f);
                MmoTest.Nota($"[{def.Tier}] {def.Name} '{prefabAnel}': {pecas} peca(s) (esperado {esperado}), "
                    + $"{flutuando} flutuando (pior {piorFlut:0.##} m), {enterradas} enterrada(s), "
                    + $"{tortas} torta(s) (pior {piorTorta:0.#} graus), {quadradas} quadrada(s) sem tangente");
                MmoTest.Ok(pecas == esperado, $"[{def.Tier}] {def.Name}: {pecas} pecas no anel, esperado {esperado}");
                MmoTest.Ok(flutuando == 0, $"[{def.Tier}] {def.Name}: {flutuando} flutuando (pior {piorFlut:0.##} m)");
                // Here buried pieces fail the test too, along with floating and crooked ones.
                MmoTest.Ok(enterradas == 0, $"[{def.Tier}] {def.Name}: {enterradas} enterrada(s) (pior {piorEnt:0.##} m)");
                MmoTest.Ok(tortas == 0, $"[{def.Tier}] {def.Name}: {tortas} torta(s) (pior {piorTorta:0.#} graus)");

                CityBuilder.LimpaCerca(centro, 26f);
                yield return MmoTest.Espera(1f);
            }
        }
    }
}
