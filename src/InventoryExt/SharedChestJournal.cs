using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Server;
using ValheimMMO.Social;

namespace ValheimMMO.InventoryExt
{
    // A shared chest only comes to disk from the game's save timer. A game that is stopped -- from
    // the admin page, by the watchdog, by a crash -- loses what happened since the last one, and it
    // loses it one way only: a take or a put read as out, and the record never their way back.
    // This is the move for the chest: the operation is written beside the file before it is done,
    // and the next start puts it right.
    [HarmonyPatch]
    public static class SharedChestJournal
    {
        private static List<ChestEvent> _events;
        private static bool _replayed;
        private static long _preparedGen;
        private static long _writtenGen;
        private static volatile bool _saveDone;
        // The generation whose save thread finished last, and the one each save thread belongs to.
        private static long _doneGen;
        [ThreadStatic] private static long _threadGen;
        private static readonly object Gate = new object();
        public static int Replayed, ReplayMissing, ReplayMailed;
        // The tag of this run in every take id, so a take from the last run is kept apart from one
        // this run has numbered the same way.
        private static readonly string RunTag = Guid.NewGuid().ToString("N").Substring(0, 8);
        // The latest notes of this run, shown on the admin page.
        public static readonly List<string> Log = new List<string>();

        private static string FilePath =>
            Path.Combine(Path.Combine(Paths.ConfigPath, "ValheimMMO"), "shared_chests_journal.jsonl");

        private static bool OnServer => ZNet.instance != null && ZNet.instance.IsDedicated() && ZDOMan.instance != null;

        private static void Note(string line)
        {
            Log.Add($"{DateTime.UtcNow:HH:mm:ss} {line}");
            // Only the latest 40 notes are kept.
            if (Log.Count > 40) Log.RemoveAt(0);
            Plugin.Log.LogInfo("Shared chest journal: " + line);
        }

        public static string LineId(long delivery, int index) => RunTag + ":" + delivery + "." + index;

        // Which chest an event is on: the prefab name and the position, to three decimals.
        public static string ChestKey(ZDO zdo)
        {
            if (zdo == null) return "";
            var pos = zdo.GetPosition();
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
            return $"{(prefab != null ? prefab.name : zdo.GetPrefab().ToString())}|{pos.x:F3}|{pos.y:F3}|{pos.z:F3}";
        }

        // The journal, read back in full only at the first replay. After it the file is appended to,
        // and a compaction shortens it -- nothing here needs to read it all in again.
        private static List<ChestEvent> Events
        {
            get
            {
                if (_events != null) return _events;
                _events = new List<ChestEvent>();
                try
                {
                    // The .bak copy is read only when the main file is absent.
                    string readFrom = File.Exists(FilePath) ? FilePath
                                       : File.Exists(FilePath + ".bak") ? FilePath + ".bak" : null;
                    if (readFrom != null && readFrom != FilePath)
                        Plugin.Log.LogWarning("Shared chest journal: " + FilePath
                            + " is missing; reading the .bak copy");
                    if (readFrom != null)
                        foreach (var line in File.ReadAllLines(readFrom))
                        {
                            if (line.Trim().Length == 0) continue;
                            try
                            {
                                var e = JsonConvert.DeserializeObject<ChestEvent>(line);
                                // Lines with no kind are dropped along with unreadable ones.
                                if (e != null && e.K != null) _events.Add(e);
                            }
                            catch (Exception) { Plugin.Log.LogWarning("Shared chest journal: an unreadable line was skipped"); }
                        }
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError("Shared chest journal: could not read " + FilePath + ": " + ex.Message);
                }
                return _events;
            }
        }

