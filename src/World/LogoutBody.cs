using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Humans;
using ValheimMMO.Quests;
using ValheimMMO.QuickWins;
using ValheimMMO.Server;

namespace ValheimMMO.World;

// A player who leaves without finishing the logout countdown leaves a stand-in behind: a Humanoid
// built from the Player prefab with a monster AI that never moves, dressed as the player and carrying
// their health and armour. Only monsters can hurt it. If it is hurt or killed before it expires, the
// outcome is saved and sent to the player on the next login.
[HarmonyPatch]
public class LogoutBody : MonoBehaviour
{
    /// <summary>
    /// Name the clone is registered under in AddPrefab and looked up by in Left through ZNetScene.
    /// </summary>
    public const string Prefab = "MMO_LogoutBody";

    public const string Group = "ValheimMMO_LogoutBodies";

    /// <summary>
    /// These three ZDO keys are written once by Left right after spawning. Name and the health and
    /// armour postfixes read them back wherever the object is loaded, so the values travel with the
    /// network object.
    /// </summary>
    public const string KeyName = "ValheimMMO.LogoutName";

    public const string KeyMaxHealth = "ValheimMMO.LogoutMaxHp";

    public const string KeyArmor = "ValheimMMO.LogoutArmor";

    // Set when the prefab could not be built; no stand-ins are spawned then.
    public static string Problem;
    /// <summary>
    /// The Humanoid on the same object, taken in Awake; it is also the key under which the body
    /// sits in Bodies.
    /// </summary>
    public Humanoid Body;
    private ZNetView _nv;

    /// <summary>
    /// Lazily loaded cache of the outcomes file. It stays null until the Outcomes getter first
    /// runs, and Tick resets it to null when the network goes away so the next session reads the
    /// file again.
    /// </summary>
    private static Dictionary<string, Outcome> _outcomes;
    /// <summary>
    /// The routed RPC instance the state handler was registered on. It is compared by reference
    /// each Tick, so a new instance in a new session gets exactly one registration.
    /// </summary>
    private static ZRoutedRpc _registeredOn;
    /// <summary>
    /// Time.time before which Tick skips the peer scan, keeping scans 0.5 s apart.
    /// </summary>
    private static float _next;

    /// <summary>
    /// Appearance keys copied from the player's ZDO. Each is also stored under a
    /// "ValheimMMO.Logout." prefix so Redress can put it back after the equipment setup overwrites
    /// it.
    /// </summary>
    private static readonly string[] IntKeys = new string[]
    {
        "ModelIndex", "HairItem", "BeardItem", "HelmetItem", "ChestItem", "LegItem", "ShoulderItem",
        "ShoulderItemVariant", "UtilityItem", "LeftItem", "LeftItemVariant", "RightItem", "LeftBackItem",
        "LeftBackItemVariant", "RightBackItem"
    };
    private static readonly string[] VecKeys = new string[] { "SkinColor", "HairColor" };
    /// <summary>
    /// Copied only when non-empty, and not restored by Redress.
    /// </summary>
    private static readonly string[] StringKeys = new string[] { "ValheimMMO.Pieces" };
    private static readonly Dictionary<Character, LogoutBody> Bodies = new Dictionary<Character, LogoutBody>();
    // Components of the Player prefab that the stand-in must not carry.
    private static readonly string[] PlayerOnly = new string[] { "Player", "PlayerController", "Skills", "Talker" };
    /// <summary>
    /// Keyed by peer uid: the latest snapshot and logout state of that peer's character. An entry
    /// is dropped, and Left is called, once the uid is no longer among the peers.
    /// </summary>
    private static readonly Dictionary<long, Watch> Watched = new Dictionary<long, Watch>();
    private static readonly List<Standing> Stands = new List<Standing>();
    /// <summary>
    /// Keyed by peer uid: the character name whose outcome was already checked or sent, so Arrived
    /// sends at most once per peer and name.
    /// </summary>
    private static readonly Dictionary<long, string> Sent = new Dictionary<long, string>();
    /// <summary>
    /// The last 50 notes, newest last, returned by State.
    /// </summary>
    private static readonly List<string> Log = new List<string>();

