/*
 * Keeps the client's copy of the guild and realm quest view in step with the server over routed
 * RPCs, and turns it into tracker text, reward grants and favour status effects. Each Tick call
 * does four things: it registers the four inbound handlers again whenever the RPC instance
 * changes, asks for the full state when a new local player appears or while none has arrived for
 * 20 seconds, sends watch on or off as the guild panel or guide tab 6 opens or closes, and
 * refreshes the favour icons. A full state replaces State and resets the clock skew, while deltas
 * only raise counters on quests already held. Every change bumps Version, which HasTracked uses to
 * cache its answer. Rewards are checked by id against the player's custom data before XP and
 * copper are granted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Currency;
using ValheimMMO.Loot;
using ValheimMMO.Progression;
using ValheimMMO.Professions;
using ValheimMMO.Social;
using ValheimMMO.UI;

namespace ValheimMMO.Quests
{
    // The client half of guild and realm quests: the status feed, the tracker, the rewards
    // and the two favour buffs, which are shown as status effects on the player.
    public static class GroupQuestClient
    {
        /// <summary>
        /// Hex colour wrapped around quest messages on the HUD and around reward announcements.
        /// </summary>
        public const string Color = "#e8c872";
        /// <summary>
        /// Custom-data key holding the comma-separated reward ids already granted; RPC_Reward keeps
        /// at most 50 of them.
        /// </summary>
        const string ClaimedKey = "ValheimMMO.GroupQuestRewards";

        // Bonus items granted by the gather favour.
        public static int Extra;

        /// <summary>
        /// The RPC instance the handlers were registered on; a different instance means a new
        /// session, so the handlers are registered again and the watch flag resets.
        /// </summary>
        static ZRoutedRpc _registeredOn;
        /// <summary>
        /// Local player object the last state request was made for; a new player object triggers a
        /// fresh request.
        /// </summary>
        static Player _helloFor;
        /// <summary>
        /// Seconds the server's clock is ahead of this machine's, taken from each full state's Now.
        /// </summary>
        static long _skew;
        /// <summary>
        /// Time.time at which the favour icons next refresh.
        /// </summary>
        static float _nextIcons;
        /// <summary>
        /// Earliest Time.time for the next state request while State is still null.
        /// </summary>
        static float _nextAsk;
        /// <summary>
        /// Whether the server was last told to send live updates; compared against panel visibility
        /// on each tick.
        /// </summary>
        static bool _watching;

        // How many delta messages have been applied.
        public static int Deltas;

        /// <summary>
        /// Custom-data key for the comma-separated ids of tracked quests.
        /// </summary>
        public const string KeyTracked = "ValheimMMO.GroupQuestTracked";

        // How many quests a player may pin to the tracker at once.
        public const int MaxTracked = 3;

        /// <summary>
        /// Last full view from the server, patched by deltas; null before the first one arrives,
        /// after Reset, or once the RPC instance is gone.
        /// </summary>
        public static GroupQuestView State { get; private set; }
        /// <summary>
        /// Bumped on every state, delta, tracker toggle and reset, so cached answers such as
        /// HasTracked know when to recompute.
        /// </summary>
        public static int Version { get; private set; }
        /// <summary>
        /// Local Unix seconds shifted by the skew; e.g. a server Now of 1000 received at local 990
        /// gives a skew of 10, so a later local 995 reads as 1005.
        /// </summary>
        public static long ServerNow => DateTimeOffset.UtcNow.ToUnixTimeSeconds() + _skew;

        public static void Tick()
        {
            // Without routed RPC everything is cleared, so the next session starts fresh and
            // registers its handlers again.
            if (ZRoutedRpc.instance == null) { _registeredOn = null; State = null; _helloFor = null; return; }
            if (_registeredOn != ZRoutedRpc.instance)
            {
                // Handlers must be registered on each new instance, and _watching resets because
                // the new server has not yet been asked to watch.
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<string>("ValheimMMO_GrqState", RPC_State);
                _registeredOn.Register<string>("ValheimMMO_GrqReward", RPC_Reward);
                _registeredOn.Register<string>("ValheimMMO_GrqMsg", RPC_Msg);
                _registeredOn.Register<string>("ValheimMMO_GrqDelta", RPC_Delta);
                _watching = false;
            }
            Player player = Player.m_localPlayer;
            if (player == null) return;
            // Asks once for each new player object, and while State is still null retries every 20
            // seconds.
            if (_helloFor != player || (State == null && Time.time >= _nextAsk))
            {
                _helloFor = player;
                _nextAsk = Time.time + 20f;
                Request("state");
            }
            // Live refresh only while someone is looking.
            bool wanted = GuildPanel.IsOpen || (AdventureGuidePanel.IsOpen && AdventureGuidePanel.Tab == 6);
            // Only changes are sent: watch 1 when a panel opens, followed by a state request so
            // the view is current, and watch 0 once both are closed.
            if (wanted != _watching)
            {
                _watching = wanted;
                Request("watch", wanted ? "1" : "0");
                if (wanted) Request("state");
            }
            // The favour indicators, refreshed about once a second.
            if (Time.time >= _nextIcons)
            {
                _nextIcons = Time.time + 1f;
                UpdateIcon(player, "xp");
                UpdateIcon(player, "gather");
            }
        }

        /// <summary>
        /// Every request goes out on one routed RPC name as an op and an argument, with a null
        /// argument sent as an empty string; nothing is sent without an RPC instance.
        /// </summary>
        public static void Request(string op, string arg = "")
        {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_GrqReq", op, arg ?? "");
        }

        /// <summary>
        /// On the host only its own server side counts as from the server. On a client, only the
        /// server peer's uid does. Without ZNet nothing is accepted.
        /// </summary>
        static bool FromServer(long sender)
        {
            if (ZNet.instance == null) return false;
            if (ZNet.instance.IsServer()) return sender == ZNet.GetUID();
            ZNetPeer peer = ZNet.instance.GetServerPeer();
            return peer != null && sender == peer.m_uid;
        }

        static void RPC_State(long sender, string json)
        {
            // A full view replaces State outright, and an empty payload clears it; on bad JSON the
            // old State stays and Version is not bumped.
            if (!FromServer(sender)) return;
            try { State = string.IsNullOrEmpty(json) ? null : JsonConvert.DeserializeObject<GroupQuestView>(json); }
            catch (Exception e) { Plugin.Log.LogWarning("Guild & realm quests: bad view: " + e.Message); return; }
            // The skew makes ServerNow follow the server's clock for buff expiry and the week's
            // end.
            if (State != null) _skew = State.Now - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            Version++;
        }

        // Shared progress since the last full state, one line per quest: id|progress|
        // yours|participants|done. Applied to whatever the client already holds.
        static void RPC_Delta(long sender, string text)
        {
            // Deltas are ignored until a full state exists, since they only patch quests already
            // held.
            if (!FromServer(sender) || State == null || string.IsNullOrEmpty(text)) return;
            // Lines are separated by semicolons; a line with fewer than five fields or an unknown
            // id is skipped.
            foreach (string line in text.Split(';'))
            {
                string[] f = line.Split('|');
                if (f.Length < 5) continue;
                GroupQuestView.Q q = Find(f[0]);
                if (q == null) continue;
                long progress, yours; int parts;
                // A number that fails to parse leaves 0, which the Max calls below turn into no
                // change.
                long.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out progress);
                long.TryParse(f[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out yours);
                int.TryParse(f[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out parts);
                // Counters only move up, so an older or reordered delta cannot roll progress back;
                // e.g. a held 40 and a delta of 35 keeps 40.
                q.Progress = Math.Max(q.Progress, progress);
                q.Mine = Math.Max(q.Mine, yours);
                q.Participants = Math.Max(q.Participants, parts);
                // Participation is recomputed from Mine against Need; e.g. Mine 3 with Need 5
                // gives false.
                q.Participant = q.Mine >= q.Need;
                // Done can only turn on here, never off.
                q.Done = q.Done || f[4] == "1";
            }
            Deltas++;
            Version++;
        }

        // The quests the player has chosen to follow, as ids in their order, kept on the
        // player's own data under one key.
        public static List<string> Tracked(Player p)
        {
            string raw;
            if (p == null || !p.m_customData.TryGetValue(KeyTracked, out raw) || string.IsNullOrEmpty(raw))
                return new List<string>();
            // Empty ids and duplicates are dropped, keeping the order of first appearance.
            return raw.Split(',').Where(id => id.Length > 0).Distinct().ToList();
        }
        public static bool IsTracked(Player p, string id) { return Tracked(p).Contains(id); }

        // Toggle one quest on the tracker; returns a message when the limit is reached.
        public static string ToggleTracked(Player p, string id)
        {
            if (p == null || string.IsNullOrEmpty(id)) return null;
            // Ids that no longer match a quest in the current view are pruned before counting, so
            // stale entries do not take up the three slots.
            List<string> ids = Tracked(p).Where(x => Find(x) != null).ToList();
            // An id already tracked is removed even at the limit; a new one is refused with a
            // message once three are tracked.
            if (ids.Contains(id))
                ids.Remove(id);
            else if (ids.Count >= MaxTracked)
                return "You can track up to " + MaxTracked + " guild and realm quests: stop tracking one first";
            else
                ids.Add(id);
            p.m_customData[KeyTracked] = string.Join(",", ids.ToArray());
            // The bump makes HasTracked recompute on its next read.
            Version++;
            return null;
        }

        // Whether guild and realm progress belongs on the tracker at all: something tracked
        // and open. Cached per state version.
        static int _trackedFor = -1;
        static bool _hasTracked;
        public static bool HasTracked
        {
            get
            {
                // Starts at -1, so the first read always computes.
                if (_trackedFor != Version)
                {
                    _trackedFor = Version;
                    _hasTracked = Open && System.Linq.Enumerable.Any(TrackedOpen(Player.m_localPlayer));
                }
                return _hasTracked;
            }
        }
        /// <summary>
        /// Open tracked quests come in view order, guild quests before realm quests, and not in the
        /// order they were tracked.
        /// </summary>
        static IEnumerable<GroupQuestView.Q> TrackedOpen(Player p)
        {
            List<string> ids = Tracked(p);
            return ids.Count == 0 ? Enumerable.Empty<GroupQuestView.Q>()
                : All.Where(x => !x.Done && ids.Contains(x.Id));
        }
        public static string TrackerText()
        {
            if (!Open) return "";
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Each quest gives a title and scope line, then its label with progress over goal,
            // dimmed while the player has not met Need; e.g. 12345 is shown as 12,345.
            foreach (GroupQuestView.Q q in TrackedOpen(Player.m_localPlayer).Take(MaxTracked))
            {
                if (sb.Length > 0) sb.Append('\n');
                sb.Append("<color=").Append("#ffd47a").Append("><b>").Append(q.Title).Append("</b></color>  <color=")
                  .Append("#7fccff").Append('>').Append(q.Scope == "guild" ? "Guild" : "Realm")
                  .Append("</color>\n<color=").Append(q.Participant ? "#ede3cf" : "#ada18c").Append('>').Append(q.Label)
                  .Append("  ").Append(q.Progress.ToString("N0", CultureInfo.InvariantCulture)).Append('/')
                  .Append(q.Goal.ToString("N0", CultureInfo.InvariantCulture)).Append("</color>");
            }
            return sb.ToString();
        }

        static void RPC_Msg(long sender, string text)
        {
            // Messages are dropped for players who have not unlocked repeatable NPC content;
            // otherwise each goes to the log and to chat, and appears as a top-left HUD line.
            if (!FromServer(sender) || !RepeatableNpcs.Unlocked(Player.m_localPlayer)) return;
            Show(text);
            Character c = Player.m_localPlayer;
            if (c != null) c.Message(MessageHud.MessageType.TopLeft, "<color=" + Color + ">" + text + "</color>");
        }

        // Recent guild and realm messages, newest last.
        public static readonly List<string> Log = new List<string>();
        public static void Show(string line)
        {
            Log.Add(line);
            // Keeps the newest 100 lines, dropping the oldest.
            if (Log.Count > 100) Log.RemoveAt(0);
            ChatClient.Notice("[Guild & realm] " + line);
        }

        // The rewards received, newest last.
        public static readonly List<string> Rewards = new List<string>();

        // The reward ids already granted on this character.
        static HashSet<long> Claimed(Player p)
        {
            // Entries that fail to parse are skipped; no player or no stored key gives an empty
            // set.
            HashSet<long> set = new HashSet<long>();
            string raw;
            if (p != null && p.m_customData.TryGetValue(ClaimedKey, out raw))
                foreach (string s in raw.Split(','))
                {
                    long id;
                    if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out id)) set.Add(id);
                }
            return set;
        }

        static void RPC_Reward(long sender, string json)
        {
            if (!FromServer(sender)) return;
            Player p = Player.m_localPlayer;
            if (p == null) return;
            GroupReward r;
            // Malformed JSON is dropped without a claim request.
            try { r = JsonConvert.DeserializeObject<GroupReward>(json); } catch (Exception) { return; }
            if (r == null) return;
            HashSet<long> claimed = Claimed(p);
            // A repeated id grants nothing again but is still confirmed below.
            if (!claimed.Contains(r.Id))
            {
                // Keeps the 49 highest stored ids plus the new one; e.g. with 1 to 50 stored and
                // 51 arriving, 2 to 51 remain.
                List<long> kept = claimed.OrderByDescending(x => x).Take(49).ToList();
                kept.Add(r.Id);
                p.m_customData[ClaimedKey] = string.Join(",", kept.Select(x => x.ToString(CultureInfo.InvariantCulture)).ToArray());

                int level = ProgressionData.Get(p).Level;
                // XpLevels is a fraction of the XP to the next level at the current level; e.g.
                // 0.5 with 2,000 needed gives 1,000 XP after rounding.
                long xp = (long)Mathf.Round(r.XpLevels * XpSystem.XpToNextRaw(level));
                if (xp > 0) XpSystem.AddXp(p, xp, XpSource.Quest);
                if (r.Copper > 0) Gold.Add(p, r.Copper, true);
                Achievements.Count(p, r.Scope == "guild" ? "guildquests" : "realmquests", 1);
                if (r.Top) Achievements.Count(p, "realmtop", 1);
                string reward = r.Title + ": +" + xp + " XP, +" + Economy.Format(r.Copper, false)
                    + (r.Top && !string.IsNullOrEmpty(r.TitleTop) ? ", and the title \"" + r.TitleTop + "\" for a week" : "");
                Rewards.Add(reward);
                // Keeps the newest 30 rewards.
                if (Rewards.Count > 30) Rewards.RemoveAt(0);
                p.Message(MessageHud.MessageType.Center, "<color=" + Color + ">" + reward + "</color>");
                Show((r.Scope == "guild" ? "Guild quest reward: " : "Realm quest reward: ") + reward);
            }
            // Confirmed on every delivery and not only the first.
            Request("claim", r.Id.ToString(CultureInfo.InvariantCulture));
        }

        // The strongest live buff of a kind.
        public static float BuffPct(string kind)
        {
            // Takes the largest Pct among buffs of this kind whose Until is still ahead of server
            // time, clamped to 0 to 100; no view or no buff list gives 0.
            GroupQuestView view = State;
            if (view == null || view.Buffs == null) return 0f;
            long now = ServerNow;
            float best = 0f;
            foreach (GroupQuestView.B b in view.Buffs)
                if (b.Kind == kind && b.Until > now) best = Mathf.Max(best, b.Pct);
            return Mathf.Clamp(best, 0f, 100f);
        }
        public static long BuffLeft(string kind)
        {
            GroupQuestView view = State;
            if (view == null || view.Buffs == null) return 0;
            long now = ServerNow;
            // Seconds left on the longest-lasting live buff of the kind, or 0 when none is live;
            // this can be a different buff from the strongest.
            return view.Buffs.Where(b => b.Kind == kind && b.Until > now).Select(b => b.Until - now).DefaultIfEmpty(0).Max();
        }

        // The factor on the XP a player is granted.
        public static float XpFactor()
        {
            // E.g. a 10% favour gives a factor of 1.1.
            return 1f + BuffPct("xp") / 100f;
        }

        // A chance, at the gather favour's percentage, of the same stack again.
        public static void OnGathered(Player p, string prefab, int stack)
        {
            float pct = BuffPct("gather");
            // Nothing happens with no favour, an empty stack or a prefab that is not gatherable.
            if (p == null || pct <= 0f || stack <= 0 || !Gathering.IsGatherable(prefab, out _)) return;
            // Random.value is in 0 to 1, so a 25% favour succeeds for values under 0.25.
            if (UnityEngine.Random.value >= pct / 100f) return;
            GameObject bonusPrefab = ObjectDB.instance?.GetItemPrefab(prefab);
            if (bonusPrefab == null) return;
            // The bonus goes into the inventory when the whole stack fits; otherwise it is dropped
            // one unit above the player.
            if (p.GetInventory().CanAddItem(bonusPrefab, stack)) p.GetInventory().AddItem(bonusPrefab, stack);
            else ItemDrop.DropItem(ItemCodec.NewItem(prefab, stack, 1), stack, p.transform.position + Vector3.up, Quaternion.identity);
            // Counts bonus items, not successful rolls.
            Extra += stack;
            string name = Localization.instance.Localize(bonusPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
            p.Message(MessageHud.MessageType.TopLeft, "<color=#5fd35f>Guild & realm favour: " + stack + "x " + name + "</color>");
        }

        // ---- the favour indicators, as status effects ----
        // One StatusEffect per kind, created once and then only its tooltip refreshed.

        static void UpdateIcon(Player p, string kind)
        {
            // The stable hash of the effect name identifies the single effect for each kind.
            int hash = ("ValheimMMO_grq_" + kind).GetStableHashCode();
            float pct = BuffPct(kind);
            StatusEffect existing = p.GetSEMan().GetStatusEffect(hash);
            // The effect is removed once no live buff of the kind remains.
            if (pct <= 0f)
            {
                if (existing != null) p.GetSEMan().RemoveStatusEffect(hash, true);
                return;
            }
            // The largest buff, since that is what the single effect reports.
            GroupQuestView.B best = State.Buffs
                .Where(b => b.Kind == kind && b.Until > ServerNow)
                .OrderByDescending(b => b.Pct).First();
            // E.g. 5400 seconds left reads 1 h 30 min; under an hour, whole minutes are shown with
            // a minimum of 1.
            long left = BuffLeft(kind);
            string tooltip = string.Format(CultureInfo.InvariantCulture, "+{0:0}% {1} from \"{2}\"\n{3} left",
                pct, GroupQuestServer.BuffWord(kind), best.Source,
                left >= 3600 ? left / 3600 + " h " + left % 3600 / 60 + " min" : Math.Max(1L, left / 60) + " min");
            // An existing effect only has its tooltip replaced, so it is not added again every
            // second.
            if (existing != null)
            {
                existing.m_tooltip = tooltip;
                return;
            }
            StatusEffect se = ScriptableObject.CreateInstance<StatusEffect>();
            se.name = "ValheimMMO_grq_" + kind;
            se.m_name = kind == "gather" ? "Gatherer's Favour" : "Fellowship's Favour";
            se.m_tooltip = tooltip;
            // With no timer of its own, the effect lasts until this method finds no live buff and
            // removes it.
            se.m_ttl = 0f;
            // The mead's icon for XP and wood for gathering.
            GameObject iconPrefab = ObjectDB.instance?.GetItemPrefab(IconItem[kind]);
            ItemDrop drop = iconPrefab != null ? iconPrefab.GetComponent<ItemDrop>() : null;
            // The icon stays null if the item prefab or its ItemDrop cannot be found.
            se.m_icon = drop != null ? drop.m_itemData.GetIcon() : null;
            p.GetSEMan().AddStatusEffect(se, true);
        }

        /// <summary>
        /// Item prefab whose icon each favour kind shows.
        /// </summary>
        static readonly Dictionary<string, string> IconItem = new Dictionary<string, string>
        {
            { "xp", "MeadTasty" }, { "gather", "Wood" }
        };

        /// <summary>
        /// Case-insensitive linear match of a player name against the view's titles; null when
        /// there is no state, no title table or no match.
        /// </summary>
        public static string TitleOf(string name)
        {
            if (State == null || State.Titles == null || string.IsNullOrEmpty(name)) return null;
            foreach (KeyValuePair<string, string> kv in State.Titles)
                if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)) return kv.Value;
            return null;
        }

        /// <summary>
        /// Needs a state, the server's Enabled flag and the local player's unlock.
        /// </summary>
        public static bool Open { get { return State != null && State.Enabled && RepeatableNpcs.Unlocked(Player.m_localPlayer); } }
        public static IEnumerable<GroupQuestView.Q> All
        {
            // Guarded like Open, and safe against missing lists.
            get { return State != null && RepeatableNpcs.Unlocked(Player.m_localPlayer)
                    ? (State.GuildQuests ?? new List<GroupQuestView.Q>()).Concat(State.RealmQuests ?? new List<GroupQuestView.Q>())
                    : Enumerable.Empty<GroupQuestView.Q>(); }
        }
        /// <summary>
        /// Linear search over guild quests, then realm quests; null when the id is absent or All is
        /// empty.
        /// </summary>
        public static GroupQuestView.Q Find(string id) { return All.FirstOrDefault(q => q.Id == id); }

        public static string EndsText()
        {
            if (State == null) return "";
            // Clamped at zero; e.g. 90000 seconds gives Ends in 1 d 1 h, and anything under a
            // minute still reads 1 min.
            long left = Math.Max(0, State.WeekEnd - ServerNow);
            return left >= 86400 ? "Ends in " + left / 86400 + " d " + left % 86400 / 3600 + " h"
                : left >= 3600 ? "Ends in " + left / 3600 + " h " + left % 3600 / 60 + " min"
                : "Ends in " + Math.Max(1L, left / 60) + " min";
        }

        /// <summary>
        /// Clears the view and bumps Version; the next Tick asks for a new state once the retry
        /// time has passed.
        /// </summary>
        public static void Reset() { State = null; Version++; }
    }
}
