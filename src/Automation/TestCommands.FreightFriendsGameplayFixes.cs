/*
 * Answers automation test commands for the night-courier freight system, the friends feature and
 * several gameplay fixes, each returning an anonymous object as its result. Every TryHandle method
 * switches on the command name. It fills result and returns true when it knows the command, and
 * otherwise returns false with result null, so a caller can offer a command to each handler in
 * turn. Arguments come from a JObject; most are optional and fall back to defaults, while some
 * commands throw when a required argument or service is absent. Several gameplay commands change
 * live player, quest or creature state to measure it, and some undo part of that afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValheimMMO.Core;
using ValheimMMO.Progression;
using ValheimMMO.Quests;
using ValheimMMO.UI;
using ValheimMMO.World;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {

        /// <summary>
        /// Handles the freight commands. Only freight_switch, freight_runs and freight_credits
        /// change anything; the others only read Freight, FlightNetwork and Bounties.
        /// </summary>
        static bool TryHandleFreight(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                case "freight":
                {
                    // Describe the night's pairs and the day's cap.
                    int day = (int?)args["day"] ?? Bounties.Today;
                    // camp narrows the pairs to one origin; null or "all" keeps every camp.
                    string only = (string)args["camp"];
                    Player p = Player.m_localPlayer;
                    // Origins and their destinations are both sorted ordinally, so the pair list
                    // comes out in the same order on every call. done is -1 when there is no local
                    // player.
                    result = new
                    {
                        enabled = Freight.Enabled,
                        today = Bounties.Today,
                        day,
                        dailyCap = Freight.DailyCap,
                        done = p == null ? -1 : Freight.DoneToday(p),
                        pairs = FlightNetwork.Graph.Keys.OrderBy(c => c, StringComparer.Ordinal)
                            .Where(c => only == null || only == "all" || c == only)
                            .SelectMany(from => FlightNetwork.Graph[from].OrderBy(t => t, StringComparer.Ordinal), (from, to) => new
                            {
                                id = Freight.Id(from, to, day),
                                from,
                                to,
                                road = Math.Round(Freight.RoadLength(from, to), 1),
                                offered = Freight.Offered(from, to),
                            })
                            .ToArray()
                    };
                    return true;
                }

                case "freight_switch":
                {
                    // Flip the night-courier master switch without the config file or a reload. The config entry
                    // is the source of truth; reading or writing it goes straight through.
                    var switchEntry = ServerConfig.Entries.FirstOrDefault(e => e.Definition.Key == "Enabled" && e.Definition.Section == "Freight") as BepInEx.Configuration.ConfigEntry<bool>
                        ?? throw new ArgumentException("no [Freight] Enabled setting");
                    // was is read before any write so the reply shows the transition; without an
                    // on argument the command only reads.
                    bool was = switchEntry.Value;
                    if (args["on"] != null) switchEntry.Value = (bool)args["on"];
                    result = new { was, now = switchEntry.Value };
                    return true;
                }

                case "freight_runs":
                {
                    // Drive the per-courier day cap directly. set:<n> overwrites one courier's count (and a cap of
                    // zero switches that courier off); clear empties the board. Always reads back the resulting
                    // count, the cap, and whether the courier may still start another run.
                    string who = (string)args["name"];
                    // clear wins when both clear and set are given; TestSetRuns with a null name
                    // and zero is the clear form.
                    if ((bool?)args["clear"] == true) Freight.TestSetRuns(null, 0);
                    else if (who != null && args["set"] != null) Freight.TestSetRuns(who, (int)args["set"]);
                    // Without a name, runs is -1 and canRun false, so a clear-only call still
                    // gives a well-formed reply.
                    result = new
                    {
                        name = who,
                        runs = who == null ? -1 : Freight.RunsToday(who),
                        canRun = who != null && Freight.CanRun(who),
                        cap = Freight.DailyCap
                    };
                    return true;
                }

                case "freight_credits":
                {
                    // Replay arrivals at camps for a named character, then report which of the given ids count.
                    List<string> ids = args["ids"]?.Select(j => (string)j).ToList() ?? new List<string>();
                    string who = (string)args["name"];
                    // Arrivals are replayed in the given order before any id is judged; who is
                    // null if name is omitted.
                    foreach (string camp in args["arrived"]?.Select(j => (string)j) ?? new string[0]) Freight.TestArrive(who, camp);
                    // Each id is checked by Credits against the whole ids list, so one id's result
                    // can depend on the other ids in the request. Only those that pass are kept,
                    // in request order.
                    result = new { cap = Freight.DailyCap, counted = ids.Where(id => Freight.Credits(id, ids, who)).ToArray() };
                    return true;
                }

                case "freight_parse":
                {
                    string id = (string)args["id"];
                    // Parse has to assign from, to and day even when it fails. canonical rebuilds
                    // the id from the parsed parts, so comparing it with the input shows whether
                    // the id round-trips.
                    bool ok = Freight.Parse(id, out string from, out string to, out int day);
                    result = new { id, ok, from, to, day, canonical = ok ? Freight.Id(from, to, day) : null };
                    return true;
                }
            }
            return false;
        }

        /// <summary>A night's run as the client mirror holds it: the caravans' fixed meeting points, the parcel's pay,
        /// its rep, and its terms, all read off the graph and the night's own rotation.</summary>
        static object DescribeFreight(string from, string to, int day, Player p)
        {
            string id = Freight.Id(from, to, day);
            // A night's parcel exists only until the morning turns over: today or the night just gone.
            QuestDef q = (day == Bounties.Today || day == Bounties.Yesterday) ? Freight.Get(id) : null;
            // Only the first objective is described. With no quest, every quest-derived field
            // below falls back to null or zero.
            ObjectiveDef ob = q?.objectives.FirstOrDefault();
            // Pickup is the position of the quest's giver NPC and drop that of its turn-in NPC;
            // both are reported as x and z rounded to one decimal, leaving out height.
            Vector3? pickup = q == null ? (Vector3?)null : QuestManager.NpcPosition(QuestManager.Npc(q.npc));
            Vector3? drop = q == null ? (Vector3?)null : QuestManager.NpcPosition(QuestManager.Npc(q.turnIn));
            // ambushLegs counts waypoints whose ambush list is non-null and non-empty. player
            // status is given only when both a player and a quest exist.
            return new
            {
                pickupAt = pickup == null ? null : new { x = Math.Round(pickup.Value.x, 1), z = Math.Round(pickup.Value.z, 1) },
                dropAt = drop == null ? null : new { x = Math.Round(drop.Value.x, 1), z = Math.Round(drop.Value.z, 1) },
                id,
                from,
                to,
                hasQuest = q != null,
                offeredToday = Freight.Offered(from, to),
                title = q?.title,
                npc = q?.npc,
                turnIn = q?.turnIn,
                minLevel = q?.minLevel ?? 0,
                level = q?.level ?? 0,
                road = Math.Round(Freight.RoadLength(from, to), 1),
                rewardGold = q?.rewardGold ?? 0,
                rewardXp = q == null ? 0 : QuestManager.RewardXp(q),
                repValue = q == null ? 0 : Reputation.QuestValue(q),
                repFaction = q?.repFaction,
                objectiveType = ob?.type,
                objectiveToward = ob?.toward,
                objectivePullCart = ob?.pullCart,
                objectiveNpcName = ob?.npcName,
                objectiveNpcHealth = ob?.npcHealth ?? 0f,
                legs = ob?.waypoints.Count ?? 0,
                ambushLegs = ob == null ? 0 : ob.waypoints.Count(w => w.ambush != null && w.ambush.Count > 0),
                player = p != null && q != null ? QuestManager.StatusOf(p, q).ToString() : null
            };
        }

        /// <summary>
        /// Handles the friends commands. The client request commands report only what was sent, not
        /// the server's answer, while the server commands read or act on the friend tables
        /// directly.
        /// </summary>
        static bool TryHandleFriends(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                case "friends_list":
                    // log is the tail of the client log, 15 entries by default. With 40 entries
                    // and count 15 it skips 25 and returns the last 15; with fewer entries than
                    // count it skips none, and a count of zero or below returns nothing.
                    result = new
                    {
                        state = Social.FriendsClient.State,
                        version = Social.FriendsClient.Version,
                        noticesOn = Social.FriendsClient.NoticesOn,
                        log = Social.FriendsClient.Log.Skip(Math.Max(0, Social.FriendsClient.Log.Count - (((int?)args["count"]) ?? 15))).ToArray(),
                    };
                    return true;
                // Nothing waits for the server here: the reply names the operation, and a missing
                // name is sent as an empty string rather than null.
                case "friends_refresh": Social.FriendsClient.Request("list", ""); result = new { sent = "list" }; return true;
                case "friends_add": Social.FriendsClient.Add((string)args["name"] ?? "", (string)args["note"]); result = new { sent = "add" }; return true;
                case "friends_remove": Social.FriendsClient.Remove((string)args["name"] ?? ""); result = new { sent = "remove" }; return true;
                case "friends_accept": Social.FriendsClient.Accept((string)args["name"] ?? ""); result = new { sent = "accept" }; return true;
                case "friends_decline": Social.FriendsClient.Decline((string)args["name"] ?? ""); result = new { sent = "decline" }; return true;
                case "friends_cancel": Social.FriendsClient.Cancel((string)args["name"] ?? ""); result = new { sent = "cancel" }; return true;
                // op and arg go straight through. sent echoes op as given, so it is null when op
                // is missing even though an empty op was sent.
                case "friends_raw": Social.FriendsClient.Request((string)args["op"] ?? "", (string)args["arg"] ?? ""); result = new { sent = (string)args["op"] }; return true;
                case "friends_can_invite": result = new { name = (string)args["name"], can = Social.FriendsClient.CanInviteToGroup((string)args["name"]) }; return true;
                // open is IsOpen read right after the call.
                case "friends_open": FriendsPanel.Open(); result = new { open = FriendsPanel.IsOpen }; return true;
                case "friends_close": FriendsPanel.Close(); result = new { open = FriendsPanel.IsOpen }; return true;

                // The server's player list plus its friend tables, optionally narrowed to one name.
                case "friends_server":
                {
                    // who narrows lists to that owner and pending to requests where who is either
                    // sender or recipient, matching case-insensitively. Online names are listed
                    // only while the server is active.
                    string who = (string)args["name"];
                    result = new
                    {
                        active = Social.FriendsServer.Active,
                        online = Social.FriendsServer.Active ? Social.ServerPlayers.OnlineNames().ToArray() : new string[0],
                        lists = Social.FriendsServer.All.Where(l => who == null || l.Owner.Equals(who, StringComparison.OrdinalIgnoreCase)).ToArray(),
                        pending = Social.FriendsServer.Pending.Where(r => who == null || r.From.Equals(who, StringComparison.OrdinalIgnoreCase) || r.To.Equals(who, StringComparison.OrdinalIgnoreCase)).ToArray(),
                    };
                    return true;
                }

                // One exchange with the server as a named character would spend: the reply and what it produced.
                case "friends_check":
                {
                    if (!Social.FriendsServer.Active) throw new System.InvalidOperationException("the friends server is not running here");
                    string who = (string)args["as"] ?? throw new System.ArgumentException("as: the character to act as");
                    // op and arg default to empty strings. View is read after Handle, so it
                    // reflects whatever the exchange changed.
                    string reply = Social.FriendsServer.Handle(who, (string)args["op"] ?? "", (string)args["arg"] ?? "");
                    result = new { reply, view = Social.FriendsServer.View(who) };
                    return true;
                }

                case "friends_reset_limits":
                    Social.FriendsServer.ResetLimits();
                    result = new { cleared = true };
                    return true;

                // The name goes to Forget as given, including null when omitted.
                case "friends_forget": Social.FriendsServer.Forget((string)args["name"]); result = new { forgot = (string)args["name"] }; return true;
                default: return false;
            }
        }

        /// <summary>
        /// Handles the gf commands, which put the local player or a chosen creature into a set
        /// situation and report what the game code does there.
        /// </summary>
        static bool TryHandleGameplayFixes(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                case "gf_constants":
                {
                    // Every number here is a literal written into the reply. Only abilityText is
                    // read live, as the volva class's Hex Bolt text for TextFor(1), and it is null
                    // if that class or ability is not registered.
                    result = new
                    {
                        slowSeconds = 3f,
                        slowSpeed = 0.25f,
                        campStaminaMul = 0.25f,
                        minStamina = 2f,
                        castStamina = 4f,
                        tiredFraction = 0.05f,
                        facingArc = 90f,
                        abilityText = ValheimMMO.Classes.ClassRegistry.Get("volva")?.Abilities.FirstOrDefault(a => a.Name == "Hex Bolt")?.TextFor(1),
                    };
                    return true;
                }
                case "gf_quest_drop":
                {
                    Player p = Me;
                    // Without a quest argument, the first quest whose first objective is a collect
                    // is used. A named quest must contain a collect objective for the index below
                    // to be usable.
                    QuestDef q = args["quest"] != null ? QuestManager.Get((string)args["quest"]) : QuestManager.Db.quests.FirstOrDefault(d => d.objectives.FirstOrDefault()?.type == "collect");
                    if (q == null) throw new ArgumentException("no collect quest");
                    int index = q.objectives.FindIndex(o => o.type == "collect");
                    string wanted = q.objectives[index].target;
                    var state = QuestState.Get(p);
                    // Inventory counts go by the item's shared name, so that name is looked up
                    // once from the prefab of the collect target.
                    string shared = ObjectDB.instance.GetItemPrefab(wanted).GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
                    int Owned() => p.GetInventory().CountItems(shared);
                    // The quest is made active with fresh progress, and the collect objective is
                    // seeded at the current count, so the drop and pickups below run against an
                    // active collect objective.
                    state.Active[q.id] = new int[q.objectives.Count];
                    state.Active[q.id][index] = p.GetInventory().CountItems(shared);

                    // ownedBefore is the baseline the cleanup returns to. The two adds bring in
                    // five items in stacks of 2 and 3.
                    int ownedBefore = Owned();
                    p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(wanted), 2);
                    p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(wanted), 3);

                    // Drop five from the stack and find what landed.
                    int droppedBeforeVanilla = Owned();
                    var dropStack = p.GetInventory().GetAllItems().First(i => i.m_shared.m_name == shared);
                    // Every ItemDrop in the scene is recorded before the drop, so the first one
                    // found afterwards that is not in the set is the item just dropped.
                    var seenDrop = new HashSet<ItemDrop>(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None));
                    // Five are dropped from the first inventory stack with the item's shared name.
                    p.DropItem(p.GetInventory(), dropStack, 5);
                    int droppedAfterVanilla = Owned();
                    ItemDrop dropped = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).First(i => !seenDrop.Contains(i));

                    // The postfixes installed on ItemDrop.DropItem.
                    string[] chain = HarmonyLib.Harmony.GetPatchInfo(HarmonyLib.AccessTools.Method(typeof(ItemDrop), "DropItem"))?.Postfixes.Select(patch => patch.owner).ToArray() ?? new string[0];

                    // The dropped item is checked by the quest drop guard and then picked up. The
                    // counts before and after show whether it came back.
                    bool droppedPlayerOwned = QuestDropGuard.IsPlayerDropped(dropped);
                    string why = Why(dropped.gameObject);

                    bool pickedUp = p.Pickup(dropped.gameObject, false, false);
                    int ownedAfter = Owned();

                    // A separate stack of the same item on the ground.
                    GameObject loose = UnityEngine.Object.Instantiate(ObjectDB.instance.GetItemPrefab(wanted), p.transform.position + p.transform.forward, Quaternion.identity);
                    // The spawned copy gets a stack of 2 and never passes through DropItem, giving
                    // a ground stack the player did not drop to compare with.
                    loose.GetComponent<ItemDrop>().m_itemData.m_stack = 2;
                    string whyLoose = Why(loose);
                    bool pickedUpLoose = p.Pickup(loose, false, false);
                    int ownedAfterLoose = Owned();

                    // Remove the items again and abandon the quest.
                    p.GetInventory().RemoveItem(shared, Math.Max(0, p.GetInventory().CountItems(shared) - ownedBefore));
                    QuestManager.Abandon(p, q);

                    result = new { quest = q.id, collect = wanted, owned = ownedBefore, droppedBeforeVanilla, droppedAfterVanilla, droppedPlayerOwned, pickedUp, ownedAfter, pickedUpLoose, ownedAfterLoose, chain, why, whyLoose };
                    return true;
                }

                case "gf_facing":
                {
                    // Turn toward the creature, offset by the given yaw, and target it.
                    Player p = Me;
                    Character target = FindCreature(args, out _);
                    Vector3 to = target.transform.position - p.transform.position;
                    // Height is zeroed so the turn is about the vertical axis only. yaw then
                    // rotates the facing away from the creature, and off is an unsigned angle from
                    // 0 to 180, so a yaw of 120 or -120 both read 120.
                    to.y = 0f;
                    p.transform.rotation = Quaternion.LookRotation(to) * Quaternion.Euler(0f, (float?)args["yaw"] ?? 0f, 0f);
                    WowHud.TargetTracker.Select(target);

                    result = new { faces = Classes.Combat.Facing(p, target), behind = Classes.Combat.TargetBehind(p, false), off = Vector3.Angle(p.transform.forward, to) };
                    return true;
                }

                case "gf_tired":
                {
                    // Stamina is the one thing the player refills by itself, so a cast has to be asked for on the
                    // spot: drain it, then ask.
                    Player p = Me;
                    // pct is required and clamped to 0..1, then written into the private stamina
                    // field. With a maximum of 100 and pct 0.03, stamina becomes 3.
                    HarmonyLib.Traverse.Create(p).Field("m_stamina").SetValue(p.GetMaxStamina() * Mathf.Clamp01((float)args["pct"]));
                    result = new { blocked = Classes.Combat.TooTiredToCast(p), have = p.GetStamina(), max = p.GetMaxStamina() };
                    return true;
                }

                case "gf_hex":
                {
                    Character target = FindCreature(args, out _);
                    ZNetView nv = target.GetComponent<ZNetView>();
                    // Take ownership of the creature before slowing it.
                    if (nv != null && nv.IsValid() && !nv.IsOwner()) nv.ClaimOwnership();
                    HitData hit = new HitData { m_skill = Skills.SkillType.ElementalMagic, m_skillRaiseAmount = 0.0237f };
                    var se = target.GetSEMan();
                    // endSlow removes any active hex slow first, so the cast starts on a creature
                    // without it. The same stable hash names the effect here and in the lookup
                    // after the cast.
                    if ((bool?)args["endSlow"] == true) se.RemoveStatusEffect("ValheimMMO_hexslow".GetStableHashCode(), true);
                    // The tier is read before and after HexSlow so the reply shows what one cast
                    // changed.
                    double was = Tier(nv);

                    Classes.Combat.HexSlow(target, hit, false);

                    double after = Tier(nv);

                    var slow = se.GetStatusEffect("ValheimMMO_hexslow".GetStableHashCode());
                    // speed starts at 1 and is passed by reference to the status effect speed
                    // modifiers with a forward direction, so the value left is the factor the
                    // active effects apply.
                    float speed = 1f;
                    se.ApplyStatusEffectSpeedMods(ref speed, Vector3.forward);
                    result = new { applied = slow != null, remaining = slow != null ? slow.GetRemaningTime() : 0f, speed, frost = se.GetStatusEffect(SEMan.s_statusEffectFrost) != null, wasTier = was, afterTier = after };
                    return true;
                }

                case "gf_camp_stamina":
                {
                    Player p = Me;
                    // TestInCamp overrides the camp check while the measurements run. The finally
                    // block sets it back to null even if a step throws, so the override does not
                    // outlive the command.
                    World.CampStamina.TestInCamp = (bool?)args["inCamp"] ?? false;
                    try
                    {
                        // Each measurement refills stamina to the maximum first, so each cost is
                        // the drop from a full bar and does not depend on the step before. With a
                        // maximum of 100 and 75 left after the jump, jump is 25.
                        float max = p.GetMaxStamina();
                        HarmonyLib.Traverse.Create(p).Field("m_stamina").SetValue(max);
                        HarmonyLib.Traverse.Create(p).Method("OnJump").GetValue();
                        float jump = max - p.GetStamina();

                        HarmonyLib.Traverse.Create(p).Field("m_stamina").SetValue(max);
                        // Running is forced on and CheckRun is called with a forward move, so the
                        // run cost is charged for that one call.
                        HarmonyLib.Traverse.Create(p).Field("m_run").SetValue(true);
                        HarmonyLib.Traverse.Create(p).Method("CheckRun", Vector3.forward, 0.5f).GetValue();
                        float run = max - p.GetStamina();

                        HarmonyLib.Traverse.Create(p).Field("m_stamina").SetValue(max);
                        // attack is the cost of a direct UseStamina of 5.
                        p.UseStamina(5f);
                        float attack = max - p.GetStamina();

                        result = new
                        {
                            jump, run, attack,
                            free = World.CampStamina.Free(p),
                            runSkill = SkillLevel(p, Skills.SkillType.Run),
                            jumpSkill = SkillLevel(p, Skills.SkillType.Jump),
                            swimSkill = SkillLevel(p, Skills.SkillType.Swim),
                        };
                    }
                    finally
                    {
                        World.CampStamina.TestInCamp = null;
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the local player's item at the given position in GetAllItems order. index is
        /// required and must be from 0 to the item count minus one, so with three items an index of
        /// 3 throws.
        /// </summary>
        static ItemDrop.ItemData GemItem(JObject args)
        {
            var items = Me.GetInventory().GetAllItems();
            int index = (int?)args["index"] ?? throw new ArgumentException("index");
            if (index < 0 || index >= items.Count) throw new ArgumentException("no such item");
            return items[index];
        }
    }
}
