using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

namespace ValheimMMO.Puzzles
{
    // Client side of the jumping puzzles. The server owns the courses and decides whether a climb is valid,
    // so this side never counts anything: it discovers courses near the player, tells the server where the
    // player is on a climb, collects rewards when the server says so, and remembers what it has been told.
    public static class PuzzleClient
    {
        public const string KeyData = "ValheimMMO.Puzzles";
        private static State _state;
        private static Player _for;

        private static ZRoutedRpc _registeredOn;
        private static float _next;
        private static float _nextScan;
        private static float _pendingUntil;    // do not ask again before the server has answered the last touch
        private static bool _sentHello;
        private static float _helloAgain;

        // what this player has been told so far
        public class State
        {
            public List<string> Found = new List<string>();
            public Dictionary<string, long> Done = new Dictionary<string, long>();
            public List<string> Claimed = new List<string>();   // rewarded already
        }

        /// <summary>
        /// Returns the cached state while the same player is asked for. Another player reloads from
        /// their custom data, and unreadable JSON gives a fresh state. A null player gets a
        /// throwaway state that is never cached or saved.
        /// </summary>
        public static State Of(Player p)
        {
            if (p == null) return new State();
            if (_for == p && _state != null) return _state;
            _for = p;
            _state = null;
            if (p.m_customData.TryGetValue(KeyData, out string raw))
            {
                try { _state = JsonConvert.DeserializeObject<State>(raw); } catch (System.Exception) { }
            }
            _state = _state ?? new State();
            return _state;
        }

        /// <summary>
        /// Writes the whole cached state back into the player's custom data, so any change made
        /// through Of is kept only once this runs.
        /// </summary>
        private static void Save(Player p) { p.m_customData[KeyData] = JsonConvert.SerializeObject(Of(p)); }

        // ---- what the quest system may ask ----

        public static bool Found(Player p, string id) { return Of(p).Found.Contains(id) || Of(p).Done.ContainsKey(id); }
        /// <summary>
        /// A finished climb also counts as found in Found above, even when it was never added to
        /// the Found list.
        /// </summary>
        public static bool Done(Player p, string id) { return Of(p).Done.ContainsKey(id); }

        public static int DoneIn(Player p, string zone)
        {
            return System.Linq.Enumerable.Count(PuzzleCatalog.InZone(zone), d => Done(p, d.id));
        }

        // ---- finding a course ----

        // A course is discovered by walking close to it, because its platforms may still be far away.
        private const float FindRange = 45f;

        /// <summary>
        /// Same answer as Found, so a finished climb is always shown.
        /// </summary>
        public static bool Revealed(Player p, string id) { return Found(p, id); }

        public static void Discover(Player p, string id, bool announce = true)
        {
            var d = PuzzleCatalog.Get(id);
            // Each course is announced and recorded once. An id missing from the catalog is
            // ignored.
            if (d == null || Found(p, id)) return;
            Of(p).Found.Add(id);
            Save(p);
            Pin(PuzzleWorld.Get(id));
            if (announce)
            {
                p.Message(MessageHud.MessageType.Center, "Climb discovered: " + d.name);
                ValheimMMO.Party.PartyChat.Show(null,
                    "Climb discovered: <b>" + d.name + "</b> (" + PuzzleCatalog.ZoneName(d.zone) + "). " + d.hint,
                    "#7fd4ff");
            }
            Events.Add("found " + id);
        }

        // ---- a new character ----

        public static void Reset(Player p)
        {
            if (p == null) return;
            _state = new State();
            _for = p;
            p.m_customData.Remove(KeyData);
            Runs.Clear();
            Pinned.Clear();
            PuzzleThrowers.End("reset");
        }

        // ---- the loop ----

