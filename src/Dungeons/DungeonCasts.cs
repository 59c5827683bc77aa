using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jotunn.Managers;
using Jotunn.Entities;
using ValheimMMO.Classes;
using ValheimMMO.World;
using UnityEngine;
using HarmonyLib;

namespace ValheimMMO.Dungeons
{
    // ─── Mob Casting — the caster's loop. Abilities come from the catalogue's mobSpells[] — bolt, fear,
    // heal, shield, frenzy, summon — each with its own target rule. An interrupt locks the spell's whole
    // school for the lockout. Over the wire a casting mob carries its callout in one string — name, end
    // time, cast length, interruptible, school — and every client draws the same ring and countdown. ───
    [HarmonyPatch]
    public static class DungeonCasts
    {
        /// <summary>
        /// The end time is on the network clock, so every client counts down to the same instant;
        /// an empty value means no cast is shown.
        /// </summary>
        public const string CastKey = "ValheimMMO.D5.Cast";     // "name|endTime|castSeconds|interruptible|school"
        public const string FrenzyKey = "ValheimMMO.D5.Frenzy"; // "mult|until" — multiplier on the damage this mob deals
        public const string InterruptRpc = "ValheimMMO_D5Interrupt";
        public const float MaxLockout = 8f;
        public const float InterruptRange = 45f;

        public sealed class Caster
        {
            public DungeonServer.Run Run;
            public ZDOID Id;
            public int Pack;
            public List<MobSpellDef> Spells;
            /// <summary>
            /// NextAt, EndsAt, LockedUntil and the shield expiries are on local Time.time; only the
            /// values sent over the wire use Clock.
            /// </summary>
            public float[] NextAt;                                // per spell: ready at
            public readonly Dictionary<string, float> LockedUntil = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
            public int Casting = -1;                              // index, or -1
            public float EndsAt;
            public Character Target;
            public bool Engaged;
            public int Casts, Interrupted, Landed;
        }

        /// <summary>
        /// Keyed by the mob's ZDO id, so registering the same mob again replaces its caster and
        /// resets its cooldowns.
        /// </summary>
        static readonly Dictionary<ZDOID, Caster> Casters = new Dictionary<ZDOID, Caster>();
        static readonly Dictionary<ZDOID, float> Shields = new Dictionary<ZDOID, float>(); // mob → drain at

        public static bool AnyCasting { get { return Casters.Count > 0 && Casters.Values.Any(c => c.Casting >= 0); } }
        public static Caster Of(ZDOID id) { Caster c; return Casters.TryGetValue(id, out c) ? c : null; }
        public static IEnumerable<Caster> OfRun(DungeonServer.Run run) { return Casters.Values.Where(c => c.Run == run); }

        public static void Register(DungeonServer.Run run, Character c, int pack, List<MobSpellDef> spells)
        {
            ZDO zdo = DungeonMobs.Zdo(c);
            if (zdo == null || spells == null || spells.Count == 0) return;
            Casters[zdo.m_uid] = new Caster
            {
                Run = run, Id = zdo.m_uid, Pack = pack, Spells = spells,
                NextAt = new float[spells.Count]
            };
            // Starts with an empty callout, so a stale ring from an earlier cast isn't drawn.
            zdo.Set(CastKey, "");
        }

        public static void Forget(DungeonServer.Run run)
        {
            // The keys are copied first because a dictionary can't be changed while it is being
            // enumerated.
            foreach (var id in Casters.Where(kv => kv.Value.Run == run).Select(kv => kv.Key).ToList()) Casters.Remove(id);
        }
        public static void Clear() { Casters.Clear(); Shields.Clear(); }

        static Character Instance(ZDOID id)
        {
            var go = id.IsNone() || ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(id);
            return go == null ? null : go.GetComponent<Character>();
        }

        // The casting clock — network world time where there is one, else local time.
        static double Clock { get { return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time; } }

        static void Note(string line)
        {
            Log.Add(string.Format("{0:0.0} {1}", Time.time, line));
            // Keeps only the latest 80 lines by dropping the oldest.
            if (Log.Count > 80) Log.RemoveAt(0);
        }

