using System.Linq;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Party;
using ValheimMMO.WowHud;

namespace ValheimMMO.Classes;

/// <summary>
/// What a cast does to the caster's body: slower movement while the bar runs
/// and, when the cast faces its target, turning toward it.
/// </summary>
[HarmonyPatch]
internal static class CastPatches
{
    /// <summary>Tells the ability runner when the local player starts an attack.</summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    [HarmonyPostfix]
    private static void Humanoid_StartAttack(Humanoid __instance, bool __result)
    {
        // Only attacks that actually started, and only those of the local player, reach the
        // runner.
        if (__result && __instance is Player p && p == Player.m_localPlayer)
        {
            AbilityRunner.OnAttackStarted(p);
        }
    }

    /// <summary>Slows jogging while a cast lets the caster move.</summary>
    [HarmonyPatch(typeof(Player), "GetJogSpeedFactor")]
    [HarmonyPostfix]
    private static void Player_GetJogSpeedFactor(Player __instance, ref float __result)
    {
        Slow(__instance, ref __result);
    }

    /// <summary>Slows running the same way.</summary>
    [HarmonyPatch(typeof(Player), "GetRunSpeedFactor")]
    [HarmonyPostfix]
    private static void Player_GetRunSpeedFactor(Player __instance, ref float __result)
    {
        Slow(__instance, ref __result);
    }

    private static void Slow(Player p, ref float factor)
    {
        AbilityRunner.CastState c = AbilityRunner.Casting;
        // Runs for both jog and run speed. The multiplier applies only to the casting player and
        // only when the cast allows moving.
        if (c != null && c.Player == p && AbilityRunner.MovesWhileCasting(c))
        {
            factor *= AbilityRunner.CastMoveSpeed;
        }
    }

    /// <summary>The caster of a cast that follows its target.</summary>
    private static bool CastingHere(Character ch, out Player p)
    {
        p = ch as Player;
        AbilityRunner.CastState c = AbilityRunner.Casting;
        // Only the local player's own cast counts. Other players' characters are never steered
        // here.
        return p != null && p == Player.m_localPlayer && c != null && c.Player == p;
    }

    /// <summary>
    /// Turns the caster to face a character on the ground plane, and the
    /// rigidbody with it so the next physics step does not turn it back.
    /// </summary>
    internal static bool TurnTo(Player p, Character c)
    {
        if (p == null || c == null || c == p)
        {
            return false;
        }
        Vector3 dir = c.transform.position - p.transform.position;
        dir.y = 0f;
        // Under 0.1 m of horizontal distance the direction is too short to give a usable rotation,
        // so the facing is left alone.
        if (dir.sqrMagnitude < 0.01f)
        {
            return false;
        }
        Quaternion rot = Quaternion.LookRotation(dir.normalized);
        p.transform.rotation = rot;
        Rigidbody rb = p.GetComponent<Rigidbody>();
        if (rb != null)
        {
            // The rigidbody rotation is set as well; otherwise the next physics step turns the
            // body back.
            rb.rotation = rot;
        }
        return true;
    }

    /// <summary>The character a cast faces: the selected target, else the tracked enemy, else the enemy in front.</summary>
    private static Character FaceTarget(Player p)
    {
        AbilityRunner.CastState c = AbilityRunner.Casting;
        // The target is picked once per cast, and FaceAtFound is set before the lookup so later
        // frames skip it. Changing the selection mid-cast does not redirect the caster. Callers
        // reach this only after CastingHere has confirmed Casting is not null.
        if (!c.FaceAtFound)
        {
            c.FaceAtFound = true;
            Character ch = TargetTracker.Selected;
            if (ch == null || ch == p || ch.IsDead())
            {
                ch = TargetTracker.Enemy(p);
            }
            if (ch == null || ch == p || ch.IsDead())
            {
                ch = Combat.FrontTarget(p, 30f, 30f);
            }
            c.FaceAt = ch != null && ch != p ? ch : null;
        }
        // A chosen target that dies stops the facing for the rest of the cast. No replacement
        // target is picked.
        return c.FaceAt == null || c.FaceAt.IsDead() ? null : c.FaceAt;
    }

