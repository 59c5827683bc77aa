/*
 * Turns a spawned creature into a raid mob, identified by a pipe-separated tag stored on its
 * networked object, and runs the whole fight for boss mobs. Spawn creates or summons the creature
 * and writes the tag, health, damage, XP-health and home position to the ZDO. Attach then parses
 * the tag through Init and applies Setup. On the owning peer, Update checks phase thresholds every
 * frame and runs Encounter every half second; Encounter handles engaging, wipe and leash resets,
 * waves, enrage, timed abilities and delayed pulses and brands. Engaged, phase and enraged state
 * live on the ZDO so every peer can read them, while cooldowns, brands, pending casts and sunder
 * stacks are kept per instance and cleared on reset.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.Raids;

public class RaidMob : MonoBehaviour
{
    /// <summary>
    /// Keys for values stored on the creature's ZDO; TagKey holds "raidId|copy|id|kind|bossId", and
    /// a non-empty value is what marks a creature as a raid mob.
    /// </summary>
    public const string TagKey    = "ValheimMMO.RaidMob";
    public const string HealthKey = "ValheimMMO.RaidHealth";
    public const string DamageKey = "ValheimMMO.RaidDamage";
    public const string XpHealthKey = "ValheimMMO.RaidXpHealth";
    public const string HomeKey   = "ValheimMMO.RaidHome";
    public const string EngagedKey = "ValheimMMO.RaidEngaged";
    public const string PhaseKey   = "ValheimMMO.RaidPhase";
    public const string EnragedKey = "ValheimMMO.RaidEnraged";

    /// <summary>
    /// Raised only around the Damage call in Hurt, so OnHitting returns early and ability damage,
    /// already scaled by PhaseDamage, is not scaled a second time.
    /// </summary>
    public static bool ApplyingAbility;

    /// <summary>
    /// Reflection handles into BaseAI and MonsterAI members, used by Home to clear the current
    /// target and the alerted flag.
    /// </summary>
    static readonly AccessTools.FieldRef<MonsterAI, Character> AiTarget = AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
    static readonly MethodInfo SetAlerted = AccessTools.Method(typeof(BaseAI), "SetAlerted");

    public RaidDef Raid { get; private set; }

    public int Copy { get; private set; }

    public string Id { get; private set; }

    public string Kind { get; private set; }

    public string BossId { get; private set; }

    public BossDef Boss { get; private set; }

    public static bool IsTagged(Character c) => Tag(c) != null;

    /// <summary>
    /// Returns null when the character, its view or its ZDO is missing, or the stored tag is empty.
    /// </summary>
    static string Tag(Character c)
    {
        var nv  = c != null ? c.GetComponent<ZNetView>() : null;
        var zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
        var v = zdo?.GetString(TagKey, "");
        return !string.IsNullOrEmpty(v) ? v : null;
    }

    /// <summary>
    /// Caches components and fills the identity from the tag. Fails on a missing tag, fewer than
    /// five fields or an unknown raid id. For example "vault|2|b1|boss|" gives Copy 2, Id b1, Kind
    /// boss, an empty BossId, and Boss is looked up by Id. A non-numeric copy field makes int.Parse
    /// throw.
    /// </summary>
    bool Init()
    {
        _c  = GetComponent<Character>();
        _nview = GetComponent<ZNetView>();
        _ai = GetComponent<BaseAI>();
        var tag = Tag(_c);
        if (tag == null) return false;
        var p = tag.Split('|');
        if (p.Length < 5) return false;
        Raid = RaidDefs.Get(p[0]);
        if (Raid == null) return false;
        Copy   = int.Parse(p[1], CultureInfo.InvariantCulture);
        Id     = p[2];
        Kind   = p[3];
        BossId = p[4];
        Boss   = Kind == "boss" ? Raid.Boss(Id) : null;
        return true;
    }

    /// <summary>
    /// Returns the existing component if there is one. If Init fails, the new component is
    /// destroyed and null is returned, so callers must handle null.
    /// </summary>
    public static RaidMob Attach(Character c)
    {
        var rm = c.GetComponent<RaidMob>();
        if (rm != null) return rm;
        rm = c.gameObject.AddComponent<RaidMob>();
        if (!rm.Init()) { UnityEngine.Object.Destroy(rm); return null; }
        rm.Setup();
        return rm;
    }

    /// <summary>
    /// Every raid mob joins the Demon faction; only bosses also get the boss flag, name and scale.
    /// Scale is raised only when it differs from 1 by more than 0.01 and the current x scale is
    /// under 99% of it, so boss scale 1.5 on a 1.0 creature becomes 1.5 once and is then left
    /// alone. Any BossController is removed so its logic does not run beside this encounter.
    /// </summary>
    void Setup()
    {
        _c.m_faction = Character.Faction.Demon;
        if (Boss == null) return;
        _c.m_boss = true;
        _c.m_name = Boss.name;
        _c.m_defeatSetGlobalKey = ""; // bosses are encounters, not persistent world events
        if (Boss.scale > 0 && Mathf.Abs(Boss.scale - 1) > 0.01f && transform.localScale.x < Boss.scale * 0.99f)
            transform.localScale = Vector3.one * Boss.scale;
        var bc = GetComponent<World.BossController>();
        if (bc != null) UnityEngine.Object.Destroy(bc);
    }

    /// <summary>
    /// Summoned adds go through BossController.SpawnAdd near pos; others are instantiated half a
    /// unit above pos facing yaw. Returns null when the summon fails or the prefab has no
    /// Character. The ZDO values must be written before Attach, because Init reads the tag back
    /// from the ZDO.
    /// </summary>
    public static Character Spawn(RaidDef raid, int copy, string id, string kind, string bossId,
        string prefab, Vector3 pos, float yaw, int level, World.MobRank rank,
        float health, float damage, float xpHealth, bool summoned)
    {
        Character c;
        if (summoned)
        {
            c = World.BossController.SpawnAdd(prefab, pos, 3f, 6f);
            if (c == null) return null;
        }
        else
        {
            var prefabObject = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (prefabObject == null || prefabObject.GetComponent<Character>() == null)
            {
                Plugin.Log.LogWarning("Raids: creature '" + prefab + "' not found");
                return null;
            }
            var go = UnityEngine.Object.Instantiate(prefabObject, pos + Vector3.up * 0.5f, Quaternion.Euler(0f, yaw, 0f));
            c = go.GetComponent<Character>();
        }
        var zdo = c.GetComponent<ZNetView>().GetZDO();
        zdo.Set(TagKey, string.Join("|", raid.id, copy.ToString(CultureInfo.InvariantCulture), id, kind, bossId ?? ""));
        zdo.Set(HealthKey, health);
        zdo.Set(DamageKey, damage);
        // Without an explicit XP health, six times the base health is stored; base 200 gives 1200.
        zdo.Set(XpHealthKey, xpHealth > 0 ? xpHealth : BaseHealth(c) * 6f);
        // Home is where the creature actually stands after spawning; Home() teleports back here on
        // leash, reset or falling.
        zdo.Set(HomeKey, c.transform.position);
        Attach(c);
        World.MobLevels.SetZoneLevel(c, level);
        World.MobLevels.SetRank(c, rank);
        // Set after level and rank are applied, so the creature starts at its scaled maximum.
        c.SetHealth(c.GetMaxHealth());
        return c;
    }

    static float BaseHealth(Character c) => c.m_health;

    /// <summary>
    /// Untagged characters use their max health; tagged ones use the stored value, falling back to
    /// six times base health.
    /// </summary>
    public static float HealthForXp(Character c)
    {
        if (!IsTagged(c)) return c.GetMaxHealth();
        var v = c.GetComponent<ZNetView>().GetZDO().GetFloat(XpHealthKey, 0f);
        return v > 0 ? v : c.m_health * 6f;
    }

    // --- the encounter ---

    void Update()
    {
        if (Raid == null || _nview == null || !_nview.IsValid()) return;
        // Phase gates are checked every frame while a boss fight stands.
        if (Boss != null && _nview.IsOwner() && !_c.IsDead() && Engaged) AdvancePhases(_nview.GetZDO());

        // The rest runs at most twice a second; the wipe and outside timers in Encounter add 0.5
        // per tick on that assumption.
        if (Time.time < _next) return;
        _next = Time.time + 0.5f;
        if (!_nview.IsOwner() || _c.IsDead()) return;

        var zdo = _nview.GetZDO();
        // A mob more than 40 units below the raid's height is sent home.
        if (transform.position.y < (Raid.height - 40f)) { Home("fell"); return; }
        if (Boss != null && Room != null) Encounter(zdo);
    }

    RoomDef Room => Boss != null ? Raid.Room(Boss.room) : null;

    /// <summary>
    /// Network time in seconds when available, otherwise local time; EngagedKey stores this value
    /// in milliseconds.
    /// </summary>
    static double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;

    public bool Engaged => _nview != null && _nview.IsValid() && _nview.GetZDO().GetLong(EngagedKey, 0L) > 0;

    public int Phase => _nview != null && _nview.IsValid() ? _nview.GetZDO().GetInt(PhaseKey, 0) : 0;
    public bool Enraged => _nview != null && _nview.IsValid() && _nview.GetZDO().GetBool(EnragedKey, false);

    /// <summary>
    /// Collects living, non-ghost players inside this raid copy whose local position falls in the
    /// boss room widened by margin. It dereferences Room, so callers use it only for bosses with a
    /// room.
    /// </summary>
    List<Player> PlayersInRoom(float margin = 2f)
    {
        var list = new List<Player>();
        var room = Room;
        foreach (var p in Player.GetAllPlayers())
        {
            if (p == null || p.IsDead() || p.GetHealth() <= 0f || p.InGhostMode()) continue;
            if (!RaidDefs.Inside(Raid, Copy, p.transform.position, 0f)) continue;
            var l = RaidDefs.ToLocal(Raid, Copy, p.transform.position);
            if (room.Contains(l.x, l.y, margin)) list.Add(p);
        }
        return list;
    }

    /// <summary>
    /// Sunder stacks, their expiry time and the last notice time, each keyed by the player's ZDO
    /// id.
    /// </summary>
    readonly Dictionary<ZDOID, int> _stacks = new Dictionary<ZDOID, int>();
    readonly Dictionary<ZDOID, double> _stackUntil = new Dictionary<ZDOID, double>();
    readonly Dictionary<ZDOID, float> _stackNote = new Dictionary<ZDOID, float>();
    /// <summary>
    /// Phase whose wave schedule is running; -1 forces the schedule to restart after engage or
    /// reset.
    /// </summary>
    int _wavePhase = -1;
    /// <summary>
    /// Shared by all raid mobs and trimmed to the last 40 transitions, formatted "id:phase:share".
    /// </summary>
    public static readonly List<string> PhaseLog = new List<string>();
    readonly HashSet<float> _enrageWarned = new HashSet<float>();
    sealed class Pending { public AbilityDef Ability; public double At; }
    readonly List<Pending> _pending = new List<Pending>();

    void Encounter(ZDO zdo)
    {
        var players = PlayersInRoom();
        var started = zdo.GetLong(EngagedKey, 0L);
        var local = RaidDefs.ToLocal(Raid, Copy, transform.position);
        bool inside = Room.Contains(local.x, local.y, Boss.leash > 0 ? Boss.leash : 6f);
        // Accumulates 0.5 per tick while the boss stands outside the room plus its leash margin (6
        // by default); 3 seconds means six consecutive ticks.
        _outsideTimer = inside ? 0f : _outsideTimer + 0.5f;

        // Standing down: back home and healed.
        if (started == 0)
        {
            if (_outsideTimer >= 3f) { _outsideTimer = 0f; Home("leash"); }
            else if ((_ai != null && _ai.IsAlerted()) || _c.GetHealth() < _c.GetMaxHealth() * 0.999f)
                if (players.Count > 0)
                {
                    zdo.Set(EngagedKey, (long)(Now * 1000.0));
                    zdo.Set(PhaseKey, 0);
                    zdo.Set(EnragedKey, false);
                    _nextCast.Clear();
                    _pending.Clear();
                    _enrageWarned.Clear();
                    _wavePhase = -1;
                    _wipeTimer = _outsideTimer = 0f;
                    Yell(Boss.name + " is engaged!", MessageHud.MessageType.Center);
                    RaidServer.Report(Raid.id, Copy, Id, "engage", zdo.m_uid);
                }
            return;
        }

        // Seconds since engage, with the stored milliseconds converted back.
        double elapsed = Now - started / 1000.0;
        // Counts seconds with nobody in the room; reaching wipeSeconds resets the fight as a wipe.
        _wipeTimer = players.Count == 0 ? _wipeTimer + 0.5f : 0f;
        if (_wipeTimer >= Boss.wipeSeconds) { ResetEncounter("wipe"); return; }
        if (_outsideTimer >= 3f) { ResetEncounter("leash"); return; }

        int ph = AdvancePhases(zdo);
        // Current phase definition, clamped into range, or null when the boss has no phases.
        var phase = Boss.phases.Count > 0 ? Boss.phases[Mathf.Clamp(ph, 0, Boss.phases.Count - 1)] : null;
        double now = Now;
        // On a phase change, the wave count restarts and the first wave waits waveFirst seconds.
        if (_wavePhase != ph)
        {
            _wavePhase = ph;
            _waves = 0;
            _nextWave = now + (phase != null ? phase.waveFirst : 0);
        }
        // Waves need a positive interval and a wave list; the interval is at least 5 seconds, and
        // maxWaves of 0 or less means unlimited.
        if (phase != null && phase.waveEvery > 0f && phase.waves.Count > 0 && now >= _nextWave
            && (phase.maxWaves <= 0 || _waves < phase.maxWaves))
        {
            _waves++;
            _nextWave = now + Mathf.Max(5f, phase.waveEvery);
            Yell(!string.IsNullOrEmpty(phase.waveMessage) ? phase.waveMessage : Boss.name + " calls more to the fight!", MessageHud.MessageType.TopLeft);
            SpawnAdds(phase.waves, "w" + ph + "." + _waves);
        }
        if (!zdo.GetBool(EnragedKey, false))
        {
            // Each warning threshold fires once per engagement through _enrageWarned. With
            // enrageSeconds 300 and elapsed 270.5, remain is 29.5, so a 30 s warning fires and
            // shows 30.
            double remain = Boss.enrageSeconds - elapsed;
            foreach (var w in Boss.enrageWarn)
                if (w > 0f && remain <= w && remain > 0 && _enrageWarned.Add(w))
                    Yell(string.Format("{0} will enrage in {1} s!", Boss.name, Mathf.CeilToInt((float)remain)), MessageHud.MessageType.TopLeft);
            if (elapsed >= Boss.enrageSeconds)
            {
                zdo.Set(EnragedKey, true);
                RaidServer.Report(Raid.id, Copy, Id, "enrage", zdo.m_uid);
                Yell(Boss.name + " becomes enraged!", MessageHud.MessageType.Center);
                Telegraphs.Banner(this, Boss.name + " is enraged!");
            }
        }

        // Resolve matured casts.
        for (int i = _pending.Count - 1; i >= 0; i--)
        {
            if (now < _pending[i].At) continue;
            var a = _pending[i].Ability;
            _pending.RemoveAt(i);
            Land(a, players);
        }
        if (phase != null)
            foreach (var name in phase.abilities)
            {
                var a = Boss.Ability(name);
                if (a == null || a.type == "sunder") continue; // reactive, not timed
                // The first time an ability is seen, it is only scheduled at now plus first; after
                // that it recasts every 'every' seconds, at least 2.
                if (!_nextCast.TryGetValue(a.id, out var next)) { _nextCast[a.id] = now + a.first; continue; }
                if (now < next) continue;
                _nextCast[a.id] = now + Mathf.Max(2f, a.every);
                Cast(a, players);
            }

        // Brands burn where the bearer stands: anyone caught in the zone when it goes off pays.
        for (int i = _brands.Count - 1; i >= 0; i--)
        {
            var b = _brands[i];
            if (now < b.At) continue;
            _brands.RemoveAt(i);
            if (b.Target == null) continue;
            var where = b.Target.transform.position;
            int caught = 0;
            foreach (var p in players)
                if (Vector3.Distance(p.transform.position, where) <= b.Ability.radius) { Hurt(p, b.Ability.amount, b.Ability.element); caught++; }
            Fx(players, b.Ability.fx, b.Ability.sfx, where);
            if (caught > 1) Yell(string.Format("{0} burst on {1} players!", b.Ability.name, caught), MessageHud.MessageType.TopLeft);
        }
        // Extra scripted mechanics registered under this raid and boss id run on top of the timed
        // ones.
        var mkey = "raid:" + Raid.id + ":" + Id;
        if (World.BossMechanics.Has(mkey))
            World.BossMechanics.Run(new World.BossContext { Key = mkey, Boss = _c, Engaged = players, Home = zdo.GetVec3(HomeKey, transform.position), FixedN = Raid.size });
    }

    /// <summary>
    /// Advances while the health share is at or below the next threshold, with a 0.0001 tolerance,
    /// so one big hit can cross several phases. With thresholds 1, 0.7, 0.4 and share 0.35, phase 0
    /// steps to 1 and then 2, firing messages, adds and reports for each. The phase never steps
    /// back; only a reset returns it to 0.
    /// </summary>
    int AdvancePhases(ZDO zdo)
    {
        int ph = zdo.GetInt(PhaseKey, 0);
        var share = _c.GetHealthPercentage();
        while (ph + 1 < Boss.phases.Count && share <= Boss.phases[ph + 1].at + 0.0001f)
        {
            ph++;
            zdo.Set(PhaseKey, ph);
            var phase = Boss.phases[ph];
            if (!string.IsNullOrEmpty(phase.message)) Yell(phase.message, MessageHud.MessageType.Center);
            Telegraphs.Banner(this, string.Format("Phase {0}: {1}%", ph + 1, Mathf.RoundToInt(phase.at * 100f)));
            SpawnAdds(phase.adds, "p" + ph);
            RaidServer.Report(Raid.id, Copy, Id, "phase:" + ph, zdo.m_uid);
            PhaseLog.Add($"{Id}:{ph}:{share:0.0000}");
            if (PhaseLog.Count > 40) PhaseLog.RemoveAt(0);
        }
        return ph;
    }

    readonly Dictionary<string, double> _nextCast = new Dictionary<string, double>();
    readonly List<Brand> _brands = new List<Brand>();
    double _nextWave;
    int _waves;
    sealed class Brand { public Player Target; public double At; public AbilityDef Ability; }

    /// <summary>
    /// Telegraphed pulses are queued to land after the telegraph; untelegraphed ones land at once.
    /// Brands mark random players, and adds spawn the ability's mobs. Other types do nothing.
    /// </summary>
    void Cast(AbilityDef a, List<Player> players)
    {
        switch (a.type)
        {
            case "pulse":
                if (a.telegraph > 0f)
                {
                    Yell(Boss.name + " begins to cast " + a.name + "!", MessageHud.MessageType.TopLeft);
                    Telegraphs.Cast(this, a.name, a.telegraph);
                    Telegraphs.Ring(this, transform.position, RoomRadius(), a.telegraph);
                    _pending.Add(new Pending { Ability = a, At = Now + a.telegraph });
                }
                else Land(a, players);
                break;
            case "brand":
                // Random order picks at least one target; with fewer players than targets,
                // everyone is branded, and with none the list is empty.
                var picks = players.OrderBy(_ => UnityEngine.Random.value).Take(Mathf.Max(1, a.targets)).ToList();
                foreach (var p in picks)
                {
                    _brands.Add(new Brand { Target = p, At = Now + a.delay, Ability = a });
                    p.Message(MessageHud.MessageType.Center, a.name + " on you! Move away from your allies!");
                    Telegraphs.Mark(this, p, a.radius, a.delay);
                }
                Yell(a.name + ": " + string.Join(", ", picks.Select(t => t.GetPlayerName()).ToArray()), MessageHud.MessageType.TopLeft);
                break;
            case "adds":
                Yell(Boss.name + " calls " + a.name + "!", MessageHud.MessageType.TopLeft);
                SpawnAdds(a.adds);
                break;
        }
    }

    /// <summary>
    /// Hits every player in the given list with the ability at the boss's position and closes the
    /// cast bar.
    /// </summary>
    void Land(AbilityDef a, List<Player> players)
    {
        Telegraphs.EndCast(this);
        Yell(Boss.name + " casts " + a.name + "!", MessageHud.MessageType.TopLeft);
        foreach (var p in players) Hurt(p, a.amount, a.element);
        Fx(players, a.fx, a.sfx, transform.position);
    }

    /// <summary>
    /// Half the smaller room dimension, or 12 without a room; used for the pulse ring.
    /// </summary>
    float RoomRadius()
    {
        var r = Room;
        return r == null ? 12f : Mathf.Min(r.w, r.d) / 2f;
    }

    /// <summary>
    /// Increases across all batches so add ids stay unique for this boss.
    /// </summary>
    int _addSerial;

    /// <summary>
    /// Each add is summoned at the boss's position with health times RaidServer.HealthScale and
    /// this boss's Id as its BossId.
    /// </summary>
    void SpawnAdds(List<MobDef> adds, string batch = "a")
    {
        foreach (var a in adds)
            for (int i = 0; i < a.count; i++)
                Spawn(Raid, Copy, "add:" + Id + ":" + batch + ":" + (++_addSerial), "add", Id,
                    a.prefab, transform.position, 0f, a.level, ParseRank(a.rank),
                    a.health * RaidServer.HealthScale, a.damage, a.xpHealth, true);
    }

    /// <summary>
    /// Case-insensitive; null or unknown names become Normal.
    /// </summary>
    public static World.MobRank ParseRank(string rank)
    {
        return Enum.TryParse(rank ?? "Normal", true, out World.MobRank r) ? r : World.MobRank.Normal;
    }

    /// <summary>
    /// Clears the ZDO fight state and every per-fight collection, then sends the boss home healed.
    /// Unlike engaging, this also drops brands and sunder stacks. Setting _wavePhase to -1 restarts
    /// the wave schedule on the next engage.
    /// </summary>
    public void ResetEncounter(string why)
    {
        World.BossMechanics.Reset(_c);
        var nzdo = _nview.GetZDO();
        nzdo.Set(EngagedKey, 0L);
        nzdo.Set(PhaseKey, 0);
        nzdo.Set(EnragedKey, false);
        _nextCast.Clear();
        _brands.Clear();
        _stacks.Clear();
        _stackUntil.Clear();
        _pending.Clear();
        _enrageWarned.Clear();
        _wavePhase = -1;
        Telegraphs.EndCast(this);
        _wipeTimer = _outsideTimer = 0f;
        Home(why);
        Yell(why == "wipe" ? Boss.name + " stands victorious." : Boss.name + " returns to its post.");
        RaidServer.Report(Raid.id, Copy, Id, "reset:" + why, nzdo.m_uid);
    }

    /// <summary>
    /// Moves both the rigidbody and the transform, stopping a non-kinematic body, then drops
    /// threat, target and alert and restores full health. Without a stored home, the current
    /// position is used.
    /// </summary>
    void Home(string why)
    {
        var home = _nview.GetZDO().GetVec3(HomeKey, transform.position);
        var body = GetComponent<Rigidbody>();
        if (body != null)
        {
            body.position = home;
            if (!body.isKinematic) body.linearVelocity = Vector3.zero;
        }
        transform.position = home;
        World.Threat.Forget(_c);
        if (_ai is MonsterAI mai) AiTarget(mai) = null;
        if (_ai != null && SetAlerted != null) SetAlerted.Invoke(_ai, new object[] { false });
        _c.SetHealth(_c.GetMaxHealth());
        if (why == "fell") Plugin.Log.LogInfo("Raids: " + _c.m_name + " fell out of the vault, back home");
    }

    /// <summary>
    /// Builds a single-element hit scaled by PhaseDamage; unknown elements deal fire. The flag is
    /// cleared in finally so a throwing Damage call cannot leave it set.
    /// </summary>
    void Hurt(Player p, float amount, string element)
    {
        var hit = new HitData
        {
            m_point = p.transform.position + Vector3.up,
            m_dir = (p.transform.position - transform.position).normalized,
            m_hitType = HitData.HitType.EnemyHit,
        };
        var dmg = amount * PhaseDamage();
        switch (element)
        {
            case "blunt":     hit.m_damage.m_blunt = dmg; break;
            case "slash":     hit.m_damage.m_slash = dmg; break;
            case "pierce":    hit.m_damage.m_pierce = dmg; break;
            case "frost":     hit.m_damage.m_frost = dmg; break;
            case "lightning": hit.m_damage.m_lightning = dmg; break;
            case "poison":    hit.m_damage.m_poison = dmg; break;
            case "spirit":    hit.m_damage.m_spirit = dmg; break;
            default:          hit.m_damage.m_fire = dmg; break;
        }
        hit.SetAttacker(_c);
        ApplyingAbility = true;
        try { p.Damage(hit); }
        finally { ApplyingAbility = false; }
    }

    /// <summary>
    /// Multiplier of the current phase, clamped into range, times enrageDamage once enraged; 1 when
    /// there is no boss or no phase.
    /// </summary>
    float PhaseDamage()
    {
        if (Boss == null) return 1f;
        int ph = Mathf.Clamp(Phase, 0, Mathf.Max(0, Boss.phases.Count - 1));
        var m = Boss.phases.Count > 0 ? Boss.phases[ph].damage : 1f;
        if (Enraged) m *= Boss.enrageDamage;
        return m;
    }

    internal bool IsOwnerHere => _nview != null && _nview.IsValid() && _nview.IsOwner();

    /// <summary>
    /// Health share of the next phase threshold, or 0 when the boss is dead, not engaged or in its
    /// last phase.
    /// </summary>
    internal float PhaseGate()
    {
        if (Boss == null || !Engaged || _c == null || _c.IsDead()) return 0f;
        int next = Phase + 1;
        return next < Boss.phases.Count ? Boss.phases[next].at : 0f;
    }

    /// <summary>
    /// Stops a hit at a phase threshold: if the new health falls below gate times max while current
    /// is at least that minus 1, the threshold is returned. With max 1000, gate 0.5, current 600
    /// and new 300, the result is 500; from current 499, 300 passes through.
    /// </summary>
    public static float Gate(float health, float current, float max, float gate)
    {
        if (gate <= 0f || max <= 0f) return health;
        float at = gate * max;
        return health < at && current >= at - 1f ? at : health;
    }

    // Phase index for a health share; one hit may cross several phases.
    public static int PhaseAt(BossDef b, float share)
    {
        // Starts from phase 0 rather than the stored phase; thresholds 1, 0.7, 0.4 with share 0.7
        // give phase 1 because of the tolerance.
        int p = 0;
        while (p + 1 < b.phases.Count && share <= b.phases[p + 1].at + 0.0001f) p++;
        return p;
    }

    /// <summary>
    /// Outgoing hits are scaled by the stored damage factor times PhaseDamage. Against a player, if
    /// the current phase has a sunder ability, each hit is multiplied by 1 plus perStack times the
    /// stacks still active, then adds a stack and refreshes its expiry. With perStack 0.1 and two
    /// active stacks the hit is ×1.2 and stacks become 3; expired stacks count from 0.
    /// </summary>
    internal void OnHitting(Character victim, HitData hit)
    {
        if (ApplyingAbility) return; // our own pulse/brand damage stays unmodified
        var ready = _nview.GetZDO().GetFloat(DamageKey, 1f) * PhaseDamage();
        if (Boss != null && victim is Player p)
        {
            var list = Boss.phases.Count == 0 ? null : Boss.phases[Mathf.Clamp(Phase, 0, Boss.phases.Count - 1)].abilities.Select(Boss.Ability).FirstOrDefault(x => x != null && x.type == "sunder");
            var zn = p.GetComponent<ZNetView>();
            if (list != null && zn != null && zn.IsValid())
            {
                var key = zn.GetZDO().m_uid;
                double now = Now;
                int cur = _stackUntil.TryGetValue(key, out var u) && now < u && _stacks.TryGetValue(key, out var x) ? x : 0;
                ready *= 1f + list.perStack * cur;
                _stacks[key] = cur + 1;
                _stackUntil[key] = now + list.duration;
                // Notices go out at most once a second per player. From swapAt stacks they show
                // centrally, and the room-wide swap call happens only when the count equals swapAt
                // exactly.
                if (!_stackNote.TryGetValue(key, out var last) || Time.time - last > 1f)
                {
                    _stackNote[key] = Time.time;
                    bool swap = list.swapAt > 0 && cur + 1 >= list.swapAt;
                    p.Message(swap ? MessageHud.MessageType.Center : MessageHud.MessageType.TopLeft,
                        string.Format("{0} x{1}: +{2}% damage taken from {3}", list.name, cur + 1, Mathf.RoundToInt(list.perStack * (cur + 1) * 100), Boss.name) + (swap ? ". Swap tanks!" : ""));
                    if (swap && cur + 1 == list.swapAt) Yell(string.Format("{0} has {1} stacks of {2}: swap tanks!", p.GetPlayerName(), cur + 1, list.name), MessageHud.MessageType.TopLeft);
                    RaidClient.SendDebuff(zn.GetZDO().GetOwner(), list, Boss.name, cur + 1, list.duration);
                }
            }
        }
        // The damage is left untouched when the factor is within 0.001 of 1.
        if (Mathf.Abs(ready - 1f) > 0.001f) hit.m_damage.Modify(ready);
    }

    /// <summary>
    /// Only unexpired stacks, keyed by the ZDOID's string form.
    /// </summary>
    public Dictionary<string, int> Stacks()
    {
        double now = Now;
        return _stacks.Where(kv => _stackUntil.TryGetValue(kv.Key, out var u) && now < u).ToDictionary(kv => kv.Key.ToString(), kv => kv.Value);
    }

    /// <summary>
    /// Reaches everyone within the larger room dimension plus 30, or 60 without a room.
    /// </summary>
    void Yell(string text, MessageHud.MessageType type = MessageHud.MessageType.Center)
    {
        var r = Room;
        float radius = r != null ? Mathf.Max(r.w, r.d) + 30f : 60f;
        Player.MessageAllInRange(transform.position, radius, type, text, null);
    }

    /// <summary>
    /// Players owned by this peer get the effect played locally; others get it by a routed RPC to
    /// their owner. Nothing happens when both names are empty.
    /// </summary>
    static void Fx(List<Player> audience, string fx, string sfx, Vector3 at)
    {
        if (string.IsNullOrEmpty(fx) && string.IsNullOrEmpty(sfx)) return;
        foreach (var p in audience)
        {
            var nv = p.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) continue;
            long owner = nv.GetZDO().GetOwner();
            if (owner == ZNet.GetUID()) RaidClient.PlayFx(fx, sfx, at);
            else if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(owner, "ValheimMMO_RaidFx", fx ?? "", sfx ?? "", at);
        }
    }

    /// <summary>
    /// Update throttle time plus wipe and outside timers, all in seconds.
    /// </summary>
    float _next, _wipeTimer, _outsideTimer;
    Character _c;
    ZNetView _nview;
    BaseAI _ai;
}