        private static void Append(ChestEvent e)
        {
            lock (Gate)
            {
                // The in-memory book gets the event even when the disk write fails.
                Events.Add(e);
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                    // Append rather than AtomicFile.WriteAllLines the whole file: a rewrite per record
                    // would write the whole journal once for every record.
                    using (var stream = new FileStream(FilePath, FileMode.Append, FileAccess.Write, FileShare.Read))
                    using (var sw = new StreamWriter(stream))
                    {
                        sw.WriteLine(JsonConvert.SerializeObject(e));
                        // The writer's buffer goes into the stream first, so the flush to disk
                        // below carries the whole line.
                        sw.Flush();
                        // A record that survives only until the next save timer is the event this
                        // journal exists to cover, so it goes all the way to the disk.
                        stream.Flush(true);
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError("Shared chest journal: could not write: " + ex.Message);
                }
            }
        }

        private static void Rewrite(List<ChestEvent> events)
        {
            lock (Gate)
            {
                // The in-memory book is replaced even if the write fails.
                _events = events;
                try { AtomicFile.WriteAllLines(FilePath, events.Select(e => JsonConvert.SerializeObject(e)).ToArray()); }
                catch (Exception ex) { Plugin.Log.LogError("Shared chest journal: could not compact: " + ex.Message); }
            }
        }

        // Recording only once this run's gate is open and this is the server: replay of the last
        // run's world must never add a record of its own.
        private static bool Recording => _replayed && OnServer;

        // ---- the three ways a shared chest changes, as SharedChestServer reports them ----

        public static void Took(string id, ZDO chest, byte[] item, string key, int n, string name)
        {
            if (!Recording) return;
            Append(new ChestEvent
            {
                K = "T", Id = id, Chest = ChestKey(chest),
                Item = Convert.ToBase64String(item ?? new byte[0]), Key = key, N = n, Name = name ?? "",
            });
        }

        public static void Returned(string id, int n)
        {
            // Returns of zero or less are not recorded.
            if (!Recording || n <= 0) return;
            Append(new ChestEvent { K = "R", Id = id, N = n });
        }

        public static void Final(string id)
        {
            if (!Recording) return;
            Append(new ChestEvent { K = "F", Id = id });
        }

        public static void Put(ZDO chest, byte[] item, string key, int n, string name)
        {
            if (!Recording || n <= 0) return;
            Append(new ChestEvent
            {
                K = "P", Chest = ChestKey(chest),
                Item = Convert.ToBase64String(item ?? new byte[0]), Key = key, N = n, Name = name ?? "",
            });
        }

        // ---- the save markers: a world save names the journal up to it as covered ----

        [HarmonyPatch(typeof(ZDOMan), "PrepareSave")]
        [HarmonyPostfix]
        private static void ZDOMan_PrepareSave()
        {
            if (!Recording) return;
            // Ticks give each save its own generation, which the confirm marker must match.
            _preparedGen = DateTime.UtcNow.Ticks;
            // Cleared so that a finish from an earlier save is not taken for this one.
            _saveDone = false;
            // Before the file is written, so a record that says what a chest holds is not left to a
            // hard stop between the two. The first save of a run names a journal holding neither a
            // take nor a put, which resolves to nothing.
            Append(new ChestEvent { K = "S", Gen = _preparedGen });
        }

        // Whether the save that the timer asked for has finished: the game hands the next one over
        // while the last is still writing.
        [HarmonyPatch(typeof(ZNet), "SaveWorldThread")]
        [HarmonyPrefix]
        private static void ZNet_SaveWorldThreadStart() { _threadGen = Interlocked.Read(ref _preparedGen); }

        [HarmonyPatch(typeof(ZNet), "SaveWorldThread")]
        [HarmonyPostfix]
        private static void ZNet_SaveWorldThread() { Interlocked.Exchange(ref _doneGen, _threadGen); _saveDone = true; }

        // Every world save also runs a tick, so a finished save is confirmed in the journal without
        // waiting for the next outside call.
        [HarmonyPatch(typeof(ZNet), "SaveWorld")]
        [HarmonyPostfix]
        private static void ZNet_SaveWorld() { Tick(); }

        // ---- replay and compaction ----

