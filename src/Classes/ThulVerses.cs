using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using ValheimMMO.Classes;
using ValheimMMO.Party;
using ValheimMMO.Server;
using ValheimMMO.Stats;

namespace ValheimMMO.Classes
{
    /// <summary>
    /// A Thul's verses are buffs, not damage: they strengthen the caster's party. The caster
    /// applies the verse to themselves, asks the server to relay it to the party members in reach,
    /// and the server checks the caster's saved class, level, range, rate and lockouts before the
    /// recipient's own client applies it to their own local character.
    /// </summary>
    public static class ThulVerses
    {
        /// <summary>
        /// Both ends must use these exact names; Tick registers the handlers under them.
        /// </summary>
        public const string RequestRpc = "ValheimMMO_VerseRequest";
        public const string ApplyRpc = "ValheimMMO_VerseApply";

        /// <summary>How far a verse reaches.</summary>
        public const float Range = 40f;

        /// <summary>The drift allowance on top of the range for the server's distance check.</summary>
        const float RangeSlack = 15f;

        /// <summary>How long apart two identical verses from one caster still count as one press
        /// spread across several party members.</summary>
        const float CastWindow = 2.5f;

        /// <summary>The share of the bare cooldown the server enforces between two casts.</summary>
        const float CooldownShare = 0.5f;

        /// <summary>How many verse requests one caster peer may send per 10 seconds.</summary>
        const int PerTenSeconds = 40;

        /// <summary>The default strength ceiling of a verse.</summary>
        public const float MaxStrength = 2f;

        public const string Iron = "thul_iron";
        public const string Blood = "thul_blood";
        public const string Mead = "thul_mead";
        public const string WhaleRoad = "thul_whaleroad";
        public const string Whetting = "thul_whetting";
        public const string Whetted = "thul_whetted";

        /// <summary>How long a whetted player can't be whetted again (doubled in PvP).</summary>
        public const float WhettedSeconds = 300f;
        public const float WhettedSecondsPvp = 600f;

        /// <summary>Blood Verse's critical chance bonus from rank 3 on.</summary>
        public const float BloodFullCrit = 5f;

        public const float VerseSeconds = 6f;
        public const float NightCone = 12f;
        public const float NightFear = 2f;
        public const float WhaleRoadPct = 25f;
        public const float WhettingHaste = 15f;

        /// <summary>One verse's fixed data.</summary>
        public sealed class Def
        {
            public string Id;
            public string Name;
            public string Icon;
            public string Text;
            public int MinLevel;
            public int MaxTargets;
            public float Cooldown;
            public float MaxSeconds;

            /// <summary>Who the verse reaches (BuffReach).</summary>
            public BuffScope Scope;

            /// <summary>The strength ceiling a cast is clamped to.</summary>
            public float StrengthCap = MaxStrength;
        }

        /// <summary>Percent per rank index 0..2.</summary>
        public static readonly float[] IronPct = { 5f, 8f, 12f };
        public static readonly float[] BloodPct = { 4f, 6f, 9f };
        public static readonly float[] MeadPct = { 5f, 8f, 12f };
        public static readonly float[] NightPct = { 5f, 8f, 12f };

        public static readonly Dictionary<string, Def> Table = new Dictionary<string, Def>
        {
            [Iron] = new Def { Id = Iron, Name = "Iron Verse", Icon = "ShieldBronzeBuckler",
                Text = "Less damage taken", MinLevel = 5, MaxTargets = 5, Cooldown = 3f, MaxSeconds = 12f },
            [Blood] = new Def { Id = Blood, Name = "Blood Verse", Icon = "TrophyBoar",
                Text = "More damage dealt", MinLevel = 5, MaxTargets = 5, Cooldown = 3f, MaxSeconds = 12f },
            [Mead] = new Def { Id = Mead, Name = "Mead Verse", Icon = "MeadHealthMinor",
                Text = "Healing over time", MinLevel = 5, MaxTargets = 5, Cooldown = 3f, MaxSeconds = 12f },
            [WhaleRoad] = new Def { Id = WhaleRoad, Name = "Whale-Road", Icon = "Feathers",
                Text = "Faster running and swimming", MinLevel = 10, MaxTargets = 5, Cooldown = 60f,
                MaxSeconds = 6f, StrengthCap = 1f },
            [Whetting] = new Def { Id = Whetting, Name = "Whetting", Icon = "TrophyEikthyr",
                Text = "+15% Haste", MinLevel = 26, MaxTargets = 40, Cooldown = 300f,
                MaxSeconds = 12f, StrengthCap = 1f, Scope = BuffScope.Raid },
        };