    public ZDO Zdo
    {
        get
        {
            // Null when there is no view or it is no longer valid; callers chain with ?. and fall
            // back to defaults.
            return this._nv != null && this._nv.IsValid() ? this._nv.GetZDO() : null;
        }
    }

    public string Name
    {
        get
        {
            // Empty when there is no ZDO or the key is unset; Start and the hover name then leave
            // the vanilla name alone.
            return this.Zdo?.GetString(LogoutBody.KeyName, "") ?? "";
        }
    }

    public static LogoutBody Of(Character c)
    {
        LogoutBody w;
        return c != null && Bodies.Count > 0 && Bodies.TryGetValue(c, out w) ? w : null;
    }

    /// <summary>
    /// Runs on each machine that instantiates the object, so the patches recognise the body on
    /// clients as well as on the server.
    /// </summary>
    private void Awake()
    {
        this.Body = this.GetComponent<Humanoid>();
        this._nv = this.GetComponent<ZNetView>();
        if (this.Body != null)
        {
            Bodies[this.Body] = this;
        }
    }

    private void OnDestroy()
    {
        if (this.Body != null)
        {
            Bodies.Remove(this.Body);
        }
    }

    /// <summary>
    /// Start rather than Awake, because Left writes the name into the ZDO only after Instantiate
    /// returns, and Start runs later.
    /// </summary>
    private void Start()
    {
        if (this.Body != null && this.Name.Length > 0)
        {
            this.Body.m_name = this.Name;
        }
    }

    public static void Register()
    {
        // AddPrefab unsubscribes itself on its first run, so the prefab is built once per process.
        PrefabManager.OnVanillaPrefabsAvailable += AddPrefab;
    }

    /// <summary>
    /// Tries Jotunn's prefab lookup first, then ZNetScene. Returns null if neither has the prefab,
    /// or if ZNetScene does not exist yet.
    /// </summary>
    private static GameObject Find(string name)
    {
        GameObject prefab = PrefabManager.Instance.GetPrefab(name);
        if (prefab is null)
        {
            if (ZNetScene.instance == null)
            {
                return null;
            }
            prefab = ZNetScene.instance.GetPrefab(name);
        }
        return prefab;
    }