    /// <summary>The camera follows the facing while a cast is meant to watch what it channels at.</summary>
    [HarmonyPatch(typeof(Player), "AlwaysRotateCamera")]
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Low)]
    private static void Player_AlwaysRotateCamera(Player __instance, ref bool __result)
    {
        if (!CastingHere(__instance, out Player p))
        {
            return;
        }
        // Other facing modes leave the game's choice untouched. With low priority this postfix
        // runs after most others, so its value tends to win.
        switch (AbilityRunner.CastFacing)
        {
            case AbilityRunner.CastFacingMode.Target:
                // Always on while the cast holds a facing target.
                if (FaceTarget(p) != null)
                {
                    __result = true;
                }
                break;
            case AbilityRunner.CastFacingMode.Free:
                // While the caster moves, the camera does not drag the body around.
                if (MoveDir(p).magnitude > 0.1f)
                {
                    __result = false;
                }
                break;
        }
    }

    private static readonly AccessTools.FieldRef<Character, Quaternion> LookYaw =
        AccessTools.FieldRefAccess<Character, Quaternion>("m_lookYaw");
    private static readonly AccessTools.FieldRef<Character, Vector3> MoveDir =
        AccessTools.FieldRefAccess<Character, Vector3>("m_moveDir");

    /// <summary>The body turns toward the target while it is held.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.UpdateRotation))]
    [HarmonyPrefix]
    private static void Character_UpdateRotation(Character __instance,
        out Quaternion? __state)
    {
        __state = null;
        if (AbilityRunner.CastFacing != AbilityRunner.CastFacingMode.Target
            || !CastingHere(__instance, out Player p))
        {
            return;
        }
        Character t = FaceTarget(p);
        if (t == null)
        {
            return;
        }
        Vector3 dir = t.transform.position - p.transform.position;
        dir.y = 0f;
        if (dir.sqrMagnitude < 0.01f)
        {
            return;
        }
        // Swaps the character's look yaw for the direction to the target just for the length of
        // UpdateRotation, so the body turns toward the target. The player's own look direction is
        // kept in __state and put back afterwards. A null __state means nothing was swapped.
        __state = LookYaw(p);
        LookYaw(p) = Quaternion.LookRotation(dir.normalized);
    }

    /// <summary>
    /// A finalizer rather than a postfix, because it also runs when UpdateRotation throws. Without
    /// it, an exception would leave the look yaw pointing at the cast target.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.UpdateRotation))]
    [HarmonyFinalizer]
    private static void Character_UpdateRotation_Done(Character __instance,
        Quaternion? __state)
    {
        if (__state.HasValue)
        {
            // Restores only what the prefix replaced. Characters that were not turned keep their
            // yaw untouched.
            LookYaw(__instance) = __state.Value;
        }
    }
}

/// <summary>
/// Keeps the game menu from reacting to an Esc that an ability, the target
/// frame or an open window already used this frame.
/// </summary>
[HarmonyPatch]
internal static class MenuEscPatch
{
    private static System.Reflection.MethodBase TargetMethod()
    {
        return AccessTools.Method(typeof(Menu), "Update");
    }

    private static bool Prepare()
    {
        // If Menu.Update cannot be found, the patch is skipped instead of failing to apply.
        return TargetMethod() != null;
    }

    private static bool Prefix()
    {
        // Returning false skips Menu.Update for the whole frame whenever any of the three used Esc
        // in it.
        return !AbilityRunner.EscUsedThisFrame()
            && !TargetTracker.EscUsedThisFrame()
            && ValheimMMO.UI.Pad.MmoWindowStack.EscConsumedFrame != Time.frameCount;
    }
}

/// <summary>
/// Shields, Guardian Spirit and Rallying Cry cast on other players.
///
/// The caster's client picks the friendly target and asks the server. The server
/// checks the request (enabled, an ally ability, the caster's saved class and
/// level, both players online and close, the same side, a rate limit and a
/// cooldown of its own), cuts a shield down to its cap, and relays the grant to
/// the target's client, which applies it. Refusals are counted, and a caster
/// refused again and again goes to the audit log.
/// </summary>
public static class AllyBuffs
{
    private const string RequestRpc = "ValheimMMO_AllyRequest";
    private const string ApplyRpc = "ValheimMMO_AllyApply";