        public static void Tick()
        {
            var me = Player.m_localPlayer;
            if (me == null || ZoneSystem.instance == null || ZRoutedRpc.instance == null)
            {
                // Only leaving the world, with no ZoneSystem, forgets pins, runs, the RPC
                // registration and the cached state, so the next world starts clean. A missing
                // player alone keeps them.
                if (ZoneSystem.instance == null) { Pinned.Clear(); Runs.Clear(); _registeredOn = null; _sentHello = false; _for = null; _state = null; }
                return;
            }
            if (!PuzzleCatalog.On) return;

            // A new ZRoutedRpc instance means a new session, so the reply handler is registered on
            // it and the hello is sent again.
            if (_registeredOn != ZRoutedRpc.instance)
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<ZPackage>("ValheimMMO_PuzzlesReply", RPC_Reply);
                _sentHello = false;
            }
            // The hello and its retry run every frame, before the 0.2 s throttle below, so the 3 s
            // retry is not delayed by it.
            if (!_sentHello) { _sentHello = true; _helloAgain = Time.time + 3f; Request("hello", null); }
            // retry until the server's course list has arrived, however the first ask fared
            else if (PuzzleWorld.Locations == null && Time.time >= _helloAgain)
            {
                _helloAgain = Time.time + 3f;
                Request("hello", null);
            }

            // Everything below runs at most five times a second.
            if (Time.time < _next) return;
            _next = Time.time + 0.2f;

            if (ValheimMMO.World.DeathSystem.IsSpirit(me)) return;

            // a climb that an active quest asks for counts as found
            foreach (var q in ValheimMMO.Quests.QuestState.Get(me).Active.Keys.ToList())
            {
                var d = ValheimMMO.Quests.QuestManager.Get(q);
                if (d == null) continue;
                foreach (var o in d.objectives) if (o.type == "puzzle") Discover(me, o.target, true);
            }

            var pos = me.transform.position;
            foreach (var p in PuzzleWorld.All)
            {
                if (!p.Ok) continue;
                if (Utils.DistanceXZ(pos, p.Start.Stand) < FindRange) Discover(me, p.Def.id);
                // Pin does nothing after the first time for a course, so calling it every pass is
                // cheap.
                if (Found(me, p.Def.id)) Pin(p);

                // Far from a course, its run start and earlier-climb watch do nothing: drop the run
                // and move on to the next course.
                if (!p.Near(pos, 10f))
                {
                    if (Runs.TryGetValue(p.Def.id, out var gone)) { gone.OnStart = false; gone.Active = false; if (PuzzleThrowers.CourseId == p.Def.id) PuzzleThrowers.End("left"); }
                    continue;
                }
                Watch(me, p, pos);
                CreditEarlierClimb(me, p, pos);
            }

            // Achievements are pushed again every 5 s; Reach is given totals each time.
            if (Time.time >= _nextScan) { _nextScan = Time.time + 5f; Credit(me); }
        }

        private static readonly Dictionary<string, RunMirror> Runs = new Dictionary<string, RunMirror>();

        /// <summary>
        /// Next starts at 1 because stop 0 is the start. OnStart is last pass's answer, so stepping
        /// on is sent once rather than every pass.
        /// </summary>
        private class RunMirror { public bool Active; public bool OnStart; public float RetryStartAt; public int Next = 1; }

        // What the server is most likely to accept right now: the starting platform, or the platform it is
        // waiting for next (platform 0 is the start, then the checkpoints, the finish last).
        private static void Watch(Player me, Placed p, Vector3 pos)
        {
            if (!Runs.TryGetValue(p.Def.id, out var r)) Runs[p.Def.id] = r = new RunMirror();

            bool onStart = p.Start.Holds(pos, 0.2f);
            // Sent only on the pass the player steps onto the start, unless the server's answer is
            // still owed.
            if (onStart && !r.OnStart && Time.time >= _pendingUntil) { r.RetryStartAt = 0f; Send(p, 0); }
            else if (onStart && r.RetryStartAt > 0f && Time.time >= r.RetryStartAt && Time.time >= _pendingUntil && !r.Active)
            { r.RetryStartAt = 0f; Send(p, 0); }
            // Stepping off cancels a pending retry of the start.
            if (!onStart) r.RetryStartAt = 0f;
            r.OnStart = onStart;

            // Only the one stop the server expects next is watched, and only while no answer is
            // owed. After the finish, Next reaches Stops.Count and nothing more is sent.
            if (!r.Active || r.Next >= p.Stops.Count || Time.time < _pendingUntil) return;
            var next = p.Stop(r.Next);
            if (next != null && next.Holds(pos, 0.2f)) Send(p, r.Next);
        }

