using System;
using System.Collections.Generic;
using UnityEngine;
using ValheimMMO.Config;
using ValheimMMO.Items;

namespace ValheimMMO.Merchant
{
    /// <summary>
    /// Precificacao do mercador por ENGENHARIA REVERSA: o preco de um item é o
    /// menor custo de obtê-lo de fato olhando tudo que o mundo pode dar. Se dá pra
    /// craftar, vale a soma dos materiais + markup; se vem refinando/cozinhando,
    /// markup sobre a materia-prima; se eh drop de criatura, vale pela vida
    /// da criatura; se eh coletado, vale uma coleta. Nada vira 0, nem aparece de grátis.
    ///
    /// Cadeia: override no cfg MerchantPriceOverrides (o operador sempre ganha)
    ///   -> itens proprios do mod
    ///   -> BasePrices (materias-primas definidas pelo operador)
    ///   -> preco de vendedor vanilla
    ///   -> receita (m_resources + custo da bancada + taxa por nivel)
    ///   -> conversão (Smelter, CookingStation, Fermenter: todos por m_conversion)
    ///   -> vanilla (m_itemData.m_shared.m_value)
    ///   -> drop de criatura (CharacterDrop x vida da criatura)
    ///   -> minerado / coletado (Pickable / DropOnDestroyed)
    ///   -> floor (nunca grátis).
    /// </summary>
    internal static class MerchantPricing
    {
        private static readonly Dictionary<string, int> Cache = new Dictionary<string, int>(StringComparer.Ordinal);
        private static readonly Dictionary<string, Source> Sources = new Dictionary<string, Source>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> Explain = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly HashSet<string> Visiting = new HashSet<string>(StringComparer.Ordinal);

        private static Dictionary<string, List<Recipe>> _recipes;
        private static Dictionary<string, List<Conversion>> _conversions;
        private static Dictionary<string, float> _creatureHp;
        private static HashSet<string> _gathered;
        private static HashSet<string> _mined;
        private static Dictionary<string, int> _basePrices;
        private static Dictionary<string, int> _overrides;
        private static Dictionary<string, int> _traderPrices;
        private static ObjectDB _builtFor;

        private sealed class Conversion
        {
            public string From;
            public float Divide = 1f;     // itens produzidos por insumo: cada um custa insumo / Divide
            public float Markup;
            public float Fee;
            public string Station;
            public string Fuel;           // combustivel do Smelter, precificado na consulta
            public float FuelPer;         // combustivel gasto por produto
        }

        private static int _cycleHits;

        private enum Source
        {
            Override,      // console manda: o dono decidiu este preço
            Base,          // materia-prima definida na config
            Recipe,        // insumos do craft + custo do craftar
            Conversion,    // refino/cozimento/fermentação
            CreatureDrop,  // deve ser caçado
            Gathered,      // só coletar, é simples
            Mined,         // so minerar, e simples
            VanillaValue,  // sem origem nossa, vale o valor vanilla
            Unknown, // sem origem conhecida
            Cycle, // um valor absurdo num ciclo de receita nao pode virar o preco
        }

        /// <summary>
        /// Recalcula do zero no proximo uso. Chamar quando o catalogo trocar (carga
        /// de mod, recarga de config) para o preco novo aparecer no mesmo trader.
        /// </summary>
        public static void Invalidate()
        {
            Cache.Clear();
            Sources.Clear();
            Explain.Clear();
            Visiting.Clear();
            _recipes = null;
            _conversions = null;
            _creatureHp = null;
            _gathered = null;
            _mined = null;
            _basePrices = null;
            _overrides = null;
            _builtFor = null;
        }