        /// <summary>
        /// These diagnostics are read by Status.
        /// </summary>
        public static string LastReceived = "";
        public static string LastRefusal = "";
        public static string LastReach = "";

        /// <summary>Times of recent verse requests per caster peer, for the rate limit.</summary>
        static readonly Dictionary<long, Queue<float>> Recent = new Dictionary<long, Queue<float>>();

        /// <summary>The last cast of each verse per caster: a press spread across a party arrives
        /// as separate relays, and the window counts them as one.</summary>
        sealed class Cast
        {
            public float At;
            public int Targets;
        }

        /// <summary>
        /// Keyed "caster:verse id"; see Check.
        /// </summary>
        static readonly Dictionary<string, Cast> Casts = new Dictionary<string, Cast>();

        /// <summary>Players the server last whetted, and when the lockout runs out: Whetting.</summary>
        static readonly Dictionary<string, float> WhettedUntil = new Dictionary<string, float>();

        /// <summary>Test stand-ins for the saved character record, by player name.</summary>
        sealed class TestCaster
        {
            public string ClassId;
            public int Level;
        }
        static readonly Dictionary<string, TestCaster> TestCasters = new Dictionary<string, TestCaster>();
        public static long Relayed;
        public static long Refused;

        public static void TestSetCaster(string name, string classId, int level)
        {
            // A null or empty class removes the entry, so that name falls back to the saved
            // record.
            if (string.IsNullOrEmpty(classId)) TestCasters.Remove(name);
            else TestCasters[name] = new TestCaster { ClassId = classId, Level = level };
        }

        public static void TestReset()
        {
            Casts.Clear(); Recent.Clear(); WhettedUntil.Clear();
            Relayed = Refused = 0; LastRefusal = LastReceived = "";
        }

        static ZRoutedRpc _registeredOn;

        /// <summary>Lets StaveLine poll its party blocks and registers the RPCs once per
        /// routed-RPC instance.</summary>
        public static void Tick()
        {
            StaveLine.PollPartyBlocks();

            // Forgetting the instance makes the next one register afresh.
            if (ZRoutedRpc.instance == null) { _registeredOn = null; return; }
            // Handlers are registered once per routed-RPC instance; a new instance, such as after
            // reconnecting, registers again.
            if (_registeredOn == ZRoutedRpc.instance) return;
            _registeredOn = ZRoutedRpc.instance;
            _registeredOn.Register<ZPackage>(RequestRpc, RPC_Request);
            _registeredOn.Register<ZPackage>(ApplyRpc, RPC_Apply);
            // Rate and cast history start empty with each new instance; WhettedUntil and the
            // counters are kept.
            Recent.Clear();
            Casts.Clear();
        }

        /// <summary>
        /// Local entry point: buffs the caster, then asks the server to relay the verse to the
        /// party members in reach. Returns the names of members it reached.
        /// </summary>
        public static List<string> Give(Player caster, string id, int tier, float strength, float seconds)
        {
            var done = new List<string>();
            Def def;
            if (caster == null || !Table.TryGetValue(id, out def)) return done;
            // Whale-Road asked at strength 1.5 for 10 s becomes strength 1 for 6 s.
            strength = Mathf.Clamp(strength, 0.01f, def.StrengthCap);
            seconds = Mathf.Clamp(seconds, 1f, def.MaxSeconds);

            // The caster is always buffed first, with or without a party.
            ApplyHere(caster, id, tier, strength, seconds, null);

            if (!PartyManager.InParty || ZRoutedRpc.instance == null || ZNet.instance == null)
            {
                LastReach = id + "|self";
                return done;
            }

            // The caster is skipped because the verse was already applied locally, and the server
            // refuses a request on oneself.
            long mine = ZDOMan.GetSessionID();
            foreach (long sessionId in BuffReach.Peers(def.Scope, caster.transform.position, Range))
            {
                // This uses continue rather than break, so once MaxTargets others are reached the
                // rest are skipped. The caster is not counted, so Iron reaches up to 5 others plus
                // the caster.
                if (sessionId == 0 || sessionId == mine || done.Count >= def.MaxTargets) continue;
                Request(sessionId, id, tier, strength, seconds);
                // A session with no matching party member is listed under an empty name, so the
                // list still counts every request sent.
                done.Add(PartyManager.Members.FirstOrDefault(m => m.PeerId == sessionId)?.Name ?? "");
            }
            // LastReach holds "verse id|scope label|names", or "verse id|self" when only the
            // caster was buffed.
            LastReach = id + "|" + BuffReach.Label(def.Scope) + "|" + string.Join(",", done.ToArray());
            return done;
        }

