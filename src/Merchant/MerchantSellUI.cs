/*
 * Builds and runs the merchant side panel shown next to the game's store window, with tabs for
 * selling from the backpack, repairing and upgrading gear, daily quests and a gold bank. Update
 * runs each frame: it opens the shared window while a merchant store is visible and closes it
 * otherwise, and it hands the window Build to draw the current tab and Signature to describe the
 * state the drawing depends on. Button handlers change the inventory, the bank or item fields,
 * then ask the window to rebuild. Prices come from config through PrecoDeVenda and UnitBuyPrice,
 * and those same prices are used both for the labels and for the sale itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Config;
using ValheimMMO.UI;

namespace ValheimMMO.Merchant
{
    /// <summary>
    /// Painel do mercador, ao lado da janela nativa de compra. Oferece o que no vanilla
    /// nao existe: vender da mochila (por unidade ou o lote inteiro), reparar e melhorar
    /// equipamento, as missoes do dia e o cofre de ouro.
    /// </summary>
    public class MerchantSellUI : MonoBehaviour
    {
        /// <summary>
        /// One window is shared by every instance of this component; it is created lazily in Update
        /// and reset to null if creation yields no root.
        /// </summary>
        static GameUi.Window _win;

        /// <summary>Precos por bioma lidos da config ("prefab=moedas"). Se o item tem valor
        /// em ouro na tabela, o mercador paga no maximo esta fracao dele, com piso de 1 moeda.</summary>
        static readonly Dictionary<string, int> _precos = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// The raw price string that was last parsed into _precos. It starts as null, so the first
        /// call always parses, even when the config holds an empty string.
        /// </summary>
        static string _precosLidos;

        /// <summary>
        /// The panel is active only if the merchant feature is on, the store exists and is visible,
        /// its trader is one of this mod's merchants, and there is a local player.
        /// </summary>
        static bool Active => ModConfig.MerchantEnabled.Value
            && StoreGui.instance != null && StoreGui.IsVisible()
            && MerchantSpawner.IsMerchant(StoreGui.instance.m_trader)
            && Player.m_localPlayer != null;

        /// <summary>
        /// Returns -1 when no store instance exists; otherwise it uses the tier of the store's
        /// current trader.
        /// </summary>
        static int CurrentTier => StoreGui.instance != null ? MerchantSpawner.TierOf(StoreGui.instance.m_trader) : -1;

        static Tab _tab = Tab.Sell;

        enum Tab { Sell, Repair, Quests, Bank }

        /// <summary>O que o mercador paga POR UNIDADE segundo a "Lista de precos" por bioma.
        /// Fora dela devolve 0.</summary>
        internal static int PrecoDeVenda(string prefab)
        {
            // Null or empty prefab names price at 0, so they are treated as outside the list.
            if (string.IsNullOrEmpty(prefab)) return 0;
            var raw = ModConfig.MerchantSellPrices.Value ?? "";
            // The parsed table is rebuilt only when the raw string differs from the last one
            // parsed, so repeated calls per frame stay cheap.
            if (!string.Equals(raw, _precosLidos)) // so reanalisa quando a config muda
            {
                _precos.Clear();
                // Each comma-separated entry must be exactly "name=positive integer". Malformed
                // entries, zero and negative values are skipped, and a later duplicate name
                // overwrites an earlier one. Names are trimmed but matched case-sensitively.
                foreach (var par in raw.Split(','))
                {
                    var kv = par.Split('=');
                    if (kv.Length == 2 && int.TryParse(kv[1].Trim(), System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture, out var v) && v > 0)
                        _precos[kv[0].Trim()] = v;
                }
                _precosLidos = raw;
            }
            // Clear and re-read of the table happen before this lookup, so the lookup always sees
            // the current config.
            if (!_precos.TryGetValue(prefab, out var raro)) return 0;
            // When the item has a gold value, the list price is capped at that value times the
            // clamped cap fraction, with a floor of 1. Example: list 12, gold 20, cap 0.5 gives
            // min(12, 10) = 10. With gold 1 and cap 0.3 the floor turns 0 into 1, giving 1. With
            // no gold value the list price of 12 is used as is.
            var ouro = MerchantTable.OuroDe(prefab);
            return ouro > 0 ? Math.Min(raro, Math.Max(1, Mathf.FloorToInt(ouro * Mathf.Clamp01(ModConfig.MerchantSellCap.Value)))) : raro;
        }

        internal static IEnumerable<string> PrefabsComPrecoDeVenda()
        {
            // A dummy lookup forces the config to be parsed before the keys are read. The returned
            // collection is the live dictionary key set, so a later reparse changes it.
            PrecoDeVenda("_"); // garante a leitura da config
            return _precos.Keys;
        }

        /// <summary>Preco de COMPRA por unidade: a lista por bioma manda; do contrario o
        /// valor do item x a taxa configurada.</summary>
        public static int UnitBuyPrice(ItemDrop.ItemData item)
        {
            // The prefab name comes from the drop prefab when there is one; otherwise the shared
            // item name is used as the key.
            if (item?.m_shared == null) return 0;
            var prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
            var bioma = PrecoDeVenda(prefab);
            if (bioma > 0) return bioma;
            // Items off the biome list pay the item's base value times the clamped buy ratio,
            // never less than 1. Example: value 50 and ratio 0.4 give 20; value 0 still gives 1.
            var valor = MerchantItems.ValorDe(prefab);
            return Mathf.Max(1, Mathf.FloorToInt(valor * Mathf.Clamp01(ModConfig.MerchantBuyRatio.Value)));
        }

        /// <summary>
        /// Items without a drop prefab have a base price of 0. Repair then costs nothing and
        /// upgrades fall to the 1-coin floor.
        /// </summary>
        static int BasePriceOf(ItemDrop.ItemData item) => item?.m_dropPrefab != null ? MerchantItems.ValorDe(item.m_dropPrefab.name) : 0;
        public static int RepairCost(ItemDrop.ItemData item)
        {
            // Items with no positive max durability cost nothing to repair.
            var max = item.GetMaxDurability();
            if (max <= 0) return 0;
            // Wear is the missing fraction of durability. Example: durability 30 of 60 is 0.5
            // wear; base 100 and ratio 0.8 give ceil(40) = 40. Wear of 0.001 or less counts as
            // intact, so there is no 1-coin charge for rounding noise.
            var worn = Mathf.Clamp01(1f - item.m_durability / max);
            return worn <= 0.001f ? 0 : Mathf.Max(1, Mathf.CeilToInt(BasePriceOf(item) * worn * ModConfig.RepairCostRatio.Value));
        }
        /// <summary>
        /// Cost grows with the current quality. Example: base 100, quality 2 and factor 0.5 give
        /// 100. The result is never below 1.
        /// </summary>
        public static int UpgradeCost(ItemDrop.ItemData item) => Mathf.Max(1, Mathf.CeilToInt(BasePriceOf(item) * item.m_quality * ModConfig.UpgradeCostFactor.Value));
        /// <summary>
        /// A negative extra-levels setting is clamped to 0, so the limit is never below the item's
        /// own max quality.
        /// </summary>
        public static int MaxUpgradeQuality(ItemDrop.ItemData item) => item.m_shared.m_maxQuality + Mathf.Max(0, ModConfig.ExtraQualityLevels.Value);

        /// <summary>O que NÃO se vende num mercador: equipado, item de missão,
        /// a própria moeda, e o que esta marcado como comida de combate.</summary>
        internal static bool CanSell(ItemDrop.ItemData item)
        {
            // Items without shared data or a drop prefab are never sellable, because every later
            // check reads the prefab name.
            if (item?.m_shared == null || item.m_dropPrefab == null) return false;
            if (item.m_equipped) return false;
            if (item.m_shared.m_questItem) return false;
            if (item.m_dropPrefab.name == "Coins") return false;
            if (Food.CombatFood.Eh(item.m_dropPrefab.name)) return false;
            // Item com preco na "Lista de precos" por bioma sempre se vende.
            if (PrecoDeVenda(item.m_dropPrefab.name) > 0) return true;
            if (item.m_shared.m_value > 0) return true;
            // Materia-prima so com a opcao ligada, ou se for drop de criatura e a compra
            // de caca estiver ligada.
            if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Material
                && !ModConfig.MerchantBuysMaterials.Value)
            {
                // A material with material buying off can still pass if creature-drop buying is on
                // and the prefab appears in some creature's drop table.
                if (!ModConfig.MerchantBuysCreatureDrops.Value || !IsCreatureDrop(item.m_dropPrefab.name)) return false;
            }
            // Lista de bloqueio: "=Nome" (igualdade exata) ou "Nome" (contem) no prefab.
            foreach (var pad in (ModConfig.MerchantNoBuyPattern.Value ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Entries are split on commas or semicolons and trimmed. A leading "=" asks for an
                // exact match, case-insensitive; anything else matches as a case-insensitive
                // substring. Example: "Wood" blocks "FineWood", but "=Wood" blocks only "Wood".
                var pat = pad.Trim();
                if (pat.Length == 0) continue;
                bool match = pat[0] == '='
                    ? string.Equals(item.m_dropPrefab.name, pat.Substring(1), StringComparison.OrdinalIgnoreCase)
                    : item.m_dropPrefab.name.IndexOf(pat, StringComparison.OrdinalIgnoreCase) >= 0;
                if (match) return false;
            }
            return true;
        }

        /// <summary>
        /// The set of prefab names that any creature can drop, built once and then reused.
        /// </summary>
        static HashSet<string> _creatureDrops;
        static bool IsCreatureDrop(string prefabName)
        {
            // While no scene exists the method returns false without caching, so a later call can
            // still build the set.
            if (_creatureDrops == null)
            {
                if (ZNetScene.instance == null) return false; // sem mundo nao cacheia (tenta de novo)
                var set = new HashSet<string>(StringComparer.Ordinal);
                // The scene's prefabs are scanned and every drop of every CharacterDrop is
                // collected; null entries are skipped.
                foreach (var prefab in ZNetScene.instance.m_prefabs)
                {
                    var cd = prefab != null ? prefab.GetComponent<CharacterDrop>() : null;
                    if (cd == null || cd.m_drops == null) continue;
                    foreach (var drop in cd.m_drops)
                        if (drop?.m_prefab != null) set.Add(drop.m_prefab.name);
                }
                _creatureDrops = set;
                Plugin.Log.LogInfo($"[Mercador] {set.Count} itens de caca (drops de criatura) compraveis.");
            }
            return _creatureDrops.Contains(prefabName);
        }

        /// <summary>Equipamento que comporta qualidade (m_maxQuality acima de 1) e cujo tipo
        /// tem chance em EquipmentDrops. Municao fica de fora.</summary>
        static bool IsEquipment(ItemDrop.ItemData item)
        {
            // Only items that can hold more than one quality level and whose type has a positive
            // chance in EquipmentDrops count as equipment. Both ammo types are left out.
            if (item?.m_shared == null || item.m_dropPrefab == null) return false;
            if (item.m_shared.m_maxQuality <= 1) return false;
            var tipo = item.m_shared.m_itemType;
            var tem = Drops.EquipmentDrops.ChanceFor(tipo) > 0f;
            return tem && tipo != ItemDrop.ItemData.ItemType.Ammo
                       && tipo != ItemDrop.ItemData.ItemType.AmmoNonEquipable;
        }

        /// <summary>
        /// Coins are counted by the shared name of the store's coin prefab, so this needs a live
        /// StoreGui instance.
        /// </summary>
        static int Coins(Player p)
            => p.GetInventory().CountItems(StoreGui.instance.m_coinPrefab.m_itemData.m_shared.m_name);

        /// <summary>Cobra pelo <see cref="PlayerBank"/>; se nao der, avisa o jogador.</summary>
        static bool Pay(Player p, int amount)
        {
            // Zero or negative amounts succeed without charging, which lets callers pass a cost of
            // 0 freely.
            if (amount <= 0) return true;
            // PlayerBank.Cobrar decides where the coins come from. On failure its message is
            // shown, or a default text when the message is null.
            if (!PlayerBank.Cobrar(p, amount, out var msg))
            {
                p.Message(MessageHud.MessageType.Center, msg ?? "Moedas insuficientes.");
                return false;
            }
            return true;
        }

        void Update()
        {
            // Closing the window here when the store goes away keeps the panel from outliving the
            // merchant.
            if (!Active)
            {
                if (_win != null && _win.IsOpen) _win.Close();
                return;
            }
            if (_win == null || _win.Root == null)
            {
                // Height is 72% of the screen, kept between 520 and 820. Example: 1080 px gives
                // 777.6, and 600 px gives 432, which is raised to 520.
                var h = Mathf.Clamp(Screen.height * 0.72f, 520f, 820f);
                _win = new GameUi.Window("MmoMerchantWindow", "MERCADOR", 560f, h,
                    new Vector2(1f, 1f), new Vector2(-24f, -70f), true);
                // If the window fails to get a root it is dropped and creation is tried again on
                // the next frame.
                if (_win.Root == null) { _win = null; return; }
                _win.OnBuild = Build;
                _win.Signature = Signature;
                _win.OnClose = () => { };
            }
            // The window is reopened every active frame, so a closed window comes back as long as
            // the store stays visible.
            if (!_win.IsOpen) _win.Open();
            _win.Tick(Time.deltaTime);
            // Fechar o painel fecha a loja junto.
            if (!_win.IsOpen && Active && StoreGui.instance != null) StoreGui.instance.Hide();
        }

        /// <summary>
        /// The string covers the tab, backpack coins, bank gold, and each inventory item's prefab,
        /// stack, quality, rounded durability and equipped flag. Any change in these yields a
        /// different string. The Bank and Quests tabs add their own state.
        /// </summary>
        static string Signature()
        {
            var p = Player.m_localPlayer;
            if (p == null) return "";
            var sb = new StringBuilder().Append(_tab).Append('|').Append(Coins(p)).Append('|').Append(PlayerBank.Ouro(p));
            foreach (var it in p.GetInventory().GetAllItems())
                sb.Append('|').Append(it.m_dropPrefab?.name).Append(':').Append(it.m_stack).Append(':').Append(it.m_quality).Append(':').Append(Mathf.RoundToInt(it.m_durability)).Append(it.m_equipped ? 'e' : '-');
            if (_tab == Tab.Bank)
            {
                sb.Append('|').Append(PlayerBank.Ouro(p));
                var legado = PlayerBank.Legado(p);
                if (legado != null)
                    foreach (var it in legado.GetAllItems())
                        sb.Append('|').Append(it.m_dropPrefab?.name).Append(':').Append(it.m_stack);
            }
            if (_tab == Tab.Quests)
                sb.Append('|').Append(Quests.QuestListUI.Signature(p, QuestBand(p)));
            return sb.ToString();
        }

        static int QuestBand(Player p)
        {
            var level = Progression.PlayerProgress.Get(p)?.Level ?? 1;
            // One quest band covers every ten levels, clamped to 1..8. Example: level 25 gives
            // band 3, level 95 gives 10, which is clamped to 8. A missing progress record counts
            // as level 1.
            return Mathf.Clamp(level / 10 + 1, 1, 8);
        }

        static void SetTab(Tab t)
        {
            _tab = t;
            // Rebuilding with false after a tab switch redraws the content for the new tab right
            // away.
            _win?.Build(false);
        }

        static void Build(Transform c)
        {
            var p = Player.m_localPlayer;
            // Nothing is drawn without a player inventory or a store, because coin counting and
            // the tab bodies need both.
            if (p?.GetInventory() == null || StoreGui.instance == null) return;
            var gold = GameUi.H(GameUi.Gold);

            var abas = new List<(Tab tab, string titulo)> { (Tab.Sell, "Vender"), (Tab.Repair, "Reparar / Melhorar") };
            // As missoes so aparecem aqui com o sistema de cidades desligado.
            if (ModConfig.QuestsEnabled.Value && !ModConfig.CitiesEnabled.Value) abas.Add((Tab.Quests, "Missoes"));
            if (ModConfig.BankEnabled.Value) abas.Add((Tab.Bank, "Cofre"));
            var tabs = GameUi.Row(c, 34f, 6f);
            // Tab buttons share 508 px minus 6 px gaps. Example: two tabs are 251 px each, and
            // four tabs are (508 - 18) / 4 = 122.5 px.
            var w = (508f - 6f * (abas.Count - 1)) / abas.Count;
            foreach (var (tab, titulo) in abas)
            {
                // Each lambda captures its own copy of the tab so that the button selects the
                // right one.
                var t = tab;
                GameUi.TabLook(GameUi.Btn(tabs, titulo, () => SetTab(t), w, 32f), _tab == tab);
            }
            // Com o cofre ligado, mostra tambem o saldo dele.
            var aviso = ModConfig.BankEnabled.Value ? $"  ·  <b><color=#{gold}>{PlayerBank.Ouro(p)}</color></b> no cofre" : "";
            GameUi.Text(c, $"<b><color=#{gold}>{Coins(p)}</color></b> moedas na mochila{aviso}",
                14f, GameUi.TextC, TMPro.TextAlignmentOptions.Right);
            GameUi.Space(c, 4f);
            GameUi.Separator(c);
            GameUi.Space(c, 6f);
            switch (_tab)
            {
                case Tab.Sell: BuildSell(c, p); break;
                case Tab.Repair: BuildRepair(c, p); break;
                // The quest list gets a callback that rebuilds the panel after accept or turn-in
                // actions.
                case Tab.Quests: Quests.QuestListUI.Build(c, p, QuestBand(p), $"Dia {Quests.QuestSystem.CurrentDay()}. Aceite, cumpra e volte para concluir. Trocam a cada dia do mundo e seguem a sua faixa de level.", () => _win?.Build(true)); break;
                case Tab.Bank: BuildBank(c, p); break;
            }
        }

        static void BuildSell(Transform c, Player player)
        {
            var muted = GameUi.H(GameUi.Muted);
            var pay = GameUi.H(GameUi.Bonus);
            // The shown rate is the clamped buy ratio as a whole percent. It is the same fraction
            // UnitBuyPrice applies to items off the biome list.
            var taxa = Mathf.RoundToInt(Mathf.Clamp01(ModConfig.MerchantBuyRatio.Value) * 100f);
            var mat = ModConfig.MerchantBuysMaterials.Value ? "" : " Nao compra materia-prima (joias sim, pelo valor cheio).";
            GameUi.Text(c, $"<color=#{muted}>O loot de criatura tem preco proprio, por bioma; o resto rende <b>{taxa}%</b> do valor base. Itens equipados nao aparecem.{mat}</color>",
                12f, GameUi.TextC, TMPro.TextAlignmentOptions.Left);
            GameUi.Space(c, 4f);

            var itens = new List<ItemDrop.ItemData>();
            // Only items passing CanSell are listed, then sorted by localized name,
            // case-insensitive.
            foreach (var it in player.GetInventory().GetAllItems()) if (CanSell(it)) itens.Add(it);
            itens.Sort((a, b) => string.Compare(Localization.instance.Localize(a.m_shared.m_name), Localization.instance.Localize(b.m_shared.m_name), StringComparison.OrdinalIgnoreCase));
            if (itens.Count == 0)
            { GameUi.Text(c, $"<color=#{muted}>Nada para vender.</color>", 13f, GameUi.TextC, TMPro.TextAlignmentOptions.Left); return; }

            foreach (var item in itens)
            {
                var it = item;
                // The unit price shown here is the same one Sell recomputes when the button is
                // clicked.
                var preco = UnitBuyPrice(item);
                var row = GameUi.Row(c, 32f, 6f);
                GameUi.Icon(row, GameUi.IconOf(item), 28f);
                GameUi.Text(row, GameUi.ItemName(item), 14f, GameUi.TextC, TMPro.TextAlignmentOptions.Left, 215f);
                GameUi.Text(row, $"<color=#{pay}>{preco}</color><size=11><color=#{muted}> /un</color></size>", 14f, GameUi.TextC, TMPro.TextAlignmentOptions.Left, 62f);
                GameUi.Flex(row);
                GameUi.Btn(row, "1", () => { Sell(player, it, 1); _win?.Build(true); }, 36f, 26f);
                // The "all" label shows unit price times the stack at build time, and the button
                // is disabled for a stack of 1, where the "1" button already covers it.
                GameUi.Btn(row, $"Tudo ({preco * item.m_stack})", () => { Sell(player, it, it.m_stack); _win?.Build(true); }, 108f, 26f).interactable = item.m_stack > 1;
            }
        }

        /// <summary>Vende o lote: tira o item e entrega as moedas em pilhas do tamanho
        /// maximo da moeda. Sem espaco para as moedas, a venda e desfeita e o item volta.</summary>
        internal static void Sell(Player player, ItemDrop.ItemData item, int amount)
        {
            var store = StoreGui.instance;
            var inv = player.GetInventory();
            // The sale is ignored if the item is no longer in the inventory, which guards against
            // clicks on a stale row.
            if (store == null || inv == null || item == null || !inv.ContainsItem(item)) return;
            // The amount is clamped to 1..stack, so an oversized request sells the whole stack.
            amount = Mathf.Clamp(amount, 1, item.m_stack);
            var gold = UnitBuyPrice(item) * amount;
            var coin = store.m_coinPrefab;
            var coinName = coin.gameObject.name;
            // Coins are added in piles no larger than the coin's max stack, and at least 1 per
            // pile.
            var stack = Mathf.Max(1, coin.m_itemData.m_shared.m_maxStackSize);
            // The item's prefab, quality, variant, durability and crafter are saved before removal
            // so the item can be recreated if the coins do not fit.
            var prefab = item.m_dropPrefab.name;
            var quality = item.m_quality;
            var variant = item.m_variant;
            var durability = item.m_durability;
            var crafterId = item.m_crafterID;
            var crafterName = item.m_crafterName;
            var nome = amount > 1 ? $"{amount}x {Localization.instance.Localize(item.m_shared.m_name)}" : Localization.instance.Localize(item.m_shared.m_name);
            var icone = item.m_shared.m_icons.Length != 0 ? item.m_shared.m_icons[0] : null;
            inv.RemoveItem(item, amount);
            // Com o cofre ligado, o ouro vai direto para ele, sem passar pela mochila.
            if (ModConfig.BankEnabled.Value)
            {
                // The bank path needs no backpack space, so it has no undo step.
                PlayerBank.Depositar(player, gold);
                store.m_trader?.OnSold();
                store.m_sellEffects?.Create(store.transform.position, Quaternion.identity);
                player.Message(MessageHud.MessageType.TopLeft, $"Vendido: {nome} por {gold} moedas (no cofre)", 0, icone);
                if (store.m_trader != null) store.FillList();
                return;
            }
            var removeu = gold;
            var criou = 0;
            // Coins are added pile by pile until the total is paid or a pile does not fit.
            // Example: 2500 gold with stack 999 adds 999, 999, then 502.
            while (removeu > 0)
            {
                var val = Mathf.Min(stack, removeu);
                if (inv.AddItem(coinName, val, coin.m_itemData.m_quality, coin.m_itemData.m_variant, 0, "", false, false) == null) break;
                removeu -= val;
                criou += val;
            }
            if (removeu > 0)
            {
                // Sem espaco para as moedas: desfaz TUDO.
                if (criou > 0) inv.RemoveItem(coin.m_itemData.m_shared.m_name, criou);
                var volta = inv.AddItem(prefab, amount, quality, variant, crafterId, crafterName, false, false);
                if (volta != null) volta.m_durability = durability;
                player.Message(MessageHud.MessageType.Center, "Sem espaco na mochila para as moedas.");
                return;
            }
            store.m_trader?.OnSold();
            store.m_sellEffects?.Create(store.transform.position, Quaternion.identity);
            player.Message(MessageHud.MessageType.TopLeft, $"Vendido: {nome} por {gold} moedas", 0, icone);
            // The store list is refreshed so the native window shows the new coin count.
            store.FillList();
        }

        // ============================================================ reparo / melhoria
        static void BuildRepair(Transform c, Player player)
        {
            var muted = GameUi.H(GameUi.Muted);
            GameUi.Text(c, $"<color=#{muted}>Reparo: preco x desgaste x {ModConfig.RepairCostRatio.Value:0.##}. "
                         + $"Melhoria: ate q(max)+{ModConfig.ExtraQualityLevels.Value}, preco x qualidade x {ModConfig.UpgradeCostFactor.Value:0.##}. "
                         + $"O bonus de atributo do item sobe com a qualidade.</color>",
                12f, GameUi.TextC, TMPro.TextAlignmentOptions.Left);
            GameUi.Space(c, 4f);

            var itens = new List<ItemDrop.ItemData>();
            // Equipped items are included here, unlike on the sell tab.
            foreach (var it in player.GetInventory().GetAllItems()) if (IsEquipment(it)) itens.Add(it);
            // The comparison puts equipped items before unequipped ones.
            itens.Sort((a, b) => (b.m_equipped ? 1 : 0) - (a.m_equipped ? 1 : 0));
            if (itens.Count == 0)
            { GameUi.Text(c, $"<color=#{muted}>Nenhum equipamento na mochila.</color>", 13f, GameUi.TextC, TMPro.TextAlignmentOptions.Left); return; }

            foreach (var item in itens)
            {
                var it = item;
                var row = GameUi.Row(c, 32f, 6f);
                GameUi.Icon(row, GameUi.IconOf(item), 28f);
                var equipado = item.m_equipped ? $" <size=11><color=#{muted}>(equipado)</color></size>" : "";
                var max = item.GetMaxDurability();
                // Durability is shown as a percentage only for items that use durability and have
                // a positive maximum.
                var dura = item.m_shared.m_useDurability && max > 0f ? $" <size=11><color=#{muted}>{item.m_durability / max * 100f:0}%</color></size>" : "";
                GameUi.Text(row, GameUi.ItemName(item) + equipado + dura, 14f, GameUi.TextC, TMPro.TextAlignmentOptions.Left, 230f);
                GameUi.Flex(row);
                // Items that do not use durability have a repair cost of 0, so their button reads
                // intact and is disabled.
                var rc = item.m_shared.m_useDurability ? RepairCost(item) : 0;
                GameUi.Btn(row, rc > 0 ? $"Reparar ({rc})" : "Inteiro", () =>
                {
                    // The cost captured at build time is charged, and on success durability is set
                    // back to the maximum.
                    if (Pay(player, rc))
                    {
                        it.m_durability = it.GetMaxDurability();
                        player.Message(MessageHud.MessageType.TopLeft, $"Reparado: {Localization.instance.Localize(it.m_shared.m_name)} por {rc} moedas");
                        StoreGui.instance?.FillList();
                    }
                    _win?.Build(true);
                }, 108f, 26f).interactable = rc > 0;
                var maxQ = MaxUpgradeQuality(item);
                var qc = UpgradeCost(item);
                GameUi.Btn(row, item.m_quality < maxQ ? $"q{item.m_quality + 1} ({qc})" : $"q{item.m_quality} max", () =>
                {
                    // The limit is checked again at click time, since the item may have changed
                    // after the row was built.
                    if (it.m_quality >= MaxUpgradeQuality(it)) { _win?.Build(true); return; }
                    if (Pay(player, UpgradeCost(it)))
                    {
                        it.m_quality++;
                        // Durability is reset after the quality rises, so it uses the maximum for
                        // the new quality.
                        it.m_durability = it.GetMaxDurability();
                        // Player stats are refreshed because the item's attribute bonus depends on
                        // its quality.
                        ValheimMMO.UI.MmoUI.RefreshStats(player);
                        player.Message(MessageHud.MessageType.TopLeft, $"{Localization.instance.Localize(it.m_shared.m_name)} melhorado para q{it.m_quality}");
                        StoreGui.instance?.FillList();
                    }
                    _win?.Build(true);
                }, 96f, 26f).interactable = item.m_quality < maxQ;
            }
        }

        // Lotes dos botoes de guardar e retirar do cofre.
        static readonly long[] Lotes = { 1_000L, 10_000L, 100_000L };

        static void BuildBank(Transform c, Player player)
        {
            var muted = GameUi.H(GameUi.Muted);
            if (player.GetInventory() == null) return;
            var cofre = PlayerBank.Ouro(player);
            var carteira = PlayerBank.MoedasNaMochila(player);
            GameUi.Text(c, $"<color=#{muted}>O cofre guarda OURO, sem limite de quantidade. "
                         + $"O que esta aqui nao pesa, fica salvo no seu personagem e pode ser gasto direto nas compras do mercador.</color>",
                12f, GameUi.TextC, TMPro.TextAlignmentOptions.Left);
            GameUi.Space(c, 4f);
            GameUi.Text(c, $"<b>No cofre:</b> <color=#{GameUi.H(GameUi.Gold)}>{cofre:N0}</color>   " +
                           $"<color=#{muted}>na mochila: {carteira:N0}</color>", 16f, GameUi.TextC, TMPro.TextAlignmentOptions.Left);
            GameUi.Space(c, 6f);

            GameUi.Text(c, "<b>Guardar</b>", 15f, GameUi.TextC, TMPro.TextAlignmentOptions.Left);
            var guardar = GameUi.Row(c, 30f, 6f);
            foreach (var q in Lotes) { long v = q; GameUi.Btn(guardar, v.ToString("N0"), () => Guardar(player, v), 90f, 26f); }
            // The "all" amount is read when the button is clicked, not when the row is built, so
            // it matches the current backpack.
            GameUi.Btn(guardar, "Tudo", () => Guardar(player, PlayerBank.MoedasNaMochila(player)), 90f, 26f);

            GameUi.Space(c, 4f);
            GameUi.Text(c, "<b>Retirar</b>", 15f, GameUi.TextC, TMPro.TextAlignmentOptions.Left);
            var retirar = GameUi.Row(c, 30f, 6f);
            foreach (var q in Lotes) { long v = q; GameUi.Btn(retirar, v.ToString("N0"), () => Retirar(player, v), 90f, 26f); }
            // As with deposits, the bank balance for "all" is read at click time.
            GameUi.Btn(retirar, "Tudo", () => Retirar(player, PlayerBank.Ouro(player)), 90f, 26f);

            GameUi.Text(c, $"<color=#{muted}>A moeda empilha de 999 em 999 na mochila, entao retirar muito de uma vez depende de espaco. " +
                           $"O que nao couber fica no cofre.</color>", 11f, GameUi.TextC, TMPro.TextAlignmentOptions.Left);

            // Itens guardados no cofre antigo, de antes de ele guardar so ouro: o jogador
            // os retira um a um.
            var legado = PlayerBank.Legado(player);
            // Items from the older item bank are copied into a list before the buttons are built.
            var pilhas = legado != null ? new List<ItemDrop.ItemData>(legado.GetAllItems()) : new List<ItemDrop.ItemData>();
            if (pilhas.Count == 0) return; // cofre so de ouro: aba limpa

            GameUi.Space(c, 8f);
            GameUi.Separator(c);
            GameUi.Space(c, 4f);
            GameUi.Text(c, "<b>Resgate do cofre antigo</b>", 15f, GameUi.TextC, TMPro.TextAlignmentOptions.Left);
            GameUi.Text(c, $"<color=#{muted}>O cofre passou a guardar so ouro. Isto aqui e o que voce tinha guardado antes: "
                         + $"retire no seu tempo, nada sera apagado. Quando esvaziar, esta lista some.</color>",
                12f, GameUi.TextC, TMPro.TextAlignmentOptions.Left);
            foreach (var item in pilhas)
            {
                var it = item;
                var row = GameUi.Row(c, 30f, 6f);
                GameUi.Icon(row, GameUi.IconOf(item), 26f);
                GameUi.Text(row, GameUi.ItemName(item), 14f, GameUi.TextC, TMPro.TextAlignmentOptions.Left);
                GameUi.Btn(row, "Retirar", () =>
                {
                    // A message appears only when the withdrawal fails and the bank returned a
                    // reason.
                    if (!PlayerBank.RetiraLegado(player, it, out var msg) && msg != null)
                        player.Message(MessageHud.MessageType.Center, msg);
                    _win?.Build(true);
                }, 100f, 26f);
            }
        }

        static void Guardar(Player p, long quanto)
        {
            // An amount of zero or less stops here with a message and never calls the bank.
            if (quanto <= 0) { p.Message(MessageHud.MessageType.Center, "Voce nao tem moedas na mochila."); return; }
            if (!PlayerBank.Guardar(p, quanto, out var msg) && msg != null)
                p.Message(MessageHud.MessageType.Center, msg);
            _win?.Build(true);
        }

        static void Retirar(Player p, long quanto)
        {
            if (quanto <= 0) { p.Message(MessageHud.MessageType.Center, "O cofre esta vazio."); return; }
            // The amount actually delivered can be less than requested. A bank message takes
            // priority; otherwise the delivered amount is reported.
            var entregue = PlayerBank.Retirar(p, quanto, out var msg);
            if (msg != null) p.Message(MessageHud.MessageType.Center, msg);
            else if (entregue > 0) p.Message(MessageHud.MessageType.TopLeft, $"Retirado do cofre: {entregue:N0} de ouro.");
            _win?.Build(true);
        }
    }
}
