/*
 * Tests the banker's vault (PlayerBank) on the local player: storing and withdrawing coins, large
 * balances, a save/load round trip, migration of the legacy vault, and paying or being paid
 * through the vault at the merchant. The balance sits in the player's m_customData under mmo.gold
 * as a decimal string, and the legacy vault sits under mmo.bank as a base64 inventory. Every
 * registered case is wrapped by Protegido, which snapshots those keys and the bag's coins and
 * restores them afterwards. On its normal path each case also calls Zera at its start and end, so
 * it works from an empty vault and bag.
 */
using System.Collections;
using ValheimMMO.Merchant;

namespace ValheimMMO.Testing
{
    // Cofre do banqueiro: guardar/retirar, persistencia, migracao do cofre
    // antigo e uso do cofre na loja do mercador.
    internal static class CofreTests
    {
        /// <summary>
        /// Group name the cases are registered under; mmo.bank.bak is a third key that is cleared
        /// and restored alongside these two.
        /// </summary>
        private const string G = "cofre";
        private const string KeyOuro = "mmo.gold";
        private const string KeyLegado = "mmo.bank";

        internal static void Registrar()
        {
            // Each lambda builds a fresh Protegido iterator, so the snapshot is taken when the
            // case actually starts, not at registration.
            MmoTest.Registrar(G, "guardar e retirar mantem o total", () => Protegido(GuardarRetirar));
            MmoTest.Registrar(G, "escala de 200 mil", () => Protegido(EscalaGrande));
            MmoTest.Registrar(G, "sobrevive a gravar e carregar o personagem", () => Protegido(Persistencia));
            MmoTest.Registrar(G, "cofre antigo: ouro migra e o resto fica para resgate", () => Protegido(Migracao));
            MmoTest.Registrar(G, "compra usa o ouro do cofre", () => Protegido(CompraComCofre));
            MmoTest.Registrar(G, "venda no mercador deposita no cofre", () => Protegido(VendaNoCofre));
        }

        // Guarda o cofre, o cofre antigo e as moedas da bolsa antes do caso
        // e devolve tudo ao fim, para o personagem sair como entrou.
        private static IEnumerator Protegido(System.Func<IEnumerator> caso)
        {
            // Only keys that already exist are saved. A key absent before the case stays absent
            // afterwards, because Zera removes it and nothing puts it back.
            Player p = Eu;
            string[] chaves = { KeyOuro, KeyLegado, "mmo.bank.bak" };
            var salvo = new System.Collections.Generic.Dictionary<string, string>();
            int bolsa = 0;
            if (p != null)
            {
                foreach (string k in chaves)
                {
                    string v;
                    if (p.m_customData.TryGetValue(k, out v)) salvo[k] = v;
                }
                bolsa = NaMochila(p);
            }
            try
            {
                // The inner iterator is stepped by hand inside try, so the finally block runs when
                // the case finishes, throws, or is abandoned through disposal of this iterator.
                IEnumerator it = caso();
                while (it.MoveNext()) yield return it.Current;
            }
            finally
            {
                if (p != null)
                {
                    // Order matters: Zera first clears whatever vault keys and bag coins the case
                    // left, then the saved keys and the original coin count go back. If the bag
                    // cannot take every coin, DaMoedas stops short.
                    Zera(p);
                    foreach (var kv in salvo) p.m_customData[kv.Key] = kv.Value;
                    if (bolsa > 0) DaMoedas(p, bolsa);
                }
            }
        }

        private static Player Eu => Player.m_localPlayer;
        /// <summary>
        /// Item name used by CountItems and RemoveItem; falls back to $item_coins when the store UI
        /// or its coin prefab is not loaded.
        /// </summary>
        private static string NomeDaMoeda =>
            StoreGui.instance != null && StoreGui.instance.m_coinPrefab != null
                ? StoreGui.instance.m_coinPrefab.m_itemData.m_shared.m_name
                : "$item_coins";
        private static int NaMochila(Player p) => p.GetInventory().CountItems(NomeDaMoeda);

        // Estado zerado por caso: cofre e bolsa.
        private static void Zera(Player p)
        {
            p.m_customData.Remove(KeyOuro);
            p.m_customData.Remove(KeyLegado);
            p.m_customData.Remove("mmo.bank.bak");
            int bolsa = NaMochila(p);
            if (bolsa > 0) p.GetInventory().RemoveItem(NomeDaMoeda, bolsa);
        }

