using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Quests;
using ValheimMMO.UI;
using ValheimMMO.World;

namespace ValheimMMO.Progression
{
    // The thin XP bar, once the level cap is reached (and the world is not open),
    // decides what it follows: the reputation bar grows toward the camp of the land
    // you are in, and runs its full length INSIDE each standing, so you always know
    // how close the next one is. Only once that camp is Exalted does the bar move
    // on, to that land's achievements. Right-click it to follow something else.
    // Before the cap it stays the XP bar it always was.
    public static class XpTrack
    {
        public sealed class Result
        {
            public string Mode;
            public string Text;
            public string Tip;      // shown with the right-click hint on the bar
            public float Fill;      // 0..1, the bar's length
            public Color Color;
            public bool Gone;       // nothing to follow: the bar shows plain XP
        }

        public sealed class Option
        {
            public string Id;       // what is stored per character
            public string Label;
            public string Group;    // section header in the popup
            public bool Current;
        }

        // What a new character, or one that never chose, follows: reputation in
        // the land they are in, then that land's achievements.
        public const string Auto = "auto";

        // The achievements of the land the player is in.
        public const string ZoneId = "zone";

        private const string KeyTrack = "ValheimMMO.XpTrack";
        private static readonly Color QuestGold = new Color(0.91f, 0.78f, 0.45f);
        private static readonly Color DoneGold = new Color(0.62f, 0.52f, 0.30f);
        /// <summary>
        /// Seconds between recomputes of the bar, and between land lookups.
        /// </summary>
        private const float Every = 2f;

        /// <summary>
        /// Versions of the reputation, achievement and group quest data the shown result was built
        /// from.
        /// </summary>
        private static int _vRep = -1, _vAch = -1, _vGrq = -1;
        private static string _id = Auto;
        private static string _label = "";
        private static Result _shown;
        private static float _next;
        /// <summary>
        /// The player that _id and _label belong to; a different player reloads them.
        /// </summary>
        private static Player _idFor;

        private static Zones.Zone _zone;
        private static float _nextZone;

        public static bool? TestMax; // preview hook: force the bar into max-level mode
        public static bool AtMax(ProgressionData data)
        {
            if (TestMax != null) return TestMax.Value;
            // Max-level mode applies at MaxLevel, or at the current cap unless every zone is open.
            return XpSystem.XpToNext(data.Level) <= 0
                || (data.Level >= OpenZones.LevelCap && !OpenZones.All);
        }

        public static string Chosen(Player p)
        {
            if (p == null) return Auto;
            if (_idFor != p)
            {
                _idFor = p;
                // A missing or empty stored value reads as Auto.
                _id = p.m_customData.TryGetValue(KeyTrack, out string s) && !string.IsNullOrEmpty(s) ? s : Auto;
                _label = "";
                _shown = null; // never show the old character's reading on this one
            }
            return _id;
        }

        public static void Choose(Player p, string id)
        {
            if (p == null) return;
            if (string.IsNullOrEmpty(id)) id = Auto;
            _idFor = p;
            _id = id;
            // Auto is stored as no key at all, so it matches a character that never chose.
            if (id == Auto) p.m_customData.Remove(KeyTrack);
            else p.m_customData[KeyTrack] = id;
            // The label comes from what is offered now; an id not on offer gets an empty label
            // until Evaluate supplies one.
            _label = id == Auto ? "" : (Options(p).FirstOrDefault(o => o.Id == id)?.Label ?? "");
            // This forces a recompute on the next Current call.
            _next = 0f;
        }

        public static Result Current(Player p)
        {
            int vRep = ReputationClient.Version;
            int vAch = Achievements.Version;
            int vGrq = GroupQuestClient.Version;
            // The last result is reused until the timer runs out or one of the three sources
            // reports a new version.
            if (_shown != null && Time.time < _next && vRep == _vRep && vAch == _vAch && vGrq == _vGrq) return _shown;
            _vRep = vRep; _vAch = vAch; _vGrq = vGrq; _next = Time.time + Every;
            var r = Compute(p);
            // Same reading => same object, so the bar is not dirtied every frame.
            if (_shown == null || _shown.Mode != r.Mode || _shown.Text != r.Text || _shown.Tip != r.Tip
                || !Mathf.Approximately(_shown.Fill, r.Fill) || _shown.Color != r.Color)
                _shown = r;
            return _shown;
        }

