using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Config;

namespace ValheimMMO.Drops
{
    /// <summary>
    /// Builds the extra death drops. It maps creature equipment to player items by weighted remap
    /// and adds coins according to config.
    /// </summary>
    public static class EquipmentDrops
    {
        /// Chance de cair o drop de um item, por tipo. Retorna 0 pra tipos que nao devem cair.
        public static float ChanceFor(ItemDrop.ItemData.ItemType type)
        {
            switch (type)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Hands:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Tool:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                   return Mathf.Clamp01(ModConfig.GearDropChance.Value);
                default:
                    return 0f;
            }
        }

        /// Moedas que a morte dessa criatura deve soltar. 0 = nenhuma.
        private static int MoedasPara(Character character, bool chefe)
        {
            if (character == null)
            {
                return 0;
            }

            // So Fuling e Boss carregam moedas (quando CoinsOnlyFulingsAndBosses esta ligado).
            if (!TemOuro(character, chefe))
            {
                return 0;
            }

            // Zero or a negative percent turns coins off for that class of creature, even when
            // TemOuro allows them.
            float pct = chefe ? ModConfig.BossCoinHealthPercent.Value : ModConfig.CoinDropHealthPercent.Value;
            if (pct <= 0f)
            {
                return 0;
            }

            // Bosses skip the chance roll, so a positive percent always pays them.
            if (!chefe && UnityEngine.Random.value > Mathf.Clamp01(ModConfig.CoinDropChance.Value))
            {
                return 0;
            }

            // Uses the creature's current m_health at death, floored at 1. Example: 200 hp at 5%
            // gives 10 coins. Any positive percent pays at least 1 coin.
            float hp = Mathf.Max(1f, character.m_health);
            return Mathf.Max(1, Mathf.RoundToInt(hp * pct / 100f));
        }

        /// <summary>
        /// So pode dropar moedas a criatura que for Fuling/Boss (quando CoinsOnlyFulingsAndBosses esta ligado).
        /// </summary>
        internal static bool TemOuro(Character character, bool chefe)
        {
            // With the filter off, every non-null creature can drop coins, and null is then let
            // through as well. MoedasPara guards null separately.
            if (!ModConfig.CoinsOnlyFulingsAndBosses.Value)
            {
                return true;  // fallback configuravel explicito
            }
            if (character == null)
            {
                return false;
            }

            return chefe || character.IsBoss() || EhFuling(character);
        }