        // Poe moedas na mochila em lotes do tamanho da pilha; para quando a
        // mochila nao aceita mais. So retorna true se o pedido foi atendido
        // por inteiro.
        private static bool DaMoedas(Player p, int quanto)
        {
            ItemDrop prefab = StoreGui.instance != null ? StoreGui.instance.m_coinPrefab : null;
            if (prefab == null) return false;
            // Max(1, …) keeps the batch size positive so the loop always moves forward. For a
            // stack size of 1000, a request for 5000 goes in five batches; the gain is measured by
            // recounting, so a partly accepted batch still counts.
            int stack = UnityEngine.Mathf.Max(1, prefab.m_itemData.m_shared.m_maxStackSize);
            int dado = 0;
            while (dado < quanto)
            {
                int lote = UnityEngine.Mathf.Min(stack, quanto - dado);
                int antes = NaMochila(p);
                p.GetInventory().AddItem(prefab.gameObject.name, lote, 1, 0, 0L, "");
                int ganho = NaMochila(p) - antes;
                if (ganho <= 0) break;   // mochila sem espaco: para sem travar
                dado += ganho;
            }
            // False when the prefab is missing or the bag filled up before reaching the requested
            // amount.
            return dado == quanto;
        }

        private static IEnumerator GuardarRetirar()
        {
            Player eu = Eu;
            MmoTest.Ok(eu != null, "personagem ativo");
            if (eu == null) yield break;
            Zera(eu);
            MmoTest.Ok(DaMoedas(eu, 5000), "5000 moedas postas na mochila");
            // The vault is empty after Zera, so total0 is the 5000 coins. Storing 3000 should give
            // vault 3000 and bag 2000, then withdrawing 1000 gives vault 2000 and bag 3000, with
            // the total still 5000.
            long total0 = NaMochila(eu) + PlayerBank.Ouro(eu);

            string erro;
            PlayerBank.Guardar(eu, 3000L, out erro);
            MmoTest.Igual(3000L, PlayerBank.Ouro(eu), "cofre com 3000 depois de guardar");
            MmoTest.Igual(2000, NaMochila(eu), "mochila com 2000 depois de guardar");
            MmoTest.Igual(total0, NaMochila(eu) + PlayerBank.Ouro(eu), "total preservado ao guardar");

            long foi = PlayerBank.Retirar(eu, 1000L, out erro);
            MmoTest.Igual(1000L, foi, "retirou 1000");
            MmoTest.Igual(2000L, PlayerBank.Ouro(eu), "cofre com 2000 depois de retirar");
            MmoTest.Igual(total0, NaMochila(eu) + PlayerBank.Ouro(eu), "total preservado ao retirar");

            Zera(eu);
        }

        private static IEnumerator EscalaGrande()
        {
            Player eu = Eu;
            if (eu == null) { MmoTest.Ok(false, "personagem ativo"); yield break; }
            Zera(eu);

            // Sets the balance by writing the key directly, bypassing Guardar. Withdrawing all
            // 200000 may only partly fit in the bag, so the checks test conservation: what left
            // plus what remains equals 200000, and the bag, empty at the start, holds exactly what
            // left.
            eu.m_customData[KeyOuro] = "200000";
            MmoTest.Igual(200000L, PlayerBank.Ouro(eu), "cofre aceita 200000");

            string erro;
            long foi = PlayerBank.Retirar(eu, 200000L, out erro);
            MmoTest.Ok(foi > 0L, $"retirada parcial entregou alguma coisa ({foi})");
            MmoTest.Igual(200000L, foi + PlayerBank.Ouro(eu), "o que nao coube continua no cofre");
            MmoTest.Igual((long)NaMochila(eu), foi, "o que saiu do cofre esta na mochila");

            Zera(eu);
        }

        private static IEnumerator Persistencia()
        {
            Player eu = Eu;
            if (eu == null) { MmoTest.Ok(false, "personagem ativo"); yield break; }
            Zera(eu);

            eu.m_customData[KeyOuro] = "175000";
            long total0 = PlayerBank.Ouro(eu);
            MmoTest.Igual(175000L, total0, "cofre carregado com 175000");

            // Grava o personagem num pacote e carrega de volta.
            var pkg = new ZPackage();
            eu.Save(pkg);
            // Rewinds the package to its first byte so Load reads what Save just wrote. The check
            // passes only if the vault key travels through Save and Load intact.
            pkg.SetPos(0);
            eu.m_knownStations.Clear();
            eu.Load(pkg);

            MmoTest.Igual(total0, PlayerBank.Ouro(eu), "ouro identico depois de gravar e carregar");
            Zera(eu);
        }