        // A climb finished before a quest asked for it still counts for that quest: standing on its finish
        // again is enough.
        private static float _nextEarlier;
        private static void CreditEarlierClimb(Player me, Placed p, Vector3 pos)
        {
            // One 3 s wait is shared by all courses, so standing on a finish does not credit the
            // quest every pass.
            if (!Done(me, p.Def.id) || Time.time < _nextEarlier) return;

            bool wanted = false;
            foreach (var q in ValheimMMO.Quests.QuestState.Get(me).Active.Keys)
            {
                var def = ValheimMMO.Quests.QuestManager.Get(q);
                if (def != null && System.Linq.Enumerable.Any(def.objectives, o => o.type == "puzzle" && string.Equals(o.target, p.Def.id, System.StringComparison.OrdinalIgnoreCase))) { wanted = true; break; }
            }
            if (!wanted) return;

            // Falls back to the last stop when there is no finish.
            var finish = p.Finish ?? p.Stop(p.Stops.Count - 1);
            if (finish == null || !finish.Holds(pos, 0.5f)) return;     // standing on a trunk beside the platform does not count

            _nextEarlier = Time.time + 3f;
            Events.Add("earlier climb counted " + p.Def.id);
            ValheimMMO.Quests.QuestManager.OnPuzzleDone(me, p.Def.id);
        }

        private static void Send(Placed p, int index)
        {
            // If no answer comes, touches are allowed again after 2.5 s.
            _pendingUntil = Time.time + 2.5f;
            Request("touch", pkg => { pkg.Write(p.Def.id); pkg.Write(index); });
        }

        // Tells the server the player arrived at a stop of a course some other way than walking.
        // The server decides again, exactly as for a touched stone.
        public static void RawTouch(string id, int index)
        {
            _pendingUntil = 0f;   // a teleport is not an answer the server still owes
            Request("touch", pkg => { pkg.Write(id); pkg.Write(index); });
        }

        // ---- repairing a course ----

        public static void ReportClear(string id, List<ZDOID> ids)
        {
            if (ids == null || ids.Count == 0) return;
            Request("clear", pkg =>
            {
                pkg.Write(id);
                pkg.Write(ids.Count);
                foreach (var z in ids) pkg.Write(z);
            });
        }

        private static void Request(string op, System.Action<ZPackage> body)
        {
            if (ZRoutedRpc.instance == null) return;
            var pkg = new ZPackage();
            pkg.Write(op);
            body?.Invoke(pkg);
            ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_Puzzles", pkg);
        }