        /// <summary>
        /// Constroi os indices UMA vez por ObjectDB, não a cada consulta, para nao
        /// varrer todas as receitas e todos os prefabs em cada preco pedido.
        /// </summary>
        private static void EnsureBuilt()
        {
            var db = ObjectDB.instance;
            if (db == null) return;
            // The indices are rebuilt only when ObjectDB.instance becomes a different object or
            // after Invalidate.
            if (_recipes != null && _builtFor == db) return;

            // Invalidate clears the cache as well, so prices computed against the old ObjectDB
            // never carry over.
            Invalidate();
            _builtFor = db;

            _basePrices = ParseTable(ModConfig.MerchantBasePrices.Value);
            _overrides = ParseTable(ModConfig.MerchantPriceOverrides.Value);

            _recipes = new Dictionary<string, List<Recipe>>(StringComparer.Ordinal);
            foreach (var r in db.m_recipes)
            {
                if (r == null || !r.m_enabled || r.m_item == null) continue;
                string key = r.m_item.gameObject.name;
                if (!_recipes.TryGetValue(key, out var list)) _recipes[key] = list = new List<Recipe>();
                list.Add(r);
            }

            _conversions = new Dictionary<string, List<Conversion>>(StringComparer.Ordinal);
            _creatureHp = new Dictionary<string, float>(StringComparer.Ordinal);
            _gathered = new HashSet<string>(StringComparer.Ordinal);
            _mined = new HashSet<string>(StringComparer.Ordinal);
            _traderPrices = new Dictionary<string, int>(StringComparer.Ordinal);

            if (ZNetScene.instance != null)
            {
                foreach (var go in ZNetScene.instance.m_prefabs)
                {
                    if (go == null) continue;

                    // Preco vanilla: itens que o jogador PODE comprar de mercador
                    // vanilla custam isso, por unidade. Guarda o MENOR entre os
                    // mercadores que vendem o item.
                    var tr = go.GetComponent<Trader>();
                    if (tr != null && tr.m_items != null)
                        foreach (var row in tr.m_items)
                        {
                            if (row?.m_prefab == null || row.m_price <= 0) continue;
                            // The vanilla price is per unit, rounded up with a floor of 1: 25 for
                            // a stack of 10 gives 3.
                            int per = Mathf.Max(1, Mathf.CeilToInt(
                                (float)row.m_price / Mathf.Max(1, row.m_stack)));
                            string n2 = row.m_prefab.gameObject.name;
                            if (!_traderPrices.TryGetValue(n2, out int cur) || per < cur)
                                _traderPrices[n2] = per;
                        }

                    // Conversões: Smelter, CookingStation, Fermenter. No Smelter o
                    // combustivel por produto entra no custo na consulta, junto de uma taxa fixa.
                    var smelter = go.GetComponent<Smelter>();
                    if (smelter != null && smelter.m_conversion != null)
                    {
                        string fuel = smelter.m_fuelItem != null ? smelter.m_fuelItem.gameObject.name : null;
                        foreach (var c in smelter.m_conversion)
                        {
                            AddConversion(c?.m_to, c?.m_from,
                                ModConfig.MerchantConversionMarkup.Value, 2f, 1f, smelter.m_name);
                            if (fuel != null && c?.m_to != null && c.m_from != null)
                            {
                                var added = _conversions[c.m_to.gameObject.name];
                                added[added.Count - 1].Fuel = fuel;
                                added[added.Count - 1].FuelPer = smelter.m_fuelPerProduct;
                            }
                        }
                    }
                    var cook = go.GetComponent<CookingStation>();
                    if (cook != null && cook.m_conversion != null)
                        foreach (var c in cook.m_conversion)
                            AddConversion(c?.m_to, c?.m_from, 1.2f, 1f, 1f, "cooking");
                    var fermenter = go.GetComponent<Fermenter>();
                    if (fermenter != null && fermenter.m_conversion != null)
                        foreach (var c in fermenter.m_conversion)
                            AddConversion(c?.m_to, c?.m_from, 1.2f, 2f, Mathf.Max(1, c?.m_producedItems ?? 1), "fermenter");

                    // Criaturas: guarda a vida da criatura que larga o item. Quando
                    // varias largam o mesmo item, vale a de MENOS vida, a mais facil.
                    var cd = go.GetComponent<CharacterDrop>();
                    var ch = go.GetComponent<Character>();
                    if (cd != null && ch != null && cd.m_drops != null)
                    {
                        // Creatures with zero or negative health still count as 1.
                        float hp = Mathf.Max(1f, ch.m_health);
                        foreach (var d in cd.m_drops)
                        {
                            if (d?.m_prefab == null) continue;
                            string n = d.m_prefab.gameObject.name;
                            if (!_creatureHp.TryGetValue(n, out float cur) || hp < cur) _creatureHp[n] = hp;
                        }
                    }

                    // Coletados: arvore, pedra, mato, flor, sementes. Duas fontes de dado:
                    //  - Pickable (qualquer coisa coletavel a mao): o item principal e
                    //    o que vem em m_extraDrops;
                    //  - DropOnDestroyed (o que cai ao destruir).
                    var pickable = go.GetComponent<Pickable>();
                    if (pickable != null)
                    {
                        if (pickable.m_itemPrefab != null) _gathered.Add(pickable.m_itemPrefab.gameObject.name);
                        AddTable(pickable.m_extraDrops, _gathered);
                    }
                    AddTable(go.GetComponent<DropOnDestroyed>()?.m_dropWhenDestroyed, _gathered);
                    // TreeBase e TreeLog nao herdam de DropOnDestroyed: toco e tora
                    // tem tabela propria.
                    AddTable(go.GetComponent<TreeBase>()?.m_dropWhenDestroyed, _gathered);
                    AddTable(go.GetComponent<TreeLog>()?.m_dropWhenDestroyed, _gathered);
                    // Pedra e minério minerados: MineRock5 e MineRock.
                    AddTable(go.GetComponent<MineRock5>()?.m_dropItems, _mined);
                    AddTable(go.GetComponent<MineRock>()?.m_dropItems, _mined);
                }
            }
        }