        public static void Tick()
        {
            if (!OnServer)
            {
                // Once the world is gone, everything is reset, so the next world load reads the
                // file again and replays.
                if (ZNet.instance == null) { _replayed = false; _events = null; _preparedGen = _writtenGen = 0; }
                return;
            }

            if (!_replayed)
            {
                // Not before the world is loaded and the chests are here: a put can only be put back
                // on a chest this run knows by its key.
                if (CharacterServer.Active) Replay();
                return;
            }

            // A confirm is written only for a save that was prepared and has finished, and only
            // once per generation.
            if (!_saveDone || _preparedGen == 0 || _preparedGen == _writtenGen
                || Interlocked.Read(ref _doneGen) != _preparedGen) return;
            _saveDone = false;
            _writtenGen = _preparedGen;
            // The confirm goes in before compaction, so Compact sees the new base.
            Append(new ChestEvent { K = "C", Gen = _writtenGen });

            // Bounded by the takes still open, not by how long the server has run.
            int was = Events.Count;
            var shorter = ChestJournalBook.Compact(Events);
            // A rewrite writes the whole file, so it is done only when the book actually got
            // shorter.
            if (shorter.Count < was) Rewrite(shorter);
        }

        // The whole book: the last world save plus what happened since, netted into one number per
        // chest and item. Puts first, then the takes, so a put made and then taken back during the
        // outage is a take plus a return in the record, which nets to nothing.
        private static void Replay()
        {
            // This is set before any work, so replay runs at most once per world load even if it
            // throws. Apply writes the ZDOs directly, so nothing it does is recorded.
            _replayed = true;
            var ev = Events;
            // A book that is gone tells the next save what to name.
            if (ev.Count == 0 || ev.All(e => e.K == "S" || e.K == "C"))
            {
                long seed = DateTime.UtcNow.Ticks;
                // Save and confirm share one generation, so BaseIndex finds a base at index 0 and
                // Resolve finds nothing to correct.
                Rewrite(new List<ChestEvent> { new ChestEvent { K = "S", Gen = seed }, new ChestEvent { K = "C", Gen = seed } });
                return;
            }
            var corrections = ChestJournalBook.Resolve(ev);
            if (corrections.Count > 0)
            {
                Note($"the last world save misses {corrections.Count} chest changes (the server stopped before writing them): putting them right");
                var chests = ChestsByKey(corrections.Select(f => f.Chest));
                foreach (var c in corrections)
                {
                    chests.TryGetValue(c.Chest, out var zdo);
                    Apply(c, zdo);
                }
            }

            // Now the world save it was waiting on has what the outage would have lost, so the take
            // events leave the book with their puts: only what is still open comes across.
            foreach (string id in ChestJournalBook.LineIds(ev).ToList()) Append(new ChestEvent { K = "X", Id = id });
            Note($"replay done: {Replayed} items back in place, {ReplayMailed} by mail, {ReplayMissing} not found");
        }

        // The chests this world has, by the keys that are about to be looked up -- one pass over the
        // ZDOs for a world of any size, rather than one full scan per put.
        private static Dictionary<string, ZDO> ChestsByKey(IEnumerable<string> keys)
        {
            var want = new HashSet<string>(keys);
            var found = new Dictionary<string, ZDO>();
            var live = Traverse.Create(ZDOMan.instance).Field("m_objectsByID").GetValue<Dictionary<ZDOID, ZDO>>();
            // This is a cheap filter on the stable hash of the key's prefab part, so a full key is
            // formatted only for candidate chests.
            var prefabs = new HashSet<int>(want.Select(k => k.Split('|')[0].GetStableHashCode()));
            foreach (var zdo in live.Values)
            {
                if (!prefabs.Contains(zdo.GetPrefab())) continue;
                string key = ChestKey(zdo);
                // Two chests with the same prefab and position to three decimals share a key; the
                // first one found wins.
                if (!want.Contains(key) || found.ContainsKey(key)) continue;
                found[key] = zdo;
            }
            return found;
        }