    public const float Range = 40f;
    private const float RangeSlack = 15f;
    /// <summary>Seconds after a cast in which further targets of the same cast are accepted.</summary>
    private const float CastWindow = 2.5f;
    /// <summary>Most requests the server accepts from one client in any 10 s.</summary>
    private const int PerTenSeconds = 40;
    /// <summary>Refusals a caster gets away with before the server logs them in detail.</summary>
    private const int RefusalsToFlag = 5;

    private static BepInEx.Configuration.ConfigEntry<bool> _enabled;
    private static BepInEx.Configuration.ConfigEntry<float> _amountFactor;
    private static BepInEx.Configuration.ConfigEntry<float> _cooldownFraction;
    private static BepInEx.Configuration.ConfigEntry<float> _rallyDamage;
    private static ZRoutedRpc _registeredOn;

    public static long Relayed;
    public static long Refused;
    public static long Clamped;

    public static void Bind(BepInEx.Configuration.ConfigFile config)
    {
        _enabled = ValheimMMO.Core.ServerConfig.Bind(config, "AllyBuffs", "Enabled", true, "Shields, Guardian Spirit and Rallying Cry can be cast on other players. Off: they stay on the caster, nothing else changes");
        _amountFactor = ValheimMMO.Core.ServerConfig.Bind(config, "AllyBuffs", "AmountFactor", 4f, "The most a shield on another player may absorb, as a multiple of its base size at the caster's level (room for Intellect, gear and talents; more is cut down and counted as a refusal)", new BepInEx.Configuration.AcceptableValueRange<float>(1f, 20f));
        _cooldownFraction = ValheimMMO.Core.ServerConfig.Bind(config, "AllyBuffs", "CooldownFraction", 0.5f, "A caster may give the same ally effect again after this share of the ability's cooldown (haste and talents shorten real cooldowns)", new BepInEx.Configuration.AcceptableValueRange<float>(0.1f, 1f));
        _rallyDamage = ValheimMMO.Core.ServerConfig.Bind(config, "AllyBuffs", "RallyDamage", 0.10f, "Damage bonus of the Rallying Cry that party members get from a Battle Cry (10 s)", new BepInEx.Configuration.AcceptableValueRange<float>(0f, 0.5f));
    }
    /// <summary>
    /// False until Bind has run.
    /// </summary>
    public static bool Enabled { get { return _enabled != null && _enabled.Value; } }
    /// <summary>Flips the switch and resyncs its config file.</summary>
    public static void TestSetEnabled(bool on)
    {
        // Does nothing before Bind.
        if (_enabled == null) { return; }
        _enabled.Value = on;
        ValheimMMO.Server.AdminApi.Resync(_enabled.ConfigFile);
    }
    /// <summary>Bonus damage of a party member's Rallying Cry.</summary>
    public static float RallyDamage { get { return _rallyDamage != null ? _rallyDamage.Value : 0.10f; } }
    /// <summary>True for table entries marked as world buffs.</summary>
    public static bool IsWorldBuff(string id)
    {
        Def d;
        return id != null && Table.TryGetValue(id, out d) && d.WorldBuff;
    }
    /// <summary>Tooltip suffix for abilities that may go on your group.</summary>
    public static string Tip { get { return Enabled ? " Cast on your friendly target, else on you." : ""; } }

    public enum Kind { Absorb, Save, Rally }

    /// <summary>One ally-capable ability.</summary>
    public sealed class Def
    {
        public string Id, Name, ClassId, Icon, Text;
        public int MinLevel;
        /// <summary>Most players one cast may reach.</summary>
        public int MaxTargets;
        public float Cooldown, MaxSeconds;
        /// <summary>Shield size at level 1.</summary>
        public float BaseAmount;
        public Kind Kind;
        /// <summary>Shield only: also applies Steady for the grant's length.</summary>
        public bool Steady;
        public BuffScope Scope;
        public bool WorldBuff;
    }

