/*
 * When an ObjectDB lookup by hash or by name finds no prefab, these postfixes try to rebuild a
 * raid relic item on demand so the item can still resolve. Name lookups only try names that carry
 * the raid prefix. Hash lookups first map the hash to a name through an index built from every
 * equipment item in the database, crossed with each raid tier and four element strings. Names that
 * fail are remembered and not retried, and CopyOtherDB clears both that set and the index.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimMMO.Raids
{
    [HarmonyPatch(typeof(ObjectDB), "GetItemPrefab", new Type[] { typeof(int) })]
    internal static class ObjectDB_GetItemPrefabHash_RescuePatch
    {
        private static void Postfix(ObjectDB __instance, int hash, ref GameObject __result)
        {
            // Only fills in a missing result; a prefab the game found is never replaced.
            if (__result != null) { return; }
            __result = RaidRelicRescue.PorHash(__instance, hash);
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "GetItemPrefab", new Type[] { typeof(string) })]
    internal static class ObjectDB_GetItemPrefabName_RescuePatch
    {
        private static void Postfix(ObjectDB __instance, string name, ref GameObject __result)
        {
            if (__result != null) { return; }
            __result = RaidRelicRescue.PorNome(__instance, name);
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class ObjectDB_CopyOtherDB_RescuePatch
    {
        private static void Postfix() { RaidRelicRescue.Invalidar(); }
    }

    internal static class RaidRelicRescue
    {
        private const string Prefixo = "MMO_RaidT";
        /// <summary>
        /// Names whose rebuild returned null or threw; they stay skipped until Invalidar clears
        /// them.
        /// </summary>
        private static readonly HashSet<string> Impossiveis = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Cached hash-to-name index, valid only for the ObjectDB held in _indicePara.
        /// </summary>
        private static Dictionary<int, string> _porHash;
        private static ObjectDB _indicePara;
        /// <summary>
        /// Reentrancy guard, set while BuildOne runs, so lookups made during a build return null
        /// instead of starting another build.
        /// </summary>
        private static bool _criando;

        internal static GameObject PorNome(ObjectDB db, string nome)
        {
            if (db == null || string.IsNullOrEmpty(nome)) { return null; }
            if (!nome.StartsWith(Prefixo, StringComparison.Ordinal)) { return null; }
            if (_criando || Impossiveis.Contains(nome)) { return null; }

            try
            {
                _criando = true;
                GameObject feito = RaidLoot.BuildOne(db, nome);
                // A null build is treated as a lasting failure for this name, the same as an
                // exception.
                if (feito == null) { Impossiveis.Add(nome); return null; }
                Plugin.Log.LogInfo(
                    "[Raid] reliquia '" + nome + "' recriada sob demanda; o item foi preservado no inventario.");
                return feito;
            }
            catch (Exception e)
            {
                Impossiveis.Add(nome);
                Plugin.Log.LogWarning("[Raid] nao consegui recriar a reliquia '" + nome + "': " + e.Message);
                return null;
            }
            finally
            {
                // Cleared in finally so a build that throws does not leave every later lookup
                // blocked.
                _criando = false;
            }
        }

        internal static GameObject PorHash(ObjectDB db, int hash)
        {
            // Also checked here so a hash lookup made during a build does not start building the
            // index.
            if (db == null || _criando) { return null; }

            string nome;
            if (!Indice(db).TryGetValue(hash, out nome)) { return null; }
            return PorNome(db, nome);
        }

        private static Dictionary<int, string> Indice(ObjectDB db)
        {
            // Reused only while the same ObjectDB is passed; any other instance rebuilds the index
            // from scratch.
            if (_porHash != null && _indicePara == db) { return _porHash; }

            _porHash = new Dictionary<int, string>();
            _indicePara = db;

            string[] elementos = { "fogo", "gelo", "veneno", "raio" };
            List<int> tiers = new List<int>();
            // Distinct tiers across all raid definitions; two raids of the same tier add it once.
            foreach (RaidDef d in RaidSystem.Defs)
            {
                if (!tiers.Contains(d.Tier)) { tiers.Add(d.Tier); }
            }

            foreach (GameObject baseItem in db.m_items)
            {
                // Existing raid items are skipped, so variants are derived only from base items.
                if (baseItem == null || RaidLoot.IsRaidItem(baseItem.name)) { continue; }
                ItemDrop drop = baseItem.GetComponent<ItemDrop>();
                ItemDrop.ItemData.SharedData shared = drop != null ? drop.m_itemData?.m_shared : null;
                if (shared == null || !RaidLoot.EhEquipamento(shared.m_itemType)) { continue; }

                // With 2 tiers and 50 equipment items, the index holds up to 2 × 50 × 4 = 400
                // names.
                foreach (int tier in tiers)
                {
                    for (int e = 0; e < elementos.Length; e++)
                    {
                        string nome = RaidLoot.VariantName(tier, elementos[e], baseItem.name);
                        // If two names share a stable hash, the later one overwrites the earlier
                        // one.
                        _porHash[nome.GetStableHashCode()] = nome;
                    }
                }
            }

            Plugin.Log.LogInfo("[Raid] indice de resgate de reliquia: " + _porHash.Count + " nomes (so texto).");
            return _porHash;
        }

        internal static void Invalidar()
        {
            // Runs after CopyOtherDB changes the database contents, so names that failed before
            // get another chance.
            _porHash = null;
            _indicePara = null;
            Impossiveis.Clear();
        }
    }
}
