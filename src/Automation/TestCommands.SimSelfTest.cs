/*
 * Runs a fixed list of self-checks against the owner picker, the Auto mode switch, the hand-over
 * bucket, the shed controller and the slicer, and returns how many failed. Each scenario builds a
 * fresh object or resets it, drives it with synthetic times and frame or ping samples, and records
 * one named pass or fail entry. The small helpers below supply a counting fake iterator, an Auto
 * switch with a chosen hold time, and lookups of spell-FX abilities by class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValheimMMO.Classes;
using ValheimMMO.Server;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        private static object SimSelfTest()
        {
            var checks = new List<object>();
            // Each check becomes an anonymous object with name, ok and detail, so the list can be
            // serialised as it stands; detail carries the measured value when a check has a timing
            // window.
            Action<string, bool, string> add = (name, ok, detail) => checks.Add(new { name, ok, detail });

            // Owner choice (handover) - which machine, from what it measured.
            var p = NewPicker(40f, 120f, 220f, 90f);
            add("lowest ping wins", p.Pick(new List<long> { 2L, 1L, 4L }, 0L, 0f) == 1L, "");
            add("lowest ping wins, any order", p.Pick(new List<long> { 4L, 2L }, 0L, 0f) == 4L, "");
            // A too-high judgement LOSES the role. Only with nobody good can a too-high
            // machine have it.
            add("too-high ping never picked over a better one", p.Pick(new List<long> { 3L, 2L }, 0L, 0f) == 2L, "");
            add("too-high ping picked when alone", p.Pick(new List<long> { 3L }, 0L, 0f) == 3L, "");
            add("too-high owner loses it at once", p.Pick(new List<long> { 3L, 2L }, 3L, 0f) == 2L, "");
            // An owner nobody can measure anything good about never keeps the role over one who can.
            add("owner out of range: best of those near", p.Pick(new List<long> { 4L, 2L }, 9L, 0f) == 4L, "");
            add("nobody near: unchanged", p.Pick(new List<long>(), 5L, 0f) == 5L, "");
            // Stickiness
            p = NewPicker(100f, 60f, 300f, 400f);
            var bucket = new List<long> { 1L, 2L };
            bool staysPut = true;
            // The same owner must win on every one of 30 ticks (t = 0 to 29); a single switch
            // clears staysPut for good.
            for (float t = 0f; t < 30f; t++) staysPut &= p.Pick(bucket, 1L, t) == 1L;
            add("40 ms better is not enough (margin 50)", staysPut, "");
            p = NewPicker(130f, 60f, 300f, 400f);
            add("much better: waits (t=0)", p.Pick(bucket, 1L, 0f) == 1L, "");
            add("much better: waits (t=4)", p.Pick(bucket, 1L, 4f) == 1L, "");
            add("much better and stable 5 s: takes over", p.Pick(bucket, 1L, 5.5f) == 2L, "");
            // A dip under the margin resets the 5 s.
            p = NewPicker(130f, 60f, 300f, 400f);
            // The first two picks, at t = 0 and t = 3, set up the state that the later samples are
            // judged against.
            p.Pick(bucket, 1L, 0f);
            p.Pick(bucket, 1L, 3f);                       // somebody better now
            for (int i = 0; i < 12; i++) p.Sample(2L, 110f);  // ...but only 20 ms: not enough
            p.Pick(bucket, 1L, 4f);
            for (int i = 0; i < 12; i++) p.Sample(2L, 60f);   // better again: the clock starts now
            // The expected times show the 5 s counting from the pick at t = 6: at t = 10 only 4 s
            // have passed and owner 1 keeps the role, and at t = 11.5 it is 5.5 s and machine 2
            // takes over.
            add("a dip resets the 5 s", p.Pick(bucket, 1L, 6f) == 1L && p.Pick(bucket, 1L, 10f) == 1L && p.Pick(bucket, 1L, 11.5f) == 2L, "");
            // Bouncing pings never move the role.
            p = NewPicker(100f, 95f, 300f, 400f);
            bool bouncedSafe = true;
            for (int t = 0; t < 60; t++)
            {
                // The samples alternate every tick: on even ticks machine 2 is worse (120 against
                // 95), on odd ticks it is 60 ms better (70 against 130), so it is never better for
                // two ticks running.
                p.Sample(1L, t % 2 == 0 ? 95f : 130f);
                p.Sample(2L, t % 2 == 0 ? 120f : 70f);
                if (p.Pick(new List<long> { 1L, 2L }, 1L, t) != 1L) bouncedSafe = false;
            }
            add("bouncing pings do not thrash", bouncedSafe, "");
            // Over the limit loses it...
            p = NewPicker(150f, 160f, 300f, 400f);
            p.MaxPing = 155f;
            for (int i = 0; i < 12; i++) p.Sample(1L, 150f);
            // ...and being better again needs the ping back under 80% of it.
            add("below the limit again needs 80% of it (hysteresis on the limit)", p.Pick(new List<long> { 1L, 2L }, 0L, 0f) == 1L, "");
            p = NewPicker(100f, 120f, 300f, 400f);
            add("both fine: owner keeps it", p.Pick(new List<long> { 1L, 2L }, 2L, 0f) == 2L, "");
            for (int i = 0; i < 12; i++) p.Sample(2L, 190f);
            // Twelve samples at 190 ms push the current owner over the limit, and the check
            // expects the switch at t = 0, with no waiting period.
            add("goes over the limit: the other takes it at once", p.Pick(new List<long> { 1L, 2L }, 2L, 0f) == 1L, "");

            // Auto mode
            var a = AutoStart(0f);
            for (int s = 0; s < 120; s++)
            {
                // Sixty frames per second, time stepped in sixtieths; only the first frame of
                // second 50 takes 900 ms, and Decide runs once at the end of each second.
                for (int i = 0; i < 60; i++) a.Frame(s + i / 60f, (s == 50 && i == 0) ? 900f : 16.7f);
                a.Decide(s, 5000);
            }
            add("Auto: one spike does not switch", !a.Hybrid, a.Reason);
            a = AutoStart(0f);
            for (int s = 0; s < 120; s++)
            {
                // Seconds 40 to 43 run at 120 ms a frame, four slow seconds, and every other
                // second at 16.7 ms.
                for (int i = 0; i < 60; i++) a.Frame(s + i / 60f, (s >= 40 && s < 44) ? 120f : 16.7f);
                a.Decide(s, 5000);
            }
            add("Auto: 4 slow seconds do not switch", !a.Hybrid, a.Reason);
            // Slow at 45 ms for good.
            a = AutoStart(0f);
            double slowAt = -1;
            for (int s = 0; s < 120 && slowAt < 0; s++)
            {
                // Thirty frames a second, slow from second 20 on; the loop stops at the first
                // Decide that reports a change, and the window 45 to 60 puts that change 25 to 40
                // s after the slowdown began.
                for (int i = 0; i < 30; i++) a.Frame(s + i / 30f, s >= 20 ? 45f : 16.7f);
                if (a.Decide(s, 9000)) slowAt = s;
            }
            add("Auto: slow for 30 s switches to Hybrid", a.Hybrid && slowAt >= 45 && slowAt <= 60, "at " + slowAt);
            // Inside the minimum time: no returning
            a = AutoStart(600f);
            // Setting ModeSince to 0 makes the 600 s hold start at t = 0, unlike AutoStart, which
            // puts it far in the past.
            a.ModeSince = 0f;
            bool noReturn = true;
            for (int t = 1; t < 590; t++) { for (int k = 0; k < 30; k++) a.Frame(t + k / 30f, 45f); a.Decide(t, 9000); if (a.Hybrid) { noReturn = false; break; } }
            add("Auto: no switch inside the minimum time (590 s of slow frames)", noReturn, "");
            // Back to Full once the minimum time is over AND Full fits the measured budget
            a = AutoStart(600f);
            a.SetMode(0f, true, "test");
            bool notEarly = true;
            // Fast 10 ms frames and a small object count (2000) would favour Full, so staying in
            // Hybrid here can only come from the hold.
            for (int t = 1; t < 590; t++) { for (int k = 0; k < 30; k++) a.Frame(t + k / 30f, 10f); a.Decide(t, 2000); if (!a.Hybrid) { notEarly = false; break; } }
            add("Auto: Hybrid stays inside the minimum time though frames are fast", notEarly, "");
            bool ret = false;
            double retAt = -1;
            // The run goes on from t = 590 in the same switch, and the return must come at 600 s
            // or later, once the hold has passed.
            for (int t = 590; t < 900 && !ret; t++) { for (int k = 0; k < 30; k++) a.Frame(t + k / 30f, 10f); if (a.Decide(t, 2000)) { ret = true; retAt = t; } }
            add("Auto: back to Full after the minimum time when Full is predicted safe", ret && !a.Hybrid && retAt >= 600, "at " + retAt);
            // Full is calm in measurement but would build too much
            a = AutoStart(0f);
            a.SetMode(0f, true, "test");
            bool heavyFull = true;
            // The hold is 0, so only the 40000-object count can keep Hybrid during 400 s of calm
            // 12 ms frames.
            for (int t = 1; t < 400; t++) { for (int k = 0; k < 30; k++) a.Frame(t + k / 30f, 12f); a.Decide(t, 40000); if (!a.Hybrid) { heavyFull = false; break; } }
            add("Auto: no return to Full while Full would build too much", heavyFull, "");
            // A bigger world per object MEASURED makes Full slow again: stay in Hybrid
            a = AutoStart(0f);
            a.SetMode(0f, true, "test");
            a.MsPerObject = 0.003f;   // 10 000 objects -> 30 ms
            bool slowFull = true;
            for (int t = 1; t < 400; t++) { for (int k = 0; k < 30; k++) a.Frame(t + k / 30f, 17f); a.Decide(t, 10000); if (!a.Hybrid) { slowFull = false; break; } }
            add("Auto: no return to Full when the predicted frame is slow", slowFull, "");
            // The emergency brake overrides the minimum time: far too many standing objects
            a = AutoStart(0f);
            // A single Decide call with 70000 objects and no frames before it must already switch.
            a.Decide(5f, 70000);
            add("Auto: far too many objects switches at once (emergency)", a.Hybrid, a.Reason);

            // Hand-over bucket - seconds, never a burst.
            var bucket2 = new ValheimMMO.Server.HandoverBucket();
            int given = 0, firstSec = 0;
            float doneAt = 0f;
            for (int s = 0; s < 6000; s++)
            {
                // Each outer step is one frame of 0.1 s; the inner loop takes one object at a time
                // until the bucket refuses, so whatever a frame grants shows directly in given.
                float now = s * 0.1f;                       // ten frames a second
                int want = 5000 - given;
                for (int k = 0; k < want; k++)
                {
                    if (!bucket2.Take(now, 500f)) break;
                    given++;
                    if (now < 1f) firstSec++;
                }
                if (given >= 5000) { doneAt = now; break; }
            }
            // firstSec counts objects granted in frames with now below 1, that is frames 0 to 9;
            // at 500 per second a limit of 1100 allows about two seconds of budget there.
            add("hand-over: not all at once (first second <= ~2 s of budget)", firstSec <= 1100, "first second: " + firstSec);
            // 5000 objects at 500 per second need about 10 s, so the check accepts completion
            // between 8 and 14 s.
            add("hand-over: 5000 objects take several seconds at 500/s", given == 5000 && doneAt >= 8 && doneAt <= 14, "done at " + doneAt + " s");

            // Shedding: the server cuts its own work while a frame is slow, and only then.
            var sh = new ValheimMMO.Server.ShedController { SlowMs = 28f };
            // Update takes the second and that second's frame time; only second 50 exceeds SlowMs
            // (400 against 28).
            for (int s = 0; s < 120; s++) sh.Update(s, s == 50 ? 400f : 16f);   // one spike
            add("shed: a spike raises nothing", sh.Level == 0, "level " + sh.Level);
            sh = new ValheimMMO.Server.ShedController { SlowMs = 28f };
            for (int s = 0; s < 3; s++) sh.Update(s, 60f);
            add("shed: three slow seconds raise nothing", sh.Level == 0, "level " + sh.Level);
            sh = new ValheimMMO.Server.ShedController { SlowMs = 28f };
            double climbDone = -1;
            for (int s = 0; s < 60; s++)
            {
                sh.Update(s, 60f);
                // climbDone records the first second at which level 3 is reached, and later
                // seconds do not overwrite it.
                if (sh.Level == 3 && climbDone < 0) climbDone = s;
            }
            add("shed: sustained pressure climbs a step at a time to level 3", climbDone >= 8 && climbDone <= 14, "at " + climbDone);
            int fellTo0 = -1;
            // Climbing stops at second 60 with level 3; at one step per 20 calm seconds the return
            // to level 0 lands near second 60 + 3 × 20 = 120, hence the 115 to 125 window.
            for (int s = 60; s < 200 && sh.Level > 0; s++) { sh.Update(s, 12f); fellTo0 = s; }
            add("shed: falls back one step per 20 calm seconds", sh.Level == 0 && fellTo0 >= 115 && fellTo0 <= 125, "level " + sh.Level + " at " + fellTo0);
            // 20% under the limit is not calm: a frame standing there holds its level.
            sh = new ValheimMMO.Server.ShedController { SlowMs = 28f };
            for (int s = 0; s < 30; s++) sh.Update(s, 36f);
            add("shed: 36 ms is level 2", sh.Level == 2, "level " + sh.Level);
            // 27 ms sits under the 28 ms limit but above 80 % of it (22.4 ms), so the level is
            // expected to hold at 2.
            for (int s = 30; s < 90; s++) sh.Update(s, 27f);
            add("shed: just under the limit does not flap", sh.Level == 2, "level " + sh.Level);

            // Pre-warming spreads over frames.
            var madeBy = new List<int>();
            var it = FakeFill(40, madeBy);
            int frames = 0;
            while (!ValheimMMO.Server.Slicer.Advance(it, 3, 1000.0)) frames++;
            add("prewarm: 40 packs at 3 a frame take 14 frames, not one", frames >= 13 && madeBy.Count == 40, frames + " frames");
            madeBy.Clear();
            it = FakeFill(40, madeBy);
            int biggestStep = 0;
            for (int guard = 0; guard < 40; guard++)
            {
                // The growth of madeBy across one Advance call is how many items that call pulled
                // from the iterator.
                int before = madeBy.Count;
                if (ValheimMMO.Server.Slicer.Advance(it, 3, 1000.0)) break;
                biggestStep = Math.Max(biggestStep, madeBy.Count - before);
            }
            add("prewarm: never more than 3 packs in a frame", biggestStep <= 3, "max " + biggestStep);

            int failed = 0;
            // The list is typed as object, so the ok property of each anonymous entry has to be
            // read through reflection.
            foreach (var c in checks) if (!(bool)c.GetType().GetProperty("ok").GetValue(c, null)) failed++;
            return new
            {
                failed, total = checks.Count, checks
            };
        }

        /// <summary>
        /// Records each index in made before yielding, so made.Count shows how many steps a
        /// consumer has pulled.
        /// </summary>
        private static System.Collections.Generic.IEnumerator<int> FakeFill(int n, System.Collections.Generic.List<int> made)
        {
            for (int i = 0; i < n; i++) { made.Add(i); yield return 0; }
        }

        private static ValheimMMO.Server.AutoSwitch AutoStart(float minHold)
        {
            // ModeSince of -1e9 places the last mode change far in the past, so any hold time is
            // already over at the first tick.
            return new ValheimMMO.Server.AutoSwitch { MinHoldSeconds = minHold, ModeSince = -1e9f };
        }

        // Every ability of the classes that have spell FX.
        private static IEnumerable<ValheimMMO.Classes.AbilityDef> SpellFxAbilities()
        {
            // Each name in SpellFxClasses is resolved through ClassRegistry.Get; null results are
            // dropped before the abilities are flattened.
            return SpellFxClasses.Select<string, ValheimMMO.Classes.ClassDef>(ValheimMMO.Classes.ClassRegistry.Get)
                                 .Where(c => c != null)
                                 .SelectMany(c => c.Abilities);
        }

        private static ValheimMMO.Classes.AbilityDef SpellFxAbility(string name)
        {
            // Exact, case-sensitive name match; the first ability found wins, and the result is
            // the type's default when none matches.
            return SpellFxAbilities().FirstOrDefault(a => a.Name == name);
        }
    }
}
