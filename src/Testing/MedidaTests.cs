/*
 * Two in-game cases write Markdown reports into the BepInEx config folder and register under one
 * group. Salas walks every DungeonDB room, counts rooms per theme across the whole bank, and loads
 * and inspects only the rooms whose theme overlaps TemasDeInteresse. It then lists scene prefabs
 * that carry a DungeonGenerator. Precos walks the merchant catalogue of tiers 1 to 8 and sets each
 * item's sale price beside the production cost from MerchantPricing, ending with a per-tier
 * min/median/max. Both build the whole report in memory, write it once at the end, and yield
 * between batches so the game keeps rendering frames.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Trader;
using UnityEngine;
using ValheimMMO.Cities;
using ValheimMMO.Merchant;

// A medida das salas de donjon e a conta de preco do mercador. Nada aqui toca uma rede --
// sao dados do ObjectDB/DungeonDB, e a saida sao dois arquivos em BepInEx/config.
// Os preços auditados aqui sao a mesma tabela pelo mesmo motor que o mercador aplica em
// producao: sao consultados em MerchantPricing, e nao recalculados fora do jogo.
namespace ValheimMMO.Testing
{
    internal static class MedidaTests
    {
        /// <summary>
        /// Group name given to MmoTest.Registrar; a runner filter that is a substring of it, such
        /// as "med", selects both cases at once.
        /// </summary>
        private const string G = "medida";
        // Os temas de cripta e de caverna, inclusive as variantes de Hildir.
        private static readonly Room.Theme TemasDeInteresse =
            Room.Theme.Crypt | Room.Theme.SunkenCrypt | Room.Theme.Cave | Room.Theme.ForestCrypt
            | Room.Theme.ForestCryptHildir | Room.Theme.CaveHildir;

        /// <summary>
        /// Must run before MmoTest.Iniciar, because the runner only picks from cases already in its
        /// list; calling this twice adds each case twice.
        /// </summary>
        internal static void Registrar()
        {
            MmoTest.Registrar(G, "catalogo de salas de donjon", Salas);
            MmoTest.Registrar(G, "auditoria de preco por tier", Precos);
        }

        // O diretorio de config do BepInEx.
        private static string Caminho(string nome)
        {
            return Path.Combine(BepInEx.Paths.ConfigPath, nome);
        }

        // Tudo que o DungeonDB sabe das salas: tamanho por eixo, marcas (entrada, tampa,
        // divisor, perimetro), conexoes e o peso de sorteio -- e, para as salas dos temas de
        // interesse, quantos objetos rede e quantos spawners o prefab carrega.
        private static System.Collections.IEnumerator Salas()
        {
            // A failed check only records a failure and does not stop the coroutine, so the
            // explicit yield break is what ends the case when the bank is missing.
            MmoTest.Ok(DungeonDB.instance != null, "DungeonDB existe");
            if (DungeonDB.instance == null) { yield break; }

            List<DungeonDB.RoomData> rooms = DungeonDB.GetRooms();
            MmoTest.Ok(rooms != null && rooms.Count > 0, "DungeonDB tem salas");
            // An empty list fails the check above but still produces a report with headers and the
            // generator table; only a null list ends the case here.
            if (rooms == null) { yield break; }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("# Salas de donjon (DungeonDB)");
            sb.AppendLine();
            // rooms.Count is the whole bank, including any null entries that the loop below skips.
            sb.AppendLine($"Gerado em {DateTime.Now:yyyy-MM-dd HH:mm}. {rooms.Count} salas no banco; "
                + $"detalhadas so as dos temas {TemasDeInteresse}.");
            sb.AppendLine();
            sb.AppendLine("Tamanho e o m_size da Room (x/y/z em metros; o pivo da sala e o CENTRO da caixa). "
                + "Entrada/Tampa/Divisor/Perim sao as marcas que o gerador usa para escolher onde ela pode entrar.");
            sb.AppendLine();
            sb.AppendLine("| Sala | Tema | Tamanho | Vol | Entrada | Tampa | Divisor | Perim | Peso " +
                "| Conexoes | Objetos em rede | Spawners |");
            sb.AppendLine("|---|---|---|---|---|---|---|---|---|---|---|---|");

            // Running totals for rows written and for the largest volume seen; maior stays "?" and
            // its size stays zero when no room of interest loads.
            int detalhadas = 0;
            int maiorVol = 0;
            string maior = "?";
            Vector3Int maiorSz = Vector3Int.zero;
            // A distribuicao inteira do banco, por tema.
            Dictionary<string, int> porTema = new Dictionary<string, int>();
            foreach (DungeonDB.RoomData r in rooms)
            {
                if (r == null) { continue; }
                string tema = r.m_theme.ToString();
                // TryGetValue leaves e at 0 for a theme not seen yet, so the first room of a theme
                // stores 1 without a separate branch.
                porTema.TryGetValue(tema, out int e);
                porTema[tema] = e + 1;
                // m_theme is a flag set, so a room passes when any of its bits is among the themes
                // of interest; the per-theme count above already includes every non-null room, but
                // only these go on to loading.
                if ((r.m_theme & TemasDeInteresse) == 0) { continue; }

                string nome = r.m_prefab.Name;
                Room room = null;
                bool carregou = false;
                try
                {
                    // Each successful Load is matched by one Release, either on the not-loaded
                    // path or after the row is written; when Load itself throws, carregou stays
                    // false and nothing is released.
                    r.m_prefab.Load();
                    carregou = true;
                    room = r.m_prefab.Asset != null ? r.m_prefab.Asset.GetComponent<Room>() : null;
                }
                catch (Exception ex) { MmoTest.Nota($"sala '{nome}': falha ao carregar ({ex.GetType().Name})"); }
                // Covers both a load that threw and an asset without a Room component; the row
                // keeps all twelve columns, left blank.
                if (room == null)
                {
                    if (carregou) { r.m_prefab.Release(); }
                    sb.AppendLine($"| `{nome}` | {tema} | (nao carregou) | | | | | | | | | |");
                    continue;
                }

                Vector3Int sz = room.m_size;
                // Box volume in cubic metres, e.g. 20x10x20 gives 4000; the comparison is strict,
                // so among equal volumes the first room seen stays the largest.
                int vol = sz.x * sz.y * sz.z;
                if (vol > maiorVol) { maiorVol = vol; maior = nome; maiorSz = sz; }

                // Quantas saidas a sala oferece, e de que tipo.
                var conns = room.GetConnections();
                List<string> tipos = new List<string>();
                if (conns != null)
                {
                    // Null entries are left out of the type list, while the connection count in
                    // the row comes from conns.Length.
                    foreach (RoomConnection c in conns) { if (c != null) { tipos.Add(c.m_type); } }
                }

                // Objetos rede e spawners no prefab.
                int objetos = 0, spawners = 0;
                if (r.m_prefab.Asset != null)
                {
                    // The true argument includes inactive children, so disabled network objects
                    // and spawners inside the prefab are counted too.
                    foreach (ZNetView v in r.m_prefab.Asset.GetComponentsInChildren<ZNetView>(true))
                    {
                        if (v != null) { objetos++; }
                    }
                    foreach (SpawnArea a in r.m_prefab.Asset.GetComponentsInChildren<SpawnArea>(true))
                    {
                        if (a != null) { spawners++; }
                    }
                    // SpawnArea and CreatureSpawner are summed into one spawner count, so a
                    // GameObject carrying both adds two.
                    foreach (CreatureSpawner cs in r.m_prefab.Asset.GetComponentsInChildren<CreatureSpawner>(true))
                    {
                        if (cs != null) { spawners++; }
                    }
                }

                // Empty cells mean the flag is off; the weight is printed with at most two
                // decimals.
                sb.AppendLine($"| `{nome}` | {tema} | {sz.x}x{sz.y}x{sz.z} | {vol} | " +
                              $"{(room.m_entrance ? "sim" : "")} | {(room.m_endCap ? "sim" : "")} | " +
                              $"{(room.m_divider ? "sim" : "")} | {(room.m_perimeter ? "sim" : "")} | " +
                              $"{room.m_weight:0.##} | {(conns == null ? 0 : conns.Length)} [{string.Join(" ", tipos)}] | " +
                              $"{objetos} | {spawners} |");
                r.m_prefab.Release();
                // The pre-increment counts the row just written, so every twelfth detailed room
                // (12, 24, ...) yields one frame and the prefab loads are spread out.
                if (++detalhadas % 12 == 0) { yield return null; }
            }

            sb.AppendLine();
            sb.AppendLine("## Salas por tema (banco inteiro)");
            sb.AppendLine();
            // Lists every theme seen in the first loop, including themes outside the set of
            // interest.
            foreach (KeyValuePair<string, int> kv in porTema) { sb.AppendLine($"- {kv.Key}: {kv.Value}"); }

            // Os prefabs de cena que ja carregam o gerador de donjon: tamanho da zona, temas,
            // minimo e maximo de salas, portas. E a casca dentro da qual o jogo sorteia.
            sb.AppendLine();
            sb.AppendLine("## Geradores de donjon na cena (prefabs com DungeonGenerator)");
            sb.AppendLine();
            sb.AppendLine("| Prefab | Algoritmo | Temas | minSalas | maxSalas | zoneSize | Portas |");
            sb.AppendLine("|---|---|---|---|---|---|---|");
            int genCount = 0;
            if (ZNetScene.instance != null)
            {
                // A generator on the prefab root or on any child, active or not, counts; only the
                // first one found per prefab is reported.
                foreach (GameObject go in ZNetScene.instance.m_prefabs)
                {
                    if (go == null) { continue; }
                    DungeonGenerator g = go.GetComponent<DungeonGenerator>();
                    if (g == null) { g = go.GetComponentInChildren<DungeonGenerator>(true); }
                    if (g == null) { continue; }
                    genCount++;
                    // Zone size is rounded to whole metres, and the door count is 0 when the list
                    // is null.
                    sb.AppendLine($"| `{go.name}` | {g.m_algorithm} | {g.m_themes} | {g.m_minRooms} | {g.m_maxRooms} | " +
                                  $"{g.m_zoneSize.x:0}x{g.m_zoneSize.y:0}x{g.m_zoneSize.z:0} | {(g.m_doorTypes == null ? 0 : g.m_doorTypes.Count)} |");
                }
            }

            // Overwrites any earlier report of the same name; it is written before the final
            // check, so the file exists even when no generator is found.
            File.WriteAllText(Caminho("ValheimMMO_salas.md"), sb.ToString(), Encoding.UTF8);
            MmoTest.Nota($"{rooms.Count} salas no banco, {detalhadas} detalhadas, {genCount} gerador(es) na cena");
            MmoTest.Nota($"maior sala dos temas de interesse: '{maior}' {maiorSz.x}x{maiorSz.y}x{maiorSz.z}");
            MmoTest.Nota("arquivo: " + Caminho("ValheimMMO_salas.md"));
            // This check depends on the loaded scene; a failure here does not affect the file
            // already written.
            MmoTest.Ok(genCount > 0, "existe prefab de cena com DungeonGenerator (o interior pode ser replicado pelo ZDO)");
        }

        // O preco que o mercador cobra por cada item do catalogo, lote e preco do lote,
        // ao lado do custo de producao. Vai para BepInEx/config -- e por esse arquivo que
        // se dimensiona a economia.
        private static System.Collections.IEnumerator Precos()
        {
            MmoTest.Ok(ObjectDB.instance != null, "ObjectDB existe");
            // The failed check is recorded, and yield break ends the case, since everything below
            // reads ObjectDB items.
            if (ObjectDB.instance == null) { yield break; }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("# Auditoria de preco do mercador");
            sb.AppendLine();
            sb.AppendLine($"Gerado em {DateTime.Now:yyyy-MM-dd HH:mm}.");
            sb.AppendLine();
            sb.AppendLine("Uma secao por mercador. `Producao` e o custo pela cadeia real do jogo "
                + "(receita, fornalha, drop); `Origem` diz de onde essa conta saiu -- e e por ela "
                + "que o catalogo e filtrado: so `Recipe` (receita de mesa/forja), `Conversion` "
                + "(fornalha, fogueira, fermentador) e `Override` (item do mod, preco a mao) sao "
                + "vendidos. `Valor base` e o m_value do proprio jogo, zero em quase tudo o que e "
                + "fabricado.");
            sb.AppendLine();

            // Per-tier unit prices and production costs, filled side by side so both lists of a
            // tier always have the same length; the first loop fills them and the summary sorts
            // them.
            Dictionary<int, List<int>> porTier = new Dictionary<int, List<int>>();
            Dictionary<int, List<int>> prodTier = new Dictionary<int, List<int>>();
            int semValorBase = 0;
            int total = 0;
            // Every tier from 1 to 8 gets an entry, possibly an empty list, so the summary loop
            // over the same range always finds its key.
            for (int tier = 1; tier <= 8; tier++)
            {
                // A tier with no city still gets a section, titled with "?".
                CityDef c = CitySystem.ByTier(tier);
                var itens = MerchantItems.ListFor(tier, 0f);
                sb.AppendLine();
                sb.AppendLine($"## Mercador do tier {tier} -- {(c != null ? c.Name : "?")} " +
                              $"({BiomeTiers.Name(tier)}): {itens.Count} itens");
                sb.AppendLine();
                sb.AppendLine("| Prefab | Nome | Tipo | Lote | Preco/un | Preco do lote | Producao | Origem | Valor base |");
                sb.AppendLine("|---|---|---|---|---|---|---|---|---|");
                List<int> pc = new List<int>();
                List<int> pj = new List<int>();
                foreach (TradeItem it in itens)
                {
                    ItemDrop.ItemData.SharedData sh = it == null || it.m_prefab == null ? null : it.m_prefab.m_itemData.m_shared;
                    // Items with no prefab or shared data are skipped entirely: no row and no
                    // share in any total.
                    if (sh == null) { continue; }
                    string pfx = it.m_prefab.gameObject.name;
                    // The lot is floored at 1 so the division never divides by zero; integer
                    // division truncates, e.g. a lot of 100 priced 250 gives 2 per unit.
                    int qtd = Math.Max(1, it.m_stack);
                    int un = it.m_price / qtd;
                    // The production cost and the Origem column both come from MerchantPricing,
                    // keyed by the prefab name.
                    int prod = MerchantPricing.PriceOf(pfx);
                    // A base value of zero or below counts as missing.
                    if (sh.m_value <= 0) { semValorBase++; }
                    total++;
                    pc.Add(un);
                    pj.Add(prod);
                    // Without Localization the raw name token is printed.
                    string nome = Localization.instance != null ? Localization.instance.Localize(sh.m_name) : sh.m_name;
                    sb.AppendLine($"| `{pfx}` | {nome} | {sh.m_itemType} | {qtd} | {un} | {it.m_price} | " +
                                  $"{prod} | {MerchantPricing.SourceOf(pfx)} | {sh.m_value} |");
                }
                porTier[tier] = pc;
                prodTier[tier] = pj;
                // One frame per tier.
                yield return null;
            }

            sb.AppendLine();
            sb.AppendLine("## Distribuicao por tier");
            sb.AppendLine();
            sb.AppendLine("| Tier | Itens | Preco atual min / mediana / max | Producao min / mediana / max |");
            sb.AppendLine("|---|---|---|---|");
            for (int tier = 1; tier <= 8; tier++)
            {
                List<int> pc = porTier[tier];
                List<int> pj = prodTier[tier];
                // An empty tier prints dashes; because both lists grow together, checking pc alone
                // is enough.
                if (pc.Count == 0) { sb.AppendLine($"| {tier} | 0 | - | - |"); continue; }
                // Sorting in place makes index 0 the minimum, the last index the maximum and
                // Count/2 the median; for an even count it takes the upper middle, e.g. 4 items
                // give index 2, the third smallest.
                pc.Sort();
                pj.Sort();
                sb.AppendLine($"| {tier} | {pc.Count} | {pc[0]} / {pc[pc.Count / 2]} / {pc[pc.Count - 1]} | " +
                              $"{pj[0]} / {pj[pj.Count / 2]} / {pj[pj.Count - 1]} |");
                MmoTest.Nota($"tier {tier}: {pc.Count} itens; atual {pc[0]}..{pc[pc.Count - 1]} (mediana {pc[pc.Count / 2]}); " +
                             $"producao {pj[0]}..{pj[pj.Count - 1]} (mediana {pj[pj.Count / 2]})");
            }

            // Overwrites any earlier audit file of the same name.
            File.WriteAllText(Caminho("ValheimMMO_precos_auditoria.md"), sb.ToString(), Encoding.UTF8);
            MmoTest.Nota($"{total} linhas; {semValorBase} item(ns) sem valor base proprio (m_value 0)");
            MmoTest.Nota("arquivo: " + Caminho("ValheimMMO_precos_auditoria.md"));
            // total counts only rows actually written, so a catalogue of entries that were all
            // skipped fails here.
            MmoTest.Ok(total > 0, "catalogo tem itens para auditar");
        }
    }
}
