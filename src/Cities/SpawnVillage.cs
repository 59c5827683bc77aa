/*
 * Manages the village at the start temple. Most routines first find the StartTemple icon through
 * Spawn and then act only on portals, signs and traders within Raio of it. TrocaPortais,
 * CriaPortaisQueFaltam and ColocaMoradores return report lines, and with their apply flag off they
 * only describe what they would do. Portals are created through CitySystem.SpawnPortal with tags
 * like mmo_city_N (spawn side) or mmo_boss_N (altar side). LiberaPortal and LiberaPortalDoAltar
 * run their chosen spot through Desobstrui, which switches to room rules above 3000 m. Sign and
 * tag text is compared after Normaliza, so accents and letter case do not matter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace ValheimMMO.Cities
{
    // Vila do Vale (tier 1) no spawn: o respawn usa o ZoneSystem.StartTemple, e o mod pendura ali
    // mercador, emissário, arauto e os portais de cidade (tag mmo_city_N).
    internal static class SpawnVillage
    {
        /// <summary>
        /// Radius in metres around the start temple. Portals and signs farther away are ignored
        /// when scanning, checking for duplicates or looking for missing portals.
        /// </summary>
        private const float Raio = 80f;

        /// <summary>
        /// Layer mask for the solid-overlap tests. -1 means not built yet. Desobstrui and
        /// PortalCabeNaSala fill it on first use. Livre relies on Desobstrui having filled it
        /// before calling.
        /// </summary>
        private static int _mascaraSolido = -1;

        // Pedras iniciais deste mundo (StartTemple); sem ele, não sei onde é o spawn.
        private static bool Spawn(out Vector3 templo)
        {
            // Start from zero so callers get a defined value when the lookup fails.
            templo = Vector3.zero;
            // Returns false when there is no ZoneSystem yet or when the world has no StartTemple
            // icon. Every caller stops at that point.
            return ZoneSystem.instance != null && ZoneSystem.instance.GetLocationIcon("StartTemple", out templo);
        }

        // Sem acento e em minúsculas, para comparar textos vindos do jogo.
        private static string Normaliza(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder(s.Length);
            // FormD splits each accented letter into a base letter plus a combining mark, and the
            // loop drops those marks. For example, "Emissário" becomes "emissario" and "Facções"
            // becomes "faccoes".
            string decomposto = s.Normalize(NormalizationForm.FormD);
            foreach (char c in decomposto)
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                    sb.Append(char.ToLowerInvariant(c));
            return sb.ToString();
        }

        // Leilão saiu do mod na 2.0.9. Este nome continua reconhecido
        // para a placa vir com mensagem própria em ColocaMoradores.
        internal static string PapelDaPlaca(string texto)
        {
            string t = Normaliza(texto);
            if (t.Length == 0) return "";
            // Order matters because the first match wins. The auction test runs first, and
            // merchant is tested before quests, so "Loja de missões" gives "merchant".
            if (t.Contains("leila") || t.Contains("leilo")) return "auction";
            if (t.Contains("mercador") || t.Contains("loja") || t.Contains("comercio")) return "merchant";
            // "Missões" normalises to "missoes" and matches here, and "Emissário" matches through
            // "emissar".
            if (t.Contains("emissar") || t.Contains("missa") || t.Contains("missoes")) return "quests";
            if (t.Contains("arauto") || t.Contains("facc") || t.Contains("faccoes")) return "faction";
            return "";
        }

        // "bioma 4" → tier 4; o nome da cidade → o mesmo tier. Acento e caixa não importam.
        // Sem nenhum dos dois, 0.
        internal static int TierDaEtiqueta(string tag)
        {
            // Trimmed after normalising, so " Bioma 4 " and "bioma 4" give the same result.
            string t = Normaliza(tag).Trim();
            if (t.Length == 0) return 0;
            // An exact match with a city's normalised name wins before any digits are read.
            for (int i = 0; i < CitySystem.Defs.Length; i++)
                if (t == Normaliza(CitySystem.Defs[i].Name)) return CitySystem.Defs[i].Tier;
            StringBuilder dig = new StringBuilder();
            // Gathers every digit in the tag, wherever it appears. "bioma 4" gives "4", but
            // "portal 1-2" gives "12".
            foreach (char c in t) if (c >= '0' && c <= '9') dig.Append(c);
            int n;
            // The number must lie between 1 and the count of city definitions, or the result is 0.
            // With 8 definitions, "12" gives 0. A digit run too long for an int also fails
            // TryParse and gives 0.
            return dig.Length > 0 && int.TryParse(dig.ToString(), out n) && n >= 1 && n <= CitySystem.Defs.Length
                ? n : 0;
        }

        /// <summary>
        /// Replaces the player-built wooden portals near the spawn with city portals that keep the
        /// same position and rotation. Each portal's tier is read from its name through
        /// TierDaEtiqueta. With aplicar off, it only reports the planned swaps.
        /// </summary>
        internal static List<string> TrocaPortais(bool aplicar)
        {
            List<string> rep = new List<string>();
            if (!Spawn(out Vector3 templo)) { rep.Add("Nao achei as pedras iniciais neste mundo."); return rep; }
            if (ZNetScene.instance == null) { rep.Add("Cena ainda nao pronta."); return rep; }
            GameObject prefab = ZNetScene.instance.GetPrefab("portal_wood");
            if (prefab == null) { rep.Add("Prefab 'portal_wood' nao encontrado."); return rep; }

            // trocados counts swaps actually done, semTier counts portals whose name gave no tier,
            // and jaSao counts portals already flagged as the mod's own.
            int trocados = 0, semTier = 0, jaSao = 0;
            foreach (TeleportWorld portal in UnityEngine.Object.FindObjectsByType<TeleportWorld>(FindObjectsSortMode.None))
            {
                if (portal == null) continue;
                ZNetView nv = portal.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) continue;
                Vector3 pos = portal.transform.position;
                if (Vector3.Distance(pos, templo) > Raio) continue;

                ZDO zdo = nv.GetZDO();
                // A portal whose ZDO has mmo_city_portal set is counted and skipped, so running
                // this again leaves it untouched.
                if (zdo.GetBool("mmo_city_portal", false)) { jaSao++; continue; }

                string tag = zdo.GetString(ZDOVars.s_tag, "");
                int tier = TierDaEtiqueta(tag);
                CityDef def = CitySystem.ByTier(tier);
                // An unrecognised portal is kept and only reported. It gets a line in rep, which
                // the preview summary relies on.
                if (def == null) { semTier++; rep.Add($"  sem tier reconhecido: portal em {pos:F0} com o nome \"{tag}\" -- " +
                    "renomeie com o numero do bioma (1 a 8) ou o nome da cidade."); continue; }
                rep.Add($"  \"{tag}\" -> [{tier}] {def.Name}, em {pos:F0}");

                if (aplicar)
                {
                    GameObject novo = CitySystem.SpawnPortal(prefab, pos, portal.transform.rotation,
                        $"mmo_city_{tier}", "Portal: " + def.Name);
                    // The old portal is destroyed only after the new one exists, so a failed spawn
                    // leaves the player's portal in place.
                    if (novo == null) { rep.Add("    falhou ao criar o portal de cidade; o seu ficou de pe."); continue; }
                    // Takes ownership of the old portal's ZDO before asking ZNetScene to destroy
                    // it.
                    nv.ClaimOwnership();
                    ZNetScene.instance.Destroy(portal.gameObject);
                    trocados++;
                }
            }

            // In preview, rep has one line per recognised portal and one per unrecognised portal,
            // and the summary is not added yet. rep.Count - semTier is therefore the number that
            // would be swapped. For example, 5 lines with 2 unrecognised gives 3.
            rep.Add(aplicar
                ? $"{trocados} portal(is) trocado(s); {semTier} sem tier reconhecido; {jaSao} ja era(m) do mod."
                : $"{rep.Count - semTier} portal(is) encontrado(s) para trocar; {semTier} sem tier reconhecido; {jaSao} ja era(m) do mod. " +
                  "Rode 'mmo_city portais aplicar' para trocar de verdade.");
            return rep;
        }

        // O atelie: sala onde o criador marca com placas e portais de madeira
        // o que a cidade deve ter, e depois salva o molde.
        internal static List<string> AtelieDaCidade(bool nivelar)
        {
            // If an atelier room already exists near the start stones, this teleports the player
            // into it. Otherwise it builds one with CityInterior.GaranteSala first. Either way it
            // returns instructions for marking the room with signs and portals.
            List<string> rep = new List<string>();
            Player p = Player.m_localPlayer;
            if (p == null) { rep.Add("Nenhum personagem ativo."); return rep; }

            if (!CityInterior.CentroDoBolso(out Vector3 origem)) { rep.Add("Nao achei as pedras iniciais para ancorar o atelie."); return rep; }

            // Ja tem sala do mod? So leva pra dentro.
            if (CityInterior.SalaEm(origem, out Room ja))
            {
                // Probe height half a metre below the room's top, taking the room position as its
                // centre. For a room at y 5000 with height 10, this is 5004.5. Piso then finds the
                // floor below that point.
                float piso = ja.transform.position.y + ja.m_size.y * 0.5f - 0.5f;
                Vector3 dentro = ja.transform.position;
                // If no floor is found, the room's centre height is used as it is.
                if (CityInterior.Piso(dentro, piso, out float chao)) dentro.y = chao;
                // The 1.5 m lift keeps the player from arriving inside the floor.
                p.TeleportTo(dentro + new Vector3(0f, 1.5f, 0f), Quaternion.identity, true);
                rep.Add($"Indo para o atelie ({ja.gameObject.name}, {ja.m_size.x}x{ja.m_size.y}x{ja.m_size.z}).");
                rep.Add("Marque com PLACAS (Mercador, Emissario, Arauto) e DOIS portais de madeira:");
                rep.Add("  um chamado \"portal-cidade\" (liga as pedras do respawn)");
                rep.Add("  um chamado \"portal-boss\" (liga ao altar do chefe daquele bioma)");
                rep.Add("Depois fique no centro e rode 'mmo_molde salvar cidade'.");
                return rep;
            }

            if (!CityInterior.GaranteSala(origem, out Vector3 centroSala, out string erro))
            { rep.Add("Nao consegui construir a sala do atelie: " + erro); return rep; }

            p.TeleportTo(centroSala + new Vector3(0f, 1.5f, 0f), Quaternion.identity, true);
            rep.Add($"Sala do atelie construida em {centroSala:F0}. Voce esta indo para dentro dela.");
            rep.Add("Marque com PLACAS (Mercador, Emissario, Arauto) e DOIS portais: \"portal-cidade\" e \"portal-boss\".");
            rep.Add("Depois fique no centro e rode 'mmo_molde salvar cidade'.");
            return rep;
        }

        // Portal de volta junto ao altar do chefe, num ponto em volta dele no nível do altar.
        internal static bool LiberaPortalDoAltar(CityDef def, Vector3? altarConhecido = null)
        {
            // Returns true only when a new return portal was spawned. It returns false for a
            // missing definition, an unknown altar, an existing portal, a missing prefab or no
            // suitable spot.
            if (def == null || ZNetScene.instance == null) return false;
            // A caller-supplied altar position skips the lookup. Otherwise the anchor is searched
            // from the local player's position, or from the origin when there is no player.
            Vector3? altar = altarConhecido ?? CitySystem.AnchorPositionFor(def.Tier,
                Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero, out _);
            if (altar == null) return false;

            // Já existe portal de volta perto do altar: nada a fazer.
            string tagVolta = $"mmo_boss_{def.Tier}";
            foreach (TeleportWorld portal in UnityEngine.Object.FindObjectsByType<TeleportWorld>(FindObjectsSortMode.None))
            {
                ZNetView nv = portal != null ? portal.GetComponent<ZNetView>() : null;
                if (nv == null || !nv.IsValid()) continue;
                if (Vector3.Distance(portal.transform.position, altar.Value) > 60f) continue;
                // A portal already tagged mmo_boss_N within 60 m of the altar counts as this
                // tier's return portal, so nothing is added.
                if (nv.GetZDO().GetString(ZDOVars.s_tag, "") == tagVolta) return false;
            }

            GameObject prefab = ZNetScene.instance.GetPrefab("portal_wood");
            if (prefab == null) return false;

            Vector3 local = Vector3.zero, rot = Vector3.zero;
            bool escolhido = false;
            // First tries the 8 compass points at 14 m that lie within 3 m of the altar's height.
            // If none qualify, it tries again allowing 6 m. The first match wins, and i = 2 means
            // 90° (east of the altar).
            foreach (float tolY in new[] { 3f, 6f })
            {
                for (int i = 0; i < 8 && !escolhido; i++)
                {
                    Vector3 l = Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward * 14f;
                    Vector3 q = altar.Value + l;
                    // A point where terrain height cannot be read, such as a chunk not loaded, is
                    // skipped.
                    if (!Ground.HeightTerreno(q, out float yq)) continue;
                    if (Mathf.Abs(yq - altar.Value.y) > tolY) continue;
                    // Despite its name, rot holds the chosen position, snapped to terrain height.
                    // local keeps the offset so the portal can face back toward the altar.
                    local = l; q.y = yq; rot = q; escolhido = true;
                }
                if (escolhido) break;
            }
            if (!escolhido)
            {
                Plugin.Log.LogWarning($"[Cidade] portal do altar de {def.Name}: nenhum ponto no nivel do altar " +
                    $"em volta de {altar.Value:F0} (terreno carregado?).");
                return false;
            }
            Quaternion rotPortal = Quaternion.LookRotation(-local);  // tela olha para dentro do altar: chega de frente para ele
            // The spot may be moved, and the facing re-aimed, if the ground there is obstructed.
            rot = Desobstrui(rot, ref rotPortal, altar.Value);
            GameObject portal2 = CitySystem.SpawnPortal(prefab, rot, rotPortal, tagVolta, "Portal: " + def.Name);
            if (portal2 != null)
                Plugin.Log.LogInfo($"[Cidade] portal do altar de {def.Name} em {rot:F0}.");
            return portal2 != null;
        }

        // Chave global que marca o portal do spawn posto à mão para um tier.
        internal static string ChavePortalManual(int tier)
        {
            // For example, tier 3 gives "mmo_spawnportal_3". LiberaPortal refuses to place an
            // automatic portal for a tier while this global key is set.
            return $"mmo_spawnportal_{tier}";
        }

        // Põe o portal do spawn de um tier onde o jogador está, virado para onde ele olha.
        internal static bool PortalAqui(int tier, Player p)
        {
            CityDef def = CitySystem.ByTier(tier);
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("portal_wood") : null;
            if (def == null || p == null || prefab == null) return false;

            // Flattened so the portal stands upright even when the player looks up or down. A
            // near-vertical view leaves almost no horizontal part, so identity rotation is used.
            Vector3 frente = p.transform.forward;
            frente.y = 0f;
            Quaternion giro = frente.sqrMagnitude > 0.01f ? Quaternion.LookRotation(frente.normalized) : Quaternion.identity;
            Vector3 pos = p.transform.position;
            // Placed exactly at the player's feet, with no obstruction check.
            bool ok = CitySystem.SpawnPortal(prefab, pos, giro, $"mmo_city_{tier}", "Portal: " + def.Name) != null;
            if (ok)
                Plugin.Log.LogInfo($"[Cidade] portal do spawn para {def.Name} posto a mao em {pos:F1}.");
            return ok;
        }

        // Portal de uma cidade nas pedras do spawn: no lugar marcado no molde "spawn" ou,
        // sem marca, num leque em volta das pedras.
        internal static bool LiberaPortal(CityDef def)
        {
            // Placement order is: manual-key check, temple lookup, duplicate check within Raio,
            // mould mark, then fan fallback. It returns true only when a portal was spawned.
            if (def == null || ZNetScene.instance == null) return false;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(ChavePortalManual(def.Tier)))
            {
                Plugin.Log.LogInfo("[Cidade] " + def.Name + ": portal do spawn foi posto a mao (refundar); nao crio outro.");
                return false;
            }
            if (!Spawn(out Vector3 templo)) return false;

            string tag = $"mmo_city_{def.Tier}";
            foreach (TeleportWorld portal in UnityEngine.Object.FindObjectsByType<TeleportWorld>(FindObjectsSortMode.None))
            {
                ZNetView nv = portal != null ? portal.GetComponent<ZNetView>() : null;
                if (nv == null || !nv.IsValid()) continue;
                if (Vector3.Distance(portal.transform.position, templo) > Raio) continue;
                // A portal with this tier's mmo_city_N tag already near the stones stops creation,
                // so repeated calls do not stack portals.
                if (nv.GetZDO().GetString(ZDOVars.s_tag, "") == tag) return false;
            }

            GameObject prefab = ZNetScene.instance.GetPrefab("portal_wood");
            if (prefab == null) return false;
            // The temple height is snapped to the terrain so that mould offsets and the fan spot
            // start from ground level.
            if (Ground.HeightTerreno(templo, out float yTemplo)) templo.y = yTemplo;

            Vector3 pos = Vector3.zero;
            Quaternion giro = Quaternion.identity;
            bool doMolde = false;
            // Uses the first marked piece in the "spawn" mould whose Prefab is "portal" plus the
            // tier, for example "portal4". Its Local offset is measured from the temple.
            foreach (CityMold.Peca peca in CityMold.Carregar("spawn"))
            {
                if (!peca.Marca || peca.Prefab != $"portal{def.Tier}") continue;
                pos = templo + peca.Local;
                giro = peca.Giro;
                doMolde = true;
                break;
            }
            if (!doMolde)
            {
                // Fan behind the stones, 12 m out, one 25° step per tier on either side of tier 5.
                // Tier 5 gives 180°, tier 2 gives 105° and tier 8 gives 255°.
                float ang = 180f + (def.Tier - 5) * 25f;
                Vector3 l = Quaternion.Euler(0f, ang, 0f) * Vector3.forward * 12f;
                pos = templo + l;
                // Unlike the mould path, the fan path gives up when terrain height is unavailable
                // at the spot.
                if (!Ground.HeightTerreno(pos, out float y)) return false;
                pos.y = y;
                // Facing -l turns the portal toward the temple.
                giro = Quaternion.LookRotation(-l);
            }
            pos = Desobstrui(pos, ref giro, templo);
            bool ok = CitySystem.SpawnPortal(prefab, pos, giro, tag, "Portal: " + def.Name) != null;
            if (ok)
                Plugin.Log.LogInfo($"[Cidade] portal para {def.Name} liberado no spawn em {pos:F0}" +
                    (doMolde ? " (lugar do molde)." : " (leque padrao)."));
            return ok;
        }

        // Tira a vegetação e, se o lugar estiver obstruído, procura uma vaga a 6 m em volta,
        // no mesmo nível, virada para o templo. Acima de 3000 m a posição é numa sala.
        internal static Vector3 Desobstrui(Vector3 pos, ref Quaternion rot, Vector3 templo)
        {
            // Builds the mask here so that Livre, which uses it, can run.
            if (_mascaraSolido < 0) _mascaraSolido = Mascara();
            // Heights above 3000 m are treated as inside a room, where floors are found with
            // CityInterior.Piso instead of terrain height.
            if (pos.y > 3000f) return DesobstruiNaSala(pos, ref rot, templo);

            // Clears vegetation within 2.5 m before testing, so grass and trees do not make the
            // spot look blocked.
            CitySystem.ClearVegetation(pos, 2.5f, true);
            if (Livre(pos)) return pos;

            // Tries 8 points 6 m away at 45° steps. A point is used only if its terrain is within
            // 1.5 m of the original height, and each one has its vegetation cleared before the
            // test.
            for (int i = 0; i < 8; i++)
            {
                Vector3 desvio = Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward * 6f;
                Vector3 q = pos + desvio;
                if (!Ground.HeightTerreno(q, out float yq) || Mathf.Abs(yq - pos.y) > 1.5f) continue;
                q.y = yq;
                CitySystem.ClearVegetation(q, 2.5f, true);
                if (!Livre(q)) continue;
                Vector3 olhar = templo - q;
                olhar.y = 0f;
                // A moved portal is turned to face the temple horizontally. The rotation is left
                // alone if the point sits directly above or below it.
                if (olhar.sqrMagnitude > 0.01f) rot = Quaternion.LookRotation(olhar.normalized);
                Plugin.Log.LogInfo($"[Cidade] o lugar do molde estava obstruido; portal movido {Vector3.Distance(pos, q):0.0} m para {q:F0}.");
                return q;
            }
            Plugin.Log.LogWarning($"[Cidade] portal em {pos:F0}: lugar obstruido e nenhuma das 8 vagas serviu. " +
                "Nasceu no lugar do molde mesmo -- pode ficar dentro de pedra.");
            // If every alternative fails, the original spot is returned even though it is blocked.
            return pos;
        }

        // Na sala: vagas em anéis de 2, 4 e 6 m; sem nenhuma, o portal fica no centro da sala.
        private static Vector3 DesobstruiNaSala(Vector3 pos, ref Quaternion rot, Vector3 centro)
        {
            // Keeps the given rotation on every ring attempt and only moves the position.
            if (PortalCabeNaSala(pos, rot)) return pos;

            // Rings of 2, 4 and 6 m with 16 directions each, 22.5° apart, nearest ring first.
            // Floors are probed from 3 m above pos and must be within 1 m of its height.
            foreach (float dist in new[] { 2f, 4f, 6f })
            {
                for (int i = 0; i < 16; i++)
                {
                    Vector3 q = pos + Quaternion.Euler(0f, i * 22.5f, 0f) * Vector3.forward * dist;
                    if (!CityInterior.Piso(q, pos.y + 3f, out float yq) || Mathf.Abs(yq - pos.y) > 1f) continue;
                    q.y = yq;
                    if (!PortalCabeNaSala(q, rot)) continue;
                    Plugin.Log.LogInfo($"[Cidade] portal da sala movido {dist:0} m (o lugar do molde estava obstruido) para {q:F1}.");
                    return q;
                }
            }

            // Last resort: the centre passed in, dropped to the floor found below it.
            Vector3 meio = centro;
            if (CityInterior.Piso(meio, meio.y + 3f, out float chao)) meio.y = chao;
            Vector3 olhar = pos - meio;
            olhar.y = 0f;
            // In the room centre, the portal is turned to face the direction of the original
            // blocked spot.
            if (olhar.sqrMagnitude > 0.01f) rot = Quaternion.LookRotation(olhar.normalized);
            Plugin.Log.LogWarning($"[Cidade] nenhuma vaga livre para o portal perto de {pos:F0}; ele fica no centro da sala, {meio:F1}.");
            return meio;
        }

        // O portal cabe se o volume dele está vazio, há piso embaixo e, 2 m à frente,
        // piso no mesmo nível e espaço para chegar.
        internal static bool PortalCabeNaSala(Vector3 pos, Quaternion rot)
        {
            if (_mascaraSolido < 0) _mascaraSolido = Mascara();
            // The box is centred 1.8 m up with half extents 1.1 × 0.8 × 0.6. It covers 1.0 to 2.6
            // m above pos and is turned with the portal.
            if (Physics.OverlapBox(pos + Vector3.up * 1.8f, new Vector3(1.1f, 0.8f, 0.6f), rot,
                    _mascaraSolido, QueryTriggerInteraction.Ignore).Length != 0) return false;
            // Needs a floor within 1 m of pos.y when probing from 3 m above.
            if (!CityInterior.Piso(pos, pos.y + 3f, out float chao) || Mathf.Abs(chao - pos.y) > 1f) return false;

            // The arrival point is 2 m in front of the portal along its facing. It needs level
            // floor and an empty 1 × 1.6 × 1 m box centred 1.2 m up.
            Vector3 frente = pos + rot * Vector3.forward * 2f;
            return CityInterior.Piso(frente, pos.y + 3f, out float chaoFrente) && Mathf.Abs(chaoFrente - pos.y) <= 1f
                && Physics.OverlapBox(frente + Vector3.up * 1.2f, new Vector3(0.5f, 0.8f, 0.5f), rot,
                    _mascaraSolido, QueryTriggerInteraction.Ignore).Length == 0;
        }

        private static int Mascara()
        {
            return LayerMask.GetMask(new[] { "static_solid", "Default", "piece", "vehicle", "terrain" });
        }

        // Livre: nada sólido no volume do portal e o chão em volta (1,5 m) plano e no nível dele.
        private static bool Livre(Vector3 pos)
        {
            // Same volume as in PortalCabeNaSala, but axis-aligned, because the final rotation is
            // not known here.
            if (Physics.OverlapBox(pos + Vector3.up * 1.8f, new Vector3(1.1f, 0.8f, 0.6f), Quaternion.identity,
                    _mascaraSolido, QueryTriggerInteraction.Ignore).Length != 0) return false;

            // Samples terrain 1.5 m away to the north, east, south and west. Samples that cannot
            // be read are skipped.
            float min = float.MaxValue, max = float.MinValue;
            for (int i = 0; i < 4; i++)
            {
                if (!Ground.HeightTerreno(pos + Quaternion.Euler(0f, i * 90f, 0f) * Vector3.forward * 1.5f, out float y)) continue;
                if (y < min) min = y;
                if (y > max) max = y;
            }
            // With no readable sample, min stays above max and the spot counts as free.
            if (min > max) return true;
            // Example: samples of 10.2, 10.8, 10.5 and 10.4 with pos.y 10.3 give a spread of 0.6
            // and a top 0.5 above pos, so the spot is free.
            return max - min <= 1f && Mathf.Abs(max - pos.y) <= 1f;
        }

        // Recria no spawn os portais de cidade (tier 2 em diante) que sumiram, num leque atrás das pedras.
        internal static List<string> CriaPortaisQueFaltam(bool aplicar)
        {
            // Recreates the spawn-side portals that are missing for tiers other than 1. Unlike
            // LiberaPortal, it ignores the manual-portal key and skips the obstruction check.
            List<string> rep = new List<string>();
            if (!Spawn(out Vector3 templo)) { rep.Add("Nao achei as pedras iniciais neste mundo."); return rep; }
            if (ZNetScene.instance == null) { rep.Add("Cena ainda nao pronta."); return rep; }
            GameObject prefab = ZNetScene.instance.GetPrefab("portal_wood");
            if (prefab == null) { rep.Add("Prefab 'portal_wood' nao encontrado."); return rep; }

            HashSet<string> tags = new HashSet<string>(StringComparer.Ordinal);
            foreach (TeleportWorld portal in UnityEngine.Object.FindObjectsByType<TeleportWorld>(FindObjectsSortMode.None))
            {
                ZNetView nv = portal != null ? portal.GetComponent<ZNetView>() : null;
                if (nv == null || !nv.IsValid()) continue;
                if (Vector3.Distance(portal.transform.position, templo) > Raio) continue;
                // Records the tag of every portal within Raio, empty tags included. Only exact
                // mmo_city_N tags affect what counts as missing.
                tags.Add(nv.GetZDO().GetString(ZDOVars.s_tag, ""));
            }

            List<CityDef> faltam = new List<CityDef>();
            foreach (CityDef def in CitySystem.Defs)
                if (def.Tier != 1 && !tags.Contains($"mmo_city_{def.Tier}")) faltam.Add(def);
            if (faltam.Count == 0) { rep.Add("Todos os portais de cidade ja existem no spawn."); return rep; }

            int total = faltam.Count, indice = 0, criados = 0;
            foreach (CityDef def in faltam)
            {
                // Centres the fan on 180°, 25° apart, across only the missing tiers. With 3
                // missing, indices 0, 1 and 2 give 155°, 180° and 205°.
                float ang = 180f + (indice - (total - 1) / 2f) * 25f;
                Vector3 l = Quaternion.Euler(0f, ang, 0f) * Vector3.forward * 12f;
                Vector3 pos = templo + l;
                // The index advances before the terrain check, so a tier skipped for unloaded
                // terrain keeps its slot and the others do not shift.
                indice++;
                if (!Ground.HeightTerreno(pos, out float y))
                {
                    rep.Add($"  [{def.Tier}] {def.Name}: terreno nao carregado em {pos:F0}; chegue perto e repita.");
                    continue;
                }
                pos.y = y;
                rep.Add($"  [{def.Tier}] {def.Name} em {pos:F0}");
                // Faces -l, toward the stones. Only portals that spawn successfully are counted.
                if (aplicar && CitySystem.SpawnPortal(prefab, pos, Quaternion.LookRotation(-l),
                        $"mmo_city_{def.Tier}", "Portal: " + def.Name) != null)
                    criados++;
            }

            rep.Add(aplicar
                ? $"{criados} portal(is) recriado(s). A ligacao volta sozinha: o par de cada um continua na cidade."
                : "Nada foi criado. Rode 'mmo_city portais criar aplicar' para recriar.");
            return rep;
        }

        private static string NomeDoPapel(string papel)
        {
            CityDef vila = CitySystem.ByTier(1);
            // Falls back to a fixed village name when there is no tier 1 definition.
            string nome = vila != null ? vila.Name : "Vila do Vale";
            switch (papel)
            {
                case "merchant": return "Mercador de " + nome;
                case "quests": return "Emissario de " + nome;
                case "faction": return "Arauto das Faccoes";
                // Unknown roles, including "auction", get an empty name.
                default: return "";
            }
        }

        private static string PrefabDoPapel(string papel)
        {
            CityDef vila = CitySystem.ByTier(1);
            switch (papel)
            {
                // The prefab comes from the tier 1 definition, with a fixed fallback. The faction
                // role always uses the same prefab, and unknown roles get null.
                case "merchant": return vila != null ? vila.MerchantPrefab : "Haldor";
                case "quests": return vila != null ? vila.QuestPrefab : "Hildir";
                case "faction": return "Hildir";
                default: return null;
            }
        }

        // Põe na vila, à frente de cada placa, o morador que ela pede (um de cada papel).
        internal static List<string> ColocaMoradores(bool aplicar)
        {
            // Places one NPC for each sign role near the spawn, 1.5 m in front of its sign. Roles
            // already held by a village trader, or placed earlier in this run, are skipped.
            List<string> rep = new List<string>();
            if (!Spawn(out Vector3 templo)) { rep.Add("Nao achei as pedras iniciais neste mundo."); return rep; }
            if (ZNetScene.instance == null) { rep.Add("Cena ainda nao pronta."); return rep; }

            HashSet<string> existentes = new HashSet<string>(StringComparer.Ordinal);
            foreach (Trader trader in UnityEngine.Object.FindObjectsByType<Trader>(FindObjectsSortMode.None))
            {
                ZNetView nv = trader != null ? trader.GetComponent<ZNetView>() : null;
                if (nv == null || !nv.IsValid()) continue;
                // A trader counts as a village resident only if its ZDO has mmo_city equal to 1.
                // Its mmo_city_role value is then taken as the role already filled.
                if (nv.GetZDO().GetInt("mmo_city", 0) == 1)
                    existentes.Add(nv.GetZDO().GetString("mmo_city_role", ""));
            }

            int colocados = 0, semPapel = 0;
            foreach (Sign placa in UnityEngine.Object.FindObjectsByType<Sign>(FindObjectsSortMode.None))
            {
                if (placa == null) continue;
                ZNetView nv = placa.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) continue;
                Vector3 pos = placa.transform.position;
                if (Vector3.Distance(pos, templo) > Raio) continue;

                string texto = nv.GetZDO().GetString(ZDOVars.s_text, "");
                string papel = PapelDaPlaca(texto);
                if (papel.Length == 0)
                {
                    semPapel++;
                    rep.Add($"  placa em {pos:F0} com o texto \"{texto}\" -- nao reconheci o papel " +
                        "(use Mercador, Emissario ou Arauto).");
                    continue;
                }
                // Matching is by role, not by sign. A second sign for a filled role is reported
                // and skipped.
                if (existentes.Contains(papel)) { rep.Add("  \"" + texto + "\" -> " + papel + ": ja existe, pulei."); continue; }

                Vector3 frente = placa.transform.forward;
                frente.y = 0f;
                // Falls back to world forward when a sign lies flat and has no horizontal facing.
                if (frente.sqrMagnitude < 0.01f) frente = Vector3.forward;
                Vector3 onde = pos + frente.normalized * 1.5f;
                if (!Ground.HeightTerreno(onde, out float y))
                {
                    rep.Add($"  \"{texto}\": terreno ainda nao carregado em {onde:F0}; tente de novo perto.");
                    continue;
                }
                onde.y = y;

                // The auction check comes after the terrain check, so an auction sign on unloaded
                // ground gets the terrain message instead.
                if (papel == "auction")
                {
                    rep.Add("  \"" + texto + "\": a Casa de Leiloes saiu do mod na 2.0.9; placa ignorada.");
                    continue;
                }

                string nomePrefab = PrefabDoPapel(papel);
                GameObject prefab = nomePrefab != null ? ZNetScene.instance.GetPrefab(nomePrefab) : null;
                if (prefab == null) { rep.Add("  \"" + texto + "\" -> prefab '" + nomePrefab + "' nao encontrado."); continue; }

                rep.Add($"  \"{texto}\" -> {papel} ({nomePrefab}) em {onde:F0}");
                if (aplicar)
                {
                    CitySystem.SpawnCityNpc(prefab, onde, pos, 1, papel, NomeDoPapel(papel));
                    // The role is recorded only when applying. In preview, two signs with the same
                    // role are both listed.
                    existentes.Add(papel);
                    colocados++;
                }
            }

            rep.Add(aplicar
                ? $"{colocados} coisa(s) colocada(s); {semPapel} placa(s) sem papel reconhecido."
                : $"{semPapel} placa(s) sem papel reconhecido. Rode 'mmo_city moradores aplicar' para colocar de verdade.");
            return rep;
        }
    }
}
