using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using ValheimMMO.Config;
using ValheimMMO.Dungeons;

namespace ValheimMMO.Factions
{
    /// <summary>
    /// Spawna bot = criatura real comum (sua IA luta normal + anda no terreno) com
    /// ZDO mmo_bot=true, faccao Players, sem drop e com equipamento pelo tier.
    /// </summary>
    internal static class FactionBots
    {
        public const string ZdoBot = "mmo_bot";
        public const string ZdoBotHp = "mmo_bot_hp";
        public const string ZdoBotCamp = "mmo_bot_camp";
        public const string ZdoName = "mmo_bot_name";
        public const string ZdoLook = "mmo_bot_look";
        public const string ZdoGear = "mmo_bot_gear";
        public const string ZdoTier = "mmo_bot_tier";

        private static readonly HashSet<string> _logged = new HashSet<string>();
        private static readonly string[] Names1 = { "Ragnar", "Sigrid", "Ulf", "Astrid", "Bjorn", "Freydis", "Halvar", "Ingrid", "Torvald", "Runa" };
        private static readonly string[] Names2 = { "Eirik", "Helga", "Gunnar", "Solveig", "Leif", "Thyra", "Sten", "Yrsa", "Arne", "Liv" };
        private static readonly string[] RangedByTier = { "Bow", "BowFineWood", "BowHuntsman", "BowDraugrFang", "CrossbowArbalest", "BowAshlands", "BowAshlands", "CrossbowGold" };

        internal static bool MuteMusic;

        internal static bool LogOnce(string key)
        {
            return _logged.Add(key);
        }

        public static bool IsBot(Character c)
        {
            ZDO z = c != null && c.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO() : null;
            return z != null && z.GetBool(ZdoBot, false);
        }

        /// <summary>Total de bots que o jogo está enxergando (na cena ou só como dado no ZDO).</summary>
        public static int ContarTodos()
        {
            if (ZDOMan.instance == null)
            {
                return 0;
            }
            int total = 0;
            foreach (KeyValuePair<ZDOID, ZDO> kv in ZDOMan.instance.m_objectsByID)
            {
                if (kv.Value != null && kv.Value.GetBool(ZdoBot, false))
                {
                    total++;
                }
            }
            return total;
        }

