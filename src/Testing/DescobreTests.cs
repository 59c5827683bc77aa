/*
 * Runs diagnostic measurements of building pieces and reports them mostly as MmoTest notes. Medir
 * instantiates a prefab far below the world with network initialisation off, takes the bounds of
 * the solid colliders, and destroys the instance at once. Grades and Pivos feed piece names into
 * Medir and report sizes and pivot heights. Afundamento skips Medir: it measures the village's
 * placed city pieces against the terrain and only fails if some are buried.
 */
using System.Collections;
using UnityEngine;

namespace ValheimMMO.Testing
{
    /// <summary>Investigacao: dimensoes reais das pecas, altura dos pivos
    /// e se alguma peca da vila esta enterrada.</summary>
    internal static class DescobreTests
    {
        private const string G = "descobre";

        internal static void Registrar()
        {
            MmoTest.Registrar(G, "pecas de grade e cerca disponiveis", (MmoTest.Caso)Grades);
            MmoTest.Registrar(G, "pivo acima da base das pecas que afundam", (MmoTest.Caso)Pivos);
            MmoTest.Registrar(G, "nenhuma peca da vila esta enterrada", (MmoTest.Caso)Afundamento);
        }

        /// <summary>
        /// Returns false when there is no scene or no prefab, or when nothing could be measured.
        /// The union of non-trigger colliders is preferred. Enabled renderers are used only when
        /// there is no solid collider.
        /// </summary>
        private static bool Medir(string prefabName, out Bounds caixa, out Vector3 origem)
        {
            caixa = default;
            // The instance is placed at y = -5000, far from anything in play. Because the pivot
            // sits exactly at origem, callers can measure heights relative to it.
            origem = new Vector3(0f, -5000f, 0f);
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            if (prefab == null) return false;
            GameObject inst = null;
            // Network initialisation stays off only while the instance exists. The finally block
            // turns it back on and destroys the instance even if measuring throws.
            ZNetView.m_forceDisableInit = true;
            try
            {
                inst = Object.Instantiate(prefab, origem, Quaternion.identity);
                bool tem = false;
                foreach (var c in inst.GetComponentsInChildren<Collider>())
                {
                    if (c == null || c.isTrigger) continue;
                    if (!tem) { caixa = c.bounds; tem = true; }
                    else caixa.Encapsulate(c.bounds);
                }
                if (!tem)
                {
                    foreach (var r in inst.GetComponentsInChildren<Renderer>())
                    {
                        if (r == null || !r.enabled) continue;
                        if (!tem) { caixa = r.bounds; tem = true; }
                        else caixa.Encapsulate(r.bounds);
                    }
                }
                return tem;
            }
            finally
            {
                ZNetView.m_forceDisableInit = false;
                // DestroyImmediate removes the instance before the next Medir call, instead of
                // waiting for the end of the frame.
                if (inst != null) Object.DestroyImmediate(inst);
            }
        }

        private static IEnumerator Grades() // 1
        {
            if (ZNetScene.instance == null) { MmoTest.Ok(false, "sem cena"); yield break; }
            // A prefab is listed if its name contains any of these fragments, ignoring case, and
            // it has a Piece component.
            string[] pistas = { "grate", "rail", "iron", "fence", "stake", "bars" };
            var nomes = new System.Collections.Generic.List<string>();
            foreach (var pref in ZNetScene.instance.m_prefabs)
            {
                if (pref == null) continue;
                var n = pref.name;
                bool hit = false;
                foreach (var p in pistas)
                    if (n.IndexOf(p, System.StringComparison.OrdinalIgnoreCase) >= 0) { hit = true; break; }
                if (!hit) continue;
                if (pref.GetComponent<Piece>() == null) continue;   // so o que se constroi
                nomes.Add(n);
            }
            nomes.Sort();
            MmoTest.Nota($"{nomes.Count} peca(s) construivel(is) com nome de grade/cerca/ferro:");
            foreach (var n in nomes)
            {
                if (!Medir(n, out var b, out _)) { MmoTest.Nota($"  {n}: nao medi"); continue; }
                MmoTest.Nota($"  {n}: {b.size.x:0.##} x {b.size.y:0.##} x {b.size.z:0.##} m");
                // Yields after each measured piece, so instantiating many prefabs is spread over
                // frames.
                yield return null;
            }
        }

