/*
 * Builds runtime item prefabs for four elemental staves by cloning existing game items, registers
 * them in the object database and network scene, recomputes their damage from player progression
 * and gives a starter staff to each new local character. Ensure is the single place a clone is
 * built, and it caches the clone per prefab name, so the repeated registration postfixes always
 * reuse the same GameObject. A clone takes stats, attack costs, an optional projectile and an icon
 * from other items, and its model is then recoloured. All of it is gated by the GauntletsEnabled
 * config entry.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Config;
using ValheimMMO.Progression;

namespace ValheimMMO.Items
{
    internal static class MagicGauntlets
    {
        /// <summary>
        /// Also the Prefab of the first definition, so GiveStarter's database lookup and that
        /// definition stay in step.
        /// </summary>
        public const string StarterPrefab = "MMO_ManoplaRaio";
        /// <summary>
        /// Per-character custom data key; once present, the starter staff has already been offered
        /// to that character.
        /// </summary>
        private const string KeyStarter = "mmo.gauntlet";

        /// <summary>
        /// The element fields decide the model colour, which elements gain per-level damage and
        /// which element GetDamage fills. They are checked in the order lightning, frost, poison,
        /// then fire. Ensure also reads Source, Weight and MaxQuality, which these initializers do
        /// not set.
        /// </summary>
        internal static readonly GauntletDef[] Defs = new GauntletDef[]
        {
            new GauntletDef
            {
                // ProjectileFrom is optional; entries without it keep whatever projectile the
                // cloned source item already fires.
                Prefab = StarterPrefab, Name = "Cajado do Iniciante (Raio)", Tier = 1, Price = 60,
                Description = "Foco magico dos iniciantes: dispara um raio que custa eitr. Treina Magia Elemental. Nasce com todo personagem.",
                ProjectileFrom = "StaffLightning", IconFrom = "StaffLightning", Lightning = 12f, PerLevel = 2f, Eitr = 6f,
            },
            new GauntletDef
            {
                Prefab = "MMO_ManoplaFogo", Name = "Cajado do Iniciante (Fogo)", Tier = 1, Price = 180,
                Description = "Bola de fogo dos Campos e da Floresta Negra. Dano de espada de bronze, a distancia, pago em eitr.",
                IconFrom = "StaffFireball", Fire = 28f, PerLevel = 4f, Eitr = 10f,
            },
            new GauntletDef
            {
                Prefab = "MMO_ManoplaVeneno", Name = "Cajado do Iniciante (Veneno)", Tier = 3, Price = 420,
                Description = "Projetil peconhento do Pantano: veneno ao longo do tempo e um toque de espirito contra os mortos-vivos.",
                IconFrom = "StaffGreenRoots", Poison = 30f, Spirit = 12f, PerLevel = 5f, Eitr = 14f,
            },
            new GauntletDef
            {
                Prefab = "MMO_ManoplaGelo", Name = "Cajado do Iniciante (Gelo)", Tier = 4, Price = 900,
                Description = "Estilhaco gelido da Montanha: dano de prata e desacelera o alvo. O ultimo cajado do iniciante antes dos cajados das Nevoadas.",
                ProjectileFrom = "StaffIceShards", IconFrom = "StaffIceShards", Frost = 55f, PerLevel = 6f, Eitr = 18f,
            },
        };

        // Prefabs construidos em tempo de execucao, um por definicao, reaproveitados entre registros.
        private static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>(StringComparer.Ordinal);
        /// <summary>
        /// Filled once in the static constructor; every query helper below goes through it.
        /// </summary>
        private static readonly Dictionary<string, GauntletDef> ByName = new Dictionary<string, GauntletDef>(StringComparer.Ordinal);
        /// <summary>
        /// Read on each access, so a config change affects later registration and damage calls.
        /// </summary>
        public static bool Enabled => ModConfig.GauntletsEnabled.Value;

        static MagicGauntlets()
        {
            // An entry with a duplicate Prefab would overwrite the earlier one in the lookup.
            foreach (var d in Defs) ByName[d.Prefab] = d;
        }

        public static bool IsGauntlet(string prefabName) => prefabName != null && ByName.ContainsKey(prefabName);
        /// <summary>
        /// A null or unknown name yields null instead of throwing, and the other helpers rely on
        /// that.
        /// </summary>
        public static GauntletDef DefFor(string prefabName) => prefabName != null && ByName.TryGetValue(prefabName, out var d) ? d : null;
        /// <summary>
        /// Unknown or null names are priced at 0.
        /// </summary>
        public static int PriceOf(string prefabName) => DefFor(prefabName)?.Price ?? 0;
        /// <summary>
        /// Returns false with tier 0 for anything that is not a staff, so callers can tell the two
        /// cases apart.
        /// </summary>
        public static bool TierOf(string prefabName, out int tier) { var d = DefFor(prefabName); tier = d != null ? d.Tier : 0; return d != null; }

        /// <summary>
        /// Returns null when no cached clone exists and either no database is given or the source
        /// item is absent. Callers then skip that definition, and a later call tries again.
        /// </summary>
        private static GameObject Ensure(ObjectDB db, GauntletDef def)
        {
            // The cached != null test also rejects a cached object that Unity has destroyed, which
            // is then rebuilt.
            if (Prefabs.TryGetValue(def.Prefab, out var cached) && cached != null) return cached;
            if (db == null) return null;
            var baseGo = db.GetItemPrefab(def.Source);
            // Nothing is cached on this path, so the next registration retries the build.
            if (baseGo == null) { Plugin.Log.LogWarning($"[Cajados] prefab base '{def.Source}' nao encontrado para {def.Prefab}."); return null; }

            // Clonado sob a raiz inativa: o clone nao roda OnEnable.
            var go = UnityEngine.Object.Instantiate(baseGo, PrefabHolder.Root);
            // Renamed so the prefab name matches the definition key used by ByName, the hash
            // tables and the DefFor lookups on m_dropPrefab.
            go.name = def.Prefab;
            var id = go.GetComponent<ItemDrop>();
            // Shared data: every item instance made from this prefab reads these settings.
            var s = id.m_itemData.m_shared;

            s.m_name = def.Name;
            s.m_description = def.Description;
            s.m_weight = def.Weight;
            s.m_value = 0;
            s.m_maxQuality = def.MaxQuality;
            s.m_questItem = false;
            s.m_teleportable = true;
            // Ties the item's use to the elemental magic skill.
            s.m_skillType = Skills.SkillType.ElementalMagic;

            // Dano base por elemento; o ganho por nivel so nos elementos que o cajado tem.
            s.m_damages = new HitData.DamageTypes();
            s.m_damages.m_fire = def.Fire;
            s.m_damages.m_frost = def.Frost;
            s.m_damages.m_lightning = def.Lightning;
            s.m_damages.m_poison = def.Poison;
            s.m_damages.m_spirit = def.Spirit;
            // Per-level gain goes only to elements with base damage; for the frost entry that is
            // frost +6 per level and nothing else.
            s.m_damagesPerLevel = new HitData.DamageTypes();
            if (def.Fire > 0f) s.m_damagesPerLevel.m_fire = def.PerLevel;
            if (def.Frost > 0f) s.m_damagesPerLevel.m_frost = def.PerLevel;
            if (def.Lightning > 0f) s.m_damagesPerLevel.m_lightning = def.PerLevel;
            if (def.Poison > 0f) s.m_damagesPerLevel.m_poison = def.PerLevel;
            // Spirit gains 40% of PerLevel, but at least 1. The poison entry's 5 gives 2, and a
            // PerLevel of 1 would still give 1.
            if (def.Spirit > 0f) s.m_damagesPerLevel.m_spirit = Mathf.Max(1f, def.PerLevel * 0.4f);

            // Custo de eitr por disparo, sem stamina; o secundario custa o dobro.
            if (s.m_attack != null)
            {
                // Each primary shot costs Eitr and no stamina.
                s.m_attack.m_attackEitr = def.Eitr;
                s.m_attack.m_attackStamina = 0f;
                if (!string.IsNullOrEmpty(def.ProjectileFrom))
                {
                    // Borrows only the projectile object from ProjectileFrom's primary attack. It
                    // is used only when that attack is of Projectile type and actually has one.
                    var projAtk = db.GetItemPrefab(def.ProjectileFrom)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack;
                    if (projAtk != null && projAtk.m_attackProjectile != null && projAtk.m_attackType == Attack.AttackType.Projectile)
                        s.m_attack.m_attackProjectile = projAtk.m_attackProjectile;
                }
            }
            // The secondary attack costs twice the primary, e.g. 18 becomes 36 for the frost
            // entry.
            if (s.m_secondaryAttack != null) s.m_secondaryAttack.m_attackEitr = def.Eitr * 2f;

            if (!string.IsNullOrEmpty(def.IconFrom))
            {
                var icon = db.GetItemPrefab(def.IconFrom)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_icons;
                // Only the first icon is kept, and it replaces the source item's whole icon array.
                if (icon != null && icon.Length > 0 && icon[0] != null) s.m_icons = new[] { icon[0] };
            }

            // The projectile passed is the one the primary attack ends up with. A failure here is
            // only logged, so the item still registers without the recolouring.
            try { ApplyElementLook(go, def, s.m_attack != null ? s.m_attack.m_attackProjectile : null); }
            catch (Exception e) { Plugin.Log.LogWarning($"[Cajados] visual de {def.Prefab}: {e.Message}"); }

            // Normalises the template instance to a single item of quality 1.
            id.m_itemData.m_quality = 1;
            id.m_itemData.m_stack = 1;
            // The drop prefab points at the clone itself, and the GetDamage postfix reads its name
            // to find the definition.
            id.m_itemData.m_dropPrefab = go;
            // Cached only after full setup, so a null return earlier leaves nothing cached.
            Prefabs[def.Prefab] = go;
            return go;
        }

        // === Visual de elemento =================================================

        private static Color ElementColor(GauntletDef def)
        {
            // Checked in priority order: the poison entry, which also has spirit, gets green.
            // Anything without lightning, frost or poison, such as the fire entry, gets orange.
            if (def.Lightning > 0f) return new Color(0.65f, 0.85f, 1f);
            if (def.Frost > 0f) return new Color(0.45f, 0.9f, 1f);
            if (def.Poison > 0f) return new Color(0.35f, 1f, 0.35f);
            return new Color(1f, 0.5f, 0.12f);
        }

        // Pinta o modelo do cajado com a cor do elemento e instala na ponta um orbe copiado
        // dos objetos visuais do projetil.
        private static void ApplyElementLook(GameObject go, GauntletDef def, GameObject projectile)
        {
            Color color = ElementColor(def);
            // Names of everything inspected; printed only when the debug log option is on.
            var paint = new List<string>();
            Renderer emissive = null;
            // Starts below zero so that the first qualifying material can win, even one with zero
            // glow.
            float bestGlow = -1f;
            Transform partHome = null; // pai do primeiro sistema de particulas: onde o orbe vai

            // 1) Sistemas de particulas do modelo: objetos feitos so de particulas somem inteiros;
            //    nos demais saem o sistema e o seu renderer.
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(includeInactive: true))
            {
                var go2 = ps.gameObject;
                paint.Add("ps:" + go2.name);
                // An object counts as particles-only if it is not the root and has no ItemDrop,
                // ZNetView or Collider. The next loop then also requires every renderer beneath it
                // to be a particle renderer.
                bool isPartStart = go2 != go && go2.GetComponent<ItemDrop>() == null
                                   && go2.GetComponent<ZNetView>() == null && go2.GetComponent<Collider>() == null;
                if (isPartStart)
                    foreach (var r in go2.GetComponentsInChildren<Renderer>(true))
                        if (!(r is ParticleSystemRenderer)) { isPartStart = false; break; }
                // Recorded before anything is destroyed: the parent of the first non-root particle
                // object becomes the orb's anchor.
                if (go2 != go && partHome == null && go2.transform.parent != null) partHome = go2.transform.parent;
                // Unity defers Destroy to the end of the frame, so later steps in this call still
                // see these objects.
                if (isPartStart) UnityEngine.Object.Destroy(go2);
                else
                {
                    var psr = go2.GetComponent<ParticleSystemRenderer>();
                    if (psr != null) UnityEngine.Object.Destroy(psr);
                    // Mixed objects keep their meshes; only the particle system and its renderer
                    // are removed.
                    UnityEngine.Object.Destroy(ps);
                }
            }

            // 2) Emissivos (gemas, cristais, orbes, brasas, nucleos): pinta os materiais com emissao
            //    ou com nome sugestivo, mesmo com pouca emissao.
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                // The material array is edited in place and assigned back below only when
                // something changed.
                var mats = r.materials;
                bool touched = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    var m = mats[i];
                    if (m == null) continue;
                    paint.Add($"mat:{m.name}@{r.gameObject.name}");
                    string mn = m.name.ToLowerInvariant();
                    // Substring tests on the lower-cased name. Any name containing one of these
                    // words qualifies, even with no emission.
                    bool namedEmissive = mn.Contains("gem") || mn.Contains("crystal") || mn.Contains("orb")
                                         || mn.Contains("glow") || mn.Contains("ember") || mn.Contains("fire")
                                         || mn.Contains("red") || mn.Contains("stone") || mn.Contains("core");
                    float glow = 0f;
                    foreach (var prop in new[] { "_EmissionColor", "_EmissiveColor" })
                    {
                        if (!m.HasProperty(prop)) continue;
                        var cur = m.GetColor(prop);
                        glow = Mathf.Max(glow, cur.maxColorComponent);
                        // Existing emission above 0.05, or a suggestive name, gets the element
                        // colour at intensity max(2, current). A current peak of 0.8 becomes
                        // colour × 2, and a peak of 3 becomes colour × 3.
                        if (cur.maxColorComponent > 0.05f || namedEmissive)
                        {
                            m.SetColor(prop, color * Mathf.Max(2f, cur.maxColorComponent));
                            touched = true;
                        }
                    }
                    // The base colour moves 70% of the way toward the element colour, under the
                    // same condition as the emission tint.
                    if ((glow > 0.05f || namedEmissive) && m.HasProperty("_Color"))
                    {
                        m.SetColor("_Color", Color.Lerp(m.GetColor("_Color"), color, 0.7f));
                        touched = true;
                    }
                    // The strongest qualifying renderer becomes the fallback orb anchor when no
                    // particle parent was found.
                    if (glow > bestGlow && (glow > 0.05f || namedEmissive)) { bestGlow = glow; emissive = r; }
                }
                if (touched) r.materials = mats;
            }
            // Every light under the model, inactive ones included, takes the element colour.
            foreach (var l in go.GetComponentsInChildren<Light>(true)) l.color = color;

            if (ModConfig.BotDebugLog.Value) Plugin.Log.LogInfo($"[Cajados] {def.Prefab}: modelo = {string.Join(", ", paint)}");

            // 3) Orbe elemental: copia do primeiro filho do projetil com particulas e sem colisor,
            //    em escala reduzida, tingido e em loop.
            if (projectile == null) return;
            // Alvo do orbe: o pai das particulas do modelo, senao o emissivo mais forte, senao o
            // ponto "attach" ou a propria origem.
            Transform parent = partHome;
            // Anchor order: the particle parent, then the strongest emissive renderer, then a
            // child named attach, then the root.
            if (parent == null)
                parent = emissive != null ? emissive.transform : (go.transform.Find("attach") ?? go.transform);
            // Only direct children of the projectile are checked. The first one with particles and
            // no collider anywhere beneath it is copied, and the return below stops after that
            // single orb.
            foreach (Transform src in projectile.transform)
            {
                if (src.GetComponentInChildren<ParticleSystem>(true) == null) continue;
                if (src.GetComponentInChildren<Collider>(true) != null) continue;
                var orb = UnityEngine.Object.Instantiate(src.gameObject, parent);
                orb.name = "mmo_element_orb";
                // Scripts and colliders are stripped so the copy is purely visual and does not
                // behave like the projectile.
                foreach (var mb in orb.GetComponentsInChildren<MonoBehaviour>(true)) UnityEngine.Object.Destroy(mb);
                foreach (var oc in orb.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(oc);
                orb.transform.localPosition = Vector3.zero;
                orb.transform.localRotation = Quaternion.identity;
                // Quarter scale; with Hierarchy scaling set on each system below, this also
                // shrinks the particles.
                orb.transform.localScale = Vector3.one * 0.25f;
                foreach (var ops in orb.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var main = ops.main;
                    main.loop = true;
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy; // a escala do orbe vale para as particulas
                    main.startColor = new ParticleSystem.MinMaxGradient(color);
                    main.playOnAwake = true;
                    // Colour over lifetime and colour by speed are disabled so they cannot
                    // override the tinted start colour.
                    var col = ops.colorOverLifetime; col.enabled = false;
                    var cbs = ops.colorBySpeed; cbs.enabled = false;
                    var psr = ops.GetComponent<ParticleSystemRenderer>();
                    if (psr != null && psr.material != null)
                    {
                        // Reading psr.material gives this renderer its own material instance, so
                        // the tint stays on the orb.
                        var mat = psr.material;
                        foreach (var prop in new[] { "_Color", "_TintColor", "_EmissionColor" })
                            if (mat.HasProperty(prop)) mat.SetColor(prop, color);
                    }
                }
                foreach (var lt in orb.GetComponentsInChildren<Light>(true))
                {
                    lt.color = color;
                    // Caps the light range at 2 and the intensity at 1.5; smaller values are kept.
                    lt.range = Mathf.Min(lt.range, 2f);
                    lt.intensity = Mathf.Min(lt.intensity, 1.5f);
                }
                // The orb itself is active, but it stays dormant while the prefab sits under the
                // inactive holder root.
                orb.SetActive(true);
                return;
            }
        }

        // === Registro =================================================

        internal static void RegisterInDb(ObjectDB db)
        {
            // Called after ObjectDB Awake and after CopyOtherDB. Repeats add nothing new because
            // Ensure returns the cached clone and the list add checks Contains first.
            if (db == null || !Enabled) return;
            int n = 0;
            foreach (var def in Defs)
            {
                var go = Ensure(db, def);
                if (go == null) continue;
                if (!db.m_items.Contains(go)) db.m_items.Add(go);
                // Keyed by the stable hash of the prefab name, so lookups by name or by hash both
                // find the clone.
                db.m_itemByHash[def.Prefab.GetStableHashCode()] = go;
                n++;
            }
            // Also covers the case where the scene woke before this database registration.
            if (ZNetScene.instance != null) RegisterInScene(ZNetScene.instance);
            // n counts the definitions available this call, whether cached or newly built.
            if (n > 0) Plugin.Log.LogInfo($"[Cajados] {n} manoplas magicas registradas.");
        }

        internal static void RegisterInScene(ZNetScene scene)
        {
            if (scene == null || !Enabled) return;
            foreach (var def in Defs)
            {
                // Uses the global database instance; when it is null, only clones already cached
                // get registered.
                var go = Ensure(ObjectDB.instance, def);
                if (go == null) continue;
                if (!scene.m_prefabs.Contains(go)) scene.m_prefabs.Add(go);
                scene.m_namedPrefabs[def.Prefab.GetStableHashCode()] = go;
            }
        }

        // Cajado do iniciante: entregue uma unica vez por personagem, ao jogador local.
        internal static void GiveStarter(Player p)
        {
            // Only the local player's own character is handled.
            if (!Enabled || p == null || p != Player.m_localPlayer) return;
            // Once the key exists nothing more is given, even if the staff was later lost.
            if (p.m_customData.ContainsKey(KeyStarter)) return;
            // Returns when the staff is not in the database, leaving the key unset so a later
            // spawn can try again.
            if (ObjectDB.instance?.GetItemPrefab(StarterPrefab) == null) return;
            // Adds one staff at quality 1.
            var added = p.GetInventory().AddItem(StarterPrefab, 1, 1, 0, 0, "", false, false);
            // The key is written whether or not AddItem returned an item, so the gift is offered
            // once per character.
            p.m_customData[KeyStarter] = "1";
            // The message appears only when the inventory accepted the staff.
            if (added != null) p.Message(MessageHud.MessageType.Center, "Voce recebeu o Cajado do Iniciante (Raio): magia desde o primeiro dia. Ela gasta eitr (Espirito).");
        }
    }

    // --- Dano escalado pelo W ----------------------------------------------
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDamage), new Type[] { typeof(int), typeof(float) })]
    internal static class ItemData_GetDamage_GauntletsPatch
    {
        // Cajado MMO: o dano passa a vir do W do jogador local (gasto + o dos equipados),
        // +10% por nivel de qualidade acima do primeiro, todo no elemento do cajado.
        private static void Postfix(ItemDrop.ItemData __instance, int quality, ref HitData.DamageTypes __result)
        {
            // Only items whose drop prefab name is a staff definition are changed.
            if (!MagicGauntlets.Enabled || __instance?.m_dropPrefab == null) return;
            var def = MagicGauntlets.DefFor(__instance.m_dropPrefab.name);
            if (def == null) return;
            // Damage comes from the local player's progression, whichever character holds the
            // item.
            var player = Player.m_localPlayer; if (player == null) return;
            var pp = PlayerProgress.Get(player); if (pp == null) return;

            // Sum of index 2 of the spent points and index 2 of the equipped item bonuses.
            int w = pp.Spent[2] + ItemBonuses.TotalEquipped(player)[2];
            // At least 1, plus 10% per quality level above 1. With w = 10 at quality 3 this gives
            // 10 × 1.2 = 12; with w = 0 at quality 1 it gives 1.
            float best = Mathf.Max(1, w) * (1f + 0.1f * Mathf.Max(0, quality - 1));

            // The original result, including the base and per-level values set in Ensure, is
            // discarded.
            __result = new HitData.DamageTypes();
            if (def.Lightning > 0f) { __result.m_lightning = best; return; }
            if (def.Frost > 0f) { __result.m_frost = best; return; }
            // Poison damage splits 70/30 with rounding: 12 gives 8 poison and 4 spirit.
            if (def.Poison > 0f) { __result.m_poison = Mathf.Round(best * 0.7f); __result.m_spirit = Mathf.Round(best * 0.3f); return; }
            // Anything without lightning, frost or poison, such as the fire entry, gets fire
            // damage.
            __result.m_fire = best;
        }
    }

    // --- Registro no ObjectDB/ZNetScene ------------------------------------
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDB_Awake_GauntletsPatch
    {
        private static void Postfix(ObjectDB __instance) => MagicGauntlets.RegisterInDb(__instance);
    }

    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
    internal static class ObjectDB_CopyOtherDB_GauntletsPatch
    {
        /// <summary>
        /// The same registration runs after CopyOtherDB, so a database filled that way also holds
        /// the staves.
        /// </summary>
        private static void Postfix(ObjectDB __instance) => MagicGauntlets.RegisterInDb(__instance);
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetScene_Awake_GauntletsPatch
    {
        /// <summary>
        /// Uses whatever ObjectDB instance exists when the scene wakes.
        /// </summary>
        private static void Postfix(ZNetScene __instance) => MagicGauntlets.RegisterInScene(__instance);
    }

    // --- Cajado do iniciante no personagem novo ----------------------------
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class Player_OnSpawned_GauntletsPatch
    {
        /// <summary>
        /// Runs on every spawn; GiveStarter's own checks limit it to one gift per local character.
        /// </summary>
        private static void Postfix(Player __instance) => MagicGauntlets.GiveStarter(__instance);
    }
}
