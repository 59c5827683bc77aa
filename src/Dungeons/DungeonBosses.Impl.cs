/*
 * Creates and manages one boss per themed dungeon, keeping its data in the boss's network object
 * (ZDO) and the dungeon's. A tier table maps dungeon themes to a creature, its gear, health, boss
 * event and a reference item for the gold reward. SpawnFor runs after a dungeon is generated: it
 * checks the tier is allowed, asks DungeonAnchors for a floor position, then Spawn builds the
 * creature, writes the tier, items and home keys and links boss and dungeon in both ZDOs.
 * IsDungeonBoss later recognises the boss only by the tier key on its ZDO. DropGold splits the
 * reward into stacks whose sizes travel through a shared queue to the ItemDrop.Awake patch.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Cities;
using ValheimMMO.Merchant;
using ValheimMMO.Config;
using ValheimMMO.WorldBosses;

namespace ValheimMMO.Dungeons
{
    // ============================================================
    // CHEFE DE DUNGEON — um por tema de dungeon.
    // ============================================================
    internal static class DungeonBosses
    {
        // Chaves de ZDO: no chefe (Zdo*) e na dungeon (Dng*).
        public const string ZdoTier = "mmo_dboss";
        public const string ZdoItems = "mmo_dboss_items";
        public const string ZdoDungeon = "mmo_dboss_dungeon";
        public const string ZdoHome = "mmo_dboss_home";
        public const string ZdoBorn = "mmo_dboss_born";
        /// <summary>
        /// These keys live on the dungeon's ZDO, so ZdoItems and DngItems may share a value without
        /// clashing.
        /// </summary>
        public const string DngTier = "mmo_dtier";
        public const string DngPos = "mmo_dboss_pos";
        public const string DngItems = "mmo_dboss_items";
        public const string DngDeadDay = "mmo_dboss_dead_day";
        public const string DngBossId = "mmo_dboss_id";
        public const string DngTry = "mmo_dboss_try";
        public const string DngResetDay = "mmo_dreset_day";

        /// <summary>
        /// Ids run 1 to 7 in array order; IdForBiomeTier clamps to the array length, so it relies
        /// on ids matching positions.
        /// </summary>
        internal static readonly DungeonTier[] Tiers =
        {
            new DungeonTier
            {
                Id = 1, Title = "Senhor da Cripta", Themes = Room.Theme.Crypt | Room.Theme.ForestCrypt,
                Creature = "Skeleton", EquipsItems = true,
                WeaponChoices = new[] { "SwordBronze", "MaceBronze" }, Shield = "ShieldBronzeBuckler",
                BossEvent = "boss_gdking", Health = 800f, GoldReferenceItem = "SwordBronze",
            },
            new DungeonTier
            {
                Id = 2, Title = "Rei Afogado", Themes = Room.Theme.SunkenCrypt,
                Creature = "Draugr_Elite", EquipsItems = true,
                WeaponChoices = new[] { "SwordIron", "AxeIron" }, Shield = "ShieldBanded",
                BossEvent = "boss_bonemass", Health = 1600f, GoldReferenceItem = "SwordIron",
            },
            new DungeonTier
            {
                Id = 3, Title = "Anciao do Gelo", Themes = Room.Theme.Cave,
                Creature = "Fenring_Cultist", EquipsItems = false, WeaponChoices = Array.Empty<string>(),
                BossEvent = "boss_moder", Health = 2500f, GoldReferenceItem = "ArmorWolfChest",
            },
            new DungeonTier
            {
                Id = 4, Title = "Chefe Fuling", Themes = Room.Theme.GoblinCamp,
                Creature = "Goblin", EquipsItems = true,
                WeaponChoices = new[] { "SwordBlackmetal", "MaceNeedle" }, Shield = "ShieldBlackmetal",
                BossEvent = "boss_goblinking", Health = 3500f, GoldReferenceItem = "SwordBlackmetal",
                IsCamp = true,
            },
            new DungeonTier
            {
                Id = 5, Title = "Mestre de Forja", Themes = Room.Theme.DvergerTown,
                Creature = "Dverger", EquipsItems = true,
                WeaponChoices = new[] { "CrossbowArbalest", "StaffFireball" },
                BossEvent = "boss_seekerqueen", Health = 4500f, GoldReferenceItem = "StaffFireball",
            },
            new DungeonTier
            {
                Id = 6, Title = "Campeao Carbonizado", Themes = Room.Theme.AshlandRuins | Room.Theme.FortressRuins,
                Creature = "Charred_Melee", EquipsItems = true,
                WeaponChoices = new[] { "THSwordSlayer" },
                BossEvent = "boss_fader", Health = 5500f, GoldReferenceItem = "THSwordSlayer",
                IsCamp = true,
            },
            new DungeonTier
            {
                Id = 7, Title = "Senhor do Gelo", Themes = (Room.Theme)0x4000 | (Room.Theme)0x20000,
                Creature = "GoblinDeepNorth", EquipsItems = true,
                WeaponChoices = new[] { "SwordGold", "MaceGold", "AxeGold" }, Shield = "ShieldGold",
                BossEvent = "boss_frozenking", Health = 7000f, GoldReferenceItem = "SwordGold",
            },
        };

        /// <summary>
        /// Returns the first tier in array order whose theme flags overlap any of the given ones,
        /// or null if none do.
        /// </summary>
        public static DungeonTier TierFor(Room.Theme themes)
        {
            foreach (var c in Tiers)
                if ((themes & c.Themes) != 0) return c;
            return null;
        }

        public static DungeonTier TierById(int id)
        {
            foreach (var c in Tiers) if (c.Id == id) return c;
            return null;
        }

        /// <summary>
        /// Shifts the biome tier down by one and clamps into the table: biome tier 1 gives 0 and is
        /// raised to 1, 4 gives 3, 10 gives 9 and is cut to 7.
        /// </summary>
        public static int IdForBiomeTier(int biomeTier) => Mathf.Clamp(biomeTier - 1, 1, Tiers.Length);

        public static DungeonTier ForBiomeTier(int biomeTier) => TierById(IdForBiomeTier(biomeTier));

        // ============================================================
        // IDENTIFICACAO: o chefe e reconhecido pela chave de tier no proprio ZDO.
        // ============================================================
        public static bool IsDungeonBoss(Character c, out DungeonTier tier)
        {
            tier = null;
            var nv = c != null ? c.m_nview : null;
            var zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            if (zdo == null) return false;
            // A missing key reads as 0, so any creature without a positive tier id is not a boss.
            int id = zdo.GetInt(ZdoTier, 0);
            if (id <= 0) return false;
            // An id no tier has still returns false, with tier left null.
            tier = TierById(id);
            return tier != null;
        }

        internal static DungeonTier AllowedTier(DungeonGenerator gen)
        {
            // Null means no boss: the feature is off, there is no generator, the themes match no
            // tier, or the tier is a camp while camps are excluded.
            if (!ModConfig.DungeonBossesEnabled.Value || gen == null) return null;
            var tier = TierFor(gen.m_themes);
            if (tier == null) return null;
            if (tier.IsCamp && !ModConfig.DungeonIncludeCamps.Value) return null;
            return tier;
        }

        // ============================================================
        // SPAWN — no fim da geracao da dungeon.
        // ============================================================
        public static bool SpawnFor(DungeonGenerator gen, List<Room> rooms)
        {
            var tier = AllowedTier(gen);
            if (tier == null || rooms == null || rooms.Count == 0) return false;
            ZDO dngZdo = gen.m_nview != null && gen.m_nview.IsValid() ? gen.m_nview.GetZDO() : null;

            // A cada tentativa a posicao avanca para o proximo candidato.
            int attempt = dngZdo != null ? dngZdo.GetInt(DngTry, 0) : 0;
            // Pick takes the attempt modulo its number of valid candidates, so each stored try
            // moves to the next candidate.
            var pos = DungeonAnchors.Pick(gen, rooms, attempt, out var how);
            if (!pos.HasValue)
            {
                Plugin.Log.LogWarning($"[Dungeon] nenhum ponto de chao valido para o chefe em {gen.transform.position} ({rooms.Count} salas); tentando de novo depois.");
                return false;
            }
            // The counter is raised only after a position is found, so a failure with no floor
            // retries the same attempt later.
            if (dngZdo != null) dngZdo.Set(DngTry, attempt + 1);
            Plugin.Log.LogInfo($"[Dungeon] posicao do chefe: {how} em {pos.Value} (tentativa {attempt + 1}).");
            // Passing the dungeon's view links boss and dungeon; with no preset items, Spawn rolls
            // a new weapon.
            return Spawn(tier, pos.Value, out _, null, gen.m_nview);
        }

        // `dungeonView`: quando presente, amarra o chefe a dungeon nos dois ZDOs.
        public static bool Spawn(DungeonTier tier, Vector3 pos, out string error, string presetItems = null, ZNetView dungeonView = null)
        {
            error = null;
            // Looks the creature up by prefab name; a missing scene or name ends with an error
            // message rather than an exception.
            var prefab = ZNetScene.instance?.GetPrefab(tier.Creature);
            if (prefab == null) { error = "criatura '" + tier.Creature + "' nao encontrada"; return false; }

            var go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            var c = go.GetComponent<Character>();
            var nv = go.GetComponent<ZNetView>();
            // The instance is destroyed here so a prefab lacking Character or a valid ZNetView
            // leaves nothing behind.
            if (c == null || nv == null || !nv.IsValid()) { error = "prefab sem Character/ZNetView"; UnityEngine.Object.Destroy(go); return false; }

            // Preset items are used as given, even when empty; only null rolls new gear.
            string items = presetItems;
            if (items == null)
            {
                items = "";
                if (tier.EquipsItems && tier.WeaponChoices.Length > 0)
                {
                    var weapon = tier.WeaponChoices[UnityEngine.Random.Range(0, tier.WeaponChoices.Length)];
                    // A random weapon, plus "|" and the shield when the tier has one, e.g.
                    // "SwordBronze|ShieldBronzeBuckler"; tiers that equip nothing keep "".
                    items = string.IsNullOrEmpty(tier.Shield) ? weapon : weapon + "|" + tier.Shield;
                }
            }
            var zdo = nv.GetZDO();
            // These keys are what IsDungeonBoss and the Awake patches read back when the boss is
            // loaded again.
            zdo.Set(ZdoTier, tier.Id);
            zdo.Set(ZdoItems, items);
            zdo.Set(ZdoHome, pos); // ancora: boss que caiu da plataforma volta pra ca
            // Uses network time ticks when the network exists, otherwise UTC ticks.
            zdo.Set(ZdoBorn, ZNet.instance != null ? ZNet.instance.GetTime().Ticks : DateTime.UtcNow.Ticks);
            // Persistent keeps the ZDO and its keys saved with the world instead of being
            // discarded.
            zdo.Persistent = true;

            // Adds each component only if the prefab lacks it.
            if (go.GetComponent<SpawnFreeze>() == null) go.AddComponent<SpawnFreeze>();
            if (go.GetComponent<BossAnchor>() == null) go.AddComponent<BossAnchor>();

            // Amarracao boss <-> dungeon.
            if (dungeonView != null && dungeonView.IsValid())
            {
                var dz = dungeonView.GetZDO();
                zdo.Set(ZdoDungeon, dz.m_uid);
                // The dungeon keeps the tier, home position, items and boss id, so the boss can be
                // found or respawned from the dungeon's side.
                dz.Set(DngTier, tier.Id);
                dz.Set(DngPos, pos);
                dz.Set(DngItems, items);
                // Zero marks the boss as alive again.
                dz.Set(DngDeadDay, 0);
                dz.Set(DngBossId, zdo.m_uid);
            }

            // Dificuldade: estrelas + vida escalada.
            int stars = Mathf.Clamp(ModConfig.DungeonBossStars.Value, 0, 2);
            // Stars are clamped to 0..2 and a level is stars plus one, so the level is 1 to 3.
            c.SetLevel(stars + 1);
            // The multiplier is floored at 0.1: tier 1 with 1.5 gives 1200 health, and a
            // multiplier of 0 still gives 80.
            float hp = tier.Health * Mathf.Max(0.1f, ModConfig.DungeonBossHpMultiplier.Value);
            c.SetMaxHealth(hp);
            c.SetHealth(hp);

            ApplyPresentation(c, tier);

            // Only Humanoid creatures have an inventory to equip; other characters keep only the
            // item string in the ZDO.
            if (c is Humanoid h) GiveItems(h, items);

            var ai = go.GetComponent<MonsterAI>();
            // Sets the patrol point at the spawn position, so the AI stays around it.
            if (ai != null) ai.SetPatrolPoint();

            Plugin.Log.LogInfo($"[Dungeon] Boss '{tier.Title}' ({tier.Creature}) em {pos}, vida {hp:0}, itens '{items}'.");
            return true;
        }

        // Marca como chefe, com o nome e o evento do tier, e liga o escalonamento.
        internal static void ApplyPresentation(Character c, DungeonTier tier)
        {
            // These are fields on the component, not ZDO data, so the Character.Awake patch sets
            // them again each time the boss loads.
            c.m_boss = true;
            c.m_name = tier.Title;
            c.m_bossEvent = tier.BossEvent;
            BossScaling.Attach(c);
        }

        // Da e equipa os itens (separados por '|') que o chefe ainda nao tem.
        internal static void GiveItems(Humanoid h, string items)
        {
            if (h == null || string.IsNullOrEmpty(items)) return;
            var inv = h.GetInventory();
            if (inv == null) return;
            // Quality is at least 1 whatever the config says.
            int q = Mathf.Max(1, ModConfig.DungeonBossItemQuality.Value);
            var pieces = items.Split('|');
            foreach (var item in pieces)
            {
                // Skips empty pieces and items already held, so calling this again on a reloaded
                // boss adds no duplicates.
                if (string.IsNullOrEmpty(item) || inv.ContainsItemByName(item)) continue;
                // A null result (e.g. unknown item name or full inventory) is logged and skipped;
                // the other pieces are still given.
                var added = inv.AddItem(item, 1, q, 0, 0L, "");
                if (added == null) { Plugin.Log.LogWarning($"[Dungeon] Nao foi possivel dar '{item}' ao boss."); continue; }
                // An equip failure is caught per item, so one bad item does not stop the rest.
                try { h.EquipItem(added, false); }
                catch (Exception e) { Plugin.Log.LogWarning($"[Dungeon] Equipar '{item}' em {h.m_name}: {e.Message}"); }
            }
        }

        // Adia a entrega dos itens para o Start, fora do Awake.
        internal static void GiveItemsDeferred(Humanoid h, string items)
        {
            if (h == null || string.IsNullOrEmpty(items)) return;
            // Reuses an existing DeferredEquip, so a second call only replaces the pending item
            // string.
            var host = h.gameObject.GetComponent<DeferredEquip>() ?? h.gameObject.AddComponent<DeferredEquip>();
            host.Items = items;
        }

        internal sealed class DeferredEquip : MonoBehaviour
        {
            public string Items;
            /// <summary>
            /// Runs once, on the first frame after Awake, gives the items if the network view is
            /// still valid, then removes itself.
            /// </summary>
            private void Start()
            {
                var h = GetComponent<Humanoid>();
                if (h != null && h.m_nview != null && h.m_nview.IsValid()) GiveItems(h, Items);
                Destroy(this);
            }
        }

        // ============================================================
        // RESET: remove os chefes vinculados a esta dungeon, ou cuja dungeon mais proxima
        // (ate 90 m) e esta, exceto `keep`. Devolve quantos removeu.
        // ============================================================
        internal static int DestroyLocalBosses(DungeonGenerator gen, ZDOID keep)
        {
            // The world self id is compared with each boss's stored dungeon id.
            if (gen == null || gen.m_nview == null || !gen.m_nview.IsValid() || ZNetScene.instance == null) return 0;
            var self = gen.m_nview.GetZDO().m_uid;
            // All generators in the scene are fetched once and used to find each boss's nearest
            // dungeon.
            var gens = UnityEngine.Object.FindObjectsByType<DungeonGenerator>(FindObjectsSortMode.None);
            int n = 0;
            // Iterates over a copy, since destroying characters during the loop may change the
            // live list.
            foreach (var c in new List<Character>(Character.GetAllCharacters()))
            {
                var nv = c != null ? c.m_nview : null;
                if (c == null || c.IsPlayer() || nv == null || !nv.IsValid()) continue;
                var z = nv.GetZDO();
                // Only characters with a tier key count as dungeon bosses; players are skipped
                // earlier.
                if (z.GetInt(ZdoTier, 0) <= 0) continue;
                if (z.m_uid == keep) continue;
                bool mine = z.GetZDOID(ZdoDungeon) == self;
                DungeonGenerator owner = null;
                float best = float.MaxValue;
                var pos = c.transform.position;
                // The nearest generator is found by horizontal (x, z) distance only, ignoring
                // height.
                foreach (var g in gens)
                {
                    var gp = g.transform.position;
                    float d = Vector2.Distance(new Vector2(gp.x, gp.z), new Vector2(pos.x, pos.z));
                    if (d < best) { best = d; owner = g; }
                }
                // A boss with no stored link counts as this dungeon's if this generator is its
                // nearest and no more than 90 m away.
                bool isMine = owner == gen && best <= 90f;
                if (!mine && !isMine) continue;
                Plugin.Log.LogInfo($"[Dungeon] removendo chefe antigo '{c.m_name}' em {c.transform.position} ({(mine ? "vinculado a esta dungeon" : "dungeon mais proxima")}).");
                // Destruir exige ser o dono.
                nv.ClaimOwnership();
                ZNetScene.instance.Destroy(c.gameObject);
                n++;
            }
            return n;
        }

        // Ouro proporcional ao preco do item de referencia do tier.
        public static int GoldFor(DungeonTier tier)
        {
            int price = MerchantPricing.PriceOf(tier.GoldReferenceItem);
            // Gold is the reference item's price times the ratio, rounded, with a floor of 10:
            // price 200 at 0.5 gives 100, price 0 gives 10.
            return Mathf.Max(10, Mathf.RoundToInt(price * ModConfig.DungeonBossGoldRatio.Value));
        }

        internal static void DropGold(Character c, DungeonTier tier)
        {
            var coins = ZNetScene.instance?.GetPrefab("Coins");
            if (coins == null) return;
            int gold = GoldFor(tier);
            // Falls back to a 999 stack size if the prefab has no ItemDrop, and never below 1.
            int maxStack = Mathf.Max(1, coins.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_maxStackSize ?? 999);
            var stacks = new List<KeyValuePair<GameObject, int>>();
            // Splits the total into full stacks plus the rest: 2500 gold at 999 per stack queues
            // 999, 999 and 502.
            while (gold > 0)
            {
                int s = Mathf.Min(maxStack, gold);
                // Each entry drops one coin; the real stack size for that drop is queued and
                // applied in the ItemDrop.Awake patch.
                stacks.Add(new KeyValuePair<GameObject, int>(coins, 1)); // 1 stack por entrada...
                gold -= s;
                _pendingStacks.Enqueue(s);                              // ...carregando o volume aqui
            }
            // Stacks appear at the boss's centre point, spread over a 0.7 radius.
            CharacterDrop.DropItems(stacks, c.GetCenterPoint(), 0.7f);
        }

        /// <summary>
        /// Shared between DropGold and the Awake patch: each queued amount is taken by the next
        /// Coins item that wakes.
        /// </summary>
        private static readonly Queue<int> _pendingStacks = new Queue<int>();

        [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Awake))]
        private static class ItemDrop_Awake_CoinStackPatch
        {
            private static void Postfix(ItemDrop __instance)
            {
                // With an empty queue, coins behave normally, so only drops made by DropGold are
                // changed.
                if (_pendingStacks.Count == 0 || __instance == null) return;
                // Instances carry the "(Clone)" suffix; it is removed before comparing with the
                // prefab name.
                if (__instance.gameObject.name.Replace("(Clone)", "") != "Coins") return;
                int s = _pendingStacks.Dequeue();
                __instance.m_itemData.m_stack = s;
                // Saving writes the new stack size into the item's ZDO so it is kept and shared.
                if (__instance.m_nview != null && __instance.m_nview.IsValid()) __instance.Save();
            }
        }
    }
}