        private static void AddConversion(ItemDrop to, ItemDrop from, float markup, float fee, float divide, string station)
        {
            if (to == null || from == null) return;
            string key = to.gameObject.name;
            if (!_conversions.TryGetValue(key, out var list)) _conversions[key] = list = new List<Conversion>();
            list.Add(new Conversion { From = from.gameObject.name, Markup = markup, Fee = fee, Divide = divide, Station = station });
        }


        private static void AddTable(DropTable table, HashSet<string> into)
        {
            if (table?.m_drops == null) return;
            foreach (var d in table.m_drops)
                if (d.m_item != null) into.Add(d.m_item.gameObject.name);
        }

        private static Dictionary<string, int> ParseTable(string raw)
        {
            // Keys are matched case-insensitively, and a later entry with the same name replaces
            // an earlier one.
            var t = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(raw)) return t;
            foreach (var pair in raw.Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                // Entries with no '=', or with '=' as the first character, are skipped, and so are
                // values that are not integers.
                if (eq > 0)
                {
                    string name = pair.Substring(0, eq).Trim();
                    // A negative or zero value is stored as written; overrides are never raised by
                    // Scaled.
                    if (int.TryParse(pair.Substring(eq + 1).Trim(), out int v) && name.Length > 0) t[name] = v;
                }
            }
            return t;
        }

