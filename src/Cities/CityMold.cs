/*
 * Saves building layouts ("molds") around the player as text files in the config folder and
 * rebuilds them elsewhere. Salvar scans city NPCs and pieces within a radius, moves their
 * positions and rotations into the player's flat facing frame, and turns NPCs, portals and signs
 * that name a role into marks. It then drops duplicate roles and sign posts and writes the lines
 * in sorted order. Carregar parses those lines back, skipping comments and malformed lines.
 * Aplicar rotates and offsets them onto a new centre and spawns pieces, portals and NPCs through
 * CitySystem. Every path goes through Limpo, so names that differ only in case or punctuation
 * share one file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using UnityEngine;

namespace ValheimMMO.Cities
{
    // Molde de cidade: um desenho num arquivo de texto na pasta de config, uma linha por objeto:
    //     prefab;x;y;z;qx;qy;qz;qw
    // coordenadas RELATIVAS ao ponto de referencia (o jogador) e giro relativo ao dele.
    // Linhas '@papel;x;y;z;qx;qy;qz;qw' sao MARCAS (NPC, portal, ancora) e nao pecas.
    internal static class CityMold
    {
        /// <summary>
        /// One mold line: Prefab is a prefab name for pieces, or a role such as merchant,
        /// portalboss or ancora for marks; Local and Giro are relative to the reference frame.
        /// </summary>
        internal sealed class Peca
        {
            public string Prefab;
            public Vector3 Local;
            public Quaternion Giro;
            public bool Marca;
        }

        /// <summary>
        /// Mold names with special handling: spawn is shifted by its anchor in Aplicar, and cidade
        /// must be saved inside the workshop room and gets a portal warning.
        /// </summary>
        internal const string NomeSpawn = "spawn";
        internal const string NomeCidade = "cidade";

        /// <summary>
        /// The invariant culture keeps '.' as the decimal separator, so files stay parseable under
        /// any system locale.
        /// </summary>
        private static readonly CultureInfo Ci = CultureInfo.InvariantCulture;

        /// <summary>
        /// The path uses the sanitised name, so 'Minha Vila' and 'minha vila' both map to
        /// ValheimMMO_molde_minha_vila.txt.
        /// </summary>
        internal static string Arquivo(string nome)
        {
            return Path.Combine(Paths.ConfigPath, "ValheimMMO_molde_" + Limpo(nome) + ".txt");
        }

        internal static bool Existe(string nome)
        {
            return File.Exists(Arquivo(nome));
        }

        /// <summary>
        /// Returns false and does nothing when no file exists for the name.
        /// </summary>
        internal static bool Apagar(string nome)
        {
            string c = Arquivo(nome);
            if (!File.Exists(c))
            {
                return false;
            }
            File.Delete(c);
            Plugin.Log.LogInfo("[Molde] '" + Limpo(nome) + "' apagado.");
            return true;
        }

        /// <summary>
        /// Null, empty or whitespace names become sem_nome; otherwise the name is trimmed and
        /// lowercased and each non-letter, non-digit char becomes '_', e.g. ' Vila-2 ' gives
        /// 'vila_2'.
        /// </summary>
        private static string Limpo(string nome)
        {
            if (string.IsNullOrWhiteSpace(nome))
            {
                return "sem_nome";
            }
            StringBuilder saida = new StringBuilder();
            string t = nome.Trim().ToLowerInvariant();
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                saida.Append(char.IsLetterOrDigit(c) ? c : '_');
            }
            return saida.ToString();
        }

        /// <summary>
        /// Counts lines the way Carregar filters them: blank and '#' lines are ignored, '@' lines
        /// count as marks and all others as pieces, even ones Carregar would reject as malformed.
        /// </summary>
        internal static List<string> Listar()
        {
            List<string> linhas = new List<string>();
            foreach (string arq in Directory.GetFiles(Paths.ConfigPath, "ValheimMMO_molde_*.txt"))
            {
                // The name shown is the sanitised form stored in the file name, not what the user
                // first typed.
                string nome = Path.GetFileNameWithoutExtension(arq).Substring("ValheimMMO_molde_".Length);
                int pecas = 0, marcas = 0;
                foreach (string l in File.ReadAllLines(arq))
                {
                    if (string.IsNullOrWhiteSpace(l) || l[0] == '#')
                    {
                        continue;
                    }
                    if (l[0] == '@')
                    {
                        marcas++;
                    }
                    else
                    {
                        pecas++;
                    }
                }
                linhas.Add(string.Format("  {0}: {1} peca(s), {2} marca(s)", nome, pecas, marcas));
            }
            // A placeholder line is returned when there are no molds, so the caller always has
            // something to print.
            if (linhas.Count == 0)
            {
                linhas.Add("  nenhum molde salvo ainda.");
            }
            return linhas;
        }

        /// <summary>
        /// Prefab names containing 'stone' or equal to 'portal' always give portalboss. Otherwise
        /// the tag decides: boss, chefe, altar or a '-b' suffix give portalboss; cidade, vila or
        /// '-c' give portalcidade; a positive tier from TierDaEtiqueta gives e.g. portal3; anything
        /// else falls back to portalcidade.
        /// </summary>
        internal static string PapelDoPortal(string tag, string prefab)
        {
            string p = (prefab ?? "").ToLowerInvariant();
            if (p.Contains("stone") || p == "portal")
            {
                return "portalboss";
            }
            string t = (tag ?? "").ToLowerInvariant();
            if (t.Contains("boss") || t.Contains("chefe") || t.Contains("altar") || t.EndsWith("-b"))
            {
                return "portalboss";
            }
            if (t.Contains(NomeCidade) || t.Contains("vila") || t.EndsWith("-c"))
            {
                return "portalcidade";
            }
            int tier = SpawnVillage.TierDaEtiqueta(tag);
            return tier > 0 ? "portal" + tier : "portalcidade";
        }

        /// <summary>
        /// Cuts at Unity's '(Clone)' suffix, so 'wood_wall(Clone)' yields 'wood_wall'; names
        /// without it are returned unchanged.
        /// </summary>
        private static string NomePrefab(GameObject go)
        {
            string n = go.name ?? "";
            int p = n.IndexOf("(Clone)", StringComparison.Ordinal);
            return p >= 0 ? n.Substring(0, p) : n;
        }

        /// <summary>
        /// Returns report lines for the console; linhas stays -1 on the early exits and becomes
        /// pieces plus marks once the file is written.
        /// </summary>
        internal static List<string> Salvar(string nome, float raio, out int linhas)
        {
            List<string> saida = new List<string>();
            linhas = -1;
            Player jogador = Player.m_localPlayer;
            if (jogador == null)
            {
                saida.Add("Nenhum personagem ativo.");
                return saida;
            }
            Vector3 origem = jogador.transform.position;
            // Outside the workshop the reference height is snapped to terrain so y = 0 in the file
            // is ground level; inside the workshop the player's own height is kept.
            if (!CityInterior.EhOficina(origem) && Ground.HeightTerreno(origem, out float chao))
            {
                origem.y = chao;
            }
            // This check runs after the height snap; the cidade mold is refused unless the player
            // stands in the workshop room.
            if (Limpo(nome) == NomeCidade && !CityInterior.EhOficina(origem))
            {
                saida.Add("O molde da cidade tem de ser marcado DENTRO da sala, e voce esta na superficie.");
                saida.Add("Rode 'mmo_molde cidade ir' e salve de la, no centro da sala.");
                return saida;
            }
            // Only the horizontal facing defines the frame, so looking up or down does not tilt
            // the layout; a near-vertical forward falls back to world forward.
            Vector3 frente = jogador.transform.forward;
            frente.y = 0f;
            if (frente.sqrMagnitude < 0.01f)
            {
                frente = Vector3.forward;
            }
            Quaternion giro = Quaternion.LookRotation(frente.normalized);
            // inverso turns world offsets and rotations into the player's frame; Aplicar
            // multiplies by its own rotation to place them again.
            Quaternion inverso = Quaternion.Inverse(giro);
            List<Peca> pecas = new List<Peca>();
            List<Peca> marcas = new List<Peca>();
            // Sign marks are also kept in their own list so their supporting posts can be found
            // and dropped later.
            List<Peca> marcasDePlaca = new List<Peca>();
            int placasSemPapel = 0;

            // NPCs da cidade: a marca fica 1,5 m atras do boneco, olhando para onde ele olha.
            foreach (Trader trader in UnityEngine.Object.FindObjectsByType<Trader>(FindObjectsSortMode.None))
            {
                if (trader == null)
                {
                    continue;
                }
                ZNetView nv = trader.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid() || Vector3.Distance(trader.transform.position, origem) > raio)
                {
                    continue;
                }
                ZDO zdo = nv.GetZDO();
                // Only traders flagged mmo_city with the merchant, quests or faction role become
                // marks; other traders in range are ignored.
                if (zdo.GetInt("mmo_city", 0) <= 0)
                {
                    continue;
                }
                string papel = zdo.GetString("mmo_city_role", "");
                if (papel != "merchant" && papel != "quests" && papel != "faction")
                {
                    continue;
                }
                Quaternion giroLocal = inverso * trader.transform.rotation;
                Vector3 olhar = trader.transform.rotation * Vector3.forward;
                olhar.y = 0f;
                if (olhar.sqrMagnitude < 0.01f)
                {
                    olhar = Vector3.forward;
                }
                // Aplicar computes a point 1.5 m forward along the mark's facing and passes it to
                // SpawnCityNpc, which undoes this offset.
                Vector3 posicao = trader.transform.position - olhar.normalized * 1.5f;
                marcas.Add(new Peca { Prefab = papel, Local = inverso * (posicao - origem), Giro = giroLocal, Marca = true });
            }

            foreach (Piece peca in UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None))
            {
                if (peca == null)
                {
                    continue;
                }
                ZNetView nv = peca.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid() || Vector3.Distance(peca.transform.position, origem) > raio)
                {
                    continue;
                }
                ZDO zdo = nv.GetZDO();
                TeleportWorld portal = peca.GetComponent<TeleportWorld>();
                // Pieces already flagged mmo_city_piece are skipped so re-saving does not copy
                // spawned city pieces; portals are exempt and still become marks.
                if (zdo.GetBool("mmo_city_piece", false) && portal == null)
                {
                    continue;
                }
                Vector3 local = inverso * (peca.transform.position - origem);
                Quaternion giroLocal = inverso * peca.transform.rotation;
                // Auction pieces are left out entirely, neither piece nor mark.
                if (zdo.GetBool("mmo_auction", false))
                {
                    continue;
                }
                // Portals are saved only as role marks, never as plain pieces.
                if (portal != null)
                {
                    marcas.Add(new Peca { Prefab = PapelDoPortal(zdo.GetString(ZDOVars.s_tag, ""), NomePrefab(peca.gameObject)), Local = local, Giro = giroLocal, Marca = true });
                    continue;
                }
                if (peca.GetComponent<Sign>() != null)
                {
                    string texto = zdo.GetString(ZDOVars.s_text, "");
                    // A sign whose text names a role becomes a mark instead of a piece; a sign
                    // with empty or unrecognised text is reported and then saved as an ordinary
                    // piece below.
                    string papel = SpawnVillage.PapelDaPlaca(texto);
                    if (papel.Length > 0)
                    {
                        Peca marcaPlaca = new Peca { Prefab = papel, Local = local, Giro = giroLocal, Marca = true };
                        marcas.Add(marcaPlaca);
                        marcasDePlaca.Add(marcaPlaca);
                        continue;
                    }
                    placasSemPapel++;
                    saida.Add(texto.Length == 0
                        ? string.Format("  placa SEM TEXTO em {0:F0}: escreva Mercador, Emissario ou Arauto", peca.transform.position)
                        : string.Format("  placa \"{0}\" em {1:F0}: nao reconheci o papel", texto, peca.transform.position));
                }
                pecas.Add(new Peca { Prefab = NomePrefab(peca.gameObject), Local = local, Giro = giroLocal });
            }

            HashSet<string> vistos = new HashSet<string>(StringComparer.Ordinal);
            // Keeps the first mark of each role in list order and drops the rest. Trader marks
            // come before portal and sign marks, so for the same role a trader's mark wins. Two
            // merchant traders in range leave one merchant mark.
            int repetidas = marcas.RemoveAll(m => !vistos.Add(m.Prefab));
            if (repetidas > 0)
            {
                saida.Add(string.Format("  {0} marca(s) repetida(s) do mesmo papel ignorada(s).", repetidas));
            }

            // Pecas logo abaixo de uma marca sao o suporte da placa, nao fazem parte do desenho.
            int postes = 0;
            // A piece at or below a sign mark and within 1.2 m horizontally is treated as that sign's
            // post. Example: a mark at (0, 1, 0) drops a post at (0.5, 0, 0.8), since its
            // horizontal distance is about 0.94 m.
            pecas.RemoveAll(peca =>
            {
                foreach (Peca marca in marcasDePlaca)
                {
                    if (peca.Local.y <= marca.Local.y && new Vector2(peca.Local.x - marca.Local.x, peca.Local.z - marca.Local.z).magnitude <= 1.2f)
                    {
                        postes++;
                        return true;
                    }
                }
                return false;
            });
            if (postes > 0)
            {
                saida.Add(string.Format("  {0} peca(s) de suporte de placa ficaram de fora (andaime, nao desenho).", postes));
            }

            // Sorting by prefab, then x, z and y writes the same set of pieces in the same order
            // whatever order the scan found them in.
            pecas.Sort((a, b) =>
            {
                int ordem = string.Compare(a.Prefab, b.Prefab, StringComparison.Ordinal);
                if (ordem != 0)
                {
                    return ordem;
                }
                ordem = a.Local.x.CompareTo(b.Local.x);
                if (ordem != 0)
                {
                    return ordem;
                }
                ordem = a.Local.z.CompareTo(b.Local.z);
                return ordem != 0 ? ordem : a.Local.y.CompareTo(b.Local.y);
            });

            List<Peca> ancoras = new List<Peca>();
            // The anchor is written only when the StartTemple icon lies within 150 m, with the
            // temple snapped to terrain. It stores the offset from the temple to the reference
            // point. For the spawn mold, Aplicar adds that offset to the centre, so a centre at
            // the temple lands the layout at the saved reference point.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetLocationIcon("StartTemple", out Vector3 templo) && Vector3.Distance(origem, templo) <= 150f)
            {
                if (Ground.HeightTerreno(templo, out float alturaTemplo))
                {
                    templo.y = alturaTemplo;
                }
                // Local here is rotated into the player's frame like the other lines.
                ancoras.Add(new Peca { Prefab = "ancora", Local = inverso * (origem - templo), Giro = giro, Marca = true });
                saida.Add(string.Format("  ancorado a {0:0.#} m das pedras iniciais.", Vector3.Distance(origem, templo)));
            }

            StringBuilder texto2 = new StringBuilder();
            texto2.AppendLine("# Molde '" + Limpo(nome) + "' do Mayheim.");
            texto2.AppendLine(string.Format("# Gerado em {0:yyyy-MM-dd HH:mm}, raio {1:0} m, a partir de {2:F0}.", DateTime.Now, raio, origem));
            texto2.AppendLine("# Coordenada LOCAL: x y z do ponto de referencia (o jogador), e giro relativo ao dele.");
            texto2.AppendLine("# y = 0 e o chao. Linha '@papel;...' e MARCA (NPC, bau, portal).");
            texto2.AppendLine("# prefab;x;y;z;qx;qy;qz;qw");
            // File order is anchor, then marks, then sorted pieces; Carregar returns lines in this
            // order.
            foreach (Peca ancora in ancoras)
            {
                texto2.AppendLine("@" + Linha(ancora));
            }
            foreach (Peca marca in marcas)
            {
                texto2.AppendLine("@" + Linha(marca));
            }
            foreach (Peca peca in pecas)
            {
                texto2.AppendLine(Linha(peca));
            }
            File.WriteAllText(Arquivo(nome), texto2.ToString(), Encoding.UTF8);
            // The anchor line is not counted in linhas.
            linhas = pecas.Count + marcas.Count;

            List<string> papeis = new List<string>();
            foreach (Peca marca in marcas)
            {
                papeis.Add(marca.Prefab);
            }
            // For the city mold, marks like portal3 are counted as numbered portals; portalcidade
            // and portalboss fail the integer parse and are not counted.
            if (Limpo(nome) == NomeCidade)
            {
                int comNumero = 0;
                foreach (Peca marca in marcas)
                {
                    if (marca.Prefab.StartsWith("portal", StringComparison.Ordinal) && marca.Prefab.Length > 6 && int.TryParse(marca.Prefab.Substring(6), out _))
                    {
                        comNumero++;
                    }
                }
                if (comNumero > 0)
                {
                    saida.Add(string.Format("  ATENCAO: {0} portal(is) com NUMERO DE BIOMA. Na cidade os portais sao dois: ", comNumero) + "'portal-cidade' (liga ao respawn) e 'portal-boss' (liga ao altar do chefe).");
                }
            }
            saida.Add(string.Format("Molde '{0}': {1} peca(s) e {2} marca(s) salvas.", Limpo(nome), pecas.Count, marcas.Count));
            saida.Add(papeis.Count > 0 ? "  marcas: " + string.Join(", ", papeis) : "  marcas: NENHUMA");
            if (placasSemPapel > 0)
            {
                saida.Add(string.Format("  {0} placa(s) nao viraram marca (acima).", placasSemPapel));
            }
            saida.Add("  arquivo: " + Arquivo(nome));
            Plugin.Log.LogInfo(string.Format("[Molde] '{0}': {1} peca(s), {2} marca(s).", Limpo(nome), pecas.Count, marcas.Count));
            return saida;
        }

        /// <summary>
        /// Positions use up to three decimals and quaternion components up to five, trailing zeros
        /// dropped (1.500 becomes '1.5'); the caller adds the '@' prefix for marks.
        /// </summary>
        private static string Linha(Peca peca)
        {
            return peca.Prefab
                + ";" + peca.Local.x.ToString("0.###", Ci)
                + ";" + peca.Local.y.ToString("0.###", Ci)
                + ";" + peca.Local.z.ToString("0.###", Ci)
                + ";" + peca.Giro.x.ToString("0.#####", Ci)
                + ";" + peca.Giro.y.ToString("0.#####", Ci)
                + ";" + peca.Giro.z.ToString("0.#####", Ci)
                + ";" + peca.Giro.w.ToString("0.#####", Ci);
        }

        /// <summary>
        /// Returns an empty list when the file is missing. Lines with fewer than eight fields or
        /// any unparsable number are skipped silently; extra fields are ignored. Parsed quaternions
        /// are used as read, without renormalising.
        /// </summary>
        internal static List<Peca> Carregar(string nome)
        {
            List<Peca> tudo = new List<Peca>();
            string arq = Arquivo(nome);
            if (!File.Exists(arq))
            {
                return tudo;
            }
            foreach (string l in File.ReadAllLines(arq))
            {
                if (string.IsNullOrWhiteSpace(l) || l[0] == '#')
                {
                    continue;
                }
                bool marca = l[0] == '@';
                string[] campos = (marca ? l.Substring(1) : l).Split(';');
                if (campos.Length >= 8
                    && float.TryParse(campos[1], NumberStyles.Float, Ci, out float x)
                    && float.TryParse(campos[2], NumberStyles.Float, Ci, out float y)
                    && float.TryParse(campos[3], NumberStyles.Float, Ci, out float z)
                    && float.TryParse(campos[4], NumberStyles.Float, Ci, out float qx)
                    && float.TryParse(campos[5], NumberStyles.Float, Ci, out float qy)
                    && float.TryParse(campos[6], NumberStyles.Float, Ci, out float qz)
                    && float.TryParse(campos[7], NumberStyles.Float, Ci, out float qw))
                {
                    tudo.Add(new Peca { Prefab = campos[0], Marca = marca, Local = new Vector3(x, y, z), Giro = new Quaternion(qx, qy, qz, qw) });
                }
            }
            return tudo;
        }

        /// <summary>
        /// Largest horizontal distance of any line from the reference point, marks and anchor
        /// included; lines at (3,0,4) and (-1,5,0) give 5, and an empty list gives 0.
        /// </summary>
        internal static float Raio(List<Peca> tudo)
        {
            float raio = 0f;
            foreach (Peca peca in tudo)
            {
                raio = Mathf.Max(raio, new Vector2(peca.Local.x, peca.Local.z).magnitude);
            }
            return raio;
        }

        /// <summary>
        /// Returns the number of spawned objects, or 0 with erro set when the mold is missing or
        /// empty or the scene is not ready. With def null, tier 1 data names the NPCs, boss portals
        /// are skipped and numbered portals go only to founded cities.
        /// </summary>
        internal static int Aplicar(string nome, CityDef def, Vector3 centro, Quaternion rot, out string erro, Vector3? altar = null)
        {
            erro = null;
            List<Peca> tudo = Carregar(nome);
            if (tudo.Count == 0)
            {
                erro = "molde '" + Limpo(nome) + "' nao existe ou esta vazio";
                return 0;
            }
            if (ZNetScene.instance == null)
            {
                erro = "cena ainda nao pronta";
                return 0;
            }
            // cidade supplies NPC prefabs and titles, while the portal rules below still test def
            // itself for null.
            CityDef cidade = def ?? CitySystem.ByTier(1);
            int criados = 0;
            // Only the spawn mold is shifted by its first anchor, rotated by rot; other molds use
            // centro as the reference point directly.
            if (Limpo(nome) == NomeSpawn)
            {
                foreach (Peca peca in tudo)
                {
                    if (peca.Marca && peca.Prefab == "ancora")
                    {
                        centro += rot * peca.Local;
                        break;
                    }
                }
            }
            foreach (Peca peca in tudo)
            {
                if (peca.Marca && peca.Prefab == "ancora")
                {
                    continue;
                }
                // Each line is rotated by rot around centro; Local (2,0,0) with rot 90° about y
                // lands at centro + (0,0,-2).
                Vector3 posicao = centro + rot * peca.Local;
                Quaternion giro = rot * peca.Giro;
                if (!peca.Marca)
                {
                    CitySystem.SpawnCityPiece(peca.Prefab, posicao, giro, false);
                    criados++;
                    continue;
                }
                Vector3 frente = giro * Vector3.forward;
                frente.y = 0f;
                if (frente.sqrMagnitude < 0.01f)
                {
                    frente = Vector3.forward;
                }
                frente.Normalize();
                bool ehPortal = peca.Prefab.StartsWith("portal", StringComparison.Ordinal);
                // Portals keep the mark's position and its relative height; NPCs go 1.5 m ahead of
                // the mark along its flat facing, at the centre's height, ignoring the mark's y.
                Vector3 ponto = ehPortal ? posicao : posicao + frente * 1.5f;
                ponto.y = ehPortal ? centro.y + peca.Local.y : centro.y;
                if (ehPortal)
                {
                    if (peca.Prefab == "portalboss")
                    {
                        // Boss portals need a concrete city; without def they are skipped and not
                        // counted.
                        if (def == null)
                        {
                            continue;
                        }
                        GameObject prefabPortal = ZNetScene.instance.GetPrefab("portal_wood");
                        if (prefabPortal == null)
                        {
                            continue;
                        }
                        string etiqueta = string.Format("mmo_boss_{0}", def.Tier);
                        if (CitySystem.SpawnPortal(prefabPortal, ponto, giro, etiqueta, "Portal: altar de " + def.Name, false) != null)
                        {
                            criados++;
                        }
                        // The altar-side step counts as a second object when LiberaPortalDoAltar
                        // reports success.
                        if (SpawnVillage.LiberaPortalDoAltar(def, altar))
                        {
                            criados++;
                        }
                        continue;
                    }
                    // The tier is the number after 'portal'; for portalcidade the parse fails and
                    // leaves 0, which then falls back to def's tier.
                    int tier = 0;
                    if (peca.Prefab.Length > 6)
                    {
                        int.TryParse(peca.Prefab.Substring(6), out tier);
                    }
                    if (tier <= 0 && def != null)
                    {
                        tier = def.Tier;
                    }
                    CityDef destino = CitySystem.ByTier(tier);
                    // A missing destination is only logged; without def, a destination not yet
                    // founded is logged as reserved; otherwise a portal_wood tagged
                    // mmo_city_<tier> is spawned.
                    if (destino == null)
                    {
                        Plugin.Log.LogWarning("[Molde] marca de portal sem destino: '" + peca.Prefab + "'.");
                    }
                    else if (def == null && !CitySystem.IsFounded(tier))
                    {
                        Plugin.Log.LogInfo(string.Format("[Molde] portal do tier {0} fica reservado: ", tier) + destino.Name + " ainda nao foi fundada.");
                    }
                    else
                    {
                        GameObject prefabPortal = ZNetScene.instance.GetPrefab("portal_wood");
                        if (prefabPortal == null)
                        {
                            Plugin.Log.LogWarning("[Molde] prefab 'portal_wood' nao encontrado.");
                        }
                        else
                        {
                            Quaternion giroLivre = giro;
                            // Desobstrui may move the point and change the rotation, and both
                            // results are used for the spawn.
                            Vector3 pontoLivre = SpawnVillage.Desobstrui(ponto, ref giroLivre, centro);
                            if (CitySystem.SpawnPortal(prefabPortal, pontoLivre, giroLivre, string.Format("mmo_city_{0}", tier), "Portal: " + destino.Name, false) != null)
                            {
                                criados++;
                            }
                        }
                    }
                    continue;
                }
                if (peca.Prefab == "auction")
                {
                    continue;
                }
                // merchant and quests take the city's prefabs; every other role, faction included,
                // uses Hildir, and Haldor is the fallback when that prefab is not in the scene.
                string nomePrefab = peca.Prefab == "merchant" ? cidade.MerchantPrefab : peca.Prefab == "quests" ? cidade.QuestPrefab : "Hildir";
                GameObject prefabNpc = ZNetScene.instance.GetPrefab(nomePrefab) ?? ZNetScene.instance.GetPrefab("Haldor");
                if (prefabNpc == null)
                {
                    Plugin.Log.LogWarning("[Molde] prefab '" + nomePrefab + "' nao encontrado.");
                    continue;
                }
                // Titles follow the same three-way split as the prefab choice above.
                string titulo = peca.Prefab == "merchant" ? "Mercador de " + cidade.Name : peca.Prefab == "quests" ? "Emissario de " + cidade.Name : "Arauto das Faccoes";
                CitySystem.SpawnCityNpc(prefabNpc, ponto, posicao, cidade.Tier, peca.Prefab, titulo);
                criados++;
            }
            Plugin.Log.LogInfo(string.Format("[Molde] '{0}' aplicado em {1:F0}: {2} objeto(s).", Limpo(nome), centro, criados));
            return criados;
        }
    }
}