        // ─── Combat ───

        public static readonly List<string> Log = new List<string>(); // recent cast events

        // Turn him toward what's winding up — what makes you BELIEVE he's casting the instant it is.
        public static bool CastingTarget(Character c, out Vector3 face)
        {
            face = Vector3.zero;
            ZDO zdo = DungeonMobs.Zdo(c);
            Caster k;
            if (zdo == null || !Casters.TryGetValue(zdo.m_uid, out k) || k.Casting < 0) return false;
            if (k.Target != null) face = k.Target.GetCenterPoint();
            return true;
        }

        public static void Tick()
        {
            float now = Time.time;
            if (Shields.Count > 0)
                foreach (var d in Shields.Where(kv => kv.Value <= now).ToList())
                {
                    Shields.Remove(d.Key);
                    var z = ZDOMan.instance?.GetZDO(d.Key);
                    if (z != null && z.GetString("ValheimMMO.D5.Boss", "").Length == 0) z.Set("ValheimMMO.D5.Shield", 0f); // a boss's own shield outlasts a ward placed on it
                }
            if (Casters.Count == 0) return;
            // This is a snapshot, because the loop removes casters from the dictionary it reads.
            foreach (var k in Casters.Values.ToList())
            {
                if (k.Run.Host.Run != k.Run) { Casters.Remove(k.Id); continue; } // the run's over, or this fight restarted without it
                Character c = Instance(k.Id);
                // A caster that isn't loaded here is kept and simply skipped until its mob
                // appears.
                if (c == null) continue;
                if (c.IsDead()) { Casters.Remove(k.Id); continue; }
                // Only the owning peer drives a caster, so one machine decides each cast.
                if (!c.IsOwner()) continue;
                try { TickCaster(k, c, now); }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Dungeons: caster " + c.m_name + ": " + ex.Message);
                    Stop(k, c); // a spell that fails to fire — no fizzle, no stuck cast
                }
            }
        }

        static void TickCaster(Caster k, Character c, float now)
        {
            // Stunned or silenced: nothing starts, and an interruptible cast is broken.
            var cc = CrowdControl.Disabled(c);
            if (cc || CrowdControl.Has(c, CcCategory.Silence))
            {
                if (k.Casting >= 0 && k.Spells[k.Casting].interruptible) Stop(k, c); // crowd control breaks an interruptible cast
                // A non-interruptible cast runs on through stun or silence, but nothing new starts
                // while disabled.
                if (k.Casting < 0) return;
            }

            // TARGET = one thing, used for every check below and for landing.
            Character melee = DungeonMobs.TargetOf(c);
            if (!(melee is Player) || DungeonMobs.Threat.Of(c) == null || CreatureAI.IsEvading(c))
            {
                // No one's fighting me — stop: cancel a cast in flight and reset the engagement, so the next
                // one starts from zero.
                if (k.Casting >= 0) Stop(k, c);
                k.Engaged = false;
                return;
            }
            if (!k.Engaged)
            {
                // First for this engagement: each spell waits out its own opening delay plus a little jitter.
                k.Engaged = true;
                for (int s = 0; s < k.Spells.Count; s++)
                    k.NextAt[s] = now + Mathf.Max(0f, k.Spells[s].first) + UnityEngine.Random.Range(0f, 1.5f);
            }

            if (k.Casting >= 0)
            { if (now >= k.EndsAt) Finish(k, c, now); return; }

            // Spells are tried in list order, so an earlier ready spell always wins over a later
            // one.
            for (int i = 0; i < k.Spells.Count; i++)
            {
                var s = k.Spells[i];
                if (now < k.NextAt[i]) continue;
                if (Locked(k, s, now)) continue;
                Character target = PickTarget(k, c, s, melee);
                // With no fitting target the spell retries a second later instead of every tick.
                if (target == null) { k.NextAt[i] = now + 1f; continue; }
                Begin(k, c, i, target, now);
                return; // one cast at a time
            }
        }