        public static int PriceOf(string prefabName)
        {
            EnsureBuilt();
            // An empty name costs 1 and is never cached.
            if (string.IsNullOrEmpty(prefabName)) return 1;
            if (Cache.TryGetValue(prefabName, out int cached)) return cached;

            // 1) Override manual sempre manda.
            if (_overrides != null && _overrides.TryGetValue(prefabName, out int o))
                return Store(prefabName, o, Source.Override, "override na config");

            // Itens proprios do mod: preço fixo, fora da engenharia reversa.
            if (MapItem.IsMap(prefabName))
                return Store(prefabName, Mathf.Max(1, ModConfig.MapPrice.Value), Source.Override, "item do mod (MapPrice)");
            if (CustomItems.IsCustom(prefabName))
                return Store(prefabName, Mathf.Max(1, CustomItems.PriceOf(prefabName)), Source.Override, "item do mod");
            if (MagicGauntlets.IsGauntlet(prefabName))
                return Store(prefabName, Mathf.Max(1, MagicGauntlets.PriceOf(prefabName)), Source.Override, "manopla magica do mod");

            // Nao cacheia no meio do ciclo: o valor provisório por base seria persistido.
            if (Visiting.Contains(prefabName))
            {
                Sources[prefabName] = Source.Cycle;
                _cycleHits++;
                return Mathf.Max(1, Mathf.RoundToInt(ModConfig.MerchantUnknownBase.Value));
            }
            int hitsBefore = _cycleHits;
            Visiting.Add(prefabName);
            try
            {
            // 2) Materia-prima declarada (configuração).
            if (_basePrices != null && _basePrices.TryGetValue(prefabName, out int b))
                return Store(prefabName, Scaled(b), Source.Base, "materia-prima (BasePrices)");

            // Vendedores com preco vanilla: se o item vale isso num mercador
            // vanilla, vale isso aqui.
            if (_traderPrices != null && _traderPrices.TryGetValue(prefabName, out int vt))
                return Store(prefabName, Scaled(vt), Source.VanillaValue, $"preco de vendedor vanilla {vt}");

            // 3) Receita(s): soma dos materiais (recursivo) * markup + custo do station / nivel.
            //    Usa a receita MAIS BARATA entre as que produzem este item.
            float sum = float.MaxValue;
            Source src = Source.Unknown;
            string why = "";
            if (_recipes != null && _recipes.TryGetValue(prefabName, out var recipes))
            {
                foreach (var r in recipes)
                {
                    float cost = 0f;
                    var parts = new List<string>();
                    foreach (var req in r.m_resources)
                    {
                        if (req?.m_resItem == null || req.m_amount <= 0) continue;
                        string matName = req.m_resItem.gameObject.name;
                        int matUnit = PriceOf(matName);
                        cost += matUnit * req.m_amount;
                        parts.Add($"{req.m_amount}x {matName}@{matUnit}");
                    }

                    // Receita que produz varias unidades: o preco eh POR UNIDADE.
                    int perUnit = Mathf.Max(1, r.m_amount);
                    float stationFee = ModConfig.MerchantCraftBaseFee.Value
                        + Mathf.Max(0, r.m_minStationLevel - 1) * ModConfig.MerchantStationLevelFee.Value;
                    // The markup applies to materials only; the station fee is added after it and
                    // then split across the units produced.
                    float cand = (cost * ModConfig.MerchantCraftMarkup.Value + stationFee) / perUnit;

                    if (cand < sum)
                    {
                        sum = cand;
                        src = Source.Recipe;
                        why = $"receita [{string.Join(", ", parts)}] /{perUnit}"
                            + (r.m_craftingStation != null ? $" @ {r.m_craftingStation.m_name} nv{r.m_minStationLevel}" : "");
                    }
                }
            }

            // 4) Processamento (Smelter/Cook/Ferment) — vale quando é mais barato que craftar.
            //    Preco do insumo / itens produzidos * markup + taxa da estacao.
            if (_conversions != null && _conversions.TryGetValue(prefabName, out var convs))
                foreach (var c in convs)
                {
                    int fromUnit = PriceOf(c.From);
                    // A conversion only wins when it is cheaper than every recipe found before it.
                    float cand = fromUnit / c.Divide * c.Markup + c.Fee
                        + (c.Fuel != null ? c.FuelPer * Mathf.Max(1, PriceOf(c.Fuel)) : 0f);
                    if (cand < sum)
                    {
                        sum = cand;
                        src = Source.Conversion;
                        why = $"{c.Station}: {c.From}@{fromUnit}" + (c.Divide > 1f ? $" /{c.Divide:0}" : "");
                    }
                }

            // The sum is rounded up here but never passes through Scaled, so the global multiplier
            // does not touch recipe or conversion prices.
            if (src != Source.Unknown)
                return Store(prefabName, Mathf.Max(1, Mathf.CeilToInt(sum)), src, why);

            // 5) Valor vanilla declarado no item (m_itemData.m_shared.m_value), em dobro.
            var itemPrefab = ObjectDB.instance?.GetItemPrefab(prefabName);
            var shared = itemPrefab?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
            if (shared != null && shared.m_value > 0)
            {
                // Twice the vanilla value, then scaled: a value of 5 with multiplier 1 gives 10.
                int vanilla = Scaled(shared.m_value * 2);
                return Store(prefabName, vanilla, Source.VanillaValue, $"valor vanilla {shared.m_value} x2");
            }

            // 6) Drop de criatura: a vida da criatura elevada ao expoente configurado,
            //    e troféu ganha o multiplicador proprio.
            if (_creatureHp != null && _creatureHp.TryGetValue(prefabName, out float hp))
            {
                // A creature with 100 health and exponent 0.5 gives 10, and trophies are then
                // multiplied on top.
                float value = Mathf.Pow(hp, ModConfig.MerchantCreatureDropExponent.Value);
                if (shared != null && shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy)
                    value *= ModConfig.MerchantTrophyMultiplier.Value;
                return Store(prefabName, Scaled(Mathf.CeilToInt(value)), Source.CreatureDrop, $"drop de criatura com {hp:0} de vida");
            }

            // 7) Coletado/minerado (arvore, pedra, semente) = simples e barato.
            if (_mined != null && _mined.Contains(prefabName))
                return Store(prefabName, Scaled(Mathf.RoundToInt(ModConfig.MerchantMinedBase.Value)), Source.Mined, "minerado");
            if (_gathered != null && _gathered.Contains(prefabName))
                return Store(prefabName, Scaled(Mathf.RoundToInt(ModConfig.MerchantGatheredBase.Value)), Source.Gathered, "coletado");

            // 8) Floor — NUNCA grátis.
            return Store(prefabName, Scaled(Mathf.RoundToInt(ModConfig.MerchantUnknownBase.Value)), Source.Unknown, "SEM ORIGEM CONHECIDA (revisar)");
            }
            finally
            {
                Visiting.Remove(prefabName);
                if (_cycleHits != hitsBefore && Visiting.Count > 0) Cache.Remove(prefabName);
            }
        }