        // One chest, one way: +N puts the items back into the first free slots (and mails what does
        // not fit), -N takes the net removal out of whatever of that item the chest holds now.
        private static void Apply(ChestCorrection c, ZDO zdo)
        {
            var template = SharedChest.Unpack(SafeBytes(c.Item));
            if (zdo == null)
            {
                ReplayMissing++;
                // With no chest, a positive change is mailed and a negative one is only counted as
                // missing.
                if (c.Delta > 0 && template != null) Mail(c, template, c.Delta, "The chest it was in is gone.");
                Note($"{c.Key.Split('|')[0]} {c.Delta:+#;-#} for {c.Chest}: the chest is gone");
                return;
            }
            var prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            var container = prefab != null ? prefab.GetComponentInChildren<Container>(true) : null;
            if (container == null) { ReplayMissing++; return; }

            // The inventory is rebuilt from the ZDO's stored bytes at the container's size and
            // written back into the ZDO.
            var inv = new Inventory(container.m_name, null, container.m_width, container.m_height);
            byte[] data = zdo.GetByteArray(ZDOVars.s_items, null);
            if (data != null) inv.Load(new ZPackage(data));

            int done = 0;
            if (c.Delta < 0)
            {
                int left = -c.Delta;
                foreach (var item in inv.GetAllItems().Where(i => SharedChest.Key(i) == c.Key)
                                                      .OrderBy(i => i.m_stack).ToList())
                {
                    if (left <= 0) break;
                    int take = Mathf.Min(left, item.m_stack);
                    item.m_stack -= take;
                    left -= take;
                    done += take;
                    if (item.m_stack <= 0) inv.GetAllItems().Remove(item);
                }
                // More is gone than the chest holds any more: the goods already left with the
                // client, so this stays a note rather than moving goods again.
                if (left > 0)
                    Note($"{c.Key.Split('|')[0]}: {left} more were taken than {c.Chest} holds now");
            }
            else if (template != null)
            {
                int left = c.Delta;
                int max = Mathf.Max(1, template.m_shared.m_maxStackSize);
                // Matching stacks are topped up first; then free cells are filled row by row.
                // Adding 120 with a max of 50 and one stack of 40 gives +10, then 50, 50 and 10 in
                // new cells; whatever finds no cell is mailed.
                foreach (var item in inv.GetAllItems().Where(i => SharedChest.Stacks(i, template)).ToList())
                {
                    int room = Mathf.Min(left, max - item.m_stack);
                    if (room <= 0) continue;
                    item.m_stack += room;
                    left -= room;
                }
                for (int y = 0; y < inv.GetHeight() && left > 0; y++)
                    for (int x = 0; x < inv.GetWidth() && left > 0; x++)
                        if (inv.GetItemAt(x, y) == null)
                        {
                            var copy = template.Clone();
                            copy.m_stack = Mathf.Min(left, max);
                            copy.m_gridPos = new Vector2i(x, y);
                            inv.GetAllItems().Add(copy);
                            left -= copy.m_stack;
                        }
                // Only items placed in the chest count as replayed; mailed items are counted in
                // Mail.
                done = c.Delta - left;
                if (left > 0) Mail(c, template, left, "The chest it was in had no room for it any more.");
            }

            var pkg = new ZPackage();
            inv.Save(pkg);
            zdo.Set(ZDOVars.s_items, pkg.GetArray());
            Replayed += done;
            Note($"{c.Key.Split('|')[0]} {c.Delta:+#;-#} in {c.Chest}");
        }

        private static byte[] SafeBytes(string b64)
        {
            try { return string.IsNullOrEmpty(b64) ? null : Convert.FromBase64String(b64); }
            catch (Exception) { return null; }
        }