        // School lockout — an interrupt shuts the interrupted spell's whole school off for the lockout.
        static bool Locked(Caster k, MobSpellDef s, float now)
        {
            float until;
            // A spell with no school uses the "" bucket, so all school-less spells share one
            // lockout.
            return k.LockedUntil.TryGetValue(s.school ?? "", out until) && now < until;
        }

        // Healing goes to who's hurt; bolts and fears need range and line of sight; shields go on the most-hurt
        // ally, else on an ally that's fighting a player; frenzy on another ally fighting a player, else
        // yourself. If nothing fits, it waits.
        static Character PickTarget(Caster k, Character c, MobSpellDef s, Character target)
        {
            switch (s.type)
            {
                case "bolt": case "fear":
                    return target != null
                        && Vector3.Distance(target.transform.position, c.transform.position) <= s.range
                        && DungeonPulls.InSight(c, target) ? target : null;
                case "heal":
                    // The caster counts among its own allies, so a hurt healer can heal itself.
                    return Allies(k, c, s.range).Where(a => a.GetHealthPercentage() < 0.7f)
                        .OrderBy(a => a.GetHealthPercentage()).FirstOrDefault();
                case "shield":
                    Character ward = Allies(k, c, s.range).Where(a => a.GetHealthPercentage() < 0.95f)
                        .OrderBy(a => a.GetHealthPercentage()).FirstOrDefault();
                    if (ward == null)
                    {
                        if (target == null) return null;
                        // This fallback is used only while someone is targeted, and it prefers
                        // allies already fighting a player.
                        ward = Allies(k, c, s.range).OrderBy(a => DungeonMobs.TargetOf(a) is Player ? 0 : 1).FirstOrDefault();
                    }
                    return ward;
                case "frenzy":
                    return Allies(k, c, s.range).Where(a => DungeonMobs.TargetOf(a) is Player && a != c)
                        .OrderBy(a => Vector3.Distance(a.transform.position, c.transform.position)).FirstOrDefault() ?? c;
                case "summon":
                    return c; // self-cast: the adds arrive wherever their own placement puts them
            }
            return null;
        }

        static List<Character> Allies(Caster k, Character c, float range)
        {
            var found = new List<Character>();
            // The search radius is never below 2 metres, even for a spell with zero range.
            Character.GetCharactersInRange(c.transform.position, Mathf.Max(2f, range), found);
            int run = k.Run.Id;
            // An ally is a living non-player mob tagged with this run's id.
            return found.Where(o => !(o is Player) && !o.IsDead() && DungeonMobs.Zdo(o)?.GetInt("ValheimMMO.D5.Run", 0) == run).ToList();
        }

        static void Begin(Caster k, Character c, int i, Character on, float now)
        {
            var s = k.Spells[i];
            k.Casts++;
            // The cooldown starts when the cast begins, not when it lands, and is never under 3
            // seconds; every = 1 gives 3.
            k.NextAt[i] = now + Mathf.Max(3f, s.every);
            k.Target = on;
            // Instant casts are never broadcast, so clients draw no ring for them.
            if (s.cast <= 0.05f) { k.Casting = i; Finish(k, c, now); return; } // an instant cast lands this tick
            k.Casting = i;
            k.EndsAt = now + s.cast;
            // BROADCAST on the callout wire — every client draws the same ring and timer. The end time is on
            // the host's clock, so every screen counts down together.
            string wire = string.Join("|", new[]
            {
                (s.name ?? s.type).Replace("|", " "), (Clock + s.cast).ToString("0.00", CultureInfo.InvariantCulture),
                s.cast.ToString("0.00", CultureInfo.InvariantCulture), s.interruptible ? "1" : "0", s.school ?? ""
            });
            // Any '|' in the name has already become a space, so the callout always splits into
            // the five fields ShownCast reads.
            DungeonMobs.Zdo(c).Set(CastKey, wire);
            Note("begin|" + Name(c) + "|" + s.name + "|" + (on is Player p ? p.GetPlayerName() : Name(on)));
        }

