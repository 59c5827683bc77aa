/*
 * Two boss mechanics, a stone-order puzzle and a lightning-marking storm, share this file with the
 * level-scaled number type their settings use. Each run is driven from outside through Begin,
 * repeated Tick calls with the current time and boss health, optional Frame calls, and End, and it
 * keeps its own phase and timers in fields between calls. Tuning comes from Def, whose Curve
 * values are read at level N with At for scalars or Count for whole numbers. Props, banners, hits
 * and client effects go through BossMechanics, and Counts and Describe report per-level numbers
 * and live state as anonymous objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Newtonsoft.Json;
using Splatform;
using UnityEngine;

namespace ValheimMMO.World
{
    /// <summary>WEAVE (Norn boss). Stones appear around the arena, each with a colour and an animal. The order is
    /// shown one step at a time and must then be touched in the same order; a step may pair two stones that are
    /// touched together. While the weave stands the boss is Warded and takes only part of its damage. A wrong touch,
    /// or running out of time, hurts everyone near the boss.</summary>
    public sealed class WeaveRun : MechRun
    {
        /// <summary>
        /// Running tallies read by Describe; nothing in this class resets them, so they keep
        /// counting across Begin and End.
        /// </summary>
        public int Weaves, Successes, Fails, Touches;
        /// <summary>
        /// Reason text from the most recent Fail, empty until the first failure.
        /// </summary>
        public string LastFail = "";
        /// <summary>
        /// Idle waits for the next weave or a retry, Showing reveals the steps one by one, and Open
        /// accepts touches until _openUntil.
        /// </summary>
        enum Phase { Idle, Showing, Open }
        Phase _phase; readonly List<Stone> _stones = new List<Stone>();
        /// <summary>
        /// One entry per step of the order: an array holding one stone index, or two indexes for a
        /// pair that must be touched together.
        /// </summary>
        readonly List<int[]> _steps = new List<int[]>();
        /// <summary>
        /// _step is the next step to complete, _shown is how many steps have been revealed, and
        /// _pairFirst is the first stone touched in a pair step, or -1 when none is pending.
        /// </summary>
        bool _warded; int _step, _shown, _pairFirst = -1;
        /// <summary>
        /// _showFrom is when the first step is revealed, _openUntil is the touch deadline, and
        /// _pairAt is when the first stone of a pair was touched. When above zero, _retryAt
        /// replaces the due check as the time of the next weave.
        /// </summary>
        float _showFrom, _openUntil, _pairAt, _retryAt;

        sealed class Stone { public ZDOID Prop; public int Index; public Vector3 At; }

        /// <summary>
        /// Clearing the retry time makes the first weave wait for the regular due check.
        /// </summary>
        public override void Begin(float now) { base.Begin(now); _retryAt = 0; }

        public override void Tick(float now, float hp)
        {
            switch (_phase)
            {
                case Phase.Idle:
                    // A pending retry takes priority: while _retryAt is set, Due is never
                    // consulted, so the weave restarts after retryAfter whatever the health or
                    // schedule.
                    if (_retryAt > 0f) { if (now >= _retryAt) Weave(now); }
                    else if (Due(now, hp)) Weave(now);
                    break;
                // Tick also advances the reveal, so it still progresses when Frame is not called.
                case Phase.Showing: Show(now); break;
                case Phase.Open:
                    // Running out the window counts as a failure and deals the same damage as a
                    // wrong touch.
                    if (now >= _openUntil) Fail("the weave closed before the order was done", now);
                    break;
            }
        }
        /// <summary>
        /// Only the reveal needs per-frame timing, so each step appears near its scheduled time
        /// instead of waiting for the next Tick.
        /// </summary>
        public override void Frame(float now) { if (_phase == Phase.Showing) Show(now); }

        /// <summary>
        /// Missing or short lists fall back per index: index 2 with no animals list gives "Stone
        /// 3", the colour falls back to white and the colour name to an empty string.
        /// </summary>
        string Animal(int i) { return Def.animals != null && i < Def.animals.Count ? Def.animals[i] : "Stone " + (i + 1); }
        Color ColorOf(int i) { return Def.colors != null && i < Def.colors.Count ? C(Def.colors[i], Color.white) : Color.white; }
        string ColorName(int i) { return Def.colorNames != null && i < Def.colorNames.Count ? Def.colorNames[i] : ""; }
        string Label(int i) { return "the " + Animal(i) + " (" + ColorName(i) + ")"; }

        void Weave(float now)
        {
            _retryAt = 0;
            Weaves++;
            // The level's stone count is clamped to at least 2 and at most the number of animals
            // (itself at least 2). With no stones curve and no animals list, the result is
            // Clamp(3, 2, 3) = 3.
            int n = Mathf.Clamp(Def.stones != null ? Def.stones.Count(N) : 3, 2, Mathf.Max(2, Def.animals?.Count ?? 3));
            // Stones from the previous weave are reused unless the count changed or any stone's
            // ZDO is gone, in which case the whole set is replaced.
            if (_stones.Count != n || _stones.Any(st => ZDOMan.instance.GetZDO(st.Prop) == null))
            {
                RemoveStones();
                var taken = new List<Vector3>();
                for (int i = 0; i < n; i++)
                {
                    // The requested angles spread evenly from a 90 degree offset. With n = 4 they
                    // are 90, 180, 270 and 360. A spot that cannot be found is skipped, so that
                    // index never gets a stone.
                    if (!BossMechanics.FindSpot(S.Home, Def.ring, i * 360f / n + 90f, 1.2f, taken, 4f, out Vector3 at))
                    {
                        continue;
                    }
                    taken.Add(at);
                    // The last argument is the yaw, in degrees, from the stone toward S.Home.
                    ZDOID z = BossMechanics.SpawnProp(S, "MMO_NornStone", at, "stone", "Stone of the " + Animal(i), 0f, ColorOf(i),
                        Mathf.Atan2(S.Home.x - at.x, S.Home.z - at.z) * Mathf.Rad2Deg);
                    if (!z.IsNone())
                    {
                        _stones.Add(new Stone { Prop = z, Index = i, At = at });
                    }
                }
                // An order needs at least two stones, so a partial set is discarded. The phase
                // stays Idle and Tick retries after retryAfter, floored at 1 s; the log shows the
                // unfloored value.
                if (_stones.Count < 2)
                {
                    RemoveStones();
                    _retryAt = now + Mathf.Max(1f, Def.retryAfter);
                    Plugin.Log.LogWarning($"Boss mechanics: {S.Key} Weave found no open ground for its stones around {S.Home}; trying again in {Def.retryAfter:0} s");
                    return;
                }
            }
            // the chant: a random order over the stones; optional adjacent pairs read as one step
            var order = _stones.Select(s => s.Index).OrderBy(_ => UnityEngine.Random.value).ToList();
            _steps.Clear();
            // Every stone starts as its own single step, and the loop below merges neighbours into
            // pairs.
            foreach (int i in order) { _steps.Add(new[] { i }); }
            int pairs = Def.pairs != null ? Def.pairs.Count(N) : 0;
            for (int p = 0; p < pairs && _steps.Count >= 2; p++)
            {
                // Random.Range with ints excludes the upper bound, so k runs from 0 to Count-2 and
                // k+1 is always a valid step.
                int k = UnityEngine.Random.Range(0, _steps.Count - 1);
                // If either neighbour is already a pair, k walks forward cyclically over the valid
                // starts, for at most as many tries as there are steps.
                for (int t = 0; t < _steps.Count && (_steps[k].Length > 1 || _steps[k + 1].Length > 1); t++)
                {
                    k = (k + 1) % (_steps.Count - 1);
                }
                // With no two adjacent singles left, no more pairs are made. Order 2,0,3,1 paired
                // once at k=1 gives [2],[0,3],[1], and a second pair finds no free neighbours and
                // stops here.
                if (_steps[k].Length > 1 || _steps[k + 1].Length > 1)
                {
                    break;
                }
                _steps[k] = new[] { _steps[k][0], _steps[k + 1][0] };
                _steps.RemoveAt(k + 1);
            }
            // Resetting _pairFirst drops any half-touched pair from an earlier weave.
            _step = 0; _shown = 0; _pairFirst = -1;
            // The ward starts at once, during the reveal, not only when touches open.
            _warded = true;
            _phase = Phase.Showing; _showFrom = now + 1.5f;
            BossMechanics.Banner(S, Text(null), Def.Col, "");
            BossMechanics.Effect(S, "glow", BossPos + Vector3.up * 2f, 7f, 3f, new Color(0.75f, 0.5f, 1f), "", "", "");
            // The cast bar covers lead-in, reveal and window: 4 steps at showEvery 2 with a 10 s
            // window gives 8 + 1.5 + 10 = 19.5 s.
            BossMechanics.SetCast(S, Def.name + " (warded)", _steps.Count * Def.showEvery + 1.5f + Window, 0f);
        }

        /// <summary>
        /// Touch window in seconds at level N, 10 when there is no curve.
        /// </summary>
        float Window { get { return Def.window != null ? Def.window.At(N) : 10f; } }

        void Show(float now)
        {
            // Step k is revealed at _showFrom + k*showEvery. A late call catches up on every
            // overdue step at once.
            while (_shown < _steps.Count && now >= _showFrom + _shown * Def.showEvery)
            {
                int[] st = _steps[_shown];
                foreach (int i in st)
                {
                    // An index with no stone gets no glow but is still announced in the note.
                    Stone s = _stones.FirstOrDefault(x => x.Index == i);
                    if (s != null)
                    {
                        BossMechanics.Effect(S, "glow", s.At + Vector3.up * 2f, 5f, Def.showEvery * 0.9f, ColorOf(i), Def.fx, Def.sfx, "");
                    }
                }
                // Without animal or colour lists a pair reads "the Stone 1 () and the Stone 3 (),
                // together".
                string who = string.Join(" and ", st.Select(Label).ToArray()) + (st.Length > 1 ? ", together" : "");
                // Notes are numbered from 1 and coloured by the first stone of the step.
                BossMechanics.Send(new BossMechanics.FxMsg { Kind = "note", At = BossPos, Text = $"{_shown + 1}: {who}", Color = ColorOf(st[0]) }, BossPos, 0);
                _shown++;
            }
            // Touches open one showEvery after the last reveal, so the last glow plays out. The
            // window is counted from this call's time.
            if (_shown >= _steps.Count && now >= _showFrom + _steps.Count * Def.showEvery)
            {
                _phase = Phase.Open; _openUntil = now + Window;
                BossMechanics.Banner(S, $"Now! Touch the stones in the same order ({Window:0} s).", Def.Col, Def.sfx);
                BossMechanics.SetCast(S, Def.name + " (warded)", Window, 0f);
            }
        }

        /// <summary>
        /// Only stones in the current list match, so props already removed are no longer claimed.
        /// </summary>
        public override bool Owns(ZDOID prop) { return _stones.Any(s => s.Prop == prop); }

        /// <summary>
        /// Returns a short status string for each outcome, or null when this touch completes the
        /// order. Only phase 0 is handled.
        /// </summary>
        public override string OnPropUse(BossMechanics.Unit user, ZDO prop, int phase, float now)
        {
            Stone s = _stones.FirstOrDefault(x => x.Prop == prop.m_uid);
            if (s == null || phase != 0)
            {
                return "nothing";
            }
            if (_phase != Phase.Open)
            {
                BossMechanics.Note(S, user, _phase == Phase.Showing ? "Wait: the stones are still showing their order." : "The stones are quiet.", Def.Col);
                return "not open";
            }
            // Range is measured horizontally, so height difference is ignored.
            if (Utils.DistanceXZ(user.Pos, s.At) > Def.touchRange)
            {
                BossMechanics.Note(S, user, "Too far from the stone.", Def.Col);
                return "too far";
            }
            // Touches counts only touches that reach the order check.
            Touches++;
            int[] st = _steps[_step];
            BossMechanics.Effect(S, "glow", s.At + Vector3.up * 2f, 5f, 0.8f, ColorOf(s.Index), Def.fx, Def.sfx, "");
            // Any stone outside the current step fails the whole weave, including one that belongs
            // to a later step.
            if (!st.Contains(s.Index))
            {
                Fail(user.Name + " touched " + Label(s.Index) + " out of turn", now);
                return "wrong stone";
            }
            if (st.Length > 1)
            {
                // A pair completes only when a different stone is touched within pairWindow
                // seconds of the first. Repeating the same stone, or coming late, makes this touch
                // the new first. With pairWindow 1.5 and a first touch at 10.0, a touch at 11.2
                // counts but one at 11.7 restarts the pair.
                bool partner = _pairFirst >= 0 && now - _pairAt <= Def.pairWindow && _pairFirst != s.Index;
                if (!partner)
                {
                    _pairFirst = s.Index; _pairAt = now;
                    BossMechanics.Note(S, user, Label(s.Index) + " hums: the other stone, now!", ColorOf(s.Index));
                    return "pair: one of two";
                }
                _pairFirst = -1;
            }
            _step++;
            if (_step >= _steps.Count)
            {
                Success();
                return null;
            }
            // Progress is the share of steps done, so 2 of 5 gives 0.4, and the bar shows the time
            // left to the deadline.
            BossMechanics.SetCast(S, Def.name + " (warded)", _openUntil - now, (_step) / (float)_steps.Count);
            return "right";
        }

        /// <summary>
        /// No retry time is set, so the next weave waits for the regular due check.
        /// </summary>
        void Success()
        {
            Successes++;
            _warded = false; _phase = Phase.Idle;
            RemoveStones();
            BossMechanics.ClearCast(S);
            BossMechanics.Banner(S, "The weave unravels! " + S.BossName + " is exposed.", new Color(1f, 0.95f, 0.6f), Def.breakSfx);
        }

        /// <summary>
        /// The ward stays up and the stones stay for reuse. The next weave comes after retryAfter,
        /// floored at 1 s.
        /// </summary>
        void Fail(string why, float now)
        {
            Fails++; LastFail = why;
            _phase = Phase.Idle; _retryAt = now + Mathf.Max(1f, Def.retryAfter);
            float dmg = Def.damage * Def.Scale(N);
            int hits = 0;
            foreach (BossMechanics.Unit u in AliveUnits)
            {
                // Straight-line distance to the boss, so height counts here, unlike the touch
                // range.
                if (Vector3.Distance(u.Pos, BossPos) <= Def.radius)
                {
                    BossMechanics.Hit(S, u, "weave", dmg, Def.element, Def.push, BossPos, false, "");
                    hits++;
                }
            }
            BossMechanics.Banner(S, "The Norns' judgement: " + why + "! The weave holds.", new Color(1f, 0.35f, 0.3f), Def.failSfx);
            BossMechanics.Effect(S, "fx", BossPos, Def.radius, 0f, Def.Col, Def.failFx, Def.failSfx, "");
            // The cast bar shows the unfloored retryAfter.
            BossMechanics.SetCast(S, Def.name + " (warded)", Def.retryAfter, 0f);
        }

        void RemoveStones()
        {
            foreach (Stone s in _stones) { BossMechanics.DestroyZdo(s.Prop); }
            _stones.Clear();
        }

        public override float TakenFactor(HitData hit, float now)
        {
            // While warded, damage is scaled by wardTaken clamped to 0..1, so 0.25 lets a quarter
            // through.
            return _warded ? Mathf.Clamp01(Def.wardTaken) : 1f;
        }

        /// <summary>
        /// The counters and LastFail are kept, and only the stones and the ward go.
        /// </summary>
        public override void End()
        {
            RemoveStones();
            _warded = false; _phase = Phase.Idle;
        }

        public override string Force(float now)
        {
            // Starts a weave at once and moves the first reveal to now, skipping the 1.5 s
            // lead-in.
            Weave(now);
            _showFrom = now;
            return $"weaving {_stones.Count} stones, {_steps.Count} steps";
        }

        public string[][] Order
        {
            get
            {
                // Each step becomes its stones' prop ids, with null for an index that has no
                // stone.
                return _steps.Select(st => st.Select(i => { Stone s = _stones.FirstOrDefault(x => x.Index == i); return s == null ? null : s.Prop.ToString(); }).ToArray()).ToArray();
            }
        }

        public override object Counts(int n)
        {
            // Repeats Weave's stone clamp for level n without touching the live state.
            return new { type = Def.type, name = Def.name, level = n, stones = Mathf.Clamp(Def.stones != null ? Def.stones.Count(n) : 3, 2, Mathf.Max(2, Def.animals?.Count ?? 3)), window = Def.window != null ? Def.window.At(n) : 0f, pairs = Def.pairs != null ? Def.pairs.Count(n) : 0, wardTaken = Def.wardTaken, damage = Def.damage * Def.Scale(n) };
        }

        public override object Describe(float now)
        {
            // timeLeft is set only while Open, and retryIn is -1 when no retry is pending.
            return new
            {
                type = Def.type,
                name = Def.name,
                phase = _phase.ToString(),
                warded = _warded,
                step = _step,
                steps = _steps.Count,
                order = Order,
                stones = _stones.Select(s => new { prop = s.Prop.ToString(), animal = Animal(s.Index), color = ColorName(s.Index), pos = new[] { Math.Round(s.At.x, 1), Math.Round(s.At.y, 1), Math.Round(s.At.z, 1) } }).ToArray(),
                timeLeft = _phase == Phase.Open ? Math.Round(_openUntil - now, 1) : 0.0,
                retryIn = _retryAt > 0 ? Math.Round(_retryAt - now, 1) : -1.0,
                weaves = Weaves,
                successes = Successes,
                fails = Fails,
                touches = Touches,
                lastFail = LastFail,
                nextIn = Armed ? Math.Round(NextAt - now, 1) : -1.0
            };
        }
    }

    /// <summary>IRE (Thor). Once the boss falls below a health threshold a storm starts and is refreshed on the
    /// clients; players standing in the open get wet for a while. Marks single out players near the boss (those
    /// wearing a metal chest piece first); a ring shows where the bolt falls after a delay, wet players take extra
    /// damage, and with Wind Chain a bolt may jump to others nearby.</summary>
    public sealed class IreRun : MechRun
    {
        /// <summary>
        /// Static, so it is shared by every run. A name in it decides wetness outright, and names
        /// are matched case-insensitively.
        /// </summary>
        public static readonly Dictionary<string, bool> WetOverride = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        public int Marks, Strikes, Chains;
        /// <summary>
        /// Rolling log of strike results, trimmed to the newest 20 in Strike.
        /// </summary>
        public readonly List<string> LastStrikes = new List<string>();
        /// <summary>
        /// Players who are marked and waiting for their bolt.
        /// </summary>
        readonly List<Rod> _rods = new List<Rod>();
        /// <summary>
        /// Maps a player name to the time their wetness ends.
        /// </summary>
        readonly Dictionary<string, float> _wetUntil = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Once started, the storm lasts until Begin or End. _nextEnv is when the client storm
        /// message is next resent.
        /// </summary>
        bool _storm; float _nextEnv;
        HashSet<int> _metal;
        /// <summary>
        /// Built once, on first use, from the metalChests names hashed with GetStableHashCode,
        /// which are compared against the chest item value stored on a player's ZDO.
        /// </summary>
        HashSet<int> Metal { get { return _metal ?? (_metal = new HashSet<int>((Def.metalChests ?? new List<string>()).Select(m => m.GetStableHashCode()))); } }

        sealed class Rod { public BossMechanics.Unit Unit; public float At; public Vector3 Spot; }

        /// <summary>
        /// Pending rods are not cleared here; End clears them.
        /// </summary>
        public override void Begin(float now) { base.Begin(now); _storm = false; _wetUntil.Clear(); }

        public override void Tick(float now, float hp)
        {
            if (!_storm)
            {
                // Until health drops to Def.below nothing else runs, so there are no wetness
                // updates and no marks.
                if (hp > Def.below)
                {
                    return;
                }
                _storm = true;
                BossMechanics.Banner(S, Text(null), Def.Col, Def.sfx);
                // The first storm message goes out at once and is refreshed every 15 s. Each lasts
                // 22 s, so the refreshes overlap and the storm has no gaps.
                SendEnv(now);
            }
            if (now >= _nextEnv)
            {
                SendEnv(now);
            }
            // Every tick, each unit in the open has its wetness pushed to now + wetLinger. Under
            // cover it simply runs out: with wetLinger 8, stepping under a roof at 100 leaves a
            // player wet until 108.
            foreach (BossMechanics.Unit u in AliveUnits)
            {
                if (!UnderRoof(u))
                {
                    _wetUntil[u.Name] = now + Def.wetLinger;
                }
            }
            if (Due(now, hp))
            {
                Mark(now);
            }
            // The copy lets _rods change inside the loop. Bolts fall on the spot that was marked,
            // not where the player is now.
            foreach (Rod r in _rods.Where(r => now >= r.At).ToList())
            {
                _rods.Remove(r);
                Strike(r, now);
            }
        }

        void SendEnv(float now)
        {
            _nextEnv = now + 15f;
            BossMechanics.Send(new BossMechanics.FxMsg { Kind = "env", At = S.Home, Radius = Def.radius, Seconds = 22f, Text = Def.env ?? "" }, S.Home, 0);
        }

        static bool UnderRoof(BossMechanics.Unit u)
        {
            // A unit without a body counts as uncovered and so gets wet.
            if (u.Body == null)
            {
                return false;
            }
            Cover.GetCoverForPoint(u.Body.GetCenterPoint(), out _, out bool cover, 0.5f);
            return cover;
        }

        public bool Wet(BossMechanics.Unit u, float now)
        {
            bool over;
            // An override wins. Otherwise a unit is wet only while its stored time lies in the
            // future.
            return WetOverride.TryGetValue(u.Name, out over) ? over : _wetUntil.TryGetValue(u.Name, out float until) && until > now;
        }

        bool MetalChest(BossMechanics.Unit u)
        {
            // Only players are checked, through the chest item hash stored on their ZDO.
            ZDO z = u.Player != null ? Dungeons.DungeonMobs.Zdo(u.Body) : null;
            return z != null && Metal.Contains(z.GetInt(ZDOVars.s_chestItem, 0));
        }

        void Mark(float now)
        {
            int want = Def.rods != null ? Def.rods.Count(N) : 1;
            // Candidates are within radius of the boss and not already marked. Metal wearers come
            // first, then random order, up to want: with want 2 and three candidates of whom one
            // wears metal, that one and one other are picked.
            var pick = AliveUnits
                .Where(u => Vector3.Distance(u.Pos, BossPos) <= Def.radius && _rods.All(r => r.Unit.Name != u.Name))
                .OrderByDescending(MetalChest).ThenBy(_ => UnityEngine.Random.value).Take(want).ToList();
            foreach (BossMechanics.Unit u in pick)
            {
                // The spot is frozen at the player's position when marked.
                _rods.Add(new Rod { Unit = u, At = now + Def.strikeDelay, Spot = u.Pos });
                Marks++;
                BossMechanics.Send(new BossMechanics.FxMsg { Kind = "mark", At = u.Pos, Radius = Def.hitRadius, Seconds = Def.strikeDelay, Color = Def.Col, Sfx = Def.markSfx ?? "", Target = ZDOID.None }, u.Pos, 0);
                BossMechanics.Note(S, u, "Thor's Ire marks you! Step out of the ring" + (Def.wetBonus > 0f && Wet(u, now) ? ", you are wet" : "") + ", and away from the others!", Def.Col);
            }
            if (pick.Count > 0)
            {
                S.Log($"ire-mark|{string.Join(",", pick.Select(p => p.Name).ToArray())}|{want}|metal {string.Join(",", pick.Where(MetalChest).Select(p => p.Name).ToArray())}");
            }
        }

        /// <summary>
        /// Horizontal distance, so the strike ring ignores height.
        /// </summary>
        static float Flat(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        void Strike(Rod r, float now)
        {
            Vector3 at = r.Spot;
            float dmg = Def.damage * Def.Scale(N);
            BossMechanics.Effect(S, "fx", at, 0f, 0f, Def.Col, Def.fx, Def.sfx, "");
            // Everyone inside the ring is hit, not only the marked player.
            var hit = AliveUnits.Where(o => Flat(o.Pos, at) <= Def.hitRadius).ToList();
            // Only whether the level's chain count is above zero matters; the number itself is
            // unused.
            bool chains = (Def.chain != null ? Def.chain.Count(N) : 0) > 0;
            foreach (BossMechanics.Unit u in hit)
            {
                bool wet = Def.wetBonus > 0f && Wet(u, now);
                // With damage 40 and wetBonus 0.5, a wet player takes 60.
                float d = dmg * (wet ? 1f + Def.wetBonus : 1f);
                Strikes++;
                BossMechanics.Hit(S, u, "ire", d, Def.element, 0f, at + Vector3.forward, false, wet ? "wet" : "dry");
                LastStrikes.Add($"{u.Name}:{(wet ? "wet" : "dry")}:{d:0.#}");
            }
            if (chains)
            {
                // Direct victims start in done, so they are never chained. Each other unit is
                // chained at most once, and jumps go only one hop from a direct victim, measured
                // in 3D.
                var done = new HashSet<string>(hit.Select(u => u.Name), StringComparer.OrdinalIgnoreCase);
                foreach (BossMechanics.Unit u in hit)
                {
                    var near = AliveUnits.Where(o => !done.Contains(o.Name) && Vector3.Distance(o.Pos, u.Pos) <= Def.chainRange).ToList();
                    foreach (BossMechanics.Unit o in near)
                    {
                        done.Add(o.Name);
                        bool wet = Def.wetBonus > 0f && Wet(o, now);
                        // Chained damage also scales by chainShare: 40 × 0.5 × 1.5 = 30 for a wet
                        // player.
                        float d = dmg * Def.chainShare * (wet ? 1f + Def.wetBonus : 1f);
                        Chains++;
                        BossMechanics.Hit(S, o, "ire-chain", d, Def.element, 0f, u.Pos, false, wet ? "wet" : "dry");
                        BossMechanics.Send(new BossMechanics.FxMsg { Kind = "line", At = u.Pos + Vector3.up, To = o.Pos + Vector3.up, Seconds = 0.6f, Color = Def.Col, Fx = Def.chainFx ?? "" }, u.Pos, 0);
                        LastStrikes.Add($"{o.Name}:chain:{(wet ? "wet" : "dry")}:{d:0.#}");
                    }
                }
            }
            // An empty ring is logged as a dodge under the marked player's name.
            if (hit.Count == 0)
            {
                LastStrikes.Add(r.Unit.Name + ":dodged");
            }
            while (LastStrikes.Count > 20)
            {
                LastStrikes.RemoveAt(0);
            }
        }

        public override void End()
        {
            // A storm message with zero seconds clears the effect on clients, and is sent only if
            // a storm was running.
            if (_storm)
            {
                BossMechanics.Send(new BossMechanics.FxMsg { Kind = "env", At = S.Home, Radius = Def.radius, Seconds = 0f, Text = "" }, S.Home, 0);
            }
            _storm = false;
            _rods.Clear();
        }

        /// <summary>
        /// Starts the storm without a banner and marks at once, ignoring both health and schedule.
        /// </summary>
        public override string Force(float now)
        {
            if (!_storm)
            {
                _storm = true;
                SendEnv(now);
            }
            Mark(now);
            return $"{_rods.Count} rods";
        }

        public override object Counts(int n)
        {
            // Reports dry and wet bolt damage for level n side by side.
            return new { type = Def.type, name = Def.name, level = n, rods = Def.rods != null ? Def.rods.Count(n) : 1, chain = (Def.chain != null ? Def.chain.Count(n) : 0) > 0, chainRange = Def.chainRange, every = Def.every, dry = Def.damage * Def.Scale(n), wet = Def.damage * Def.Scale(n) * (1f + Def.wetBonus) };
        }

        public override object Describe(float now)
        {
            return new
            {
                type = Def.type,
                name = Def.name,
                storm = _storm,
                rods = _rods.Select(r => new { player = r.Unit.Name, strike = Math.Round(r.At - now, 1) }).ToArray(),
                wet = S.Units.ToDictionary(u => u.Name, u => Wet(u, now)),
                metal = S.Units.ToDictionary(u => u.Name, u => MetalChest(u)),
                marks = Marks,
                strikes = Strikes,
                chains = Chains,
                last = LastStrikes.ToArray(),
                nextIn = Armed ? Math.Round(NextAt - now, 1) : -1.0
            };
        }
    }

    /// <summary>One tunable scalar with optional per-level overrides: a plain number ("damage": 10), or points
    /// [[1,10],[2,14],[3,18]] for levels 1..N (levels outside the points clamp; between them interpolate).
    /// Curves serialize back as arrays, so the resolved boss files stay readable.</summary>
    [JsonConverter(typeof(CurveConverter))]
    public sealed class Curve
    {
        /// <summary>
        /// Each point is [level, value]. The converter sorts them by level, which At relies on.
        /// </summary>
        public readonly List<float[]> Points = new List<float[]>();
        public static Curve Of(float v) { var c = new Curve(); c.Points.Add(new float[] { 1, v }); return c; }
        /// <summary>
        /// With points [1,10],[3,18], level 2 gives 14, level 0 gives 10 and level 5 gives 18. An
        /// empty curve gives 0.
        /// </summary>
        public float At(int n)
        {
            if (Points.Count == 0)
            {
                return 0f;
            }
            if (n <= Points[0][0])
            {
                return Points[0][1];
            }
            for (int i = 1; i < Points.Count; i++)
            {
                float[] a = Points[i - 1], b = Points[i];
                if (n <= b[0])
                {
                    // A repeated level would divide by zero, so the later point's value is used
                    // instead.
                    return b[0] <= a[0] ? b[1] : Mathf.Lerp(a[1], b[1], (n - a[0]) / (b[0] - a[0]));
                }
            }
            return Points[Points.Count - 1][1];
        }
        /// <summary>
        /// Rounds to the nearest whole number with a floor of 0: 2.4 gives 2 and -1 gives 0.
        /// </summary>
        public int Count(int n) { return Mathf.Max(0, Mathf.RoundToInt(At(n))); }
        public override string ToString()
        {
            // Points print as level:value, for example "1:10 3:18".
            return string.Join(" ", Points.Select(p => $"{p[0]:0}:{p[1]:0.###}").ToArray());
        }
    }
    public sealed class CurveConverter : JsonConverter
    {
        public override bool CanConvert(Type t) { return t == typeof(Curve); }
        public override object ReadJson(JsonReader reader, Type t, object existing, JsonSerializer serializer)
        {
            // A plain number becomes one point at level 1. Any other token type leaves the curve
            // empty, so At returns 0.
            var token = Newtonsoft.Json.Linq.JToken.Load(reader);
            var c = new Curve();
            if (token.Type == Newtonsoft.Json.Linq.JTokenType.Integer || token.Type == Newtonsoft.Json.Linq.JTokenType.Float)
            {
                c.Points.Add(new[] { 1f, (float)token });
            }
            else if (token is Newtonsoft.Json.Linq.JArray arr)
            {
                foreach (Newtonsoft.Json.Linq.JToken p in arr)
                {
                    // Entries that are not arrays of at least two numbers are skipped, and
                    // elements past the second are ignored.
                    if (p is Newtonsoft.Json.Linq.JArray pair && pair.Count >= 2)
                    {
                        c.Points.Add(new[] { (float)pair[0], (float)pair[1] });
                    }
                }
            }
            // Sorting puts points in level order even when the file lists them out of order.
            c.Points.Sort((a, b) => a[0].CompareTo(b[0]));
            return c;
        }
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Output is always an array of pairs, so a plain number read in as 10 is written back
            // as [[1,10]].
            writer.WriteStartArray();
            foreach (float[] p in ((Curve)value).Points)
            {
                writer.WriteStartArray();
                writer.WriteValue(p[0]);
                writer.WriteValue(p[1]);
                writer.WriteEndArray();
            }
            writer.WriteEndArray();
        }
    }
}