        /// <summary>Varre o mundo inteiro por ZDOs de bot (na cena ou não) e destrói todos. Retorna quantos foram achados.</summary>
        public static int RemoverTodos(out int naCena, out int soZdo)
        {
            naCena = 0;
            soZdo = 0;
            if (ZDOMan.instance == null)
            {
                return 0;
            }
            // Copia a lista primeiro, pra não mexer na coleção enquanto itera.
            List<ZDO> zdos = new List<ZDO>();
            foreach (KeyValuePair<ZDOID, ZDO> kv in ZDOMan.instance.m_objectsByID)
            {
                if (kv.Value != null && kv.Value.GetBool(ZdoBot, false))
                {
                    zdos.Add(kv.Value);
                }
            }
            long me = ZDOMan.GetSessionID();
            foreach (ZDO z in zdos)
            {
                if (z == null)
                {
                    continue;
                }
                try
                {
                    z.SetOwner(me);
                    ZNetView nv = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(z) : null;
                    if (nv != null)
                    {
                        ZNetScene.instance.Destroy(nv.gameObject);
                        naCena++;
                    }
                    else
                    {
                        ZDOMan.instance.DestroyZDO(z);
                        soZdo++;
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("[Faccoes] nao consegui remover um bot em " + z.GetPosition() + ": " + e.Message);
                }
            }
            Plugin.Log.LogInfo("[Faccoes] limpeza de bots: " + naCena + " na cena, " + soZdo + " so ZDO, de " + zdos.Count + " encontrado(s).");
            return naCena + soZdo;
        }

        // Faccao gravada no ZDO na hora do spawn.
        public static int FactionOf(Character c)
        {
            ZDO z = c != null && c.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO() : null;
            return z == null ? 0 : z.GetInt("mmo_faction", 0);
        }

        /// <summary>
        /// Players take their faction from Factions.Of, bots from their ZDO; any other character
        /// (wild creature, null attacker) counts as 0, so it never scores or blocks an attack.
        /// </summary>
        public static int AnyFaction(Character c)
        {
            if (c == null)
            {
                return 0;
            }
            Player p = c as Player;
            if (p != null)
            {
                return Factions.Of(p);
            }
            return IsBot(c) ? FactionOf(c) : 0;
        }

        private static string BaseFor(int tier)
        {
            string[] list = (ModConfig.BotBaseByTier.Value ?? "").Split(',');
            if (tier == 8 && list.Length < 8)
            {
                // Tier 8 has its own fallback creature when the configured list is shorter than 8
                // entries; any other tier past the end of the list is clamped to the last entry.
                return "GoblinDeepNorth";
            }
            // Example: with a 5-entry list, tier 7 clamps to index 4 and uses the fifth creature.
            int idx = Mathf.Clamp(tier - 1, 0, list.Length - 1);
            // String.Split always returns at least one element, so the list is never empty here; a
            // blank entry falls back to Skeleton below.
            string s = list.Length > 0 ? list[idx].Trim() : "Skeleton";
            return string.IsNullOrEmpty(s) ? "Skeleton" : s;
        }

        public static Character Spawn(int faction, Vector3 pos, Vector3? camp = null, int forceTier = 0)
        {
            if (!Factions.Enabled || ZNetScene.instance == null)
            {
                return null;
            }
            // Priority: explicit forceTier, then a positive BotTier setting, then the tier of the
            // biome at the spawn point (Meadows when no world generator exists); the result is
            // clamped to 1..8.
            int tier = forceTier > 0 ? forceTier : (ModConfig.BotTier.Value > 0 ? ModConfig.BotTier.Value : ValheimMMO.Cities.BiomeTiers.TierOfBiome(WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(pos) : Heightmap.Biome.Meadows));
            tier = Mathf.Clamp(tier, 1, 8);
            string baseName = BaseFor(tier);
            GameObject prefab = ZNetScene.instance.GetPrefab(baseName);
            if (prefab == null || prefab.GetComponent<Humanoid>() == null)
            {
                Plugin.Log.LogWarning("[Faccoes] criatura base '" + baseName + "' invalida; usando Skeleton.");
                prefab = ZNetScene.instance.GetPrefab("Skeleton");
                if (prefab == null)
                {
                    return null;
                }
            }
            string gear = GearFor(tier, prefab);
            // Com cajado, a criatura base vira a maga configurada.
            if (IsMagicStaff(ObjectDB.instance?.GetItemPrefab(gear.Split('|')[0])))
            {
                GameObject mage = ZNetScene.instance.GetPrefab(ModConfig.BotMageBase.Value ?? "");
                if (mage != null && mage.GetComponent<Humanoid>() != null)
                {
                    prefab = mage;
                }
                else
                {
                    Plugin.Log.LogWarning("[Faccoes] criatura maga '" + ModConfig.BotMageBase.Value + "' invalida; o bot com cajado vai atirar com a arma da criatura base.");
                }
            }
            if (ValheimMMO.Cities.Ground.Height(pos, out float terreno))
            {
                // The spawn is lifted 0.3 m above the ground height so the creature does not start
                // inside the terrain.
                pos.y = terreno + 0.3f;
            }
            GameObject go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            ZNetView view = go.GetComponent<ZNetView>();
            Character c = go.GetComponent<Character>();
            if (view == null || !view.IsValid() || c == null)
            {
                UnityEngine.Object.Destroy(go);
                return null;
            }

            // Vida por tier, no minimo 50.
            float hp = Mathf.Max(50f, ModConfig.BotHealth.Value * (1f + 0.35f * (tier - 1)));
            // Faction 1 draws from Names1 and every other faction from Names2.
            string nome = faction == 1 ? Names1[UnityEngine.Random.Range(0, Names1.Length)] : Names2[UnityEngine.Random.Range(0, Names2.Length)];

            ZDO z = view.GetZDO();
            z.Persistent = true;
            z.Set(ZdoBot, true);
            z.Set("mmo_faction", faction);
            z.Set(ZdoBotHp, hp);
            z.Set(ZdoTier, tier);
            z.Set(ZdoName, nome);
            // Look seed starts at 1, so a stored 0 can mean that no look was ever set.
            z.Set(ZdoLook, UnityEngine.Random.Range(1, int.MaxValue));
            z.Set(ZdoGear, gear);
            // Nivel e' informativo (exibido no hover).
            z.Set("mmo_level", ModConfig.BotLevel.Value);

            if (camp.HasValue)
            {
                z.Set(ZdoBotCamp, camp.Value);
            }

            if (go.GetComponent<ValheimMMO.Dungeons.SpawnFreeze>() == null)
            {
                go.AddComponent<ValheimMMO.Dungeons.SpawnFreeze>();
            }
            Setup(c);
            // Level is forced to 1 so the game's per-level health scaling does not stack on the
            // tier-based hp set just after.
            c.SetLevel(1);
            c.SetMaxHealth(hp);
            c.SetHealth(hp);
            // Armour is read back from the ZDO gear string, the same source the Humanoid Awake
            // patch uses when a bot loads later.
            GiveArmor(c as Humanoid, z.GetString(ZdoGear, ""));

            Plugin.Log.LogInfo("[Faccoes] bot " + nome + " (" + Factions.Name(faction) + ") base " + prefab.name + " em " + pos + ", vida " + hp.ToString("0") + ", tier " + tier + ".");
            return c;
        }

        internal static bool IsRangedWeapon(GameObject prefab)
        {
            ItemDrop d = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (d == null)
            {
                return false;
            }
            ItemDrop.ItemData.SharedData s = d.m_itemData.m_shared;
            // Bows and left-hand two-handed items (crossbows) count as ranged even when their
            // attack is not a projectile type.
            if (s.m_itemType == ItemDrop.ItemData.ItemType.Bow || s.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft)
            {
                return true;
            }
            return s.m_attack != null && s.m_attack.m_attackType == Attack.AttackType.Projectile;
        }

        internal static bool IsMagicStaff(GameObject prefab)
        {
            ItemDrop d = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (d == null)
            {
                return false;
            }
            Skills.SkillType sk = d.m_itemData.m_shared.m_skillType;
            return sk == Skills.SkillType.ElementalMagic || sk == Skills.SkillType.BloodMagic;
        }

        internal static bool IsWeaponPrefab(GameObject prefab)
        {
            ItemDrop d = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            return d != null && d.m_itemData.IsWeapon();
        }

        // Algumas criaturas-base ja vem armadas.
        private static bool BaseHasWeapon(GameObject creature, bool ranged)
        {
            Humanoid h = creature != null ? creature.GetComponent<Humanoid>() : null;
            if (h == null)
            {
                return false;
            }
            foreach (GameObject p in h.m_defaultItems ?? Array.Empty<GameObject>())
            {
                if (IsWeaponPrefab(p) && IsRangedWeapon(p) == ranged)
                {
                    return true;
                }
            }
            foreach (GameObject p in h.m_randomWeapon ?? Array.Empty<GameObject>())
            {
                if (IsWeaponPrefab(p) && IsRangedWeapon(p) == ranged)
                {
                    return true;
                }
            }
            foreach (Humanoid.ItemSet set in h.m_randomSets ?? Array.Empty<Humanoid.ItemSet>())
            {
                foreach (GameObject p in set.m_items)
                {
                    if (IsWeaponPrefab(p) && IsRangedWeapon(p) == ranged)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private static string GearFor(int tier, GameObject creature)
        {
            DungeonTier dt = DungeonBosses.ForBiomeTier(tier);
            List<string> list = new List<string>();
            bool baseHasRanged = BaseHasWeapon(creature, true);
            bool baseHasMelee = BaseHasWeapon(creature, false);
            // A creature that carries both kinds of weapon goes ranged with BotRangedChance
            // probability; one with only ranged weapons always goes ranged; one with no ranged
            // weapon never does.
            bool ranged = baseHasRanged && (!baseHasMelee || UnityEngine.Random.value < ModConfig.BotRangedChance.Value);
            if (ranged)
            {
                List<string> rc = new List<string>();
                if (dt != null && dt.EquipsItems)
                {
                    foreach (string w in dt.WeaponChoices)
                    {
                        if (IsRangedWeapon(ObjectDB.instance?.GetItemPrefab(w)))
                        {
                            rc.Add(w);
                        }
                    }
                }
                // With no ranged choice from the dungeon tier, the per-tier bow list is used,
                // clamped so tiers beyond its length reuse the last bow.
                list.Add(rc.Count > 0 ? rc[UnityEngine.Random.Range(0, rc.Count)] : RangedByTier[Mathf.Clamp(tier - 1, 0, RangedByTier.Length - 1)]);
            }
            else
            {
                List<string> melee = new List<string>();
                if (dt != null && dt.EquipsItems)
                {
                    foreach (string w in dt.WeaponChoices)
                    {
                        // Ranged dungeon weapons are dropped from the melee pick, because the
                        // creature's own weapon set would not match.
                        if (IsRangedWeapon(ObjectDB.instance?.GetItemPrefab(w)))
                        {
                            continue;
                        }
                        melee.Add(w);
                    }
                }
                if (melee.Count > 0)
                {
                    list.Add(melee[UnityEngine.Random.Range(0, melee.Count)]);
                }
                else
                {
                    list.Add(tier >= 6 ? "THSwordSlayer" : (tier >= 4 ? "SwordBlackmetal" : (tier >= 2 ? "SwordIron" : "SwordBronze")));
                }
                if (dt != null && !string.IsNullOrEmpty(dt.Shield))
                {
                    ItemDrop wd = ObjectDB.instance?.GetItemPrefab(list[0])?.GetComponent<ItemDrop>();
                    // A shield is added only next to a one-handed weapon; two-handed, bow and
                    // staff picks get none.
                    if (wd != null && wd.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon)
                    {
                        list.Add(dt.Shield);
                    }
                }
            }
            // Armadura sempre aplicada, pelo tier de masmorra correspondente.
            list.AddRange(DungeonLoot.ArmorByTier[Mathf.Clamp(DungeonBosses.IdForBiomeTier(tier) - 1, 0, DungeonLoot.ArmorByTier.Length - 1)]);
            return string.Join("|", list);
        }

        // Entrega so' as pecas de armadura, adiado, igual ao boss de masmorra.
        private static void GiveArmor(Humanoid h, string gear)
        {
            if (h == null || string.IsNullOrEmpty(gear))
            {
                return;
            }
            List<string> apenas = new List<string>();
            foreach (string raw in gear.Split('|'))
            {
                ItemDrop id = ObjectDB.instance?.GetItemPrefab(raw.Trim())?.GetComponent<ItemDrop>();
                if (id == null)
                {
                    continue;
                }
                ItemDrop.ItemData.ItemType t = id.m_itemData.m_shared.m_itemType;
                // Only chest, legs, helmet and shoulder items are handed over; the weapon is shown
                // through the creature's own filtered default items.
                if (t == ItemDrop.ItemData.ItemType.Chest || t == ItemDrop.ItemData.ItemType.Legs || t == ItemDrop.ItemData.ItemType.Helmet || t == ItemDrop.ItemData.ItemType.Shoulder)
                {
                    apenas.Add(raw.Trim());
                }
            }
            if (apenas.Count > 0)
            {
                ValheimMMO.Dungeons.DungeonBosses.GiveItemsDeferred(h, string.Join("|", apenas));
            }
        }

        internal static void Setup(Character c)
        {
            if (c == null || c.m_nview == null || !c.m_nview.IsValid())
            {
                return;
            }
            ZDO z = c.m_nview.GetZDO();
            c.m_faction = Character.Faction.Players;
            c.m_boss = false;
            c.m_name = z.GetString(ZdoName, c.m_name);
            // An empty effect list means bots die without the creature's normal death effects.
            c.m_deathEffects = new EffectList();
            CharacterDrop cd = c.GetComponent<CharacterDrop>();
            if (cd != null && cd.m_drops != null)
            {
                // Drops are cleared on every load as well, because Setup also runs from the
                // Character Awake patch and the change is not stored in the ZDO.
                cd.m_drops.Clear();
            }
            MonsterAI ai = c.GetComponent<MonsterAI>();
            if (ai != null)
            {
                // The bot does not attack player buildings by default; only a raid turns this on
                // for its window.
                ai.m_attackPlayerObjects = false;
                // Ranges are only raised, never lowered, so creatures that already move or see
                // further keep their values.
                ai.m_randomMoveRange = Mathf.Max(ai.m_randomMoveRange, 25f);
                ai.m_alertRange = Mathf.Max(ai.m_alertRange, 20f);
                ai.m_viewRange = Mathf.Max(ai.m_viewRange, 35f);
                ai.m_aggravatable = false;
                ai.m_despawnInDay = false;
                ai.m_spawnMessage = "";
                ai.m_deathMessage = "";
                ai.m_alertedMessage = "";
                ai.SetHuntPlayer(false);
            }
            if (c.GetComponent<BotBrain>() == null)
            {
                c.gameObject.AddComponent<BotBrain>();
            }
            if (c.GetComponent<BotPuppet>() == null)
            {
                c.gameObject.AddComponent<BotPuppet>().Init(c);
            }
        }
    }

    /// <summary>Rotina do bot: patrulha em volta do acampamento, volta pra ele a noite e de tempos em tempos ataca um rival.</summary>
    internal sealed class BotBrain : MonoBehaviour
    {
        /// <summary>
        /// A random start staggers the 20-second ticks so that many bots do not all think on the
        /// same frame.
        /// </summary>
        private float _t;
        private Character _c;
        private MonsterAI _ai;
        private float _raidT;
        private float _patrolT = 999f;
        private bool _patrolSet;
        private Vector3 _lastPos;
        private bool _home;
        private float _raidUntil;

        private void Awake()
        {
            _t = UnityEngine.Random.Range(0f, 10f);
            _c = GetComponent<Character>();
            _ai = GetComponent<MonsterAI>();
        }

        private void Update()
        {
            // Only the owning client runs the routine, so patrol and raid choices are made in one
            // place.
            if (_c == null || _c.m_nview == null || !_c.m_nview.IsValid() || !_c.m_nview.IsOwner())
            {
                return;
            }
            if (_ai == null)
            {
                _ai = GetComponent<MonsterAI>();
                if (_ai == null)
                {
                    return;
                }
            }
            _t += Time.deltaTime;
            _raidT += Time.deltaTime;

            // Patrulha e ataque so' rodam a cada 20 s.
            if (_t < 20f)
            {
                return;
            }
            _t = 0f;

            // Sinal de movimento/alerta/alvo, separado do estado pra nao ser confundido com "morto".
            if (ValheimMMO.Config.ModConfig.BotDebugLog.Value)
            {
                float moved = Vector3.Distance(transform.position, _lastPos);
                _lastPos = transform.position;
                Character tgt = _ai.m_targetCreature;
                Plugin.Log.LogInfo("[Faccoes] bot " + _c.m_name + ": andou " + moved.ToString("0.0") + " m em 20 s, alerta " + _ai.IsAlerted() + ", alvo " + (tgt != null ? tgt.m_name : "-") + ", vida " + _c.GetHealth().ToString("0") + "/" + _c.GetMaxHealth().ToString("0") + ", emAtaque " + _c.InAttack());
            }

            // Acampamento: o ponto de patrulha do bot; sem acampamento registrado a IA
            // volta ao proprio ponto de patrulha padrao.
            Vector3 camp = _c.m_nview.GetZDO().GetVec3(FactionBots.ZdoBotCamp, Vector3.zero);
            // A camp at exactly the world origin reads as "no camp", since Vector3.zero is the
            // default for a missing key.
            bool temand = camp != Vector3.zero;
            int fac = FactionBots.FactionOf(_c);

            // Atacando base/jogador: deixa a IA do jogo conduzir ate acabar a janela.
            if (_raidUntil > 0f)
            {
                if (Time.time < _raidUntil)
                {
                    return; // janela ativa: nao mexe na patrulha nem faz nada
                }
                _raidUntil = 0f; // janela acabou: volta pra rotina normal de base
                _ai.m_attackPlayerObjects = false;
                _ai.SetHuntPlayer(false);
                // Setting the patrol timer this high makes the check below pick a new point on
                // this same tick.
                _patrolT = 999f; // forca um re-pick de patrulha neste mesmo tick (sem esperar 120 s)
            }

            // A noite, se tem base registrada, volta pra ela.
            if (temand && EnvMan.IsNight())
            {
                if (!_home)
                {
                    _ai.SetPatrolPoint(camp);
                    // The home point is set once per night; _home resets as soon as it is day so
                    // patrol resumes.
                    _home = true;
                }
                return;
            }
            _home = false;

            // Counts in steps of 20 s because this code runs only once per tick; 120 s means a new
            // point every sixth tick.
            _patrolT += 20f;
            if (_patrolT >= 120f)
            {
                _patrolT = 0f;
                if (temand)
                {
                    // The patrol radius is never less than 20 m, whatever the setting.
                    float rad = Mathf.Max(20f, ModConfig.CampPatrolRadius.Value);
                    // Example: with a radius of 50 the point lands 15 to 50 m from the camp in a
                    // random direction.
                    Vector3 d = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward * UnityEngine.Random.Range(rad * 0.3f, rad);
                    Vector3 p = camp + d;
                    if (ValheimMMO.Cities.Ground.Height(p, out float g))
                    {
                        p.y = g;
                    }
                    _ai.SetPatrolPoint(p);
                }
                else
                {
                    _ai.ResetPatrolPoint();
                }
            }

            // A raid is rolled every 300 s, and the chance is clamped to 0..1.
            if (_raidT >= 300f)
            {
                _raidT = 0f;
                if (UnityEngine.Random.value < Mathf.Clamp01(ValheimMMO.Config.ModConfig.BotRaidChance.Value))
                {
                    Vector3? alvo = null;
                    string alvoNome = null;
                    // Only players closer than 400 m can be chosen; the nearest valid one wins.
                    float alvoDist = 400f;
                    foreach (Player p in Player.GetAllPlayers())
                    {
                        if (p == null)
                        {
                            continue;
                        }
                        int f = Factions.Of(p);
                        if (f == fac || (f == 0 && !ValheimMMO.Config.ModConfig.BotsAttackNeutral.Value))
                        {
                            continue;
                        }
                        float d = Vector3.Distance(p.transform.position, transform.position);
                        if (d < alvoDist)
                        {
                            alvoDist = d;
                            alvo = p.transform.position;
                            alvoNome = p.GetPlayerName();
                        }
                    }
                    // Sem jogador inimigo por perto: mira o acampamento do rival, se estiver dentro do alcance de ataque.
                    if (alvo == null && fac > 0 && FactionCamps.NearestFounded(3 - fac, transform.position, true, out Vector3 baseInimiga, out int tierInimigo))
                    {
                        float bd = Vector3.Distance(baseInimiga, transform.position);
                        if (bd <= ValheimMMO.Config.ModConfig.CampRaidRange.Value)
                        {
                            alvo = baseInimiga;
                            alvoNome = "acampamento dos " + Factions.Name(3 - fac) + " (tier " + tierInimigo + ")";
                            alvoDist = bd;
                        }
                    }
                    if (alvo != null)
                    {
                        _ai.SetPatrolPoint(alvo.Value);
                        _ai.SetHuntPlayer(true);
                        _ai.m_attackPlayerObjects = true;
                        // The raid lasts 240 s; until then the game's own AI drives the bot and
                        // the routine above returns early.
                        _raidUntil = Time.time + 240f;
                        Plugin.Log.LogInfo("[Faccoes] bot " + _c.m_name + " marchou contra " + alvoNome + " (" + alvoDist.ToString("0") + " m).");
                    }
                }
            }
        }
    }

    // Re-aplica Setup quando um bot ja existente e' carregado.
    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class Character_Awake_BotPatch
    {
        /// <summary>
        /// Runs on every Character Awake, so bots restored from a saved ZDO get the same setup as
        /// freshly spawned ones.
        /// </summary>
        private static void Postfix(Character __instance)
        {
            if (Factions.Enabled && FactionBots.IsBot(__instance))
            {
                FactionBots.Setup(__instance);
            }
        }
    }

    [HarmonyPatch(typeof(Humanoid), "Awake")]
    internal static class Humanoid_Awake_BotPatch
    {
        private static void Postfix(Humanoid __instance)
        {
            if (!Factions.Enabled || !FactionBots.IsBot(__instance))
            {
                return;
            }
            // The Humanoid patch repeats the armour handover on load, since equipped items are not
            // rebuilt from the gear string on their own.
            string gear = __instance.m_nview.GetZDO().GetString(FactionBots.ZdoGear, "");
            List<string> apenas = new List<string>();
            foreach (string raw in gear.Split('|'))
            {
                ItemDrop id = ObjectDB.instance?.GetItemPrefab(raw.Trim())?.GetComponent<ItemDrop>();
                if (id == null)
                {
                    continue;
                }
                ItemDrop.ItemData.ItemType t = id.m_itemData.m_shared.m_itemType;
                if (t == ItemDrop.ItemData.ItemType.Chest || t == ItemDrop.ItemData.ItemType.Legs || t == ItemDrop.ItemData.ItemType.Helmet || t == ItemDrop.ItemData.ItemType.Shoulder)
                {
                    apenas.Add(raw.Trim());
                }
            }
            if (apenas.Count > 0)
            {
                ValheimMMO.Dungeons.DungeonBosses.GiveItemsDeferred(__instance, string.Join("|", apenas));
            }
        }
    }

    // Filtra as armas da criatura base pelo tipo (longo alcance ou branca) da arma escolhida pro bot.
    [HarmonyPatch(typeof(Humanoid), "GiveDefaultItems")]
    internal static class Humanoid_GiveDefaultItems_BotPatch
    {
        private static bool IsRanged(GameObject prefab)
        {
            return FactionBots.IsRangedWeapon(prefab);
        }

        private static bool IsWeapon(GameObject prefab)
        {
            return FactionBots.IsWeaponPrefab(prefab);
        }

        private static GameObject[] Filter(GameObject[] arr, bool ranged)
        {
            if (arr == null || arr.Length == 0)
            {
                return arr;
            }
            List<GameObject> keep = new List<GameObject>();
            foreach (GameObject p in arr)
            {
                if (!IsWeapon(p) || IsRanged(p) == ranged)
                {
                    keep.Add(p);
                }
            }
            // So filtra se sobrar alguma arma correspondente; senao mantem o array inteiro.
            bool hasSame = false;
            foreach (GameObject p in keep)
            {
                if (IsWeapon(p))
                {
                    hasSame = true;
                    break;
                }
            }
            bool hasWeapon = false;
            foreach (GameObject p in arr)
            {
                if (IsWeapon(p))
                {
                    hasWeapon = true;
                    break;
                }
            }
            // If the original array had weapons but none of the wanted kind, the unfiltered array
            // is returned so the creature is not left unarmed; an array with no weapons at all
            // comes back as the kept list, unchanged in content.
            return hasWeapon && !hasSame ? arr : keep.ToArray();
        }

        private static void Prefix(Humanoid __instance)
        {
            if (!Factions.Enabled || __instance is Player || !FactionBots.IsBot(__instance))
            {
                return;
            }
            string gear = __instance.m_nview.GetZDO().GetString(FactionBots.ZdoGear, "");
            bool ranged = false;
            // The first weapon in the gear string decides whether the creature keeps ranged or
            // melee default weapons.
            foreach (string raw in gear.Split('|'))
            {
                GameObject p = ObjectDB.instance?.GetItemPrefab(raw.Trim());
                if (p != null && IsWeapon(p))
                {
                    ranged = IsRanged(p);
                    break;
                }
            }
            __instance.m_defaultItems = Filter(__instance.m_defaultItems, ranged);
            __instance.m_randomWeapon = Filter(__instance.m_randomWeapon, ranged);
            // Conjuntos aleatorios com arma do outro tipo tambem saem, se sobrar algum conjunto.
            if (__instance.m_randomSets != null && __instance.m_randomSets.Length > 0)
            {
                List<Humanoid.ItemSet> keepSets = new List<Humanoid.ItemSet>();
                foreach (Humanoid.ItemSet set in __instance.m_randomSets)
                {
                    bool consistent = true;
                    foreach (GameObject p in set.m_items)
                    {
                        if (IsWeapon(p) && IsRanged(p) != ranged)
                        {
                            consistent = false;
                            break;
                        }
                    }
                    if (consistent)
                    {
                        keepSets.Add(set);
                    }
                }
                // If no set matches the chosen weapon kind, the sets are left untouched instead of
                // being emptied.
                if (keepSets.Count > 0)
                {
                    __instance.m_randomSets = keepSets.ToArray();
                }
            }
            // Logged once per creature name, not once per bot.
            if (ValheimMMO.Config.ModConfig.BotDebugLog.Value && FactionBots.LogOnce("gear_" + __instance.m_name))
            {
                Plugin.Log.LogInfo("[Faccoes] bot " + __instance.m_name + ": arma exibida " + (ranged ? "de longo alcance" : "branca") + "; opcoes da criatura filtradas (" + (__instance.m_randomWeapon?.Length ?? 0) + " armas, " + (__instance.m_randomSets?.Length ?? 0) + " conjuntos).");
            }
        }
    }

    [HarmonyPatch(typeof(Character), "GetHoverName")]
    internal static class Character_GetHoverName_BotPatch
    {
        private static void Postfix(Character __instance, ref string __result)
        {
            if (!Factions.Enabled || __instance is Player || !FactionBots.IsBot(__instance))
            {
                return;
            }
            ZDO z = __instance.m_nview.GetZDO();
            int fac = FactionBots.FactionOf(__instance);
            int lv = z.GetInt("mmo_level", 0);
            // The level tag is shown only when the stored level is above 0.
            __result = Factions.Tag(fac) + " " + z.GetString(FactionBots.ZdoName, __instance.m_name) + (lv > 0 ? " <color=#F2C766>Lv " + lv + "</color>" : "");
        }
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class Character_OnDeath_BotPatch
    {
        private static void Prefix(Character __instance)
        {
            // Only the owner scores the kill, so a death seen by several clients adds one point
            // rather than one per client.
            if (!Factions.Enabled || __instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner())
            {
                return;
            }
            if (!FactionBots.IsBot(__instance))
            {
                return;
            }
            int killerFaction = FactionBots.AnyFaction(__instance.m_lastHit?.GetAttacker());
            int botFaction = FactionBots.FactionOf(__instance);
            // A kill scores only across two real, different factions; deaths to creatures,
            // neutrals or teammates add nothing.
            if (killerFaction > 0 && botFaction > 0 && killerFaction != botFaction)
            {
                Factions.AddScore(killerFaction, 1);
            }
            Plugin.Log.LogInfo("[Faccoes] bot " + __instance.m_name + " (" + Factions.Name(botFaction) + ") morreu.");
        }
    }

    // Silencia a musica de combate enquanto MuteMusic estiver ligado.
    [HarmonyPatch(typeof(MusicMan), "TriggerMusic")]
    internal static class MusicMan_TriggerMusic_BotPatch
    {
        private static bool Prefix()
        {
            // Returning false skips the game's music trigger entirely while MuteMusic is on.
            return !FactionBots.MuteMusic;
        }
    }

    // Qualquer alvo de faccao conhecida (bot ou jogador): mesma faccao nao se ataca; neutro (0) so' se BotsAttackNeutral.
    [HarmonyPatch(
        typeof(BaseAI),
        "IsEnemy",
        new System.Type[] { typeof(Character), typeof(Character) })]
    internal static class BaseAI_IsEnemy_FactionPatch
    {
        private static bool Prefix(Character a, Character b, ref bool __result)
        {
            if (!Factions.Enabled || a == null || b == null || a == b)
            {
                return true;
            }
            bool aB = FactionBots.IsBot(a);
            bool bB = FactionBots.IsBot(b);
            if (!aB && !bB)
            {
                return true;
            }
            // When only one side is a bot, that bot's faction decides; the rules below are then
            // applied the same way whichever argument it was.
            Character me = aB ? a : b;
            Character other = aB ? b : a;
            int meFac = FactionBots.FactionOf(me);

            if (aB && bB)
            {
                // Two bots are enemies only when their factions differ and the deciding bot has a
                // real faction, so a faction-0 bot never starts a fight with another bot.
                __result = meFac != FactionBots.FactionOf(other) && meFac > 0;
                return false;
            }
            Player op = other as Player;
            if (op != null)
            {
                int f = Factions.Of(op);
                if (f == 0)
                {
                    // A neutral player (faction 0) is attacked only when BotsAttackNeutral is on,
                    // matching the player filter used when picking raid targets.
                    __result = Config.ModConfig.BotsAttackNeutral.Value;
                    return false;
                }
                __result = meFac > 0 && f != meFac;
                return false;
            }

            // O alvo nao e' jogador nem bot: criatura domada e guarda da cidade ficam em paz;
            // o resto e' inimigo se nao for da faccao Players.
            if (other.IsTamed())
            {
                __result = false;
                return false;
            }
            int g;
            if (Cities.CityGuards.IsGuard(other, out g))
            {
                __result = false;

                return false;
            }
            // Bots keep the Players faction (set in Setup), so ordinary creatures still count as
            // hostile while anything else of the Players faction is left alone.
            __result = other.GetFaction() != Character.Faction.Players;
            return false;
        }
    }
}
