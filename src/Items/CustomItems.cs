using System.Collections.Generic;
using UnityEngine;

namespace ValheimMMO.Items
{
    /// <summary>
    /// Definicao de uma manopla elemental.
    /// </summary>
    internal sealed class GauntletDef
    {
        /// <summary>
        /// Prefab name of the gauntlet; ItemGuard only keeps names starting with "MMO_" that are in
        /// its allow list.
        /// </summary>
        public string Prefab;
        public string Name;
        public string Description;

        /// <summary>Prefab de origem da manopla.</summary>
        public string Source = "StaffFireball";
        public string ProjectileFrom;

        public int Tier;

        /// <summary>Quanto sobe a propriedade elemental por nivel de qualidade.</summary>
        public float PerLevel;

        public string IconFrom;

        public float Fire, Frost, Lightning, Poison, Spirit;
        public float Eitr;
        public float Weight = 1.5f;
        public int MaxQuality = 3;
        public int Price;
    }

    /// <summary>
    /// Itens proprios do mod, criados em tempo de execucao (sem asset bundle):
    /// clonamos um item do jogo e trocamos nome, efeito e icone. O efeito mora
    /// aqui; quem o executa e o patch do Player.ConsumeItem.
    /// </summary>
    internal static class CustomItems
    {
        /// <summary>
        /// Each Prefab must be unique: ByName keeps only the last def with a given name, and the
        /// registry hash is computed from this string.
        /// </summary>
        internal static readonly CustomItemDef[] Defs =
        {
            new CustomItemDef
            {
                Prefab = "MMO_PocaoVidaMenor", Name = "Pocao de Vida Menor", Source = "MeadHealthMinor",
                IconFrom = "MeadHealthMinor", Price = 300,
                Description = "Cura 30% da vida maxima na hora. Compartilha recarga com as outras pocoes.",
                Effect = "heal", Amount = 0.30f
            },
            new CustomItemDef
            {
                Prefab = "MMO_PocaoVida", Name = "Pocao de Vida", Source = "MeadHealthMedium",
                IconFrom = "MeadHealthMedium", Price = 600,
                Description = "Cura 50% da vida maxima na hora. Compartilha recarga com as outras pocoes.",
                Effect = "heal", Amount = 0.50f
            },
            new CustomItemDef
            {
                Prefab = "MMO_PocaoVidaGrande", Name = "Pocao de Vida Grande", Source = "MeadHealthMajor",
                IconFrom = "MeadHealthMajor", Price = 800,
                Description = "Cura 80% da vida maxima na hora. Compartilha recarga com as outras pocoes.",
                Effect = "heal", Amount = 0.80f
            },
            new CustomItemDef
            {
                Prefab = "MMO_PocaoStamina", Name = "Pocao de Vigor", Source = "MeadStaminaMinor",
                IconFrom = "MeadStaminaMinor", Price = 500,
                Description = "Recupera 50% da stamina maxima na hora. Compartilha recarga com as outras pocoes.",
                Effect = "stamina", Amount = 0.50f
            },
            new CustomItemDef
            {
                Prefab = "MMO_PocaoEitr", Name = "Pocao de Eitr", Source = "MeadEitrMinor",
                IconFrom = "MeadEitrMinor", Price = 500,
                Description = "Recupera 50% do eitr maximo na hora. Compartilha recarga com as outras pocoes.",
                Effect = "eitr", Amount = 0.50f
            },
            new CustomItemDef
            {
                // Nao e consumida e leva o jogador para a cama dele.
                Prefab = "MMO_PedraRetorno", Name = "Pedra de Retorno", Source = "MeadHealthMinor",
                IconFrom = "Ruby", MaxStack = 1, Weight = 1f, Price = 300,
                Description = "Ao ser usada, teleporta voce para a sua cama. Nao e consumida. Recarga longa.",
                Effect = "return", Amount = 1800f, Consumed = false
            }
        };

        /// <summary>
        /// Cache of built clones, keyed by def name, so each def is instantiated once per process
        /// and reused across ObjectDB and ZNetScene registrations.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>(System.StringComparer.Ordinal);
        private static readonly Dictionary<string, CustomItemDef> ByName = new Dictionary<string, CustomItemDef>(System.StringComparer.Ordinal);

        static CustomItems()
        {
            // Runs before any lookup; a duplicate Prefab silently replaces the earlier def.
            foreach (CustomItemDef d in Defs) ByName[d.Prefab] = d;
        }

        public static CustomItemDef DefFor(string prefabName)
        {
            // Null-safe so callers can pass an unset prefab name without a check.
            return prefabName != null && ByName.TryGetValue(prefabName, out CustomItemDef d) ? d : null;
        }

        public static CustomItemDef DefFor(ItemDrop.ItemData item)
        {
            // Lookup goes through the drop prefab's name, so an item with no m_dropPrefab is never
            // treated as custom.
            return item?.m_dropPrefab != null ? DefFor(item.m_dropPrefab.name) : null;
        }

        public static bool IsCustom(string prefabName)
        {
            return prefabName != null && ByName.ContainsKey(prefabName);
        }

