/*
 * Gates boss summoning at offering bowls and item-stand altars on the local client, and despawns
 * watched bosses on the server once no player has been near or fighting them for long enough. On
 * the client, Harmony prefixes on the Interact and UseItem methods of bowls and stands first ask
 * Check whether an active quest still needs the boss killed, and refuse with a centre message if
 * not. When allowed, they offer or place items straight from the inventory; _fromBags is raised
 * around those inner UseItem calls so the UseItem prefixes let them through instead of answering
 * with the press-E hint. The RPC_SpawnBoss prefix records the requesting peer per bowl, and the
 * DelayedSpawnBoss postfix copies that summoner and a summon time onto the spawned boss's ZDO.
 * ServerTick polls the ZDOs gathered by the WorldIndex sets, and Despawn uses the stored summoner
 * to choose who gets which chat message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Progression;
using ValheimMMO.Server;
using ValheimMMO.World;
using Object = UnityEngine.Object;

namespace ValheimMMO.Quests
{
    /// <summary>
    /// The class-level HarmonyPatch attribute lets Harmony's attribute scan find the patch methods
    /// below. All state here is static, so it is shared by every bowl and stand in the scene.
    /// </summary>
    [HarmonyPatch]
    public static class BossAltars
    {
        /// <summary>
        /// Read everywhere through ?. with a fallback of 5, so the code still works before Bind has
        /// run.
        /// </summary>
        internal static ConfigEntry<float> AbandonMinutes;
        /// <summary>
        /// Compared on the XZ plane in ServerTick, so a player standing above or below the boss
        /// still counts by horizontal distance alone.
        /// </summary>
        internal static ConfigEntry<float> AbandonRange;

        /// <summary>
        /// Until this runs, the null-conditional reads fall back to 5 minutes and 70 metres.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            // A value of 0 or less stops ServerTick right after its first checks, unless
            // TestAbandonSeconds is positive.
            AbandonMinutes = Core.ServerConfig.Bind(config, "Bosses", "AbandonDespawnMinutes", 5f,
                "A boss summoned at an altar that no player engages (none within AbandonRange, no player damage) for " +
                "this many minutes is despawned by the server (the offering isn't refunded; the summoner's quest stays " +
                "active, so they can summon again). 0 = never");
            AbandonRange = Core.ServerConfig.Bind(config, "Bosses", "AbandonRange", 70f,
                "Metres: a player this close to a summoned boss keeps it (resets its abandon timer)");
        }

        /// <summary>
        /// A positive TestAbandonSeconds wins outright. Otherwise minutes are converted, so 5 gives
        /// 300 seconds. With minutes at 0 this yields 0, but ServerTick only reaches it in that
        /// case when the test override is set.
        /// </summary>
        public static float AbandonSeconds => TestAbandonSeconds > 0f ? TestAbandonSeconds : (AbandonMinutes?.Value ?? 5f) * 60f;

        // Whose offering summoned which boss: the summoner is recorded here and the boss is picked up after the spawn.
        private static readonly Dictionary<OfferingBowl, long> SummonerOf = new Dictionary<OfferingBowl, long>();

        /// <summary>
        /// Runs before the game's RPC_SpawnBoss, so senderId is the peer that asked this bowl to
        /// summon.
        /// </summary>
        [HarmonyPatch(typeof(OfferingBowl), "RPC_SpawnBoss")]
        [HarmonyPrefix]
        private static void OfferingBowl_RPC_SpawnBoss(OfferingBowl __instance, long senderId)
        {
            // Entries are keyed by bowl and nothing else removes them, so the map is simply
            // emptied past 32 to keep it bounded. A summon in flight at that moment loses its
            // summoner.
            // A summon already queued at this bowl keeps its own summoner.
            if (Queued(__instance)) return;
            if (SummonerOf.Count > 32) SummonerOf.Clear();
            // Once no spawn is queued, a later summon at the same bowl replaces the earlier
            // summoner.
            SummonerOf[__instance] = senderId;
        }

        /// <summary>
        /// Typed access to the bowl's private spawn-point field, so it can be read on every call
        /// without going through reflection.
        /// </summary>
        private static readonly AccessTools.FieldRef<OfferingBowl, Vector3> SpawnPoint =
            AccessTools.FieldRefAccess<OfferingBowl, Vector3>("m_bossSpawnPoint");

        /// <summary>
        /// The spawned boss is not passed in, so after DelayedSpawnBoss returns this searches for
        /// it. A candidate must share the bowl's boss prefab name, be owned by this peer, lie
        /// within 30 m of the spawn point and not yet carry a summon stamp; the closest one wins.
        /// Example: unstamped candidates at 4 m and 12 m give the one at 4 m.
        /// </summary>
        [HarmonyPatch(typeof(OfferingBowl), "DelayedSpawnBoss")]
        [HarmonyPostfix]
        private static void OfferingBowl_DelayedSpawnBoss(OfferingBowl __instance)
        {
            if (__instance.m_bossPrefab == null || ZNet.instance == null) return;
            // GetPrefabName below is compared with this plain prefab name, so instance names with
            // clone suffixes still match.
            string prefab = __instance.m_bossPrefab.name;
            Vector3 at = SpawnPoint(__instance);
            Character b = Character.GetAllCharacters()
                .Where(c => c != null && Utils.GetPrefabName(c.gameObject) == prefab && c.IsOwner()
                            && Vector3.Distance(c.transform.position, at) < 30f)
                .Where(c => c.GetComponent<ZNetView>()?.GetZDO()?.GetLong(SummonedAtKey, 0L) == 0L) // not one we've already done
                .OrderBy(c => Vector3.Distance(c.transform.position, at))
                .FirstOrDefault();
            ZDO z = b != null ? b.GetComponent<ZNetView>()?.GetZDO() : null;
            // With no candidate, or one without a ZDO, nothing is stamped and the summoner
            // recorded for the bowl stays in SummonerOf.
            if (z == null) return;
            // Stored as network-time ticks. Any nonzero value marks the boss as handled for the
            // filter above.
            z.Set(SummonedAtKey, ZNet.instance.GetTime().Ticks);
            long sid;
            // When no summoner was recorded for this bowl, SummonerKey stays unset and Despawn
            // reads it back as 0.
            if (SummonerOf.TryGetValue(__instance, out sid)) z.Set(SummonerKey, sid);
        }

        // ----- Abandoning a summoned zone boss --------------------------
        // A boss summoned at an altar is abandoned if no player is within AbandonRange and none has dealt it
        // damage for AbandonSeconds; the server despawns it (no offering refund), tells the summoner in chat,
        // and the quest stays active (so summoning again is the recovery). Server-only.
        public const string SummonerKey = "ValheimMMO.AltarSummoner";
        /// <summary>
        /// Written only by the DelayedSpawnBoss postfix; ServerTick itself does not read it.
        /// </summary>
        public const string SummonedAtKey = "ValheimMMO.AltarSummoned";
        /// <summary>
        /// ZDO ids under watch. They are added by the Added events of the WorldIndex sets and
        /// removed in ServerTick when the ZDO is gone, belongs to another system, or is despawned.
        /// </summary>
        private static readonly HashSet<ZDOID> Tracked = new HashSet<ZDOID>();
        /// <summary>
        /// Time.time of the last check that found the boss engaged. A missing entry means the boss
        /// has not been seen yet, and its timer starts at the next check.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> LastEngaged = new Dictionary<ZDOID, float>();
        /// <summary>
        /// Scratch list reused every check, so the loop can change Tracked while it iterates.
        /// </summary>
        private static readonly List<ZDOID> _trackedNow = new List<ZDOID>();
        /// <summary>
        /// Scratch list returned by PlayerPositions and refilled on each call.
        /// </summary>
        private static readonly List<Vector3> _playerPositions = new List<Vector3>();
        /// <summary>
        /// Recent despawn lines, exposed through DescribeWatch and trimmed in Despawn.
        /// </summary>
        public static readonly List<string> Despawned = new List<string>();
        /// <summary>
        /// When positive, replaces the configured time in AbandonSeconds and also keeps ServerTick
        /// running when AbandonMinutes is 0.
        /// </summary>
        public static float TestAbandonSeconds;
        /// <summary>
        /// Cached only once it is resolved with a live ZNetScene.
        /// </summary>
        private static string[] _bossPrefabs;
        /// <summary>
        /// Stays null until Watch runs, and ServerTick calls Watch only while it is null.
        /// </summary>
        private static List<ZdoSet> _sets;
        /// <summary>
        /// Each pair is a location-name prefix followed by a boss prefab name. AltarBossPrefabs
        /// uses the second entries, and BossOf matches the first entries against a bowl's parent
        /// location.
        /// </summary>
        private static readonly string[][] LocationBoss = new[]
        {
            new[] { "Eikthyrnir", "Eikthyr" }, new[] { "GDKing", "gd_king" }, new[] { "Bonemass", "Bonemass" },
            new[] { "Dragonqueen", "Dragon" }, new[] { "GoblinKing", "GoblinKing" }, new[] { "FaderLocation", "Fader" },
            new[] { "DN_Bossroom", "FrozenKing" },
        };

        /// <summary>
        /// Registers one WorldIndex set per boss prefab, keyed by the prefab's stable hash, and
        /// sends every ZDO a set reports as added into Tracked. Keeping the sets in _sets holds
        /// references to them and also marks Watch as done for ServerTick.
        /// </summary>
        private static void Watch(string[] prefabs)
        {
            _sets = new List<ZdoSet>();
            foreach (string prefab in prefabs)
            {
                // GetStableHashCode is the hash Valheim uses for a ZDO's prefab, so the set
                // matches ZDOs of exactly this prefab.
                ZdoSet set = WorldIndex.Track("altarBoss:" + prefab, StringExtensionMethods.GetStableHashCode(prefab));
                // Tracked is a HashSet, so a ZDO reported twice is stored once.
                set.Added += z => Tracked.Add(z.m_uid);
                _sets.Add(set);
            }
        }

        // The zone-boss prefabs an altar can summon.
        public static string[] AltarBossPrefabs()
        {
            // Without a ZNetScene this returns an empty array and caches nothing, so a later call
            // can still resolve the list.
            if (_bossPrefabs != null || ZNetScene.instance == null) return _bossPrefabs ?? new string[0];
            // Distinct removes repeated boss names. A prefab missing from the scene gives a null
            // Character, which IsZoneBoss rejects, so it drops out of the list.
            _bossPrefabs = LocationBoss.Select(lb => lb[1]).Distinct()
                .Where(n => IsZoneBoss(ZNetScene.instance.GetPrefab(n)?.GetComponent<Character>())).ToArray();
            return _bossPrefabs;
        }

        // Bosses managed by their own systems (raids, world events, runs); don't despawn them here.
        private static bool OwnSystem(ZDO z)
            => !string.IsNullOrEmpty(z.GetString("ValheimMMO.RaidMob", ""))
               || !string.IsNullOrEmpty(z.GetString("ValheimMMO.WorldEvent", ""))
               || z.GetInt("ValheimMMO.D5.Run", 0) != 0;

        private static float _nextCheck;

        /// <summary>
        /// Meant to be called often; the real work runs at most every 2 seconds. For each watched
        /// ZDO a check either drops it, skips it while dead, refreshes its engaged time, or
        /// despawns it once the time since last engagement reaches AbandonSeconds.
        /// </summary>
        public static void ServerTick()
        {
            // Only the server with a live network, ZDO manager and scene does anything.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null || ZNetScene.instance == null)
                return;
            // Both the configured minutes and the test override at 0 or below turn the feature
            // off.
            if ((AbandonMinutes?.Value ?? 5f) <= 0f && TestAbandonSeconds <= 0f) return;
            string[] prefabs = AltarBossPrefabs();
            // With no known boss prefabs, Watch is never called, so nothing is tracked.
            if (prefabs.Length == 0) return;
            float now = Time.time;
            // Watch runs before the throttle, so the sets start collecting on the very first tick.
            if (_sets == null) Watch(prefabs);
            if (now < _nextCheck) return;
            _nextCheck = now + 2f;

            float abandonSeconds = AbandonSeconds;
            float range = AbandonRange?.Value ?? 70f;
            // Gathered once per check and shared by every tracked boss below.
            List<Vector3> players = PlayerPositions();
            // Snapshot before mutating: despawning changes the tracked set.
            _trackedNow.Clear();
            _trackedNow.AddRange(Tracked);
            for (int i = 0; i < _trackedNow.Count; i++)
            {
                ZDOID uid = _trackedNow[i];
                ZDO z = ZDOMan.instance.GetZDO(uid);
                // A missing or invalid ZDO, or a boss run by raids, world events or runs, is
                // dropped from both Tracked and LastEngaged.
                if (z == null || !z.IsValid() || OwnSystem(z)) { Tracked.Remove(uid); LastEngaged.Remove(uid); continue; }
                // A ZDO can exist without a loaded instance. In that case go and c stay null, and
                // only the ZDO's data and position are used.
                ZNetView zv = ZNetScene.instance.FindInstance(z);
                GameObject go = zv != null ? zv.gameObject : null;
                Character c = go != null ? go.GetComponent<Character>() : null;
                // Its LastEngaged time is neither refreshed nor checked while it is dead.
                if (c != null && c.IsDead()) continue; // downed, not abandoned
                Vector3 pos = z.GetPosition();
                bool engaged = false;
                // The loop stops at the first player within range.
                for (int p = 0; p < players.Count && !engaged; p++)
                    engaged = Utils.DistanceXZ(players[p], pos) <= range;
                // Damage data is only available when the boss is loaded as a Character.
                var entry = c != null ? DamageLedger.Get(c) : null;
                // A player hit less than 15 seconds ago counts as engagement even when no player
                // is within range.
                bool hitLately = entry != null && now - entry.LastPlayerHit < 15f;
                // Example with 300 seconds and checks every 2 seconds: a boss last engaged at
                // t=1000 is left alone until the first check at or after t=1300, and is then
                // despawned. A boss seen for the first time only starts its timer here.
                if (engaged || hitLately || !LastEngaged.ContainsKey(uid))
                    LastEngaged[uid] = now;
                else if (now - LastEngaged[uid] >= abandonSeconds)
                {
                    Despawn(z, go);
                    // Bookkeeping is removed right after despawning, so the next check does not
                    // look up the destroyed ZDO.
                    Tracked.Remove(uid); LastEngaged.Remove(uid);
                }
            }
        }

        // Players that could be engaging: remote peers' positions plus our own.
        private static List<Vector3> PlayerPositions()
        {
            // Each peer's position is its character ZDO's position when it has one, otherwise its
            // reference position; the host's own player is added when present. The shared scratch
            // list is returned, so a caller must not keep it across calls.
            List<Vector3> players = _playerPositions;
            players.Clear();
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                ZDO pz = !peer.m_characterID.IsNone() ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
                players.Add(pz != null ? pz.GetPosition() : peer.m_refPos);
            }
            // Adds the host's own player; on a dedicated server m_localPlayer is null and nothing
            // is added.
            if (Player.m_localPlayer != null) players.Add(Player.m_localPlayer.transform.position);
            return players;
        }

        /// <summary>
        /// Chooses a title, sends chat lines to the summoner and to nearby peers, destroys the
        /// boss, then records and logs the despawn.
        /// </summary>
        private static void Despawn(ZDO z, GameObject go)
        {
            Vector3 pos = z.GetPosition();
            GameObject prefab = ZNetScene.instance.GetPrefab(z.GetPrefab());
            Character pc = prefab != null ? prefab.GetComponent<Character>() : null;
            // The fallback is used when the ZDO's prefab cannot be resolved to a Character.
            string title = pc != null ? Title(pc) : "The boss";
            string advice = title + " was left alone too long and is gone. Your quest is still active: make the offering again to summon it.";
            string neighbour = title + " was left alone too long and is gone.";
            // This is 0 when the boss was never stamped with a summoner.
            long summoner = z.GetLong(SummonerKey, 0L);
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                ZDO pz = !peer.m_characterID.IsNone() ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
                Vector3 ppos = pz != null ? pz.GetPosition() : peer.m_refPos;
                // The summoner gets the quest advice wherever they are; any other peer gets the
                // short notice only within 150 m horizontally.
                if (peer.m_uid == summoner) DamageLedger.Tell(peer.m_uid, advice);
                else if (Utils.DistanceXZ(ppos, pos) <= 150f) DamageLedger.Tell(peer.m_uid, neighbour);
            }
            // Destroy through the view so the instance really goes away; if it isn't instantiated, via the ZDO.
            if (go != null)
            {
                ZNetView v = go.GetComponent<ZNetView>();
                // Ownership is claimed first, so this peer owns the view when ZNetScene destroys
                // it.
                if (v != null && v.IsValid()) { v.ClaimOwnership(); ZNetScene.instance.Destroy(go); }
                else { z.SetOwner(ZDOMan.GetSessionID()); ZDOMan.instance.DestroyZDO(z); }
            }
            else { z.SetOwner(ZDOMan.GetSessionID()); ZDOMan.instance.DestroyZDO(z); }
            // The line records UTC time of day, the title, rounded X and Z, and the summoner id.
            string entry = $"{DateTime.UtcNow:HH:mm:ss} {title} at {pos.x:0},{pos.z:0} (summoner {summoner})";
            // Trimming only past 20 entries leaves at most 21 lines after the Add.
            if (Despawned.Count > 20) Despawned.RemoveAt(0);
            Despawned.Add(entry);
            // Reports the AbandonSeconds value in force when the despawn happened.
            Plugin.Log.LogInfo($"Boss altars: abandoned {entry} despawned after {AbandonSeconds:0} s without a player near or fighting");
        }

        /// <summary>
        /// A snapshot for tools. Tracked ids whose ZDO no longer resolves are left out, and
        /// secondsSinceEngaged is -1 for a boss whose timer has not started.
        /// </summary>
        public static object DescribeWatch()
        {
            float now = Time.time;
            return new
            {
                abandonSeconds = AbandonSeconds,
                abandonSecondsTest = TestAbandonSeconds,
                rangeMetres = AbandonRange?.Value ?? 70f,
                prefabs = AltarBossPrefabs(),
                tracked = Tracked.Select(id => ZDOMan.instance?.GetZDO(id)).Where(z => z != null).Select(z => new
                {
                    uid = z.m_uid.ToString(),
                    prefab = ZNetScene.instance.GetPrefab(z.GetPrefab())?.name,
                    position = new[] { Math.Round(z.GetPosition().x, 1), Math.Round(z.GetPosition().z, 1) },
                    secondsSinceEngaged = LastEngaged.TryGetValue(z.m_uid, out float e) ? Math.Round(now - e, 1) : -1,
                    summoner = z.GetLong(SummonerKey, 0L),
                    ownSystem = OwnSystem(z),
                }).ToArray(),
                recentlyDespawned = Despawned.ToArray(),
            };
        }

        // ----- What a bowl is and what stands behind it ---------------------
        // Which boss a bowl summons: its own prefab if that is a zone boss, otherwise the boss of the
        // location the bowl sits in.
        public static Character BossOf(OfferingBowl bowl)
        {
            // The bowl's own prefab is tried first. Only when that prefab is a Character but not a
            // zone boss does the search fall back to the enclosing Location. A bowl whose prefab
            // is not a Character yields null.
            if (bowl == null) return null;
            Character own = bowl.m_bossPrefab != null ? bowl.m_bossPrefab.GetComponent<Character>() : null;
            if (IsZoneBoss(own)) return own;
            if (own == null) return null;
            Location loc = bowl.GetComponentInParent<Location>();
            // Without a parent Location the name is empty; no prefix in LocationBoss matches it,
            // so the result is null.
            string locName = loc != null ? Utils.GetPrefabName(loc.gameObject) : "";
            // The first pair whose prefix matches, ignoring case, and whose boss prefab is a zone
            // boss wins; a match whose prefab is not a zone boss lets the search continue.
            foreach (string[] lb in LocationBoss)
                if (locName.StartsWith(lb[0], StringComparison.OrdinalIgnoreCase))
                {
                    GameObject p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(lb[1]) : null;
                    Character boss = p != null ? p.GetComponent<Character>() : null;
                    if (IsZoneBoss(boss)) return boss;
                }
            return null;
        }

        /// <summary>
        /// A Character counts as a zone boss when its progression key is one ProgressionKeys treats
        /// as a boss key.
        /// </summary>
        public static bool IsZoneBoss(Character c) => c != null && ProgressionKeys.IsBossKey(ProgressionKeys.KeyOf(c));

        // A boss's display name: its progression title, else its localized token.
        public static string Title(Character boss)
        {
            string noun = ProgressionGates.BossTitle(ProgressionKeys.KeyOf(boss));
            // The localized name token is used when the progression title is empty or starts with
            // "defeated_".
            return string.IsNullOrEmpty(noun) || noun.StartsWith("defeated_", StringComparison.Ordinal) ? Localize(boss.m_name) : noun;
        }

        // Whether a quest target names this boss: by prefab or token, several separated by |.
        public static bool Targets(string target, Character boss)
        {
            if (string.IsNullOrEmpty(target) || boss == null) return false;
            string prefab = Utils.GetPrefabName(boss.gameObject);
            string token = boss.m_name ?? "";
            // Each alternative matches when it equals the prefab or the name token, ignoring case.
            // It also matches when it is that prefab or token followed by "_" and more text.
            // Example: target "Troll|Bonemass_hard" matches a boss whose prefab is Bonemass
            // through the second alternative.
            foreach (string t in target.Split('|'))
            {
                if (string.Equals(t, prefab, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(t, token, StringComparison.OrdinalIgnoreCase)) return true;
                // variant suffixes
                if (t.StartsWith(prefab + "_", StringComparison.OrdinalIgnoreCase)
                    || (token.Length > 0 && t.StartsWith(token + "_", StringComparison.OrdinalIgnoreCase))) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the first objective that targets this boss, either a "kill" objective matched
        /// through Targets or a "boss" objective whose target equals the boss's progression key.
        /// index is -1 when there is none, including for a null quest or null objectives.
        /// </summary>
        private static bool KillsBoss(QuestDef q, Character boss, out int index)
        {
            index = -1;
            if (q?.objectives == null) return false;
            for (int i = 0; i < q.objectives.Count; i++)
            {
                ObjectiveDef o = q.objectives[i];
                if (o.type == "kill" && Targets(o.target, boss)) { index = i; return true; }
                if (o.type == "boss" && string.Equals(o.target, ProgressionKeys.KeyOf(boss), StringComparison.OrdinalIgnoreCase))
                { index = i; return true; }
            }
            return false;
        }

        // Every quest that has this boss killed, the player's class first.
        public static List<QuestDef> QuestsFor(Character boss, Player p = null) =>
            QuestManager.Db.quests
                .Where(q => KillsBoss(q, boss, out _))
                .OrderBy(q => p != null && QuestManager.ForClass(p, q) ? 0 : 1).ToList();

        /// <summary>
        /// Allowed lets the summon go ahead; the other three values name why it is refused.
        /// </summary>
        public enum Gate { Allowed, NoQuest, QuestDone, KillDone }

        // Whether this player may summon this boss: only while an active quest still needs it killed.
        // Otherwise the gate says why, with the quest concerned.
        public static Gate Check(Player p, Character boss, out QuestDef quest)
        {
            // A missing player or boss is not gated at all.
            quest = null;
            if (p == null || boss == null) return Gate.Allowed;
            QuestState state = QuestState.Get(p);
            // ToList copies the active quest ids first, so the loop does not run over the live key
            // collection.
            foreach (string qid in state.Active.Keys.ToList())
            {
                QuestDef q = QuestManager.Get(qid);
                if (!KillsBoss(q, boss, out int ki)) continue;
                // The first active quest still short of its kill count allows the summon and is
                // reported. Example: count 1 with progress 0 is Allowed; progress 1 moves on to
                // the next quest.
                if (QuestManager.Progress(p, q, ki) < q.objectives[ki].count) { quest = q; return Gate.Allowed; }
                // Among active quests that already have their kill, the first one found is kept
                // for the KillDone message.
                quest = quest ?? q; // killed it, hand-in not handed in
            }
            // Reached only when every active quest that needs this boss has its kill, so a hand-in
            // is what remains.
            if (quest != null) return Gate.KillDone;
            var side = QuestsFor(boss, p);
            // A quest not yet done is preferred, so the refusal can point to a quest giver.
            // Example: a done quest listed before an undone one picks the undone one, giving
            // NoQuest with that quest.
            quest = side.FirstOrDefault(q => !state.Done.Contains(q.id)) ?? side.FirstOrDefault();
            // QuestDone results only when no quest for this boss is left undone, because only then
            // does the fallback pick a done quest.
            if (quest != null && state.Done.Contains(quest.id)) return Gate.QuestDone;
            return Gate.NoQuest;
        }

        /// <summary>
        /// Check always supplies a quest with KillDone and QuestDone, which is why those branches
        /// read quest.title without a null check.
        /// </summary>
        public static string RefusalText(Gate gate, Character boss, QuestDef quest)
        {
            string kill = Title(boss);
            switch (gate)
            {
                case Gate.Allowed: return "";
                case Gate.KillDone:
                    return "You have already slain " + kill + " for \"" + quest.title + "\". Hand it in to " + QuestManager.NpcName(QuestManager.HandInNpc(quest)) + ".";
                case Gate.QuestDone:
                    return "You have no quest to summon " + kill + ": \"" + quest.title + "\" is done. A group member who has the quest can summon it.";
                default:
                    // The default branch covers NoQuest. It names a quest giver, their camp and
                    // the minimum level when a quest was found.
                    return quest == null
                        ? "You have no quest to summon " + kill + "."
                        : $"You have no quest to summon {kill}. {QuestManager.NpcName(quest.npc)} at the {CampName(quest)} gives \"{quest.title}\" (level {quest.minLevel}).";
            }
        }

        // The cursor hover text for a gated bowl/stand.
        public static string RefusalHover(Gate gate, Character boss, QuestDef quest)
        {
            // Callers only pass gates other than Allowed; for NoQuest the hover names the quest
            // and its giver when one exists.
            string kill = Title(boss);
            switch (gate)
            {
                case Gate.QuestDone: return "You have no quest to summon " + kill;
                case Gate.KillDone: return "You have slain " + kill + ": hand in \"" + quest.title + "\"";
                default:
                    return quest != null
                        ? "You have no quest to summon " + kill + ": \"" + quest.title + "\" from " + QuestManager.NpcName(quest.npc)
                        : "You have no quest to summon " + kill;
            }
        }

        /// <summary>
        /// The camp id comes from the quest's NPC, defaulting to "starter". A failed Camps lookup
        /// is swallowed and falls through to the generated name. Example: camp "swamp" with no Camp
        /// found gives "swamp camp".
        /// </summary>
        private static string CampName(QuestDef q)
        {
            string camp = QuestManager.Npc(q.npc)?.camp ?? "starter";
            Camps.Camp c = null; try { c = Camps.Get(camp); } catch (Exception) { }
            return c?.Name ?? (camp == "starter" ? "Meadows Camp" : camp + " camp");
        }

        // Resolve a token the way the game's own texts do.
        private static string Localize(string token) => Localization.instance != null && !string.IsNullOrEmpty(token)
            ? Localization.instance.Localize(token) : token ?? "";

        // The offering item's display name.
        public static string OfferingName(OfferingBowl bowl)
            => bowl.m_bossItem != null ? Localize(bowl.m_bossItem.m_itemData.m_shared.m_name) : "";

        /// <summary>
        /// Counts every stack with the offering's shared name, whatever its world level. It is 0
        /// for a null user or a bowl without an offering item, but the bowl itself must not be
        /// null.
        /// </summary>
        public static int Carried(Humanoid user, OfferingBowl bowl)
            => user != null && bowl.m_bossItem != null
                ? user.GetInventory().CountItems(bowl.m_bossItem.m_itemData.m_shared.m_name) : 0;

        // A stack of this item in the bags, preferring one of the current world level.
        private static ItemDrop.ItemData InBags(Humanoid user, string shared)
        {
            // Returns null when nothing matches.
            if (user == null || string.IsNullOrEmpty(shared)) return null;
            var stacks = user.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == shared).ToList();
            // The first stack at or above the current world level is preferred; otherwise any
            // stack with the name is taken.
            return stacks.FirstOrDefault(i => i.m_worldLevel >= Game.m_worldLevel) ?? stacks.FirstOrDefault();
        }

        /// <summary>
        /// Looked up by name through reflection. If the method cannot be found this stays null, and
        /// Queued then reports false.
        /// </summary>
        private static readonly MethodInfo SpawnQueued =
            AccessTools.Method(typeof(OfferingBowl), "IsBossSpawnQueued");

        private static readonly MethodInfo FindStands =
            AccessTools.Method(typeof(OfferingBowl), "FindItemStands");

        /// <summary>
        /// Maps each bowl to the time its stands were found and the list found.
        /// </summary>
        private static readonly Dictionary<OfferingBowl, KeyValuePair<float, List<ItemStand>>> StandCache =
            new Dictionary<OfferingBowl, KeyValuePair<float, List<ItemStand>>>();

        private static bool Queued(OfferingBowl bowl) =>
            SpawnQueued != null && (bool)SpawnQueued.Invoke(bowl, null);

        // The item stands of an altar bowl, cached for a second.
        public static List<ItemStand> StandsOf(OfferingBowl bowl)
        {
            // Bowls that do not use item stands, or a missing FindItemStands, give a new empty
            // list.
            if (bowl == null || !bowl.m_useItemStands || FindStands == null) return new List<ItemStand>();
            // A cached list is reused for under a second, and only while every stand in it still
            // exists; a destroyed stand compares equal to null in Unity. The cached list itself is
            // returned, so callers share it.
            if (StandCache.TryGetValue(bowl, out var hit) && Time.time - hit.Key < 1f
                && hit.Value.All(s => s != null)) return hit.Value;
            // Past 16 bowls the whole cache is emptied, which keeps it small.
            if (StandCache.Count > 16) StandCache.Clear();
            List<ItemStand> stands = (List<ItemStand>)FindStands.Invoke(bowl, null) ?? new List<ItemStand>();
            StandCache[bowl] = new KeyValuePair<float, List<ItemStand>>(Time.time, stands);
            return stands;
        }

        // The altar bowl a stand belongs to: within the bowl's stand range and named with its prefix.
        // The list of altar bowls is refreshed every two seconds.
        private static List<OfferingBowl> _standAltars = new List<OfferingBowl>();
        /// <summary>
        /// Starting at -10 makes the first call rebuild the list, since Time.time minus -10 is
        /// always more than 2.
        /// </summary>
        private static float _standAltarsAt = -10f;
        /// <summary>
        /// The match uses the stand's GameObject name with a case-sensitive prefix test, and the
        /// first bowl in list order wins. The result is null when no altar qualifies.
        /// </summary>
        public static OfferingBowl AltarOf(ItemStand stand)
        {
            if (stand == null) return null;
            if (Time.time - _standAltarsAt > 2f)
            {
                _standAltarsAt = Time.time;
                // Scans every loaded bowl, keeping only stand altars for which BossOf finds a
                // boss.
                _standAltars = Object.FindObjectsOfType<OfferingBowl>().Where(b =>
                    b.m_useItemStands && BossOf(b) != null).ToList();
            }
            string prefabName = stand.gameObject.name;
            foreach (OfferingBowl b in _standAltars)
                if (b != null && Vector3.Distance(b.transform.position, stand.transform.position) <= b.m_itemstandMaxRange
                    && prefabName.StartsWith(b.m_itemStandPrefix, StringComparison.Ordinal)) return b;
            return null;
        }

        // What a stand takes: a supported item the user carries, else its first supported item, else the
        // bowl's offering.
        public static string RequiredFor(ItemStand stand, OfferingBowl bowl, Humanoid user = null)
        {
            // A user of null skips the carried check and falls through to the first supported
            // item. A stand with no supported items takes the bowl's offering, and the result is
            // null when the bowl has none either.
            if (stand.m_supportedItems != null && stand.m_supportedItems.Count > 0)
            {
                foreach (ItemDrop d in stand.m_supportedItems)
                    if (d != null && user != null && user.GetInventory().CountItems(d.m_itemData.m_shared.m_name) > 0)
                        return d.m_itemData.m_shared.m_name;
                var first = stand.m_supportedItems.FirstOrDefault(d => d != null);
                if (first != null) return first.m_itemData.m_shared.m_name;
            }
            return bowl?.m_bossItem != null ? bowl.m_bossItem.m_itemData.m_shared.m_name : null;
        }

        /// <summary>
        /// Counts the empty stands by required item. Example: three empty stands, two needing item
        /// X and one needing item Y, give {X: 2, Y: 1}. Stands with no requirement are left out.
        /// </summary>
        private static Dictionary<string, int> Missing(List<ItemStand> empty, OfferingBowl bowl, Humanoid user)
        {
            var need = new Dictionary<string, int>();
            foreach (ItemStand s in empty)
            {
                string req = RequiredFor(s, bowl, user);
                if (req != null) need[req] = (need.TryGetValue(req, out int n) ? n : 0) + 1;
            }
            return need;
        }

        /// <summary>
        /// Builds "count name" pairs joined by commas in the dictionary's order, with each item
        /// name localized.
        /// </summary>
        private static string Describe(Dictionary<string, int> need)
            => string.Join(", ", need.Select(kv => $"{kv.Value} {Localize(kv.Key)}"));

        /// <summary>
        /// Only the local player is gated, and only at bowls that resolve to a boss. On refusal the
        /// message is shown and true tells the caller to block the action.
        /// </summary>
        private static bool Refused(OfferingBowl bowl, Humanoid user)
        {
            if (user == null || user != Player.m_localPlayer) return false;
            Character boss = BossOf(bowl);
            if (boss == null) return false;
            Gate gate = Check((Player)user, boss, out QuestDef quest);
            if (gate == Gate.Allowed) return false;
            Say(user, RefusalText(gate, boss, quest));
            return true;
        }

        /// <summary>
        /// Also holds the press-E hints and fill messages, because every message passes through
        /// Say.
        /// </summary>
        public static string LastRefusal { get; private set; } = "";

        /// <summary>
        /// Remembers the text for LastRefusal, then shows it in the centre of the screen.
        /// </summary>
        private static void Say(Humanoid user, string text)
        {
            LastRefusal = text;
            user.Message(MessageHud.MessageType.Center, text);
        }

        /// <summary>
        /// Priority.First puts this prefix ahead of other prefixes on Interact.
        /// </summary>
        [HarmonyPatch(typeof(OfferingBowl), "Interact")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        // Local player only:
        private static bool OfferingBowl_Interact(OfferingBowl __instance, Humanoid user, bool hold, ref bool __result)
        {
            // Hold presses and users other than the local player go straight to the game's own
            // Interact.
            if (hold || user == null || user != Player.m_localPlayer) return true;
            // A refused summon reports failure and skips the game's Interact.
            if (Refused(__instance, user)) { __result = false; return false; }
            // Stand altars are handled separately, and that handler's return value decides whether
            // the game's Interact runs.
            if (__instance.m_useItemStands) return StandAltarInteract(__instance, user, ref __result);
            if (__instance.m_bossPrefab == null || __instance.m_bossItem == null) return true; // not an offering bowl
            __result = false;
            // A second press while a spawn is queued does nothing and reports failure.
            if (Queued(__instance)) return false; // already summoning
            ItemDrop.ItemData heap = InBags(user, __instance.m_bossItem.m_itemData.m_shared.m_name);
            // Without a matching stack the message reads like "incomplete text: item 0 / N", with
            // N the bowl's required count.
            if (heap == null)
            {
                Say(user, $"{Localize(__instance.m_incompleteOfferText)}: {OfferingName(__instance)} 0 / {__instance.m_bossItems}");
                return false;
            }
            // Raising _fromBags lets OfferingBowl_UseItem pass this call to the game's own
            // UseItem, which then decides the result. The finally block lowers the counter even if
            // UseItem throws.
            _fromBags++;
            try { __result = __instance.UseItem(user, heap); }
            finally { _fromBags--; }
            return false;
        }

        // A stand altar: fill every empty stand from the bags, then summon once all of them are set.
        private static bool StandAltarInteract(OfferingBowl bowl, Humanoid user, ref bool result)
        {
            // Hands bowls without a boss back to the game's Interact.
            if (BossOf(bowl) == null) return true;
            List<ItemStand> all = StandsOf(bowl);
            List<ItemStand> empty = all.Where(s => !s.HaveAttachment()).ToList();
            // A fully set altar goes to the game's Interact to summon, as does a bowl whose spawn
            // is already queued.
            if (empty.Count == 0 || Queued(bowl)) return true;
            result = false;
            // Blocks a second fill while a SummonWhenFilled for this bowl is still running.
            if (Filling.Contains(bowl)) return false; // already filling from an earlier press
            Dictionary<string, int> need = Missing(empty, bowl, user);
            // Compares each needed item with the amount carried and keeps the shortfall. Example:
            // need {X: 2} while carrying one X gives lacking {X: 1}.
            var lacking = need.Where(kv => user.GetInventory().CountItems(kv.Key) < kv.Value).ToDictionary(kv => kv.Key, kv => kv.Value - user.GetInventory().CountItems(kv.Key));
            if (lacking.Count > 0)
            {
                // Nothing is placed unless every empty stand can be filled at once.
                Say(user, $"{Localize(bowl.m_incompleteOfferText)}: you need {Describe(need)} in your bags ({Describe(lacking)} more)");
                return false;
            }
            foreach (ItemStand stand in empty)
                Place(stand, bowl, user);
            result = true;
            // Started on the bowl, so Unity stops the coroutine if the bowl is destroyed.
            bowl.StartCoroutine(SummonWhenFilled(bowl, user, all));
            return false;
        }

        // Waits until the stands are set, then interacts again to summon.
        private static readonly HashSet<OfferingBowl> Filling = new HashSet<OfferingBowl>();
        /// <summary>
        /// Polls every 0.2 seconds, for up to 8 seconds, until every remaining stand reports an
        /// attachment. The bowl leaves Filling before the final checks, so a later press can try
        /// again.
        /// </summary>
        private static IEnumerator SummonWhenFilled(OfferingBowl bowl, Humanoid user, List<ItemStand> stands)
        {
            Filling.Add(bowl);
            float until = Time.time + 8f;
            while (Time.time < until && stands.Any(s => s != null && !s.HaveAttachment()))
                yield return new WaitForSeconds(0.2f);
            Filling.Remove(bowl);
            // A destroyed bowl or user compares equal to null in Unity, which ends the coroutine
            // quietly.
            if (bowl == null || user == null) yield break;
            if (stands.Any(s => s != null && !s.HaveAttachment()))
            {
                Say(user, "The offering hasn't settled on the altar yet. Press E again.");
                yield break;
            }
            // Re-enters OfferingBowl_Interact, which checks the quest gate again and, finding no
            // empty stand, lets the game's Interact summon.
            bowl.Interact(user, false, false); // full altar now: the standard path sends it
        }

        // One stand from the bags.
        private static bool Place(ItemStand stand, OfferingBowl bowl, Humanoid user)
        {
            // Returns false when no stack of the required item is carried; the result of the
            // stand's UseItem is not checked.
            ItemDrop.ItemData heap = InBags(user, RequiredFor(stand, bowl, user));
            if (heap == null) return false;
            _fromBags++;
            try { stand.UseItem(user, heap); }
            finally { _fromBags--; }
            return true;
        }

        /// <summary>
        /// A counter rather than a flag, always raised and lowered around a single UseItem call
        /// inside try and finally.
        /// </summary>
        private static int _fromBags; // set while we use items from the bags, so our UseItem prefixes let them through

        /// <summary>
        /// Priority.First puts this prefix ahead of other prefixes on the bowl's UseItem.
        /// </summary>
        [HarmonyPatch(typeof(OfferingBowl), "UseItem")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool OfferingBowl_UseItem(OfferingBowl __instance, Humanoid user, ref bool __result)
        {
            // Using an item on a boss bowl directly only gives a hint: offering goes through E.
            if (__instance.m_useItemStands || _fromBags > 0 || user == null || user != Player.m_localPlayer
                || BossOf(__instance) == null) return true;
            // Reached only when the local player uses an item directly on a boss bowl that does
            // not use stands, outside this class's own offering calls.
            Say(user, UseEHint);
            __result = true; // the item isn't consumed
            return false;
        }

        public const string UseEHint = "Press E to offer from your bags.";
        public const string UseEStandHint = "Press E to place it from your bags.";

        /// <summary>
        /// Any empty or full stand that belongs to a boss altar answers a direct item use with the
        /// hint; the class's own Place calls pass through.
        /// </summary>
        [HarmonyPatch(typeof(ItemStand), "UseItem")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool ItemStand_UseItem(ItemStand __instance, Humanoid user, ref bool __result)
        {
            // Stands outside a boss altar, users other than the local player, and inner calls from
            // the bags all go to the game's UseItem.
            if (_fromBags > 0 || user == null || user != Player.m_localPlayer || AltarOf(__instance) == null) return true;
            Say(user, UseEStandHint);
            __result = true;
            return false;
        }

        [HarmonyPatch(typeof(ItemStand), "Interact")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool ItemStand_Interact(ItemStand __instance, Humanoid user, bool hold, ref bool __result)
        {
            // An occupied stand goes to the game's Interact.
            if (hold || user == null || user != Player.m_localPlayer || __instance.HaveAttachment()) return true;
            OfferingBowl bowl = AltarOf(__instance);
            if (bowl == null) return true;
            __result = false;
            // Refusal shows the gate message and reports failure without placing anything.
            if (Refused(bowl, user)) return false;
            // Fills only this one stand; the bowl is not asked to summon from here.
            if (!Place(__instance, bowl, user))
            {
                Say(user, "You need " + Localize(RequiredFor(__instance, bowl, user)) + " in your bags for this stand.");
                return false;
            }
            __result = true;
            return false;
        }

        /// <summary>
        /// Localize replaces $KEY_Use with the bound key. Localization.instance must exist, which
        /// every hover postfix checks before building text.
        /// </summary>
        private static string KeyUse => Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] ");

        /// <summary>
        /// Example: have 1 of 3 gives " (you have 1)" in red; having enough gives an empty string.
        /// </summary>
        private static string Have(int have, int need) =>
            have < need ? $" <color=#ff7060>(you have {have})</color>" : ""; // red when short

        /// <summary>
        /// Replaces the game's hover text. A failed gate is shown first; then a stand altar lists
        /// what its empty stands still need, or a summon prompt once all are set. A plain bowl
        /// shows its offer count. Stand altars without a boss, and bowls lacking a boss prefab or
        /// offering item, keep the game's text.
        /// </summary>
        [HarmonyPatch(typeof(OfferingBowl), "GetHoverText")]
        [HarmonyPostfix]
        private static void OfferingBowl_GetHoverText(OfferingBowl __instance, ref string __result)
        {
            Player p = Player.m_localPlayer;
            if (p == null || Localization.instance == null) return;
            Character boss = BossOf(__instance);
            string name = Localize(__instance.m_name);
            if (boss != null)
            {
                Gate gate = Check(p, boss, out QuestDef q);
                if (gate != Gate.Allowed) { __result = name + "\n<color=#ff7060>" + RefusalHover(gate, boss, q) + "</color>"; return; }
                if (__instance.m_useItemStands) // stand altar: what the empty stands still need
                {
                    List<ItemStand> empty = StandsOf(__instance).Where(s => !s.HaveAttachment()).ToList();
                    // Every stand already holds its item, so the next press will summon.
                    if (empty.Count == 0) { __result = name + "\n" + KeyUse + "Summon " + Title(boss); return; }
                    Dictionary<string, int> need = Missing(empty, __instance, p);
                    string want = KeyUse + "Offer " + Describe(need) + " to summon " + Title(boss);
                    // Adds one red shortfall note per item the player has too few of.
                    foreach (var kv in need) want += Have(p.GetInventory().CountItems(kv.Key), kv.Value);
                    __result = name + "\n" + want;
                    return;
                }
            }
            if (__instance.m_useItemStands || __instance.m_bossPrefab == null || __instance.m_bossItem == null) return; // left to vanilla
            // For a bowl with no resolved zone boss, the name token of its own prefab is used, and
            // the "to summon" part is dropped when that is empty.
            string called = boss != null ? Title(boss) : Localize(__instance.m_bossPrefab.GetComponent<Character>()?.m_name ?? "");
            __result = name + "\n" + KeyUse + $"Offer {__instance.m_bossItems} {OfferingName(__instance)}"
                + (called.Length > 0 ? " to summon " + called : "") + Have(Carried(p, __instance), __instance.m_bossItems);
        }

        /// <summary>
        /// Only empty stands belonging to a boss altar are changed. BossOf(null) returns null, so a
        /// stand with no altar keeps the game's text.
        /// </summary>
        [HarmonyPatch(typeof(ItemStand), "GetHoverText")]
        [HarmonyPostfix]
        private static void ItemStand_GetHoverText(ItemStand __instance, ref string __result)
        {
            Player p = Player.m_localPlayer;
            if (p == null || Localization.instance == null || __instance.HaveAttachment()) return;
            OfferingBowl bowl = AltarOf(__instance);
            Character boss = BossOf(bowl);
            if (boss == null) return;
            string name = Localize(__instance.m_name);
            Gate gate = Check(p, boss, out QuestDef q);
            if (gate != Gate.Allowed) { __result = name + "\n<color=#ff7060>" + RefusalHover(gate, boss, q) + "</color>"; return; }
            string need = RequiredFor(__instance, bowl, p);
            // One item per stand, so the red note appears when none of the required item is
            // carried.
            __result = $"{name}\n{KeyUse}Place {Localize(need)} from your bags"
                + Have(p.GetInventory().CountItems(need ?? ""), 1);
        }

        // ----- Read-only view for tools ---------------------
        public static List<OfferingBowl> Near(Vector3 pos, float range) =>
            UnityEngine.Object.FindObjectsOfType<OfferingBowl>()
                .Where(b => Vector3.Distance(b.transform.position, pos) <= range)
                .OrderBy(b => Vector3.Distance(b.transform.position, pos)).ToList();

        /// <summary>
        /// Without a player the gate stays Allowed, distances are -1, and per-stand requirements
        /// and hovers are left empty. The hover fields call GetHoverText, so they run the postfixes
        /// above and show what that player would see.
        /// </summary>
        public static object Describe(OfferingBowl b, Player p)
        {
            Character boss = BossOf(b);
            Gate gate = Gate.Allowed;
            QuestDef quest = null;
            if (boss != null && p != null) gate = Check(p, boss, out quest);
            Location loc = b.GetComponentInParent<Location>();
            var stands = StandsOf(b);
            return new
            {
                location = loc != null ? Utils.GetPrefabName(loc.gameObject) : "",
                position = new[] { Math.Round(b.transform.position.x, 1), Math.Round(b.transform.position.y, 1), Math.Round(b.transform.position.z, 1) },
                distanceMetres = p != null ? Math.Round(Vector3.Distance(b.transform.position, p.transform.position), 1) : -1,
                calls = b.m_bossPrefab != null ? b.m_bossPrefab.name : null,
                boss = boss != null ? Utils.GetPrefabName(boss.gameObject) : null,
                bossToken = boss != null ? Title(boss) : null,
                offering = b.m_bossItem != null ? b.m_bossItem.name : null,
                offeringCount = b.m_bossItems,
                usesItemStands = b.m_useItemStands,
                carried = Carried(p, b),
                gate = gate.ToString(),
                questId = quest != null ? quest.id : null,
                refusal = boss != null ? RefusalText(gate, boss, quest) : "",
                hover = p != null ? b.GetHoverText() : "",
                queued = Queued(b),
                stands = stands.Select(s => new
                {
                    netUid = s.GetComponentInParent<ZNetView>()?.GetZDO()?.m_uid.ToString(),
                    placed = s.HaveAttachment(),
                    required = p != null ? RequiredFor(s, b, p) : null,
                    hover = p != null ? s.GetHoverText() : "",
                    distanceMetres = p != null ? Math.Round(Vector3.Distance(s.transform.position, p.transform.position), 1) : -1,
                }).ToArray(),
            };
        }
    }
}
