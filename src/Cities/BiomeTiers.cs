using System;
using System.Collections.Generic;
using UnityEngine;
using ValheimMMO.Config;
using ValheimMMO.Items;
using ValheimMMO.Merchant;

namespace ValheimMMO.Cities
{
    /// <summary>
    /// Tier de BIOMA de cada recurso e item do jogo. O tier de um item é decidido pela
    /// primeira etapa que souber responder:
    ///
    /// 1. **tabela manual** — configuração do usuário e entradas fixas, por nome;
    /// 2. **receita** — o insumo mais avançado dela;
    /// 3. **conversão** (forja, cozinha, fermentador) — iguala o item de origem;
    /// 4. **bioma de origem** — onde o bicho que dropa aparece ou onde a vegetação/minério existe;
    /// 5. **preço** — última instância.
    /// </summary>
    internal static class BiomeTiers
    {
        /// <summary>0 = em todo lugar. 8 = Norte Profundo.</summary>
        public const int Universal = 0;
        /// <summary>
        /// Upper bound of every tier, used when clamping user values.
        /// </summary>
        public const int Max = 8;

        private static Dictionary<string, int> _manual;
        private static Dictionary<string, int> _auto;
        private static readonly Dictionary<string, int> Cache = new Dictionary<string, int>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> Why = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Names whose tier is being worked out right now; a recipe that leads back to one of them
        /// counts as Universal instead of recursing forever.
        /// </summary>
        private static readonly HashSet<string> Visiting = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Database the tables were built for; a new ObjectDB instance forces a rebuild.
        /// </summary>
        private static ObjectDB _builtFor;

        public static string Name(int tier)
        {
            switch (tier)
            {
                case 1: return "Campos";
                case 2: return "Floresta Negra";
                case 3: return "Pantano";
                case 4: return "Montanha";
                case 5: return "Planicies";
                case 6: return "Nevoa";
                case 7: return "Cinzas";
                case 8: return "Norte Profundo";
                default: return "Universal";
            }
        }

        /// <summary>Tier que um enum de bioma do jogo representa. Biomas combinados contam
        /// o de menor tier. <b>O Oceano conta junto com o Pantano.</b></summary>
        public static int TierOfBiome(Heightmap.Biome b)
        {
            // Checks run from the lowest tier up, so a combined mask such as Meadows plus Plains
            // yields 1.
            if ((b & Heightmap.Biome.Meadows) != 0) return 1;
            if ((b & Heightmap.Biome.BlackForest) != 0) return 2;
            if ((b & (Heightmap.Biome.Swamp | Heightmap.Biome.Ocean)) != 0) return 3;
            if ((b & Heightmap.Biome.Mountain) != 0) return 4;
            if ((b & Heightmap.Biome.Plains) != 0) return 5;
            if ((b & Heightmap.Biome.Mistlands) != 0) return 6;
            if ((b & Heightmap.Biome.AshLands) != 0) return 7;
            if ((b & Heightmap.Biome.DeepNorth) != 0) return 8;
            return Universal;
        }

        public static void Invalidate()
        {
            Cache.Clear();
            Why.Clear();
            Visiting.Clear();
            _manual = null;
            _auto = null;
            _builtFor = null;
        }