        static void Stop(Caster k, Character c)
        {
            k.Casting = -1;
            k.Target = null;
            // Clearing the string removes the ring and timer on every client.
            DungeonMobs.Zdo(c)?.Set(CastKey, "");
        }

        // The mob's dungeon name if it has one, else its localized creature name.
        static string Name(Character c)
        {
            if (c == null) return "";
            string n = DungeonMobs.Zdo(c)?.GetString("ValheimMMO.D5.Name", "");
            if (n != null && n.Length > 0) return n;
            return Localization.instance == null ? c.m_name : Localization.instance.Localize(c.m_name);
        }

        // ─── Landing — rechecked for THIS instant: range and sight at the moment it COMPLETES, which is what
        // makes interrupting mean moving ───
        static void Finish(Caster k, Character c, float now)
        {
            // The spell is read before Stop, because Stop resets Casting to -1.
            var s = k.Spells[k.Casting];
            Character on = k.Target;
            // The callout clears first, so a fizzle, a dead target or a failure below still leaves
            // no ring up.
            Stop(k, c);
            if (on == null || on.IsDead()) return;
            if ((s.type == "bolt" || s.type == "fear") &&
                (Vector3.Distance(on.transform.position, c.transform.position) > s.range + 5f || !DungeonPulls.InSight(c, on)))
                return; // out of range or sight: the cast fizzles
            k.Landed++;
            Note("land|" + Name(c) + "|" + s.name + "|" + (on is Player p ? p.GetPlayerName() : Name(on)));
            switch (s.type)
            {
                case "bolt":
                    // Only players take bolt damage and debuffs, though the cast still counts as
                    // landed.
                    if (on is Player hit)
                    {
                        if (s.damage > 0) DungeonEncounters.HitPlayer(c, hit, s.damage, s.damageType, 0f);
                        if (s.debuff != null) DungeonAfflictions.Apply(k.Run, hit, s.debuff, c);
                        // A violet line from the caster to the player it struck.
                        BossMechanics.Send(new BossMechanics.FxMsg
                        {
                            Kind = "line", At = c.GetCenterPoint(), To = hit.GetCenterPoint(), Seconds = 0.5f,
                            Color = new Color(0.6f, 0.4f, 1f), Target = hit.GetZDOID()
                        }, c.transform.position, 0);
                    }
                    break;
                case "fear":
                    if (!(on is Player fear)) break;
                    // The fear hit itself is a token; a spell without its own debuff gets a default fear.
                    DungeonEncounters.HitPlayer(c, fear, 0.01f, "spirit", Mathf.Max(0f, s.push));
                    DungeonAfflictions.Apply(k.Run, fear, s.debuff ?? new DebuffDef
                    {
                        id = "fear_" + ((s.name ?? "fear").ToLowerInvariant().Replace(' ', '_')),
                        name = s.name ?? "Fear", kind = "magic", seconds = Mathf.Max(3f, s.seconds),
                        slow = 0.5f, weaken = 0.3f
                    }, c);
                    break;
                case "heal":
                    // amount is a fraction of max health, clamped to 0–1; 0.25 on a 400-health mob
                    // heals 100.
                    on.Heal(on.GetMaxHealth() * Mathf.Clamp01(s.amount), true);
                    break;
                case "frenzy":
                    // A flag the target's own Damage prefix reads — a multiplier on the damage it DEALS.
                    var fz = DungeonMobs.Zdo(on);
                    if (fz == null) break;
                    // For example, amount 0.5 and seconds 6 write "1.50|" plus the network time
                    // six seconds on; the Damage prefix later clamps the multiplier to 1–3.
                    fz.Set(FrenzyKey, (1f + Mathf.Max(0f, s.amount)).ToString("0.00", CultureInfo.InvariantCulture) + "|" +
                        (Clock + s.seconds).ToString("0.0", CultureInfo.InvariantCulture));
                    break;
                case "shield":
                    var zdo = DungeonMobs.Zdo(on);
                    if (zdo == null || zdo.GetString("ValheimMMO.D5.Boss", "").Length > 0) break; // a boss shields only itself
                    // The shield strength is capped at 0.9, and Tick resets it to zero once the
                    // expiry below passes.
                    zdo.Set("ValheimMMO.D5.Shield", Mathf.Clamp(s.amount, 0f, 0.9f));
                    // Shielding the same mob again replaces its expiry and does not add to it.
                    Shields[zdo.m_uid] = now + Mathf.Max(1f, s.seconds);
                    break;
                case "summon":
                    foreach (string a in s.adds)
                        DungeonEncounters.SummonForPack(k.Run, k.Pack, a, c, DungeonMobs.TargetOf(c) as Player);
                    break;
            }
        }