    private static void AddPrefab()
    {
        PrefabManager.OnVanillaPrefabsAvailable -= AddPrefab;
        GameObject player = Find("Player");
        // MonsterAI settings come from the first of these two creatures that has them. Without
        // either, no prefab is built.
        MonsterAI sourceAi = Find("Goblin")?.GetComponent<MonsterAI>() ?? Find("Draugr")?.GetComponent<MonsterAI>();
        if (player == null || player.GetComponent<Player>() == null || sourceAi == null)
        {
            // A non-null Problem makes Left spawn nothing for the rest of the session.
            Problem = "no Player prefab or no Fuling AI to copy";
            Plugin.Log.LogError("Logout stand-ins: the Player prefab or the Fuling AI is missing; leaving early leaves nothing behind this session");
            return;
        }
        try
        {
            GameObject clone = PrefabManager.Instance.CreateClonedPrefab(Prefab, player);
            Player playerComponent = clone.GetComponent<Player>();
            Humanoid body = clone.AddComponent<Humanoid>();
            // Copies the fields declared up to Humanoid from the Player component into the new
            // Humanoid, which takes its place once the player-only components are removed below.
            HumanPrefabs.CopySerialized(playerComponent, body, typeof(Humanoid));
            foreach (string type in PlayerOnly)
            {
                // Matches by type name, so any component class with one of these names is removed.
                // ToArray takes a copy before destroying, and DestroyImmediate makes the removal
                // take effect before the prefab is registered.
                foreach (Component component in clone.GetComponents<Component>().Where(c => c != null && c.GetType().Name == type).ToArray())
                {
                    UnityEngine.Object.DestroyImmediate(component);
                }
            }
            // Removing drop components leaves nothing to loot when it dies.
            foreach (CharacterDrop drop in clone.GetComponents<CharacterDrop>())
            {
                UnityEngine.Object.DestroyImmediate(drop);
            }

            // Placeholder only; Start and Left replace it with the character name.
            body.m_name = "Viking";
            body.m_group = Group;
            // Players faction with m_aiSkipTarget false lets it be targeted like a player. The
            // damage patch then limits who can actually hurt it.
            body.m_faction = Character.Faction.Players;
            body.m_boss = false;
            body.m_bossEvent = "";
            body.m_defeatSetGlobalKey = "";
            body.m_dreamCinematic = "";
            body.m_hideHud = false;
            body.m_aiSkipTarget = false;
            body.m_aiCannotTargetOthers = true;
            // Placeholder; Left sets real health and max health, and the max-health postfix keeps
            // the stored value.
            body.m_health = 100f;
            // Empty item tables mean the body spawns with nothing of its own; its look comes only
            // from the copied ZDO keys.
            body.m_defaultItems = new GameObject[0];
            body.m_randomWeapon = new GameObject[0];
            body.m_randomArmor = new GameObject[0];
            body.m_randomShield = new GameObject[0];
            body.m_randomSets = new Humanoid.ItemSet[0];
            body.m_randomItems = new Humanoid.RandomItem[0];

            // The creature's AI is copied and then stripped of sounds, messages, hunting, fleeing
            // and wandering. The UpdateAI prefix additionally stops it from running at all.
            MonsterAI ai = clone.AddComponent<MonsterAI>();
            HumanPrefabs.CopySerialized(sourceAi, ai, typeof(MonsterAI));
            ai.m_idleSound = new EffectList();
            ai.m_alertedEffects = new EffectList();
            ai.m_wakeupEffects = new EffectList();
            ai.m_sleepEffects = new EffectList();
            ai.m_consumeItems = new List<ItemDrop>();
            ai.m_sleeping = false;
            ai.m_enableHuntPlayer = false;
            ai.m_attackPlayerObjects = false;
            ai.m_afraidOfFire = false;
            ai.m_aggravatable = false;
            ai.m_spawnMessage = "";
            ai.m_deathMessage = "";
            ai.m_alertedMessage = "";
            ai.m_randomMoveRange = 0f;
            ai.m_fleeIfLowHealth = 0f;
            ai.m_fleeIfHurtWhenTargetCantBeReached = false;

            clone.AddComponent<LogoutBody>();
            ZNetView nview = clone.GetComponent<ZNetView>();
            if (nview != null)
            {
                nview.m_persistent = false;
            }
            PrefabManager.Instance.AddPrefab(new CustomPrefab(clone, false));
            Plugin.Log.LogInfo("Logout stand-ins: prefab registered");
        }
        catch (Exception ex)
        {
            // Any failure while building leaves Problem set to the exception message, which blocks
            // spawning.
            Problem = ex.Message;
            Plugin.Log.LogError(string.Format("Logout stand-ins: {0}", ex));
        }
    }

    // The stand-in never moves or acts.
    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static bool MonsterAI_UpdateAI(MonsterAI __instance, ref bool __result)
    {
        // Every other MonsterAI runs unchanged.
        if (Bodies.Count == 0 || __instance.GetComponent<LogoutBody>() == null)
        {
            return true;
        }
        __instance.StopMoving();
        __result = true;
        return false;
    }

    // Players, tames, camp guards, other stand-ins and quest companions cannot hurt a stand-in.
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static bool Character_RPC_Damage(Character __instance, HitData hit)
    {
        if (Bodies.Count == 0 || __instance is Player || Of(__instance) == null)
        {
            return true;
        }
        // A hit with no attacker passes. Hit's test blow, which sets no attacker, is let through
        // this way.
        Character attacker = hit?.GetAttacker();
        // True lets the original RPC_Damage apply the hit; false drops it. Only a known attacker
        // outside all five excluded kinds may do damage.
        return attacker == null
            || !attacker.IsPlayer()
            && !attacker.IsTamed()
            && !CampGuard.IsGuard(attacker)
            && Of(attacker) == null
            && QuestCompanion.Of(attacker) == null;
    }

    /// <summary>
    /// Runs last so the stored max health wins over earlier postfixes. A stored 0, or an unset key,
    /// leaves the result alone.
    /// </summary>
    [HarmonyPatch(typeof(Character), "GetMaxHealthBase")]
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void Character_GetMaxHealthBase(Character __instance, ref float __result)
    {
        if (Bodies.Count == 0 || __instance is Player)
        {
            return;
        }
        float maxHealth = Of(__instance)?.Zdo?.GetFloat(KeyMaxHealth, 0f) ?? 0f;
        if (maxHealth > 0f)
        {
            __result = maxHealth;
        }
    }

