/*
 * Dumps the structure of two fixed location prefabs to text files, one case per name. Dump finds
 * the location in ZoneSystem, loads its prefab asset and waits one second before reading it. It
 * then writes a header line with the location's radii. Walk recurses through the hierarchy and
 * appends one indented line per object, and PathOf names teleport targets. The result goes to
 * ValheimMMO_location_<name>.txt in the config folder, and the asset is released afterwards.
 */
using System.Collections;
using System.IO;
using System.Text;
using UnityEngine;

namespace ValheimMMO.Testing
{
    /// <summary>
    /// Structure of a location prefab. It loads the prefab and walks its hierarchy down to
    /// a fixed depth. It logs each object's components and position relative to the root,
    /// along with dungeon generator and teleport details, to a file in the config folder.
    /// </summary>
    internal static class LocationDumpTests
    {
        internal static void Registrar()
        {
            MmoTest.Registrar("dump-local", "estrutura: Mistlands_DvergrBossEntrance1",
                () => Dump("Mistlands_DvergrBossEntrance1"));
            MmoTest.Registrar("dump-local", "estrutura: DN_Bossroom",
                () => Dump("DN_Bossroom"));
        }

        private static IEnumerator Dump(string nome)
        {
            var zl = ZoneSystem.instance?.GetLocation(nome);
            MmoTest.Ok(zl != null, $"location {nome} existe");
            if (zl == null) yield break;
            // Load is followed by a fixed one-second wait before Asset is read. If the asset has
            // not loaded by then, go is null and the case fails.
            zl.m_prefab.Load();
            yield return new WaitForSeconds(1f);
            var go = zl.m_prefab.Asset;
            MmoTest.Ok(go != null, "prefab carregado");
            if (go == null) { zl.m_prefab.Release(); yield break; }

            var sb = new StringBuilder();
            try
            {
                sb.AppendLine($"location {nome}: interiorRadius={zl.m_interiorRadius} exteriorRadius={zl.m_exteriorRadius} snapToWater={zl.m_snapToWater}");
                Walk(go.transform, go.transform, 0, sb);
                string path = Path.Combine(BepInEx.Paths.ConfigPath, "ValheimMMO_location_" + nome + ".txt");
                File.WriteAllText(path, sb.ToString());
                MmoTest.Ok(true, $"gravado em {path}");
            }
            finally
            {
                // Released on every path after Load, including the early exit and a failed write.
                zl.m_prefab.Release();
            }
        }

        private static void Walk(Transform raiz, Transform t, int nivel, StringBuilder sb)
        {
            // The root is level 0 and anything below level 6 is cut off, so at most seven levels,
            // 0 to 6, are written.
            if (nivel > 6) return;
            var sb2 = new StringBuilder();
            foreach (Component c in t.GetComponents<Component>())
            {
                // Transform is skipped because position is printed separately. Null entries, as
                // Unity returns for missing scripts, are skipped too.
                if (c == null || c is Transform) continue;
                string d = c.GetType().Name;
                if (c is DungeonGenerator dg) d += $"(theme={dg.m_themes}, maxRooms={dg.m_maxRooms}, alg={dg.m_algorithm}, zoneSize={dg.m_zoneSize}, useCustom={dg.m_useCustomInteriorTransform})";
                // A teleport target is given as its path below the root plus its position in the
                // root's local space, with one decimal. It reads "null" when no target is set.
                if (c is Teleport tp) d += $"(target={(tp.m_targetPoint != null ? PathOf(raiz, tp.m_targetPoint.transform) + " @ " + raiz.InverseTransformPoint(tp.m_targetPoint.transform.position).ToString("F1") : "null")}, enter='{tp.m_enterText}')";
                if (c is ZNetView) d += "[ZNetView]";
                // Names beginning with the mesh, box collider or LOD prefixes are left out of the
                // component list.
                if (!d.StartsWith("MeshRenderer") && !d.StartsWith("MeshFilter") && !d.StartsWith("MeshCollider") && !d.StartsWith("BoxCollider") && !d.StartsWith("LODGroup"))
                    sb2.Append(d).Append(' ');
            }
            // An object gets a line if it kept any listed component or sits at level 0 to 2.
            // Deeper objects with only filtered components get no line, but their children are
            // still walked.
            if (sb2.Length > 0 || nivel <= 2)
                sb.AppendLine($"{new string(' ', nivel * 2)}{t.name} local={raiz.InverseTransformPoint(t.position):F1} {sb2}");
            for (int i = 0; i < t.childCount; i++) Walk(raiz, t.GetChild(i), nivel + 1, sb);
        }

        private static string PathOf(Transform raiz, Transform t)
        {
            string p = t.name;
            // The loop climbs until it reaches the root, which is left out, so for root/A/B/T the
            // result is "A/B/T". Passing the root itself returns its own name.
            while (t.parent != null && t.parent != raiz)
            {
                t = t.parent;
                p = t.name + "/" + p;
            }
            return p;
        }
    }
}