        private static void Mail(ChestCorrection c, ItemDrop.ItemData template, int amount, string why)
        {
            // With no player name or no mail server, the items are not delivered; only a note
            // records them.
            if (string.IsNullOrEmpty(c.Name) || !MailServer.Active)
            {
                Note($"{c.Key.Split('|')[0]} x{amount} for {c.Name}: no mailbox, not given");
                return;
            }
            int max = Mathf.Max(1, template.m_shared.m_maxStackSize);
            var items = new List<StoredItem>();
            // The amount is split into stacks of at most the item's max size.
            while (amount > 0)
            {
                var copy = template.Clone();
                copy.m_stack = Mathf.Min(amount, max);
                amount -= copy.m_stack;
                items.Add(new StoredItem
                {
                    Data = StoredItem.Pack(copy), Prefab = SharedChest.PrefabOf(copy), Name = SharedChest.PrefabOf(copy),
                    Stack = copy.m_stack, Quality = copy.m_quality, Rarity = (int)Loot.LootRoller.GetRarity(copy),
                });
            }
            ReplayMailed += items.Sum(s => s.Stack);
            MailServer.Deliver(c.Name, "Postmaster", "From a chest",
                "The server stopped while this was on its way to a chest. " + why + " So it came to you by mail.",
                0, items, 0, true, null);
        }

        // The admin page's view of the journal: enough to say for sure that a chest change survived
        // the last stop.
        public static object State() => new
        {
            replayed = _replayed,
            events = Events.Count,
            prepared = _preparedGen,
            confirmed = _writtenGen,
            // Where the marker of the last confirmed world save stands in the book, or -1.
            baseEntries = ChestJournalBook.BaseIndex(Events),
            replay = new { items = Replayed, missing = ReplayMissing, mailed = ReplayMailed },
            corrections = ChestJournalBook.Resolve(Events).Select(c => new
            {
                chest = c.Chest, item = c.Key.Split('|')[0], delta = c.Delta,
            }).ToArray(),
            log = Log.ToArray(),
        };
    }

    public class ChestEvent
    {
        /// <summary>
        /// The kind: T take, R return, F final, P put, S save prepared, C save confirmed, X settled
        /// by replay.
        /// </summary>
        public string K;
        public string Id = "";
        public string Chest = "";
        public string Item = "";
        public string Key = "";
        public int N;
        public string Name = "";
        public long Gen;
    }

    public class ChestCorrection
    {
        public string Chest;
        public string Item;
        public string Key;
        public string Name;
        public int Delta;
    }

    // The pure half of the journal: what an outage cost, computed from the record. Kept apart from
    // the file and the game objects it writes to so it can be proven without either.
    public static class ChestJournalBook
    {
        // The index of the last confirmed world save in the book: the latest confirm marker, traced
        // back to the save marker with its generation.
        public static int BaseIndex(IList<ChestEvent> ev)
        {
            // Only a confirm marker counts, traced back to the save marker with the same
            // generation. A save that was prepared but never finished has no confirm, so the base
            // stays at the older save.
            for (int i = ev.Count - 1; i >= 0; i--)
            {
                if (ev[i].K != "C") continue;
                long gen = ev[i].Gen;
                for (int j = i - 1; j >= 0; j--)
                    if (ev[j].K == "S" && ev[j].Gen == gen) return j;
            }
            return -1;
        }

        // What has happened to one take line, split at the last save.
        private sealed class LineState
        {
            public ChestEvent Take;
            public bool TakenBefore;
            public bool Finalized;
            public bool Settled;
            public int ReturnedBefore;
            public int ReturnedAfter;
            public int Returned => ReturnedBefore + ReturnedAfter;
        }

        private static Dictionary<string, LineState> Lines(IList<ChestEvent> ev, int b)
        {
            var lines = new Dictionary<string, LineState>();
            for (int i = 0; i < ev.Count; i++)
            {
                var e = ev[i];
                // The save marker itself, at index b, is neither before nor after. Everything
                // recorded after it counts as missing from that save.
                bool before = i < b;
                switch (e.K)
                {
                    case "T":
                        // A take with an id seen before starts the line over.
                        lines[e.Id] = new LineState { Take = e, TakenBefore = before };
                        break;
                    case "R":
                        // A return, final or settle for a take the book no longer holds is
                        // ignored, as after a compaction.
                        if (!lines.TryGetValue(e.Id, out var l)) break;
                        if (before) l.ReturnedBefore += e.N;
                        else l.ReturnedAfter += e.N;
                        break;
                    case "F":
                        if (!lines.TryGetValue(e.Id, out l)) break;
                        l.Finalized = true;
                        break;
                    case "X":
                        if (lines.TryGetValue(e.Id, out l)) l.Settled = true;
                        break;
                }
            }
            return lines;
        }

