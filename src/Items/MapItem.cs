/*
 * Adds a stackable consumable map, cloned from a mead prefab. When used, it uncovers an unexplored
 * spot on the minimap, pins it and reports the spot's distance and compass direction. EnsurePrefab
 * builds the clone once into a static field, and the ObjectDB and ZNetScene postfixes register it.
 * A ConsumeItem prefix replaces normal consumption of the map with Use, and a GenerateDropList
 * postfix appends one map to boss loot. Minimap's Explore and IsExplored are reached through
 * reflection resolved when the type is initialised.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Config;
using ValheimMMO.Dungeons;

namespace ValheimMMO.Items
{
    /// <summary>
    /// "Mapa do Explorador": item consumivel que revela (Minimap.Explore) um ponto AINDA NAO
    /// DESCOBERTO do mundo e planta um pin. Chefes o dropam: chefes mundiais sempre, os demais
    /// conforme a chance configurada.
    ///
    /// Prefab clonado de um hidromel e transformado em consumivel sem efeito; stack 10.
    /// </summary>
    internal static class MapItem
    {
        public const string PrefabName = "MMO_MapaExplorador";
        private const string SourcePrefab = "MeadHealthMinor";
        private const string IconPiece = "piece_cartographytable"; // mesa de cartografia

        /// <summary>
        /// Null when the method cannot be found; Use then shows the unreadable-map message and
        /// keeps the item.
        /// </summary>
        private static readonly MethodInfo ExploreMethod =
            AccessTools.Method(typeof(Minimap), "Explore", new[] { typeof(Vector3), typeof(float) }); // privado
        /// <summary>
        /// When unresolved, IsExplored below treats every point as unexplored.
        /// </summary>
        private static readonly MethodInfo IsExploredMethod =
            AccessTools.Method(typeof(Minimap), "IsExplored", new[] { typeof(Vector3) });

        /// <summary>
        /// Single shared clone; once built, later calls return it without rebuilding.
        /// </summary>
        private static GameObject _prefab;

        /// <summary>
        /// Identifies the item by its drop prefab name, which EnsurePrefab points at the clone
        /// itself.
        /// </summary>
        public static bool IsMap(ItemDrop.ItemData item) =>
            item?.m_dropPrefab != null && item.m_dropPrefab.name == PrefabName;

        public static bool IsMap(string prefabName) => prefabName == PrefabName;

        // =============================================================
        // Criacao e registro do prefab
        // =============================================================

        private static GameObject EnsurePrefab(ObjectDB db)
        {
            // Unity's null check means a destroyed clone is rebuilt.
            if (_prefab != null) return _prefab;
            if (db == null) return null;

            var src = db.GetItemPrefab(SourcePrefab);
            if (src == null) { Plugin.Log.LogWarning("[Mapa] prefab base 'MeadHealthMinor' nao encontrado; item nao criado."); return null; }

            // Clonado sob a raiz inativa do PrefabHolder e renomeado: o save guarda o nome do item
            // ('MMO_MapaExplorador') e nao o do clone.
            var go = UnityEngine.Object.Instantiate(src, PrefabHolder.Root);
            go.name = PrefabName;

            var itemDrop = go.GetComponent<ItemDrop>();
            var data = itemDrop.m_itemData.m_shared;
            data.m_name = "Mapa do Explorador";
            data.m_description = "Um mapa antigo e rabiscado. Ao ser lido, revela uma regiao ainda desconhecida do mundo e marca o local.";
            // Made a consumable with all food values and the status effect cleared, so eating it
            // does nothing by itself. Its effect comes only from the ConsumeItem prefix.
            data.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            data.m_maxStackSize = 10;
            data.m_weight = 0.3f;
            data.m_value = 0;
            data.m_questItem = false;
            data.m_teleportable = true;
            data.m_food = 0f;
            data.m_foodStamina = 0f;
            data.m_foodEitr = 0f;
            data.m_foodRegen = 0f;
            data.m_foodBurnTime = 0f;
            data.m_consumeStatusEffect = null;
            data.m_maxQuality = 1;
            // The icon comes from the scene's cartography table piece. If the scene is not up on
            // the first build, the source item's icon stays, and because the prefab is cached it
            // is never retried.
            var icon = ZNetScene.instance?.GetPrefab(IconPiece)?.GetComponent<Piece>()?.m_icon;
            if (icon != null) data.m_icons = new[] { icon };

            itemDrop.m_itemData.m_quality = 1;
            itemDrop.m_itemData.m_stack = 1;
            itemDrop.m_itemData.m_dropPrefab = go;

            _prefab = go;
            Plugin.Log.LogInfo("[Mapa] Item criado.");
            return _prefab;
        }

        // Registra no ObjectDB (tambem na copia feita por CopyOtherDB) e no ZNetScene.
        internal static void RegisterInDb(ObjectDB db)
        {
            var go = EnsurePrefab(db);
            if (go == null || db == null) return;
            if (!db.m_items.Contains(go)) db.m_items.Add(go);
            db.m_itemByHash[PrefabName.GetStableHashCode()] = go;
            // Scene registration also runs here in case the scene woke before this database.
            if (ZNetScene.instance != null) RegisterInScene(ZNetScene.instance);
        }

        internal static void RegisterInScene(ZNetScene scene)
        {
            // Uses the global database; when it is null and nothing is cached, nothing is
            // registered.
            var go = EnsurePrefab(ObjectDB.instance);
            if (go == null || scene == null) return;
            if (!scene.m_prefabs.Contains(go)) scene.m_prefabs.Add(go);
            scene.m_namedPrefabs[PrefabName.GetStableHashCode()] = go;
        }

        // =============================================================
        // Exploração: revela uma regiao desconhecida do mundo
        // =============================================================

        public static bool Use(Player player)
        {
            // Returns true only when the reveal succeeded, and the ConsumeItem prefix removes a
            // map only then.
            var minimap = Minimap.instance;
            if (minimap == null || ExploreMethod == null)
            {
                player.Message(MessageHud.MessageType.Center, "O mapa esta ilegivel aqui.");
                return false;
            }

            // Both radii have floors: a configured world radius of 300 becomes 500, and a reveal
            // radius of 20 becomes 50.
            float worldRadius = Mathf.Max(500f, ModConfig.MapWorldRadius.Value); // raio do sorteio, nao o da revelacao
            float revealRadius = Mathf.Max(50f, ModConfig.MapRevealRadius.Value);

            Vector3 target = Vector3.zero;
            bool found = false;
            var wg = WorldGenerator.instance;

            // Passada 1 evita o oceano; passada 2 aceita qualquer regiao ainda nao revelada.
            for (int pass = 0; pass < 2 && !found; pass++)
            {
                // Up to 60 samples per pass, 120 in total; the first acceptable point ends both
                // loops.
                for (int i = 0; i < 60; i++)
                {
                    // Disco uniforme sobre o mundo: r = raio * sqrt(U).
                    float angle = Random.value * Mathf.PI * 2f;
                    // The square root keeps samples uniform over the disc: U = 0.25 gives r = R/2,
                    // and the inner half of the radius covers a quarter of the area.
                    float r = Mathf.Sqrt(Random.value) * worldRadius;
                    var candidate = new Vector3(Mathf.Cos(angle) * r, 0f, Mathf.Sin(angle) * r);
                    if (IsExplored(minimap, candidate)) continue;
                    // The ocean test applies only in the first pass, and only when a world
                    // generator exists.
                    if (pass == 0 && wg != null && wg.GetBiome(candidate) == Heightmap.Biome.Ocean) continue;
                    target = candidate; found = true;
                    break;
                }
            }
            // After 120 rejected samples, any random point is used, even an explored one.
            if (!found)
            {
                float angle = Random.value * Mathf.PI * 2f;
                float r = Mathf.Sqrt(Random.value) * worldRadius;
                target = new Vector3(Mathf.Cos(angle) * r, 0f, Mathf.Sin(angle) * r);
            }

            // A failure logs, shows the unreadable message and returns false, so the map is kept.
            try { ExploreMethod.Invoke(minimap, new object[] { target, revealRadius }); }
            catch (System.Exception e) { Plugin.Log.LogError("[Mapa] Explore falhou: " + e.Message); player.Message(MessageHud.MessageType.Center, "O mapa esta ilegivel aqui."); return false; }

            // A pin failure is only logged; the area is already revealed and the use still counts.
            try { minimap.AddPin(target, Minimap.PinType.Icon3, "Mapa do Explorador", true, false, 0); }
            catch (System.Exception e) { Plugin.Log.LogWarning("[Mapa] Pin falhou: " + e.Message); }

            var delta = target - player.transform.position;
            // Horizontal distance only: a delta of (3000, y, 4000) gives 5.0 km.
            float km = new Vector2(delta.x, delta.z).magnitude / 1000f;
            player.Message(MessageHud.MessageType.Center, $"O mapa revela uma regiao a {km:0.0} km {Compass(delta)}");
            return true;
        }

        // Consulta o minimapa; sem o metodo ou em erro, trata o ponto como nao explorado.
        private static bool IsExplored(Minimap minimap, Vector3 p)
        {
            if (IsExploredMethod == null) return false;
            try { return (bool)IsExploredMethod.Invoke(minimap, new object[] { p }); }
            catch { return false; }
        }

        private static string Compass(Vector3 delta)
        {
            // Atan2(x, z) puts 0° on +z and grows toward +x, matching the clockwise order of the
            // direction list.
            float ang = Mathf.Atan2(delta.x, delta.z) * Mathf.Rad2Deg; // norte=0, sentido horario
            if (ang < 0f) ang += 360f;
            string[] dirs = { "ao norte", "a nordeste", "a leste", "a sudeste", "ao sul", "a sudoeste", "a oeste", "a noroeste" };
            // Rounds to the nearest 45° sector, and the modulo folds 360° back to north. For
            // example, 350° gives 7.78, which rounds to 8 and becomes 0; 45° gives index 1.
            int i = Mathf.RoundToInt(ang / 45f) % 8;
            return dirs[i];
        }
    }

    // --- Registro no ObjectDB/ZNetScene ---

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDB_Awake_MapItemPatch
    {
        private static void Postfix(ObjectDB __instance) => MapItem.RegisterInDb(__instance);
    }

    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
    internal static class ObjectDB_CopyOtherDB_MapItemPatch
    {
        private static void Postfix(ObjectDB __instance) => MapItem.RegisterInDb(__instance);
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetScene_Awake_MapItemPatch
    {
        private static void Postfix(ZNetScene __instance) => MapItem.RegisterInScene(__instance);
    }

    // --- Uso: revela ao consumir ---

    [HarmonyPatch(typeof(Player), nameof(Player.ConsumeItem))]
    internal static class Player_ConsumeItem_MapPatch
    {
        /// <summary>
        /// Returning false skips the game's own consume for maps; other items pass through
        /// untouched.
        /// </summary>
        private static bool Prefix(Player __instance, Inventory inventory, ItemDrop.ItemData item, ref bool __result)
        {
            if (!MapItem.IsMap(item)) return true;
            __result = MapItem.Use(__instance);
            // One map is removed only when Use succeeded.
            if (__result) inventory.RemoveOneItem(item);
            return false;
        }
    }

    // --- Drop de chefes ----------------

    [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
    internal static class CharacterDrop_GenerateDropList_MapPatch
    {
        private static void Postfix(CharacterDrop __instance, ref List<KeyValuePair<GameObject, int>> __result)
        {
            if (__result == null || __instance?.m_character == null) return;
            // Only bosses qualify. World bosses always drop a map; other bosses drop one when
            // Random.value is at most the configured chance, so 0.25 gives about one in four.
            if (!__instance.m_character.IsBoss()) return;

            // Chefe mundial sempre dropa; os demais rolam ModConfig.MapBossDropChance.
            if (!WorldBoss.IsWorldBoss(__instance.m_character, out _) && Random.value > ModConfig.MapBossDropChance.Value) return;

            // Looked up through ObjectDB, so nothing is added if the map was never registered.
            var map = ObjectDB.instance?.GetItemPrefab(MapItem.PrefabName);
            if (map == null) return;

            // Appends exactly one map to whatever the game already rolled.
            __result.Add(new KeyValuePair<GameObject, int>(map, 1));
        }
    }
}