        /// <summary>
        /// Multiplicador geral aplicado aos precos calculados, para subir ou descer
        /// a economia toda sem trocentos overrides. Overrides MANUAIS e itens
        /// proprios do mod NAO passam por aqui: la o preco eh escolha do operador.
        /// </summary>
        private static int Scaled(int v) =>
            Mathf.Max(1, Mathf.RoundToInt(v * ModConfig.MerchantPriceMultiplier.Value));

        private static int Store(string name, int price, Source source, string why)
        {
            // Receita e conversão SEMPRE custam pelo menos 1.
            if (source == Source.Recipe || source == Source.Conversion)
                price = Mathf.Max(1, price);

            Cache[name] = price;
            Sources[name] = source;
            Explain[name] = why;
            return price;
        }

        /// <summary>
        /// Para depuração dizer COMO chegou no preco: override,
        /// receita, drop, coleta, etc. "?" ou vazio se nem foi calculado.
        /// </summary>
        public static string SourceOf(string name) => Sources.TryGetValue(name, out var s) ? s.ToString() : "?";
        /// <summary>
        /// These read only what has already been stored, so an item never priced returns "?" and
        /// "".
        /// </summary>
        public static string WhyOf(string name) => Explain.TryGetValue(name, out var w) ? w : "";
    }
}