    [HarmonyPatch(typeof(Character), "GetBodyArmor")]
    [HarmonyPostfix]
    private static void Character_GetBodyArmor(Character __instance, ref float __result)
    {
        if (Bodies.Count == 0 || __instance is Player)
        {
            return;
        }
        LogoutBody body = Of(__instance);
        if (body != null)
        {
            // Unlike max health, a stored 0 or a missing key still overrides, so the body then has
            // 0 armour.
            __result = body.Zdo?.GetFloat(KeyArmor, 0f) ?? 0f;
        }
    }

    [HarmonyPatch(typeof(Humanoid), "SetupVisEquipment")]
    [HarmonyPostfix]
    private static void Humanoid_SetupVisEquipment(Humanoid __instance)
    {
        if (Bodies.Count == 0 || __instance is Player)
        {
            return;
        }
        LogoutBody body = Of(__instance);
        // Only the owner writes to the ZDO; other machines see the restored values through the ZDO
        // itself.
        if (body != null && body._nv != null && body._nv.IsOwner())
        {
            body.Redress();
        }
    }

    // Puts the player's look, saved at spawn, back over whatever the equipment setup wrote.
    private void Redress()
    {
        ZDO zdo = this.Zdo;
        if (zdo is null)
        {
            return;
        }
        foreach (string key in IntKeys)
        {
            zdo.Set(key, zdo.GetInt("ValheimMMO.Logout." + key, 0));
        }
        foreach (string key in VecKeys)
        {
            zdo.Set(key, zdo.GetVec3("ValheimMMO.Logout." + key, Vector3.one));
        }
    }

    /// <summary>
    /// A prefix, so the body and its ZDO are still intact when the death is recorded.
    /// </summary>
    [HarmonyPatch(typeof(Character), "OnDeath")]
    [HarmonyPrefix]
    private static void Character_OnDeath(Character __instance)
    {
        if (Bodies.Count == 0 || __instance is Player)
        {
            return;
        }
        LogoutBody body = Of(__instance);
        // The owner check means the death is recorded by one machine only.
        if (body != null && body._nv != null && body._nv.IsOwner())
        {
            Died(body.Name, __instance.transform.position);
        }
    }

    [HarmonyPatch(typeof(Character), "GetHoverName")]
    [HarmonyPostfix]
    private static void Character_GetHoverName(Character __instance, ref string __result)
    {
        if (Bodies.Count == 0 || __instance is Player)
        {
            return;
        }
        LogoutBody body = Of(__instance);
        if (body != null && body.Name.Length > 0)
        {
            __result = body.Name + " (leaving)";
        }
    }

    public static bool Enabled
    {
        get
        {
            return Plugin.LogoutBodies == null || Plugin.LogoutBodies.Value;
        }
    }

    private static string OutcomesPath
    {
        get
        {
            // Resolves to ValheimMMO/characters/logout_bodies.json under the BepInEx config
            // folder.
            return Path.Combine(Path.Combine(Path.Combine(Paths.ConfigPath, "ValheimMMO"), "characters"), "logout_bodies.json");
        }
    }

    private static Dictionary<string, Outcome> Outcomes
    {
        get
        {
            if (_outcomes != null)
            {
                return _outcomes;
            }
            try
            {
                _outcomes = AtomicFile.Load<Dictionary<string, Outcome>>(OutcomesPath, "LogoutBody",
                    s => JsonConvert.DeserializeObject<Dictionary<string, Outcome>>(s));
            }
            catch (Exception ex)
            {
                // A read failure is logged and _outcomes stays null, so the line below starts from
                // an empty dictionary.
                Plugin.Log.LogWarning("Logout stand-ins: could not read " + OutcomesPath + ": " + ex.Message);
            }
            // The dictionary is rebuilt with a case-insensitive comparer, since the deserialized
            // one uses the default comparer; lookups by character name then ignore case.
            _outcomes = new Dictionary<string, Outcome>(_outcomes ?? new Dictionary<string, Outcome>(), StringComparer.OrdinalIgnoreCase);
            return _outcomes;
        }
    }