        private static void EnsureBuilt()
        {
            var odb = ObjectDB.instance;
            if (odb == null) return;
            // Tables stay valid until ObjectDB.instance changes or Invalidate is called.
            if (_manual != null && _builtFor == odb) return;
            Invalidate();
            _builtFor = odb;

            // 1) Tabela do usuário.
            _manual = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Entries are "name=tier" separated by commas, semicolons or newlines; entries with no
            // '=' or a name before it, or a non-numeric tier, are dropped, and "Wood=12" is
            // clamped to 8. Names match without regard to case.
            foreach (string part in (ModConfig.MaterialTiers.Value ?? "").Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = part.IndexOf('=');
                if (eq <= 0) continue;
                if (int.TryParse(part.Substring(eq + 1).Trim(), out int t))
                    _manual[part.Substring(0, eq).Trim()] = Mathf.Clamp(t, Universal, Max);
            }

            // Materiais do Norte Profundo, quando o usuário não os classificou.
            foreach (string g in new[] { "GoldOre", "Gold", "Frostwood", "FrostCore", "Ice",
                "OozeMork", "SealBlubber", "FrozenFuel", "FirConeFrost", "MooseMeat", "SealMeat", "BearMeat", "MooseHide" })
                if (!_manual.ContainsKey(g)) _manual[g] = Max;
            // Upgraders: classificados pelo tier que eles atualizam.
            for (int w = 0; w <= 7; w++)
                foreach (string u in new[] { "Weapon", "Armor" })
                    if (!_manual.ContainsKey("Upgrader" + w + u)) _manual["Upgrader" + w + u] = Mathf.Clamp(w + 1, Universal + 1, Max);
            // These axe heads are fixed at tier 1 unless the user set them.
            foreach (string a in new[] { "AxeHead1", "AxeHead2" }) if (!_manual.ContainsKey(a)) _manual[a] = Universal + 1;

            // 2) Biomas de origem, de dados: onde cada criatura/planta/mineral do jogo
            // aparece. Fica o menor bioma em que o item dropa.
            _auto = new Dictionary<string, int>(StringComparer.Ordinal);
            if (ZNetScene.instance != null)
            {
                foreach (GameObject go in ZNetScene.instance.m_prefabs)
                {
                    var ss = go?.GetComponent<SpawnSystem>();
                    if (ss?.m_spawnLists == null) continue;
                    foreach (var list in ss.m_spawnLists)
                    {
                        if (list?.m_spawners == null) continue;
                        foreach (var sd in list.m_spawners)
                        {
                            if (sd?.m_prefab == null) continue;
                            int t = TierOfBiome(sd.m_biome);
                            // Spawners whose biome maps to no tier add nothing to the table.
                            if (t == Universal) continue;
                            var drops = sd.m_prefab.GetComponent<CharacterDrop>();
                            if (drops?.m_drops == null) continue;
                            foreach (var d in drops.m_drops)
                                if (d?.m_prefab != null) Lower(_auto, d.m_prefab.name, t);
                        }
                    }
                }
            }
            if (ZoneSystem.instance?.m_vegetation != null)
                foreach (var veg in ZoneSystem.instance.m_vegetation)
                {
                    if (veg?.m_prefab == null) continue;
                    int t = TierOfBiome(veg.m_biome);
                    if (t == Universal) continue;
                    var go = veg.m_prefab;
                    // Planta colhível: o item que ela dá.
                    var pick = go.GetComponent<Pickable>();
                    if (pick?.m_itemPrefab != null) Lower(_auto, pick.m_itemPrefab.name, t);
                    // Árvore, tronco, rocha e o que cai ao destruir.
                    AddTable(go.GetComponent<DropOnDestroyed>()?.m_dropWhenDestroyed, t);
                    AddTable(go.GetComponent<TreeBase>()?.m_dropWhenDestroyed, t);
                    AddTable(go.GetComponent<TreeLog>()?.m_dropWhenDestroyed, t);
                    AddTable(go.GetComponent<MineRock5>()?.m_dropItems, t);
                    AddTable(go.GetComponent<MineRock>()?.m_dropItems, t);
                    var tree = go.GetComponent<TreeBase>();
                    if (tree?.m_logPrefab != null)
                    {
                        AddTable(tree.m_logPrefab.GetComponent<TreeLog>()?.m_dropWhenDestroyed, t);
                        // E o que cai do tronco menor que sobra ao quebrar o tronco.
                        var sub = tree.m_logPrefab.GetComponent<TreeLog>()?.m_subLogPrefab;
                        if (sub != null)
                            AddTable(sub.GetComponent<TreeLog>()?.m_dropWhenDestroyed, t);
                    }
                }
        }

        private static void AddTable(DropTable table, int tier)
        {
            if (table?.m_drops == null) return;
            foreach (var d in table.m_drops)
                if (d.m_item != null) Lower(_auto, d.m_item.name, tier);
        }

        private static void Lower(Dictionary<string, int> dict, string name, int tier)
        {
            // Keeps the lowest tier seen, so a drop found in both tier 2 and tier 5 stays 2.
            if (!dict.TryGetValue(name, out int cur) || tier < cur) dict[name] = tier;
        }

        /// <summary>De onde o tier de um item veio: a etapa da cadeia que o decidiu.</summary>
        public static string WhyOf(string name)
        {
            return Why.TryGetValue(name, out string why) ? why : "";
        }