    /// <summary>
    /// Keys must equal each entry's Id. Rally looks up "rallyingcry" by key, and requests carry the
    /// Id.
    /// </summary>
    public static readonly System.Collections.Generic.Dictionary<string, Def> Table =
        new System.Collections.Generic.Dictionary<string, Def>
    {
        { "aegisrune", new Def { Id = "aegisrune", Name = "Aegis Rune", ClassId = "runeguard",
            Icon = "ShieldBanded", Text = "Absorbs damage", MinLevel = 16,
            MaxTargets = 1, Cooldown = 30f, MaxSeconds = 15f, BaseAmount = 40f, Kind = Kind.Absorb } },
        { "spiritward", new Def { Id = "spiritward", Name = "Spirit Ward", ClassId = "volva",
            Icon = "StaffShield", Text = "Absorbs damage", MinLevel = 8,
            MaxTargets = 1, Cooldown = 25f, MaxSeconds = 15f, BaseAmount = 35f, Kind = Kind.Absorb,
            Steady = true } },
        { "rimeshell", new Def { Id = "rimeshell", Name = "Rime Shell", ClassId = "stormcaller",
            Icon = "FreezeGland", Text = "Absorbs damage", MinLevel = 8,
            MaxTargets = 1, Cooldown = 35f, MaxSeconds = 20f, BaseAmount = 42f, Kind = Kind.Absorb,
            Steady = true } },
        { "guardianspirit", new Def { Id = "guardianspirit", Name = "Guardian Spirit", ClassId = "volva",
            Icon = "TrophyGhost", Text = "Saves you from death once", MinLevel = 40,
            MaxTargets = 1, Cooldown = 180f, MaxSeconds = 10f, Kind = Kind.Save } },
        { "ironwords", new Def { Id = "ironwords", Name = "Iron Words", ClassId = "thul",
            Icon = "ShieldBronzeBuckler", Text = "Absorbs damage", MinLevel = 2,
            MaxTargets = 1, Cooldown = 10f, MaxSeconds = 8f, BaseAmount = 30f, Kind = Kind.Absorb } },
        { "rallyingcry", new Def { Id = "rallyingcry", Name = "Rallying Cry", ClassId = "warrior",
            Icon = "TrophyEikthyr", Text = "+10% damage", MinLevel = 4,
            MaxTargets = 5, Cooldown = 45f, MaxSeconds = 10f, Kind = Kind.Rally,
            Scope = BuffScope.Subgroup } },
    };

    /// <summary>Rate limit, per player id, server side; old entries go first.</summary>
    private static readonly System.Collections.Generic.Dictionary<long, System.Collections.Generic.Queue<float>> Recent =
        new System.Collections.Generic.Dictionary<long, System.Collections.Generic.Queue<float>>();
    /// <summary>Recent refusals per caster, server side.</summary>
    private static readonly System.Collections.Generic.Dictionary<long, System.Collections.Generic.Queue<float>> Refusals =
        new System.Collections.Generic.Dictionary<long, System.Collections.Generic.Queue<float>>();
    /// <summary>Cooldown of each (caster, ability), server side: one cast, up to its target cap inside the window.</summary>
    private static readonly System.Collections.Generic.Dictionary<string, Cast> Casts =
        new System.Collections.Generic.Dictionary<string, Cast>();
    private sealed class Cast
    {
        /// <summary>
        /// At is when the current cast began; Targets counts the players it has reached so far.
        /// </summary>
        public float At;
        public int Targets;
    }
    /// <summary>Test stand-in for a caster's saved character.</summary>
    private sealed class TestCaster
    {
        public string ClassId;
        public int Level;
    }
    private static readonly System.Collections.Generic.Dictionary<string, TestCaster> TestCasters =
        new System.Collections.Generic.Dictionary<string, TestCaster>();

    // Client side
    /// <summary>What the HUD row reports: the last grant and the last refusal.</summary>
    public static string LastReceived = "";
    public static string LastRefusal = "";

    /// <summary>Registers the RPCs once per routed-RPC instance and starts the server-side tallies fresh.</summary>
    public static void Tick()
    {
        if (ZRoutedRpc.instance == null)
        {
            // Forgetting the instance makes the next one register even if it reuses the old
            // reference.
            _registeredOn = null;
            return;
        }
        if (_registeredOn == ZRoutedRpc.instance)
        {
            return;
        }
        _registeredOn = ZRoutedRpc.instance;
        // Registration is tied to the routed-RPC instance, so a new session registers again. The
        // server-side tallies start empty with it.
        _registeredOn.Register<ZPackage>(RequestRpc, RPC_Request);
        _registeredOn.Register<ZPackage>(ApplyRpc, RPC_Apply);
        Recent.Clear();
        Refusals.Clear();
        Casts.Clear();
    }