        // ─── The interrupt — the lockout is how it pays off, independent of the player's input verb ───
        public static string Interrupt(ZDOID mob, float lockout, string by)
        {
            Caster k;
            if (!Casters.TryGetValue(mob, out k)) return "nothing to interrupt";
            Character c = Instance(mob);
            if (c == null || c.IsDead()) return "nothing to interrupt";
            if (k.Casting < 0) return "it isn't casting";
            var s = k.Spells[k.Casting];
            if (!s.interruptible) return s.name + " can't be interrupted";
            float now = Time.time;
            // Requested lockouts are held to 0–8 seconds, so asking for 12 locks the school for 8.
            k.LockedUntil[s.school ?? ""] = now + Mathf.Clamp(lockout, 0f, MaxLockout);
            // Max means an interrupt never brings a spell's own cooldown forward.
            k.NextAt[k.Casting] = Mathf.Max(k.NextAt[k.Casting], now + Mathf.Clamp(lockout, 0f, MaxLockout));
            k.Interrupted++;
            Stop(k, c);
            // The optional silence lasts half the lockout, so an 8-second lockout adds 4 seconds
            // of silence.
            if (CrowdControl.InterruptSilence) CrowdControl.Apply(null, c, CcCategory.Silence, Mathf.Clamp(lockout, 0f, MaxLockout) * 0.5f);
            DungeonSystems.OnInterrupt(k.Run); // staves that count interrupts — this is the ONE funnel for everyone
            Note("interrupt|" + Name(c) + "|" + s.name + "|" + by);
            DungeonServer.Note(k.Run, by + " interrupts " + Name(c) + "'s " + s.name + "!");
            return "interrupted " + s.name;
        }

        public static void RegisterServerRpcs(ZRoutedRpc rpc)
        {
            rpc.Register<ZDOID, float>(InterruptRpc, RPC_Interrupt);
        }

        static void RPC_Interrupt(long sender, ZDOID mob, float lockout)
        {
            string player = DungeonServer.NameOf(sender);
            Caster k;
            // Only a member of that caster's run may interrupt it; other requests are dropped
            // without reply.
            if (!Casters.TryGetValue(mob, out k) || k.Run.Find(player) == null) return;

            // One ask per sender every 1.5 seconds — the host owns the throttle.
            float asked;
            // The throttle is per peer and counts every accepted request, whether or not it
            // succeeds.
            if (LastBy.TryGetValue(sender, out asked) && Time.time - asked < 1.5f) return;
            LastBy[sender] = Time.time;

            Character c = Instance(mob);
            var from = DungeonServer.OnlinePlayers().FirstOrDefault(o => o.Peer == sender);
            // The range check uses the asker's position as reported through DungeonServer,
            // measured against the caster on the host.
            if (c == null || from == null || Vector3.Distance(from.Pos, c.transform.position) > InterruptRange) return; // the asker must be near the caster
            string said = Interrupt(mob, lockout, player);
            // Only failures are sent back to the asker; a success is announced to the run by
            // Interrupt itself.
            if (!said.StartsWith("interrupted")) ZRoutedRpc.instance.InvokeRoutedRPC(sender, "ValheimMMO_D5Note", new object[] { Name(c) + ": " + said + "." });
        }
        static readonly Dictionary<long, float> LastBy = new Dictionary<long, float>();