        /// <summary>
        /// The fields are read in the order the server writes them; reading one more or one less
        /// shifts every value after it.
        /// </summary>
        private static void RPC_Reply(long sender, ZPackage pkg)
        {
            var kind = pkg.ReadString();
            // The course list needs no player, so it is handled before the player check.
            if (kind == "locs")
            {
                int n = pkg.ReadInt();
                var locs = new List<Vector3>(n);
                for (int i = 0; i < n; i++) locs.Add(new Vector3(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle()));
                PuzzleWorld.SetLocations(locs);
                return;
            }
            var me = Player.m_localPlayer;
            if (me == null) return;

            if (kind == "mine")
            {
                // Climbs the server already has for this player are marked done and claimed, so
                // finishing them again pays nothing. Empty and unknown ids are skipped. The time
                // stored is when this reply arrived.
                foreach (var climb in pkg.ReadString().Split(','))
                    if (climb.Length > 0 && PuzzleCatalog.Get(climb) != null && !Of(me).Done.ContainsKey(climb))
                    {
                        Of(me).Done[climb] = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                        if (!Of(me).Claimed.Contains(climb)) Of(me).Claimed.Add(climb);
                    }
                Save(me);
                return;
            }

            if (kind == "reset")
            {
                // back to the start: the server has forgotten where this run was, so the helper does too
                var rid = pkg.ReadString();
                var rmsg = pkg.ReadString();
                if (Runs.TryGetValue(rid, out var gone)) gone.Active = false;
                PuzzleThrowers.End("reset");
                Tell(rmsg, false);
                Events.Add("reset " + rid + ": " + rmsg);
                return;
            }
            if (kind != "touch") return;

            var id = pkg.ReadString();
            int index = pkg.ReadInt();
            bool ok = pkg.ReadBool();
            var msg = pkg.ReadString();
            bool finished = pkg.ReadBool();
            bool firstTime = pkg.ReadBool();
            // Any touch reply, good or refused, ends the wait for an answer.
            _pendingUntil = 0f;
            Events.Add(string.Format("touch {0} {1} ok={2} finished={3} first={4}: {5}", id, index, ok, finished, firstTime, msg));
            // Keeps the diagnostic log bounded: past 200 entries the oldest 100 go, leaving 101.
            if (Events.Count > 200) Events.RemoveRange(0, 100);

            if (!Runs.TryGetValue(id, out var r)) Runs[id] = r = new RunMirror();

            if (!ok)
            {
                // The server can refuse platform 0 just after the player stands on it (slow landing, ground
                // not loaded); ask again about a second later while still standing there. Other refusals
                // are shown once.
                if (msg.StartsWith("Stand on the starting") || msg.StartsWith("You are not on that platform"))
                {
                    // Only a refused start is retried. Watch sends it again once a second has
                    // passed, if the player is still on it.
                    if (index == 0) r.RetryStartAt = Time.time + 1.0f;
                    _pendingUntil = Time.time + 1.0f;   // do not ask again until this comes back
                }
                // These refusals end the run on this side too; it is matched on the server's
                // wording, so a changed message no longer ends it.
                if (msg.Contains("Time ran out") || msg.Contains("too quick") || msg.Contains("Start at")) { r.Active = false; PuzzleThrowers.End("refused"); }
                Tell(msg, false);
                return;
            }

            // An accepted start opens a run waiting for stop 1. Any other accepted stop moves the
            // wait to the stop after it.
            if (index == 0) { r.Active = true; r.Next = 1; PuzzleThrowers.Begin(PuzzleWorld.Get(id)); }
            else r.Next = index + 1;

            if (finished) { r.Active = false; PuzzleThrowers.End("finished"); Finish(me, id, firstTime, msg); }
            else Tell(msg, true);
        }

        private static void Tell(string msg, bool good)
        {
            LastMessage = msg;
            if (string.IsNullOrEmpty(msg)) return;
            ValheimMMO.UI.Toast.Show(msg, good ? ValheimMMO.UI.Theme.Good : ValheimMMO.UI.Theme.Bad, 4f);
        }

        private static void Finish(Player me, string id, bool first, string msg)
        {
            var d = PuzzleCatalog.Get(id);
            if (d == null) return;
            var s = Of(me);
            if (!s.Done.ContainsKey(id)) s.Done[id] = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (!s.Found.Contains(id)) s.Found.Add(id);

            // Paid only on the server's first completion and only once per character, even if the
            // server says first again.
            bool giveReward = first && !s.Claimed.Contains(id);
            if (giveReward) s.Claimed.Add(id);   // before anything below may save, or a crash loses the reward
            Save(me);
            // Achievements and quest credit follow every finish, paid or not.
            Credit(me);
            ValheimMMO.Quests.QuestManager.OnPuzzleDone(me, id);

            if (giveReward) Reward(me, d);
            else Tell(msg, true);
            Events.Add(string.Format("finished {0} paid={1}", id, giveReward));
        }