    /// <summary>Finds the group member and sends the grant; false means none to reach - the caller casts on itself.</summary>
    public static bool GiveToTarget(Player caster, string id, float amount, float seconds)
    {
        Def d;
        if (!Enabled || caster == null || !Table.TryGetValue(id, out d)
            || ZRoutedRpc.instance == null || ZNet.instance == null)
        {
            return false;
        }
        Player t = Combat.FriendlyTarget(caster, Range);
        if (t == null || t == caster)
        {
            return false;
        }
        long peer = OwnerOf(t);
        // 0 means the target has no valid net view. Our own session id means we own the target, so
        // there is no other client to relay to.
        if (peer == 0L || peer == ZDOMan.GetSessionID())
        {
            return false;
        }
        Request(peer, id, amount, seconds);
        // The target shows the effect too, for the length of the grant.
        SpellFx.Persist(caster, t, seconds);
        caster.Message(MessageHud.MessageType.TopLeft, d.Name + " on " + t.GetPlayerName());
        return true;
    }

    /// <summary>
    /// Rallying Cry: one request per group member near the caster, up to the
    /// ability's target cap. Returns the names of those reached.
    /// </summary>
    public static System.Collections.Generic.List<string> Rally(Player caster, float range)
    {
        System.Collections.Generic.List<string> reached = new System.Collections.Generic.List<string>();
        if (!Enabled || caster == null || ValheimMMO.Party.PartyManager.InParty == false
            || ZRoutedRpc.instance == null || ZNet.instance == null)
        {
            return reached;
        }
        Def d = Table["rallyingcry"];
        long self = ZDOMan.GetSessionID();
        foreach (long peer in BuffReach.Peers(d.Scope, caster.transform.position, range))
        {
            // Skips rather than stops, so the caster's own id and empty ids never use up a target
            // slot.
            if (peer == 0L || peer == self || reached.Count >= d.MaxTargets)
            {
                continue;
            }
            Request(peer, d.Id, 0f, d.MaxSeconds);
            // A reached peer not found in the party list is recorded with an empty name.
            reached.Add(ValheimMMO.Party.PartyManager.Members.FirstOrDefault(
                m => m.PeerId == peer)?.Name ?? "");
        }
        return reached;
    }

    public static void Request(long target, string id, float amount, float seconds)
    {
        ZPackage pkg = new ZPackage();
        // The field order here must match the reads in RPC_Request: target, id, amount, seconds.
        pkg.Write(target);
        pkg.Write(id ?? "");
        pkg.Write(amount);
        pkg.Write(seconds);
        // Sent without a target peer; RPC_Request ignores it anywhere but on the server.
        ZRoutedRpc.instance.InvokeRoutedRPC(RequestRpc, pkg);
    }

    private static long OwnerOf(Player p)
    {
        ZNetView nv = p != null ? p.GetComponent<ZNetView>() : null;
        return nv != null && nv.IsValid() ? nv.GetZDO().GetOwner() : 0L;
    }

    // Server side

    /// <summary>A client asked to give one of its casts to another player.</summary>
    private static void RPC_Request(long sender, ZPackage pkg)
    {
        // Requests are handled only on the server and only while the feature is on.
        if (ZNet.instance == null || ZNet.instance.IsServer() == false || !Enabled)
        {
            return;
        }
        long target;
        string id;
        float amount, seconds;
        // A truncated or malformed package counts as refused. It is neither logged nor counted
        // toward the audit threshold.
        try
        {
            target = pkg.ReadLong();
            id = pkg.ReadString();
            amount = pkg.ReadSingle();
            seconds = pkg.ReadSingle();
        }
        catch (System.Exception)
        {
            Refused++;
            return;
        }
        ZNetPeer from = ZNet.instance.GetPeer(sender);
        ZNetPeer to = ZNet.instance.GetPeer(target);
        // Check may lower amount through ref, and it sets d whenever it returns null.
        string why = Check(sender, target, from, to, id, ref amount, seconds, out Def d);
        if (why != null)
        {
            Refuse(sender, from, to, id, why);
            return;
        }
        ZPackage grant = new ZPackage();
        grant.Write(id);
        grant.Write(amount);
        // Seconds are clamped to 1..MaxSeconds: negative values become 1, overlong values become
        // MaxSeconds.
        grant.Write(Mathf.Clamp(seconds, 1f, d.MaxSeconds));
        grant.Write(from.m_playerName ?? "");
        ZRoutedRpc.instance.InvokeRoutedRPC(target, ApplyRpc, grant);
        Relayed++;
    }