        public static int TierOf(string prefabName)
        {
            EnsureBuilt();
            // Null or empty names give 0 without touching the cache.
            if (string.IsNullOrEmpty(prefabName)) return 0;
            if (Cache.TryGetValue(prefabName, out int cached)) return cached;
            if (MapItem.IsMap(prefabName) || CustomItems.IsCustom(prefabName)) return Store(prefabName, Universal, "item do mod");
            if (MagicGauntlets.TierOf(prefabName, out int gauntletTier)) return Store(prefabName, gauntletTier, "manopla magica do mod");
            // Os moldes são do Norte Profundo.
            if (prefabName.StartsWith("Mold", StringComparison.Ordinal)) return Store(prefabName, Max, "molde Nord (Deep North)");
            // A name already on the stack means a recipe cycle; it returns Universal and that
            // answer is not cached.
            if (!Visiting.Add(prefabName)) return Universal;

            try
            {
                // 1) Manual.
                if (_manual != null && _manual.TryGetValue(prefabName, out int m)) return Store(prefabName, m, "tabela manual");

                // -1 means no recipe has produced a tier yet.
                int highest = -1; string why = "";

                // 2) Receita: tier do insumo mais avançado; entre várias receitas, a mais fácil.
                var odb = ObjectDB.instance;
                if (odb != null)
                    foreach (var recipe in odb.m_recipes)
                    {
                        if (recipe?.m_item == null || !recipe.m_enabled) continue;
                        if (recipe.m_item.gameObject.name != prefabName) continue;
                        int worst = 0; string worstName = "";
                        foreach (var req in recipe.m_resources)
                        {
                            if (req?.m_resItem == null) continue;
                            string reqName = req.m_resItem.gameObject.name;
                            // Upgraders are skipped so an upgrade item does not pull the crafted
                            // item to its own tier.
                            if (reqName.StartsWith("Upgrader", StringComparison.Ordinal)) continue;
                            int rt = TierOf(reqName);
                            if (rt > worst) { worst = rt; worstName = reqName; }
                        }
                        // Each recipe scores its most advanced input; across several recipes the
                        // lowest score wins, e.g. scores 4 and 2 give 2. Recipes whose inputs all
                        // score 0 are ignored.
                        if (worst > 0 && (highest < 0 || worst < highest)) { highest = worst; why = "receita (insumo mais avancado: " + worstName + ")"; }
                    }
                if (highest > 0) return Store(prefabName, highest, why);

                // 3) Conversão: o item preparado (forja, cozinha, fermentado) fica no
                // tier do de origem.
                if (ZNetScene.instance != null)
                    foreach (var go in ZNetScene.instance.m_prefabs)
                    {
                        var smelt = go?.GetComponent<Smelter>();
                        if (smelt?.m_conversion != null)
                            foreach (var c in smelt.m_conversion)
                                if (c?.m_to != null && c.m_from != null && c.m_to.gameObject.name == prefabName)
                                    return Store(prefabName, Mathf.Max(1, TierOf(c.m_from.gameObject.name)), "conversao de " + c.m_from.gameObject.name);
                        var cook = go?.GetComponent<CookingStation>();
                        if (cook?.m_conversion != null)
                            foreach (var c in cook.m_conversion)
                                if (c?.m_to != null && c.m_from != null && c.m_to.gameObject.name == prefabName)
                                    return Store(prefabName, Mathf.Max(1, TierOf(c.m_from.gameObject.name)), "cozinha de " + c.m_from.gameObject.name);
                        var ferm = go?.GetComponent<Fermenter>();
                        if (ferm?.m_conversion != null)
                            foreach (var f in ferm.m_conversion)
                                if (f?.m_to != null && f.m_from != null && f.m_to.gameObject.name == prefabName)
                                    return Store(prefabName, Mathf.Max(1, TierOf(f.m_from.gameObject.name)), "fermentado de " + f.m_from.gameObject.name);
                    }

                // 4) Do bioma e seus monstros (o caminho mais curto encontrado).
                // O preço é só o último recurso, pra item que não vem de material nenhum.
                if (_auto != null && _auto.TryGetValue(prefabName, out int a)) return Store(prefabName, a, "bioma de origem (spawn/vegetacao)");

                int p = MerchantPricing.PriceOf(prefabName);
                // Price bands: up to 5 gives 1, 6–12 gives 2, 13–25 gives 3, 26–45 gives 4, 46–80
                // gives 5, 81–150 gives 6, above that 7. This fallback never yields 0 or 8.
                int byPrice = p <= 5 ? 1 : p <= 12 ? 2 : p <= 25 ? 3 : p <= 45 ? 4 : p <= 80 ? 5 : p <= 150 ? 6 : 7;
                return Store(prefabName, byPrice, $"faixa de preco ({p})");
            }
            finally { Visiting.Remove(prefabName); }
        }

        private static int Store(string name, int tier, string why)
        {
            Cache[name] = tier;
            Why[name] = why;
            return tier;
        }
    }
}
