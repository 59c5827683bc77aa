using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Automation;
using ValheimMMO.Core;
using ValheimMMO.Currency;
using ValheimMMO.Loot;
using ValheimMMO.Server;
using ValheimMMO.Social;

namespace ValheimMMO.Professions
{
    /// <summary>The weekly fishing contest: once a week, for a set time, the heaviest fish of one species wins the
    /// prizes. Announcements and results go out over /tell to every online player. Authority: the server owns the
    /// schedule and rolls every weight itself; the catch report is only a trigger, because a client can claim
    /// anything.</summary>
    public static class FishingContest
    {
        /// <summary>Minimum real time between two counted catches from one peer. A game client tugs, waits and reels
        /// one fish at a time, so a smaller gap means a forged one.</summary>
        public const float MinSecondsBetween = 5f;
        /// <summary>How close a caught fish's spot must be to the caller. Only checked while the fish object
        /// still exists.</summary>
        public const float MaxCatchDistance = 60f;
        private const int HistoryKept = 20;
        private const int CountedCap = 5000;
        private const string Key = "ValheimMMO.FishTrophy";
        private const string RpcCatch = "ValheimMMO_FishCatch";
        private const string RpcReq = "ValheimMMO_FishReq";
        private const string RpcWeight = "ValheimMMO_FishWeight";
        private const string RpcState = "ValheimMMO_FishState";
        private const string OpState = "state";

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<string> Day, SpeciesOverride;
        internal static ConfigEntry<int> HourUtc, Minutes;

        public static void Bind(ConfigFile config)
        {
            Enabled = ServerConfig.Bind(config, "Fishing", "ContestEnabled", true, "The weekly fishing contest (the heaviest fish of one species wins)");
            Day = ServerConfig.Bind(config, "Fishing", "ContestDay", "Sunday", "Day of the week the fishing contest starts (UTC)");
            HourUtc = ServerConfig.Bind(config, "Fishing", "ContestHourUtc", 18, "Hour (UTC, 0-23) the fishing contest starts");
            Minutes = ServerConfig.Bind(config, "Fishing", "ContestMinutes", 60, "How long the fishing contest lasts, in minutes");
            SpeciesOverride = ServerConfig.Bind(config, "Fishing", "ContestSpecies", "", "Fish prefab every contest is about (e.g. Fish2 for Pike); empty: fishing.json's rotation, one species a week");
        }

        /// <summary>Server only: contest state, one per world, persisted so a restart keeps the schedule instead of
        /// starting from an empty week.</summary>
        private static Store _store;
        private static string _world;

        /// <summary>True on a server that has loaded a world's contest state.</summary>
        public static bool Active => _store != null;

        /// <summary>
        /// Without a bound config the contest counts as enabled.
        /// </summary>
        private static bool On => Enabled == null || Enabled.Value;