        // ASK the server to break a mob's channel. On the host the interrupt runs directly — the same
        // authority: the server decides.
        public static bool AskInterrupt(Character target, float lockout)
        {
            var zdo = DungeonMobs.Zdo(target);
            if (zdo == null || ZRoutedRpc.instance == null) return false;
            // On the host the interrupt runs directly, with no throttle or range check.
            if (ZNet.instance != null && ZNet.instance.IsServer()) { Interrupt(zdo.m_uid, lockout, Player.m_localPlayer?.GetPlayerName() ?? "someone"); return true; }
            // If there is no server peer, the request is routed to peer id 0.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZNet.instance.GetServerPeer()?.m_uid ?? 0L, DungeonCasts.InterruptRpc, new object[] { zdo.m_uid, lockout });
            return true;
        }

        // ─── What every screen shows: the ring + timer for a cast in flight. ───
        public static bool ShownCast(Character c, out string name, out float left, out float total, out bool interruptible)
        {
            name = null; left = total = 0f; interruptible = false;
            ZDO zdo = DungeonMobs.Zdo(c);
            string s = zdo != null ? zdo.GetString(CastKey, "") : "";
            if (s.Length == 0) return false;
            string[] p = s.Split('|');
            // Parsing uses the invariant culture to match how Begin wrote the numbers.
            if (p.Length < 4 || !double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double until)) return false;
            left = (float)(until - Clock);
            // A client can hide the ring a moment before the owner's tick lands the spell.
            if (left <= 0f) return false; // done — about to land
            // If the length can't be parsed, total stays 0.
            float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out total);
            name = p[0];
            interruptible = p[3] == "1";
            return true;
        }

        // A frenzied mob's hits are multiplied while its frenzy lasts.
        [HarmonyPatch(typeof(Character), "Damage")]
        [HarmonyPrefix]
        static void Character_Damage(Character __instance, HitData hit)
        {
            Character attacker = hit?.GetAttacker();
            // Only mob attackers are checked; players are never frenzied.
            if (attacker == null || attacker is Player) return;
            ZDO zdo = DungeonMobs.Zdo(attacker);
            string f = zdo != null ? zdo.GetString(FrenzyKey, "") : "";
            if (f.Length == 0) return;
            string[] p = f.Split('|');
            if (p.Length < 2 || !float.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float mult) ||
                !double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double until) || until < Clock) return;
            hit.m_damage.Modify(Mathf.Clamp(mult, 1f, 3f));
        }

        public static object Describe(Caster k)
        {
            Character c = Instance(k.Id);
            return new
            {
                id = k.Id.ToString(), name = Name(c), pack = k.Pack, engaged = k.Engaged,
                casting = k.Casting >= 0 ? k.Spells[k.Casting].name : null,
                endsIn = k.Casting >= 0 ? Math.Round(k.EndsAt - Time.time, 2) : 0d,
                casts = k.Casts, interrupted = k.Interrupted, landed = k.Landed,
                spells = k.Spells.Select(s => new { type = s.type, name = s.name, school = s.school, cast = s.cast, interruptible = s.interruptible }).ToArray(),
                locked = k.LockedUntil.Where(kv => kv.Value > Time.time).ToDictionary(kv => kv.Key, kv => Math.Round(kv.Value - Time.time, 1))
            };
        }

        public static string ForceCast(Caster k, int index, Character target)
        {
            Character c = Instance(k.Id) ?? throw new InvalidOperationException("the caster isn't loaded on the server");
            if (index < 0 || index >= k.Spells.Count) throw new ArgumentException("no such spell");
            if (k.Casting >= 0) Stop(k, c);
            // Engaged keeps the next tick from re-rolling the opening delays, but if no player is
            // targeted that tick still cancels the forced cast.
            k.Engaged = true;
            // Targets are tried in this order: the given target, then the normal pick, then the
            // caster itself, so a forced cast always has a target.
            Character on = target ?? PickTarget(k, c, k.Spells[index], DungeonMobs.TargetOf(c)) ?? c;
            // Begin skips both the cooldown and the school lockout checks.
            Begin(k, c, index, on, Time.time);
            return k.Spells[index].name;
        }
    }
}
