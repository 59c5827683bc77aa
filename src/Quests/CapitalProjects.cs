/*
 * Keeps the client's copy of the capital's project state and acts on it: it fetches the view,
 * turns it into unlock keys, hands in materials through escrow, applies project buffs and places
 * the interactive sites near the capital camp. Tick must be called repeatedly. It re-registers the
 * two RPC handlers whenever ZRoutedRpc.instance changes, and it asks for "state" when a player
 * arrives and then every 30s while no view has come. RPC_State accepts only server packets, swaps
 * in the new view, rebuilds the keys, bumps Version and raises Changed. CapitalSite.Tick then
 * compares Version with its own _builtFor to decide when to lay the sites out again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Server;
using ValheimMMO.UI;
using ValheimMMO.Social;
using ValheimMMO.World;
using ValheimMMO.World.Builds;

namespace ValheimMMO.Quests
{
    // ----- on the client -----------------------------------------------

    public static class CapitalProjectClient
    {
        /// <summary>
        /// Keys() replaces this set as a whole and never changes it in place. Readers of On and
        /// ActiveKeys therefore never see a set that is half rebuilt.
        /// </summary>
        private static System.Collections.Generic.HashSet<string> _keys = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);

        /// <summary>
        /// The RPC instance the handlers were registered on. A different instance means a new
        /// session, so both handlers are registered again on it.
        /// </summary>
        private static ZRoutedRpc _registeredOn;
        /// <summary>
        /// The local player the last state request was sent for. A new Player object counts as an
        /// arrival and sends a fresh request even when a view is already held.
        /// </summary>
        private static Player _helloFor;
        /// <summary>
        /// The Time.time after which a repeat request may go out while State is still null.
        /// </summary>
        private static float _nextAsk;

        public static CapitalView State { get; private set; }
        /// <summary>
        /// Goes up on every accepted view and on Reset. CapitalSite compares it with _builtFor to
        /// tell when the sites need laying out again.
        /// </summary>
        public static int Version { get; private set; }

        /// <summary>
        /// RPC_Msg drops the oldest entry once this passes 100. Give also appends its own lines
        /// here.
        /// </summary>
        public static readonly System.Collections.Generic.List<string> Log = new System.Collections.Generic.List<string>();

        public const string Color = "#e8c872";

        // What this game has handed in, by quest id and prefab.
        private static readonly Dictionary<string, long> Given = new Dictionary<string, long>();
        /// <summary>
        /// Tally is keyed by quest id, "|", then prefab. It returns 0 when the view, its quest or
        /// the entry is missing.
        /// </summary>
        public static long GivenToMe(CapitalView v, string prefab)
            => v?.Quest != null && Given.TryGetValue(v.Quest.Id + "|" + prefab, out long n) ? n : 0L;

        /// <summary>
        /// Raised only after a view is accepted, by which point Keys() and Version already reflect
        /// it.
        /// </summary>
        public static System.Action Changed;

        /// <summary>
        /// Matches the three prefixes that Keys() builds: "cp:", "cpsite:" and "cpile:".
        /// </summary>
        public static bool IsKey(string k)
        {
            return k != null && (k.StartsWith("cp:", StringComparison.Ordinal)
                || k.StartsWith("cpsite:", StringComparison.Ordinal)
                || k.StartsWith("cpile:", StringComparison.Ordinal));
        }
        /// <summary>
        /// With no view the set is empty, so every key reads as off.
        /// </summary>
        public static bool On(string k)
        {
            return _keys.Contains(k);
        }
        public static IEnumerable<string> ActiveKeys => _keys;

        /// <summary>
        /// Drives everything on the client: RPC registration, state requests, and through
        /// CapitalSite.Tick the sites themselves.
        /// </summary>
        public static void Tick()
        {
            // World closed: last world's view must not ride into the next one.
            if (ZRoutedRpc.instance == null) { _registeredOn = null; _helloFor = null; if (State != null) { State = null; Keys(); } return; }
            // Compares by reference, so a reconnect that creates a new ZRoutedRpc gets its
            // handlers without registering twice on the old one.
            if (_registeredOn != ZRoutedRpc.instance)
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<string>("ValheimMMO_CapState", RPC_State);
                _registeredOn.Register<string>("ValheimMMO_CapMsg", RPC_Msg);
            }
            var p = Player.m_localPlayer;
            if (p == null) return;
            // Ask on arrival and then every 30s while we have seen nothing:
            // covers coming online just after the server's own load, and
            // anything dropped.
            if (_helloFor != p || (State == null && Time.time >= _nextAsk))
            {
                _helloFor = p;
                _nextAsk = Time.time + 30f;
                Request("state");
            }
            // Runs only past the player check above. CapitalSite.Tick tears sites down itself when
            // State is null.
            CapitalSite.Tick();
        }

        /// <summary>
        /// Sends op and arg as two strings over "ValheimMMO_CapReq" with no target peer. A null arg
        /// goes out as an empty string.
        /// </summary>
        public static void Request(string op, string arg = "")
        {
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_CapReq", new object[] { op, arg ?? "" });
        }

        // Registered handlers are not a trust boundary: anyone can send this
        // opcode. Only believe packets that actually came from the server.
        private static bool FromServer(long sender)
        {
            // Without a network session no sender is believed.
            if (ZNet.instance == null) return false;
            if (ZNet.instance.IsServer()) return sender == ZDOMan.GetSessionID();  // hosting: only our own server side counts
            ZNetPeer sp = ZNet.instance.GetServerPeer();
            // On a plain client only the connected server peer's uid counts. When there is no
            // server peer, everything is refused.
            return sp != null && sender == sp.m_uid;
        }

        /// <summary>
        /// An empty payload clears State, which empties the keys and drops the sites on the next
        /// tick. Malformed JSON leaves the old view in place and skips the key rebuild, the Version
        /// bump and Changed.
        /// </summary>
        private static void RPC_State(long sender, string json)
        {
            if (!FromServer(sender)) return;
            try
            {
                State = string.IsNullOrEmpty(json)
                    ? null
                    : JsonConvert.DeserializeObject<CapitalView>(json);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Capital projects: bad view: " + e.Message); return; }
            Keys();
            Version++;
            Changed?.Invoke();
        }

        /// <summary>
        /// Builds one key per standing stage and per pile step. For example, project "hall" with
        /// Built 2 yields "cp:hall:1" and "cp:hall:2". Site "north" with pile "stone" at Step 3
        /// yields "cpsite:north" plus "cpile:north:stone:1" through ":3". Step 0 adds no pile keys.
        /// </summary>
        private static void Keys()
        {
            var set = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            var v = State;
            if (v != null)
            {
                foreach (var pr in v.Projects)
                    for (int k = 1; k <= pr.Built; k++)
                        set.Add($"cp:{pr.Id}:{k}");
                // Pile keys hang off the site id, so there are no pile keys without a site.
                if (!string.IsNullOrEmpty(v.Site))
                {
                    set.Add("cpsite:" + v.Site);
                    if (v.Quest != null && !string.IsNullOrEmpty(v.Quest.Pile))
                        for (int k = 1; k <= v.Quest.Step; k++)
                            set.Add($"cpile:{v.Site}:{v.Quest.Pile}:{k}");
                }
            }
            _keys = set;
        }

        /// <summary>
        /// Each accepted message is logged and shown in chat with the realm tag. It is also shown
        /// top-left in the project colour and then passed to the panel.
        /// </summary>
        private static void RPC_Msg(long sender, string text)
        {
            if (!FromServer(sender)) return;
            Log.Add(text);
            if (Log.Count > 100) Log.RemoveAt(0);
            ChatClient.Notice("[Jarlsheim] " + text);
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft,
                "<color=" + Color + ">" + text + "</color>");
            CapitalProjectPanel.OnMessage(text);
        }

        /// <summary>
        /// Returns null when there is no view or no project has this id; only the first match is
        /// used.
        /// </summary>
        public static CapitalView.P Project(string id)
        {
            return State?.Projects.FirstOrDefault(p => p.Id == id);
        }

        // Matching is by what the item is. Equipped pieces, other qualities
        // and pieces carrying custom data of their own do not count.
        private static bool Plain(ItemDrop.ItemData i, int quality)
        {
            // Items with no custom data pass, since All is true over an empty set. Data is allowed
            // only if every key is an escrow slot key.
            return i.m_quality == quality && !i.m_equipped
                && i.m_customData.Keys.All(EscrowItems.IsSlotKey);
        }

        /// <summary>
        /// Resolves the prefab to its ItemDrop and sums the stacks of plain items that share its
        /// shared name and quality. It returns 0 for an unknown prefab or a missing player.
        /// </summary>
        public static int Have(Player p, string prefab)
        {
            var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var drop = go != null ? go.GetComponent<ItemDrop>() : null;
            if (p == null || drop == null) return 0;
            return p.GetInventory().GetAllItems()
                .Where(i => i.m_shared.m_name == drop.m_itemData.m_shared.m_name)
                .Where(i => Plain(i, drop.m_itemData.m_quality))
                .Sum(i => i.m_stack);
        }

        /// <summary>
        /// Falls back to the raw prefab name when the prefab is unknown. It returns the unlocalized
        /// token when Localization is not up yet.
        /// </summary>
        public static string NameOf(string prefab)
        {
            var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var drop = go != null ? go.GetComponent<ItemDrop>() : null;
            if (drop == null) return prefab;
            return Localization.instance == null
                ? drop.m_itemData.m_shared.m_name
                : Localization.instance.Localize(drop.m_itemData.m_shared.m_name);
        }

        // Hand in up to `count` of these. Removes them from the inventory and
        // records the escrow BEFORE asking, so a dropped packet does not lose
        // the materials.
        public static string Give(string prefab, int count)
        {
            // Returns null on success, or else a line fit to show the player.
            var p = Player.m_localPlayer;
            var q = State?.Quest;
            if (p == null || ZRoutedRpc.instance == null || q == null) return "Not ready yet.";
            if (!State.Enabled) return "Capital projects are switched off on this realm.";
            if (!q.HandIn || q.Done) return "The builders aren't taking materials for this quest.";
            if (!q.Wanted.Contains(prefab)) return "The builders don't need that.";

            int have = Have(p, prefab);
            // Takes the smallest of request, holdings and room. For example, count 50, have 30 and
            // Room 20 gives 20. Room -5 is treated as 0, which gives 0.
            int give = (int)Math.Min(Math.Min(count, have), Math.Max(0, q.Room));
            // Holdings are checked first, so someone carrying none hears that even when the
            // builders have no room.
            if (have <= 0) return "You carry none.";
            if (give <= 0) return q.Room > 0 ? "Nothing to give." : "The builders can't take more from you right now.";

            // The prefab exists here because Have already returned more than zero for it.
            var go = ObjectDB.instance.GetItemPrefab(prefab);
            var drop = go.GetComponent<ItemDrop>();

            // Before and After bracket the removal, the escrow record and the request together.
            EscrowClient.Before();
            var inv = p.GetInventory();
            int need = give;
            // The ToList snapshot is needed because RemoveItem changes the inventory during the
            // loop. Stacks are drained in inventory order until need reaches 0.
            foreach (var i in inv.GetAllItems().Where(i => i.m_shared.m_name == drop.m_itemData.m_shared.m_name)
                                 .Where(i => Plain(i, drop.m_itemData.m_quality)).ToList())
            {
                if (need <= 0) break;
                int take = Mathf.Min(need, i.m_stack);
                inv.RemoveItem(i, take);
                need -= take;
            }
            // Only what actually left the inventory goes to escrow.
            var it = drop.m_itemData.Clone(); it.m_stack = give - need; it.m_dropPrefab = go;
            // When nothing actually left the inventory, the record is made with null items instead
            // of an empty stack.
            long esc = EscrowClient.Record(0L, it.m_stack > 0 ? new[] { it } : null);

            // The server receives {"q": quest id, "items": {prefab: amount}, "escrow": record id}
            // as compact JSON.
            var payload = new JObject
            {
                ["q"] = q.Id,
                ["items"] = new JObject { [prefab] = it.m_stack },
                ["escrow"] = esc,
            };
            Request("give", payload.ToString(Formatting.None));
            EscrowClient.After();
            Log.Add($"gave {it.m_stack} {prefab} (escrow {esc})");
            // Adds to this game's own tally, which GivenToMe reads back for the panel.
            Given[q.Id + "|" + prefab] = GivenToMe(State, prefab) + it.m_stack;
            return null;
        }

        // Status effects are keyed by name hash, so a given project's buff
        // always has one hash and taking it twice replaces rather than stacks.
        public static int BuffHash(string projectId) => StringExtensionMethods.GetStableHashCode("ValheimMMO_cpb_" + projectId);

        /// <summary>
        /// Builds a fresh SE_Stats from the project's reward each time. It returns null on success
        /// or a message when the project isn't finished or has no buff.
        /// </summary>
        public static string TakeBuff(string projectId)
        {
            var p = Player.m_localPlayer;
            var v = Project(projectId);
            var r = v?.Reward;
            if (p == null || v == null || r == null || r.kind != "buff") return "Nothing here yet.";
            if (!v.Finished) return v.Title + " isn't finished yet.";

            var b = ScriptableObject.CreateInstance<SE_Stats>();
            b.name = "ValheimMMO_cpb_" + projectId;
            b.m_name = r.name ?? v.Title;
            b.m_tooltip = r.text + "\n" + CapitalProjectServer.BuffText(r) + "\nFrom " + v.Title + " in Jarlsheim.";
            // The duration is clamped to between 1 and 240 minutes, then turned into seconds. For
            // example, 30 gives 1800s, and 0 gives 60s.
            b.m_ttl = Mathf.Clamp(r.minutes, 1f, 240f) * 60f;
            b.m_healthRegenMultiplier = Mathf.Clamp(r.healthRegen, 1f, 2f);
            b.m_staminaRegenMultiplier = Mathf.Clamp(r.staminaRegen, 1f, 2f);
            b.m_addMaxCarryWeight = Mathf.Clamp(r.carry, 0f, 150f);
            // These modifiers can only lower stamina use, by at most half; positive values clamp
            // to 0.
            b.m_runStaminaDrainModifier = Mathf.Clamp(r.runStamina, -0.5f, 0f);
            b.m_jumpStaminaUseModifier = Mathf.Clamp(r.jumpStamina, -0.5f, 0f);
            // m_icon defaults to null for custom SE_Stats; a real Sprite makes
            // the active buff show an icon.
            var src = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(string.IsNullOrEmpty(r.icon) ? "MeadTasty" : r.icon) : null;
            var srcDrop = src != null ? src.GetComponent<ItemDrop>() : null;
            b.m_icon = srcDrop != null ? srcDrop.m_itemData.GetIcon() : null;
            int hash = BuffHash(projectId);
            // Removing the old effect first means taking the buff again restarts its timer instead
            // of being ignored.
            if (p.GetSEMan().GetStatusEffect(hash) != null) p.GetSEMan().RemoveStatusEffect(hash, true);
            p.GetSEMan().AddStatusEffect(b, true);
            p.Message(MessageHud.MessageType.Center, "<color=" + Color + ">" + b.m_name + "</color>");
            return null;
        }

        /// <summary>
        /// Clears the view and keys and bumps Version so the sites are laid out again. It does not
        /// raise Changed.
        /// </summary>
        public static void Reset()
        {
            State = null;
            Keys();
            Version++;
        }
    }

    /// <summary>
    /// One spot in the capital, placed as a hand-in pile or as a finished project's reward. Each is
    /// its own GameObject with a trigger collider. The static part tracks every spawned site and
    /// keeps the set in line with the current view.
    /// </summary>
    public class CapitalSite : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Keyed by "cp_" plus the site id for the hand-in pile, and by "cpr_" plus the project id
        /// for rewards.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, CapitalSite> All = new System.Collections.Generic.Dictionary<string, CapitalSite>();
        // The view version the sites were last laid out for.
        private static int _builtFor = -1;
        /// <summary>
        /// Sites appear only within this XZ distance of the camp.
        /// </summary>
        public const float SpawnRange = 140f;
        /// <summary>
        /// Sites are torn down only beyond this distance. At 180m, between the two ranges, existing
        /// sites stay and missing ones are not made.
        /// </summary>
        public const float DropRange = 220f;

        public string ProjectId;
        public bool HandIn;

        private static float _next;
        private const float Interval = 2f;

        /// <summary>
        /// Skips entries whose GameObject Unity has already destroyed.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<CapitalSite> Sites => All.Values.Where(s => s != null);

        public string GetHoverName()
        {
            return HandIn
                ? "Capital project"
                : (CapitalProjectClient.Project(ProjectId)?.Title ?? "Capital project");
        }
        public float GetHoverOffset() { return 0f; }

        /// <summary>
        /// Chooses one of three texts: hand-in progress, the monument's builder list, or a buff
        /// description.
        /// </summary>
        public string GetHoverText()
        {
            var v = CapitalProjectClient.State;
            var p = CapitalProjectClient.Project(ProjectId);
            string s;
            if (HandIn)
            {
                // The project the pile is paying into now.
                var cur = v != null && v.Current != null ? CapitalProjectClient.Project(v.Current) : null;
                s = "<b>" + (cur != null ? cur.Title : "Jarlsheim's builders") + "</b>";
                // Built doubles as the index of the next stage. With Built 2 of 5 stages, the text
                // shows Stages[2]; when Built equals the count, it shows "Finished".
                if (cur != null) s += $"\n<color=#c8c8c8>{(cur.Built < cur.Stages.Count ? "Building " + cur.Stages[cur.Built] : "Finished")} ({cur.Built}/{cur.Stages.Count})</color>";
                var quest = v != null ? v.Quest : null;
                if (quest != null && quest.HandIn && !quest.Done)
                    s += $"\n<color=#c8c8c8>{quest.Title}: {quest.Progress:N0} / {quest.Goal:N0}</color>";
                s += "\n[<color=yellow><b>$KEY_Use</b></color>] Hand in materials";
            }
            else if (p?.Reward?.kind == "monument")
            {
                // A carved record, not a shrine to use: names the first builders.
                s = "<b>" + (p.Reward.name ?? p.Title) + "</b>\n<color=#c8c8c8>"
                    + "Carved here: the realm's builders" + "</color>";
                var builders = v != null ? v.Builders : null;
                // Shows at most the first five builders, in the order the server sent them.
                foreach (var kv in (builders ?? new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, long>>()).Take(5))
                    s += $"\n<color=#e8c872>{kv.Key}</color> <color=#c8c8c8>{kv.Value:N0}</color>";
                s += "\n[<color=yellow><b>$KEY_Use</b></color>] Read every name";
            }
            else if (p?.Reward != null)
                s = "<b>" + p.Reward.name + "</b>\n<color=#c8c8c8>" + CapitalProjectServer.BuffText(p.Reward)
                    + "</color>\n[<color=yellow><b>$KEY_Use</b></color>] Receive the favour";
            else s = "<b>Capital project</b>";
            // Localizing here is what turns $KEY_Use into the bound key's name.
            return Localization.instance == null ? s : Localization.instance.Localize(s);
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only a plain press by the local player counts, not a hold.
            if (hold || user != Player.m_localPlayer) return false;
            if (HandIn)
            {
                // Blocked only when a view explicitly says the projects are disabled; with no
                // view, the panel still opens.
                if (CapitalProjectClient.State?.Enabled == false) return false;
                CapitalProjectPanel.Open(transform.position);
            }
            else if (CapitalProjectClient.Project(ProjectId)?.Reward?.kind == "monument")
            {
                var names = (CapitalProjectClient.State?.Builders ?? new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, long>>())
                    .Select(kv => $"{kv.Key} ({kv.Value:N0})").ToArray();
                Social.ChatClient.Notice("[Jarlsheim] "
                    + (CapitalProjectClient.Project(ProjectId).Reward.name ?? CapitalProjectClient.Project(ProjectId).Title)
                    + ": " + (names.Length == 0 ? "no names carved yet." : string.Join(", ", names)));
            }
            else
            {
                string err = CapitalProjectClient.TakeBuff(ProjectId);
                if (err != null) Player.m_localPlayer.Message(MessageHud.MessageType.Center, err);
            }
            return true;
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        /// <summary>
        /// Places the site at the spot, turned to face the spot's yaw. A hand-in pile gets a wider,
        /// lower trigger box than a reward spot.
        /// </summary>
        private static CapitalSite Make(string key, NpcSpot spot, string projectId, bool handIn)
        {
            var go = new GameObject("ValheimMMO_CapitalSite_" + key);
            go.transform.position = spot.Pos;
            go.transform.rotation = Quaternion.Euler(0f, spot.Facing, 0f);
            var site = go.AddComponent<CapitalSite>();
            site.ProjectId = projectId;
            site.HandIn = handIn;
            var bc = go.AddComponent<BoxCollider>();
            bc.isTrigger = true;
            bc.center = new Vector3(0f, handIn ? 1f : 1.2f, 0f);
            bc.size = handIn ? new Vector3(3.2f, 2.2f, 3.2f) : new Vector3(1.4f, 2.4f, 1.4f);
            return site;
        }

        public static void Tick()
        {
            var p = Player.m_localPlayer;
            // Checked before the throttle, so losing the player or the view tears the sites down
            // at once.
            if (p == null || CapitalProjectClient.State == null) { DropAll(); return; }
            // Lays out the sites at most once every 2s.
            if (Time.time < _next) return;
            _next = Time.time + Interval;

            var camp = Camps.Get("capital");
            if (camp == null) return;
            float d = Utils.DistanceXZ(p.transform.position, camp.Position);
            if (d > DropRange) { DropAll(); return; }
            // With sites up and no new view since the last layout, nothing is redone. After
            // DropAll, _builtFor is -1, so the next pass in range lays out again.
            if (d > SpawnRange || (All.Count > 0 && _builtFor == CapitalProjectClient.Version)) return;

            var bs = CampBuilder.All.FirstOrDefault(s => s.Camp?.Id == "capital");
            if (bs?.Build == null) return;   // not built yet; retry next tick
            // Recorded only once the camp build exists, so a missing build is retried on later
            // ticks.
            _builtFor = CapitalProjectClient.Version;

            // Spots are looked up by role and id, not by index.
            var want = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.KeyValuePair<NpcSpot, bool>>();
            var v = CapitalProjectClient.State;

            if (!string.IsNullOrEmpty(v.Site))
            {
                var spot = bs.Build.Spots.FirstOrDefault(s => s.Role == "capital_handin" && s.Id == "cp_" + v.Site);
                // The hand-in pile needs a spot with role "capital_handin" whose id matches; with
                // no match, no pile is placed.
                if (spot != null) want["cp_" + v.Site] = new System.Collections.Generic.KeyValuePair<NpcSpot, bool>(spot, true);
            }
            // Each finished project with a reward stands at its own spot.
            foreach (var proj in v.Projects.Where(x => x.Finished && x.Reward != null))
            {
                // A reward is placed only if the build has a matching "capital_reward" spot.
                var spot = bs.Build.Spots.FirstOrDefault(s => s.Role == "capital_reward" && s.Id == "cpr_" + proj.Id);
                if (spot != null) want["cpr_" + proj.Id] = new System.Collections.Generic.KeyValuePair<NpcSpot, bool>(spot, false);
            }

            // Anything no longer wanted is taken down, and a site that threw on
            // an earlier pass is retried. Anything still wanted and still
            // standing is left alone.
            foreach (var key in All.Keys.Where(k => !want.ContainsKey(k)).ToList())
            {
                if (All[key] != null) UnityEngine.Object.Destroy(All[key].gameObject);
                All.Remove(key);
            }
            foreach (var e in want)
            {
                // An entry whose object was destroyed is made again.
                if (All.TryGetValue(e.Key, out var existing) && existing != null) continue;
                // Takes the text after the first underscore. "cpr_big_hall" gives "big_hall", and
                // "cp_north" gives the site id "north", which hand-in sites never read.
                var projectId = e.Key.Substring(e.Key.IndexOf('_') + 1);
                // A failure for one spot is logged and that spot is left out, while the others are
                // still made.
                try { All[e.Key] = Make(e.Key, e.Value.Key, projectId, e.Value.Value); }
                catch (Exception ex) { Plugin.Log.LogWarning("Capital projects: spot " + e.Key + " failed: " + ex.Message); }
            }
        }

        /// <summary>
        /// Resetting _builtFor forces a full layout the next time the player comes in range.
        /// </summary>
        public static void DropAll()
        {
            foreach (var s in All.Values)
                if (s != null) UnityEngine.Object.Destroy(s.gameObject);
            All.Clear();
            _builtFor = -1;
        }
    }

    // ----- the view the capital sends ---------------------------------

    public class CapitalView
    {
        /// <summary>
        /// When false, Give refuses and the hand-in site cannot be used.
        /// </summary>
        public bool Enabled;
        /// <summary>
        /// An empty value means no hand-in pile and no pile keys.
        /// </summary>
        public string Site;           // the handin site's id
        /// <summary>
        /// The hover text at the pile looks this id up among Projects.
        /// </summary>
        public string Current;        // the project being built right now, or null
        public int Banked;            // resources not yet spent on a stage
        public Qv Quest;              // null while nothing is open
        public long MyTotal;
        /// <summary>
        /// Keys() and CapitalSite.Tick walk this list, so its order sets the order of keys and
        /// sites.
        /// </summary>
        public List<P> Projects = new List<P>();
        /// <summary>
        /// Builder names with amounts, shown in the order given; the hover text takes the first
        /// five.
        /// </summary>
        public List<KeyValuePair<string, long>> Builders = new List<KeyValuePair<string, long>>();

        public class P
        {
            /// <summary>
            /// Id is used both in "cp:" keys and in "cpr_" spot ids.
            /// </summary>
            public string Id, Title, Text;
            public int Tier;
            /// <summary>
            /// Number of stages standing, and also the index in Stages of the stage being built
            /// next.
            /// </summary>
            public int Built;
            /// <summary>
            /// Only Finished projects with a reward get a site.
            /// </summary>
            public bool Open, Finished;
            public List<string> Stages = new List<string>();
            public CapitalReward Reward;
        }
        public class Qv
        {
            /// <summary>
            /// Id also keys this game's hand-in tally in GivenToMe.
            /// </summary>
            public string Id, Title, Text, Label;
            // The pile to stand at and the step it shows.
            public string Pile;
            /// <summary>
            /// Room caps each hand-in in Give; a value of zero or below turns every hand-in away.
            /// </summary>
            public long Goal, Progress, Mine, Need, Room;
            /// <summary>
            /// A done quest, or one with HandIn false, refuses materials.
            /// </summary>
            public bool Done;
            public bool HandIn;
            public int Step;              // 0..4 for the pile's current look
            /// <summary>
            /// Give rejects any prefab not in this list.
            /// </summary>
            public List<string> Wanted = new List<string>();
        }
    }
}
