/*
 * Keeps camp reputation points for each character on the server, loads them per world from a JSON
 * store and saves them when they change. Tick must run regularly on the server: it registers the
 * two RPC handlers, reloads the store on a world change and runs the throttled save. Points enter
 * through Add, reached from quest hand-ins via CreditQuest, from kills via HumanKilled, and from
 * the first character selection, where OnSelect back-credits quests from a save summary. Hand-ins
 * by characters known to CharacterServer wait in Pending until OnGoodSave sees the quest in a
 * save. Add clamps the total, mails standing rewards through Reward and passes losses to rival
 * camps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Currency;
using ValheimMMO.Guilds;
using ValheimMMO.Humans;
using ValheimMMO.Loot;
using ValheimMMO.Progression;
using ValheimMMO.Quests;
using ValheimMMO.Social;
using ValheimMMO.Territory;
using ValheimMMO.World;

namespace ValheimMMO.Server
{
    // Camp reputation: one store per world, one record per character name. Points come from killing
    // camp humans and from handed-in quests; rivals of a camp lose a share of what it gains, a camp whose standing
    // refuses you will not deal with you, and reaching Honored and above earns a mailed reward.
    public static class ReputationServer
    {
        /// <summary>
        /// Route name for kill reports: clients invoke it from OnCreatureDied, and the server
        /// handles it in RPC_Killed.
        /// </summary>
        public const string KillRpc = "ValheimMMO_HumanKilled";

        /// <summary>
        /// Largest horizontal distance, in metres, between the player and the hand-in NPC for a
        /// quest to be accepted.
        /// </summary>
        public const float GiverRange = 40f;
        /// <summary>
        /// Party members within this distance of the victim's position share a kill.
        /// </summary>
        public const float PartyRange = 60f;
        /// <summary>
        /// Seconds on Time.time that a hand-in stays creditable while waiting for a save to list
        /// the quest.
        /// </summary>
        public const float PendingFor = 900f;

        /// <summary>
        /// Stays null until Tick loads a world, and most entry points do nothing while it is null.
        /// </summary>
        static RepStore _store;
        static string _world;
        /// <summary>
        /// Records which ZRoutedRpc instance already has the handlers, so a new instance gets them
        /// registered again.
        /// </summary>
        static ZRoutedRpc _registeredOn;
        /// <summary>
        /// _dirty marks unsaved changes; _nextSave throttles saves to one every 10 seconds unless a
        /// save is forced.
        /// </summary>
        static bool _dirty;
        static float _nextSave;

        // handed-in quests not yet seen in a save: name -> quest id -> time handed in
        static readonly Dictionary<string, Dictionary<string, float>> Pending =
            new Dictionary<string, Dictionary<string, float>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Timestamps of recent requests per player name, on realtimeSinceStartup, used by Allow.
        /// </summary>
        static readonly Dictionary<string, List<float>> Requests = new Dictionary<string, List<float>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// ZDO ids of victims already credited, so the same kill reported twice only counts once.
        /// The set is wiped when it passes 5000.
        /// </summary>
        static readonly HashSet<ZDOID> CreditedKills = new HashSet<ZDOID>();
        /// <summary>
        /// Recent notes for display, capped at 100 lines with the oldest dropped first.
        /// </summary>
        public static readonly List<string> Log = new List<string>();

        static ConfigEntry<bool> _enabled;
        // off: nobody earns or loses points and no reputation is shown; earned points are kept
        public static bool On { get { return _enabled == null || _enabled.Value; } }
        public static void Bind(ConfigFile config)
        {
            _enabled = ServerConfig.Bind(config, "Reputation", "Enabled", true,
                "Camp reputation (DESIGN.md 44): kills of camp humans and handed-in quests earn standing, with " +
                "rewards at Honored and above. Off: nobody earns or loses points and no reputation is shown; " +
                "earned points are kept for when it is turned on again. Quests handed in while it is off earn " +
                "no points but still count for guild and realm group quests");
        }

        /// <summary>
        /// True only on the server once a world's store has been loaded.
        /// </summary>
        public static bool Active { get { return ZNet.instance != null && ZNet.instance.IsServer() && _store != null; } }
        public static IEnumerable<RepRecord> All { get { return _store?.Records ?? Enumerable.Empty<RepRecord>(); } }

        public static void Tick()
        {
            // On a client, or before routed RPC exists, nothing runs. Once ZNet itself is gone,
            // pending changes are saved and all state is dropped, so the next world starts fresh.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null)
            {
                if (ZNet.instance == null) { Flush(); _store = null; _world = null; _registeredOn = null;
                    Pending.Clear(); Requests.Clear(); CreditedKills.Clear(); }
                return;
            }
            // Reference comparison: handlers are registered once per RPC instance and again for a
            // replacement instance.
            if (_registeredOn != ZRoutedRpc.instance)
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<string, string>("ValheimMMO_RepReq", RPC_Request);
                _registeredOn.Register<ZPackage>(KillRpc, RPC_Killed);
            }

            string world = ZNet.instance.GetWorldName();
            if (string.IsNullOrEmpty(world)) return;
            // Flush runs before _world changes, so the old store is saved under the old world's
            // path.
            if (_world != world)
            {
                Flush();
                _world = world;
                string path = JsonStore.PathFor("reputation", world);
                _store = JsonStore.Load<RepStore>(path, "Reputation");
                // The marker file records that this store already uses scale 2. Records lacking
                // the version stamp are then only stamped, not converted a second time.
                string marker = path + ".scale2";
                bool marked = File.Exists(marker);
                int upgraded = 0, stamped = 0;
                foreach (RepRecord r in _store.Records)
                {
                    if (r == null || r.Ver >= 2) continue;
                    // Null records are skipped. Without the marker, each old record's points are
                    // rescaled through Migrate.
                    if (marked) { r.Ver = 2; stamped++; }  // the scale is in the file already; only the stamp was missing
                    else if (Migrate(r)) upgraded++;
                }
                // Saves at once so the conversion or the stamping is kept even if the server stops
                // soon after.
                if (upgraded > 0 || stamped > 0) Changed(true);
                if (stamped > 0) Plugin.Log.LogWarning(string.Format(
                    "Reputation: {0} records had lost their scale version (an older build saved the store); they were " +
                    "moved to the new scale before, so they are kept as they are", stamped));
                // An empty store gets no marker; records created later through Find already carry
                // Ver 2.
                if (!marked && _store.Records.Count > 0)
                {
                    try { AtomicFile.WriteAllText(marker, "reputation scale 2 since " + DateTime.UtcNow.ToString("u")); }
                    catch (Exception err) { Plugin.Log.LogWarning("Reputation: could not write the scale marker: " + err.Message); }
                }
                Plugin.Log.LogInfo(string.Format("Reputation: {0} characters loaded for world {1}", _store.Records.Count, world)
                    + (upgraded > 0 ? string.Format(", {0} moved to the new standings scale", upgraded) : ""));
            }
            // Unforced changes reach disk here, at most once every 10 seconds.
            if (_dirty && Time.time >= _nextSave) Flush();
        }

        /// <summary>
        /// Rescales every camp's points with Reputation.MigrateOld and stamps Ver 2. It returns
        /// false for null or already-converted records, so calling it twice never rescales twice.
        /// The keys are copied first because assigning values while enumerating a dictionary
        /// throws.
        /// </summary>
        public static bool Migrate(RepRecord r)
        {
            if (r == null || r.Ver >= 2) return false;
            foreach (string camp in r.Points.Keys.ToList()) r.Points[camp] = Reputation.MigrateOld(r.Points[camp]);
            r.Ver = 2;
            return true;
        }

        internal static void FlushIfDirty()
        {
            // Flush itself checks _dirty, so this does nothing when there is nothing to save.
            Flush();
        }

        /// <summary>
        /// Clears _dirty before saving and schedules the next save 10 seconds later. A failed save
        /// sets _dirty again, so Tick retries once that time has passed.
        /// </summary>
        static void Flush()
        {
            if (!_dirty || _store == null || _world == null) return;
            _dirty = false;
            _nextSave = Time.time + 10f;
            try { JsonStore.Save(JsonStore.PathFor("reputation", _world), _store); }
            catch (Exception err) { _dirty = true; Plugin.Log.LogWarning("Reputation: could not save: " + err.Message); }
        }

        /// <summary>
        /// With now true the store is saved at once; otherwise it waits for Tick's throttle.
        /// </summary>
        static void Changed(bool now)
        {
            _dirty = true;
            if (now) Flush();
        }

        /// <summary>
        /// Finds the record by linear search using ServerPlayers.Same for name matching. With
        /// create set, a missing record is added at Ver 2. It returns null without a store or with
        /// an empty name, even when create is set.
        /// </summary>
        public static RepRecord Find(string name, bool create = false)
        {
            if (_store == null || string.IsNullOrEmpty(name)) return null;
            RepRecord rec = _store.Records.FirstOrDefault(r => ServerPlayers.Same(r.Name, name));
            if (rec == null && create) _store.Records.Add(rec = new RepRecord { Name = name, Ver = 2 });
            return rec;
        }

        /// <summary>
        /// Replaces every record matching the name with the given one, renames it, converts it if
        /// its version is old, and saves at once.
        /// </summary>
        public static void TransferImport(string name, RepRecord rec)
        {
            if (_store == null || string.IsNullOrEmpty(name) || rec == null) return;
            _store.Records.RemoveAll(r => ServerPlayers.Same(r.Name, name));
            rec.Name = name;
            Migrate(rec);
            _store.Records.Add(rec);
            Changed(true);
        }

        /// <summary>
        /// Removes the records and any waiting hand-ins for the name; rate-limit and kill-dedupe
        /// state are left untouched.
        /// </summary>
        public static void Forget(string name)
        {
            if (_store == null || string.IsNullOrEmpty(name)) return;
            if (_store.Records.RemoveAll(r => ServerPlayers.Same(r.Name, name)) > 0) Changed(true);
            Pending.Remove(name);
        }

        static void Note(string line)
        {
            Log.Add(line);
            if (Log.Count > 100) Log.RemoveAt(0);
            Plugin.Log.LogInfo("Reputation: " + line);
        }

        /// <summary>
        /// Copies the points and sorts the reward keys. An unknown name gets an empty view rather
        /// than null.
        /// </summary>
        public static ReputationClient.View View(string name)
        {
            RepRecord r = Find(name, false);
            ReputationClient.View view = new ReputationClient.View();
            if (r == null) return view;
            foreach (KeyValuePair<string, int> kv in r.Points) view.Points[kv.Key] = kv.Value;
            view.Rewarded = r.Rewarded.OrderBy(x => x).ToList();
            return view;
        }

        static void Push(string name)
        {
            // PeerOf returns 0 for a player who is not online, so nothing is sent to them.
            if (ServerPlayers.PeerOf(name) == 0L) return;
            ServerPlayers.Send(name, "ValheimMMO_RepState", new object[] { JsonConvert.SerializeObject(View(name)) });
        }

        /// <summary>
        /// Returns the change actually applied after clamping to Reputation.Min..Max. For example,
        /// with points 10 below Max and amount 50, the points reach Max and 10 is returned. It
        /// returns 0 when reputation is off, the faction is unknown, the amount is zero or the
        /// clamp leaves the points unchanged. A change of standing saves at once and pushes the
        /// full state; other gains rely on the RepGain message and the throttled save.
        /// </summary>
        public static int Add(string name, string faction, int amount, string why, bool saveNow = false, bool rivals = true)
        {
            // The faction id is made canonical first, so stored keys and lookups use one spelling.
            faction = Reputation.Canon(faction);
            Reputation.Faction f = Reputation.Get(faction);
            if (!On) return 0;
            RepRecord r = Find(name, true);
            if (f == null || r == null || amount == 0) return 0;
            int had;
            int before = r.Points.TryGetValue(faction, out had) ? had : 0;
            int after = Mathf.Clamp(before + amount, Reputation.Min, Reputation.Max);
            if (after == before) return 0;
            r.Points[faction] = after;
            ServerPlayers.Send(name, "ValheimMMO_RepGain", new object[] { faction, after - before, after });
            Reputation.Standing then = Reputation.StandingOf(before);
            Reputation.Standing now = Reputation.StandingOf(after);
            if (now != then) Note(string.Format("{0} is now {1} with {2} ({3}, {4})", name, now, f.Name, after, why));
            // Rewards only follow a rise in standing; falling back and rising again does not
            // re-mail keys already in Rewarded.
            if (now > then) Reward(r, f, now);
            Changed(saveNow || now != then);
            if (now != then) Push(name);
            // Only gains spread to rivals, and the recursive call passes rivals false so losses do
            // not cascade.
            if (rivals && after > before) RivalLoss(name, faction, after - before, why);
            return after - before;
        }

        /// <summary>
        /// For each rival, the loss is ceil(gained × percent / 100), capped so the points never
        /// drop below RivalFloor. For example, a gain of 25 with a 30% rival gives ceil(7.5) = 8,
        /// but only 5 if the rival stands 5 above the floor. A rival already at or below the floor
        /// loses nothing.
        /// </summary>
        static void RivalLoss(string name, string faction, int gained, string why)
        {
            RepRecord r = Find(name, false);
            if (r == null) return;
            foreach (KeyValuePair<Reputation.Faction, int> rival in Reputation.RivalsOf(faction))
            {
                int had;
                int points = r.Points.TryGetValue(rival.Key.Id, out had) ? had : 0;
                int loss = Mathf.Min(Mathf.CeilToInt(gained * rival.Value / 100f), Mathf.Max(0, points - Reputation.RivalFloor));
                if (loss <= 0) continue;
                // Add returns a negative delta for a loss, so it is negated to give the points
                // lost.
                int lost = -Add(name, rival.Key.Id, -loss, "rival of " + faction + ": " + why, false, false);
                if (lost > 0)
                    Note(string.Format("{0}: -{1} with {2} (rival of {3})", name, lost, rival.Key.Name, Reputation.Get(faction)?.Name));
            }
        }

        /// <summary>
        /// A character with no record, or no entry for the camp, counts as Neutral without
        /// consulting the points scale.
        /// </summary>
        public static Reputation.Standing StandingOf(string name, string faction)
        {
            RepRecord r = Find(name, false);
            int points;
            if (r == null || !r.Points.TryGetValue(Reputation.Canon(faction), out points)) return Reputation.Standing.Neutral;
            return Reputation.StandingOf(points);
        }

        /// <summary>
        /// Null means the camp deals with the player. When reputation is off, or the camp is empty
        /// or unknown, nothing is refused.
        /// </summary>
        public static string RefusalOf(string name, string camp)
        {
            if (!On || string.IsNullOrEmpty(camp) || Reputation.Get(camp) == null) return null;
            Reputation.Standing standing = StandingOf(name, camp);
            if (!Reputation.Refuses(standing)) return null;
            return string.Format("{0} will not deal with you ({1})", Reputation.Get(camp).Name, standing);
        }

        public static string RefusalAtNpc(string name, string npcId)
        {
            NpcDef npc = QuestManager.Npc(npcId);
            // An unknown NPC id refuses nothing; an NPC without a camp is judged by the "starter"
            // camp.
            return npc == null ? null : RefusalOf(name, string.IsNullOrEmpty(npc.camp) ? "starter" : npc.camp);
        }

        /// <summary>
        /// Null means the ware may be sold. The comparison relies on Standing's enum order, so the
        /// player needs at least the gate's minimum standing.
        /// </summary>
        public static string WareRefusal(string name, string camp, string prefab)
        {
            Reputation.Gate gate = Reputation.GateFor(camp, prefab);
            if (gate == null || !On) return null;
            if (StandingOf(name, camp) < gate.MinStanding)
                return string.Format("needs {0} with {1}", gate.MinStanding, Reputation.Get(camp)?.Name);
            return null;
        }

        /// <summary>
        /// Sets points directly, clamped, without regard to On, rival losses, rewards or a gain
        /// message, then saves and pushes the state. The record is created before the faction
        /// check, so an unknown faction still leaves an empty record and returns 0.
        /// </summary>
        public static int SetPoints(string name, string faction, int points)
        {
            faction = Reputation.Canon(faction);
            RepRecord r = Find(name, true);
            if (r == null || Reputation.Get(faction) == null) return 0;
            r.Points[faction] = Mathf.Clamp(points, Reputation.Min, Reputation.Max);
            Changed(true);
            Push(name);
            return r.Points[faction];
        }

        /// <summary>
        /// Removing ids lets those quests count again. Returns how many were actually present.
        /// </summary>
        public static int ForgetQuests(string name, IEnumerable<string> ids)
        {
            RepRecord r = Find(name, false);
            if (r == null) return 0;
            int n = ids.Count(id => r.Quests.Remove(id));
            if (n > 0) Changed(true);
            return n;
        }

        /// <summary>
        /// Removed keys are mailed again the next time Add raises that camp's standing, because
        /// Reward re-walks every standing from Honored upward.
        /// </summary>
        public static int ForgetRewards(string name, IEnumerable<string> keys)
        {
            RepRecord r = Find(name, false);
            if (r == null) return 0;
            int n = keys.Count(k => r.Rewarded.Remove(k));
            if (n > 0) Changed(true);
            return n;
        }

        /// <summary>
        /// Walks the standings from Honored up to now and mails each one not yet in Rewarded, under
        /// keys of the form "faction:Standing". A jump past several standings mails all of them in
        /// one pass. Without a mail service it stops without marking anything, so a later rise
        /// retries.
        /// </summary>
        static void Reward(RepRecord r, Reputation.Faction f, Reputation.Standing now)
        {
            for (Reputation.Standing s = Reputation.Standing.Honored; s <= now; s++)
            {
                string key = f.Id + ":" + s;
                if (r.Rewarded.Contains(key)) continue;
                if (!MailServer.Active)
                {
                    Plugin.Log.LogWarning("Reputation: no mail service, " + r.Name + "'s " + key + " reward waits");
                    return;
                }
                long gold = 0L;
                List<StoredItem> items = new List<StoredItem>();
                string body;
                switch (s)
                {
                    case Reputation.Standing.Honored:
                        gold = Reputation.HonoredGold(f);
                        body = f.Name + " counts you among its own. Take this purse for the road; our quartermaster now gives you "
                            + Reputation.DiscountPct(Reputation.Standing.Honored) + "% off.";
                        break;
                    case Reputation.Standing.Revered:
                    {
                        // The faction tier, clamped into Zones.All, picks a zone whose top level
                        // decides the best rarity, capped at Rare. The gear role comes from the
                        // character's class, or from "" when no character record exists.
                        int level = Zones.All[Mathf.Clamp(f.Tier, 0, Zones.All.Length - 1)].Max;
                        Rarity best = LootRoller.BestForLevel(level);
                        Rarity rarity = best > Rarity.Rare ? Rarity.Rare : best;
                        ItemDrop.ItemData gear = LootRoller.CreateGear(f.Tier, rarity, ItemRoles.RoleOfClass(CharacterServer.ByName(r.Name)?.ClassId ?? ""));
                        if (gear != null)
                        {
                            Binding.Set(gear, BindType.Pickup);
                            string label;
                            // If Describe yields nothing, the mail still goes out with its text
                            // but no item.
                            StoredItem stored = StoredItem.Describe(StoredItem.Pack(gear), out label, false);
                            if (stored != null) items.Add(stored);
                        }
                        body = "Word of your deeds has spread from " + f.Name + ". The quartermaster set this aside for you, and gives you "
                            + Reputation.DiscountPct(Reputation.Standing.Revered) + "% off from now on.";
                        break;
                    }
                    // Every standing above Revered gets the camp cloak, bound on pickup.
                    default:
                    {
                        ItemDrop.ItemData cloak = ItemCodec.NewItem(Reputation.CloakPrefab(f), 1, 1);
                        if (cloak != null)
                        {
                            Binding.Set(cloak, BindType.Pickup);
                            items.Add(new StoredItem { Data = StoredItem.Pack(cloak), Prefab = Reputation.CloakPrefab(f),
                                Name = Reputation.CloakName(f), Stack = 1, Quality = 1, Type = "Armor" });
                        }
                        body = "There is no one " + f.Name + " trusts more. Wear our colours with pride; our quartermaster gives you "
                            + Reputation.DiscountPct(Reputation.Standing.Exalted) + "% off.";
                        break;
                    }
                }
                MailServer.Deliver(r.Name, f.Name, string.Format("{0}: {1}", f.Name, s), body, gold, items, 0L, true, null);
                // The key is added only after Deliver, so a mail that throws is not recorded as
                // sent.
                r.Rewarded.Add(key);
                Note(string.Format("{0}: {1} reward mailed ({2}, {3} item(s))", r.Name, key, Economy.Format(gold, false), items.Count));
            }
        }

        /// <summary>
        /// Sliding window: at most 30 requests per name in any 10 seconds. Past 2000 tracked names,
        /// the whole map is wiped rather than trimmed.
        /// </summary>
        static bool Allow(string who)
        {
            float now = Time.realtimeSinceStartup;
            List<float> times;
            if (!Requests.TryGetValue(who, out times)) Requests[who] = times = new List<float>();
            times.RemoveAll(t => now - t > 10f);
            if (times.Count >= 30) return false;
            times.Add(now);
            if (Requests.Count > 2000) Requests.Clear();
            return true;
        }

        /// <summary>
        /// The player's name comes from the sender's peer, never from arg. Unknown ops are ignored,
        /// and exceptions are logged so one bad request does not escape the handler.
        /// </summary>
        static void RPC_Request(long sender, string op, string arg)
        {
            if (_store == null) return;
            string name = ServerPlayers.NameOf(sender);
            if (string.IsNullOrEmpty(name) || !Allow(name)) return;
            try
            {
                switch (op)
                {
                    case "state":
                        if (On) Push(name);
                        break;
                    case "quest":
                        QuestHandedIn(name, PositionOf(sender), arg);
                        break;
                }
            }
            catch (Exception err) { Plugin.Log.LogError(err); }
        }

        public static Vector3? PositionOf(long peerId)
        {
            // The host's own peer id refers to the local player rather than a network peer.
            if (peerId == ZNet.GetUID())
            {
                if (Player.m_localPlayer == null) return null;
                return Player.m_localPlayer.transform.position;
            }
            ZNetPeer peer = ZNet.instance.GetPeer(peerId);
            if (peer == null) return null;
            // Prefers the character ZDO's position and falls back to the peer's reference position
            // when there is no character.
            ZDO zdo = !peer.m_characterID.IsNone() && ZDOMan.instance != null ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
            return zdo != null ? zdo.GetPosition() : peer.GetRefPos();
        }

        /// <summary>
        /// Runs its checks in order and returns the first refusal reason, or null once the quest is
        /// accepted. The level check allows one level below the minimum: with minLevel 10, level 9
        /// passes and 8 is refused. Class and level are checked only when a character record
        /// exists.
        /// </summary>
        public static string QuestHandedIn(string name, Vector3? at, string questId)
        {
            QuestDef q = QuestManager.Get(questId);
            if (q == null) return Refuse(name, questId, "no such quest");
            string faction = Reputation.FactionOf(q);
            if (Reputation.Get(faction) == null || Reputation.QuestValue(q) == 0) return Refuse(name, questId, "gives no reputation");
            string refusal = RefusalOf(name, faction);
            if (refusal != null) return Refuse(name, questId, refusal);
            RepRecord r = Find(name, true);
            if (r.Quests.Contains(q.id)) return Refuse(name, questId, "already counted");
            if (Freight.IsFreight(q.id) && !Freight.Arrived(name, q.id)) return Refuse(name, questId, "the server saw no carter arrive");
            CharacterServer.Record character = CharacterServer.ByName(name);
            if (character != null && !string.IsNullOrEmpty(q.classId) && !string.Equals(q.classId, character.ClassId, StringComparison.OrdinalIgnoreCase))
                return Refuse(name, questId, "for the " + q.classId + " class");
            if (character != null && character.Level + 1 < q.minLevel)
                return Refuse(name, questId, string.Format("needs level {0}, the server has {1}", q.minLevel, character.Level));
            string giver = QuestManager.HandInNpc(q);
            Vector3? giverAt = QuestManager.NpcPosition(QuestManager.Npc(giver));
            // The horizontal distance ignores height, so a player above or below the giver still
            // counts as near.
            if (!at.HasValue || !giverAt.HasValue) return Refuse(name, questId, "position unknown");
            float dist = Utils.DistanceXZ(at.Value, giverAt.Value);
            if (dist > GiverRange) return Refuse(name, questId, string.Format("{0:0} m from {1}", dist, giver));
            // Characters tracked by CharacterServer are only credited once a later save lists the
            // quest, through OnGoodSave. Handing in again refreshes the timestamp.
            if (CharacterServer.Active && CharacterServer.ByName(name) != null)
            {
                Dictionary<string, float> waiting;
                if (!Pending.TryGetValue(name, out waiting)) Pending[name] = waiting = new Dictionary<string, float>();
                waiting[q.id] = Time.time;
                Note(name + " handed in " + q.id + ": pending until a save shows it");
                return null;
            }
            // Without character tracking, the hand-in is credited at once.
            CreditQuest(r, q, "handed in");
            return null;
        }

        static string Refuse(string name, string questId, string why)
        {
            Note(name + ": quest " + questId + " refused (" + why + ")");
            return why;
        }

        /// <summary>
        /// For a bounty or freight quest, first prunes ids of its own kind whose day is neither
        /// today nor yesterday, so daily quests can repeat and the set stays small. The freight
        /// arrival check is repeated here because OnGoodSave reaches this method without
        /// QuestHandedIn. While reputation is off, the quest is still recorded as counted, Add adds
        /// nothing, and group quests are still told.
        /// </summary>
        static void CreditQuest(RepRecord r, QuestDef q, string why)
        {
            if (Bounties.IsBounty(q.id))
            {
                int today = Bounties.Today, yesterday = Bounties.Yesterday;
                r.Quests.RemoveWhere(id => Bounties.IsBounty(id) && Bounties.DayOfId(id) != today && Bounties.DayOfId(id) != yesterday);
            }
            if (Freight.IsFreight(q.id))
                r.Quests.RemoveWhere(id => Freight.IsFreight(id) && Freight.DayOfId(id) != Bounties.Today && Freight.DayOfId(id) != Bounties.Yesterday);
            if (Freight.IsFreight(q.id) && !Freight.Arrived(r.Name, q.id)) return;
            // A false return means the quest was already credited, so nothing is counted twice.
            if (!r.Quests.Add(q.id)) return;
            Add(r.Name, Reputation.FactionOf(q), Reputation.QuestValue(q), "quest " + q.id + ", " + why, true, true);
            GroupQuestServer.OnQuestCredited(r.Name, q);
        }

        /// <summary>
        /// For a name with no record yet, builds one from the save summary: it sums QuestValue per
        /// camp, clamps each total, and mails rewards for the resulting standings. This path
        /// applies no rival losses and sends no gain messages. An existing record is only pushed to
        /// the client. When reputation is off, no record is created.
        /// </summary>
        public static void OnSelect(long peer, string name, SaveSummary stored)
        {
            if (_store == null || !On) return;
            RepRecord r = Find(name, false);
            if (r == null)
            {
                r = Find(name, true);
                Dictionary<string, int> earned = new Dictionary<string, int>();
                HashSet<string> done = (stored != null ? stored.QuestsDone : null) ?? new HashSet<string>();
                foreach (string id in done)
                {
                    QuestDef q = QuestManager.Get(id);
                    string faction = Reputation.FactionOf(q);
                    if (q == null || Reputation.Get(faction) == null) continue;
                    if (Freight.IsFreight(q.id) && !Freight.Arrived(name, q.id)) continue;
                    if (!r.Quests.Add(q.id)) continue;
                    int sum;
                    earned[faction] = (earned.TryGetValue(faction, out sum) ? sum : 0) + Reputation.QuestValue(q);
                }
                foreach (KeyValuePair<string, int> gain in earned)
                {
                    int had;
                    int points = r.Points.TryGetValue(gain.Key, out had) ? had : 0;
                    r.Points[gain.Key] = Mathf.Clamp(points + gain.Value, Reputation.Min, Reputation.Max);
                    Reward(r, Reputation.Get(gain.Key), Reputation.StandingOf(r.Points[gain.Key]));
                }
                Changed(true);
                if (earned.Count > 0)
                {
                    Note(string.Format("{0}: reputation for {1} earlier quests ({2})", name, r.Quests.Count,
                        string.Join(", ", earned.Select(kv => kv.Key + " " + kv.Value).ToArray())));
                    ServerPlayers.Send(name, "ValheimMMO_RepMsg", new object[] { string.Format(
                        "Your earlier quests earned you reputation with {0} camp(s): see the Reputation tab (K).", earned.Count) });
                }
            }
            Push(name);
        }

        /// <summary>
        /// Credits each completed, uncounted quest only if a hand-in for it is waiting and younger
        /// than PendingFor. A quest that appears newly in this save without such a hand-in is only
        /// noted and earns nothing.
        /// </summary>
        public static void OnGoodSave(string name, SaveSummary before, SaveSummary now)
        {
            if (_store == null || now == null) return;
            RepRecord r = Find(name, true);
            Dictionary<string, float> waiting;
            Pending.TryGetValue(name, out waiting);
            foreach (string id in now.QuestsDone)
            {
                if (r.Quests.Contains(id)) continue;
                QuestDef q = QuestManager.Get(id);
                if (q == null || Reputation.Get(Reputation.FactionOf(q)) == null) continue;
                float handedAt;
                if (waiting != null && waiting.TryGetValue(id, out handedAt) && Time.time - handedAt < PendingFor)
                {
                    waiting.Remove(id);
                    CreditQuest(r, q, "save");
                }
                else if (before != null && !before.QuestsDone.Contains(id))
                    Note(name + ": quest " + id + " in a save without a hand-in at its giver: no reputation");
            }
        }

        /// <summary>
        /// Runs wherever the creature dies. The server handles the kill directly as trusted; a
        /// client packs the kill info, killer peer and victim ZDO id and sends them to the server.
        /// The write order here must match the read order in RPC_Killed.
        /// </summary>
        public static void OnCreatureDied(Character victim, KillInfo info, long killerPeer)
        {
            if (!On || info == null || !HumanRoster.IsHuman(info.Prefab) || ZNet.instance == null) return;
            ZNetView nview = victim.GetComponent<ZNetView>();
            ZDOID id = nview != null && nview.IsValid() ? nview.GetZDO().m_uid : ZDOID.None;
            if (ZNet.instance.IsServer())
            {
                HumanKilled(info, killerPeer, id, true);
                return;
            }
            ZPackage pkg = new ZPackage();
            info.Write(pkg);
            pkg.Write(killerPeer);
            pkg.Write(id);
            ZRoutedRpc.instance?.InvokeRoutedRPC(KillRpc, new object[] { pkg });
        }

        /// <summary>
        /// Reads the fields in the same order OnCreatureDied wrote them, then treats the report as
        /// untrusted.
        /// </summary>
        static void RPC_Killed(long sender, ZPackage pkg)
        {
            if (_store == null || !On) return;
            KillInfo info = KillInfo.Read(pkg);
            long killerPeer = pkg.ReadLong();
            ZDOID id = pkg.ReadZDOID();
            HumanKilled(info, killerPeer, id, false);
        }

        /// <summary>
        /// The prefab must parse into a band and an archetype, and the killer must have a name. A
        /// victim without a ZDO id is not deduplicated. Untrusted reports also need a camp human
        /// and a killer within 80 of the victim. Each sharer's points use their own level, and only
        /// a positive value increments Kills.
        /// </summary>
        public static void HumanKilled(KillInfo info, long killerPeer, ZDOID id, bool trusted)
        {
            HumanRoster.Band band;
            Archetype type;
            if (_store == null || !On || !HumanRoster.TryParse(info.Prefab, out band, out type)) return;
            string killer = ServerPlayers.NameOf(killerPeer);
            if (string.IsNullOrEmpty(killer)) return;
            if (!id.IsNone())
            {
                if (!CreditedKills.Add(id)) return;
                if (CreditedKills.Count > 5000) CreditedKills.Clear();
            }
            if (!trusted)
            {
                if (!BanditCamps.IsCampHuman(id))
                {
                    Note(killer + ": reported kill of " + info.Prefab + " not a camp human, ignored");
                    return;
                }
                Vector3? at = PositionOf(killerPeer);
                if (!at.HasValue || Vector3.Distance(at.Value, info.Position) > 80f)
                {
                    Note(killer + ": reported kill of " + info.Prefab + " too far away, ignored");
                    return;
                }
            }
            if (info.Cheated) return;
            if (!ProgressionGuard.GroupQualifies(info)) return;
            List<string> shared = new List<string> { killer };
            // Only party members who are online and within PartyRange of the victim share the
            // kill.
            foreach (string other in ServerPlayers.OnlineNames())
            {
                if (ServerPlayers.Same(other, killer) || !PartyRegistry.SameParty(killer, other)) continue;
                Vector3? at = PositionOf(ServerPlayers.PeerOf(other));
                if (at.HasValue && Vector3.Distance(at.Value, info.Position) <= PartyRange) shared.Add(other);
            }
            foreach (string who in shared)
            {
                int points = Reputation.KillValue(type == Archetype.Leader, info.MobRank, info.Level, LevelOf(who));
                if (points <= 0) continue;
                Find(who, true).Kills++;
                Add(who, band.Camp, points, "killed " + info.Prefab, false, true);
            }
        }

        /// <summary>
        /// Looks first at the character record, then at the guild member entry, then at the host's
        /// own player when the name matches. Unknown players get level 0.
        /// </summary>
        public static int LevelOf(string name)
        {
            CharacterServer.Record character = CharacterServer.ByName(name);
            if (character != null) return character.Level;
            GuildMember member = GuildServer.GuildOf(name)?.Find(name);
            if (member != null) return member.Level;
            if (Player.m_localPlayer != null && ServerPlayers.Same(Player.m_localPlayer.GetPlayerName(), name))
                return ProgressionData.Get(Player.m_localPlayer).Level;
            return 0;
        }

        /// <summary>
        /// Lists only camps with nonzero points, with the progress inside the current standing from
        /// Reputation.Progress.
        /// </summary>
        public static object[] PublicView(string name)
        {
            RepRecord r = Find(name, false);
            if (r == null) return new object[0];
            return Reputation.Factions
                .Where(f => { int p; return r.Points.TryGetValue(f.Id, out p) && p != 0; })
                .Select<Reputation.Faction, object>(f =>
                {
                    int points = r.Points[f.Id];
                    int into, need;
                    Reputation.Progress(points, out into, out need);
                    return new { Id = f.Id, Name = f.Name, Standing = Reputation.StandingOf(points).ToString(),
                        Points = points, Into = into, Need = need, Color = f.Color };
                })
                .ToArray();
        }

        /// <summary>
        /// Covers all records, or only the named one when a name is given. Every faction is listed,
        /// including zero points, together with any quest ids still waiting for a save.
        /// </summary>
        public static object Report(string name)
        {
            return All.Where(r => name == null || ServerPlayers.Same(r.Name, name)).Select(r =>
            {
                Dictionary<string, float> waiting;
                return new
                {
                    Name = r.Name,
                    Kills = r.Kills,
                    Quests = r.Quests.Count,
                    Rewarded = r.Rewarded.OrderBy(x => x).ToArray(),
                    Pending = Pending.TryGetValue(r.Name, out waiting) ? waiting.Keys.ToArray() : new string[0],
                    Factions = Reputation.Factions.Select(f =>
                    {
                        int p;
                        int points = r.Points.TryGetValue(f.Id, out p) ? p : 0;
                        return new { Id = f.Id, Name = f.Name, Points = points, Standing = Reputation.StandingOf(points).ToString() };
                    }).ToArray()
                };
            }).ToArray();
        }
    }
}
