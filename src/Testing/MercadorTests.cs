/*
 * Four registered cases check the merchant catalogue from inside the game. Per-tier lists must
 * hold no repeated display name, a fixed set of anchor items must sit in MerchantTable at the
 * expected tier and gold and appear in that tier's listing, and arrows and bolts must be sold in
 * lots of the smaller of 100 and their max stack. A fourth case only reports duplicate names
 * across the whole ObjectDB and fails only when ObjectDB is missing. Nome, Origem and Dano turn
 * items into text for the notes that explain each duplicate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Trader;
using UnityEngine;
using ValheimMMO.Cities;
using ValheimMMO.Merchant;

// O mercador de cada tier: o nome de exibicao e UNICO no catalogo, e o item-ancora de
// cada bioma esta no mercador certo, com o preco e o lote esperados.
namespace ValheimMMO.Testing
{
    internal static class MercadorTests
    {
        private const string G = "mercador";

        /// <summary>
        /// Registration order is the order in which the runner executes the cases.
        /// </summary>
        internal static void Registrar()
        {
            MmoTest.Registrar(G, "catalogo sem nome duplicado", CatalogoSemDuplicata);
            MmoTest.Registrar(G, "ObjectDB sem nome de exibicao duplicado", ObjectDbSemDuplicata);
            MmoTest.Registrar(G, "ferramentas de cada bioma no mercador certo", FerramentasPorBioma);
            MmoTest.Registrar(G, "flecha vendida em lote de 100", FlechaEmLoteDe100);
        }

        // O item-ancora do bioma esta na tabela do mercador certo, e tier e preco batem.
        private static IEnumerator FerramentasPorBioma()
        {
            (string prefab, int tierEsperado, int ouroEsperado)[] ancoras =
            {
                ("AxeStone",            1,  100),
                ("AxeFlint",            1,  200),
                ("FishingRod",          1,  350),
                ("Cultivator",          2,  800),
                ("SledgeStagbreaker",   2, 1300),
                ("PickaxeIron",         3, 3300),
                ("SledgeIron",          3, 4200),
                ("Scythe",              4, 5000),
                ("PickaxeBlackMetal",   5, 13300),
                ("TorchMist",           6,  300),
            };

            // Each anchor is checked on its own and failures accumulate, so one run reports every
            // mismatch; a missing ObjectDB fails the existence check, but the table checks still
            // run.
            foreach (var (prefab, tierEsperado, ouroEsperado) in ancoras)
            {
                MmoTest.Ok(ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(prefab) != null,
                    prefab + " existe no ObjectDB desta versao do jogo");
                bool naTabela = MerchantTable.EntradaDe(prefab, out MerchantTable.Entrada entrada);
                MmoTest.Ok(naTabela, prefab + " esta na tabela de precos");
                // Tier and gold are compared only when the entry exists, so nothing is checked
                // against a default Entrada.
                if (naTabela)
                {
                    MmoTest.Igual(tierEsperado, entrada.Tier, prefab + " no mercador do tier " + tierEsperado);
                    MmoTest.Igual(ouroEsperado, entrada.Ouro, prefab + " custa " + ouroEsperado);

                    // E o catalogo do mercador daquele bioma traz a mesma entrada.
                    bool noCatalogo = false;
                    // A second route to the same data: the per-tier listing must also hold the
                    // prefab, so a table row whose tier disagrees with that listing fails here.
                    foreach (MerchantTable.Entrada e in MerchantTable.Do(tierEsperado))
                    {
                        if (e.Prefab == prefab) { noCatalogo = true; break; }
                    }
                    MmoTest.Ok(noCatalogo, prefab + " aparece no catalogo do mercador " + tierEsperado);
                }
            }
            // Nothing is awaited; the yield break only makes the body a coroutine the runner can
            // drive.
            yield break;
        }

        // Flechas e virotes vendidos em lote de 100, ou na pilha maxima do item se ela
        // for menor.
        private static IEnumerator FlechaEmLoteDe100()
        {
            foreach (string prefab in new[] { "ArrowWood", "ArrowIron", "BoltBloodGold" })
            {
                GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
                // The null-conditional chain yields null for a prefab without ItemDrop, which then
                // fails the existence check.
                ItemDrop.ItemData.SharedData sh = go != null ? go.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                MmoTest.Ok(sh != null, prefab + " existe");
                if (sh != null)
                {
                    int lote = MerchantItems.StackFor(sh);
                    // The expected lot is the smaller of 100 and the max stack, e.g. a max stack
                    // of 50 expects 50 and one of 200 expects 100.
                    MmoTest.Igual(Math.Min(100, sh.m_maxStackSize), lote,
                        prefab + " vendido em lote de " + lote + " (pilha maxima do item: " + sh.m_maxStackSize + ")");
                }
            }
            yield break;
        }
        private static string Nome(ItemDrop.ItemData.SharedData s)
        {
            // Without Localization the raw token is returned, so grouping keys differ depending on
            // whether localization is loaded.
            return s != null ? (Localization.instance == null ? s.m_name : Localization.instance.Localize(s.m_name)) : "?";
        }

        private static string Origem(GameObject go)
        {
            if (go == null) { return "null"; }
            var p = go.transform.parent;
            // The parent name, instance id and active state tell apart objects that share a name.
            return $"go='{go.name}' pai='{(p != null ? p.name : "<raiz da cena>")}' id={go.GetInstanceID()} ativo={go.activeInHierarchy}";
        }

        private static string Dano(ItemDrop.ItemData d)
        {
            if (d == null || d.m_shared == null) { return "?"; }
            // Damage at the item's own quality and world level, so same-named entries with
            // different stats show different totals.
            HitData.DamageTypes dt = d.GetDamage(d.m_quality, d.m_worldLevel);
            return $"perf={dt.m_pierce:0} corte={dt.m_slash:0} cont={dt.m_blunt:0} total={dt.GetTotalDamage():0} q={d.m_quality} nivelMundo={d.m_worldLevel}";
        }

        // O catalogo do mercador de cada tier: nenhum nome repetido.
        private static IEnumerator CatalogoSemDuplicata()
        {
            MmoTest.Ok(ObjectDB.instance != null, "ObjectDB existe");
            if (ObjectDB.instance == null) { yield break; }

            int totalDup = 0;
            for (int tier = 1; tier <= 8; tier++)
            {
                List<TradeItem> lista = MerchantItems.ListFor(tier, 0f);
                Dictionary<string, List<TradeItem>> porNome = new Dictionary<string, List<TradeItem>>();
                foreach (TradeItem it in lista)
                {
                    ItemDrop.ItemData.SharedData sh = it?.m_prefab?.m_itemData?.m_shared;
                    if (sh == null) { continue; }
                    string n = Nome(sh);
                    // Groups by display name rather than by prefab, so two distinct prefabs shown
                    // under the same name collide.
                    if (!porNome.TryGetValue(n, out List<TradeItem> grupo)) { porNome[n] = grupo = new List<TradeItem>(); }
                    grupo.Add(it);
                }

                int dup = 0;
                foreach (KeyValuePair<string, List<TradeItem>> kv in porNome)
                {
                    // A name counts once however many items share it, e.g. three items with one
                    // name add 1 to dup.
                    if (kv.Value.Count < 2) { continue; }
                    dup++;
                    MmoTest.Nota($"tier {tier}: '{kv.Key}' x{kv.Value.Count}");
                    foreach (TradeItem it in kv.Value)
                    {
                        MmoTest.Nota($"    {Origem(it.m_prefab.gameObject)} preco={it.m_price} {Dano(it.m_prefab.m_itemData)}");
                    }
                }
                MmoTest.Nota($"tier {tier}: {lista.Count} itens, {dup} nome(s) duplicado(s)");
                totalDup += dup;
            }

            // Only the sum over all eight tiers is checked, after every note is written.
            MmoTest.Igual(0, totalDup, "nomes duplicados no catalogo (todos os tiers)");
        }

        // Auditoria do ObjectDB inteiro: quantos itens o jogo registra com o mesmo nome.
        // So diagnostico -- os repetidos sao filtrados no catalogo.
        private static IEnumerator ObjectDbSemDuplicata()
        {
            ObjectDB db = ObjectDB.instance;
            MmoTest.Ok(db != null, "ObjectDB existe");
            if (db == null) { yield break; }

            Dictionary<string, List<GameObject>> porNome = new Dictionary<string, List<GameObject>>();
            int semDrop = 0;
            foreach (GameObject go in db.m_items)
            {
                if (go == null) { continue; }
                ItemDrop drop = go.GetComponent<ItemDrop>();
                if (drop?.m_itemData?.m_shared == null) { semDrop++; continue; }
                // Groups by the raw name token rather than by localized text; entries with an
                // empty name stay out of both the groups and the distinct count.
                string n = drop.m_itemData.m_shared.m_name ?? "";
                if (n.Length == 0) { continue; }
                if (!porNome.TryGetValue(n, out List<GameObject> grupo)) { porNome[n] = grupo = new List<GameObject>(); }
                grupo.Add(go);
            }

            int dup = 0;
            foreach (KeyValuePair<string, List<GameObject>> kv in porNome)
            {
                if (kv.Value.Count < 2) { continue; }
                dup++;
                // The localized name is taken from the group's first entry, since every entry in
                // the group shares the token.
                MmoTest.Nota($"'{Nome(kv.Value[0].GetComponent<ItemDrop>().m_itemData.m_shared)}' ({kv.Key}) x{kv.Value.Count}:");
                foreach (GameObject go in kv.Value) { MmoTest.Nota("    " + Origem(go) + " " + Dano(go.GetComponent<ItemDrop>().m_itemData)); }
            }
            MmoTest.Nota($"ObjectDB: {db.m_items.Count} entradas, {semDrop} sem ItemDrop, {porNome.Count} nomes distintos, {dup} duplicado(s)");
            // No check on duplicates: the case passes whenever ObjectDB exists, and the count is
            // only noted.
            MmoTest.Nota(dup == 0
                ? "nenhum nome repetido no ObjectDB"
                : dup + " nome(s) repetido(s) no ObjectDB -- do jogo, filtrados no catalogo");
        }
    }
}
