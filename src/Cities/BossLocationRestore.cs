using System.Collections.Generic;
using UnityEngine;
using ValheimMMO.Config;

namespace ValheimMMO.Cities
{
    /// <summary>
    /// Repara o interior de uma location de chefe que já foi gerada neste mundo.
    ///
    /// Remove o que o mod deixou no bolso do interior (5000m acima da zona do altar)
    /// e repõe os objetos do interior do prefab original da location, gerando de novo
    /// as masmorras que faltam.
    /// </summary>
    internal static class BossLocationRestore
    {
        internal static int Execucoes;
        /// Onde fica o bolso do interior: no centro da zona do altar, 5000m acima.
        internal static Vector3 BolsoAntigo(Vector3 altar)
        {
            Vector3 center = ZoneSystem.GetZonePos(ZoneSystem.GetZone(altar));
            // X and Z come from the zone centre, not the altar, so every altar in one zone maps to
            // the same point.
            return new Vector3(center.x, altar.y + 5000f, center.z);
        }

        /// Remove o que o mod pôs no bolso do interior.
        internal static int RemoveSalaAntiga(Vector3 altar)
        {
            if (ZNetScene.instance == null) return 0;
            Vector3 pocket = BolsoAntigo(altar);
            int n = 0;
            foreach (var nv in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                if (nv == null || !nv.IsValid()) continue;
                Vector3 p = nv.transform.position;
                // Only objects within 150m vertically and 100m horizontally of that point are
                // considered.
                if (Mathf.Abs(p.y - pocket.y) > 150f) continue;
                if (Vector2.Distance(new Vector2(p.x, p.z), new Vector2(pocket.x, pocket.z)) > 100f) continue;
                if (!CityInterior.EhDoMod(nv)) continue;
                // Ownership is claimed first so the network destroy is performed by this peer.
                nv.ClaimOwnership();
                ZNetScene.instance.Destroy(nv.gameObject);
                n++;
            }
            return n;
        }

        /// A location mais próxima do altar, no chão. O que está acima de 2000m não conta.
        internal static Location LocationPerto(Vector3 altar, float raio = 60f)
        {
            // The search radius is also the starting best distance, so nothing farther than it is
            // returned and the result may be null.
            Location best = null; float dMin = raio;
            foreach (var loc in UnityEngine.Object.FindObjectsByType<Location>(FindObjectsSortMode.None))
            {
                if (loc == null) continue;
                if (loc.transform.position.y > 2000f) continue; // foi pro bolso: não conta
                float d = Vector2.Distance(new Vector2(loc.transform.position.x, loc.transform.position.z),
                    new Vector2(altar.x, altar.z));
                if (d < dMin) { dMin = d; best = loc; }
            }
            return best;
        }

