using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimMMO.UI
{
    // The staged spend the camp and grove screens share: clicking '+' records a
    // point instead of taking it, a per-screen Apply confirm commits them in one
    // batch, and Remove walks back anything not yet committed. Holds only UI
    // state (the pending dictionary and a version the view model watches).
    // Apply commits points in tier order, so every ancestor is in place before
    // any point that depends on it.
    public sealed class PendingSpend
    {
        public readonly Dictionary<string, int> Pending = new Dictionary<string, int>();

        /// <summary>
        /// Bumped on every real change to Pending, so the view model can redraw only when this
        /// value moves.
        /// </summary>
        public int Version;
        public int Total => Pending.Values.Sum();
        public int Get(string id) => Pending.TryGetValue(id, out var n) ? n : 0;

        // Committed counts with the pending ones layered on: what the allocator
        // should see as invested.
        public Dictionary<string, int> Effective()
        {
            var e = Committed();
            foreach (var kv in Pending)
                e[kv.Key] = (e.TryGetValue(kv.Key, out var n) ? n : 0) + kv.Value;
            return e;
        }

        // Stages one more point, or returns why it can't be taken.
        public string TryAdd(string id)
        {
            var reason = Check(Effective(), id);
            if (reason != null)
                return reason;
            Pending[id] = Get(id) + 1;
            Version++;
            return null;
        }

        public string RemoveHint = "Nothing pending here. Points you have already spent are reset at Astrid in a camp.";

        // Pulls one pending point back out. Pending-only by design. Refuses
        // when another pending point depends on what would be removed.
        public string TryRemove(string id)
        {
            if (Get(id) <= 0)
                return RemoveHint;
            // Try the removal on a copy first. Pending changes only if every point left still
            // replays cleanly.
            var rest = new Dictionary<string, int>(Pending);
            if (--rest[id] <= 0) rest.Remove(id);
            var bad = FirstInvalid(rest);
            if (bad != null)
                return "Remove the pending points in " + NameOf(bad) + " first: they depend on this one.";
            if (Pending[id] <= 1)
                Pending.Remove(id);
            else
                Pending[id]--;
            Version++;
            return null;
        }

        string FirstInvalid(Dictionary<string, int> pending)
        {
            var e = Committed();
            // Replays the points one at a time in tier order, starting from committed, so each
            // point is checked with its ancestors already counted. Returns the first id that
            // fails, or null.
            foreach (var kv in pending.OrderBy(k => Tier(k.Key)))
                for (var i = 0; i < kv.Value; i++)
                {
                    if (Check(e, kv.Key) != null)
                        return kv.Key;
                    e[kv.Key] = (e.TryGetValue(kv.Key, out var n) ? n : 0) + 1;
                }
            return null;
        }

        // Commits everything, then empties the pending set. Points go in tier
        // order and the first refusal stops the rest. When CommitAll is set it
        // applies the whole batch at once.
        public string Apply()
        {
            string first = null;
            if (CommitAll != null)
            {
                // The batch is validated as a whole before CommitAll. On a failure nothing is
                // committed, but the batch is still cleared.
                var keyReason = FirstInvalid(Pending);
                var result = keyReason == null
                    ? CommitAll(new Dictionary<string, int>(Pending))
                    : Check(Effective(), keyReason) ?? NameOf(keyReason) + " can't be taken any more.";
                first = result;
                Clear();
                return first;
            }
            // One point at a time. The first error stops the rest, points committed before it
            // stay, and Clear discards whatever was not reached.
            foreach (var kv in Pending.OrderBy(k => Tier(k.Key)).ToList())
                for (var i = 0; i < kv.Value && first == null; i++)
                    first = Commit(kv.Key);
            Clear();
            return first;
        }

        public void Clear()
        {
            // An empty clear leaves Version alone, so watchers don't redraw for nothing.
            if (Pending.Count == 0)
                return;
            Pending.Clear();
            Version++;
        }

        // The shared leave prompt: apply or discard the staged batch, run
        // `then` either way. No prompt if nothing is pending.
        public void AskLeave(Action<string> onApplied, Action then = null)
        {
            var n = Total;
            // With nothing pending, `then` runs at once and no dialog is shown.
            if (n == 0) { then?.Invoke(); return; }
            // Apply's result reaches onApplied before `then` runs.
            ConfirmDialog.Show("Pending points", "Apply your " + n + " pending point" + (n == 1 ? "" : "s") + "?",
                "Apply", () => { onApplied?.Invoke(Apply()); then?.Invoke(); },
                false, "Discard", () => { Clear(); then?.Invoke(); });
        }

        // Provided by the owner: which side owns the rules.
        public Func<Dictionary<string, int>> Committed;
        // Returns the refusal reason for taking one more of `id`, or null.
        public Func<Dictionary<string, int>, string, string> Check;
        public Func<string, int> Tier;
        public Func<string, string> NameOf;
        // Applies one point for real; returns the error, or null.
        public Func<string, string> Commit;
        // Applies a full pending set for real. The batch is cleared either way.
        public Func<Dictionary<string, int>, string> CommitAll;
    }
}
