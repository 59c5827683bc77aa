/*
 * Keeps the realm's capital building chain on the server: finished material quests add stages to
 * the current project, and players hand materials in at the project site. Tick drives everything
 * in order: it resets state when the network goes away, registers the request RPC, loads the
 * per-world store, spends banked stages, and pushes views to players. Hand-ins flow from
 * RPC_Request through Give, which checks GiveProblem, holds the amount in Pending, and passes
 * escrow, recheck, commit and completion steps to EscrowPurchase.Run. State changes mark the store
 * dirty and request a batched push, and both are applied by later Tick calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Managers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Object = UnityEngine.Object;
using ValheimMMO.Core;
using ValheimMMO.Progression;
using ValheimMMO.Server;
using ValheimMMO.Social;
using ValheimMMO.World;
using ValheimMMO.World.Builds;

namespace ValheimMMO.Quests
{
    /// <summary>
    /// Jarlsheim's capital works: the chain of projects the realm builds in the capital.
    ///
    /// When a realm material quest finishes, the current project gains a stage; when the last stage
    /// goes up, the project is finished and its reward is announced: a buff to visit for, a vendor
    /// who trades there, or a monument with the names of the realm's builders.
    ///
    /// Hand-in quests take materials at the project site: the player stands at the site's hand-in
    /// point and gives items from their inventory. Escrow stays server-held until the transfer
    /// succeeds; what is counted goes to the realm quest and to the project's builder record.
    ///
    /// Server-authoritative: the client asks to look at the projects and to hand items over, and the
    /// items only leave the character's inventory when this server accepts.
    /// </summary>
    public static class CapitalProjectServer
    {
        public const string ReqRpc = "ValheimMMO_CapReq";
        public const string StateRpc = "ValheimMMO_CapState";
        public const string MsgRpc = "ValheimMMO_CapMsg";

        /// <summary>The "kind" of realm quest a hand-in belongs to.</summary>
        public const string HandInKind = "handin";
        /// <summary>NpcWorker role used for a project's hand-in board/desk; the site id carries the project: "cp_" + <see cref="CapitalProjectDef.id"/>.</summary>
        public const string HandInRole = "capital_handin";
        /// <summary>NpcWorker role for the reward installation a project leaves behind; the site id carries the project id.</summary>
        public const string RewardRole = "capital_reward";
        /// <summary>Most distance from the project site a hand-in is taken for, so the character physically walks there.</summary>
        public const float HandInRange = 8f;
        /// <summary>Sanity cap on one hand-in's total item count.</summary>
        public const int MaxItemsPerGive = 5000;

        /// <summary>
        /// The loaded per-world record of stages, finish times, builders, counted quests, banked
        /// stages and log; null whenever no server world is running, which most entry points check
        /// first.
        /// </summary>
        private static CapitalProjectStore _store;
        /// <summary>
        /// World name the store was loaded for; a different name in Tick flushes the old store and
        /// loads the new one.
        /// </summary>
        private static string _world;
        /// <summary>
        /// Names seen online at the last 2-second tick, compared case-insensitively, so newcomers
        /// can be found and pushed a view.
        /// </summary>
        private static HashSet<string> _online = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Last pile step pushed per quest id, so progress that doesn't move the step sends no
        /// refresh.
        /// </summary>
        private static readonly Dictionary<string, int> LastStep = new Dictionary<string, int>();
        /// <summary>Materials handed in this server life but not yet in the store (escrow in flight), per player.</summary>
        private static readonly Dictionary<string, long> Pending = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The routed-RPC instance the request handler was registered on; a new instance means a
        /// new session that needs registering again.
        /// </summary>
        private static ZRoutedRpc _registeredOn;
        /// <summary>
        /// Recent hand-in outcomes for Status, capped at 200 by Note.
        /// </summary>
        public static readonly List<string> Notes = new List<string>();
        /// <summary>
        /// Set when the store has unsaved changes; Flush clears it.
        /// </summary>
        private static bool _dirty;
        /// <summary>
        /// Set by PushAll; Tick then sends every online character their view once and clears it.
        /// </summary>
        private static bool _pushAll;
        /// <summary>
        /// Earliest Time.time a dirty store is written again by Tick, set 30 seconds after each
        /// flush.
        /// </summary>
        private static float _nextSave;
        private static float _nextTick;
        private static float _nextPush;
        /// <summary>Times a character's capital view went out.</summary>
        public static long Pushes;
        /// <summary>
        /// JSON copy of the store taken by Snapshot and consumed once by Restore.
        /// </summary>
        private static string _snapshot;

        private static ConfigEntry<bool> _enabledCfg;

        public static void Bind(ConfigFile config)
        {
            // Registered through ServerConfig, so the value is the server's; Enabled reads it on
            // each use.
            _enabledCfg = ServerConfig.Bind(config, "CapitalProjects", "Enabled", true,
                "Jarlsheim's capital projects: the realm's material quests raise stages of the capital; "
                + "off: hand-ins are refused and no stage goes up");
        }

        /// <summary>
        /// Treated as on until Bind has run.
        /// </summary>
        public static bool Enabled => _enabledCfg == null || _enabledCfg.Value;

        /// <summary>
        /// True only on a running server with a loaded store; clients never have one.
        /// </summary>
        public static bool Active => ZNet.instance != null && ZNet.instance.IsServer() && _store != null;

        public static CapitalProjectStore Store => _store;

        /// <summary>
        /// Unix seconds, the unit stored in Finished.
        /// </summary>
        private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        // ---- lifecycle ----------------------------------------------------------------------

        public static void Tick()
        {
            // Clients and servers without routed RPC do nothing here; only a vanished ZNet (world
            // left) clears the state, after a final flush so pending changes reach disk.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null)
            {
                if (ZNet.instance == null)
                {
                    Flush();
                    _store = null;
                    _world = null;
                    _registeredOn = null;
                    _online.Clear();
                    LastStep.Clear();
                    Pending.Clear();
                }

                return;
            }

            // Routed RPC can be rebuilt between sessions; comparing references catches that and
            // registers the handler on each new instance exactly once.
            if (!ReferenceEquals(_registeredOn, ZRoutedRpc.instance))
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<string, string>(ReqRpc, RPC_Request);
            }

            var world = ZNet.instance.GetWorldName();
            // The world name can be empty while the server is still starting; loading waits until
            // it is known.
            if (string.IsNullOrEmpty(world))
            {
                return;
            }

            // Flushing first writes the previous world's changes to its own file before _world
            // points at the new one.
            if (_world != world)
            {
                Flush();
                _world = world;
                _store = JsonStore.Load<CapitalProjectStore>(JsonStore.PathFor("capitalprojects", world), "Capital projects");
                CapitalProjectData.Load();
                // Clearing the online set makes every character count as newly online, so all of
                // them are pushed the new world's view at the next tick.
                _online.Clear();
                Plugin.Log.LogInfo($"Capital projects: underway {(Current()?.id ?? "none")}, {_store.Finished.Count} finished, for world {world}");
            }

            // Saves are throttled: a dirty store is written at most once every 30 seconds here,
            // while SaveNow writes straight away.
            if (_dirty && Time.time >= _nextSave)
            {
                Flush();
            }

            // Everything below runs at most once every 2 seconds.
            if (Time.time < _nextTick)
            {
                return;
            }

            _nextTick = Time.time + 2f;
            // Each banked stage raises the project now open, and Current is re-read after each
            // one, so a bank of 4 can finish one project and start the next; the loop ends when
            // the bank is empty or nothing is open.
            while (_store.Banked > 0 && Current() != null)
            {
                // Materials handed in with "no project open" wait here for the next one to open.
                _store.Banked--;
                AddStage("from materials the realm gave while no project was open");
            }

            var now = ServerPlayers.OnlineNames();

            // A character who comes online sees the current project before their next delivery.
            foreach (var name in now.Where(n => !_online.Contains(n)).ToList())
            {
                PushTo(name);
            }
            // The fresh set replaces the old one only after the diff, so a name is pushed once per
            // appearance.
            _online = now;

            // Drop pending hand-in amounts for players who are no longer online.
            foreach (var name in Pending.Keys.Where(n => !now.Contains(n)).ToList())
            {
                Pending.Remove(name);
            }

            // Pushes asked for through PushAll are gathered here; one pass sends every online
            // character their view, then pushes wait at least 2 seconds.
            if (_pushAll && Time.time >= _nextPush)
            {
                _pushAll = false;
                _nextPush = Time.time + 2f;
                foreach (var name in now)
                {
                    PushTo(name);
                }
            }
        }

        /// <summary>
        /// Writes only if something changed, for callers such as a server shutdown path.
        /// </summary>
        internal static void FlushIfDirty()
        {
            Flush();
        }

        private static void Flush()
        {
            // Nothing is written without changes, a store or a world name.
            if (!_dirty || _store == null || _world == null)
            {
                return;
            }

            // The flag is cleared before the write, so a change made after this point marks the
            // store dirty again.
            _dirty = false;
            _nextSave = Time.time + 30f;
            try
            {
                JsonStore.Save(JsonStore.PathFor("capitalprojects", _world), _store);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Capital projects: could not save: " + ex.Message);
            }
        }

        /// <summary>
        /// Used after stage changes so they reach disk at once rather than at the next 30-second
        /// save.
        /// </summary>
        private static void SaveNow()
        {
            _dirty = true;
            _nextSave = 0;
            Flush();
        }

        private static void Note(string text)
        {
            Notes.Add(text);
            // Oldest note is dropped first, keeping the 200 most recent.
            if (Notes.Count > 200)
            {
                Notes.RemoveAt(0);
            }
        }

        private static void AddLog(string line)
        {
            // Entries carry UTC time with the invariant culture, so the text doesn't change with
            // the server's locale.
            _store.Log.Add(DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) + " " + line);
            // Only the newest 100 lines are kept; RemoveRange drops all extras in one step.
            if (_store.Log.Count > 100)
            {
                _store.Log.RemoveRange(0, _store.Log.Count - 100);
            }
            Plugin.Log.LogInfo("Capital projects: " + line);
        }

        // ---- queries --------------------------------------------------------------------------

        public static int BuiltOf(string id)
        {
            // Projects with no entry, a null id or no store count as 0 stages built.
            return _store != null && id != null && _store.Built.TryGetValue(id, out var n) ? n : 0;
        }

        public static bool IsFinished(CapitalProjectDef p)
        {
            // A project with no stages counts as finished from the start.
            return p != null && BuiltOf(p.id) >= p.stages.Count;
        }

        private static bool IsOpen(CapitalProjectDef p)
        {
            // A project is open when its tier is below the number of open zones: with 2 zones
            // open, tiers 0 and 1 are open and tier 2 is not; negative tiers never open.
            return p != null && p.tier >= 0 && p.tier < OpenZones.Count;
        }

        /// <summary>The project the realm is building: the first open, unfinished one in the chain.</summary>
        public static CapitalProjectDef Current()
        {
            // Chain order decides: the earliest open, unfinished project is built first, whatever
            // its tier.
            return _store == null ? null : CapitalProjectData.Projects.FirstOrDefault(p => IsOpen(p) && !IsFinished(p));
        }

        /// <summary>The project whose site is worked (hand-ins accepted, ask shown): the project being built,
        /// else the last finished one, else the first in the chain.</summary>
        public static CapitalProjectDef Site()
        {
            // Falls back in two steps, so the site only goes blank when no projects are defined;
            // with every open project finished, the last finished one keeps its site.
            return Current()
                ?? (CapitalProjectData.Projects.LastOrDefault(p => IsOpen(p) && IsFinished(p))
                    ?? CapitalProjectData.Projects.FirstOrDefault());
        }

        /// <summary>The realm's current material quest at the capital: the first unfinished one, else any material one,
        /// else nothing that week (see <see cref="IsMaterial"/>).</summary>
        public static GroupQuest ActiveQuest()
        {
            var materials = GroupQuestServer.RealmQuests.Where(IsMaterial).ToList();
            // Unfinished quests come first; a finished one is returned only when all material
            // quests are done.
            return materials.FirstOrDefault(q => !q.Done) ?? materials.FirstOrDefault();
        }

        /// <summary>True if this realm quest raises the capital project: a hand-in quest, or one whose definition
        /// is declared as a hand-in (<see cref="GroupQuestDef.IsHandIn"/>).</summary>
        public static bool IsMaterial(GroupQuest q)
        {
            // Only realm quests can feed the capital.
            if (q == null || !q.IsRealm)
            {
                return false;
            }
            // Either the live quest is flagged as a hand-in, or its realm definition declares one;
            // an unknown definition counts as not declared.
            return q.HandIn || GroupQuestData.Get(true, q.Id)?.IsHandIn == true;
        }

        /// <summary>Hook from group-quest progress: when a material quest's pile step changes, every online character's view is refreshed.</summary>
        public static void OnRealmProgress(GroupQuest q)
        {
            if (_store == null || !IsMaterial(q))
            {
                return;
            }
            // The step buckets progress against the goal, so many small deliveries within one
            // bucket cause no traffic.
            var step = CapitalProjectData.StepOf(q.Progress, q.Goal, q.Done);
            if (LastStep.TryGetValue(q.Id, out var last) && last == step)
            {
                return;
            }
            // The first report for a quest always pushes, since there is no recorded step yet.
            LastStep[q.Id] = step;
            PushAll();
        }

        /// <summary>Hook from the group-quest-finished flow.</summary>
        public static void OnRealmQuestDone(GroupQuest q)
        {
            if (_store == null || !Enabled || !IsMaterial(q))
            {
                return;
            }
            // One count per quest per week: a second finish report for the same quest in the same
            // week is ignored.
            var key = GroupQuestServer.WeekKey + "/" + q.Id;
            if (_store.Counted.Contains(key))
            {
                return;
            }
            _store.Counted.Add(key);
            // Only the newest 200 keys are kept, enough to cover recent weeks.
            if (_store.Counted.Count > 200)
            {
                _store.Counted.RemoveRange(0, _store.Counted.Count - 200);
            }
            // With no open project the stage is banked, and Tick spends it once a new tier opens a
            // project.
            if (Current() == null)
            {
                // Everything is finished and the realm is still collecting: keep the material for what comes next.
                _store.Banked++;
                AddLog($"{q.Id} done with no project open: a stage is kept for the next one ({_store.Banked} kept)");
                Announce($"The realm's {q.Title} is stacked in Jarlsheim's yards: it will raise the next project when new lands open.");
                SaveNow();
                PushAll();
                return;
            }
            AddStage("from " + q.Title);
        }

        /// <summary>Adds one stage to the current project; finishing the last one announces it and its reward.</summary>
        public static CapitalProjectDef AddStage(string why)
        {
            var p = Current();
            if (p == null)
            {
                return null;
            }
            // The Min stops the count from passing the stage total; built is at least 1, so
            // stages[built - 1] is the stage just raised.
            var built = Math.Min(p.stages.Count, BuiltOf(p.id) + 1);
            _store.Built[p.id] = built;
            var stage = p.stages[built - 1];
            AddLog($"{p.id}: stage {built}/{p.stages.Count} ({stage}) {why}");
            // Finishing writes the finish time before Current is read again, so next is the
            // following project rather than this one.
            if (built >= p.stages.Count)
            {
                _store.Finished[p.id] = Now;
                var next = Current();
                Announce($"{p.title} is finished! {RewardLine(p)}{(next != null ? " Next the realm builds " + next.title + "." : "")}");
            }
            else
            {
                // built is below the stage count here, so stages[built] names the next stage: with
                // 4 stages and 2 built, it announces stages[2], the third.
                Announce($"{p.title}: {stage} is built ({built} of {p.stages.Count}). The next material quest raises {p.stages[built]}.");
            }
            SaveNow();
            PushAll();
            return p;
        }

        /// <summary>
        /// Builds the reward sentence for announcements, or an empty string when the project has no
        /// reward.
        /// </summary>
        public static string RewardLine(CapitalProjectDef p)
        {
            var r = p == null ? null : p.reward;
            if (r == null)
            {
                return "";
            }
            // Monuments name their carving, falling back to the project title; every other kind is
            // described as a visit buff.
            var line = r.kind == "monument"
                ? "The names of the realm's builders are carved on " + (r.name ?? p.title) + "."
                : "Visit it for " + r.name + " (" + BuffText(r) + ").";
            // The vendor is looked up by id in the quest database; an id with no matching NPC adds
            // nothing.
            var vendor = string.IsNullOrEmpty(r.vendor) ? null : QuestManager.Db?.npcs?.FirstOrDefault(n => n.id == r.vendor);
            return vendor == null ? line : line + " " + vendor.name + " the " + vendor.title + " now trades there.";
        }

        /// <summary>
        /// Turns reward values into readable text: multipliers above 1 as percent gains, negative
        /// stamina changes as percent savings, and the duration in minutes always last.
        /// </summary>
        public static string BuffText(CapitalReward r)
        {
            var parts = new List<string>();
            // The 1.001 threshold hides multipliers that only differ from 1 by rounding; 1.25 is
            // shown as +25% health regeneration.
            if (r.healthRegen > 1.001f)
            {
                parts.Add("+" + Mathf.RoundToInt((r.healthRegen - 1f) * 100f) + "% health regeneration");
            }
            if (r.staminaRegen > 1.001f)
            {
                parts.Add("+" + Mathf.RoundToInt((r.staminaRegen - 1f) * 100f) + "% stamina regeneration");
            }
            if (r.carry > 0)
            {
                parts.Add("+" + r.carry.ToString("0") + " carry weight");
            }
            // Negative values are savings: -0.2 is shown as 20% less stamina running.
            if (r.runStamina < 0)
            {
                parts.Add(Mathf.RoundToInt(-r.runStamina * 100f) + "% less stamina running");
            }
            if (r.jumpStamina < 0)
            {
                parts.Add(Mathf.RoundToInt(-r.jumpStamina * 100f) + "% less stamina jumping");
            }
            parts.Add(r.minutes.ToString("0") + " min");
            return string.Join(", ", parts.ToArray());
        }

        /// <summary>The project site's hand-in point: the spot the capital camp's build placed for this project
        /// (role <see cref="HandInRole"/>, site id "cp_" + project id). Null if the world doesn't carry one.</summary>
        public static Vector3? HandInPoint(string projectId)
        {
            // Any failure while reading the camp build is logged and treated as no hand-in point,
            // which GiveProblem then refuses.
            try
            {
                var camp = Camps.Get("capital");
                var spot = camp != null
                    ? CampBuilder.Get(camp)?.Build?.Spots.FirstOrDefault(s => s.Role == HandInRole && s.Id == "cp_" + projectId)
                    : null;
                return spot == null ? (Vector3?)null : spot.Pos;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Capital projects: no hand-in point for {projectId}: {ex.Message}");
                return null;
            }
        }

        // ---- material hand-ins to the capital project ----

        /// <summary>Why this character can't give these materials to this quest now, or null if they can. Checks the
        /// feature state, who's giving, that the quest asks for that material, that the character is at the
        /// project site, and how much they can still give (<see cref="GroupQuestServer.HandInRoom"/>).</summary>
        public static string GiveProblem(long peer, string name, string questId, Dictionary<string, int> items, out GroupQuest quest, out long total)
        {
            // The outs are set first, so they hold defaults however early the method returns.
            quest = null;
            total = 0;
            // Checks go from broadest to narrowest, so the player is told the first problem that
            // applies: feature off, GM, no quest, quest done, bad items, distance, then room.
            if (!GroupQuestServer.Enabled || _store == null)
            {
                return "Realm quests are off on this realm.";
            }
            if (!Enabled)
            {
                return "Capital projects are switched off on this realm.";
            }
            if (GroupQuestServer.IsExcluded(name))
            {
                return "GM characters don't add to realm quests.";
            }
            // Only quests flagged as live hand-ins take deliveries; a quest that counts only
            // through its definition doesn't.
            quest = GroupQuestServer.RealmQuests.FirstOrDefault(q => q.Id == questId && q.HandIn);
            if (quest == null)
            {
                return "The realm isn't asking for materials at the capital this week.";
            }
            if (quest.Done)
            {
                return quest.Title + " is complete: the realm has all it needs this week.";
            }
            if (items == null || items.Count == 0)
            {
                return "Choose what to give.";
            }
            foreach (var kv in items)
            {
                // Each amount must be 1 to 5000; zero comes from values the request could not read
                // as a number.
                if (kv.Value <= 0 || kv.Value > MaxItemsPerGive)
                {
                    return "That's not an amount you can give.";
                }
                if (!TargetWanted(quest, kv.Key))
                {
                    return "The builders don't need that for this quest.";
                }
                total += kv.Value;
            }
            // The total has its own cap: two entries of 3000 each pass one by one, but their 6000
            // together are refused.
            if (total > MaxItemsPerGive)
            {
                return "Give a little less at a time.";
            }
            // Distance is measured on the ground plane only, to the site Site picks now; a missing
            // point or a missing position counts as too far.
            var site = Site();
            var point = site == null ? (Vector3?)null : HandInPoint(site.id);
            var pos = ReputationServer.PositionOf(peer);
            if (point == null || pos == null || Utils.DistanceXZ(point.Value, pos.Value) > HandInRange)
            {
                return "Bring the materials to the project site in Jarlsheim.";
            }
            // Amounts already in flight for this player reduce what they can still give, so two
            // overlapping requests can't both use the same room.
            var pending = Pending.TryGetValue(name, out var p) ? p : 0L;
            var room = GroupQuestServer.HandInRoom(name, quest) - pending;
            if (room <= 0)
            {
                // Say why, realm vs local: a player whose own cap is hit while the realm line isn't done
                // shouldn't think the realm is full.
                var realmLine = quest.Goal - quest.Progress;
                // When the realm's remaining need is covered by what is already in flight, the
                // realm is full; otherwise the player's own limit is the cause.
                return realmLine <= pending ? "The realm already has enough for this week." : "You've given all you can this hour. Come back later.";
            }
            if (total > room)
            {
                // Sending less than the full request lets the player retry with the number shown.
                return $"You can give {room:N0} more right now.";
            }
            return null;
        }

        /// <summary>
        /// Targets are a pipe-separated list; a prefab matches only an entry equal to it after
        /// trimming, with case kept.
        /// </summary>
        private static bool TargetWanted(GroupQuest q, string prefab)
        {
            return !string.IsNullOrEmpty(prefab)
                && q.Target.Split('|').Any(t => string.Equals(t.Trim(), prefab, StringComparison.Ordinal));
        }

        /// <summary>
        /// Builds the escrow claim the client must hold: each prefab at its item prefab's quality,
        /// or 1 when the item database or prefab is missing.
        /// </summary>
        private static EscrowClaim ClaimFor(Dictionary<string, int> items)
        {
            var c = new EscrowClaim();
            foreach (var kv in items)
            {
                // Quality comes from the prefab's default item data, not from the player's own
                // stacks.
                var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(kv.Key) : null;
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                c.Add(EscrowItems.Key(kv.Key, drop != null ? drop.m_itemData.m_quality : 1, null), kv.Value);
            }
            return c;
        }

        /// <summary>Routed (authoritative). Escrow is server-held until the transfer succeeds; the hand-in is then committed
        /// once to the realm quest and the project's builder record.</summary>
        private static void Give(long peer, string name, string questId, Dictionary<string, int> items, long escrow)
        {
            GroupQuest quest;
            // A refused request ends the escrow at once with the reason and tells the player, so
            // nothing stays held.
            string problem = GiveProblem(peer, name, questId, items, out quest, out var total);
            if (problem != null)
            {
                EscrowLedger.End(peer, escrow, true, problem);
                Tell(name, problem);
                Note(name + ": hand-in refused: " + problem);
                return;
            }
            var what = string.Join(", ", items.Select(kv => kv.Value + " " + kv.Key).ToArray());
            // Pending rises before the transfer starts and is lowered in the completion callback,
            // so checks in between see this hand-in as taken.
            Pending[name] = (Pending.TryGetValue(name, out var p) ? p : 0L) + total;
            // The project is fixed now, so the builder credit goes to the site as it was when the
            // request arrived.
            var projectId = Site()?.id;
            EscrowPurchase.Run(peer, name, "capital hand-in", ClaimFor(items), escrow,
                () => GiveProblemHeld(peer, name, questId, items, total),
                () =>
                {
                    // Only what the realm quest counts is credited, which may be less than the
                    // total; zero counts as a refusal with nothing taken.
                    var counted = GroupQuestServer.HandIn(name, questId, total);
                    if (counted <= 0)
                    {
                        return "The realm's builders had no room for that any more. Nothing was taken.";
                    }
                    if (projectId != null)
                    {
                        if (!_store.Builders.TryGetValue(projectId, out var by))
                        {
                            _store.Builders[projectId] = by = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
                        }
                        // An existing key for the same player is reused, so different spellings of
                        // one name add to a single builder total.
                        var key = by.Keys.FirstOrDefault(k => ServerPlayers.Same(k, name)) ?? name;
                        by[key] = (by.TryGetValue(key, out var v) ? v : 0L) + counted;
                        _dirty = true;
                    }
                    AddLog($"{name} handed in {what} for {questId} ({counted} counted)");
                    return null;
                },
                (ok, why) =>
                {
                    // Pending is lowered by this hand-in's total whatever the result, and the
                    // entry is dropped at zero so it doesn't linger.
                    var left = (Pending.TryGetValue(name, out var v) ? v : 0L) - total;
                    if (left > 0) Pending[name] = left; else Pending.Remove(name);
                    if (ok)
                    {
                        Tell(name, "The builders take " + what + ". Thank you for Jarlsheim!");
                    }
                    else if (!string.IsNullOrEmpty(why))
                    {
                        Tell(name, why);
                    }
                    Note(name + ": hand-in " + what + " " + (ok ? "taken" : "refused: " + why));
                    // The player's view is refreshed either way, so their room and progress match
                    // the server.
                    PushTo(name);
                });
        }

        /// <summary>
        /// Reruns GiveProblem for the recheck with this hand-in's own amount taken out of Pending,
        /// so it isn't counted twice against the room it already reserved.
        /// </summary>
        private static string GiveProblemHeld(long peer, string name, string questId, Dictionary<string, int> items, long total)
        {
            var left = Pending.TryGetValue(name, out var v) ? v : 0L;
            Pending[name] = left - total;
            try
            {
                GroupQuest quest;
                return GiveProblem(peer, name, questId, items, out quest, out _);
            }
            finally
            {
                // Restoring the saved value in finally keeps Pending right even if GiveProblem
                // throws.
                Pending[name] = left;
            }
        }

        // ---- sync ------------------------------------------------------------------------------

        private static void PushAll()
        {
            // Repeated calls collapse into one batch: the push is brought forward to half a second
            // from now at most, never put off, and Tick sends it at its next 2-second pass at or
            // after that time.
            _pushAll = true;
            _nextPush = Mathf.Min(_nextPush, Time.time + 0.5f);
        }

        public static void PushTo(string name)
        {
            // Names with no peer (offline) are skipped, as is any time without routed RPC or a
            // store.
            var peer = ServerPlayers.PeerOf(name);
            if (peer == 0 || ZRoutedRpc.instance == null || _store == null)
            {
                return;
            }
            // The view is built per character, since room, own progress and own total differ per
            // player.
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, StateRpc, JsonConvert.SerializeObject(View(name)));
            Pushes++;
        }

        private static void Tell(string name, string text)
        {
            var peer = ServerPlayers.PeerOf(name);
            if (peer != 0 && ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(peer, MsgRpc, text);
            }
        }

        private static void Announce(string text)
        {
            // Only characters online now hear the announcement; nothing is kept for later.
            foreach (var name in ServerPlayers.OnlineNames())
            {
                Tell(name, text);
            }
        }

        /// <summary>Top materials givers across every project of this world.</summary>
        public static List<KeyValuePair<string, long>> TopBuilders(int count)
        {
            // Names are merged case-insensitively across projects, so one player's deliveries to
            // several projects add up.
            var all = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            if (_store != null)
            {
                foreach (var project in _store.Builders.Values)
                {
                    foreach (var kv in project)
                    {
                        all[kv.Key] = (all.TryGetValue(kv.Key, out var v) ? v : 0L) + kv.Value;
                    }
                }
            }
            // Excluded characters are filtered after summing; ties go to the alphabetically first
            // name.
            return all.Where(kv => !GroupQuestServer.IsExcluded(kv.Key))
                .OrderByDescending(kv => kv.Value)
                .ThenBy(kv => kv.Key)
                .Take(count)
                .ToList();
        }

        public static CapitalView View(string name)
        {
            // A view is always returned; with no store it carries only the enabled flag.
            var v = new CapitalView { Enabled = GroupQuestServer.Enabled && Enabled };
            if (_store == null)
            {
                return v;
            }
            var current = Current();
            var site = Site();
            v.Current = current?.id;
            v.Site = site?.id;
            v.Banked = _store.Banked;
            foreach (var p in CapitalProjectData.Projects)
            {
                v.Projects.Add(new CapitalView.P
                {
                    Id = p.id, Title = p.title, Text = p.text, Tier = p.tier,
                    Built = BuiltOf(p.id), Open = IsOpen(p), Finished = IsFinished(p),
                    Stages = p.stages, Reward = p.reward
                });
            }
            // Quest details show the material quest ActiveQuest picks, with room and own share
            // filled only when a name is given.
            var quest = ActiveQuest();
            if (quest != null)
            {
                v.Quest = new CapitalView.Qv
                {
                    Id = quest.Id, Title = quest.Title, Text = quest.Text, Label = quest.Label,
                    Goal = quest.Goal, Progress = quest.Progress,
                    Mine = name == null ? 0L : quest.Of(name),
                    Need = quest.Need, Done = quest.Done,
                    HandIn = quest.HandIn,
                    Pile = quest.Pile ?? CapitalProjectData.PileOf(GroupQuestData.Get(true, quest.Id)),
                    Step = CapitalProjectData.StepOf(quest.Progress, quest.Goal, quest.Done),
                    Room = name != null && quest.HandIn ? GroupQuestServer.HandInRoom(name, quest) : 0L,
                    Wanted = quest.Target.Split('|').Select(t => t.Trim()).Where(t => t.Length > 0 && t != "*").ToList()
                };
            }
            // The leaderboard length follows the largest top count among monument rewards, 10 when
            // there are none, clamped to 1-30: monuments with 5 and 40 give 30.
            var reward = CapitalProjectData.Projects.Where(p => p.reward?.kind == "monument").Select(p => p.reward.top).DefaultIfEmpty(10).Max();
            v.Builders = TopBuilders(Mathf.Clamp(reward, 1, 30));
            if (name != null)
            {
                // Sums the player's deliveries across all projects, matching names the same way
                // builder keys are matched.
                v.MyTotal = _store.Builders.Values.Sum(by => by.Where(kv => ServerPlayers.Same(kv.Key, name)).Sum(kv => kv.Value));
            }
            return v;
        }

        // ---- net --------------------------------------------------------------------------------

        private static void RPC_Request(long sender, string op, string arg)
        {
            // Give requests still pass without a store, so GiveProblem refuses them and the escrow
            // is ended rather than left held.
            if (_store == null && op != "give")
            {
                return;
            }
            // Requests from peers with no known character name are dropped.
            var name = ServerPlayers.NameOf(sender);
            if (string.IsNullOrEmpty(name))
            {
                return;
            }
            try
            {
                switch (op)
                {
                    case "state":
                        if (!Enabled)
                        {
                            return;
                        }
                        PushTo(name);
                        break;
                    case "give":
                    {
                        var body = JObject.Parse(arg ?? "{}");
                        var items = new Dictionary<string, int>(StringComparer.Ordinal);
                        // At most 8 item entries with names up to 64 characters are read; extra or
                        // longer ones are ignored, and null amounts become 0, which GiveProblem
                        // refuses.
                        if (body["items"] is JObject bag)
                        {
                            foreach (var kv in bag)
                            {
                                if (kv.Key.Length <= 64 && items.Count < 8)
                                {
                                    items[kv.Key] = (int?)kv.Value ?? 0;
                                }
                            }
                        }
                        // A missing quest id becomes empty and finds no quest; a missing escrow id
                        // becomes 0.
                        Give(sender, name, (string)body["q"] ?? "", items, (long?)body["escrow"] ?? 0L);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while handling a request is logged, so one bad request can't break
                // the RPC handler.
                Plugin.Log.LogError("Capital projects: " + ex);
            }
        }
        /// <summary>
        /// GM commands; unknown actions and unknown project ids throw, and the caller shows the
        /// message.
        /// </summary>
        public static string Gm(string action, string id, int stages)
        {
            if (_store == null)
            {
                throw new InvalidOperationException("Capital projects are not running.");
            }
            switch (action)
            {
                case "show":
                {
                    var current = Current();
                    var quest = ActiveQuest();
                    return "Underway: " + (current?.title ?? "none") + ". Site: " + Site()?.id + ". "
                        + (quest != null ? quest.Title + " " + quest.Progress.ToString("N0") + "/" + quest.Goal.ToString("N0")
                            + " (step " + CapitalProjectData.StepOf(quest.Progress, quest.Goal, quest.Done) + (quest.HandIn ? "" : ", counted on pickup this week") + "). " : "No material quest this week. ")
                        + (_store.Banked > 0 ? _store.Banked + " stage(s) kept. " : "")
                        + string.Join("; ", CapitalProjectData.Projects.Select(p => p.id + " " + BuiltOf(p.id) + "/" + p.stages.Count + (IsOpen(p) ? "" : " (closed)")).ToArray());
                }
                case "advance":
                {
                    // Advancing goes through AddStage, so it announces, saves and pushes like a
                    // real stage.
                    var p = AddStage("(GM)");
                    if (p == null)
                    {
                        throw new InvalidOperationException("No project is open to build.");
                    }
                    return p.title + ": " + BuiltOf(p.id) + "/" + p.stages.Count + " stages built.";
                }
                case "reset":
                    // A full reset also empties Counted and Banked, so quests already counted this
                    // week can raise stages again; resetting one project leaves both alone.
                    if (string.IsNullOrEmpty(id))
                    {
                        _store.Built.Clear();
                        _store.Finished.Clear();
                        _store.Builders.Clear();
                        _store.Counted.Clear();
                        _store.Banked = 0;
                        AddLog("every project reset (GM)");
                    }
                    else
                    {
                        if (CapitalProjectData.Get(id) == null)
                        {
                            throw new ArgumentException("No such project: " + id);
                        }
                        _store.Built.Remove(id);
                        _store.Finished.Remove(id);
                        _store.Builders.Remove(id);
                        AddLog(id + " reset (GM)");
                    }
                    SaveNow();
                    PushAll();
                    return string.IsNullOrEmpty(id) ? "Every capital project is back to an empty plot." : id + " is back to an empty plot.";
                case "set":
                {
                    var p = CapitalProjectData.Get(id);
                    if (p == null)
                    {
                        throw new ArgumentException("No such project: " + id);
                    }
                    // The count is clamped to 0..stage count; 0 removes the entry, and a full
                    // count marks the project finished now, while a lower one clears its finish
                    // time.
                    var n = Mathf.Clamp(stages, 0, p.stages.Count);
                    if (n == 0) _store.Built.Remove(p.id); else _store.Built[p.id] = n;
                    if (n >= p.stages.Count) _store.Finished[p.id] = Now; else _store.Finished.Remove(p.id);
                    AddLog(p.id + " set to " + n + "/" + p.stages.Count + " (GM)");
                    SaveNow();
                    PushAll();
                    return p.title + ": " + n + "/" + p.stages.Count + " stages built.";
                }
                default:
                    throw new ArgumentException("Action is show, advance, reset or set.");
            }
        }

        /// <summary>
        /// Diagnostic snapshot of the live state, null with no store; notes and log are cut to the
        /// newest 40 and 20 lines.
        /// </summary>
        public static object Status(string name = null)
        {
            return _store == null ? null : new
            {
                current = Current()?.id, site = Site()?.id, built = _store.Built, finished = _store.Finished,
                banked = _store.Banked, counted = _store.Counted, builders = _store.Builders,
                pending = Pending, pushes = Pushes, point = Site() != null && HandInPoint(Site().id) is Vector3 p ? new[] { p.x, p.y, p.z } : null,
                view = View(name), notes = Notes.Skip(Math.Max(0, Notes.Count - 40)).ToArray(),
                log = _store.Log.Skip(Math.Max(0, _store.Log.Count - 20)).ToArray()
            };
        }

        public static void Snapshot()
        {
            // Keeps a JSON copy of the store in memory for Restore.
            _snapshot = _store == null ? null : JsonConvert.SerializeObject(_store);
        }

        public static bool Restore()
        {
            if (_snapshot == null || _store == null)
            {
                return false;
            }
            // Replace makes the deserializer build fresh collections instead of adding to ones the
            // constructor creates, so entries aren't doubled; a null result becomes an empty
            // store.
            _store = JsonConvert.DeserializeObject<CapitalProjectStore>(_snapshot,
                new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace }) ?? new CapitalProjectStore();
            _snapshot = null;
            // In-flight amounts and step memory belong to the replaced state and are cleared, then
            // the restored store is saved and pushed.
            Pending.Clear();
            LastStep.Clear();
            SaveNow();
            PushAll();
            return true;
        }

        public static bool Reload()
        {
            if (_world == null)
            {
                return false;
            }
            // Unsaved changes are written before reading the file, so the reload doesn't drop
            // them.
            Flush();
            _store = JsonStore.Load<CapitalProjectStore>(JsonStore.PathFor("capitalprojects", _world), "Capital projects");
            Pending.Clear();
            LastStep.Clear();
            PushAll();
            return true;
        }

        /// <summary>
        /// Zeroing both timers makes the next Tick do its 2-second work and push everyone straight
        /// away.
        /// </summary>
        public static void PushNow()
        {
            PushAll();
            _nextTick = 0;
            _nextPush = 0;
        }
    }
}