        // What the currently relevant world save misses, one net number per chest and item. Puts
        // after the save apply in full. A line finalized counts what came back, at most what was
        // taken; one still open counts as fully taken.
        public static List<ChestCorrection> Resolve(IList<ChestEvent> ev)
        {
            int b = BaseIndex(ev);
            var deltas = new List<ChestCorrection>();
            for (int i = b + 1; i < ev.Count; i++)
                if (ev[i].K == "P")
                    deltas.Add(new ChestCorrection
                    {
                        Chest = ev[i].Chest, Item = ev[i].Item, Key = ev[i].Key, Name = ev[i].Name,
                        Delta = ev[i].N,
                    });
            foreach (var l in Lines(ev, b).Values)
            {
                int taken = l.Take.N;
                // The count is how many of this line's items the chest holds back. A take before
                // the save starts from the returns the save already has; a take after it starts
                // from the full amount, since the saved chest never lost them. Taken 10 before the
                // save with 3 back by then and still open gives 10 - 3 = +7 put back.
                int before = l.TakenBefore ? l.ReturnedBefore : taken;
                // A finalized line settles at what came back, capped at what was taken; an open
                // one counts its whole take as back in the chest. Taken 10 after the save and
                // finalized with 4 returned gives 4 - 10 = -6 removed from the saved chest.
                int effective = l.Finalized ? Math.Min(taken, l.Returned) : taken;
                int d = effective - before;
                if (d != 0) deltas.Add(new ChestCorrection
                {
                    Chest = l.Take.Chest, Item = l.Take.Item, Key = l.Take.Key, Name = l.Take.Name, Delta = d,
                });
            }
            // Chest and item key together, newline-separated, make one group. The name is the last
            // event's, so mail goes to the latest player. A put of 5 and a take of 5 that came
            // back empty sum to zero and are dropped.
            return deltas.GroupBy(c => c.Chest + "\n" + c.Key).Select(g => new ChestCorrection
            {
                Chest = g.First().Chest, Key = g.First().Key, Item = g.First(c => !string.IsNullOrEmpty(c.Item)).Item,
                Name = g.Last().Name, Delta = g.Sum(c => c.Delta),
            }).Where(c => c.Delta != 0).ToList();
        }

        // Everything from the last save on stays; before it only the takes and returns of lines
        // still open are kept.
        public static List<ChestEvent> Compact(IList<ChestEvent> ev)
        {
            int b = BaseIndex(ev);
            if (b < 0) return ev.ToList();
            var keep = new HashSet<string>();
            // With int.MaxValue every event in the prefix counts as before; only the totals are
            // used. A line finalized only after the save looks open here, so its take is kept.
            foreach (var l in Lines(ev.Take(b).ToList(), int.MaxValue).Values)
                if (!l.Finalized && !l.Settled && l.Returned < l.Take.N) keep.Add(l.Take.Id);

            var shorter = new List<ChestEvent>();
            for (int i = 0; i < b; i++)
                if ((ev[i].K == "T" || ev[i].K == "R") && keep.Contains(ev[i].Id)) shorter.Add(ev[i]);
            // The base save marker and its confirm stay, so BaseIndex still finds the same base in
            // the shorter book.
            for (int i = b; i < ev.Count; i++) shorter.Add(ev[i]);
            return shorter;
        }

        // The ids of every take in the book.
        public static IEnumerable<string> LineIds(IList<ChestEvent> ev)
            => ev.Where(e => e.K == "T").Select(e => e.Id).Distinct();
    }
}