        private static IEnumerator Migracao()
        {
            Player eu = Eu;
            if (eu == null) { MmoTest.Ok(false, "personagem ativo"); yield break; }
            Zera(eu);

            // Simula um cofre antigo guardado no personagem: 900 moedas
            // e 10 madeiras num base64 no formato do cofre legado.
            var leg = new Inventory("MMO_Cofre", null, 8, 6);
            var moeda = StoreGui.instance != null ? StoreGui.instance.m_coinPrefab : null;
            var madeira = ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab("Wood")?.GetComponent<ItemDrop>() : null;
            if (moeda == null || madeira == null) { MmoTest.Ok(false, "prefabs de moeda e madeira"); yield break; }
            leg.AddItem(moeda.gameObject.name, 900, 1, 0, 0L, "");
            leg.AddItem(madeira.gameObject.name, 10, 1, 0, 0L, "");
            // Inventory.Save followed by GetBase64 produces the legacy format under mmo.bank. The
            // checks expect Ouro to convert only the coins and Legado to return everything else.
            var pkg = new ZPackage();
            leg.Save(pkg);
            eu.m_customData[KeyLegado] = pkg.GetBase64();

            long ouro = PlayerBank.Ouro(eu);
            MmoTest.Igual(900L, ouro, "as 900 moedas do cofre antigo viraram ouro");
            Inventory restante = PlayerBank.Legado(eu);
            MmoTest.Ok(restante != null, "lista de resgate existe");
            if (restante != null)
            {
                MmoTest.Igual(0, restante.CountItems(NomeDaMoeda), "nao sobrou moeda no cofre antigo");
                // Wood is counted by its shared item name, the same kind of name NomeDaMoeda
                // supplies for coins.
                MmoTest.Ok(restante.CountItems(madeira.m_itemData.m_shared.m_name) == 10,
                    "a madeira continua la para resgate");
            }

            Zera(eu);
        }

        // O mercador deposita no cofre do banqueiro em vez de dar moeda
        // na mochila.
        private static IEnumerator VendaNoCofre()
        {
            Player eu = Eu;
            if (eu == null || StoreGui.instance == null)
            {
                MmoTest.Ok(false, "personagem e loja ativos");
                yield break;
            }
            Zera(eu);
            // The vault starts at 1000 so the sale shows up on top of it: for a price of 300 the
            // vault should read 1300, with still no coins in the bag.
            eu.m_customData[KeyOuro] = "1000";

            Inventory inv = eu.GetInventory();
            var espada = inv.AddItem("SwordIron", 1, 1, 0, 0L, "");
            MmoTest.Ok(espada != null, "espada de ferro na mochila");
            if (espada == null) yield break;
            // The price is read before Sell, since the sword leaves the bag during the sale.
            int preco = MerchantSellUI.UnitBuyPrice(espada);
            MmoTest.Ok(preco > 0, $"mercador paga pela espada ({preco})");

            MerchantSellUI.Sell(eu, espada, 1);

            MmoTest.Ok(!inv.ContainsItem(espada), "a espada saiu da mochila");
            MmoTest.Igual(1000L + preco, PlayerBank.Ouro(eu), "o preco entrou no cofre");
            MmoTest.Igual(0, NaMochila(eu), "nenhuma moeda na mochila");

            Zera(eu);
        }

        private static IEnumerator CompraComCofre()
        {
            Player eu = Eu;
            if (eu == null) { MmoTest.Ok(false, "personagem ativo"); yield break; }
            Zera(eu);
            eu.m_customData[KeyOuro] = "5000";
            MmoTest.Igual(0, NaMochila(eu), "mochila sem moeda antes da compra");

            // O caminho da loja quando se paga com o cofre: desconta direto,
            // a mochila nem chega a juntar moeda.
            string erro;
            // 5000 minus 1200 leaves 3800 in the vault, and the bag must stay at zero.
            MmoTest.Ok(PlayerBank.Cobrar(eu, 1200L, out erro), $"cofre pagou o preco de 1200 ({erro ?? "sem erro"})");
            MmoTest.Igual(0, NaMochila(eu), "a mochila continua sem moeda -- o ouro saiu direto do cofre");
            MmoTest.Igual(3800L, PlayerBank.Ouro(eu), "o cofre perdeu exatamente o preco");

            // E a recusa quando nao da: nao sai nada de lugar nenhum.
            long antes = PlayerBank.Ouro(eu);
            int bolsa = NaMochila(eu);
            string err2;
            // 999999 exceeds the 3800 balance, so the charge must fail without touching the vault
            // or the bag.
            MmoTest.Ok(!PlayerBank.Cobrar(eu, 999999L, out err2), "compra acima do saldo e recusada");
            MmoTest.Igual(antes, PlayerBank.Ouro(eu), "cofre intacto apos recusa");
            MmoTest.Igual(bolsa, NaMochila(eu), "mochila intacta apos recusa");

            // Saldo exatamente no preco: fecha a conta e zera.
            Zera(eu);
            // A balance exactly equal to the price must be accepted and end at 0, so the vault may
            // pay when the balance equals the price, not only when it is larger.
            eu.m_customData[KeyOuro] = "85000";
            string err3;
            MmoTest.Ok(PlayerBank.Cobrar(eu, 85000L, out err3), $"pagou 85000 sem passar pela mochila ({err3 ?? "sem erro"})");
            MmoTest.Igual(0L, PlayerBank.Ouro(eu), "cofre zerado depois da compra cara");
            MmoTest.Igual(0, NaMochila(eu), "nenhuma moeda passou pela mochila");

            Zera(eu);
        }
    }
}