        /// Repõe os objetos do interior do prefab original da location, na posição e
        /// rotação da location do mundo. O que já existe no mesmo lugar não é duplicado.
        internal static List<string> RestauraInterior(Location loc)
        {
            var log = new List<string>();
            if (loc == null || ZoneSystem.instance == null || ZDOMan.instance == null || ZNetScene.instance == null)
            {
                log.Add("location nao carregada: chegue perto da entrada do chefe."); return log;
            }

            string nome = Utils.GetPrefabName(loc.gameObject);
            ZoneSystem.ZoneLocation zoneLoc = ZoneSystem.instance.GetLocation(nome);
            if (zoneLoc == null) { log.Add("location '" + nome + "' nao existe na lista do jogo."); return log; }

            // O interior vem do asset original da location.
            zoneLoc.m_prefab.Load();
            GameObject prefab = zoneLoc.m_prefab.Asset;
            Location original = prefab != null ? prefab.GetComponent<Location>() : null;
            if (original == null || original.m_interiorTransform == null)
            { zoneLoc.m_prefab.Release(); log.Add("'" + nome + "' nao tem interior: nada a repor."); return log; }

            Transform modelo = prefab.transform;
            Vector3 pos = loc.transform.position;
            Quaternion rot = loc.transform.rotation;

            var existentes = new List<ZDO>();
            // Snapshot of the ZDOs already in the location's zone and its neighbours, used for the
            // duplicate check.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(pos), new SimulationDistance(1, 0, true), existentes, null);

            int reposto = 0, geradas = 0, ja = 0;
            foreach (var filho in original.m_interiorTransform.GetComponentsInChildren<ZNetView>(true))
            {
                if (filho == null) continue;
                // O que tem `RandomSpawn` não é reposto.
                if (filho.GetComponent<RandomSpawn>() != null) continue;
                Vector3 local = modelo.InverseTransformPoint(filho.transform.position);
                // Maps the child's offset inside the prefab onto the world location's position and
                // rotation.
                Vector3 alvo = pos + (rot * local);
                Quaternion rotacao = rot * (Quaternion.Inverse(modelo.rotation) * filho.transform.rotation);
                string prefabRef = Utils.GetPrefabName(filho.gameObject);

                // Se o mundo já tem o MESMO prefab nesse lugar, repor criaria uma cópia
                // sobreposta. Compara pelo PREFAB + distancia.
                int prefabHash = StringExtensionMethods.GetStableHashCode(prefabRef);
                bool duplicado = false;
                foreach (var z in existentes)
                {
                    if (z == null || z.GetPrefab() != prefabHash) continue;
                    // A same-prefab ZDO within 1.5m of the target counts as already present.
                    if (Vector3.Distance(z.GetPosition(), alvo) < 1.5f) { duplicado = true; break; }
                }
                if (duplicado) { ja++; continue; }

                GameObject novo = UnityEngine.Object.Instantiate(filho.gameObject, alvo, rotacao);
                // O filho do interior pode estar inativo no prefab.
                novo.SetActive(true);
                var novoNv = novo.GetComponent<ZNetView>();
                if (novoNv == null || !novoNv.IsValid()) { UnityEngine.Object.Destroy(novo); log.Add("  " + prefabRef + ": nao consegui criar."); continue; }
                // Persistent so the restored object is saved with the world.
                novoNv.GetZDO().Persistent = true;
                reposto++;

                var dg = novo.GetComponent<DungeonGenerator>();
                if (dg != null)
                {
                    var antigos = new List<ZDO>();
                    // Fresh snapshot taken after earlier children were placed, so those also count
                    // as pre-existing.
                    ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(pos), new SimulationDistance(1, 0, true), antigos, null);
                    // Quem JÁ existia lá antes de gerar continua.
                    var jaExistiam = new HashSet<ZDOID>();
                    foreach (var o in antigos) if (o != null) jaExistiam.Add(o.m_uid);
                    jaExistiam.Add(novoNv.GetZDO().m_uid); // a âncora recém-criada não conta
                    // Set before Generate to the child's local position in the prefab.
                    dg.m_originalPosition = filho.transform.localPosition;
                    dg.Generate(ZoneSystem.SpawnMode.Full);
                    int salas = novo.GetComponentsInChildren<Room>(true).Length;
                    geradas++;
                    // O que era do mesmo prefab E estava na mesma posição E não existia antes
                    // do "Gerar" é duplicata.
                    int sobrando = RemoveDuplicados(pos, antigos, jaExistiam);
                    log.Add($"  masmorra '{prefabRef}' gerada de novo em {alvo:F0}: {salas} sala(s)"
                        + (sobrando > 0 ? $", {sobrando} objeto(s) que ja existiam nao foram duplicados." : "."));
                    Plugin.Log.LogInfo($"[Restauro] {nome}: gerador '{prefabRef}' refeito em {alvo:F1} com {salas} sala(s).");
                }
                else
                    log.Add($"  {prefabRef} reposto em {alvo:F0}.");
            }
            zoneLoc.m_prefab.Release();
            log.Add($"{nome}: {reposto} objeto(s) reposto(s) ({geradas} masmorra(s) gerada(s)), {ja} ja estava(m) la.");
            Plugin.Log.LogInfo($"[Restauro] {nome}: {reposto} reposto(s), {geradas} masmorra(s), {ja} intacto(s).");
            return log;
        }

        /// Apaga o que é do mesmo prefab, na mesma posição de um objeto antigo, e que
        /// NÃO estava lá antes do "Gerar" — a duplicata. Quem já existia antes é intocável.
        private static int RemoveDuplicados(Vector3 pos, List<ZDO> antigos, HashSet<ZDOID> jaExistiam)
        {
            var depois = new List<ZDO>();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(pos), new SimulationDistance(1, 0, true), depois, null);
            int n = 0;
            foreach (var z in depois)
            {
                // Only ZDOs created by this Generate call are candidates for removal.
                if (z == null || jaExistiam.Contains(z.m_uid)) continue; // novo ou pré-existente
                bool era = false;
                foreach (var o in antigos)
                {
                    if (o == null || !o.IsValid()) continue;
                    if (o.GetPrefab() != z.GetPrefab()) continue;
                    // A new object is a duplicate only if an older one of the same prefab sits
                    // within 0.5m.
                    if (Vector3.Distance(o.GetPosition(), z.GetPosition()) >= 0.5f) continue;
                    era = true; break;
                }
                if (!era) continue;
                var inst = ZNetScene.instance.FindInstance(z);
                if (inst != null) { inst.ClaimOwnership(); ZNetScene.instance.Destroy(inst.gameObject); }
                else { z.SetOwner(ZDOMan.GetSessionID()); ZDOMan.instance.DestroyZDO(z); }
                n++;
            }
            return n;
        }

        /// <summary>Tudo numa coisa só: remove a sala antiga do bolso e restaura o interior
        /// da location perto do altar.</summary>
        internal static List<string> Executa(Vector3 altar)
        {
            var log = new List<string>();
            // The old pocket is cleared before the interior is restored.
            int sala = RemoveSalaAntiga(altar);
            log.Add($"sala antiga do Mayheim no interior: {sala} objeto(s) removido(s).");
            // A missing location yields only the "not loaded" message from RestauraInterior.
            log.AddRange(RestauraInterior(LocationPerto(altar, 60f)));
            UltimoResultado = string.Join(" | ", log);
            Execucoes++;
            return log;
        }

        internal static string UltimoResultado = "";
    }
}