        /// <summary>Asks the server to put a verse on the given peer.</summary>
        public static void Request(long target, string id, int tier, float strength, float seconds)
        {
            // Fields are written in the order RPC_Request reads them: long, string, int, single,
            // single.
            var pkg = new ZPackage();
            pkg.Write(target);
            pkg.Write(id ?? "");
            pkg.Write(tier);
            pkg.Write(strength);
            pkg.Write(seconds);
            ZRoutedRpc.instance.InvokeRoutedRPC(RequestRpc, new object[] { pkg });
        }

        /// <summary>Server: a caster asks to put a verse on a member of their group.</summary>
        static void RPC_Request(long sender, ZPackage pkg)
        {
            // A request that reaches a client is ignored.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

            long target; string id; int tier; float strength, seconds;
            // A short or malformed package counts as refused, with no log line and no LastRefusal.
            try
            {
                target = pkg.ReadLong();
                id = pkg.ReadString();
                tier = pkg.ReadInt();
                strength = pkg.ReadSingle();
                seconds = pkg.ReadSingle();
            }
            catch (Exception)
            {
                Refused++;
                return;
            }

            var from = ZNet.instance.GetPeer(sender);
            var to = ZNet.instance.GetPeer(target);

            Def def;
            string refused = Check(sender, target, from, to, id, tier, ref strength, ref seconds, out def);
            if (refused != null)
            {
                Refused++;
                LastRefusal = refused;
                Plugin.Log.LogInfo("Thul verses: " + (from?.m_playerName ?? sender.ToString()) + " -> " +
                                   (to?.m_playerName ?? "?") + " '" + id + "' refused (" + refused + ")");
                return;
            }

            // The lockout is stamped only after every check has passed, by recipient name. It runs
            // 300 s from the relay, or 600 s in an arena match or PvP zone.
            if (id == Whetting)
                WhettedUntil[to.m_playerName ?? ""] =
                    Time.time + (InPvp(to) ? WhettedSecondsPvp : WhettedSeconds);

            var apply = new ZPackage();
            apply.Write(id);
            // Check already held the tier to 0..2, and the recipient clamps it again on its side.
            apply.Write(Mathf.Clamp(tier, 0, 2));
            apply.Write(strength);
            apply.Write(seconds);
            // The caster's name goes along so the recipient can announce who gave the verse.
            apply.Write(from.m_playerName ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC(target, ApplyRpc, new object[] { apply });
            Relayed++;
        }

        /// <summary>Inside an arena match or a PvP zone, where a whetting's lockout is doubled.</summary>
        static bool InPvp(ZNetPeer p)
        {
            // A missing peer counts as outside PvP.
            return p != null &&
                   (Battlegrounds.BgServer.MatchOf(p.m_playerName) != null ||
                    Pvp.PvpZones.At(p.GetRefPos()) != null);
        }

        /// <summary>
        /// Server-side judgement of a verse request: returns the reason for a refusal, or null.
        /// Judges the caster's saved class and level rather than the client's claim, and clamps
        /// the strength and length to the verse's limits.
        /// </summary>
        static string Check(long sender, long target, ZNetPeer from, ZNetPeer to,
                            string id, int tier, ref float strength, ref float seconds, out Def def)
        {
            def = null;

            if (id == null || !Table.TryGetValue(id, out def)) return "not a Thul effect";
            // Seconds are only checked for NaN here; an infinite length is clamped into
            // 1..MaxSeconds at the end. The tier must be a rank index from 0 to 2.
            if (float.IsNaN(strength) || float.IsInfinity(strength) || strength <= 0f ||
                float.IsNaN(seconds) || tier < 0 || tier > 2)
                return "not a real strength, tier or length";
            // The caster's own copy is applied locally by Give and never goes through the server.
            if (sender == target) return "on yourself";

            if (from == null || to == null || !from.IsReady() || !to.IsReady()) return "a player is not online";

            // The gap uses the server's reference positions, with slack for movement between cast
            // and arrival, so up to 40 + 15 = 55 m passes.
            float gap = Vector3.Distance(from.GetRefPos(), to.GetRefPos());
            if (gap > Range + RangeSlack) return "too far apart";

            // The rate is charged here, before the class, level, side and cooldown checks, so a
            // request those refuse still uses up the caster's budget.
            if (!Allow(sender)) return "too many at once";

            // The saved character decides class and level, not the caster's client.
            string classId;
            int level;
            TestCaster test;
            // An entry in TestCasters under the caster's name overrides the saved record.
            if (TestCasters.TryGetValue(from.m_playerName ?? "", out test))
            {
                classId = test.ClassId; level = test.Level;
            }
            else
            {
                var record = ValheimMMO.Server.CharacterServer.ByName(from.m_playerName);
                if (record == null) return "no saved character";
                classId = record.ClassId; level = record.Level;
            }
            // The class is compared without regard to case.
            if (!string.Equals(classId, "thul", StringComparison.OrdinalIgnoreCase))
                return "wrong class (" + classId + ")";
            if (level < def.MinLevel) return "level " + level + " is below " + def.MinLevel;

            string wrongSide = AllyBuffs.WrongSide(from.m_playerName, to.m_playerName,
                                                   from.GetRefPos(), to.GetRefPos());
            if (wrongSide != null) return wrongSide;

            if (id == Whetting)
            {
                float until;
                if (WhettedUntil.TryGetValue(to.m_playerName ?? "", out until) && Time.time < until)
                    return "whetted (lockout)";
            }

            // Keyed by caster name and verse, so each verse keeps its own window. A peer without a
            // name falls back to its session id.
            string key = (from.m_playerName ?? sender.ToString()) + ":" + id;
            float now = Time.time;
            // The server enforces half the bare cooldown, so Iron's 3 s becomes 1.5 s and
            // Whetting's 300 s becomes 150 s.
            float window = def.Cooldown * CooldownShare;
            Cast last;
            if (Casts.TryGetValue(key, out last))
            {
                // A request within 2.5 s of the press's first relay belongs to the same press. At
                // is not moved, so the window runs from that first relay and allows at most
                // MaxTargets relays.
                if (now - last.At <= CastWindow)
                {
                    if (last.Targets >= def.MaxTargets) return "more targets than one cast has";
                    last.Targets++;
                }
                else
                {
                    // A later request starts a new press once the shortened cooldown has passed. A
                    // second Whetting 100 s after the first is refused with "cooldown (50 s
                    // left)".
                    if (now - last.At < window)
                        return "cooldown (" + (window - (now - last.At)).ToString("0") + " s left)";
                    last.At = now;
                    last.Targets = 1;
                }
            }
            else
            {
                // Past 4096 entries the whole history is dropped, which clears every cast window
                // and cooldown at once.
                if (Casts.Count > 4096) Casts.Clear();
                Casts[key] = new Cast { At = now, Targets = 1 };
            }

            strength = Mathf.Min(strength, def.StrengthCap);

            seconds = Mathf.Clamp(seconds, 1f, def.MaxSeconds);
            return null;
        }

        /// <summary>Sliding window of recent verse accepts per sender.</summary>
        static bool Allow(long sender)
        {
            float now = Time.time;
            Queue<float> times;
            if (!Recent.TryGetValue(sender, out times)) Recent[sender] = times = new Queue<float>();
            while (times.Count > 0 && now - times.Peek() > 10f) times.Dequeue();
            // Entries older than 10 s have dropped out above. The 41st request within 10 s is
            // refused and not recorded.
            if (times.Count >= PerTenSeconds) return false;
            times.Enqueue(now);
            return true;
        }

        /// <summary>Client: the server relays a verse to this player.</summary>
        static void RPC_Apply(long sender, ZPackage pkg)
        {
            // Runs only on clients; the server never applies a relayed verse itself.
            if (ZNet.instance == null || ZNet.instance.IsServer()) return;

            var server = ZNet.instance.GetServerPeer();
            // Only a package sent by the server peer is applied, so another client can't send
            // ApplyRpc straight to this one.
            if (server == null || sender != server.m_uid) return;

            string id = pkg.ReadString();
            int tier = pkg.ReadInt();
            float strength = pkg.ReadSingle();
            float seconds = pkg.ReadSingle();
            string from = pkg.ReadString();

            Player p = Player.m_localPlayer;
            // A dead player or an unknown verse id drops the relay.
            if (p == null || p.IsDead() || !Table.ContainsKey(id)) return;

            // The strength is also held to this client's own table cap.
            ApplyHere(p, id, Mathf.Clamp(tier, 0, 2), Mathf.Clamp(strength, 0.01f, Table[id].StrengthCap), seconds, from);
        }

        /// <summary>Shared by Give and the RPC: put the verse on the local player and announce it.</summary>
        static void ApplyHere(Player p, string id, int tier, float strength, float seconds, string fromName)
        {
            Def def = Table[id];
            seconds = Mathf.Clamp(seconds, 1f, def.MaxSeconds);

            // A whetted player can't be whetted again until the lockout ends.
            if (id == Whetting && Buffs.IsActive(Whetted))
            {
                LastReceived = def.Name + ": whetted";
                return;
            }

            // A stronger copy of the same verse already held is kept.
            Buffs.Result offered = Buffs.Offer(id, seconds, strength, tier + 1);
            // Offer receives the rank as tier + 1, so tier 2 is the rank 3 that AddStats checks
            // for Blood's critical bonus.
            if (offered == Buffs.Result.AlreadyStronger)
            {
                LastReceived = def.Name + (fromName != null ? " from " + fromName : "") + ": kept mine";
                return;
            }

            // Healing starts only when Offer accepted the verse. Strength 2 gives 2 × 10 / 100 / 3
            // ≈ 0.067 per tick over 3 ticks, and 12 s gives 4 as the last argument.
            if (id == Mead) Combat.Hot(p, strength * 10f / 100f / 3f, 3, seconds / 3f);

            if (id == Whetting)
            {
                // The local Whetted mark lasts the buff plus 300 s, in PvP too. The server keeps
                // its own lockout in WhettedUntil.
                Buffs.Add(Whetted, seconds + WhettedSeconds);
                AbilityFx.ShowBuffPublic(p, Whetted, "Whetted", "Can't be whetted again for a while", "Obsidian", seconds + WhettedSeconds);
            }

            // This shows the remaining time the buff table holds after Offer, not the seconds
            // asked for.
            AbilityFx.ShowBuffPublic(p, id, def.Name, def.Text, def.Icon, Buffs.Remaining(id));
            // Needed so the next stat computation picks up the changed buff.
            StatCalculator.Invalidate();

            LastReceived = def.Name + (fromName != null ? " from " + fromName : "");
            // Self-casts carry no name, so they bring no message.
            if (fromName != null)
                p.Message(MessageHud.MessageType.TopLeft, fromName + " gave you " + def.Name);
        }

        /// <summary>What the verses on this client's own buff table add to StatCalculator.</summary>
        public static float TakenMultiplier()
        {
            if (!Buffs.IsActive(Iron)) return 1f;
            // Strength 1 gives 0.9 and strength 2 gives 0.8; the 0.75 floor is reached only at
            // strength 2.5.
            return Mathf.Max(0.75f, 1f - Buffs.StrengthOf(Iron) * 0.10f);
        }

        public static float DamageBonus()
        {
            if (!Buffs.IsActive(Blood)) return 0f;
            // Strength 2 gives +0.2.
            return Buffs.StrengthOf(Blood) * 0.10f;
        }

        public static float SpeedBonus()
        {
            if (!Buffs.IsActive(WhaleRoad)) return 0f;
            // Whale-Road is capped at strength 1, so the bonus is at most 1 × 25 / 100 = 0.25.
            return Buffs.StrengthOf(WhaleRoad) * WhaleRoadPct / 100f;
        }

        /// <summary>Adds Blood Verse's rank-3 critical chance and Whetting's haste to the sheet
        /// (StatCalculator.Compute).</summary>
        public static void AddStats(StatSheet total)
        {
            if (Buffs.IsActive(Blood) && Buffs.RankOf(Blood) >= 3)
                total[StatType.Crit] += BloodFullCrit;
            // Whetting adds 15 × strength, which is at most 15 since its cap is 1.
            if (Buffs.IsActive(Whetting))
                total[StatType.Haste] += WhettingHaste * Buffs.StrengthOf(Whetting);
        }

        public static object Status() => new { Relayed, Refused, LastRefusal, LastReceived, LastReach };
    }
}