        private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        /// <summary>Runs on every tick (Plugin.Update); does its work only on a server. Registers the routed calls,
        /// loads the world's stored state once, and re-checks the schedule every five seconds. A restart
        /// mid-contest goes on with the stored window.</summary>
        public static void Tick()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null)
            {
                // State is only dropped once no network exists, so a world is reloaded fresh on
                // the next start.
                if (ZNet.instance == null) { _store = null; _world = null; _registeredOn = null; LastCatchFrom.Clear(); Counted.Clear(); }
                return;
            }
            // A new ZRoutedRpc instance comes with each session, so the handlers are registered
            // again on the new one.
            if (_registeredOn != ZRoutedRpc.instance)
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<ZPackage>(RpcCatch, RPC_Catch);
                _registeredOn.Register<string>(RpcReq, RPC_Request);
            }
            string world = ZNet.instance.GetWorldName();
            if (string.IsNullOrEmpty(world)) return;
            // A different world loads its own store, and the previous one's state stays in its own
            // file.
            if (_world != world)
            {
                _world = world;
                _store = JsonStore.Load<Store>(JsonStore.PathFor("fishing", world), nameof(Fishing));
            }
            // Time.time paces the schedule check to every five seconds. Catch pacing uses realtime
            // instead.
            if (Time.time < _nextTick) return;
            _nextTick = Time.time + 5f;
            Advance(Now);
        }
        private static float _nextTick;
        private static ZRoutedRpc _registeredOn;

        private static void Save() { if (_store != null && _world != null) JsonStore.Save(JsonStore.PathFor("fishing", _world), _store); }

        /// <summary>
        /// Parsed case-insensitively. An unknown value falls back to Sunday.
        /// </summary>
        private static DayOfWeek ContestDay =>
            Enum.TryParse(Day?.Value, true, out DayOfWeek d) ? d : DayOfWeek.Sunday;

        /// <summary>The most recent scheduled start at or before now: ContestDay/ContestHourUtc are UTC, so the same
        /// evening is the same evening on every server.</summary>
        public static long LastScheduledStart(long now)
        {
            DateTime t = DateTimeOffset.FromUnixTimeSeconds(now).UtcDateTime;
            // Out-of-range hours are clamped into 0..23 instead of rolling into another day.
            int hour = Mathf.Clamp(HourUtc?.Value ?? 18, 0, 23);
            // Steps back to the most recent ContestDay at midnight. For example, on a Wednesday
            // with a Sunday contest, (3 - 0 + 7) % 7 = 3 days back. The hour is then added.
            DateTime start = t.Date.AddDays(-(((int)t.DayOfWeek - (int)ContestDay + 7) % 7)).AddHours(hour);
            // On the contest day itself but before the hour, the computed start is still ahead, so
            // the start a week earlier is the last one.
            if (start > t) start = start.AddDays(-7);
            return new DateTimeOffset(DateTime.SpecifyKind(start, DateTimeKind.Utc)).ToUnixTimeSeconds();
        }
        public static long NextScheduledStart(long now) => LastScheduledStart(now) + 604800L;

        /// <summary>
        /// Never less than one minute, so a zero or negative setting still yields a window.
        /// </summary>
        private static long Length => Math.Max(1, Minutes?.Value ?? 60) * 60L;
        /// <summary>Exposed for tests: whether the schedule is on (it is without a live config file).</summary>
        public static bool ScheduleOn => On;
        /// <summary>Exposed for tests: the window length the schedule uses, server config.</summary>
        public static long LengthSeconds => Length;

        /// <summary>Which species a given week's contest is about. The override pins one species; otherwise the
        /// rotation's fishable species decide, by week number, so a restart cannot change the species
        /// mid-run.</summary>
        public static string SpeciesFor(long start)
        {
            if (SpeciesOverride != null && !string.IsNullOrWhiteSpace(SpeciesOverride.Value)) return SpeciesOverride.Value.Trim();
            var schedulable = Fishing.Contest.rotation.Where(s => Fishing.SpeciesOf(s) != null).ToList();
            // With no fishable species in the rotation, the first known species is used, then
            // Fish1.
            if (schedulable.Count == 0) return Fishing.Species.FirstOrDefault()?.prefab ?? "Fish1";
            // start / 604800 is a week count since the Unix epoch. Every start within the same
            // week picks the same species, and the species rotate one per week.
            return schedulable[(int)((start / 604800L) % schedulable.Count)];
        }

        /// <summary>The window covering now: the forced one if set, else at most one the schedule lists.</summary>
        private static Run CurrentWindow(long now)
        {
            // A forced window takes precedence over the schedule while it lasts. Once it has ended
            // it is dropped here.
            if (_store.Forced != null)
            {
                if (now < _store.Forced.End) return _store.Forced;
                _store.Forced = null;
            }
            if (!On) return null;
            long start = LastScheduledStart(now);
            // Past the window's length the last scheduled start is over, and nothing is open until
            // the next one.
            if (now >= start + Length) return null;
            return new Run { Id = start, Start = start, End = start + Length, Species = SpeciesFor(start) };
        }

        /// <summary>Drive the state machine. Idempotent, called from Tick every five seconds and right after a force
        /// so /console answers without waiting for the ticker.</summary>
        public static void Advance(long now)
        {
            if (_store == null) return;
            // Settling comes before looking for a new window, so a run that ends and the next one
            // that starts can both happen in one call.
            if (_store.Active != null && now >= _store.Active.End) Settle(now);
            if (_store.Active == null)
            {
                Run window = CurrentWindow(now);
                // The window's Id is its scheduled start. Comparing it to LastSettled stops a
                // window that was settled or cleared early from reopening while the schedule still
                // covers now.
                if (window != null && window.Id != _store.LastSettled) Begin(window);
            }
            if (_store.Active == null && On)
            {
                long start = NextScheduledStart(now);
                // 10 minutes' warning, once
                if (start - now <= 600 && _store.Warned != start)
                {
                    _store.Warned = start;
                    Save();
                    // Rounds up: 61 seconds left reads as 2 minutes.
                    Announce($"The weekly fishing contest starts in {(start - now + 59) / 60} minutes: the heaviest {Fishing.SpeciesName(SpeciesFor(start))} wins.");
                }
            }
        }

        private static void Begin(Run run)
        {
            _store.Active = new Run { Id = run.Id, Start = run.Start, End = run.End, Species = run.Species, Forced = run.Forced };
            Save();
            // Rounds up the same way, with a floor of 1 minute.
            long minutes = Math.Max(1, (run.End - run.Start + 59) / 60);
            Announce($"The weekly fishing contest has begun! The heaviest {Fishing.SpeciesName(run.Species)} caught in the next {minutes} minutes wins "
                + PrizeText() + ". Anyone who knows Fishing can enter (the profession trainer teaches it).");
            Plugin.Log.LogInfo($"Fishing: contest {run.Id} began ({run.Species}, {minutes} min{(run.Forced ? ", forced" : "")})");
        }

        private static string PrizeText()
        {
            var prizes = Fishing.Contest.prizes ?? new long[0];
            return prizes.Length == 0 ? "a trophy" : Economy.Format(prizes[0]) + " and a trophy";
        }

        private static string Ordinal(int n) => n == 1 ? "1st" : n == 2 ? "2nd" : n == 3 ? "3rd" : n + "th";

        /// <summary>Heaviest first; an equal weight goes to whoever got there first.</summary>
        public static List<Entry> Ranked(Run r) =>
            r == null ? new List<Entry>() : r.Entries.OrderByDescending(e => e.Weight).ThenBy(e => e.At).ToList();

        /// <summary>Finish the open window: rank, pay the prizes, announce. A contest with no entries pays nobody and
        /// says so. Returns the settled result (tests read it), null if nothing was open.</summary>
        private static Result Settle(long now)
        {
            Run run = _store.Active;
            if (run == null) return null;
            // Active is cleared and, for a scheduled run, LastSettled recorded before any payout.
            // Advance therefore can't settle or reopen this run a second time.
            _store.Active = null;
            if (!run.Forced) _store.LastSettled = run.Id;
            // Without this, CurrentWindow would still return the forced run until its End and it
            // would begin again.
            if (run.Forced) _store.Forced = null;
            var result = new Result { Id = run.Id, Start = run.Start, Species = run.Species };
            List<Entry> podium = Ranked(run).Take(3).ToList();
            var prizes = Fishing.Contest.prizes ?? new long[0];
            string[] trophies = Fishing.Contest.trophies != null && Fishing.Contest.trophies.Length > 0
                ? Fishing.Contest.trophies : Fishing.Trophies;
            var board = new List<string>();
            for (int i = 0; i < podium.Count; i++)
            {
                Entry e = podium[i];
                // Places past the prize list get 0, and a negative configured prize is treated as
                // 0.
                long prize = i < prizes.Length ? Math.Max(0, prizes[i]) : 0;
                result.Winners.Add(e);
                result.Prizes.Add(prize);
                // A trophy is null for places beyond the trophy list, and then only gold is
                // mailed.
                Pay(e, i + 1, prize, i < trophies.Length ? trophies[i] : null, run);
                board.Add($"{Ordinal(i + 1)} {e.Name} ({e.Weight:0.00} kg{(prize > 0 ? ", " + Economy.Format(prize) : "")})");
            }
            _store.History.Insert(0, result);
            // History is newest first, and only the newest twenty results are kept.
            if (_store.History.Count > HistoryKept) _store.History.RemoveRange(HistoryKept, _store.History.Count - HistoryKept);
            Save();
            string species = Fishing.SpeciesName(run.Species);
            Announce(podium.Count == 0
                ? $"The fishing contest is over: nobody landed a {species} this time."
                : $"The fishing contest is over! Heaviest {species}: " + string.Join(", ", board) + ".");
            Plugin.Log.LogInfo($"Fishing: contest {run.Id} settled, {run.Entries.Count} entries, winners {string.Join(", ", podium.Select(e => e.Name).ToArray())}");
            return result;
        }

        /// <summary>Mail a winner their prize: the gold and the trophy as an item that carries the species, the
        /// weight, the contest and the place. A winner with no such character gets nothing.</summary>
        private static void Pay(Entry e, int place, long prize, string trophy, Run r)
        {
            // Existence is only checked when the character server runs. Otherwise the prize goes
            // out by the entry's name as stored.
            if (CharacterServer.Active && CharacterServer.ByName(e.Name) == null)
            {
                Note($"{e.Name}: place {place} not paid, no such character");
                return;
            }
            var items = new List<string>();
            ItemDrop.ItemData t = trophy != null ? ItemCodec.NewItem(trophy, 1, 1) : null;
            if (t != null)
            {
                // Layout is species|weight|contest start|place. The weight uses the invariant
                // culture, so the decimal mark does not depend on the server's locale.
                t.m_customData[Key] = $"{r.Species}|{e.Weight.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}|{r.Start}|{place}";
                items.Add(StoredItem.Pack(t));
            }
            // The trophy was built above but is dropped here along with the gold. Nothing is
            // mailed.
            if (!MailServer.Active) { Plugin.Log.LogWarning($"Fishing: no mail server, {e.Name}'s prize for place {place} is not paid"); return; }
            MailServer.Give(e.Name, prize, items, $"Fishing contest: {Ordinal(place)} place ({e.Weight:0.00} kg {Fishing.SpeciesName(r.Species)})");
        }

        /// <summary>/console fishingcontest: every refused catch, every counted one and every unpaid prize, so an
        /// operator and a test can see new rows arrive.</summary>
        public static readonly List<string> Log = new List<string>();
        private const int LogKept = 100;


        /// <summary>The warning, the start and the result, as told to every online player and the server log.</summary>
        public static readonly List<string> Announced = new List<string>();

        private static readonly Dictionary<long, float> LastCatchFrom = new Dictionary<long, float>();
        private static readonly HashSet<ZDOID> Counted = new HashSet<ZDOID>();

        private static void Announce(string text)
        {
            Announced.Add(text);
            // Only the last fifty announcements are kept.
            if (Announced.Count > 50) Announced.RemoveAt(0);
            Plugin.Log.LogInfo("Fishing: " + text);
            foreach (string name in ServerPlayers.OnlineNames()) ChatServer.Tell(name, text);
        }

        /// <summary>Adds a line to Log, bounded so a long run cannot grow the heap.</summary>
        private static void Note(string line)
        {
            Log.Add(line);
            if (Log.Count > LogKept) Log.RemoveAt(0);
        }

        /// <summary>How heavy this particular fish came out: light catches are common and the top of the species'
        /// range is rare; each quality level above the first adds a quarter.</summary>
        public static float RollWeight(Fishing.SpeciesDef s, int quality)
        {
            float lo = s.weight != null && s.weight.Length > 0 ? s.weight[0] : 0.5f;
            float hi = s.weight != null && s.weight.Length > 1 ? s.weight[1] : lo * 4f;
            float u = UnityEngine.Random.value;
            // u * u skews toward the light end. For example, u = 0.5 gives a quarter of the range.
            // With lo = 1, hi = 5 and quality 3 that is 2 kg * 1.5 = 3.00 kg. Quality is clamped
            // to 1..5, so the factor never exceeds 2.
            float w = Mathf.Lerp(lo, hi, u * u) * (1f + 0.25f * (Mathf.Clamp(quality, 1, 5) - 1));
            // Rounded to hundredths, with at least 0.01 kg so a fish never weighs zero.
            return Mathf.Max(0.01f, Mathf.Round(w * 100f) / 100f);
        }

        /// <summary>The catch decision without the pacing gate; a lunker comes out 1.5 to 2.1 times as heavy.</summary>
        public static string CatchChecked(long sender, string name, string prefab, int quality, ZDOID fish, bool lunker, out float weight)
        {
            if (_store == null) { weight = -1f; return null; }
            // The lunker factor runs from 1.5 to 2.1. Session catches have already been paced, so
            // pacing is skipped.
            float scale = lunker ? UnityEngine.Random.Range(1.5f, 2.1f) : 1f;
            return Catch(sender, name, prefab, quality, fish, out weight, scale, false);
        }

        private static string NameOf(long sender) => CharacterServer.CharacterOf(sender) ?? ServerPlayers.NameOf(sender);

        /// <summary>Where the caller is, in the server's own view: the local player, or a remote peer's reference
        /// position. Zero when unknown, which skips the distance check.</summary>
        private static UnityEngine.Vector3 PositionOf(long sender)
        {
            // The host's own catches come from the local player, who has no peer entry.
            if (sender == ZNet.GetUID()) return Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
            var peer = ZNet.instance.GetPeer(sender);
            return peer != null ? peer.m_refPos : Vector3.zero;
        }

        /// <summary>Was this fish object already counted? Each pull may count only once.</summary>
        public static bool WasCounted(ZDOID fish) => !fish.IsNone() && Counted.Contains(fish);

        /// <summary>The routed report of a catch, server side. Only a trigger: the weight it answers with is always
        /// rolled here and the fish object is checked where it can be.</summary>
        private static void RPC_Catch(long sender, ZPackage pkg)
        {
            if (_store == null) return;
            string prefab = pkg.ReadString();
            int quality = pkg.ReadInt();
            ZDOID fish = pkg.ReadZDOID();
            // with the fishing game running, catches come through its session; only a test report without a fish object passes
            if (FishingGameServer.On && (!fish.IsNone() || !TestBridge.Enabled))
            {
                Note(NameOf(sender) + ": refused a bare catch report, catches come through a session");
                return;
            }
            string name = NameOf(sender);
            // A sender without a character or player name can't be entered or answered sensibly.
            if (string.IsNullOrEmpty(name)) return;                       // nobody this end of the pipe has a name (not joined yet): the call is unattributable
            string reason = Catch(sender, name, prefab, quality, fish, out float weight, 1f, true);
            var answer = new ZPackage();
            answer.Write(prefab);
            // -1 means the report was refused before a weight was rolled.
            answer.Write(weight);                                         // -1 = not a fish: the client says so instead of a made-up number
            answer.Write(reason ?? "");                                   // "" = nothing to say
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcWeight, answer);
        }

        /// <summary>The whole authoritative decision, public for tests. Paces reports per peer, checks the species,
        /// refuses a fish object counted before, of another kind or too far from the caller, rolls the weight here and
        /// enters it in an open contest about that species. Returns the line for the catcher, null when there is
        /// nothing to say.</summary>
        public static string Catch(long sender, string name, string prefab, int quality, ZDOID fish, out float weight, float weightScale = 1f, bool paced = true)
        {
            weight = -1f;
            // Real time since startup, unaffected by the game's time scale.
            float now = Time.realtimeSinceStartup;
            float last;
            // Tests and session catches pass paced = false and skip the per-peer gap.
            if (paced && LastCatchFrom.TryGetValue(sender, out last) && now - last < MinSecondsBetween)
            {
                Note($"{name}: refused {prefab}, too soon after the last catch");
                return "That was too quick to be a catch.";
            }
            // The clock restarts for every report that gets past the pacing gate, even one refused
            // later as not a fish.
            LastCatchFrom[sender] = now;
            var def = Fishing.SpeciesOf(prefab);
            if (def == null)
            {
                Note($"{name}: refused {prefab}, not a fish");
                return null;
            }
            // a catch without a fish object counts only under the automation test flag
            bool accounted;
            if (fish.IsNone()) accounted = TestBridge.Enabled;
            else
            {
                // The set is emptied wholesale once past the cap to bound memory. Fish counted
                // before the clear are no longer remembered.
                if (Counted.Count > CountedCap) Counted.Clear();
                // The fish is marked as counted before the prefab and distance checks. A fish
                // refused for either reason is unmarked again.
                if (!Counted.Add(fish))
                {
                    Note($"{name}: refused {prefab}, that fish was already counted");
                    return null;                                          // each pull is one catch
                }
                ZDO zdo = ZDOMan.instance.GetZDO(fish);
                // The weight is still rolled and returned, but accounted stays false, so it is not
                // entered in the contest.
                if (zdo == null) accounted = false;                       // despawned already: nothing left to check
                else
                {
                    // Prefabs are compared by stable hash, the same hash the ZDO stores.
                    if (zdo.GetPrefab() != prefab.GetStableHashCode())
                    {
                        Note($"{name}: refused {prefab}, the object is something else");
                        Counted.Remove(fish);
                        return null;
                    }
                    Vector3 at = PositionOf(sender);
                    // A zero position means unknown and skips the check. So does a caller
                    // genuinely standing at the origin.
                    if (at != Vector3.zero && Utils.DistanceXZ(at, zdo.GetPosition()) > MaxCatchDistance)
                    {
                        Note($"{name}: refused {prefab}, {Utils.DistanceXZ(at, zdo.GetPosition()):0} m away");
                        Counted.Remove(fish);
                        return null;
                    }
                    // The report's quality is only the fallback when the object has no stored
                    // quality.
                    quality = zdo.GetInt(ZDOVars.s_quality, quality);     // what the server saw, not what the report claims
                    accounted = true;
                }
            }
            // Rounded again because the lunker scale breaks the two-decimal weight RollWeight
            // returned.
            weight = Mathf.Max(0.01f, Mathf.Round(RollWeight(def, quality) * weightScale * 100f) / 100f);
            Note($"{name}: {prefab} q{quality} {weight:0.00} kg{(accounted ? "" : " (unseen)")}");
            // an accepted catch only counts for the contest when the server could see it
            Run open = _store?.Active;
            // Catches of other species, or made while no contest is open, are logged but never
            // entered.
            if (open == null || open.Species != prefab) return null;
            if (!accounted) return "Not entered in the fishing contest: the server could not see that fish.";
            Entry mine = open.Entries.FirstOrDefault(e => ServerPlayers.Same(e.Name, name));
            // One entry per player. A lighter catch leaves the entry alone.
            if (mine == null) open.Entries.Add(mine = new Entry { Name = name, Weight = weight, At = Now });
            else if (weight > mine.Weight) { mine.Weight = weight; mine.At = Now; }
            Save();
            // FindIndex is 0-based, so adding 1 gives the place.
            int place = Ranked(open).FindIndex(e => ServerPlayers.Same(e.Name, name)) + 1;
            // True when this catch set or equalled the player's best, false when an earlier catch
            // stays ahead.
            return weight >= mine.Weight
                ? $"Fishing contest: {weight:0.00} kg, you are {Ordinal(place)}."
                : $"Fishing contest: your best is still {mine.Weight:0.00} kg ({Ordinal(place)}).";
        }

        private static void RPC_Request(long sender, string op)
        {
            if (_store == null || op != OpState) return;
            string name = NameOf(sender);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcState, JsonConvert.SerializeObject(ViewFor(name)));
        }

        public class Entry
        {
            public string Name;
            public float Weight;
            public long At;
        }

        public class Run
        {
            public long Id, Start, End;
            public string Species;
            public bool Forced;
            public List<Entry> Entries = new List<Entry>();
        }

        public class Result
        {
            public long Id, Start;
            public string Species;
            public List<Entry> Winners = new List<Entry>();
            public List<long> Prizes = new List<long>();
        }

        public class Store
        {
            public Run Active, Forced;
            public long LastSettled, Warned;
            public List<Result> History = new List<Result>();
        }

        public class View
        {
            public bool Enabled, Active;
            public long Now, Start, End, NextStart;
            public string Species, SpeciesName, NextSpecies, NextSpeciesName;
            public float MyBest;
            public int MyRank;
            public Result Last;   // most recent settled contest, or null if none has finished yet
            public List<Entry> Top = new List<Entry>();
            public long[] Prizes = new long[0];    // for place 1..n
        }

        public static View ViewFor(string name)
        {
            long now = Now;
            var v = new View { Enabled = On, Now = now, Prizes = Fishing.Contest.prizes ?? new long[0] };
            Run r = _store?.Active;
            if (r != null)
            {
                var ranked = Ranked(r);
                v.Active = true;
                v.Start = r.Start;
                v.End = r.End;
                v.Species = r.Species;
                v.SpeciesName = Fishing.SpeciesName(r.Species);
                v.Top = Ranked(r).Take(3).ToList();
                // A null name or a player with no entry leaves MyRank at 0 and MyBest at 0.
                int rank = name == null ? -1 : ranked.FindIndex(e => ServerPlayers.Same(e.Name, name));
                if (rank >= 0) { v.MyRank = rank + 1; v.MyBest = ranked[rank].Weight; }
            }
            v.NextStart = NextScheduledStart(now);
            v.NextSpecies = SpeciesFor(v.NextStart);
            v.NextSpeciesName = Fishing.SpeciesName(v.NextSpecies);
            v.Last = _store?.History.FirstOrDefault();
            return v;
        }


        /// <summary>/console fishingcontest force [minutes] [species]: open a contest right now. Refused while one
        /// is running; replaces any forced window not yet begun.</summary>
        public static string Force(int minutes, string species)
        {
            if (_store == null) return "no world running";
            if (_store.Active != null) return "a contest is running";
            if (!string.IsNullOrEmpty(species) && Fishing.SpeciesOf(species) == null) return $"no species '{species}'";
            long now = Now;
            // A forced run's Id is the moment it was forced, so it stays distinct from LastSettled
            // of the scheduled runs.
            _store.Forced = new Run { Id = now, Start = now, End = now + Math.Max(1, minutes) * 60L,
                Species = string.IsNullOrEmpty(species) ? SpeciesFor(now) : species, Forced = true };
            // Advance begins the forced window right away if nothing is active.
            Advance(now);
            return null;
        }

        /// <summary>Test cover: put a fish's weight in the open window directly, the way a real catch would have.</summary>
        public static string AddEntry(string name, float weight)
        {
            Run r = _store?.Active;
            if (r == null) return "no contest running";
            r.Entries.RemoveAll(e => ServerPlayers.Same(e.Name, name));
            r.Entries.Add(new Entry { Name = name, Weight = weight, At = Now });
            Save();
            return null;
        }

        /// <summary>Test cover: settle the open window now and pay/announce exactly as the clock would, so one in-game
        /// run can cover a whole week instead of waiting for one.</summary>
        public static Result SettleNow()
        {
            if (_store?.Active == null) return null;
            // The stored End is moved to now so the settled run reflects when it actually
            // finished.
            _store.Active.End = Now;
            return Settle(Now);
        }

        /// <summary>Test cover / operator: drop whatever is open. The window is remembered as settled, so it is not
        /// reopened; the next contest comes on the normal schedule.</summary>
        public static void Clear()
        {
            if (_store == null) return;
            // Recording the Id as settled keeps Advance from reopening the same scheduled window
            // on its next tick.
            if (_store.Active != null && !_store.Active.Forced) _store.LastSettled = _store.Active.Id;
            _store.Active = null;
            _store.Forced = null;
            Save();
        }

        /// <summary>Every observable ingredient of the contest for /console and tests: the view, the board, the
        /// recent results, the config, the recent announcements and log lines, and the caller's credited gold.
        /// Zero/empty on a peer that is not running a world.</summary>
        public static object State(string name)
        {
            bool saved = _store != null;
            var v = ViewFor(name);
            var board = _store?.Active != null ? Ranked(_store.Active) : new List<Entry>();
            return new
            {
                Server = saved,
                View = v,
                Board = board,
                Forced = _store?.Forced != null,
                LastSettled = _store?.LastSettled ?? 0,
                LastResults = _store?.History.Take(3).ToArray() ?? new Result[0],
                Config = new { Enabled = On, Day = ContestDay.ToString(), HourUtc = HourUtc?.Value ?? 18,
                    Minutes = Minutes?.Value ?? 60, Species = SpeciesOverride?.Value ?? "" },
                Announced = Announced.Skip(Math.Max(0, Announced.Count - 10)).ToArray(),
                Log = Log.Skip(Math.Max(0, Log.Count - HistoryKept)).ToArray(),
                PrizeCredit = name != null ? CharacterServer.CreditedGold(name) : 0L,
            };
        }
    }
}