    private static string Check(long sender, long target, ZNetPeer from, ZNetPeer to,
        string id, ref float amount, float seconds, out Def def)
    {
        def = null;
        if (id == null || !Table.TryGetValue(id, out def))
        {
            return "not an ability that goes on others";
        }
        // A zero amount is accepted only for kinds other than Absorb, which are sent with 0.
        // Infinite seconds pass this check; the relay clamps them to MaxSeconds.
        if (float.IsNaN(seconds) || float.IsNaN(amount) || float.IsInfinity(amount)
            || amount < 0f || (def.Kind == Kind.Absorb && amount <= 0f))
        {
            return "not a real amount or length";
        }
        if (sender == target)
        {
            return "on yourself";
        }
        if (from == null || to == null || !from.IsReady() || !to.IsReady())
        {
            return "a player is not online";
        }
        // 55 m is Range plus RangeSlack. The distance is measured between the reference positions
        // the server has for the two peers.
        if (Vector3.Distance(from.GetRefPos(), to.GetRefPos()) > 55f)
        {
            return "too far apart";
        }
        // Rate limiting comes after the cheap checks. Requests refused earlier never use up a
        // slot.
        if (!Allow(sender))
        {
            return "too many at once";
        }
        // The caster's class and level from the server's own save - unless a
        // test stand-in says who this client plays.
        string classId;
        int level;
        if (TestCasters.TryGetValue(from.m_playerName ?? "", out TestCaster fake))
        {
            classId = fake.ClassId;
            level = fake.Level;
        }
        else
        {
            ValheimMMO.Server.CharacterServer.Record rec =
                ValheimMMO.Server.CharacterServer.ByName(from.m_playerName);
            if (rec == null)
            {
                return "no saved character";
            }
            classId = rec.ClassId;
            level = rec.Level;
        }
        // Class ids are compared without regard to case.
        if (!string.Equals(classId, def.ClassId, System.StringComparison.OrdinalIgnoreCase))
        {
            return "wrong class (" + classId + ")";
        }
        if (level < def.MinLevel)
        {
            return "level " + level + " is below " + def.MinLevel;
        }
        string side = WrongSide(from.m_playerName, to.m_playerName,
            from.GetRefPos(), to.GetRefPos());
        if (side != null)
        {
            return side;
        }
        // Cooldown on this side, whatever the caster sends: one cast reaches up
        // to its target cap within the cast window.
        string key = sender + ":" + id;
        float now = UnityEngine.Time.time;
        // Falls back to 0.5 until Bind has run.
        float factor = _cooldownFraction != null ? _cooldownFraction.Value : 0.5f;
        float cd = def.Cooldown * factor;
        // Worked example for Rallying Cry with the default factor: cd = 45 × 0.5 = 22.5 s. The
        // first request at t = 0 opens a cast with one target. Requests up to t = 2.5 s add
        // targets up to MaxTargets 5, and a sixth is refused. From 2.5 s to 22.5 s every request
        // is refused as cooldown, and from 22.5 s on a new cast starts. The window is tested
        // first, so when cd is shorter than 2.5 s the target cap still holds inside the window.
        if (Casts.TryGetValue(key, out Cast c))
        {
            if (now - c.At <= CastWindow)
            {
                if (c.Targets >= def.MaxTargets)
                {
                    return "more targets than one cast has";
                }
                c.Targets++;
            }
            else if (now - c.At < cd)
            {
                return "cooldown (" + (cd - (now - c.At)).ToString("0") + " s left)";
            }
            else
            {
                c.At = now;
                c.Targets = 1;
            }
        }
        else
        {
            // Past 4096 (caster, ability) keys the whole table is dropped. This bounds memory, at
            // the price of forgetting every running cooldown.
            if (Casts.Count > 4096)
            {
                Casts.Clear();
            }
            Casts[key] = new Cast { At = now, Targets = 1 };
        }
        // Worked example for Aegis Rune at caster level 16: 40 × (1 + 0.1 × 15) × 4 = 40 × 2.5 × 4
        // = 400. A larger request is not refused; it is relayed at 400 and noted as a refusal.
        float cap = AmountCap(def, level);
        if (def.Kind == Kind.Absorb && amount > cap)
        {
            Clamped++;
            amount = cap;
            NoteRefusal(sender, from, "amount cut to the cap " + cap.ToString("0"));
        }
        // Guardian Spirit and Rallying Cry carry no amount, so whatever the client sent is zeroed
        // before relaying.
        if (def.Kind != Kind.Absorb)
        {
            amount = 0f;
        }
        return null;
    }