        private static void Reward(Player me, PuzzleDef d)
        {
            var r = d.reward;
            string summary = d.name + ": you reached the top!";
            if (r.copper > 0)
            {
                ValheimMMO.Currency.Gold.Add(me, r.copper, true);
                summary += " " + ValheimMMO.Currency.Economy.Format(r.copper, true) + " from the cache";
            }
            if (!string.IsNullOrEmpty(r.item) && ObjectDB.instance != null)
            {
                var prefab = ObjectDB.instance.GetItemPrefab(r.item);
                if (prefab != null)
                {
                    // At least one item is dropped even when count is zero or less. Each lands a
                    // metre up and 0.8 m in front of the player.
                    for (int i = 0; i < Mathf.Max(1, r.count); i++)
                    {
                        var dropped = Object.Instantiate(prefab, me.transform.position + Vector3.up + me.transform.forward * 0.8f,
                            Quaternion.identity);
                        ItemDrop.OnCreateNew(dropped);
                    }
                    summary += ", and a " + Localization.instance.Localize(prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name ?? r.item);
                }
                else Plugin.Log.LogWarning("Puzzles: reward item '" + r.item + "' of " + d.id + " not found");
            }
            me.Message(MessageHud.MessageType.Center, summary);
            ValheimMMO.Party.PartyChat.Show(null, summary + ".", "#e8c872");
            ValheimMMO.UI.Toast.Show(summary, ValheimMMO.UI.Theme.GoldBright, 6f);
        }

        public static void Credit(Player me)
        {
            var s = Of(me);
            foreach (var id in s.Done.Keys) ValheimMMO.Progression.Achievements.Reach(me, "puzzle:" + id, 1);
            foreach (var z in PuzzleCatalog.Zones) ValheimMMO.Progression.Achievements.Reach(me, "puzzles_" + z, DoneIn(me, z));
            // Counts only finished climbs still in the catalog, so a removed course drops out of
            // the total.
            ValheimMMO.Progression.Achievements.Reach(me, "puzzles", System.Linq.Enumerable.Count(s.Done.Keys, id => PuzzleCatalog.Get(id) != null));
        }

        private static readonly HashSet<string> Pinned = new HashSet<string>();

        // Shown in the climb panel: what the last climb score said.
        public static string LastMessage = "";

        // What the server has been asked and told, for the diagnostic.
        public static readonly List<string> Events = new List<string>();

        private static void Pin(Placed p)
        {
            // Pinned.Add fails for a course already pinned, so each course gets one map pin per
            // session.
            if (p == null || !p.Ok || Minimap.instance == null || !Pinned.Add(p.Def.id)) return;
            var pin = ValheimMMO.Map.MapFilter.Tag(Minimap.instance.AddPin(p.Start.Stand, Minimap.PinType.Icon3, p.Def.name, false, false),
                ValheimMMO.Map.MapCat.Events);
            var icon = ValheimMMO.Map.MapIcons.PuzzleIcon();
            if (icon != null) pin.m_icon = icon;
        }

        // ---- diagnostics ----

        public static object Describe(Player me)
        {
            var s = Of(me);
            return new
            {
                found = s.Found.ToArray(),
                done = s.Done.Keys.ToArray(),
                claimed = s.Claimed.ToArray(),
                runs = Runs.ToDictionary(kv => kv.Key, kv => (object)new { active = kv.Value.Active, next = kv.Value.Next }),
                message = LastMessage,
                events = Events.Skip(System.Math.Max(0, Events.Count - 25)).ToArray(),
                pinned = Pinned.ToArray()
            };
        }

        // Marks a course found without walking to it.
        public static void TestDiscover(Player me, string id) { Discover(me, id); }
    }
}