        /// <summary>
        /// Preco base do item do mod (0 se o prefab nao for do mod).
        /// </summary>
        public static int PriceOf(string prefabName)
        {
            CustomItemDef d = DefFor(prefabName);
            return d == null ? 0 : d.Price;
        }

        private static GameObject Ensure(ObjectDB db, CustomItemDef def)
        {
            // A cached clone that Unity has destroyed compares equal to null, so it gets rebuilt
            // here instead of being returned dead.
            if (Prefabs.TryGetValue(def.Prefab, out GameObject existing) && existing != null) return existing;
            // Without a db the source prefab cannot be found; nothing is cached, so a later call
            // with a db can still build it.
            if (db == null) return null;

            // The source must already be loaded in this ObjectDB; if it is missing, only this def
            // is skipped.
            GameObject baseP = db.GetItemPrefab(def.Source);
            if (baseP == null)
            {
                Plugin.Log.LogWarning($"[Itens] prefab base '{def.Source}' nao encontrado para {def.Prefab}.");
                return null;
            }

            // Parenting the clone to PrefabHolder.Root keeps it apart from the scene as a
            // template; changes to the clone never touch the source.
            GameObject go = Object.Instantiate(baseP, PrefabHolder.Root);
            go.name = def.Prefab; // sem este rename, o clone ficaria com o sufixo "(Clone)"

            ItemDrop drop = go.GetComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData sh = drop.m_itemData.m_shared;
            sh.m_name = def.Name;
            sh.m_description = def.Description;
            // Pocoes e pedras ficam como Consumable. Mexe so no shared do
            // clone, nunca no prefab da fonte.
            sh.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            // MaxStack and Weight come from the def, for example 1 and 1f for the return stone.
            sh.m_maxStackSize = def.MaxStack;
            sh.m_weight = def.Weight;
            // A value of zero keeps the game's own trader valuation from applying; the mod's price
            // lives in Def.Price.
            sh.m_value = 0;
            sh.m_questItem = false;
            // Forced true so potions and the stone can go through portals even if the source item
            // could not.
            sh.m_teleportable = true;

            // Os clones vem de aguamel: zera comida e status de consumo para
            // que so o efeito do mod valha.
            sh.m_food = 0f;
            sh.m_foodStamina = 0f;
            sh.m_foodEitr = 0f;
            sh.m_foodRegen = 0f;
            sh.m_foodBurnTime = 0f;
            // With no consume status, the game finds nothing to apply, and the only effect left is
            // the one in ConsumableEffects.
            sh.m_consumeStatusEffect = null;

            // Item sem qualidade.
            sh.m_maxQuality = 1;

            // Only the first icon is copied; if the icon source is missing, the icon cloned from
            // Source stays.
            if (!string.IsNullOrEmpty(def.IconFrom))
            {
                ItemDrop src = db.GetItemPrefab(def.IconFrom)?.GetComponent<ItemDrop>();
                Sprite[] icons = src?.m_itemData?.m_shared?.m_icons;
                if (icons != null && icons.Length > 0 && icons[0] != null)
                    sh.m_icons = new[] { icons[0] };
            }

            drop.m_itemData.m_quality = 1;
            drop.m_itemData.m_stack = 1;
            // The drop prefab must point at the clone itself, since DefFor identifies items by
            // m_dropPrefab.name.
            drop.m_itemData.m_dropPrefab = go;

            // Cached only after every field is set, so a failed build is retried on the next call.
            Prefabs[def.Prefab] = go;
            return go;
        }

        // ObjectDB.Awake roda a cada entrada em mundo, e m_itemByHash e um
        // Dictionary: inserir no lugar atualiza a chave, nao duplica.
        internal static void RegisterInDb(ObjectDB db)
        {
            if (db == null) return;
            int n = 0;
            foreach (CustomItemDef d in Defs)
            {
                GameObject p = Ensure(db, d);
                if (p == null) continue;
                // The Contains check keeps repeated registrations from adding the same prefab to
                // m_items twice.
                if (!db.m_items.Contains(p))
                    db.m_items.Add(p);
                // The key must be the stable hash of the prefab name, because the game looks items
                // up by that hash.
                db.m_itemByHash[StringExtensionMethods.GetStableHashCode(d.Prefab)] = p;
                n++;
            }
            // If the scene already exists, its Awake patch has run too early to see these prefabs,
            // so they are registered here as well.
            if (ZNetScene.instance != null) RegisterInScene(ZNetScene.instance);
            if (n > 0) Plugin.Log.LogInfo($"[Itens] {n} itens do mod registrados.");
        }

        internal static void RegisterInScene(ZNetScene scene)
        {
            if (scene == null) return;
            foreach (CustomItemDef d in Defs)
            {
                // Uses the global ObjectDB; if it is not up yet, Ensure can still return a cached
                // clone, or it skips the def.
                GameObject p = Ensure(ObjectDB.instance, d);
                if (p == null) continue;
                if (!scene.m_prefabs.Contains(p))
                    scene.m_prefabs.Add(p);
                // The stable hash of the name lets networked instances of the item be spawned from
                // this prefab.
                scene.m_namedPrefabs[StringExtensionMethods.GetStableHashCode(d.Prefab)] = p;
            }
        }
    }
}