    private static void SaveOutcomes()
    {
        try
        {
            // Creates the folder first so the very first save works.
            Directory.CreateDirectory(Path.GetDirectoryName(OutcomesPath));
            AtomicFile.WriteAllText(OutcomesPath, JsonConvert.SerializeObject(Outcomes, Formatting.Indented));
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("Logout stand-ins: could not write " + OutcomesPath + ": " + ex.Message);
        }
    }

    private static void Note(string line)
    {
        Plugin.Log.LogInfo("Logout stand-ins: " + line);
        Log.Add(string.Format("{0:HH:mm:ss} {1}", DateTime.UtcNow, line));
        // Drops the oldest note once there are 51, keeping the 50 most recent.
        if (Log.Count > 50)
        {
            Log.RemoveAt(0);
        }
    }

    public static void Tick()
    {
        // Only a server with a routed RPC goes on. When the network object is gone entirely,
        // session state is cleared; a client or a server still starting just returns.
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance is null)
        {
            if (ZNet.instance == null)
            {
                Watched.Clear();
                Stands.Clear();
                Sent.Clear();
                _registeredOn = null;
                _outcomes = null;
            }
            return;
        }
        if (_registeredOn != ZRoutedRpc.instance)
        {
            _registeredOn = ZRoutedRpc.instance;
            _registeredOn.Register<int, float>("ValheimMMO_LogoutState", RPC_State);
        }
        TickStanding();
        if (Time.time < _next)
        {
            return;
        }
        _next = Time.time + 0.5f;

        List<ZNetPeer> peers = ZNet.instance.GetPeers();
        // ToList copies the departed uids first so Watched can be changed in the loop. Dropping
        // Sent means a rejoin gets the outcome again.
        foreach (long uid in Watched.Keys.Where(id => peers.All(p => p.m_uid != id)).ToList())
        {
            Watch gone = Watched[uid];
            Watched.Remove(uid);
            Sent.Remove(uid);
            Left(gone);
        }
        foreach (ZNetPeer peer in peers)
        {
            // A peer not ready, or without a character, is skipped and keeps its last snapshot.
            if (!peer.IsReady() || peer.m_characterID.IsNone())
            {
                continue;
            }
            string name = CharacterServer.CharacterOf(peer.m_uid);
            if (string.IsNullOrEmpty(name))
            {
                continue;
            }
            Watch watch;
            // A new Watch is made when the peer is playing a different character, which discards
            // the old countdown state.
            if (!Watched.TryGetValue(peer.m_uid, out watch) || !string.Equals(watch.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                watch = new Watch { Name = name, Gm = CharacterServer.IsGmPeer(peer.m_uid) };
                Watched[peer.m_uid] = watch;
            }
            ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
            if (zdo != null)
            {
                Snapshot(watch, zdo, peer);
            }
            // Called on every scan; Sent keeps the outcome from being resent.
            Arrived(peer.m_uid, name);
        }
    }

    private static void Snapshot(Watch w, ZDO z, ZNetPeer peer)
    {
        w.Pos = z.GetPosition();
        w.Rot = z.GetRotation();
        // Defaults to the previous snapshot's max health, or 100 on the first one; health defaults
        // to that max.
        w.MaxHealth = z.GetFloat(ZDOVars.s_maxHealth, w.MaxHealth > 0f ? w.MaxHealth : 100f);
        w.Health = z.GetFloat(ZDOVars.s_health, w.MaxHealth);
        w.Dead = w.Health <= 0f || DeathSystem.GhostOn(z);
        foreach (string key in IntKeys)
        {
            w.Ints[key] = z.GetInt(key, 0);
        }
        foreach (string key in VecKeys)
        {
            w.Vecs[key] = z.GetVec3(key, Vector3.one);
        }
        foreach (string key in StringKeys)
        {
            w.Strings[key] = z.GetString(key, "");
        }
        // Re-found only when the character id changes. GetAllPlayers holds only players loaded on
        // this machine, so Live may stay null.
        if (w.Live == null || w.Live.GetZDOID() != peer.m_characterID)
        {
            w.Live = Player.GetAllPlayers().FirstOrDefault(p => p != null && p.GetZDOID() == peer.m_characterID);
        }
    }