        private static Result Compute(Player p)
        {
            var chosen = Chosen(p);
            if (chosen != Auto)
            {
                var r = Evaluate(p, chosen, out var label);
                // An empty label from Evaluate keeps the last known one, so the done toast can
                // still name it.
                if (!string.IsNullOrEmpty(label)) _label = label;
                // A live reading is returned as is. null means the source has not delivered yet:
                // the bar shows neutral, but the choice is kept.
                if (r != null && !r.Gone) return r;
                // Finished, or gone (taken down, handed in): back to following
                // reputation, with a line so it never changes unexplained.
                if (r != null)
                {
                    Toast.Show(string.IsNullOrEmpty(_label)
                            ? "Done: the bar follows reputation and achievements again."
                            : _label + ": done. The bar follows reputation and achievements again.",
                        Theme.GoldBright, 5f);
                    // This clears the stored choice too, and this call then falls through to the
                    // automatic reading.
                    Choose(p, Auto);
                }
                else return Neutral(Why);
            }
            return AutoResult(p);
        }

        // The land the player is in, checked every couple of seconds.
        public static Zones.Zone ZoneHere(Player p)
        {
            if (p != null && Time.time >= _nextZone)
            {
                // The timer moves on even when no land is found, so lookups stay at one per
                // interval.
                _nextZone = Time.time + Every;
                var z = Zones.ForBiome(Heightmap.FindBiome(p.transform.position));
                if (z != null) _zone = z; // keep the last land rather than blink
            }
            return _zone;
        }

        private static Result Neutral(string tip) => new Result
        {
            Mode = "neutral", Text = "Max level", Fill = 1f, Color = DoneGold, Tip = tip
        };

        private const string Why = "At max level this bar follows your reputation with the camp of the land you are in, then that land's achievements. Right-click it (with the cursor free) to follow something else.";

        // The tip while following automatically.
        private static string TipFor(string tracking, string camp)
            => $"At max level this bar follows your reputation with {camp}, then this land's achievements.\nTracking: {tracking}  ·  right-click to change";

        private static Result AutoResult(Player p)
        {
            var here = ZoneHere(p);
            // The bar is neutral when the land is unknown, not open, or its tier not yet seen by
            // this player.
            if (here == null || !OpenZones.IsOpen(here) || !Seen.TierOpen(p, here.Tier))
                return Neutral(Why + "\nTracking: Auto  ·  right-click to change");
            // The land's camp is the first faction sharing its tier.
            var fac = Reputation.Factions.FirstOrDefault(f => f.Tier == here.Tier);
            if (fac == null || ReputationClient.State == null) return Neutral(Why + "\nTracking: Auto  ·  right-click to change");

            // This land's camp, until it is Exalted.
            if ((int)ReputationClient.StandingWith(fac.Id) < 7)
            {
                var repR = RepResult(fac);
                repR.Tip = TipFor("Auto", fac.Name);
                // Gone is cleared so the bar keeps this reading instead of falling back to plain
                // XP.
                repR.Gone = false;
                return repR;
            }
            // Exalted with it: this land's achievements.
            var ach = ZoneAchievements(p, here);
            // A land with no visible achievements and one with all of them earned both end in the
            // done reading.
            if (ach != null && ach.Fill < 1f)
            {
                ach.Gone = false;
                ach.Tip = TipFor("Auto", fac.Name);
                return ach;
            }
            return new Result
            {
                Mode = "done", Text = "Max level  ·  everything here done", Fill = 1f, Color = DoneGold,
                Tip = TipFor("Auto", fac.Name) + "\nBoth are done here."
            };
        }

        // The standing bar for one faction: progress within the current standing.
        private static Result RepResult(Reputation.Faction f)
        {
            int pts = ReputationClient.Points(f.Id);
            var st = Reputation.StandingOf(pts);
            Reputation.Progress(pts, out int into, out int need);
            ColorUtility.TryParseHtmlString(f.Color, out var col);
            bool top = st == Reputation.Standing.Exalted;
            return new Result
            {
                Mode = "rep", Color = col,
                Fill = top || need <= 0 ? 1f : Mathf.Clamp01((float)into / need),
                Text = top ? $"{f.Name}: Exalted" : $"{f.Name}: {Reputation.Name(st)}  {into:N0} / {need:N0}",
                Gone = top
            };
        }

        // Which zone an achievement sits in, parsed from its visibility id. -1 = not a zone bucket.
        public static int ZoneTierOf(Achievements.Def a)
        {
            string v = Achievements.VisibilityOf(a);
            // E.g. "zone:3" gives 3; any other prefix, or a non-number after it, gives -1.
            return v.StartsWith("zone:", StringComparison.Ordinal) && int.TryParse(v.Substring(5), out int t) ? t : -1;
        }