    /// <summary>
    /// Why two players may not share an ally effect: a duel, different
    /// battleground matches or teams, or a PvP zone. Null when they may.
    /// </summary>
    internal static string WrongSide(string a, string b, Vector3 posA, Vector3 posB)
    {
        if (ValheimMMO.Pvp.Duels.InDuel(a) || ValheimMMO.Pvp.Duels.InDuel(b))
        {
            return "in a duel";
        }
        ValheimMMO.Battlegrounds.BgServer.Match ma = ValheimMMO.Battlegrounds.BgServer.MatchOf(a);
        ValheimMMO.Battlegrounds.BgServer.Match mb = ValheimMMO.Battlegrounds.BgServer.MatchOf(b);
        // Outside battlegrounds, two players may share an effect only when neither stands in a PvP
        // zone.
        if (ma == null && mb == null)
        {
            if (ValheimMMO.Pvp.PvpZones.At(posA) == null && ValheimMMO.Pvp.PvpZones.At(posB) == null)
            {
                return null;
            }
            return "different sides (PvP zone)";
        }
        // Players must be in the very same match. One in a match and one outside is refused.
        if (ma == null || mb == null || ma != mb)
        {
            return "different sides (battleground)";
        }
        return ma.Players[a].Team == ma.Players[b].Team ? null : "different sides (battleground)";
    }

    /// <summary>
    /// The largest shield an ally may get from a caster of a level: the
    /// ability's base size grown by level, times AmountFactor.
    /// </summary>
    public static float HealAtLevel(int level)
    {
        // Level is clamped to 1..60, giving a growth of 1.0 at level 1 or below and 1 + 0.1 × 59 =
        // 6.9 at level 60.
        return 1f + 0.1f * (Mathf.Max(1, Mathf.Min(level, 60)) - 1);
    }

    public static float AmountCap(Def d, int level)
    {
        return d.BaseAmount * HealAtLevel(level) *
            (_amountFactor != null ? _amountFactor.Value : 4f);
    }

    /// <summary>Test seam: a caster the server has never seen. Null class: forget them again.</summary>
    public static void TestSetCaster(string name, string classId, int level)
    {
        if (string.IsNullOrEmpty(classId))
        {
            // Removing a name that was never set is a no-op.
            TestCasters.Remove(name);
            return;
        }
        TestCasters[name] = new TestCaster { ClassId = classId, Level = level };
    }

    public static void TestReset()
    {
        Casts.Clear();
        Recent.Clear();
        Refusals.Clear();
        Relayed = Refused = Clamped = 0;
        LastRefusal = LastReceived = "";
    }

    private static void Refuse(long sender, ZNetPeer from, ZNetPeer to, string id, string why)
    {
        Refused++;
        LastRefusal = why;
        Plugin.Log.LogInfo("Ally buffs: " + (from?.m_playerName ?? sender.ToString())
            + " -> " + (to?.m_playerName ?? "?") + " '" + id + "' refused (" + why + ")");
        NoteRefusal(sender, from, why);
    }