    // States sent by the client: 0 countdown cancelled, 1 countdown started, 2 clean logout,
    // 3 early logout, 6 the outcome has been taken over.
    private static void RPC_State(long sender, int state, float armor)
    {
        Watch watch;
        if (!Watched.TryGetValue(sender, out watch))
        {
            return;
        }
        // Out-of-range values keep the previous armour; a client can send -1 to leave it
        // unchanged.
        if (armor >= 0f && armor < 100000f)
        {
            watch.Armor = armor;
        }
        switch (state)
        {
            case 0:
                watch.Started = 0f;
                break;
            case 1:
                watch.Started = Time.time;
                watch.Clean = false;
                watch.Early = false;
                break;
            case 2:
                // HuntedBy needs the live player; with Live null, hunter is null and the leave is
                // accepted.
                string hunter = watch.Live != null ? Hearthstone.HuntedBy(watch.Pos, watch.Live) : null;
                // A clean leave counts if the countdown ran at least 27 s or nobody hunts the
                // player. For example, a countdown started at t=100 and reported clean at t=126
                // ran only 26 s, so it is rejected if a hunter is found.
                bool countedDown = watch.Started > 0f && Time.time - watch.Started >= 27f;
                watch.Clean = countedDown || hunter == null;
                if (!watch.Clean)
                {
                    Note(watch.Name + ": a clean leave while " + hunter + " hunts them, and no countdown: not believed");
                }
                break;
            case 3:
                watch.Early = true;
                watch.Clean = false;
                break;
            case 6:
                // The client has taken the outcome, so it is removed and the file rewritten.
                if (Outcomes.Remove(watch.Name))
                {
                    SaveOutcomes();
                }
                break;
        }
    }

    public static void Kicked(long peer)
    {
        Watch watch;
        if (Watched.TryGetValue(peer, out watch))
        {
            watch.Clean = true;
        }
    }

    private static void Left(Watch w)
    {
        if (!Enabled || w.Clean || w.Dead || w.Gm || Problem != null || ZNetScene.instance == null)
        {
            return;
        }
        float seconds = w.Started > 0f ? 30f - (Time.time - w.Started) : 30f;
        if (seconds < 1f)
        {
            return;
        }
        GameObject prefab = ZNetScene.instance.GetPrefab(Prefab);
        if (prefab == null)
        {
            return;
        }
        GameObject go = UnityEngine.Object.Instantiate(prefab, w.Pos, w.Rot);
        LogoutBody body = go.GetComponent<LogoutBody>();
        // Without a valid ZDO nothing can be stored, so the object is destroyed again.
        ZDO zdo = body?.Zdo;
        if (zdo is null)
        {
            UnityEngine.Object.Destroy(go);
            return;
        }
        zdo.Set(KeyName, w.Name);
        zdo.Set(KeyMaxHealth, Mathf.Max(1f, w.MaxHealth));
        zdo.Set(KeyArmor, w.Armor);
        foreach (KeyValuePair<string, int> kv in w.Ints)
        {
            // Each value is written twice: under the prefix for Redress, and under the live key
            // for the visuals.
            zdo.Set("ValheimMMO.Logout." + kv.Key, kv.Value);
            zdo.Set(kv.Key, kv.Value);
        }
        foreach (KeyValuePair<string, Vector3> kv in w.Vecs)
        {
            zdo.Set("ValheimMMO.Logout." + kv.Key, kv.Value);
            zdo.Set(kv.Key, kv.Value);
        }
        foreach (KeyValuePair<string, string> kv in w.Strings)
        {
            if (kv.Value.Length > 0)
            {
                zdo.Set(kv.Key, kv.Value);
            }
        }
        int hair, beard;
        // noHair is true only when HairItem was captured and is 0; noBeard is set the same way.
        zdo.Set(ZDOVars.s_noHair, w.Ints.TryGetValue("HairItem", out hair) && hair == 0);
        zdo.Set(ZDOVars.s_noBeard, w.Ints.TryGetValue("BeardItem", out beard) && beard == 0);
        body.Body.m_name = w.Name;
        body.Body.SetMaxHealth(Mathf.Max(1f, w.MaxHealth));
        // Health is clamped so the body never spawns dead. For example, 0.3 health becomes 1, and
        // 150 health with a 120 max becomes 120.
        body.Body.SetHealth(Mathf.Clamp(w.Health, 1f, Mathf.Max(1f, w.MaxHealth)));
        Stands.Add(new Standing { Name = w.Name, Id = zdo.m_uid, Until = Time.time + seconds, Pos = w.Pos });
        // End later removes one entry equal to this same position.
        ServerSimulation.VirtualPlayers.Add(w.Pos);
        Note(string.Format("{0} left {1}: a stand-in for {2:0} s at {3:0}, {4:0} ({5:0}/{6:0} health, {7:0} armor)",
            w.Name, w.Early ? "early" : "without logging out", seconds, w.Pos.x, w.Pos.z, w.Health, w.MaxHealth, w.Armor));
    }