        private static Result ZoneAchievements(Player p, Zones.Zone z)
        {
            int total = 0, earned = 0;
            foreach (var a in Achievements.All)
            {
                // Only achievements visible to this player count. The result is null when none do.
                if (ZoneTierOf(a) != z.Tier || !Achievements.Visible(p, a)) continue;
                total++;
                if (Achievements.IsEarned(p, a.id)) earned++;
            }
            if (total == 0) return null;
            return new Result
            {
                Mode = "achievements", Color = Theme.GoldBright,
                Fill = (float)earned / total, Text = $"{z.Name} achievements  {earned} / {total}", Gone = earned >= total
            };
        }

        private static Result CategoryAchievements(Player p, string cat)
        {
            int total = 0, earned = 0;
            foreach (var a in Achievements.All)
            {
                if (a.category != cat || !Achievements.Visible(p, a)) continue;
                total++;
                if (Achievements.IsEarned(p, a.id)) earned++;
            }
            if (total == 0) return null;
            return new Result
            {
                Mode = "track", Color = Theme.GoldBright, Fill = (float)earned / total,
                Text = $"{cat} achievements  {earned} / {total}", Gone = earned >= total
            };
        }

        /// <summary>
        /// A bounty id takes the bounty prefix even if it is also a weekly.
        /// </summary>
        private static string QuestPrefix(QuestDef q)
            => Bounties.IsBounty(q.id) ? "Bounty: " : Weeklies.IsWeekly(q.id) ? "Weekly: " : "Quest: ";

        private static Result Picked(Result r, string label)
        {
            r.Tip = $"At max level this bar follows what you choose.\nTracking: {label}  ·  right-click to change";
            return r;
        }

        // What one chosen option reads as now. null from a source that has not
        // delivered (fetched, not guessed); gone when its thing is finished.
        public static Result Evaluate(Player p, string id, out string label)
        {
            label = "";
            if (id == ZoneId)
            {
                var z = ZoneHere(p);
                label = "Achievements of this land";
                // No land found yet counts as not delivered, not as done.
                if (z == null) return null;
                // For an unseen tier the bar shows neutral but keeps the choice.
                if (!Seen.TierOpen(p, z.Tier)) return Neutral(Why);
                // No visible achievements here counts as finished.
                var r0 = ZoneAchievements(p, z) ?? new Result { Gone = true };
                return Picked(r0, label);
            }
            var at = id.IndexOf(':');
            // An id with nothing before a colon is treated as finished.
            if (at <= 0) return new Result { Gone = true };
            var kind = id.Substring(0, at);
            // The key is everything after the first colon, so it may hold more colons.
            var key = id.Substring(at + 1);
            if (kind == "rep")
            {
                var fa = Reputation.Get(key);
                if (fa == null) return new Result { Gone = true };
                label = "Reputation: " + fa.Name;
                // The faction is known but no reputation state has arrived: wait rather than
                // guess.
                if (ReputationClient.State == null) return null;
                return Picked(RepResult(fa), label);
            }
            if (kind == "cat")
            {
                label = key + " achievements";
                var r = CategoryAchievements(p, key) ?? new Result { Gone = true };
                return Picked(r, label);
            }
            if (kind == "realm" || kind == "guild")
            {
                // Realm and guild goals, as reported by the group quest client.
                var gq = GroupQuestClient.State;
                // The bar waits while group quest data is missing or closed. A goal no longer
                // listed, or already done, is finished.
                if (gq == null || !GroupQuestClient.Open) return null;
                var q2 = (kind == "realm" ? gq.RealmQuests : gq.GuildQuests).FirstOrDefault(x => x.Id == key);
                label = (kind == "realm" ? "Realm: " : "Guild: ") + (q2?.Title ?? key);
                if (q2 == null || q2.Done) return new Result { Gone = true };
                // A goal of at least 1 keeps the fill from dividing by zero.
                long goal = Math.Max(1, q2.Goal);
                var gqr = new Result
                {
                    Mode = "track",
                    Color = QuestGold,
                    Fill = Mathf.Clamp01((float)q2.Progress / goal),
                    Text = $"{q2.Title}: {q2.Progress:N0} / {q2.Goal:N0}"
                };
                return Picked(gqr, label);
            }
            if (kind == "quest")
            {
                var q = QuestManager.Get(key);
                label = q == null ? key : QuestPrefix(q) + q.title;
                // A quest that is no longer active, handed in or dropped, is finished.
                if (q == null || !QuestState.Get(p).Active.ContainsKey(q.id))
                    return new Result { Gone = true };
                int cur = 0, max = 0;
                for (int i = 0; i < q.objectives.Count; i++)
                {
                    // Each objective counts at least 1, and its progress is capped at its count,
                    // so overshooting one cannot fill another. E.g. counts of 5 and 3 with
                    // progress 7 and 1 read 6 / 8.
                    int c = Mathf.Max(1, q.objectives[i].count);
                    max += c;
                    cur += Mathf.Min(c, QuestManager.Progress(p, q, i));
                }
                // A quest ready to hand in shows full whatever the counts say.
                bool ready = QuestManager.IsComplete(p, q);
                return Picked(new Result
                {
                    Mode = "track", Color = QuestGold,
                    Fill = ready || max == 0 ? 1f : (float)cur / max,
                    Text = ready ? $"{q.title}: ready to hand in" : $"{q.title}: {cur} / {max}"
                }, label);
            }
            if (kind == "saga")
            {
                label = "Saga: next reward";
                if (!AccountProgress.Ready) return null;
                var r = Saga.NextReward(AccountProgress.Points);
                if (!AccountProgress.Unlocked || r == null) return new Result { Gone = true };
                // The bar runs from the last reward reached to the next one. E.g. with the last at
                // 100, the next at 250 and 175 points, the bar is half full.
                float from = Saga.Rewards.Where(x => x.Points <= AccountProgress.Points).OrderByDescending(x => x.Points).FirstOrDefault()?.Points ?? 0;
                return Picked(new Result
                {
                    Mode = "track", Color = QuestGold,
                    Fill = Mathf.Clamp01((AccountProgress.Points - from) / Math.Max(1, r.Points - from)),
                    Text = $"Saga: {AccountProgress.Points} / {r.Points} points  ({r.Name})"
                }, label);
            }
            return new Result { Gone = true };
        }