        internal static bool EhFuling(Character character)
        {
            // Bots are excluded before the prefix check, so a bot whose prefab name happens to
            // match a Fuling prefix still gets no Fuling coins.
            if (character == null || Factions.FactionBots.IsBot(character))
            {
                return false; // bot nao e fuling
            }

            string root = Utils.GetPrefabName(character.gameObject);
            foreach (string raw in (ModConfig.FulingPrefixes.Value ?? "").Split(','))
            {
                string p = raw.Trim();
                // Empty entries from ",," or trailing commas are skipped, because StartsWith("")
                // would match every prefab.
                if (p.Length > 0 && root.StartsWith(p, System.StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Tira as pilhas de Coins do drop do jogo quando moedas nao estao liberadas para essa criatura.
        /// </summary>
        internal static void TiraMoedasDoJogo(Character character, List<KeyValuePair<GameObject, int>> lista)
        {
            if (lista == null || character == null)
            {
                return;
            }

            bool chefe = Dungeons.DungeonBosses.IsDungeonBoss(character, out _) || Dungeons.WorldBoss.IsWorldBoss(character, out _);
            if (TemOuro(character, chefe))
            {
                return;
            }

            // Only entries whose prefab is named exactly "Coins" are removed. Coins added
            // afterwards by BuildFor go through the same TemOuro check inside MoedasPara.
            lista.RemoveAll(kv => kv.Key != null && kv.Key.name == "Coins");
        }

        private static void AcrescentaMoedas(List<KeyValuePair<GameObject, int>> lista, Character character, bool chefe)
        {
            int quantidade = MoedasPara(character, chefe);
            if (quantidade <= 0)
            {
                return;
            }

            GameObject coins = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Coins") : null;
            if (coins == null)
            {
                return;
            }

            lista.Add(new KeyValuePair<GameObject, int>(coins, quantidade));
        }

        // Prefabs sempre excluidos do drop equipavel, independente de mapeamento.
        private static bool IsBlacklisted(string prefabName)
        {
            string raw = ModConfig.EquipDropPrefabBlacklist.Value ?? "";
            // The cache is rebuilt only when the config text changes. Comparing strings keeps live
            // config edits in effect without re-splitting on every item.
            if (raw != _blacklistRaw)
            {
                _blacklistRaw = raw;
                _blacklistCache = raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < _blacklistCache.Length; i++)
                {
                    _blacklistCache[i] = _blacklistCache[i].Trim();
                }
            }
            foreach (string b in _blacklistCache)
            {
                if (b.Length > 0 && string.Equals(b, prefabName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        // CreatureItemRemap (config, "a=b,c=d"), cacheado pelo conteudo cru.
        private static Dictionary<string, string> _remap;
        private static string _remapRaw;

        /// <summary>
        /// De-para com PESOS: "SwordBlackmetal=VikingSword*0.5|VikingMace*0.3"
        /// -> chance proporcional aos pesos.
        /// Cada vez que a criatura morre, sorteia 1 dos itens.
        /// Formato antigo (sem *peso) = igual para todos.
        /// </summary>
        private static Dictionary<string, string> Remap
        {
            get
            {
                string raw = ModConfig.CreatureItemRemap.Value ?? "";
                // The separators are ',', ';' and newline, but not '|', because '|' separates the
                // weighted choices inside one value. A later duplicate key replaces an earlier
                // one.
                if (_remap == null || raw != _remapRaw)
                {
                    _remapRaw = raw;
                    _remap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (string item in raw.Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        int eq = item.IndexOf('=');
                        // eq > 0 rejects entries with no key, such as "=x".
                        if (eq > 0)
                        {
                            string key = item.Substring(0, eq).Trim();
                            string val = item.Substring(eq + 1).Trim();
                            if (key.Length > 0 && val.Length > 0)
                            {
                                _remap[key] = val;
                            }
                        }
                    }
                }

                return _remap;
            }
        }

        /// <summary>Pode virar drop no mundo: prefab existe, e item de jogador (ZNetView pra dropar + ItemDrop).</summary>
        public static bool IsDroppable(string prefabName)
        {
            return DroppablePrefab(prefabName) != null;
        }

        /// <summary>Se virou item de jogador valido (ZNetView pra dropar + ItemDrop), devolve ele. Senao null.</summary>
        public static GameObject DroppablePrefab(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName) || ZNetScene.instance == null)
            {
                return null;
            }

            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null || prefab.GetComponent<ZNetView>() == null || prefab.GetComponent<ItemDrop>() == null)
            {
                return null;
            }

            return prefab;
        }

        /// <summary>Lista de itens sorteavel do de-para (nome + peso), na ordem do config.</summary>
        public static List<KeyValuePair<string, float>> RemapChoices(string prefabName)
        {
            List<KeyValuePair<string, float>> out_ = new List<KeyValuePair<string, float>>();
            string entry = RemapFor(prefabName);
            if (entry == null)
            {
                return out_;
            }

            foreach (string raw in entry.Split('|'))
            {
                string part = raw.Trim();
                if (part.Length == 0)
                {
                    continue;
                }

                float w = 1f;
                int star = part.IndexOf('*');
                // star > 0 means a name must come before '*'. An entry that starts with '*' keeps
                // weight 1 and the whole text as its name.
                if (star > 0)
                {
                    if (!float.TryParse(part.Substring(star + 1).Trim(),
                            System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out w))
                    {
                        // An unparsable weight falls back to 1 rather than dropping the entry.
                        // Parsing uses the invariant culture, so "0.5" reads the same on any
                        // server locale.
                        w = 1f;
                    }

                    part = part.Substring(0, star).Trim();
                }

                if (part.Length > 0)
                {
                    // Negative weights count as 0, which keeps the total and the walk in PickRemap
                    // from going backwards.
                    out_.Add(new KeyValuePair<string, float>(part, Mathf.Max(0f, w)));
                }
            }

            return out_;
        }

        /// <summary>
        /// De-para com peso, sorteado POR MORTE (nao fixo por item).
        /// Entrada "a*3|b*1" -> a cai 75%, b cai 25% a CADA morte.
        /// Cada estrela soma ModConfig.RemapStarBias na chance do primeiro item (0 = chance pura do config).
        /// </summary>
        public static string PickRemap(string prefabName, int stars)
        {
            List<KeyValuePair<string, float>> choices = RemapChoices(prefabName);
            if (choices.Count == 0)
            {
                return null;
            }

            // A single entry skips the roll, so its weight is ignored even when it is zero.
            if (choices.Count == 1)
            {
                return choices[0].Key;
            }

            float total = 0f;
            foreach (KeyValuePair<string, float> kv in choices)
            {
                total += kv.Value;
            }

            // All weights are zero or negative after the Max(0) clamp, so there is no distribution
            // to draw from and the first entry wins.
            if (total <= 0f)
            {
                return choices[0].Key;
            }

            // 1) Chance BASE (peso normalizado) com bonus por estrela: stars=0 = chance pura.
            float baseChance = choices[0].Value / total;
            // Each star adds RemapStarBias to the first choice only, and the other choices share
            // what is left in proportion to their weights. Example: weights 1|1 (base 0.5), bias
            // 0.1, 2 stars gives 0.7 for the first and 0.3 for the second.
            float pFirst = baseChance + Mathf.Max(0, stars) * ModConfig.RemapStarBias.Value;
            pFirst = Mathf.Clamp01(pFirst);

            float roll = UnityEngine.Random.value;
            if (roll < pFirst)
            {
                return choices[0].Key; // pegou a chance (talvez ja aumentada pelas estrelas)
            }

            // 2) Nao pegou a chance: distribui o resto PROPORCIONAL entre os OUTROS (conserva os pesos).
            float remaining = total - choices[0].Value;
            // The roll already failed the first choice, so (roll - pFirst) / (1 - pFirst) rescales
            // it to 0..1 and multiplies by the remaining weight. Example: weights 3|1|1, stars 0
            // gives pFirst 0.6; roll 0.8 maps to 0.5 * 2 = 1.0, which falls on the second item.
            // The 0.0001 floor avoids dividing by zero when pFirst is clamped to 1.
            float rest = (roll - pFirst) / Mathf.Max(0.0001f, (1f - pFirst)) * remaining;
            for (int i = 1; i < choices.Count; i++)
            {
                rest -= choices[i].Value;
                if (rest <= 0f)
                {
                    return choices[i].Key;
                }
            }

            // Reached only through float rounding leaving rest slightly above zero, so the last
            // choice takes that remainder.
            return choices[choices.Count - 1].Key;
        }

        /// <summary>
        /// Resolve o drop da criatura para item SEMPRE de jogador:
        /// 1) tem de-para (config/embutido) -> sorteia dentre os itens mapeados (pelos pesos);
        /// 2) senao usa o proprio prefab, se for item de jogador;
        /// 3) senao nada cai.
        /// </summary>
        public static GameObject ResolveDroppable(GameObject dropPrefab, int stars = 0)
        {
            if (dropPrefab == null || ZNetScene.instance == null)
            {
                return null;
            }

            // 1) De-para com peso: prefab DEVE existir e ter ZNetView + ItemDrop (senao nada cai).
            if (RemapFor(dropPrefab.name) != null)
            {
                string chosen = PickRemap(dropPrefab.name, stars);
                GameObject mapped = DroppablePrefab(chosen);
                if (mapped != null)
                {
                    return mapped;
                }

                // de-para mal-feito (item so existe dentro de criatura, sem ZNetView) -> nada desta morte.
                LogSkipOnce(dropPrefab.name + ":" + chosen, "remap para '" + chosen + "' nao e um item de jogador valido (sem ZNetView/ItemDrop ou inexistente)");
                return null;
            }

            // 2) Item de jogador mesmo (prefab com ZNetView + ItemDrop) -> usa.
            GameObject own = DroppablePrefab(dropPrefab.name);
            if (own != null)
            {
                // DropOnlyPlayerItems applies only to unmapped prefabs, because mapped targets are
                // accepted without IsPlayerItem.
                if (!ModConfig.DropOnlyPlayerItems.Value || IsPlayerItem(own))
                {
                    return own;
                }
                LogSkipOnce(dropPrefab.name, "item de criatura sem receita -- para um de-para, adicione em CreatureItemRemap");
                return null;
            }

            // 3) Item interno de criatura sem de-para -> pula SEMPRE.
            //    Pra dropar, configure em CreatureItemRemap.
            LogSkipOnce(dropPrefab.name, "item interno da criatura sem entrada em CreatureItemRemap");
            return null;
        }

        /// <summary>
        /// Item realmente aproveitavel pelo jogador = item custom/mapa do mod, esta numa receita OU e
        /// vendido por algum Trader.
        /// </summary>
        public static bool IsPlayerItem(GameObject prefab)
        {
            if (prefab == null)
            {
                return false;
            }

            string name = prefab.name;

            // Itens custom/configurados do mod: sempre drop-aveis, mesmo sem Recipe/Trader.
            if (Items.CustomItems.IsCustom(name) || Items.MapItem.IsMap(name))
            {
                return true;
            }

            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            if (drop == null || ObjectDB.instance == null)
            {
                return false; 
            }

            if (ObjectDB.instance.GetRecipe(drop.m_itemData) != null)
            {
                return true;
            }

            // Trader: o item esta na lista de venda (m_items) de algum mercador.
            Trader[] traders = Resources.FindObjectsOfTypeAll<Trader>();

            foreach (Trader trader in traders)
            {
                if (trader.m_items != null)
                {
                    foreach (Trader.TradeItem ti in trader.m_items)
                    {
                        if (ti?.m_prefab != null && ti.m_prefab.gameObject.name == name)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// Avisa no log, so uma vez por nome.
        private static readonly HashSet<string> _loggedSkips = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private static void LogSkipOnce(string name, string why)
        {
            if (!ModConfig.LogSkippedInternalItems.Value)
            {
                return;
            }

            // HashSet.Add returns false for a name already logged, so each key is reported once
            // per session. Remap keys include the chosen target, so each bad target is logged
            // separately.
            if (!_loggedSkips.Add(name))
            {
                return;
            }

            Plugin.Log.LogInfo("[Drops] Ignorando '" + name + "': " + why + ".");
        }

        // Itens internos de criatura com de-para embutido para um item de jogador (o config tem prioridade).
        private static readonly Dictionary<string, string> BuiltInRemap = new Dictionary<string, string>
        {
            { "skeleton_mace_DeepNorth", "MaceGold" },
            { "GoblinClubDeepNorth", "MaceGold" },
            { "GoblinSwordDeepNorth", "SwordGold" },
            { "GoblinSpearDeepNorth", "SpearGold" },
            { "GoblinTorchDeepNorth", "SwordGold" },
            { "DvergerArbalest_shootDeepNorth", "CrossbowGold" },
            { "Dverger_meleeDeepNorth", "KnifeGold" },
            { "DvergerStaffIce_icebolt", "StaffFrostOrbs" },
            { "Axe1h_JotunWarrior", "AxeGold" },
            { "Axe2h_JotunWarrior", "BattleaxeGold" },
            { "Sword2h_JotunWarrior", "THSwordGold" },
            { "JotunWarriorSword2h", "THSwordGold" },
        };

        /// <summary>De-para efetivo: o do config (override) primeiro, senao o embutido.</summary>
        public static string RemapFor(string prefabName)
        {
            if (prefabName == null)
            {
                return null;
            }

            if (Remap.TryGetValue(prefabName, out string cfg))
            {
                return cfg;
            }

            return BuiltInRemap.TryGetValue(prefabName, out string built) ? built : null;
        }

        /// <summary>
        /// Constroi a lista de drops customizada (so itens de jogador).
        /// Nao depende do ultimo atacante.
        /// </summary>
        public static List<KeyValuePair<GameObject, int>> BuildFor(Character character, List<KeyValuePair<GameObject, int>> existing)
        {
            List<KeyValuePair<GameObject, int>> result = new List<KeyValuePair<GameObject, int>>();
            // Real players are skipped, but bots are let through even though IsPlayer is true.
            if (character == null || (character.IsPlayer() && !Factions.FactionBots.IsBot(character)))
            {
                return result;
            }

            bool chefe = Dungeons.DungeonBosses.IsDungeonBoss(character, out _) || Dungeons.WorldBoss.IsWorldBoss(character, out _);

            // Coins are added before the EquipmentDropsEnabled check, so they still drop when
            // equipment drops are disabled.
            AcrescentaMoedas(result, character, chefe);
            if (!ModConfig.EquipmentDropsEnabled.Value)
            {
                return result;
            }

            // Bot: o equipamento foi gravado no ZDO no spawn; cada peca rola a chance de drop.
            if (Factions.FactionBots.IsBot(character))
            {
                // Bot gear comes from the '|'-separated ZDO string, not from the inventory. It
                // ignores ChanceFor types, remaps and stars, and each piece gets minimum
                // durability.
                foreach (string raw in character.m_nview.GetZDO().GetString("mmo_bot_gear", "").Split('|'))
                {
                    string name = raw.Trim();
                    if (name.Length == 0)
                    {
                        continue;
                    }

                    GameObject prefab = DroppablePrefab(name);
                    // Bot gear is deduplicated only against this result, not against "existing".
                    if (prefab == null || IsBlacklisted(name) || UnityEngine.Random.value > Mathf.Clamp01(ModConfig.GearDropChance.Value)
                        || AlreadyListed(result, prefab))
                    {
                        continue;
                    }

                    result.Add(new KeyValuePair<GameObject, int>(prefab, 1));
                    Items.DropPending.Enqueue(name, ModConfig.DropDurabilityMin.Value, 1);
                }

                return result;
            }

            // Chefe de dungeon/mundo sempre dropa; outros bosses podem ser excluidos pelo config.
            bool isBoss = chefe;
            // Only bosses that are not dungeon or world bosses can be excluded. Those two kinds
            // always get their full roll.
            if (!isBoss && ModConfig.ExcludeBossesFromEquipDrops.Value && character.IsBoss())
            {
                return result;
            }

            Humanoid humanoid = character as Humanoid;
            if (humanoid == null)
            {
                return result;
            }

            Inventory inv = humanoid.GetInventory();
            if (inv == null)
            {
                return result;
            }

            // Mais estrelas => mais peso no primeiro item do de-para (e mais copias, se configurado).
            int stars = Math.Max(0, character.GetLevel() - 1);
            int multiplier = ModConfig.DropsScaleWithStars.Value ? 1 + stars : 1;

            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                if (item?.m_shared == null || item.m_dropPrefab == null)
                {
                    continue;
                }

                // 1) O tipo do item tem chance de drop?
                float baseChance = ChanceFor(item.m_shared.m_itemType);
                if (baseChance <= 0) { continue; }
                // The blacklist is checked on both the source prefab and the resolved target, so
                // either name can block a drop.
                if (IsBlacklisted(item.m_dropPrefab.name))
                {
                    continue; //lixo
                }

                // 2) Mapeia pro equivalente de JOGADOR (de-para com peso, ou o proprio item).
                GameObject droppable = ResolveDroppable(item.m_dropPrefab, stars);
                if (droppable == null)
                {
                    continue;
                }

                if (IsBlacklisted(droppable.name))
                {
                    continue;
                }

                // Bosses skip the chance roll, so every eligible item they carry drops.
                if (!isBoss && UnityEngine.Random.value > baseChance)
                {
                    continue;
                }

                // Checks both lists so that a prefab the game already drops, or a second inventory
                // item resolving to the same target, is not added again.
                if (AlreadyListed(existing, droppable) || AlreadyListed(result, droppable))
                {
                    continue;
                }

                // Municao cai com a pilha inteira do inventario; o resto cai em "multiplier" copias,
                // cada uma com durabilidade propria.
                bool pilhaDeUm = item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo
                                 || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable;
                // Ammo drops as one entry with the whole inventory stack, with no multiplier and
                // no DropPending entry.
                int stackAmount = pilhaDeUm ? Math.Max(1, item.m_stack) : multiplier;
                result.Add(new KeyValuePair<GameObject, int>(droppable, stackAmount));

                if (!pilhaDeUm)
                {
                    for (int s = 0; s < stackAmount; s++)
                    {
                        float durability = isBoss
                            ? 1f // BOSS sempre drop CHEIO
                            : UnityEngine.Random.Range(
                                ModConfig.DropDurabilityMin.Value,
                                ModConfig.DropDurabilityMax.Value);

                        // One pending entry is queued per copy, matching the stackAmount units
                        // added above. Bosses keep the item's quality, and others drop at quality
                        // 1.
                        Items.DropPending.Enqueue(droppable.name, durability,
                            isBoss ? item.m_quality : 1);
                    }
                }
            }

            return result;
        }

        // Cache do EquipDropPrefabBlacklist, refeito so quando o texto do config muda.
        private static string _blacklistRaw;
        private static string[] _blacklistCache = System.Array.Empty<string>();

        private static bool AlreadyListed(List<KeyValuePair<GameObject, int>> list, GameObject prefab)
        {
            if (list == null)
            {
                return false;
            }

            foreach (KeyValuePair<GameObject, int> entry in list)
            {
                if (entry.Key == prefab)
                {
                    return true;
                }
            }

            return false;
        }
    }

 

    /// <summary>CharacterDrop.GenerateDropList: adiciona o drop equipavel (so itens de jogador).</summary>
    [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
    internal static class CharacterDrop_GenerateDropList_Patch
    {
        private static void Postfix(CharacterDrop __instance, ref List<KeyValuePair<GameObject, int>> __result)
        {
            if (__result == null)
            {
                return;
            }

            // Game coins are removed before BuildFor, because BuildFor reads __result as
            // "existing" and would otherwise skip duplicate prefabs on the strength of entries
            // that are about to vanish.
            EquipmentDrops.TiraMoedasDoJogo(__instance.m_character, __result);

            List<KeyValuePair<GameObject, int>> extra =
                EquipmentDrops.BuildFor(__instance.m_character, __result);

            if (extra.Count > 0)
            {
                __result.AddRange(extra);
            }
        }
    }

    /// <summary>
    /// FALLBACK de drop: characters sem CharacterDrop nao rodam o GenerateDropList e nada cai ao morrer.
    /// Aqui, no OnDeath, gera o drop equipavel so quando NAO existe CharacterDrop (evita duplicar nos que ja tem).
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
    internal static class Character_OnDeath_DropFallbackPatch
    {
        private static void Prefix(Character __instance)
        {
            if (__instance == null || __instance.IsPlayer())
            {
                return;
            }

            // Only the owner of the network object generates the drop, so the fallback does not
            // spawn duplicates on other peers.
            if (__instance.m_nview == null || !__instance.m_nview.IsOwner())
            {
                return;
            }

            // Se ja tem CharacterDrop, o GenerateDropList cuida. So age no fallback.
            if (__instance.GetComponent<CharacterDrop>() != null)
            {
                return;
            }

            List<KeyValuePair<GameObject, int>> extra = EquipmentDrops.BuildFor(__instance, null);
            if (extra.Count == 0)
            {
                return;
            }

            // Goes through DropItems so that the pile-splitting prefix also applies to fallback
            // drops.
            CharacterDrop.DropItems(extra, __instance.GetCenterPoint(), 0.5f, false);
        }
    }

    // CharacterDrop.DropItems: entradas empilhaveis com quantidade maior que 1 sao instanciadas aqui,
    // divididas em pilhas de no maximo m_maxStackSize, e tiradas da lista; o resto segue pro metodo original.
    [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.DropItems))]
    internal static class CharacterDrop_DropItems_PilhasPatch
    {
        internal static int Pilhas;
        internal static int Unidades;

        /// <summary>
        /// Low priority lets other DropItems prefixes change the list before it is split here.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        private static void Prefix(List<KeyValuePair<GameObject, int>> drops,
            Vector3 centerPos, float dropArea, bool cheated)
        {
            if (drops == null)
            {
                return;
            }

            // Walks backwards because RemoveAt shifts the later indices, and entries not yet
            // visited must keep their positions.
            for (int i = drops.Count - 1; i >= 0; i--)
            {
                GameObject prefab = drops[i].Key;
                int amount = drops[i].Value;
                ItemDrop itemDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                int max = itemDrop != null ? itemDrop.m_itemData.m_shared.m_maxStackSize : 1;
                // Non-stackable items and single units are left for the original DropItems, which
                // handles them one by one.
                if (itemDrop == null || max <= 1 || amount <= 1)
                {
                    continue;
                }

                // The entry is removed before this prefix spawns it, so the original method does
                // not spawn the same amount a second time.
                drops.RemoveAt(i);
                int left = amount;
                while (left > 0)
                {
                    // Example: 250 coins with a max stack of 100 gives three piles of 100, 100 and
                    // 50.
                    int stack = Mathf.Min(max, left);
                    left -= stack;

                    GameObject obj = UnityEngine.Object.Instantiate(
                        prefab,
                        centerPos + UnityEngine.Random.insideUnitSphere * dropArea,
                        Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f));
                    ItemDrop drop = obj.GetComponent<ItemDrop>();
                    // Set by hand because these objects skip the original method, which would
                    // otherwise stamp world level and the cheated flag.
                    drop.m_itemData.m_worldLevel = (byte)Game.m_worldLevel;
                    drop.m_itemData.m_cheated = cheated;
                    drop.SetStack(stack);

                    Rigidbody body = obj.GetComponent<Rigidbody>();
                    if (body != null)
                    {
                        Vector3 onTop = UnityEngine.Random.insideUnitSphere;
                        // A non-negative y pushes the pile up and outward, never into the ground.
                        onTop.y = Mathf.Abs(onTop.y);
                        body.AddForce(onTop * 5f, ForceMode.VelocityChange);
                    }

                    Pilhas++;
                }

                Unidades += amount;
            }
        }
    }
}
