/*
 * Runs the client side of the GM tools: the server owns each character's GM state, and this class
 * sends requests and mirrors what the server pushes back. Tick must be called every frame. It
 * registers the routed RPC handlers on each new ZRoutedRpc instance, then keeps re-applying the
 * mirrored god, ghost, fly and speed state to the local player, samples hover targets and handles
 * map-pick teleports. The /gm console command turns text into an op name plus compact JSON for the
 * server, and risky ops wait as a pending closure until "/gm confirm" arrives within 20 seconds.
 * Server replies update LastOp, LastMessage and Data and bump Version, so UI can notice change.
 * The nested Harmony patches read the Mine flag and a vanish bool on each player's ZDO to hide
 * vanished players, tag GM nameplates, and keep a GM character out of drops, XP, kill credit,
 * achievements, parties and PvP.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Currency;
using ValheimMMO.Loot;
using ValheimMMO.Quests;
using ValheimMMO.Social;
using ValheimMMO.UI;
using ValheimMMO.Progression;
using ValheimMMO.World;

namespace ValheimMMO.Server
{
    /// <summary>
    /// Client half of GM tools. The character's GM state lives on the SERVER - this side sends requests
    /// and keeps a copy of the state for the visuals.
    /// </summary>
    public static class GmClient
    {
        public const string KitKey = "ValheimMMO.GmKit";
        /// <summary>
        /// Hashed once with GetStableHashCode, so every client computes the same ZDO key.
        /// ApplyState writes it for the local player, and the Patches read it for any player.
        /// </summary>
        private static readonly int VanishKey = "ValheimMMO_Vanish".GetStableHashCode();

        /// <summary>
        /// True while the local character is a GM. OnEnter sets it, and each server state message
        /// overwrites it. The /gm command and most patches check it before doing anything.
        /// </summary>
        public static bool Mine { get; private set; }
        /// <summary>
        /// Only ever true while Mine is true; RPC_State ANDs the server's bypass flag with Mine.
        /// </summary>
        public static bool BypassOn { get; private set; }
        /// <summary>
        /// Desired state as last pushed by the server. ApplyState copies these onto the player
        /// every frame rather than reading them back from the game.
        /// </summary>
        public static bool God, Vanish, Fly;
        /// <summary>
        /// Movement multiplier, clamped to 1..5 when it comes from the server. At 1 the speed
        /// patches leave the game's values alone.
        /// </summary>
        public static float Speed = 1f;
        /// <summary>Every GM in the world this server knows.</summary>
        public static readonly HashSet<string> Names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Rolling chat history of GM notices, capped at 200 entries by Say.
        /// </summary>
        public static readonly List<string> Log = new List<string>();
        /// <summary>
        /// UI can cache this number and redraw only when it differs.
        /// </summary>
        public static int Version { get; private set; }        // bumps on state change
        /// <summary>
        /// Latest non-null "data" payload per op name; a newer reply for the same op replaces the
        /// older one.
        /// </summary>
        public static readonly Dictionary<string, JToken> Data = new Dictionary<string, JToken>();
        /// <summary>
        /// Set from the most recent server reply by RPC_Reply.
        /// </summary>
        public static string LastOp = "", LastMessage = "";
        public static bool LastOk;
        public static string KitResult = "";   // what was put in the bags, or why it wasn't
        /// <summary>
        /// Remembers which ZRoutedRpc instance the handlers were registered on. When the instance
        /// changes, Tick registers the four handlers again on the new one.
        /// </summary>
        private static ZRoutedRpc _registeredOn;
        /// <summary>
        /// Time.time gate that limits ReadTargets to four calls per second.
        /// </summary>
        private static float _nextTarget;
        /// <summary>
        /// The creature and piece ids are ZDO id text from GmServer.ZdoText, or empty when nothing
        /// valid is hovered. Their names are filled only when an id was found. TargetPlayer keeps
        /// its last value when no player is hovered.
        /// </summary>
        public static string TargetCreature = "", TargetCreatureName = "", TargetPiece = "", TargetPieceName = "", TargetPlayer = "";

        /// <summary>true for a *player's* GM character - not the NPC Game_Master that dies at the end of a boss fight.</summary>
        public static bool IsGmName(string name)
        {
            // A null or empty name is never a GM.
            if (string.IsNullOrEmpty(name)) return false;
            // On the server the authoritative list in CharacterServer answers; clients use the
            // Names snapshot sent by RPC_Names.
            if (ZNet.instance != null && ZNet.instance.IsServer()) return CharacterServer.IsGmName(name);
            return Names.Contains(name);
        }
        public static bool IsGmPlayer(Player p) { return p != null && IsGmName(p.GetPlayerName()); }
        public static bool IsVanished(Player p) { return Patches.Vanished(p); }

        /// <summary>
        /// False until the GM kit has been applied for the current GM session; Tick sets it true
        /// after one application.
        /// </summary>
        private static bool _kitDone;

        /// <summary>Switch roles: resets the GM state.</summary>
        public static void OnEnter(bool gm)
        {
            // Clears every mirrored flag, so a role switch starts from plain play until the server
            // sends fresh state.
            Mine = gm; BypassOn = false;
            Fly = God = Vanish = false; Speed = 1f;
            // A non-GM role marks the kit as already done, so GmKit.Apply is only reached after
            // entering as a GM.
            _kitDone = !gm;
            MapPick = false; KitResult = "";
            // Bumped so UI showing the old state redraws.
            Version++;
        }

        // ---------------- per-frame sync ----------------

        public static void Tick()
        {
            // Handlers are only wanted on a client. On the server, or with no network, the
            // registration memory is cleared so a later client session registers again.
            if (ZRoutedRpc.instance == null || ZNet.instance == null || ZNet.instance.IsServer())
            { _registeredOn = null; return; }
            // Compared by reference because a reconnect creates a new ZRoutedRpc whose handler
            // table is empty.
            if (!ReferenceEquals(_registeredOn, ZRoutedRpc.instance))
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<string>("ValheimMMO_GmState", RPC_State);
                _registeredOn.Register<string>("ValheimMMO_GmNames", RPC_Names);
                _registeredOn.Register<string>("ValheimMMO_GmReply", RPC_Reply);
                _registeredOn.Register<string, string>("ValheimMMO_GmDo", RPC_Do);
            }
            var p = Player.m_localPlayer;
            if (p == null)
            {
                if (Mine) Chosen();
                return;
            }
            // Everything below acts only on a GM character.
            if (!Mine) return;

            // The kit goes in once, as soon as GmKit reports the player ready. Its outcome text is
            // kept in KitResult and echoed to chat.
            if (!_kitDone && GmKit.Ready(p)) { _kitDone = true; KitResult = GmKit.Apply(p); Say(KitResult); }
            // Runs every frame so a death, respawn or anything else that resets god, ghost or fly
            // on the player is undone on the next frame.
            ApplyState(p);
            // Sampling every 0.25 s: if Time.time is 10.1 and _nextTarget is 10.0, targets are
            // read and the next read waits until 10.35.
            if (Time.time >= _nextTarget) { _nextTarget = Time.time + 0.25f; ReadTargets(p); }
            // MapPick is armed elsewhere and cleared by TickMapPick after one click.
            if (MapPick) TickMapPick(p);
            GmRoads.Tick();
        }

        private static bool Chosen()
        {
            return true;
        }

        private static void ReadTargets(Player p)
        {
            // Skipped while the GM panel is open, so the target chosen before opening it stays put
            // while buttons are clicked.
            if (GmPanel.IsOpen) return;
            var c = p.GetHoverCreature();
            var cz = c != null ? c.GetComponent<ZNetView>() : null;
            // Only a non-player creature with a valid net view counts; hovered players go to
            // TargetPlayer instead.
            TargetCreature = cz != null && cz.IsValid() && !c.IsPlayer() ? GmServer.ZdoText(cz.GetZDO().m_uid) : "";
            TargetCreatureName = TargetCreature.Length > 0 ? Utils.GetPrefabName(c.gameObject) : "";
            // Hovering nothing, or a creature, leaves TargetPlayer unchanged, so name-less /gm
            // commands still aim at the last player hovered. The local player is never picked.
            TargetPlayer = c != null && c.IsPlayer() && c != p ? ((Player)c).GetPlayerName() : TargetPlayer;
            var h = p.GetHoverObject();
            // GetComponentInParent lets a hovered child collider resolve to its build piece.
            var pc = h != null ? h.GetComponentInParent<Piece>() : null;
            var pz = pc != null ? pc.GetComponent<ZNetView>() : null;
            TargetPiece = pz != null && pz.IsValid() ? GmServer.ZdoText(pz.GetZDO().m_uid) : "";
            TargetPieceName = TargetPiece.Length > 0 ? Utils.GetPrefabName(pc.gameObject) : "";
        }

        /// <summary>Re-apply what the server says, so alt-tabbing or a death can't drop it.</summary>
        private static void ApplyState(Player p)
        {
            // Each setter runs only on a mismatch, so an already-correct player is not touched
            // every frame.
            if (p.InGodMode() != God) p.SetGodMode(God);
            if (p.InGhostMode() != Vanish) p.SetGhostMode(Vanish);
            var nv = p.GetComponent<ZNetView>();
            // The vanish flag is also written to the player's ZDO, which is how other clients
            // learn of it through the Patches. It is written only when it differs, to avoid a ZDO
            // change every frame.
            if (nv != null && nv.IsValid() && nv.GetZDO().GetBool(VanishKey) != Vanish)
                nv.GetZDO().Set(VanishKey, Vanish);
            // ToggleDebugFly flips the mode, so it must only be called when the current mode
            // differs from Fly.
            if (p.InDebugFlyMode() != Fly) p.ToggleDebugFly();
            // Fly speed scales from a base of 20: Speed 2.5 gives 50, and Speed 1 gives 20.
            Character.m_debugFlySpeed = Mathf.RoundToInt(20f * Speed);
        }

        /// <summary>
        /// Looked up once by name through reflection and invoked by ScreenToWorld for map picks.
        /// </summary>
        private static readonly System.Reflection.MethodInfo ScreenToWorldPoint =
            AccessTools.Method(typeof(Minimap), "ScreenToWorldPoint");

        // ---------------- requests ----------------

        public static void Request(string op, JObject args = null)
        {
            // Requests are silently dropped when there is no RPC layer or no local player.
            if (ZRoutedRpc.instance == null || Player.m_localPlayer == null) return;
            // The op name and its arguments as one-line JSON; a null args object becomes "{}".
            ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_Gm", op,
                (args ?? new JObject()).ToString(Newtonsoft.Json.Formatting.None));
        }

        /// <summary>
        /// Serializes any object, such as an anonymous type, into the JSON arguments.
        /// </summary>
        public static void Request(string op, object args) { Request(op, JObject.FromObject(args)); }

        /// <summary>
        /// Builds a JSON object from alternating key and value arguments. Pairs("x", 1f, "z", 2f)
        /// gives {"x":1.0,"z":2.0}. A trailing key without a value is ignored, a null value becomes
        /// an empty string, and a non-string key fails the cast.
        /// </summary>
        internal static JObject Pairs(params object[] kv)
        {
            var o = new JObject();
            for (int i = 0; i + 1 < kv.Length; i += 2)
                o[(string)kv[i]] = JToken.FromObject(kv[i + 1] ?? "");
            return o;
        }

        // ---------------- incoming ----------------

        public static string NameplateOf(string playerName) { return Patches.NameplateOf(playerName); }
        /// <summary>
        /// Finds the first loaded player whose name matches case-insensitively. That player counts
        /// as visible if any renderer, including ones on inactive children, is enabled;
        /// Player_Update disables them all for vanished players.
        /// </summary>
        public static bool VisibleToMe(string playerName)
        {
            var hud = Enumerable.FirstOrDefault(Player.GetAllPlayers(), x => string.Equals(x.GetPlayerName(), playerName, StringComparison.OrdinalIgnoreCase));
            return hud != null && hud.GetComponentsInChildren<Renderer>(true).Any(r => r.enabled);
        }

        /// <summary>
        /// Only one action can be pending: a new call replaces any earlier one, and its 20-second
        /// window starts again. The closure holds the values chosen when the command was typed.
        /// </summary>
        public static void Destructive(string what, System.Action send)
        {
            _pending = send;
            _pendingUntil = Time.time + 20f;
            Say(what + ": are you sure? Type /gm confirm within 20 seconds.");
        }
        private static System.Action _pending;
        private static float _pendingUntil;

        private static void RPC_State(long sender, string json)
        {
            // Each incoming handler drops messages not sent by the server peer.
            if (!FromServer(sender)) return;
            var j = JObject.Parse(json);
            // Missing fields fall back to false, so a message without "gm" turns GM mode off.
            Mine = (bool?)j["gm"] ?? false;
            BypassOn = Mine && ((bool?)j["bypass"] ?? false);
            God = (bool?)j["god"] ?? false; Vanish = (bool?)j["vanish"] ?? false; Fly = (bool?)j["fly"] ?? false;
            // Speed is forced into 1..5: a sent 7 becomes 5, 0.5 becomes 1, and a missing value
            // becomes 1.
            Speed = Mathf.Clamp((float?)j["speed"] ?? 1f, 1f, 5f);
            Version++;
        }

        private static void RPC_Names(long sender, string csv)
        {
            if (!FromServer(sender)) return;
            // The list is replaced wholesale, never merged.
            Names.Clear();
            // A null payload clears the list. Empty entries are skipped, so "a,,b" gives a and b.
            foreach (var n in (csv ?? "").Split(','))
                if (n.Length > 0) Names.Add(n);
        }

        private static void RPC_Reply(long sender, string json)
        {
            if (!FromServer(sender)) return;
            var j = JObject.Parse(json);
            LastOp = (string)j["op"] ?? ""; LastOk = (bool?)j["ok"] ?? false;
            LastMessage = (string)j["msg"] ?? "";
            // A null or missing data field leaves the earlier Data entry for that op in place.
            if (j["data"] != null && j["data"].Type != JTokenType.Null) Data[LastOp] = j["data"];
            // Ops starting with "roads_" are also handed to GmRoads, which receives the data only
            // when it is a JSON object.
            if (LastOp.StartsWith("roads_", StringComparison.Ordinal))
                GmRoads.OnReply(LastOp, LastOk, j["data"] as JObject);
            // Refusals are prefixed so the GM can tell them apart; replies with an empty message
            // print nothing here.
            if (LastMessage.Length > 0) Say((LastOk ? "" : "Refused: ") + LastMessage);
            // A successful inspect with object data also prints the readable summary lines.
            if (LastOk && j["data"] is JObject d && LastOp == "inspect")
                foreach (var line in InspectLines(d)) Say(line);
            Version++;
        }

        /// <summary>
        /// Yields lines lazily. The summary line always comes first, and the position, gear, quest
        /// and territory lines appear only when those fields exist. Each quest's "steps" and the
        /// territory's "standingInWardOf" are cast as arrays.
        /// </summary>
        private static IEnumerable<string> InspectLines(JObject d)
        {
            // Shown online only when "online" is literally true; missing or false reads offline.
            yield return $"{d["name"]} (account {d["account"]}): level {d["level"]} {d["cls"]}, {d["copper"]} copper, {(((bool?)d["online"]) == true ? "online" : "offline")}, strikes {d["strikes"]}";
            if (d["position"] is JArray pos)
                yield return $"Position {pos[0]}, {pos[1]}, {pos[2]}  zone {d["zone"]}";
            if (d["gear"] is JArray gear)
                yield return "Gear: " + string.Join(", ", gear.Select(gg => (string)gg["item"] + " r" + (string)gg["rarity"]).ToArray());
            if (d["quests"] is JArray qs)
                foreach (var q in qs)
                    yield return $"Quest {q["title"]}: " + string.Join(", ", ((JArray)q["steps"]).Select(s => $"{s["label"]} {s["have"]}/{s["need"]}").ToArray());
            var t = d["territory"];
            if (t != null)
                yield return $"Wards {t["wards"]}/{t["wardLimit"]}, portals {t["portals"]}/{t["portalLimit"]}, standing in {((JArray)t["standingInWardOf"]).Count} ward(s)";
        }

        /// <summary>
        /// Actions the server asks this client to carry out on its own player. The sender check
        /// runs first, and an unknown op is ignored without a message.
        /// </summary>
        private static void RPC_Do(long sender, string op, string json)
        {
            if (!FromServer(sender)) return;
            var p = Player.m_localPlayer;
            if (p == null) return;
            var j = JObject.Parse(json);
            switch (op)
            {
                case "heal":
                    // Health is set to maximum, and stamina is topped up by adding its maximum.
                    p.SetHealth(p.GetMaxHealth()); p.AddStamina(p.GetMaxStamina());
                    p.Message(MessageHud.MessageType.TopLeft, "A game master healed you.");
                    break;
                case "revive":
                    // The spirit state is cleared before health is restored.
                    if (DeathSystem.IsSpirit(p)) DeathSystem.ClearSpirit(p);
                    p.SetHealth(p.GetMaxHealth());
                    p.Message(MessageHud.MessageType.Center, "A game master revived you.");
                    break;
                case "give_item": case "give_item_self":
                    // "give_item" announces the gift and may roll rarity stats. "give_item_self"
                    // adds the item silently. A missing count means 1.
                    GiveItem(p, (string)j["prefab"], (int?)j["count"] ?? 1, (string)j["rarity"], op == "give_item"); break;
                case "give_copper":
                    // The amount is at least 1 copper, so a missing or zero value still gives 1.
                    Gold.Add(p, Math.Max(1, (long?)j["copper"] ?? 0), true);
                    p.Message(MessageHud.MessageType.Center, "A game master gave you copper."); break;
                case "quest":
                    // A missing step becomes -1, which QuestStep treats as the whole quest.
                    QuestStep(p, (string)j["quest"], (string)j["action"], (int?)j["step"] ?? -1); break;
            }
        }

        // ---------------- client-side execution ----------------

        private static bool FromServer(long sender)
        {
            // Without ZNet nothing is accepted.
            if (ZNet.instance == null) return false;
            var peer = ZNet.instance.GetServerPeer();
            // Only messages whose sender id equals the server peer's uid pass.
            return peer != null && sender == peer.m_uid;
        }

        private static void GiveItem(Player p, string prefab, int count, string rarity, bool announce)
        {
            // The stack is clamped to 1..GmServer.MaxGiveStack, so a count of 0 gives 1. A null
            // item, as when the prefab is unknown, ends the gift quietly.
            var item = ItemCodec.NewItem(prefab, Mathf.Clamp(count, 1, GmServer.MaxGiveStack));
            if (item == null) return;
            // Rarity stats are rolled only for announced gifts of Rare or Epic equipable items.
            // The rarity name is parsed case-insensitively, and the tier comes from the player's
            // level and the role from their class.
            if (announce && Enum.TryParse(rarity ?? "", true, out Rarity r) && (r == Rarity.Rare || r == Rarity.Epic) && item.IsEquipable())
            {
                int level = ProgressionData.Get(p).Level;
                LootRoller.ApplyRarity(item, r, LootRoller.TierForLevel(level), ItemRoles.RoleOfClass(ProgressionData.Get(p).ClassId));
            }
            // When the bags cannot take the item it is not placed anywhere, and the player is
            // told.
            if (!p.GetInventory().AddItem(item))
            { p.Message(MessageHud.MessageType.Center, "Your bags are full: the item was lost."); return; }
            if (announce) p.Message(MessageHud.MessageType.Center, $"A game master gave you {item.m_stack} x {ItemCodec.DisplayName(item)}.");
        }

        /// <summary>
        /// "complete" accepts the quest if it is not active, then sets progress to each objective's
        /// count: every objective when step is negative, or only the matching one. Any other action
        /// zeroes one step, or with a negative step drops the quest from active, done and used
        /// records. With 3 objectives, step 1 touches only index 1.
        /// </summary>
        private static void QuestStep(Player p, string questId, string action, int step)
        {
            var def = QuestManager.Get(questId);
            if (def == null) return;
            var st = QuestState.Get(p);
            if (action == "complete")
            {
                // Accepting first gives the quest a progress array to fill in.
                if (!st.Active.ContainsKey(def.id)) QuestManager.Accept(p, def);
                if (st.Active.TryGetValue(def.id, out var progress))
                {
                    // Bounded by both lengths, so a progress array and objective list of different
                    // sizes cannot index out of range.
                    for (int i = 0; i < progress.Length && i < def.objectives.Count; i++)
                        if (step < 0 || step == i) progress[i] = def.objectives[i].count;
                    st.Save(p);
                }
            }
            else
            {
                // A step that is out of range, or a quest that is not active, changes nothing here
                // but still saves.
                if (st.Active.TryGetValue(def.id, out var have) && step >= 0 && step < have.Length) have[step] = 0;
                else if (step < 0) { st.Active.Remove(def.id); st.Done.Remove(def.id); st.ForgetUsed(def.id); }
                st.Save(p);
            }
            // The player is told even when the action changed nothing.
            p.Message(MessageHud.MessageType.TopLeft, "A game master changed your quest: " + def.title);
        }

        // ---------------- map pick ----------------
        public static bool MapPick;
        private static void TickMapPick(Player p)
        {
            var mm = Minimap.instance;
            // Waits for a left click while the minimap is open; other frames do nothing.
            if (mm == null || !Minimap.IsOpen() || !Input.GetMouseButtonDown(0)) return;
            var w = ScreenToWorld(mm, Input.mousePosition);
            // Cleared before sending so one click produces exactly one teleport request.
            MapPick = false;
            // Only x and z are sent from the clicked map point.
            Request("tp", new JObject { ["x"] = w.x, ["z"] = w.z });
        }
        private static Vector3 ScreenToWorld(Minimap mm, Vector3 screen)
        {
            // The reflected call returns a boxed Vector3, unboxed here.
            return (Vector3)ScreenToWorldPoint.Invoke(mm, new object[] { screen });
        }

        // ---------------- chat command ----------------

        public static void Say(string text)
        {
            Log.Add(text);
            // Once more than 200 lines exist the oldest is removed.
            if (Log.Count > 200) Log.RemoveAt(0);
            ChatClient.Notice("[GM] " + text);
        }

        public static void RegisterCommands()
        {
            // The typed words arrive with "gm" first, so it is skipped before Command parses the
            // rest.
            new Terminal.ConsoleCommand("gm", "<command> - staff tools for a GM character: /gm help",
                new Terminal.ConsoleEventFailable(args => Command(args.Args.Skip(1).ToArray())));
        }

        /// <summary>
        /// Parses /gm arguments into a request, a pending confirmation or a chat hint. Its return
        /// value is a short label: "not a GM", "help", "panel", "unknown" or the command word.
        /// </summary>
        public static string Command(string[] args)
        {
            // Joins the words from index "from" onward; it is empty when there are none.
            string Rest(int from) { return string.Join(" ", args.Skip(from).ToArray()); }
            // Only exact lowercase "on" or "off" count; anything else or a missing word returns
            // null, which means toggle.
            bool? On(int i)
            {
                if (args.Length <= i) return null;
                if (args[i] == "on") return true;
                if (args[i] == "off") return false;
                return null;
            }

            // Non-GM characters are rejected before any parsing.
            if (!Mine) { Say("Staff tools are for GM characters."); return "not a GM"; }
            // No words at all shows help.
            string cmd = args.Length != 0 ? args[0].ToLowerInvariant() : "help";
            switch (cmd)
            {
                case "help":
                    Say("panel | god|vanish|fly [on|off] | speed 1-5 | heal | tp <x> <z> | tp <player> | tp camp|dungeon|altar <id> | inspect <name> | goto <name> | summon <name> | unstuck <name> | revive <name> | healp <name>");
                    Say("kick <name> [reason] | mute <name> <minutes> [reason] | give <name> <item> <count> <reason> | givecopper <name> <copper> <reason> | quest <name> complete|reset <id> [step] | lockout <name> dungeon|raid|boss [id] | bosskey <name> give|take <key> <reason> | capital [advance <reason> | reset [project] <reason> | set <project> <stages> <reason>]");
                    Say("kill | remove | killall <radius> | despawnboss [id] | clearitems <radius> | event start|stop <id> | boss wake|sleep <id> | resetloc | piece | removepiece <reason> | spawn <creature> [count] [level] | spawnitem <item> [count] | tickets | report <id> | audit | confirm");
                    Say("blueprints [name or maker] | blueprint <id> | delblueprint <id> <reason>");
                    return "help";
                case "panel":
                    GmPanel.Toggle();
                    return "panel";
                case "god":
                case "fly":
                case "vanish":
                    {
                        bool? on = On(1);
                        // With no on/off word the request asks for the opposite of the mirrored
                        // state: "/gm god" while God is false asks for on. The local flag only
                        // changes when the server's state message comes back.
                        Request(cmd, Pairs("on", on.HasValue ? on.Value : !(cmd == "god" ? God : cmd == "vanish" ? Vanish : Fly)));
                        return cmd;
                    }
                case "speed":
                    {
                        // A missing or unparsable value sends 1; the value the server sends back
                        // is clamped to 1..5 by RPC_State.
                        Request("speed", Pairs("value", args.Length > 1 && float.TryParse(args[1], out var v) ? v : 1f));
                        return cmd;
                    }
                case "heal":
                    Request("heal");
                    return cmd;
                case "tp":
                    {
                        // Checked in order: two numbers are coordinates, "/gm tp 100 -50". A named
                        // place takes the remaining words as its id, "/gm tp camp old mill".
                        // Anything else with a word is a player name, so "/gm tp Bob x" goes to
                        // Bob.
                        if (args.Length >= 3 && float.TryParse(args[1], out var x) && float.TryParse(args[2], out var z))
                            Request("tp", Pairs("x", x, "z", z));
                        else if (args.Length >= 3 && (args[1] == "camp" || args[1] == "dungeon" || args[1] == "altar"))
                            Request("tp", Pairs(args[1], Rest(2)));
                        else if (args.Length >= 2)
                            Request("tp", Pairs("player", args[1]));
                        else
                            Say("/gm tp <x> <z> | <player> | camp|dungeon|altar <id>");
                        return cmd;
                    }
                case "inspect":
                    // Target falls back to the last hovered player when no name is typed.
                    Request("inspect", Pairs("name", Target(args, 1)));
                    return cmd;
                case "goto":
                    Request("tp_to", Pairs("name", Target(args, 1)));
                    return cmd;
                case "summon":
                    Request("summon", Pairs("name", Target(args, 1)));
                    return cmd;
                case "unstuck":
                    Request("unstuck", Pairs("name", Target(args, 1)));
                    return cmd;
                case "revive":
                    Request("revive", Pairs("name", Target(args, 1)));
                    return cmd;
                case "healp":
                    Request("heal_player", Pairs("name", Target(args, 1)));
                    return cmd;
                case "kick":
                    {
                        string name = Target(args, 1);
                        // The reason is every word after the name.
                        string why = Rest(2);
                        Destructive("Kick " + name, () => Request("kick", Pairs("name", name, "reason", why, "confirm", true)));
                        return cmd;
                    }
                case "mute":
                    {
                        string name = Target(args, 1);
                        // Minutes default to 30 when missing or not a number. The third word is
                        // still skipped when building the reason.
                        int minutes = args.Length > 2 && int.TryParse(args[2], out var m) ? m : 30;
                        string why = Rest(3);
                        Destructive(string.Format("Mute {0} for {1} min", name, minutes),
                            () => Request("mute", Pairs("name", name, "minutes", minutes, "reason", why, "confirm", true)));
                        return cmd;
                    }
                case "give":
                    {
                        string name = args.Length > 1 ? args[1] : "";
                        string item = args.Length > 2 ? args[2] : "";
                        // Word order is name, item, count, reason, so the reason starts at index
                        // 4.
                        string why = Rest(4);
                        int count = args.Length > 3 && int.TryParse(args[3], out var n) ? n : 1;
                        Destructive(string.Format("Give {0} {1} x {2}", name, count, item),
                            () => Request("give_item", Pairs("name", name, "prefab", item, "count", count, "reason", why, "confirm", true)));
                        return cmd;
                    }
                case "givecopper":
                    {
                        string name = args.Length > 1 ? args[1] : "";
                        // An unparsable amount is sent as 0.
                        long copper = args.Length > 2 && long.TryParse(args[2], out var cu) ? cu : 0L;
                        string why = Rest(3);
                        Destructive(string.Format("Give {0} {1} copper", name, copper),
                            () => Request("give_copper", Pairs("name", name, "copper", copper, "reason", why, "confirm", true)));
                        return cmd;
                    }
                case "quest":
                    {
                        string name = args.Length > 1 ? args[1] : "";
                        string act = args.Length > 2 ? args[2] : "";
                        string id = args.Length > 3 ? args[3] : "";
                        // Step -1, the default, addresses the whole quest.
                        int step = args.Length > 4 && int.TryParse(args[4], out var s) ? s : -1;
                        Destructive(act + " quest " + id + " for " + name,
                            () => Request("quest", Pairs("name", name, "action", act, "quest", id, "step", step, "confirm", true)));
                        return cmd;
                    }
                case "bosskey":
                    {
                        string name = args.Length > 1 ? args[1] : "";
                        string act = args.Length > 2 ? args[2] : "";
                        // The action word is passed through as typed, without checking for give or
                        // take.
                        string key = args.Length > 3 ? args[3] : "";
                        string why = Rest(4);
                        Destructive(act + " " + key + " for " + name,
                            () => Request("boss_key", Pairs("name", name, "action", act, "key", key, "reason", why, "confirm", true)));
                        return cmd;
                    }
                case "capital":
                    {
                        // "/gm capital" on its own means show, which needs no confirmation.
                        string sub = args.Length > 1 ? args[1].ToLowerInvariant() : "show";
                        if (sub == "show") { Request("capital"); return cmd; }
                        if (sub == "advance")
                        {
                            string why = Rest(2);
                            Destructive("Build the next stage of Jarlsheim's project",
                                () => Request("capital_set", Pairs("action", "advance", "reason", why, "confirm", true)));
                            return cmd;
                        }
                        if (sub == "reset")
                        {
                            // The third word counts as a project id only when CapitalProjectData
                            // knows it. "/gm capital reset hall broken" resets "hall" with reason
                            // "broken", while "/gm capital reset broken" resets every project with
                            // reason "broken".
                            bool one = args.Length > 2 && CapitalProjectData.Get(args[2]) != null;
                            string id = one ? args[2] : "";
                            string why = Rest(one ? 3 : 2);
                            Destructive(one ? "Reset the capital project " + id : "Reset every capital project",
                                () => Request("capital_set", Pairs("action", "reset", "id", id, "reason", why, "confirm", true)));
                            return cmd;
                        }
                        // set needs an integer stage count in the fourth word; otherwise the usage
                        // line is shown.
                        if (sub == "set" && args.Length > 3 && int.TryParse(args[3], out var stages))
                        {
                            string id = args[2];
                            string why = Rest(4);
                            Destructive(string.Format("Set {0} to {1} stages", id, stages),
                                () => Request("capital_set", Pairs("action", "set", "id", id, "stages", stages, "reason", why, "confirm", true)));
                            return cmd;
                        }
                        Say("/gm capital | capital advance <reason> | capital reset [project] <reason> | capital set <project> <stages> <reason>");
                        return cmd;
                    }
                case "lockout":
                    {
                        string name = args.Length > 1 ? args[1] : "";
                        string kind = args.Length > 2 ? args[2] : "";
                        string id = args.Length > 3 ? args[3] : "";
                        Destructive("Reset " + kind + " lockout for " + name,
                            () => Request("lockout_reset", Pairs("name", name, "kind", kind, "id", id, "confirm", true)));
                        return cmd;
                    }
                case "kill":
                    {
                        // The hovered creature is captured now, so moving the cursor before
                        // confirming does not change which creature is hit. No hover sends an
                        // empty id.
                        string zdo = TargetCreature;
                        Destructive("Kill " + TargetCreatureName, () => Request("creature_kill", Pairs("zdo", zdo, "confirm", true)));
                        return cmd;
                    }
                case "remove":
                    {
                        string zdo = TargetCreature;
                        Destructive("Remove " + TargetCreatureName, () => Request("creature_remove", Pairs("zdo", zdo, "confirm", true)));
                        return cmd;
                    }
                case "killall":
                    {
                        // The radius defaults to 20 m, and the prompt shows it with no decimals.
                        float radius = args.Length > 1 && float.TryParse(args[1], out var r) ? r : 20f;
                        Destructive(string.Format("Kill every hostile creature within {0:0} m", radius),
                            () => Request("kill_radius", Pairs("radius", radius, "confirm", true)));
                        return cmd;
                    }
                case "despawnboss":
                    {
                        string id = args.Length > 1 ? args[1] : "";
                        Destructive("Despawn the boss " + id, () => Request("despawn_boss", Pairs("id", id, "confirm", true)));
                        return cmd;
                    }
                case "clearitems":
                    {
                        float radius = args.Length > 1 && float.TryParse(args[1], out var r) ? r : 20f;
                        Destructive(string.Format("Remove dropped items within {0:0} m", radius),
                            () => Request("remove_items", Pairs("radius", radius, "confirm", true)));
                        return cmd;
                    }
                case "event":
                    {
                        string act = args.Length > 1 ? args[1] : "";
                        string id = args.Length > 2 ? args[2] : "";
                        Destructive(act + " event " + id, () => Request("event", Pairs("action", act, "id", id, "confirm", true)));
                        return cmd;
                    }
                case "boss":
                    {
                        // Boss commands reuse the "event" op, with the action prefixed "boss_", as
                        // in "boss_wake".
                        string act = "boss_" + (args.Length > 1 ? args[1] : "");
                        string id = args.Length > 2 ? args[2] : "";
                        Destructive(act + " " + id, () => Request("event", Pairs("action", act, "id", id, "confirm", true)));
                        return cmd;
                    }
                case "resetloc":
                    Destructive("Reset the location nearby", () => Request("location_reset", Pairs("confirm", true)));
                    return cmd;
                case "piece":
                    // Inspecting a piece is read-only, so it is sent at once without confirmation.
                    Request("piece_inspect", Pairs("zdo", TargetPiece));
                    return cmd;
                case "removepiece":
                    {
                        string zdo = TargetPiece;
                        // Everything after the command word is the reason.
                        string why = Rest(1);
                        Destructive("Remove " + TargetPieceName,
                            () => Request("piece_remove", Pairs("zdo", zdo, "reason", why, "confirm", true)));
                        return cmd;
                    }
                case "spawn":
                    {
                        string prefab = args.Length > 1 ? args[1] : "";
                        int count = args.Length > 2 && int.TryParse(args[2], out var n) ? n : 1;
                        int level = args.Length > 3 && int.TryParse(args[3], out var lv) ? lv : 1;
                        Destructive(string.Format("Spawn {0} x {1}", count, prefab),
                            () => Request("spawn", Pairs("kind", "creature", "prefab", prefab, "count", count, "level", level, "confirm", true)));
                        return cmd;
                    }
                case "spawnitem":
                    {
                        string prefab = args.Length > 1 ? args[1] : "";
                        int count = args.Length > 2 && int.TryParse(args[2], out var n) ? n : 1;
                        Destructive(string.Format("Spawn {0} x {1} into your bags", count, prefab),
                            () => Request("spawn", Pairs("kind", "item", "prefab", prefab, "count", count, "confirm", true)));
                        return cmd;
                    }
                case "blueprints":
                    Request("blueprint_list", Pairs("name", Rest(1)));
                    return cmd;
                case "blueprint":
                    Request("blueprint_inspect", Pairs("id", args.Length > 1 ? args[1] : ""));
                    return cmd;
                case "delblueprint":
                    {
                        string id = args.Length > 1 ? args[1] : "";
                        string why = Rest(2);
                        Destructive("Delete blueprint " + id + " (its copies stop working)",
                            () => Request("blueprint_delete", Pairs("id", id, "reason", why, "confirm", true)));
                        return cmd;
                    }
                case "tickets":
                    Request("tickets");
                    return cmd;
                case "report":
                    {
                        // A missing or unparsable report id is sent as 0.
                        Request("tp_report", Pairs("id", args.Length > 1 && int.TryParse(args[1], out var id) ? id : 0));
                        return cmd;
                    }
                case "audit":
                    // The audit request always asks for 15 entries.
                    Request("audit", Pairs("limit", 15));
                    return cmd;
                case "confirm":
                    // Runs the pending action only inside its window. Clearing it before the call
                    // means a second confirm cannot resend it. An expired action is not run, and
                    // it stays until the next Destructive call replaces it.
                    if (_pending != null && Time.time < _pendingUntil)
                    {
                        var send = _pending;
                        _pending = null;
                        send();
                    }
                    else Say("Nothing to confirm.");
                    return cmd;
                default:
                    Say("Unknown staff command. /gm help");
                    return "unknown";
            }
        }

        private static string Target(string[] args, int i)
        {
            // Returns the typed word at index i, or the last hovered player's name when none was
            // typed.
            return args.Length <= i ? TargetPlayer : args[i];
        }

        // ---------------- harmony ----------------

        [HarmonyPatch]
        internal static class Patches
        {
            internal static bool Vanished(Player p)
            {
                return VanishedZdo(p);
            }
            /// <summary>
            /// Direct accessor for the protected m_nview field, used to read any player's ZDO.
            /// </summary>
            private static readonly AccessTools.FieldRef<Character, ZNetView> NView =
                AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
            private static bool VanishedZdo(Player p)
            {
                var nv = p != null ? NView(p) : null;
                // Reads the ZDO flag, so it works for remote players whose flag another client
                // wrote.
                return nv != null && nv.IsValid() && nv.GetZDO().GetBool(VanishKey);
            }

            [HarmonyPatch(typeof(Player), "InGhostMode"), HarmonyPostfix]
            private static void Player_InGhostMode(Player __instance, ref bool __result)
            {
                // Any player whose ZDO vanish flag is set reports ghost mode too, even if the
                // game's own flag is off.
                if (!__result && VanishedZdo(__instance)) __result = true;
            }

            // other players: hide or show their renderers as their vanish flag changes
            private static readonly HashSet<int> Hidden = new HashSet<int>();
            [HarmonyPatch(typeof(Player), "Update"), HarmonyPostfix]
            private static void Player_Update(Player __instance)
            {
                // The local player's own renderers are never touched.
                if (__instance == Player.m_localPlayer) return;
                bool v = VanishedZdo(__instance);
                int id = __instance.GetInstanceID();
                if (v == Hidden.Contains(id)) return;
                // Inactive children are included so nothing stays visible when a part activates
                // later.
                foreach (var r in __instance.GetComponentsInChildren<Renderer>(true)) r.enabled = !v;
                if (v) Hidden.Add(id); else Hidden.Remove(id);
            }

            [HarmonyPatch(typeof(EnemyHud), "UpdateHuds"), HarmonyPostfix]
            private static void EnemyHud_UpdateHuds(EnemyHud __instance)
            {
                // EnemyHud keeps its per-character HUD entries in a private dictionary reached
                // through reflection. An empty dictionary means nothing to do.
                if (Huds.Dict == null) return;
                if (!(Huds.Dict.GetValue(__instance) is System.Collections.IDictionary dict) || dict.Count == 0) return;
                foreach (var hud in dict.Values)
                {
                    if (hud == null) continue;
                    if (Huds.Character == null)
                    {
                        // The entry type is only known at runtime, so its fields are resolved from
                        // the first entry found and cached.
                        var t = hud.GetType();
                        Huds.Character = AccessTools.Field(t, "m_character");
                        Huds.Name = AccessTools.Field(t, "m_name");
                        Huds.Gui = AccessTools.Field(t, "m_gui");
                        // If a field is missing, the cache stays unset, and the lookup is tried
                        // again on the next call.
                        if (Huds.Character == null || Huds.Name == null) return;
                    }
                    // Only other players' HUDs are touched.
                    if (!(Huds.Character.GetValue(hud) is Player hp) || hp == Player.m_localPlayer) continue;
                    var label = Huds.Name.GetValue(hud) as TextMeshProUGUI;
                    if (label == null) continue;
                    if (VanishedZdo(hp))
                    {
                        // A vanished player's whole HUD object is hidden, name and bars alike.
                        if (Huds.Gui?.GetValue(hud) is GameObject g) g.SetActive(false);
                        continue;
                    }
                    if (GmClient.IsGmName(hp.GetPlayerName()))
                    {
                        // The label text persists between frames, so the Contains check keeps the
                        // tag from being prepended twice.
                        if (!label.text.Contains("[GM]"))
                            label.text = "<color=#ff4a3d>[GM]</color> " + label.text;
                        label.color = new Color(1f, 0.55f, 0.25f);
                    }
                }
            }

            internal static string NameplateOf(string playerName)
            {
                // Returns the nameplate text of the first HUD matching the name, or null. It
                // depends on the field cache that EnemyHud_UpdateHuds fills, so it returns null
                // before that patch has run.
                if (Huds.Dict == null) return null;
                if (!(Huds.Dict.GetValue(EnemyHud.instance) is System.Collections.IDictionary dict)) return null;
                if (Huds.Character == null) return null;
                foreach (var hud in dict.Values)
                    if (hud != null && Huds.Character.GetValue(hud) is Player hp &&
                        string.Equals(hp.GetPlayerName(), playerName, StringComparison.OrdinalIgnoreCase) &&
                        Huds.Name.GetValue(hud) is TextMeshProUGUI l)
                        return l.text;
                return null;
            }

            [HarmonyPatch(typeof(Player), "GetRunSpeedFactor"), HarmonyPostfix]
            private static void Player_RunSpeed(Player __instance, ref float __result)
            {
                // Only the local GM's run factor is scaled, and only when Speed is above 1: a
                // factor of 1.2 at Speed 3 becomes 3.6.
                if (Mine && __instance == Player.m_localPlayer && Speed > 1f) __result *= Speed;
            }
            [HarmonyPatch(typeof(Player), "GetJogSpeedFactor"), HarmonyPostfix]
            private static void Player_JogSpeed(Player __instance, ref float __result)
            {
                if (Mine && __instance == Player.m_localPlayer && Speed > 1f) __result *= Speed;
            }

            [HarmonyPatch(typeof(Humanoid), "DropItem"), HarmonyPrefix]
            private static bool Humanoid_DropItem(Humanoid __instance, ref bool __result)
            {
                // Any other character, or a non-GM, drops normally.
                if (!Mine || __instance != Player.m_localPlayer) return true;
                __instance.Message(MessageHud.MessageType.Center, "A GM character can't drop items.");
                // Returning false skips the game's DropItem, and its result is reported as false.
                __result = false;
                return false;
            }

            [HarmonyPatch(typeof(XpSystem), nameof(XpSystem.AddXp)), HarmonyPrefix]
            private static bool XpSystem_AddXp(XpSource source) { return !Mine || source == XpSource.Admin; }

            [HarmonyPatch(typeof(KillCredit), nameof(KillCredit.OnKillCredit)), HarmonyPrefix]
            private static bool KillCredit_OnKillCredit() { return !Mine; }
            [HarmonyPatch(typeof(KillCredit), nameof(KillCredit.OnPartyShare)), HarmonyPrefix]
            private static bool KillCredit_OnPartyShare() { return !Mine; }

            [HarmonyPatch(typeof(Achievements), nameof(Achievements.Count)), HarmonyPrefix]
            private static bool Achievements_Count() { return !Mine; }
            [HarmonyPatch(typeof(Achievements), nameof(Achievements.Reach)), HarmonyPrefix]
            private static bool Achievements_Reach() { return !Mine; }

            [HarmonyPatch(typeof(ValheimMMO.Party.PartyManager), nameof(ValheimMMO.Party.PartyManager.Invite),
                new[] { typeof(string), typeof(bool) }), HarmonyPrefix]
            private static bool PartyManager_Invite(ref string __result)
            { if (!Mine) return true; __result = "A GM character can't join or form parties"; return false; }

            [HarmonyPatch(typeof(ValheimMMO.Party.PartyManager), nameof(ValheimMMO.Party.PartyManager.Accept)), HarmonyPrefix]
            private static bool PartyManager_Accept(ref string __result)
            { if (!Mine) return true; __result = "A GM character can't join or form parties"; return false; }

            // GM characters never take part in PvP.
            [HarmonyPatch(typeof(Player), nameof(Player.IsPVPEnabled)), HarmonyPostfix, HarmonyPriority(Priority.Last)]
            private static void Player_IsPVPEnabled(Player __instance, ref bool __result)
            {
                // Runs after other postfixes so it can override them. The local GM is covered by
                // Mine, and other players by the GM name list.
                if (__result && ((Mine && __instance == Player.m_localPlayer) || GmClient.IsGmName(__instance.GetPlayerName()))) __result = false;
            }

            /// <summary>
            /// Dict is resolved when the cache is created. Character, Name and Gui are filled
            /// lazily from the first HUD entry.
            /// </summary>
            private sealed class FieldInfoCache
            {
                public FieldInfo Dict = AccessTools.Field(typeof(EnemyHud), "m_huds");
                public FieldInfo Character, Name, Gui;
            }
            private static readonly FieldInfoCache Huds = new FieldInfoCache();
        }
    }
}