        // Everything the bar can follow RIGHT NOW, plus Auto.
        public static List<Option> Options(Player p)
        {
            var o = new List<Option>();
            string cur = Chosen(p);
            // Marks the option that matches the current choice.
            void add(string id, string label, string group) => o.Add(new Option { Id = id, Label = label, Group = group, Current = id == cur });

            add(Auto, "Auto: reputation, then achievements", "Follow");
            var z = ZoneHere(p);
            // Land achievements are offered only while some remain. No visible achievements counts
            // as full and hides the option.
            if (z != null && Seen.TierOpen(p, z.Tier) && (ZoneAchievements(p, z)?.Fill ?? 1f) < 1f)
                add(ZoneId, z.Name + " achievements", "Follow");

            // A faction is offered only with points recorded and its tier seen, and only below the
            // same standing limit the Auto reading uses.
            if (ReputationClient.State != null)
                foreach (var f in Reputation.Factions)
                    if (ReputationClient.State.Points.ContainsKey(f.Id) && Seen.TierOpen(p, f.Tier)
                        && (int)ReputationClient.StandingWith(f.Id) < 7)
                        add("rep:" + f.Id, f.Name, "Reputation");
            // Realm and guild goals, when the group quest client has them.
            var gq = GroupQuestClient.State;
            if (gq != null && GroupQuestClient.Open)
            {
                foreach (var q in gq.RealmQuests.Where(x => !x.Done)) add("realm:" + q.Id, q.Title, "Realm quests");
                foreach (var q in gq.GuildQuests.Where(x => !x.Done)) add("guild:" + q.Id, q.Title, "Guild quests");
            }
            // Sorted by id, so the list keeps a stable order.
            foreach (var id in QuestState.Get(p).Active.Keys.OrderBy(x => x))
            {
                var q = QuestManager.Get(id);
                if (q != null) add("quest:" + q.id, QuestPrefix(q) + q.title, "Taken quests");
            }
            if (AccountProgress.Ready && AccountProgress.Unlocked && Saga.NextReward(AccountProgress.Points) != null)
                add("saga:", "Saga: next reward", "Other");

            foreach (var c in Achievements.Categories)
            {
                var r = CategoryAchievements(p, c);
                // Categories with every visible achievement earned, or with none visible, are left
                // out.
                if (r != null && r.Fill < 1f) add("cat:" + c, c + " achievements", "Achievements");
            }
            return o;
        }
    }
}
