/*
 * Tracks a local character's onboarding: an ordered tour of steps and a set of one-time tip cards,
 * saved as JSON in the player's custom data under SaveKey. Tick runs every frame but does work
 * only twice a second. It reloads the save whenever the local player changes and waits until the
 * player is in the world. It then decides once whether the character is a newcomer or a veteran,
 * and calls Poll, Advance and ShowDue in that order. Poll turns visible UI and game state into
 * flags and card requests, Advance marks finished steps and queues the current step's card, and
 * ShowDue hands at most one queued card to the HUD when the moment is quiet. Other code reports
 * events through Note, Fire, NpcOpened and Read, while the tour command and the test hooks drive
 * the same shared static save, owner, queue and timers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.Finder;
using ValheimMMO.Party;
using ValheimMMO.Progression;
using ValheimMMO.Quests;
using ValheimMMO.UI;
using ValheimMMO.World;

namespace ValheimMMO.Onboarding
{
    // First steps: a new character's first minutes, and the one-time tip cards for things
    // that come up later (first death, first level sync, first ward...).
    //
    // Per character (kept in Player.m_customData): the steps done so far and the cards already
    // shown. A character above NewbieLevel when first seen counts as a veteran: its tour is
    // off and its cards are marked as seen. Everyone else sees the tour and, at most, one card
    // every 8 seconds; cards that come due wait in a queue for a calm moment (see Quiet).
    public static class FirstSteps
    {
        /// <summary>
        /// The entry in Player.m_customData that holds the serialized Save. Reset removes it, and
        /// State reports whether it exists.
        /// </summary>
        public const string SaveKey = "ValheimMMO.Onboarding";
        /// <summary>
        /// Start compares with a strict greater-than, so a level 5 character still gets the tour
        /// and a level 6 one is treated as a veteran.
        /// </summary>
        public const int NewbieLevel = 5;
        /// <summary>
        /// Seconds between polls. Tick sets _next to Time.time plus this value, so the poll runs
        /// about twice a second.
        /// </summary>
        private const float PollEvery = 0.5f;
        /// <summary>
        /// Group label for the topics that belong to tour steps. GroupLater labels the tip cards
        /// that come up later in play.
        /// </summary>
        public const string GroupSteps = "First steps";
        public const string GroupLater = "Good to know";

        /// <summary>
        /// Time.time before which ShowDue shows no card. Start pushes it 10 seconds ahead for a
        /// newcomer, each shown card pushes it 8 seconds ahead, and TestCalm sets it to zero. It is
        /// static and not part of the save, so Load does not reset it.
        /// </summary>
        private static float _cardAfter;

        // ---- the tips ------------------------------------------------------

        public static readonly string[] CardIds = { "build", "talents", "sync", "cap", "locked",
            "party", "finder", "rested", "death", "foreignward", "realmtrip",
            "mail", "auction", "proflevel" };

        /// <summary>
        /// Cards waiting to be shown, oldest first. The queue is never saved: Load, StartForTest
        /// and a missing local player all clear it. Seen is written only when ShowDue dequeues a
        /// card, so a card that was queued but never shown can be queued again once its condition
        /// recurs.
        /// </summary>
        static readonly Queue<CardRequest> Waiting = new Queue<CardRequest>();

        /// <summary>
        /// True only in a party with at least one other member who is not simulated and whom the
        /// mentor client lists as a mentor.
        /// </summary>
        static bool MentoredByPartyMember(Player p)
            => PartyManager.InParty && PartyManager.Members.Any(
                m => !m.Simulated && !PartyManager.Self(m) && ValheimMMO.Mentor.MentorClient.IsMentor(m.Name));

        /// <summary>
        /// Looks for a player ward that contains the player's position, with no margin, is enabled,
        /// and is not owned by this client.
        /// </summary>
        static bool InForeignWard(Player p)
        {
            // With the territory client inactive, no ward can count, so the foreignward card
            // cannot fire.
            if (!ValheimMMO.Territory.TerritoryClient.Active) return false;
            var here = p.transform.position;
            foreach (var area in ValheimMMO.Territory.Access.Wards())
            {
                if (area == null || !ValheimMMO.Territory.Access.IsPlayerWard(area)) continue;
                if (!ValheimMMO.Territory.Access.AreaHolds(area, here, 0f)) continue;
                // A ward object with no network view or no ZDO is passed over rather than treated
                // as foreign.
                var zdo = area.GetComponent<ZNetView>()?.GetZDO();
                // The enabled flag defaults to false, so a ward whose ZDO lacks it counts as
                // switched off.
                if (zdo != null && zdo.GetBool(ZDOVars.s_enabled, false) && !ValheimMMO.Territory.TerritoryClient.IsMine(zdo))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A quest id the manager does not know counts as done, so a step tied to a quest that is
        /// not loaded never blocks the tour.
        /// </summary>
        static bool QuestDone(Player p, string id)
        {
            var quest = QuestManager.Get(id);
            return quest == null || QuestManager.StatusOf(p, quest) == QuestStatus.Done;
        }

        // ---- save ----------------------------------------------------------

        sealed class Save
        {
            public bool Started;                 // false until the character's moment of truth
            public bool Off;                     // dismissed by the player. /tour on undoes
            /// <summary>
            /// Whether the tour panel is collapsed. It is written through the Collapsed property,
            /// which saves at once.
            /// </summary>
            public bool Collapsed;
            public bool Legacy;                  // veteran: seen as an old character
            /// <summary>
            /// Both values start at -1 and stay there until SavePos writes a position.
            /// </summary>
            public float X = -1, Y = -1;         // panel position on his screen
            // Named facts from the steps: "done:camp" = the camp step is done, "read:ward" = its
            // card was read. Seen = cards already shown, "card:build".
            public List<string> Flags = new List<string>();
            /// <summary>
            /// Keys carry a prefix, such as "card:death" or "step:camp". ShowDue adds a key when
            /// the card is shown, not when it is closed.
            /// </summary>
            public List<string> Seen = new List<string>();
            public List<string> Skipped = new List<string>();   // step ids the player skipped
        }

        /// <summary>
        /// The save for the player in _for. Load and StartForTest replace the whole object rather
        /// than editing it.
        /// </summary>
        static Save _save = new Save();
        static Player _for;                      // player the save above belongs to
        /// <summary>
        /// Until this runs, _on is null and On reads true, so the tour and the cards behave as
        /// enabled.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            _on = config.Bind("Hud", "FirstSteps", true,
                "The First steps tour for new characters and the one-time tip cards (first death, first level sync...). Off hides both; /tour on and the Adventure Guide's How it works tab still work");
        }
        static ConfigEntry<bool> _on;
        public static ConfigEntry<bool> Cfg => _on;
        /// <summary>
        /// A missing config entry counts as on.
        /// </summary>
        public static bool On => _on == null || _on.Value;

        /// <summary>
        /// Load and Reset bump it too, not only writes, so a reader comparing versions also notices
        /// a switch of character.
        /// </summary>
        public static int Version { get; private set; }   // bumps when the save changes

        /// <summary>
        /// Binds the save to p, starts from a fresh Save, and replaces it with the stored JSON when
        /// there is any. If the JSON cannot be read, a warning is logged and the fresh save is
        /// kept, so Started is false and the next poll runs Start again.
        /// </summary>
        static void Load(Player p)
        {
            _for = p;
            _save = new Save();
            if (p.m_customData.TryGetValue(SaveKey, out var raw) && !string.IsNullOrEmpty(raw))
            {
                // DeserializeObject returns null for the JSON text "null", and the fallback keeps
                // a usable save in that case.
                try { _save = JsonConvert.DeserializeObject<Save>(raw) ?? new Save(); }
                catch (Exception e) { Plugin.Log.LogWarning("First steps: save unreadable: " + e.Message); }
            }
            // A stored "Flags": null would leave the list null. These three lines restore empty
            // lists so every Contains call elsewhere can skip a null check.
            if (_save.Flags == null) _save.Flags = new List<string>();
            if (_save.Seen == null) _save.Seen = new List<string>();
            if (_save.Skipped == null) _save.Skipped = new List<string>();
            // Queued requests belong to the previous character, so they are dropped.
            Waiting.Clear();
            Version++;
        }

        /// <summary>
        /// Writes the whole save as one compact JSON string into the bound player's custom data.
        /// With no bound player it does nothing, and Version stays unchanged.
        /// </summary>
        static void Persist()
        {
            if (_for == null) return;
            _for.m_customData[SaveKey] = JsonConvert.SerializeObject(_save, Formatting.None);
            Version++;
        }

        /// <summary>
        /// Returns false only when there is no local player. Otherwise it reloads whenever the
        /// local player differs from the bound one, so each public entry point works on the right
        /// character's save.
        /// </summary>
        static bool Ready()
        {
            var p = Player.m_localPlayer;
            if (p == null) return false;
            if (_for != p) Load(p);          // added after the character was picked, or a new one
            return true;
        }

        /// <summary>
        /// Does not call Ready, so it reads whatever save is loaded, and it is false before any
        /// player has been bound.
        /// </summary>
        public static bool Has(string flag)
            => _for != null && _save.Flags.Contains(flag);

        /// <summary>
        /// Duplicates are ignored, so the poll can report the same fact every half second without
        /// growing the list or rewriting the save.
        /// </summary>
        public static void Note(string flag)
        {
            if (!Ready() || _save.Flags.Contains(flag)) return;
            _save.Flags.Add(flag);
            Log.Add("flag " + flag);
            Persist();
        }

        /// <summary>
        /// The key includes its prefix, as in Seen("card:rested").
        /// </summary>
        public static bool Seen(string key)
            => _for != null && _save.Seen.Contains(key);

        /// <summary>
        /// Skips Ready. Its only caller, ShowDue, runs after Tick or TestTick has already bound the
        /// player.
        /// </summary>
        static void MarkSeen(string key)
        {
            if (_save.Seen.Contains(key)) return;
            _save.Seen.Add(key);
            Persist();
        }

        // ---- called from the mod's events ------------------------------------

        // True for a character that was already past the first levels when the tour first saw it.
        public static bool Legacy => _save.Legacy;

        /// <summary>
        /// The setter saves on every assignment, including one that does not change the value.
        /// </summary>
        public static bool Collapsed
        {
            get => _save.Collapsed;
            set { _save.Collapsed = value; Persist(); }
        }

        /// <summary>
        /// Returns (-1, -1) until SavePos has stored a position.
        /// </summary>
        public static UnityEngine.Vector2 SavedPos => new UnityEngine.Vector2(_save.X, _save.Y);

        public static void SavePos(UnityEngine.Vector2 pos)
        {
            _save.X = pos.x;
            _save.Y = pos.y;
            Persist();
        }

        /// <summary>
        /// Requires all five conditions. For example, once all seven steps are done, Current is
        /// null, so Active is false even though the tour was never dismissed.
        /// </summary>
        public static bool Active => On && _for != null && _save.Started && !_save.Off && Current != null;

        /// <summary>
        /// A skipped step counts as done, whether it was finished through a "done:" flag or added
        /// to the skip list.
        /// </summary>
        public static bool IsDone(Step s) => _save.Skipped.Contains(s.Id) || _save.Flags.Contains("done:" + s.Id);
        public static bool IsSkipped(Step s) => _save.Skipped.Contains(s.Id);
        /// <summary>
        /// Counts steps done or skipped in any order. If "bank" finishes before "spells", DoneCount
        /// includes it while Current is still "spells".
        /// </summary>
        public static int DoneCount => Steps.Count(IsDone);
        /// <summary>
        /// The first unfinished step in list order, or null when every step is done or skipped.
        /// </summary>
        public static Step Current => Steps.FirstOrDefault(s => !IsDone(s));

        /// <summary>
        /// The id is not checked against Steps. Skipping an id twice has no effect.
        /// </summary>
        public static void Skip(string id)
        {
            if (!Ready() || _save.Skipped.Contains(id)) return;
            _save.Skipped.Add(id);
            Log.Add("skip " + id);
            Persist();
        }

        /// <summary>
        /// Does nothing when the tour is already complete.
        /// </summary>
        public static void SkipCurrent()
        {
            var s = Current;
            if (s != null) Skip(s.Id);
        }

        // A world NPC opened a window: the bank, mail, a trainer, a vendor, the auction house.
        // The goals underneath the steps read this instead of each window knowing about onboarding.
        public static void NpcOpened(string role)
        {
            // Unknown roles are ignored. The "bank" and "mail" flags are the two that the Bank and
            // mail step's Done predicate checks.
            switch (role)
            {
                case "banker": Note("bank"); break;
                case "mailbox": Note("mail"); break;
                case "trainer": Note("trainer"); break;
                case "vendor": Note("vendor"); break;
                case "auctioneer": Note("auction"); break;
            }
        }

        // A card-only step finishes when its card closes.
        public static void Read(string id)
        {
            // Only steps flagged Read, hearth and ward, record a "read:" flag. For example,
            // Read("hearth") notes "read:hearth", which finishes the hearth step on the next
            // Advance. For any other id, nothing is recorded.
            if (Steps.Any(s => s.Id == id && s.Read)) Note("read:" + id);
        }

        /// <summary>
        /// Hides the tour but keeps pending tip cards. Only requests whose key starts with "step:"
        /// are removed.
        /// </summary>
        public static void Dismiss()
        {
            if (!Ready()) return;
            _save.Off = true;
            // The queue is rebuilt from a list so the kept cards stay in their original order.
            var keep = Waiting.Where(c => !c.Key.StartsWith("step:", StringComparison.Ordinal)).ToList();
            Waiting.Clear();
            foreach (var c in keep) Waiting.Enqueue(c);
            Log.Add("off");
            Persist();
        }

        /// <summary>
        /// Because this also sets Started, a later Tick does not run Start for this save, so the
        /// veteran check is not made and "step:camp" is not marked seen.
        /// </summary>
        public static void Resume()
        {
            if (!Ready()) return;
            _save.Off = false;
            _save.Started = true;
            Log.Add("on");
            Persist();
        }

        // /tour reset: forget this character's tour so it plays again.
        public static void Reset()
        {
            // Removes this character's save and the separate welcome marker, then loads the now
            // empty save. Started becomes false, so the next poll runs Start again and decides
            // newcomer or veteran from the current level.
            var p = Player.m_localPlayer;
            if (p == null) return;
            p.m_customData.Remove(SaveKey);
            p.m_customData.Remove("ValheimMMO.Welcomed");
            Load(p);
            // The log is cleared after Load so the fresh save starts with an empty history. Load
            // has already bumped Version once, and the next line bumps it again.
            Log.Clear();
            Version++;
        }

        // ---- the moment of truth and the polling -------------------------------

        static float _next;

        // Called every frame. Kept cheap: the poll itself is twice a second.
        public static void Tick()
        {
            // With no local player, the save is unbound and the queue is emptied, so the next
            // character starts from its own data.
            var p = Player.m_localPlayer;
            if (p == null) { _for = null; Waiting.Clear(); return; }
            // The save is rebound on every frame, before the pacing check, so Has, Seen and the
            // properties never read another character's save for more than one frame.
            if (_for != p) Load(p);

            if (Time.time < _next) return;
            _next = Time.time + PollEvery;
            // Nothing is polled during the intro, while teleporting, or before the HUD exists. The
            // pacing slot is still used, so the next try comes half a second later.
            if (!InWorld(p)) return;

            // Start runs at the first poll in the world, not at load, so the level it reads is the
            // loaded character's.
            if (!_save.Started) Start(p);
            TickNow(p);
        }

        // The poll and the advancing, without the frame pacing. Tick calls it twice a second;
        // TestTick calls it by hand, so a test does not wait half a second per assertion.
        public static void TickNow(Player p)
        {
            // Poll runs first so flags it notes count in this Advance. ShowDue runs last so a card
            // queued in this same pass can show at once.
            Poll(p);
            Advance(p);
            // With tips switched off, nothing is shown, but cards already queued stay in the
            // queue.
            if (On) ShowDue(p);
        }

        /// <summary>
        /// Requires the game and HUD to exist, the intro to be over, and no teleport in progress.
        /// </summary>
        static bool InWorld(Player p)
            => Game.instance != null && !Game.instance.InIntro(true)
            && !p.IsTeleporting() && Hud.instance != null;

        // The character's first real moment: decide veteran or newcomer, once.
        static void Start(Player p)
        {
            // Runs once per save, since Started is saved. For example, a level 6 character becomes
            // a veteran with the tour off and all 14 card keys marked seen, while a level 5
            // character gets the tour and a 10 second quiet start.
            _save.Started = true;
            if (ProgressionData.Get(p).Level > NewbieLevel)
            {
                _save.Legacy = true;
                _save.Off = true;                       // the tour is not for him
                // With every card key seen, Fire never queues a tip card for a veteran. Step cards
                // are held back by Off instead.
                foreach (var id in CardIds) _save.Seen.Add("card:" + id);
            }
            else
            {
                // Because "step:camp" is already in Seen, Advance never queues a card for the
                // first step.
                _save.Seen.Add("step:camp");            // the first step shows itself as the hint
                // Give the character's first screen time to look around before the first
                // thing asks for attention.
                _cardAfter = Time.time + 10f;
            }
            // The log line shows which branch ran: "start legacy" for a veteran, "start" for a
            // newcomer.
            Log.Add(_save.Legacy ? "start legacy" : "start");
            Persist();
        }

        // Test support: one poll now, starting the tour first if it has not started.
        public static void TestTick()
        {
            // Works like Tick without the half-second pacing and without the InWorld check.
            var p = Player.m_localPlayer;
            if (p == null) return;
            if (_for != p) Load(p);
            if (!_save.Started) Start(p);
            TickNow(p);
        }

        // Test support: read the save again from the character.
        public static void TestReload()
        {
            // Rereads the save from the character without touching the log or _cardAfter.
            var p = Player.m_localPlayer;
            if (p != null) Load(p);
        }

        // Test support: a fresh, started save, as a newcomer or as a veteran.
        public static void StartForTest(bool newcomer)
        {
            // Starts from an empty save, so earlier flags, seen cards and skips are dropped.
            // _cardAfter is left as it is.
            if (!Ready()) return;
            _save = new Save { Started = true };
            if (!newcomer)
            {
                _save.Legacy = true;
                _save.Off = true;
                foreach (var id in CardIds) _save.Seen.Add("card:" + id);
            }
            Waiting.Clear();
            Persist();
        }

        // Marks the steps whose goal is reached, then queues the current step's card once.
        static void Advance(Player p)
        {
            // Every step is checked, not only the current one, so a goal reached early is
            // recorded. Steps are marked done even for a veteran or a dismissed tour; only the
            // toast depends on those settings.
            foreach (var s in Steps)
            {
                // A step without a Done predicate is never marked here. It can only be skipped.
                if (IsDone(s) || s.Done == null || !s.Done(p)) continue;
                _save.Flags.Add("done:" + s.Id);
                Log.Add("done " + s.Id);
                Persist();
                if (On && !_save.Off && _save.Started)
                    Toast.Show("First steps: " + s.Title + " done", Theme.Good, 3f);
            }
            var cur = Current;
            // No step card is queued while tips are off, the tour is hidden, the tour has not
            // started, or every step is done.
            if (!On || _save.Off || !_save.Started || cur == null) return;
            var key = "step:" + cur.Id;
            // The card is queued once: after ShowDue marks its key seen, the same step never
            // queues again, even if its card was closed unread.
            if (_save.Seen.Contains(key) || Queued(key)) return;
            // The heading numbers the step from 1. For example, hearth is third of seven steps:
            // "First steps 3 of 7: Your Hearthstone". Closing the card calls Read, which does
            // nothing for steps not flagged Read.
            Enqueue(new CardRequest
            {
                Key = key,
                Topic = cur.Topic,
                Head = string.Format("First steps {0} of {1}: {2}", Steps.IndexOf(cur) + 1, Steps.Count, cur.Title),
                Closed = () => Read(cur.Id),
            });
        }

        // ---- cards ----------------------------------------------------------------

        static void Poll(Player p)
        {
            // Veterans note nothing and fire nothing here.
            if (_save.Legacy) return;
            // These five flags are noted even while tips are off or before Start, so tour steps
            // can still complete in the background.
            if (SpellbookPanel.IsOpen) Note("spellbook");
            if (SkillsPanel.IsOpen) Note("skills");
            if (LearnedProfession(p)) Note("prof_learned");
            // A trade just learned at skill 1 does not count. The best skill must have risen at
            // least 0.001 above 1.
            if (ProfessionLevel(p) >= 1.001f) Note("prof_used");
            if (ValheimMMO.Territory.TerritoryClient.Wards > 0) Note("ward_built");
            // Tip cards fire only when tips are on and the save has started, as the existing
            // comment says.
            if (On && _save.Started)             // cards only from here on, not the steps
            {
                int level = ProgressionData.Get(p).Level;
                if (p.InPlaceMode()) Fire("build");
                if (MasteryTrees.TotalPoints(p) > 0) Fire("talents");
                if (LevelSync.Active(p) || MentoredByPartyMember(p)) Fire("sync");
                // Fires only while not all zones are open and the character has reached the
                // current cap.
                if (!OpenZones.All && level >= OpenZones.LevelCap) Fire("cap");
                if (PartyManager.HasInvite) Fire("party");
                if (FinderPanel.IsOpen || FinderClient.Queued) Fire("finder");
                if (RestedXp.Bank(p) > 0) Fire("rested");
                if (DeathSystem.IsSpirit(p)) Fire("death");
                if (InForeignWard(p)) Fire("foreignward");
                if (MailPanel.IsOpen) Fire("mail");
                if (AuctionPanel.IsOpen) Fire("auction");
                // Fires at skill 2, one full point above the starting skill of 1.
                if (ProfessionLevel(p) >= 2f) Fire("proflevel");
            }
        }

        /// <summary>
        /// True when the character knows any gathering profession, any crafting profession,
        /// Cooking, or First Aid.
        /// </summary>
        static bool LearnedProfession(Player p)
            => Professions.Gathering.Learned(p).Count > 0 || Professions.Crafting.LearnedCrafts(p).Count > 0
            || Professions.Crafting.Knows(p, "Cooking") || Professions.Crafting.Knows(p, "FirstAid");

        /// <summary>
        /// The highest skill among every gathering profession, every crafting profession, Cooking
        /// and First Aid the character knows. Returns 0 when none is known.
        /// </summary>
        static float ProfessionLevel(Player p)
        {
            float best = 0f;
            foreach (var g in Professions.Gathering.Learned(p)) best = Mathf.Max(best, Professions.Gathering.Skill(p, g));
            foreach (var c in Professions.Crafting.LearnedCrafts(p)) best = Mathf.Max(best, Professions.Crafting.Skill(p, c));
            foreach (var s in new[] { "Cooking", "FirstAid" })
                if (Professions.Crafting.Knows(p, s)) best = Mathf.Max(best, Professions.Crafting.Skill(p, s));
            return best;
        }

        /// <summary>
        /// A linear scan of the queue by key. It prevents the same card being queued twice while it
        /// waits.
        /// </summary>
        static bool Queued(string key) => Waiting.Any(c => c.Key == key);

        /// <summary>
        /// The only path into the queue. Each request is also written to the log as "queue" plus
        /// its key.
        /// </summary>
        static void Enqueue(CardRequest req)
        {
            Waiting.Enqueue(req);
            Log.Add("queue " + req.Key);
        }

        // Called by whatever code sees the event happen. Each card is queued once per character.
        public static void Fire(string id)
        {
            // Before Start has run, events are dropped rather than queued, so a card for an event
            // that does not recur is lost. For example, Fire("death") builds the key "card:death"
            // and queues it once.
            if (!On || !Ready() || !_save.Started) return;
            var key = "card:" + id;
            if (_save.Seen.Contains(key) || Queued(key)) return;
            // "build" shows the ward card; closing it counts as reading the ward step.
            var topic = id == "build" ? "ward" : id;
            // Only the build card gets a custom heading. Every other card leaves Head null and
            // Closed unset.
            string head = id == "build" ? "Building? Protect it" : null;
            Action closed = id == "build" ? () => Note("read:ward") : (Action)null;
            Enqueue(new CardRequest { Key = key, Topic = topic, Head = head, Closed = closed });
        }

        /// <summary>
        /// A card shows only when something is queued, no card is on screen, the pacing time has
        /// passed, and Quiet holds. Cards come out oldest first.
        /// </summary>
        static void ShowDue(Player p)
        {
            if (Waiting.Count == 0 || GuidanceHud.CardShowing || Time.time < _cardAfter) return;
            // When the moment is not quiet, the card stays queued and the check repeats on the
            // next poll.
            if (!Quiet(p)) return;                      // a menu or travel: try again in a moment

            var card = Waiting.Dequeue();
            _cardAfter = Time.time + 8f;                // at most one card every 8 seconds
            // Marking the key seen at show time, not at close, means a card shown once never
            // returns, even if the game closes before the player reads it.
            MarkSeen(card.Key);
            Log.Add("show " + card.Key);
            GuidanceHud.ShowCard(card);
        }

        // Show a specific card now. Nothing happens for an unknown topic.
        public static void ShowCard(CardRequest req)
        {
            // Skips the queue, the pacing, the Quiet check and the seen list, so a card shown this
            // way can be shown again.
            if (req == null || TopicOf(req.Topic) == null) return;
            GuidanceHud.ShowCard(req);
        }

        // A card interrupts nothing. Cards wait while the HUD is hidden, the inventory is open,
        // the player is typing, the Welcome window or the big map is open, or during travel.
        static bool Quiet(Player p)
            => Hud.instance != null && !Hud.IsUserHidden() && !InventoryGui.IsVisible()
            && !UiKit.Typing && !WelcomeWindow.IsOpen
            && (Minimap.instance == null || Minimap.instance.m_mode != Minimap.MapMode.Large)
            && !p.IsTeleporting();

        // One short line naming what holds a card back, or null when nothing does, so a test
        // can say why queued cards never showed.
        public static string WaitWhy(Player p)
        {
            // An empty queue returns a reason string, not null. Null means cards are queued and
            // none of the listed checks holds them back.
            if (Waiting.Count == 0) return "nothing queued";
            var why = new List<string>();
            if (GuidanceHud.CardShowing) why.Add("a card is showing");
            // The remaining wait is printed to one decimal place, as in "3.2 s after the last
            // card".
            if (Time.time < _cardAfter) why.Add($"{_cardAfter - Time.time:0.0} s after the last card");
            if (Hud.instance == null) why.Add("no HUD");
            else if (Hud.IsUserHidden()) why.Add("HUD hidden");
            if (InventoryGui.IsVisible()) why.Add("inventory open");
            if (UiKit.Typing) why.Add("typing");
            if (WelcomeWindow.IsOpen) why.Add("welcome window open");
            if (Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large) why.Add("big map open");
            if (p != null && p.IsTeleporting()) why.Add("teleporting");
            // Tips being off is included because ShowDue is not called at all while they are off.
            if (!On) why.Add("tips off");
            return why.Count == 0 ? null : string.Join(", ", why.ToArray());
        }

        // Test support: close whatever owns the mouse (the bag, the big map, the Welcome panel)
        // so a card can show.
        public static void TestCalm()
        {
            // Clears each condition Quiet checks that this code can close, then zeroes the pacing
            // time so the next ShowDue can show a card at once.
            if (InventoryGui.IsVisible()) InventoryGui.instance?.Hide();
            if (Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large)
                Minimap.instance.SetMapMode(Minimap.MapMode.Small);
            if (WelcomeWindow.IsOpen) WelcomeWindow.Close();
            _cardAfter = 0f;
        }

        /// <summary>
        /// The keys of waiting cards, oldest first.
        /// </summary>
        public static string[] QueuedKeys => Waiting.Select(c => c.Key).ToArray();

        // Test support: play an event's reaction without its real trigger.
        public static void TestEvent(string name)
        {
            // "fire:death" calls Fire("death"). Any other name, such as "sold", is noted as a
            // flag.
            if (name.StartsWith("fire:")) Fire(name.Substring(5));
            else Note(name);
        }

        // ---- step definitions -------------------------------------------------

        public static readonly List<Step> Steps = new List<Step>
        {
            new Step
            {
                // List order is tour order and decides the "n of 7" numbering. Hints are lambdas,
                // so each reading reflects the current flags.
                Id = "camp", Title = "Meet the camp", Topic = "camp",
                Hint = () => "Follow the gold marker: Sigrun, your class trainer, Astrid and Bjorn",
                Done = p => QuestDone(p, "q_camp"),
            },
            new Step
            {
                Id = "spells", Title = "Open your spellbook", Topic = "spells",
                Hint = () => "Press " + Key(Plugin.SpellbookKey) + " and look at your abilities",
                Done = p => Has("spellbook"),
            },
            new Step
            {
                Id = "hearth", Title = "Your Hearthstone", Topic = "hearth", Read = true,
                Hint = () => "Read how to get home fast: /hearth",
                Done = p => Has("read:hearth"),
            },
            new Step
            {
                Id = "gold", Title = "Gold and vendors", Topic = "gold",
                Hint = () => Line(Has("sold"), "Sell something to a vendor (Astrid, the Sell tab)") + "\n" + Line(Has("bought"), "Buy some food"),
                Done = p => Has("sold") && Has("bought"),
            },
            new Step
            {
                Id = "bank", Title = "Bank and mail", Topic = "bank",
                Hint = () => Line(Has("bank"), "Talk to Gudrun, the Banker") + "\n" + Line(Has("mail"), "Talk to Solvi, the Postmaster"),
                Done = p => Has("bank") && Has("mail"),
            },
            new Step
            {
                Id = "prof", Title = "Professions", Topic = "prof",
                Hint = () => Line(QuestDone(Player.m_localPlayer, "q_tour_trade2") || Has("prof_learned"), "Do Sigrun's errand: Your First Trade")
                    + "\n" + Line(Has("prof_learned"), "Learn your first trade from Hilda (it is free)")
                    + "\n" + Line(Has("prof_used"), "Gather or craft something once")
                    + "\n" + Line(Has("skills"), "Open the Skills tab (" + Key(Plugin.PanelKey) + ")"),
                Done = p => Has("prof_learned") && Has("prof_used") && Has("skills"),
            },
            new Step
            {
                Id = "ward", Title = "Wards", Topic = "ward", Read = true,
                Hint = () => "Read what a ward protects. Build one when you have the wood, stone and resin",
                Done = p => Has("ward_built") || Has("read:ward"),
            },
        };

        /// <summary>
        /// A finished sub-goal keeps its bullet, gains " (done)", and is tinted in the success
        /// colour.
        /// </summary>
        static string Line(bool done, string text)
            => done ? Theme.Tint("· " + text + " (done)", Theme.HexGood) : "· " + text;

        /// <summary>
        /// Topic ids match each step's Topic and each card's topic, and TopicOf looks them up here.
        /// Lines are functions, so the text is rebuilt from current settings and player state each
        /// time it is read, and null lines are removed where a clause is optional.
        /// </summary>
        public static readonly List<Topic> Topics = new List<Topic>
        {
            new Topic { Id = "camp", Title = "Meet the camp", Group = GroupSteps, Lines = () => new List<string>
            {
                "Sigrun, the Elder, waits by the great fire. Follow the " + Theme.Tint("gold marker", Theme.HexGold) + " on your minimap.",
                "She sends you to your class trainer (new abilities), Astrid the Quartermaster (a shop that also repairs) and Bjorn the Huntmaster (hunting work).",
                Theme.Tint("<b>!</b>", Theme.HexGold) + " over someone is a new quest, " + Theme.Tint("<b>?</b>", Theme.HexGold) + " is one to hand in. Your quests are listed on the right of the screen.",
                "The Adventure Guide (" + Theme.Tint("<b>" + AdventureGuidePanel.KeyLabel + "</b>", Theme.HexGold) + ") shows what to do next, and its How it works tab keeps all of these cards.",
            } },

            new Topic { Id = "spells", Title = "Your abilities", Group = GroupSteps, Lines = () => new List<string>
            {
                "Press " + Key(Plugin.SpellbookKey) + " to open your spellbook. Your abilities live on the action bar at the bottom: keys "
                    + Theme.Tint("<b>" + WowHud.ActionBar.Bar1KeyText(0) + " to " + WowHud.ActionBar.Bar1KeyText(9) + "</b>", Theme.HexGold) + ".",
                "Drag an ability from the spellbook onto a slot to put it where you want it.",
                Progression.Leveling.EvenRanks
                    ? "Your class trainer teaches new abilities and ranks at every even level, for gold: a little at first, more as you rise. A green notice tells you when something is ready."
                    : "Your class trainer teaches more as you level up. A green notice tells you when something is ready.",
                Progression.Leveling.WeaponSkills ? string.Format("Every weapon type has a weapon skill, up to {0} times your level. It rises as you fight with that weapon; below the top you miss more often.", Progression.Leveling.SkillPerLevel) : null,
                IsThul() ? "As a Thul you start every fight with no Renown. Deeds fill it: your critical hits, kills, blocks and heals, Raven-Feeder, and the deeds of your party around you. It fades when nothing happens for a while." : null,
                IsThul() ? "Each deed also sets a stave in the three pips on your Renown bar: Iron, Blood, Mead or Night. A full line is spoken with Speak the Verse: the first stave decides the verse, and staves that match it make it stronger. Hover the pips to read the line." : null,
            }.Where(l => l != null).ToList() },

            new Topic { Id = "hearth", Title = "Your Hearthstone", Group = GroupSteps, Lines = HearthLines },

            new Topic { Id = "gold", Title = "Gold and vendors", Group = GroupSteps, Lines = () => new List<string>
            {
                "Money is gold, silver and copper: 100 copper make a silver, 100 silver a gold. It weighs nothing and you keep it when you die.",
                "Astrid, the Quartermaster, sells food, torches and supplies on the Buy tab, buys your spare gear and loot on the Sell tab, and repairs worn gear."
                    + (QuickUi.BuybackServer.Enabled ? string.Format(" The last {0} things you sold stay on the Buyback tab.", 12) : ""),
                Currency.ValuableMarket.Enabled
                    ? "Quartermasters and Valheim's traders both buy valuables (Amber, Ruby, necklaces) at one realm price. It falls as more are sold and recovers in about a day."
                    : "Quartermasters and Valheim's traders both buy valuables (Amber, Ruby, necklaces), up to a daily limit.",
                Currency.EconomyLevers.CreatureTypes ? "Outlaws, draugr, fulings and other folk carry coins. Animals and beasts carry none, but often leave trade goods that a quartermaster buys." : null,
                "A good name in a camp lowers its quartermaster's prices.",
                "Food heals you over time and keeps your stamina up: buy some before you set out.",
            }.Where(l => l != null).ToList() },

            new Topic { Id = "bank", Title = "Bank, mail and auctions", Group = GroupSteps, Lines = () => new List<string>
            {
                string.Format("Gudrun, the Banker, keeps your bank: {0} free slots, with more to buy. Every camp has a banker, and your bank is the same in all of them.", 16),
                "Solvi, the Postmaster, runs the mailbox. Send items or gold to any player, and collect what is sent to you. A letter costs " + Gold(Money(Social.MailServer.Postage)) + " postage.",
                "The auction house is in " + Theme.Tint("Jarlsheim", Theme.HexGold) + ", the capital, far from here. Players sell to each other there. You do not need it yet: its card appears when you first open it.",
            } },

            new Topic { Id = "prof", Title = "Professions", Group = GroupSteps, Lines = ProfessionLines },

            new Topic { Id = "ward", Title = "Wards", Group = GroupSteps, Lines = WardLines },

            new Topic { Id = "talents", Title = "Mastery points", Group = GroupLater, Lines = () => new List<string>
            {
                "You have your first mastery point. Press " + Key(Plugin.MasteryKey) + " to open your mastery tree and spend it on a talent.",
                string.Format("You get a point for every level from level {0}.", 10),
                "Changed your mind? A camp quartermaster resets your points for gold. Each reset costs more than the last, and the price falls back over a day. Under level 10 it is free.",
            } },

            new Topic { Id = "sync", Title = "Level sync", Group = GroupLater, Lines = () => new List<string>
            {
                "In some fights a player far above the content is scaled down to its level: your stats, gear and abilities. That way nobody carries a group alone.",
                "It only ever lowers you. Your rewards stay at your own level: XP, coins and loot.",
                string.Format("It ends {0:0} seconds after the fight or the area is over.", LevelSync.GraceCfg?.Value ?? 10f),
                string.Format("A friend {0} or more levels above you in your party can also choose to mentor you: they sync down to your level for as long as they keep it on.", Mentor.MentorServer.MinGap),
            } },

            new Topic { Id = "cap", Title = "The level cap", Group = GroupLater, Lines = () => new List<string>
            {
                string.Format("The realm is open to level {0}. You earn no more XP past it until the next zone opens.", OpenZones.LevelCap),
                "Everything open is still worth doing: dungeons, quests, crafting, gold and reputation.",
                "The Adventure Guide (" + Theme.Tint("<b>" + AdventureGuidePanel.KeyLabel + "</b>", Theme.HexGold) + ") shows what is open and what comes next.",
            } },

            new Topic { Id = "locked", Title = "A closed zone", Group = GroupLater, Lines = () => new List<string>
            {
                "This zone is not open yet. You are turned back at its edge. Stay, and the server sends you back to a camp.",
                "The sea is shared: ships can sail past. Only the land of a closed zone is shut.",
                "The Adventure Guide (" + Theme.Tint("<b>" + AdventureGuidePanel.KeyLabel + "</b>", Theme.HexGold) + ") shows which zones are open.",
            } },

            new Topic { Id = "party", Title = "Parties", Group = GroupLater, Lines = () => new List<string>
            {
                string.Format("A party holds up to {0} players, a raid up to {1}. Accept to join.", 5, 30),
                "Press " + Key(Plugin.PartyKey) + " for the party window: invite, promote, and the loot rules (the leader chooses). Chat to the party with /p.",
                "Press " + Key(Plugin.FriendsKey) + " for your friends: add players by name and invite them.",
            } },

            new Topic { Id = "finder", Title = "The group finder", Group = GroupLater, Lines = () => new List<string>
            {
                "The finder puts you in a group for a dungeon or raid. Open it at a dungeon's stone with " + Vk("$KEY_AltPlace") + " + " + Vk("$KEY_Use") + ", or type /finder.",
                "Pick the roles you will fill (tank, healer, damage) and join. You must stand near the entrance to join; after that you can go about your business.",
                "When a group is found, accept the ready check. Then you are summoned to the entrance. Declining or missing the check blocks the finder for a short while.",
            } },

            new Topic { Id = "rested", Title = "Rested XP", Group = GroupLater, Lines = RestedLines },

            new Topic { Id = "death", Title = "Death", Group = GroupLater, Lines = DeathLines },

            new Topic { Id = "foreignward", Title = "Someone else's ward", Group = GroupLater, Lines = () => new List<string>
            {
                "You are standing in a ward that is not yours. Its owner decides what visitors may do inside it.",
                "Strangers can usually walk through, but not build, open chests or use doors. The owner can allow more to their party and guild.",
                "If something is refused, the message names the ward's owner.",
            } },

            new Topic { Id = "realmtrip", Title = "Realm trips", Group = GroupLater, Lines = () => new List<string>
            {
                "Realms are separate worlds on one account. A trip never starts by itself: only a Yes travels, and Stay here always works.",
                "Your character is saved before you leave. While you visit, a bar shows where you are, with a Go home button. Home always takes you back.",
                "Trips are limited per hour, and you cannot drop items while visiting. In a party, the leader can take everyone or go alone.",
            } },

            new Topic { Id = "mail", Title = "Mail", Group = GroupLater, Lines = () => new List<string>
            {
                string.Format("A letter can carry gold and up to {0} items. Postage is {1} a letter.", Social.MailServer.MaxItems, Gold(Money(Social.MailServer.Postage))),
                string.Format("Cash on delivery: set a price (up to {0}), and the receiver pays it to take the items. It goes to you. Refused or not taken within {1} days, it comes back to you.", Gold(Money(Currency.EconomyRules.CodMax)), Currency.EconomyRules.CodExpireDays),
                string.Format("Mail is kept {0} days. Unclaimed items go back to the sender. Auction sales and refunds arrive by mail too.", Social.MailServer.ExpireDays),
            } },

            new Topic { Id = "auction", Title = "The auction house", Group = GroupLater, Lines = () => new List<string>
            {
                "Every auctioneer opens the same house, for the whole realm. Browse, Sell and My auctions are its tabs.",
                "To sell, set a starting bid, an optional buyout and " + Social.AuctionServer.DurationText + ".",
                "The deposit is a share of what a vendor pays for the item: the longer the listing, the bigger the share. You get it back with the price when the item sells, and lose it when it does not. Bind on Pickup and soulbound items cannot be listed.",
                string.Format("The house keeps {0}% of a sale. You can list up to {1} items. Items and gold arrive by mail.", Social.AuctionServer.CutPercent, Social.AuctionServer.MaxListings),
            } },

            new Topic { Id = "proflevel", Title = "Your skill grew", Group = GroupLater, Lines = () => new List<string>
            {
                "Skill goes from 1 to 300. Each profession has a rank, and a rank has a skill cap. At the cap, skill stops rising until you train the next rank at a profession trainer.",
                "What you make or gather has a colour against your skill: " + Theme.Tint("orange", "#ff8a2b") + " always teaches, " + Theme.Tint("yellow", "#ffd23f") + " three times in four, " + Theme.Tint("green", "#5fd35f") + " one time in four, " + Theme.Tint("gray", "#9d9d9d") + " never. Look for it in the crafting window and on resource nodes.",
                string.Join("\n", Enumerable.Range(0, Professions.ProfessionRanks.Names.Length).Select(i =>
                    string.Format("{0}: skill up to {1:0}", Professions.ProfessionRanks.Names[i], Professions.ProfessionRanks.Caps[i])
                    + (i == 0 ? "" : string.Format(", level {0}, {1}", Professions.ProfessionRanks.Levels[i], Money(Professions.ProfessionRanks.Prices[i])))).ToArray()),
                "A higher skill means extra yield and rare finds when gathering, and better rarity on what you craft.",
            } },
        };

        /// <summary>
        /// A missing config entry, or a key set to None, reads as a muted "(no key set)" instead of
        /// a blank.
        /// </summary>
        static string Key(ConfigEntry<KeyCode> e) => Key(e?.Value ?? KeyCode.None);
        static string Key(KeyCode k)
            => k == KeyCode.None ? Theme.Tint("(no key set)", Theme.HexMuted)
                : Theme.Tint("<b>" + WowHud.ActionBar.KeyLabel(k) + "</b>", Theme.HexGold);

        static string Gold(string s) => Theme.Tint("<b>" + s + "</b>", Theme.HexGold);

        // A Valheim action and whatever it is bound to now.
        static string Vk(string token)
        {
            // When localization is missing, returns an empty string, or returns the token
            // unchanged, the token is shown without its prefix. For example, "$KEY_Use" shows as
            // "Use".
            string bound = Localization.instance != null ? Localization.instance.Localize(token) : token;
            return Theme.Tint("<b>" + (string.IsNullOrEmpty(bound) || bound == token ? token.Replace("$KEY_", "") : bound) + "</b>", Theme.HexGold);
        }

        /// <summary>
        /// Formats a copper amount with the shared currency formatter, using the same false flag as
        /// the price line in WardLines.
        /// </summary>
        static string Money(long copper) => Currency.Economy.Format(copper, false);

        /// <summary>
        /// Reads the class id of the local player. It is false when there is no local player.
        /// </summary>
        static bool IsThul()
            => Player.m_localPlayer != null && ProgressionData.Get(Player.m_localPlayer).ClassId == "thul";

        // The action-bar key the player gave this slot, e.g. "V", "Backspace", "Mouse 4".
        // "" when no slot holds it: every caller falls back to plain words.
        static string SlotKeyOf(string raw)
        {
            // Scans 40 slots as four bars of ten. For example, slot 23 is looked up as bar 2,
            // position 3. The first match wins.
            var p = Player.m_localPlayer;
            if (p == null) return "";
            for (int slot = 0; slot < 40; slot++)
            {
                if (WowHud.ActionBar.SlotRaw(p, slot) == raw)
                    return WowHud.ActionBar.BarKeyText(slot / 10, slot % 10);
            }
            return "";
        }

        // The Hearthstone card, with the player's own key and home in it. Built each time it
        // is asked for, so a new home or a changed setting shows.
        static List<string> HearthLines()
        {
            // Read each time the card is built. The cast time falls back to 10 seconds and the
            // cooldown to 30 minutes when their config entries are null.
            string where = QuickWins.Hearthstone.HomeName;
            string key = SlotKeyOf("M:hearthstone");
            float cast = QuickWins.Hearthstone.CastSeconds?.Value ?? 10f;
            float cooldown = QuickWins.Hearthstone.CooldownMinutes?.Value ?? 30f;
            var lines = new List<string>
            {
                "Your Hearthstone takes you home. It is bound to " + Gold(where) + " now.",
                string.Format("Use it from your action bar ({0}) or type /hearth. It is a {1:0} second cast: moving, a hit or combat breaks it. After that it needs {2:0} minutes to cool down.",
                    key.Length > 0 ? Theme.Tint("<b>" + key + "</b>", Theme.HexGold) : "its slot",
                    cast, cooldown),
                "It does not work in dungeons, raids or battlegrounds, or on a ship or a mount.",
                "To make another camp your home, talk to a quest giver there and choose " + Gold("Make this your home") + ".",
            };
            // The bed sentence appears only while bed binding is enabled.
            if (QuickWins.Hearthstone.BedOn)
                lines.Add("You can also bind it to your own bed, inside a ward where you may build: " + Vk("$KEY_AltPlace") + " + " + Vk("$KEY_Use") + " on the bed.");
            return lines;
        }

        // The profession card, built from the rules: the ranks come from ProfessionRanks, the
        // primary count from ProfessionSwitches, the spec skill from ProfessionData.
        static List<string> ProfessionLines()
        {
            // The last line uses rank 0's name and skill cap, so it describes the first rank only.
            var names = Professions.ProfessionRanks.Names;
            return new List<string>
            {
                string.Format("Hilda, the Profession Trainer, teaches trades for a few coins, and your first one is free: Sigrun has a short errand for it (Your First Trade). You can know {0} {1}, gathering and crafting together; unlearn one at the trainer to switch (its skill is lost).",
                    Professions.ProfessionSwitches.PrimaryLimit, Gold("primary professions")),
                Gold("Gathering") + " (mining, logging, herbalism, skinning): you rise by gathering, " + Money(500) + " each. They give extra yield and rare finds, and Mining or Logging makes Valheim's Pickaxes and Woodcutting skills rise faster.",
                Gold("Crafting") + " (blacksmithing, leatherworking, tailoring, alchemy, enchanting, engineering): you rise by crafting, " + Money(750) + " each. Better rarity on your gear. Salvage, reforge, enchant and set gems anywhere with your trade's tool in the bags (Hilda sells them); repairs need a bench, and every camp has them.",
                Gold("Crafting for others") + ": in a /trade, they put their gear in the " + Gold("Will not be traded") + " slot; in Salvage & Reforge you enchant it, set or take out a gem, or (as a Jeweler) punch a socket. You pay the materials, it is done when you both press Trade, and the gear never leaves its owner.",
                Gold("Secondary") + ": Cooking, First Aid and Fishing are open to everyone, as many as you like, for " + Money(500) + " each.",
                string.Format("Skill goes up to {0:0} as an {1}. Higher ranks cost gold and a level at the trainer. From skill {2:0} a primary profession can take a specialization, with recipes only it can make.",
                    Professions.ProfessionRanks.Caps[0], names[0], Professions.ProfessionData.SpecSkill),
            };
        }

        // The ward card: the limits and prices are read from the mod's settings, and the price
        // line is dropped while ward prices are off.
        static List<string> WardLines()
        {
            // This character's own cap once the server says so, else the server's configured
            // value, else the floor.
            int max = ValheimMMO.Territory.TerritoryClient.MaxWards > 0
                ? ValheimMMO.Territory.TerritoryClient.MaxWards
                : (ValheimMMO.Territory.TerritoryServer.MaxWards?.Value ?? 3);
            // The side length is fixed at 64, printed without decimals.
            string size = 64f.ToString("0");
            // The price here, read through the level the panel remembers.
            var me = Player.m_localPlayer;
            // Uses the level the ward price client holds when it is positive. Otherwise it uses
            // the player's level, raised to at least 1.
            int lvl = Territory.WardPrice.ClientLevel > 0
                ? Territory.WardPrice.ClientLevel
                : Mathf.Max(1, Progression.ProgressionGuard.LevelOf(me));
            // Null when there is no local player, and then the " Here: ..." clause is left out of
            // the price line.
            string mine = me != null ? Currency.Economy.Format(Territory.WardPrice.Price(lvl, me.transform.position), false) : null;
            // The portal ward radius is rounded to whole metres for the text.
            string rounded = Territory.PortalWard.Radius.ToString("0");
            return new List<string>
            {
                "A ward guards a " + size + " by " + size + " metre square of land around it. Strangers can't build there, open your chests or use your doors. Build outside a ward and anyone can destroy it.",
                "The recipe: " + Gold(Territory.WardRecipe.Describe()) + ", built at a workbench.",
                Territory.WardPrice.On
                    ? "A ward also costs gold: a lot near camps, sites and roads, very little far from them."
                        + (mine != null ? " Here: " + Gold(mine) + "." : "")
                        + " The price shows while you place it. The level 10 quest Mark Your Ground (Gunnhild) gives a " + Gold("Landmark Scroll") + ": half price for your first ward, full price to extend it."
                    : null,
                "A portal outside a ward costs the same and guards " + rounded + " m round itself like a small ward (inside your ward nothing extra). Doors near a portal open for everyone. You can't build on the roads, only beside them.",
                string.Format("You may own {0} wards ({1} built; more with VIP), shared by all your account's characters. Wards can't overlap: one placed edge to edge with another joins it into one ward zone.",
                    Gold(max.ToString()), ValheimMMO.Territory.TerritoryClient.Wards),
                Vk("$KEY_AltPlace") + " + " + Vk("$KEY_Use") + " on your ward sets what your party, your guild and everyone else may do inside.",
            }.Where(l => l != null).ToList();
        }

        // The Rested XP card: the share per 8 hours and the thresholds are the mod's own settings.
        static List<string> RestedLines()
        {
            // The comfort cap falls back to 15 before it is passed in, and the returned fraction
            // is multiplied by 100 for the percentage shown.
            float per8 = Progression.RestedXp.FractionPer8Hours(Progression.RestedXp.MaxComfort?.Value ?? 15) * 100f;
            return new List<string>
            {
                "You are rested: kills give " + Gold("double XP") + " until your rested bank is used up. Quest XP is not doubled.",
                string.Format("You bank rested XP while you are logged out in a camp (every camp counts as an inn: about {0:0.#}% of a level per 8 hours), or in a home with a roof, a fire and your own bed ({1} comfort or more).",
                    per8, Progression.RestedXp.MinComfort?.Value ?? 4),
                string.Format("The bank holds up to {0:0.#} levels. Hover the XP bar to see how much you have.", Progression.RestedXp.MaxLevels?.Value ?? 1.5f),
            };
        }

        // The Death card: the wear percentage is the mod's own setting.
        static List<string> DeathLines()
        {
            // The revive key is formatted once and reused in two lines. DeathWear is a fraction,
            // so a value of 0.1 would print as 10%.
            string key = Key(DeathSystem.ReviveKey);
            var lines = new List<string>();
            lines.Add(string.Format("You keep all your items, but every death wears your equipped gear by {0:0}%. Worn-out gear gives nothing: repair it at a camp quartermaster, or at a camp bench (forge, workbench) if you are a blacksmith.",
                DeathSystem.DeathWear * 100f));
            lines.Add(DeathSystem.RiseText + " Creatures ignore spirits and spirits move faster, but they can't fight or use things.");
            lines.Add(string.Format("Walk back to your body (within {0:0} metres) and press {1} to revive at half health.", 12f, key));
            lines.Add(string.Format("Or press {0} where you rose, or at a camp shrine, for Valkyrie's mercy: you revive at once, with Hel's Chill ({1} to your main stats for {2:0} minutes) and {3:0}% more gear wear.",
                key, Gold("-25%"), 5f, 15f));
            return lines;
        }

        // ---- save ---------------------------------------------------------------

        public static bool Started => _for != null && _save.Started;
        /// <summary>
        /// Reads the loaded save without checking whether a player is bound.
        /// </summary>
        public static bool Off => _save.Off;

        // The log: one line per thing that happened (flags, steps done, cards queued and shown).
        public static readonly List<string> Log = new List<string>();

        // ---- /tour command --------------------------------------------

        public static void RegisterCommands()
        {
            // args[0] is the command word and args[1], lowercased, is the subcommand. A missing
            // subcommand means the bare form.
            new Terminal.ConsoleCommand("tour", "[on|off|skip|list] - the First steps tour for new characters: the current step's card, or hide it, skip a step, bring it back", args =>
            {
                string sub = args.Length >= 2 ? args[1].ToLowerInvariant() : "";
                // Without a local player, the command prints nothing.
                if (Player.m_localPlayer == null || !Ready()) return;
                if (sub == "off") { Dismiss(); args.Context.AddString("The First steps tour is hidden. /tour on brings it back."); return; }
                if (sub == "on") { Resume(); args.Context.AddString("The First steps tour is back."); return; }
                // The reply reads Current after the skip, so it names the next step or reports
                // that the tour is complete.
                if (sub == "skip") { SkipCurrent(); args.Context.AddString(Current == null ? "The tour is complete." : "Skipped. Now: " + Current.Title); return; }
                if (sub == "list")
                {
                    // Each step is listed with [x] when done or skipped, and its skipped state is
                    // named separately.
                    foreach (var s in Steps)
                        args.Context.AddString((IsDone(s) ? "[x]" : "[ ]") + " " + s.Title + (IsSkipped(s) ? " (skipped)" : ""));
                    return;
                }
                // Bare: resume if hidden, then show the current step's card once (no re-queue).
                if (_save.Off) Resume();
                // The bare form resumes a hidden tour before this point, so the card it shows
                // belongs to the live tour.
                var cur = Current;
                // With nothing left, it points to where the cards remain instead of showing one.
                if (cur == null) { args.Context.AddString("Every step is done. All the cards are in the Adventure Guide, How it works tab."); return; }
                // This card has no Key and goes straight to ShowCard, so it is not queued, paced
                // or marked seen, and can be replayed any number of times.
                ShowCard(new CardRequest
                {
                    Topic = cur.Topic,
                    Head = string.Format("First steps {0} of {1}: {2}", Steps.IndexOf(cur) + 1, Steps.Count, cur.Title),
                    Replay = true,
                    Closed = () => Read(cur.Id),
                });
            }, optionsFetcher: null);
        }

        // Where the character is on the tour and what is waiting.
        public static object State()
            => new
            {
                on = On, started = Started, off = Off, legacy = Legacy, active = Active, collapsed = Collapsed,
                current = Current?.Id, done = DoneCount, total = Steps.Count,
                steps = Steps.Select(s => new { id = s.Id, title = s.Title, done = IsDone(s),
                    skipped = IsSkipped(s), topic = s.Topic }).ToArray(),
                flags = _save.Flags.ToArray(), seen = _save.Seen.ToArray(),
                queued = Waiting.Select(c => c.Key).ToArray(),
                cardShowing = GuidanceHud.CardShowing, cardTopic = GuidanceHud.CardTopic,
                tracker = GuidanceHud.TrackerShown,
                waitWhy = WaitWhy(Player.m_localPlayer),
                saved = Player.m_localPlayer != null && Player.m_localPlayer.m_customData.ContainsKey(SaveKey),
                log = Log.ToArray(),
            };

        /// <summary>
        /// Returns null for an unknown id, and ShowCard then shows nothing.
        /// </summary>
        public static Topic TopicOf(string id) => Topics.FirstOrDefault(t => t.Id == id);
    }
}