        private static IEnumerator Pivos() // 2
        {
            string[] alvos =
            {
                "portal_wood", "piece_chest_wood", "hearth",
                "stone_floor", "stone_floor_2x2", "stone_pillar", "stone_arch",
                "piece_banner01", "piece_groundtorch", "wood_fence", "wood_gate",
                "iron_grate", "stone_wall_1x1", "stone_wall_2x1", "stone_wall_4x2", "stone_stair",
                "blackmarble_2x2x1", "blackmarble_1x1", "blackmarble_column_3"
            };
            foreach (var n in alvos)
            {
                if (!Medir(n, out var b, out var o)) { MmoTest.Nota($"{n}: prefab nao existe ou nao mede"); continue; }
                // Heights relative to the pivot. If b.min.y is -5000.5 and b.max.y is -4998, the
                // pivot is 0.5 m above the base, 2 m below the top, and the total height is 2.5 m.
                float pivoAcima = o.y - b.min.y;          // base ao pivo
                float topoAcima = b.max.y - o.y;          // pivo ao topo
                MmoTest.Nota($"{n}: pivo {pivoAcima:0.##} m acima da base, " +
                             $"{topoAcima:0.##} m acima do pivo (altura total {b.size.y:0.##} m)");
                yield return null;
            }
        }

        private static IEnumerator Afundamento() // 3
        {
            Vector3? preparado = null;
            // PreparaVila reports the village centre through the callback. If it stays null, the
            // case ends without recording any result.
            yield return VilaTests.PreparaVila(v => preparado = v);
            if (preparado == null) yield break;
            Vector3 vila = preparado.Value;

            float pior = 0f;
            string qual = "";
            int afundadas = 0;
            int total = 0;
            foreach (var net in Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                if (net == null || !net.IsValid()) continue;
                var zdo = net.GetZDO();
                // Only objects whose ZDO carries the "mmo_city_piece" flag and that lie within 30
                // m of the village centre are measured.
                if (zdo == null || !zdo.GetBool("mmo_city_piece", false)) continue;
                var go = net.gameObject;
                var pos = go.transform.position;
                if (Vector3.Distance(pos, vila) > 30f) continue;

                Bounds caixa = default;
                bool tem = false;
                foreach (var c in go.GetComponentsInChildren<Collider>())
                {
                    if (c == null || c.isTrigger) continue;
                    if (!tem) { caixa = c.bounds; tem = true; }
                    else caixa.Encapsulate(c.bounds);
                }
                if (!tem) continue;
                // Pieces with no solid collider, or whose ground height cannot be read, are left
                // out of the total.
                if (!ZoneSystem.instance.GetGroundHeight(pos, out float solo))
                    continue;
                total++;
                // A positive value means the base is underground. With ground at 10.0 and a base
                // at 9.8, abaixo is 0.2, which exceeds the 0.15 m tolerance and counts as buried.
                float abaixo = solo - caixa.min.y;
                if (abaixo > 0.15f)
                {
                    afundadas++;
                    if (abaixo > pior)
                    {
                        pior = abaixo;
                        var n = go.name;
                        // Removes the "(Clone)" suffix and everything after it, so the worst piece
                        // is reported by its prefab name.
                        int cut = n.IndexOf("(Clone)", System.StringComparison.Ordinal);
                        qual = cut >= 0 ? n.Substring(0, cut) : n;
                    }
                }
            }
            MmoTest.Nota($"{total} peca(s) medida(s); {afundadas} com a base abaixo do terreno");
            if (afundadas > 0)
                MmoTest.Nota($"pior caso: '{qual}' {pior:0.##} m abaixo do chao");
            MmoTest.Ok(afundadas == 0, $"{afundadas} de {total} peca(s) da vila estao enterradas");
        }
    }
}