    /// <summary>A caster refused RefusalsToFlag times within a minute goes to the audit log.</summary>
    private static void NoteRefusal(long sender, ZNetPeer from, string why)
    {
        float now = UnityEngine.Time.time;
        if (!Refusals.TryGetValue(sender, out System.Collections.Generic.Queue<float> r))
        {
            Refusals[sender] = r = new System.Collections.Generic.Queue<float>();
        }
        // Sliding 60 s window: refusals older than a minute no longer count toward RefusalsToFlag.
        while (r.Count > 0 && now - r.Peek() > 60f)
        {
            r.Dequeue();
        }
        r.Enqueue(now);
        if (r.Count < RefusalsToFlag)
        {
            return;
        }
        // Cleared after a report, so another report takes five fresh refusals.
        r.Clear();
        string account = ValheimMMO.Server.CharacterServer.AccountOf(sender);
        ValheimMMO.Server.AntiCheat.Report(account,
            from?.m_playerName ?? sender.ToString(),
            "ally buff requests refused " + RefusalsToFlag + " times in a minute (last: " + why + ")",
            true);
    }

    private static bool Allow(long sender)
    {
        float now = UnityEngine.Time.time;
        if (!Recent.TryGetValue(sender, out System.Collections.Generic.Queue<float> q))
        {
            Recent[sender] = q = new System.Collections.Generic.Queue<float>();
        }
        // Sliding 10 s window per sender. A refused request is not enqueued, so flooding does not
        // lengthen the block.
        while (q.Count > 0 && now - q.Peek() > 10f)
        {
            q.Dequeue();
        }
        if (q.Count >= PerTenSeconds)
        {
            return false;
        }
        q.Enqueue(now);
        return true;
    }

    // Client side

    private static void RPC_Apply(long sender, ZPackage pkg)
    {
        if (ZNet.instance == null || ZNet.instance.IsServer() || !Enabled)
        {
            return;
        }
        ZNetPeer server = ZNet.instance.GetServerPeer();
        // Grants are taken only from the server peer. A client sending ApplyRpc directly is
        // ignored, so only requests that passed Check take effect.
        if (server == null || sender != server.m_uid)
        {
            return;
        }
        // Read order must match the writes in RPC_Request: id, amount, seconds, caster name.
        string id = pkg.ReadString();
        float amount = pkg.ReadSingle();
        float seconds = pkg.ReadSingle();
        string from = pkg.ReadString();
        Player local = Player.m_localPlayer;
        if (!Table.TryGetValue(id, out Def d) || local == null || local.IsDead())
        {
            return;
        }
        // Clamped again on receipt, so the length never exceeds the ability's MaxSeconds, whatever
        // arrived.
        seconds = Mathf.Clamp(seconds, 1f, d.MaxSeconds);
        bool refused = false;
        // Another source of the same effect does not stack: a shield at least as
        // big, or a buff at least as strong, already on us stands.
        if (d.Kind == Kind.Absorb)
        {
            // An ally's shield is capped at the largest a level 60 caster could give.
            amount = Mathf.Clamp(amount, 1f, AmountCap(d, 60));
            // A shield already absorbing at least this much stands. The new one is dropped, not
            // added on top.
            if (Combat.AbsorbLeft >= amount)
            {
                refused = true;
            }
            else
            {
                Combat.AddAbsorb(amount, seconds);
                if (d.Steady) { Combat.Steady(seconds); }
            }
        }
        else
        {
            refused = Buffs.Offer(id, seconds, 1f) == Buffs.Result.AlreadyStronger;
        }
        if (refused)
        {
            LastReceived = d.Name + " from " + from + ": kept mine";
            return;
        }
        AbilityFx.ShowBuffPublic(local, id, d.Name, d.Text, d.Icon, seconds);
        // Stats are recomputed after a grant is applied.
        ValheimMMO.Stats.StatCalculator.Invalidate();
        LastReceived = d.Name + " from " + from;
        local.Message(MessageHud.MessageType.TopLeft, from + " gave you " + d.Name);
    }

    /// <summary>Counters and last results for a status readout.</summary>
    public static object Status()
    {
        return new
        {
            enabled = Enabled,
            relayed = Relayed,
            refused = Refused,
            clamped = Clamped,
            last_refusal = LastRefusal,
            last_received = LastReceived,
            caster = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "",
            absorbing = Combat.AbsorbLeft
        };
    }
}
