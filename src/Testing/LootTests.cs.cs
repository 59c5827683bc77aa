/*
 * Holds six cases on this mod's loot: the sale table, prices, sellability, who drops gold, removal
 * of base-game coins, and stacking of large coin drops. Item builds the object the sale methods
 * are given, a clone of an item prefab's data with m_dropPrefab set. Criatura takes the Character
 * from a ZNetScene prefab. Most cases call mod methods directly and change nothing in the world.
 * OuroEmPilhas spawns real drops in front of the local player, counts them and then destroys every
 * drop it counted.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimMMO.Drops;
using ValheimMMO.Merchant;

namespace ValheimMMO.Testing
{
    /// <summary>
    /// Loot this mod owns. Gold drops only from fulings and bosses, and sale prices come
    /// from the table. Boss gold drops in full stacks.
    /// </summary>
    internal static class LootTests
    {
        private const string G = "loot";

        internal static void Registrar()
        {
            MmoTest.Registrar(G, "tabela de venda: todos os prefabs existem", PrefabsExistem);
            MmoTest.Registrar(G, "precos da tabela e teto sobre o preco da loja", Precos);
            MmoTest.Registrar(G, "loot da tabela e vendavel mesmo sendo materia-prima", Vendavel);
            MmoTest.Registrar(G, "ouro so de fuling e chefe", SoFulingEChefe);
            MmoTest.Registrar(G, "moedas do jogo base saem do Troll e ficam no fuling", MoedasDoJogo);
            MmoTest.Registrar(G, "ouro de chefe cai em pilhas, nao uma moeda por objeto", OuroEmPilhas);
        }

        /// <summary>
        /// Returns null when ObjectDB is missing, the prefab is unknown, or it has no ItemDrop.
        /// Callers pass that null straight on to the sale methods.
        /// </summary>
        private static ItemDrop.ItemData Item(string prefab)
        {
            var go = ObjectDB.instance?.GetItemPrefab(prefab);
            var id = go != null ? go.GetComponent<ItemDrop>() : null;
            if (id == null) return null;
            // m_dropPrefab is set on the clone rather than on the prefab's own m_itemData.
            var it = id.m_itemData.Clone();
            it.m_dropPrefab = go;
            return it;
        }

        private static Character Criatura(string prefab) =>
            ZNetScene.instance?.GetPrefab(prefab)?.GetComponent<Character>();

        private static IEnumerator PrefabsExistem()
        {
            var ausentes = new List<string>();
            int n = 0;
            foreach (string p in MerchantSellUI.PrefabsComPrecoDeVenda())
            {
                n++;
                if (ObjectDB.instance.GetItemPrefab(p) == null) ausentes.Add(p);
            }
            // The table must list at least 130 prefabs. Any prefab not found in ObjectDB is named
            // in the failure message.
            MmoTest.Ok(n >= 130, $"{n} itens na tabela de venda");
            MmoTest.Ok(ausentes.Count == 0,
                ausentes.Count == 0 ? "todos existem no jogo" : "nao existem: " + string.Join(", ", ausentes));
            yield break;
        }

        private static IEnumerator Precos()
        {
            // These are fixed expected unit prices for four items, taken as exact values.
            MmoTest.Igual(5, MerchantSellUI.UnitBuyPrice(Item("DeerHide")), "pele de cervo: 5");
            MmoTest.Igual(75, MerchantSellUI.UnitBuyPrice(Item("WolfPelt")), "couro de lobo: 75");
            MmoTest.Igual(350, MerchantSellUI.UnitBuyPrice(Item("Carapace")), "carapaca: 350");
            MmoTest.Igual(600, MerchantSellUI.UnitBuyPrice(Item("MooseHide")), "pele de alce: 600");

            var lucro = new List<string>();
            foreach (string p in MerchantSellUI.PrefabsComPrecoDeVenda())
            {
                // Only items the shop sells for gold (price above 0) are compared. Resale must be
                // strictly below the shop price, so a shop price of 100 with a resale of 100
                // counts as profit.
                int loja = MerchantTable.OuroDe(p);
                if (loja <= 0) continue;
                int revenda = MerchantSellUI.PrecoDeVenda(p);
                if (revenda >= loja) lucro.Add($"{p} ({revenda} >= {loja})");
            }
            MmoTest.Ok(lucro.Count == 0,
                lucro.Count == 0 ? "nenhum item revende com lucro" : "revenda com lucro: " + string.Join(", ", lucro));

            // The expected price is the shop price times 0.8, floored, so 333 gives 266 (from
            // 266.4). The check is skipped when the shop does not sell the trophy.
            int t2 = MerchantTable.OuroDe("TrophySeeker");
            if (t2 > 0)
                MmoTest.Igual(Mathf.FloorToInt(t2 * 0.8f), MerchantSellUI.PrecoDeVenda("TrophySeeker"),
                    "trofeu de buscador: 80% do preco da loja");
            yield break;
        }

        private static IEnumerator Vendavel()
        {
            // Each of the three items, a gathered berry, a hide and a trophy, must pass CanSell.
            MmoTest.Ok(MerchantSellUI.CanSell(Item("Cloudberry")), "amora do artico (coletada) vendavel");
            MmoTest.Ok(MerchantSellUI.CanSell(Item("DeerHide")), "pele de cervo vendavel");
            MmoTest.Ok(MerchantSellUI.CanSell(Item("TrophyDeer")), "trofeu de cervo vendavel");
            yield break;
        }

        private static IEnumerator SoFulingEChefe()
        {
            // There are three groups: creatures that must have no gold, fulings, and bosses. A
            // prefab missing from ZNetScene fails its assertion in any group, because c != null is
            // part of each check.
            foreach (string p in new[] { "Wolf", "Troll", "Deer", "Dverger", "Seeker", "Lox" })
            {
                var c = Criatura(p);
                MmoTest.Ok(c != null && !EquipmentDrops.TemOuro(c, false), $"{p}: sem ouro");
            }
            foreach (string p in new[] { "Goblin", "GoblinBrute", "GoblinShaman", "GoblinDeepNorth" })
            {
                var c = Criatura(p);
                MmoTest.Ok(c != null && EquipmentDrops.TemOuro(c, false), $"{p}: fuling com ouro");
            }
            foreach (string p in new[] { "Eikthyr", "gd_king", "Bonemass", "GoblinKing", "SeekerQueen" })
            {
                var c = Criatura(p);
                MmoTest.Ok(c != null && EquipmentDrops.TemOuro(c, false), $"{p}: chefe com ouro");
            }
            yield break;
        }

        private static IEnumerator MoedasDoJogo()
        {
            var moeda = ZNetScene.instance.GetPrefab("Coins");
            var pele = ZNetScene.instance.GetPrefab("TrollHide");

            // Troll: its Coins entry goes, the hide stays.
            var drops = new List<KeyValuePair<GameObject, int>>
                { new KeyValuePair<GameObject, int>(moeda, 25), new KeyValuePair<GameObject, int>(pele, 5) };
            // The Troll list starts with a coin entry of 25 and a hide entry of 5. Afterwards it
            // must hold exactly one entry, and that entry must be the hide.
            EquipmentDrops.TiraMoedasDoJogo(Criatura("Troll"), drops);
            MmoTest.Ok(drops.Count == 1 && drops[0].Key == pele, "troll: moedas saem, pele fica");

            // Fuling: its Coins entry stays.
            var drops2 = new List<KeyValuePair<GameObject, int>>
                { new KeyValuePair<GameObject, int>(moeda, 8) };
            // For the Goblin, the single coin entry must still be there after the call.
            EquipmentDrops.TiraMoedasDoJogo(Criatura("Goblin"), drops2);
            MmoTest.Igual(1, drops2.Count, "fuling: moedas ficam");
            yield break;
        }

        private static IEnumerator OuroEmPilhas()
        {
            var jogador = Player.m_localPlayer;
            var moeda = ZNetScene.instance.GetPrefab("Coins");
            var pele = ZNetScene.instance.GetPrefab("TrollHide");
            int max = moeda.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize;
            // The drop centre is 12 m in front of and 1.5 m above the local player, and the later
            // count uses an 8 m radius around it.
            Vector3 centro = jogador.transform.position + jogador.transform.forward * 12f + Vector3.up * 1.5f;

            var drops = new List<KeyValuePair<GameObject, int>>();
            drops.Add(new KeyValuePair<GameObject, int>(moeda, 4500));
            drops.Add(new KeyValuePair<GameObject, int>(pele, 3));
            float inicio = Time.realtimeSinceStartup;
            // Only the DropItems call is timed, using real time, and the milliseconds go into a
            // note only. The 0.5 s wait comes before the scan.
            CharacterDrop.DropItems(drops, centro, 0.75f, false);
            float ms = (Time.realtimeSinceStartup - inicio) * 1000f;
            yield return MmoTest.Espera(0.5f);

            int objMoedas = 0, totalMoedas = 0, objPeles = 0, totalPeles = 0;
            var criados = new List<GameObject>();
            foreach (ItemDrop it in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                // Every Coins or TrollHide within 8 m is counted, including any that were already
                // lying there. These are also destroyed at the end.
                if (it == null || Vector3.Distance(it.transform.position, centro) > 8f) continue;
                string nome = Utils.GetPrefabName(it.gameObject);
                if (nome == "Coins")
                {
                    objMoedas++;
                    totalMoedas += it.m_itemData.m_stack;
                    criados.Add(it.gameObject);
                }
                else if (nome == "TrollHide")
                {
                    objPeles++;
                    totalPeles += it.m_itemData.m_stack;
                    criados.Add(it.gameObject);
                }
            }
            MmoTest.Nota($"4500 moedas: {objMoedas} objeto(s) (pilha maxima {max}), {ms:F0} ms");
            MmoTest.Igual(4500, totalMoedas, "nenhuma moeda perdida");
            // The expected pile count is 4500 divided by the max stack, rounded up. For example, a
            // max stack of 1000 gives 4.5, which rounds to 5 objects.
            MmoTest.Igual(Mathf.CeilToInt(4500f / max), objMoedas, "uma pilha por maximo de pilha");
            MmoTest.Igual(3, totalPeles, "pele: quantidade certa");
            // The hide may land as up to three objects, but the total must still be 3 as checked
            // above.
            MmoTest.Ok(objPeles <= 3, "pele: no maximo um objeto por unidade");

            // Every counted object is destroyed through ZNetScene. The null check skips any object
            // already gone.
            foreach (GameObject go in criados)
                if (go != null) ZNetScene.instance.Destroy(go);
        }
    }
}