    /// <summary>
    /// Resolves the ZDO id to its instance. Returns null if the ZDO is gone or not instantiated on
    /// this machine.
    /// </summary>
    private static LogoutBody Find(Standing s)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(s.Id);
        GameObject go = zdo != null && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo)?.gameObject : null;
        return go != null ? go.GetComponent<LogoutBody>() : null;
    }

    private static void TickStanding()
    {
        // Runs backwards so End's RemoveAt does not skip the next entry.
        for (int i = Stands.Count - 1; i >= 0; i--)
        {
            Standing standing = Stands[i];
            LogoutBody body = Find(standing);
            if (body == null || body.Body == null || body.Body.IsDead())
            {
                // A missing or dead body ends with no body, so no wound is recorded; a death was
                // already recorded by the OnDeath patch.
                End(i, null);
            }
            else if (Time.time >= standing.Until)
            {
                End(i, body);
            }
        }
    }

    /// <summary>
    /// Removes the entry and its virtual player. With a body, it records wounds unless a death is
    /// already recorded, then destroys the body.
    /// </summary>
    private static void End(int index, LogoutBody body)
    {
        Standing standing = Stands[index];
        Stands.RemoveAt(index);
        int virtualIndex = ServerSimulation.VirtualPlayers.IndexOf(standing.Pos);
        if (virtualIndex >= 0)
        {
            ServerSimulation.VirtualPlayers.RemoveAt(virtualIndex);
        }
        if (body == null)
        {
            return;
        }
        float health = body.Body.GetHealth();
        float maxHealth = body.Body.GetMaxHealth();
        Outcome existing;
        // A loss below half a point counts as unhurt. For example, with 120 max, 119.6 health
        // records nothing, while 100 records wounds at 100.
        if (health < maxHealth - 0.5f && (!Outcomes.TryGetValue(standing.Name, out existing) || !existing.Died))
        {
            Outcomes[standing.Name] = new Outcome
            {
                Health = health,
                At = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                X = standing.Pos.x,
                Y = standing.Pos.y,
                Z = standing.Pos.z
            };
            SaveOutcomes();
        }
        Note(string.Format("{0}: the stand-in is gone ({1:0}/{2:0} health)", standing.Name, health, maxHealth));
        ZNetView nview = body.GetComponent<ZNetView>();
        if (nview != null && nview.IsValid())
        {
            // Takes ownership first so this machine may destroy the network object.
            nview.ClaimOwnership();
            ZNetScene.instance.Destroy(body.gameObject);
        }
    }

    private static void Died(string name, Vector3 at)
    {
        if (string.IsNullOrEmpty(name))
        {
            return;
        }
        // Overwrites any earlier wound outcome for that name.
        Outcomes[name] = new Outcome
        {
            Died = true,
            At = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            X = at.x,
            Y = at.y,
            Z = at.z
        };
        SaveOutcomes();
        Note(string.Format("{0}: the stand-in was killed at {1:0}, {2:0}; the next login starts with the death", name, at.x, at.z));
    }

    private static void Arrived(long peer, string name)
    {
        for (int i = Stands.Count - 1; i >= 0; i--)
        {
            if (string.Equals(Stands[i].Name, name, StringComparison.OrdinalIgnoreCase))
            {
                End(i, Find(Stands[i]));
            }
        }
        string sentName;
        if (Sent.TryGetValue(peer, out sentName) && string.Equals(sentName, name, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        Sent[peer] = name;
        Outcome outcome;
        if (!Outcomes.TryGetValue(name, out outcome))
        {
            return;
        }
        // Sends 2 for a death and 1 for wounds, with the health left. The entry stays in the file
        // until state 6 or ForgetOutcome removes it.
        ZRoutedRpc.instance.InvokeRoutedRPC(peer, "ValheimMMO_LogoutResult", new object[] { outcome.Died ? 2 : 1, outcome.Health });
        Note(name + " is back: told " + (outcome.Died ? "of the death" : string.Format("of the wounds ({0:0} health)", outcome.Health)));
    }

    public static object State()
    {
        return new
        {
            Enabled,
            Problem,
            Standing = Stands.Select(s =>
            {
                LogoutBody body = Find(s);
                return new
                {
                    Name = s.Name,
                    Left = Math.Round((double)Math.Max(0f, s.Until - Time.time), 1),
                    X = Math.Round((double)s.Pos.x, 1),
                    Z = Math.Round((double)s.Pos.z, 1),
                    Found = body != null,
                    Health = body != null ? Math.Round((double)body.Body.GetHealth(), 1) : -1d,
                    MaxHealth = body != null ? Math.Round((double)body.Body.GetMaxHealth(), 1) : -1d,
                    Armor = body != null ? Math.Round((double)body.Body.GetBodyArmor(), 1) : -1d,
                    Chest = body?.Zdo?.GetInt("ChestItem", 0) ?? 0,
                    Model = body?.Zdo?.GetInt("ModelIndex", -1) ?? -1
                };
            }).ToList(),
            Watching = Watched.Values.Select(w =>
            {
                int chest;
                return new
                {
                    Name = w.Name,
                    Counting = w.Started > 0f ? Math.Round((double)(Time.time - w.Started), 1) : -1d,
                    Clean = w.Clean,
                    Early = w.Early,
                    Armor = w.Armor,
                    Dead = w.Dead,
                    Chest = w.Ints.TryGetValue("ChestItem", out chest) ? chest : 0
                };
            }).ToList(),
            Outcomes = Outcomes.ToDictionary(kv => kv.Key, kv => kv.Value),
            VirtualPlayers = ServerSimulation.VirtualPlayers.Count,
            Log = Log.ToList()
        };
    }

    public static object Hit(string name, float damage)
    {
        Standing standing = Stands.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
        LogoutBody body = standing != null ? Find(standing) : null;
        if (body == null)
        {
            return new { Ok = false };
        }
        HitData hit = new HitData { m_point = body.transform.position, m_dir = Vector3.forward };
        hit.m_damage.m_blunt = damage;
        body.Body.Damage(hit);
        return new { Ok = true, Health = Math.Round((double)body.Body.GetHealth(), 1), Dead = body.Body.IsDead() };
    }

    public static void ForgetOutcome(string name)
    {
        if (Outcomes.Remove(name))
        {
            SaveOutcomes();
        }
    }

    /// <summary>
    /// Started holds the countdown start time, or 0 when none is running; Clean and Early come from
    /// client states or a kick.
    /// </summary>
    private sealed class Watch
    {
        public string Name;
        public bool Gm;
        public Vector3 Pos;
        public float Health;
        public float MaxHealth;
        public float Armor;
        public bool Dead;
        public float Started;
        public bool Clean;
        public bool Early;
        public Player Live;
        public Quaternion Rot = Quaternion.identity;
        public readonly Dictionary<string, int> Ints = new Dictionary<string, int>();
        public readonly Dictionary<string, Vector3> Vecs = new Dictionary<string, Vector3>();
        public readonly Dictionary<string, string> Strings = new Dictionary<string, string>();
    }

    private sealed class Standing
    {
        public string Name;
        public ZDOID Id;
        public float Until;
        public Vector3 Pos;
    }

    public sealed class Outcome
    {
        public bool Died;
        public float Health;
        public long At;
        public float X;
        public float Y;
        public float Z;
    }
}
