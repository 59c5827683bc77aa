/*
 * Writes a tab-separated table of creature drops to the BepInEx config folder and passes only if
 * at least one row was written. It reads biomes once from the spawn lists on the zone control
 * prefab's SpawnSystem. It also parses the MaterialTiers config into a prefab-to-tier map. Then it
 * walks the ZNetScene prefabs in name order and appends one row per drop entry, asking
 * MerchantItems for the sale value and MerchantSellUI for sellability. It needs a loaded world,
 * since it reads ZNetScene, ObjectDB and Localization.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using ValheimMMO.Config;
using ValheimMMO.Merchant;

namespace ValheimMMO.Testing
{
    /// <summary>
    /// Writes ValheimMMO_drops_criaturas.tsv. It has one row for each drop of each creature
    /// prefab that has a CharacterDrop component. A row holds the creature's biomes, the item,
    /// its type, chance and amount, and whether the amount scales with level. It also holds
    /// this mod's sale value, whether the item sells today, and its material tier.
    /// </summary>
    internal static class DropsDumpTests
    {
        private const string G = "dump-drops";

        internal static void Registrar()
        {
            MmoTest.Registrar(G, "drops de criatura: dump para a tabela", Dump);
        }

        private static IEnumerator Dump()
        {
            var zns = ZNetScene.instance;
            // Without the scene or ObjectDB the case fails at once and no file is written or
            // overwritten.
            if (zns == null || ObjectDB.instance == null) { MmoTest.Ok(false, "mundo carregado"); yield break; }

            // Biome of each creature: which spawner lists name its prefab, in which biomes.
            var biomas = new Dictionary<string, HashSet<string>>();
            // Biomes come from the spawner definitions on the prefab, not from loaded zones. A
            // creature gets every biome that any enabled spawner lists it in. If ZoneSystem or the
            // prefab is missing, biomas stays empty and every biome column is blank.
            var zc = ZoneSystem.instance != null && ZoneSystem.instance.m_zoneCtrlPrefab != null
                ? ZoneSystem.instance.m_zoneCtrlPrefab.GetComponent<SpawnSystem>() : null;
            if (zc != null)
                foreach (var list in zc.m_spawnLists)
                    foreach (var s in list.m_spawners)
                        if (s != null && s.m_enabled && s.m_prefab != null)
                        {
                            // The set drops duplicates when several spawners name the same prefab
                            // in the same biome.
                            if (!biomas.TryGetValue(s.m_prefab.name, out var b)) biomas[s.m_prefab.name] = b = new HashSet<string>();
                            b.Add(s.m_biome.ToString());
                        }

            var tiers = new Dictionary<string, string>();
            // The config is comma-separated name=tier pairs, so "A=1, B=2" gives A→"1" and B→"2"
            // after trimming. A piece without exactly one '=' is skipped, and a later duplicate
            // name overwrites an earlier one. A null config becomes one empty piece, which is
            // skipped.
            foreach (var par in (ModConfig.MaterialTiers.Value ?? "").Split(','))
            {
                var kv = par.Split('=');
                if (kv.Length == 2) tiers[kv[0].Trim()] = kv[1].Trim();
            }

            var sb = new StringBuilder();
            // The column order here must match the Append order below, or every column after a
            // mismatch shifts.
            sb.AppendLine("criatura\tnome\tvida\tfaccao\tchefe\tbiomas\titem\tnome_item\ttipo\tchance\tmin\tmax\tpor_estrela\tvalor_atual\tvende_hoje\ttier_material");
            int n = 0;
            // Sorting by name keeps row order stable between runs. Null prefabs sort under an
            // empty key and are skipped on the next line.
            foreach (var prefab in zns.m_prefabs.OrderBy(p => p != null ? p.name : ""))
            {
                if (prefab == null) continue;
                var ch = prefab.GetComponent<Character>();
                var drop = prefab.GetComponent<CharacterDrop>();
                // Only prefabs with both Character and CharacterDrop get rows, and player prefabs
                // are left out.
                if (ch == null || drop == null || prefab.GetComponent<Player>() != null) continue;
                biomas.TryGetValue(prefab.name, out var bs);
                // Biomes are sorted before joining, so {"Meadows","BlackForest"} becomes
                // "BlackForest|Meadows". A creature found in no spawner gets an empty cell.
                string bioTxt = bs != null ? string.Join("|", bs.OrderBy(x => x)) : "";
                string nome = Localization.instance.Localize(ch.m_name);
                foreach (var d in drop.m_drops)
                {
                    if (d?.m_prefab == null) continue;
                    var itdrop = d.m_prefab.GetComponent<ItemDrop>();
                    // A drop prefab without ItemDrop still gets a row, with empty name and type
                    // and "nao" in the sells column.
                    var it = itdrop?.m_itemData;
                    string itNome = it != null ? Localization.instance.Localize(it.m_shared.m_name) : "";
                    string tipo = it != null ? it.m_shared.m_itemType.ToString() : "";
                    int venda = MerchantItems.ValorDe(d.m_prefab.name);
                    bool vende = false;
                    if (it != null)
                    {
                        // CanSell is handed a clone carrying m_dropPrefab, so the check can see
                        // which prefab the item comes from while m_dropPrefab is not assigned on
                        // the prefab's own m_itemData.
                        var probe = it.Clone();
                        probe.m_dropPrefab = d.m_prefab;
                        vende = MerchantSellUI.CanSell(probe);
                    }
                    // Invariant culture keeps the decimal point the same in every locale. Health
                    // is rounded to a whole number, and chance uses "0.###", so 0.5 → "0.5" and 1
                    // → "1". Flags are "sim" or empty, except the sells column, which is "sim" or
                    // "nao".
                    sb.Append(prefab.name).Append('\t').Append(nome).Append('\t')
                      .Append(ch.m_health.ToString("0", CultureInfo.InvariantCulture)).Append('\t')
                      .Append(ch.m_faction).Append('\t').Append(ch.m_boss ? "sim" : "").Append('\t')
                      .Append(bioTxt).Append('\t')
                      .Append(d.m_prefab.name).Append('\t').Append(itNome).Append('\t').Append(tipo).Append('\t')
                      .Append(d.m_chance.ToString("0.###", CultureInfo.InvariantCulture)).Append('\t')
                      .Append(d.m_amountMin).Append('\t').Append(d.m_amountMax).Append('\t')
                      .Append(d.m_levelMultiplier ? "sim" : "").Append('\t')
                      .Append(venda).Append('\t').Append(vende ? "sim" : "nao").Append('\t')
                      .Append(tiers.TryGetValue(d.m_prefab.name, out var tier) ? tier : "")
                      .AppendLine();
                    n++;
                }
            }

            string path = Path.Combine(BepInEx.Paths.ConfigPath, "ValheimMMO_drops_criaturas.tsv");
            // UTF8Encoding(false) writes no byte order mark, and each run replaces the previous
            // file.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
            MmoTest.Ok(n > 0, $"{n} linha(s) de drop gravadas em {path}");
        }
    }
}
