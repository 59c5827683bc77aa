/*
 * Answers automation test commands about network sync tuning, notice boards and quest NPCs, and
 * reports each outcome as an anonymous object. Each TryHandle method switches on the command
 * string, fills result and returns true when it owns the command, or false for any other command.
 * Arguments are read from the JObject by explicit casts, so a required key that is missing or of
 * the wrong type throws instead of falling back to a default. The npc_view command hides the
 * player's renderers into HiddenPlayerRenderers, and ShowPlayer later re-enables them and empties
 * the list. The NPC commands share the same helpers to find an NPC, normalise its camp and read
 * which dialogs are open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Bank;
using ValheimMMO.Currency;
using ValheimMMO.Loot;
using ValheimMMO.Npcs;
using ValheimMMO.Npcs.Traders;
using ValheimMMO.Quests;
using ValheimMMO.Server;
using ValheimMMO.Social;
using ValheimMMO.UI;
using ValheimMMO.World;
using ValheimMMO.World.Builds;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        /// <summary>
        /// Handles net_perf, which reads sync timings, and net_set, which changes the interest
        /// settings. Both report NetInterest.Snapshot(), so the caller always sees the settings in
        /// force after the call.
        /// </summary>
        private static bool TryHandleNet(string cmd, JObject args, out object result)
        {
            // An out parameter must be assigned on every path, including the false return for
            // commands that belong to another group.
            result = null;
            switch (cmd)
            {
                case "net_perf":
                {
                    var sync = ServerPerf.Get("sync");
                    var syncPeers = ServerPerf.Get("syncPeersPerFrame");
                    // syncMaxMs reports whichever is larger, the all-time maximum or the current
                    // window's maximum, so a recent spike is not hidden by an older, lower peak.
                    // Averages are rounded to two places, the compression ratio to three and the
                    // frame time to one.
                    result = new
                    {
                        interest = NetInterest.Snapshot(),
                        syncAvgMs = Math.Round(sync.AvgMs, 2),
                        syncMaxMs = Math.Round(Math.Max(sync.MaxMs, sync.MaxWindowMs), 2),
                        syncPeersAvg = Math.Round(syncPeers.AvgMs, 2),
                        zdoRatio = Math.Round(NetCompression.Ratio, 3),
                        frameAvgMs = Math.Round(ServerPerf.FrameAvgMs, 1)
                    };
                    return true;
                }

                case "net_set":
                {
                    // Only the keys present in args are written, so {"farRange": 80} changes
                    // FarRange alone and leaves every other setting as it was.
                    if (args["distanceRates"] != null) NetInterest.DistanceRates.Value = (bool)args["distanceRates"];
                    if (args["fullRateRange"] != null) NetInterest.FullRateRange.Value = (float)args["fullRateRange"];
                    if (args["farRange"] != null) NetInterest.FarRange.Value = (float)args["farRange"];
                    if (args["midInterval"] != null) NetInterest.MidInterval.Value = (float)args["midInterval"];
                    if (args["farInterval"] != null) NetInterest.FarInterval.Value = (float)args["farInterval"];
                    if (args["staticInterval"] != null) NetInterest.StaticInterval.Value = (float)args["staticInterval"];
                    if (args["peerUploadKBps"] != null) NetInterest.PeerUploadKBps.Value = (int)args["peerUploadKBps"];
                    if (args["sendQueueKB"] != null) NetInterest.SendQueueKB.Value = (int)args["sendQueueKB"];
                    result = NetInterest.Snapshot();
                    return true;
                }

                default: return false;
            }
        }

        /// <summary>
        /// Drives the notice board from both sides. The _as commands act on the server on behalf of
        /// a named player, while the others go through the local client, its last fetched board and
        /// the local player's gold.
        /// </summary>
        private static bool TryHandleNoticeBoards(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                case "nb_server":
                    // Every setting is passed as a nullable value, so a key absent from args
                    // reaches TestSet as null.
                    NoticeBoardServer.TestSet((bool?)args["on"], (int?)args["days"], (int?)args["fee"], (long?)args["minUnit"], (int?)args["stacks"], (int?)args["open"]);
                    // The expire key is optional. Without it nothing is expired and the count is
                    // 0.
                    int expired = args["expire"] != null ? NoticeBoardServer.ForceExpire((long)args["expire"]) : 0;
                    result = new { expired, state = NoticeBoardServer.State() };
                    return true;

                case "nb_post_as":
                    // clientId falls back to 0 when the caller leaves it out.
                    result = new { id = NoticeBoardServer.PostAs((string)args["name"], (string)args["prefab"], (int)args["amount"], (long)args["pay"],
                        (long?)args["clientId"] ?? 0) };
                    return true;

                case "nb_fill_as":
                {
                    // Each number in stacks becomes its own packed item of that prefab. For
                    // example, stacks [10, 5] yields two packages holding 10 and 5, which FillAs
                    // receives as one delivery. An unknown prefab throws on the first entry.
                    var packages = new List<string>();
                    foreach (var q in (JArray)args["stacks"])
                    {
                        var item = ItemCodec.NewItem((string)args["prefab"]) ?? throw new ArgumentException("no such item");
                        item.m_stack = (int)q;
                        packages.Add(StoredItem.Pack(item));
                    }
                    result = new { paid = NoticeBoardServer.FillAs((string)args["name"], (long)args["id"], packages) };
                    return true;
                }

                case "nb_client":
                    // "refresh" asks the server first: a board opened earlier in the session would otherwise still be shown.
                    if ((bool?)args["refresh"] == true) NoticeBoardClient.Refresh();
                    result = new
                    {
                        open = NoticeBoardServer.On,
                        version = NoticeBoardClient.Version,
                        board = NoticeBoardClient.Board,
                        log = Tail(NoticeBoardClient.Log, args),
                        gold = Gold.Get(Me),
                        panelOpen = NoticeBoardPanel.IsOpen,
                        escrow = EscrowClient.TestLog((int?)args["count"] ?? 20)
                    };
                    return true;

                case "nb_materials":
                {
                    // Reports only the prefab names of the materials the local player is treated
                    // as knowing, together with their count.
                    var known = NoticeBoardClient.KnownMaterials(Me);
                    result = new { count = known.Count, prefabs = known.Select(c => c.Prefab).ToArray() };
                    return true;
                }

                case "nb_post":
                {
                    // Builds the same kind of choice the client's own list would produce from a
                    // bare prefab name, using that name as the display name too. A missing
                    // ObjectDB also ends in "no such item".
                    var choice = new MaterialChoice { Prefab = (string)args["prefab"] };
                    var prefab = ObjectDB.instance?.GetItemPrefab(choice.Prefab) ?? throw new ArgumentException("no such item");
                    choice.Item = prefab.GetComponent<ItemDrop>().m_itemData;
                    choice.Name = choice.Prefab;
                    // Gold is sampled before and after Post, so the caller can compare the two and
                    // see whether a fee or payment was taken locally.
                    long before = Gold.Get(Me);
                    string error = NoticeBoardClient.Post(choice, (int)args["amount"], (long)args["pay"]);
                    result = new { error, gold = before, after = Gold.Get(Me) };
                    return true;
                }

                case "nb_fill":
                {
                    // The request is looked up only in the board the client last received. If no
                    // board has been fetched, or the id is not on it, the command throws rather
                    // than asking the server.
                    var view = NoticeBoardClient.Board?.Requests.FirstOrDefault(x => x.Id == (long)args["id"])
                        ?? throw new ArgumentException("no such request in the last list");
                    result = new { paid = NoticeBoardClient.Fill(view), have = NoticeBoardClient.Have(Me, view.Prefab) };
                    return true;
                }

                case "nb_cancel":
                {
                    // Uses the same last-list lookup as nb_fill. The result only confirms the
                    // request was issued, not that the server accepted the cancel.
                    var view = NoticeBoardClient.Board?.Requests.FirstOrDefault(x => x.Id == (long)args["id"])
                        ?? throw new ArgumentException("no such request in the last list");
                    NoticeBoardClient.Cancel(view);
                    result = new { requested = true };
                    return true;
                }

                case "nb_raw":
                    // Bypasses the choice list: require_station and post-cap checks are server-side, which is what a modified client faces.
                    NoticeBoardClient.Request((string)args["op"] ?? throw new ArgumentException("op missing"), args["args"] as JObject ?? new JObject());
                    result = new { sent = true };
                    return true;

                default: return false;
            }
        }

        /// <summary>
        /// Inspects and drives quest NPCs that exist in the scene: their resolved outfits, their
        /// idle life behaviour, their markers, and interaction from a fixed spot in front of them.
        /// </summary>
        private static bool TryHandleNpcLooks(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                case "npc_looks":
                {
                    // An empty or absent camp or id means no filtering on that field. Sorting by
                    // camp then id keeps repeated reports in a stable order.
                    string camp = (string)args["camp"];
                    string id = (string)args["id"];
                    var npcs = UnityEngine.Object.FindObjectsOfType<QuestNpc>().Where(n => n != null && n.Def != null)
                        .Where(n => string.IsNullOrEmpty(camp) || CampOf(n.Def) == camp)
                        .Where(n => string.IsNullOrEmpty(id) || n.Def.id == id)
                        .OrderBy(n => CampOf(n.Def)).ThenBy(n => n.Def.id).ToList();

                    object defs = null;
                    if ((bool?)args["defs"] == true)
                    {
                        // Definitions cover every NPC in the quest database plus each camp's
                        // flight master, whether or not it is currently spawned. Each outfit is
                        // resolved at its home camp's position, or at the world origin when no
                        // camp matches.
                        defs = QuestManager.Db.npcs
                            .Concat(Camps.All.Where(c => c.FlightMaster != null).Select(c => c.FlightMaster))
                            .Where(d => string.IsNullOrEmpty(camp) || CampOf(d) == camp)
                            .Where(d => string.IsNullOrEmpty(id) || d.id == id)
                            .ToList()
                            .Select(d =>
                            {
                                var home = Camps.Get(CampOf(d));
                                var a = NpcOutfits.Resolve(d, home?.Position ?? Vector3.zero);
                                return new
                                {
                                    id = d.id,
                                    key = d.key,
                                    camp = CampOf(d),
                                    role = CampBuilder.RoleOf(d),
                                    title = d.title,
                                    reason = NpcSpawner.LegacyReason(d),
                                    look = DescribeLook(a)
                                };
                            })
                            .ToArray();
                    }

                    result = new
                    {
                        pendingAppearanceLookups = PlayerModelNpc.PendingCount,
                        playersOnServer = Player.GetAllPlayers().Count,
                        visibleQuestNpcs = Character.GetAllCharacters().Count(c => c != null && c.GetComponentInParent<QuestNpc>() != null && c.GetComponentInParent<TraderUnit>() == null),
                        validation = NpcOutfits.Validate(),
                        hairStyles = NpcOutfits.Styles("Hair").Count,
                        beardStyles = NpcOutfits.Styles("Beard").Count,
                        npcs = npcs.Select(NpcReport).ToArray(),
                        defs = defs
                    };
                    return true;
                }

                case "npc_alive":
                {
                    string id = (string)args["id"];
                    string camp = (string)args["camp"];
                    result = new
                    {
                        supported = NpcLife.Alive == null || NpcLife.Alive.Value,
                        npcs = UnityEngine.Object.FindObjectsOfType<QuestNpc>().Where(n => n != null && n.Def != null)
                            .Where(n => string.IsNullOrEmpty(id) || n.Def.id == id)
                            .Where(n => string.IsNullOrEmpty(camp) || CampOf(n.Def) == camp)
                            .Select(n =>
                            {
                                var life = NpcLife.Of(n);
                                // The cast to object lets the two differently shaped anonymous
                                // results share one branch type in the conditional expression. An
                                // NPC without life data reports only its id and alive = false.
                                return life == null ? (object)new { id = n.Def.id, alive = false } : new
                                {
                                    id = n.Def.id,
                                    role = n.Def.role,
                                    ready = life.IsReady,
                                    active = life.IsActive,
                                    state = life.State.ToString(),
                                    radius = life.Radius,
                                    offset = Math.Round(life.Offset.magnitude, 2),
                                    offsetXZ = new[] { Math.Round(life.Offset.x, 2), Math.Round(life.Offset.z, 2) },
                                    emotes = life.EmoteNames,
                                    lastEmote = life.LastEmote,
                                    emoteCount = life.EmoteCount,
                                    nextEmoteIn = Math.Round(life.NextEmoteIn, 1),
                                    greets = life.Greetings,
                                    wanders = life.Wanders,
                                    looking = life.Looking,
                                    playerNear = life.CanSeePlayer,
                                    talking = life.Talking
                                };
                            })
                            .ToArray()
                    };
                    return true;
                }

                case "npc_emote":
                {
                    var life = NpcLife.Of(FindNpc((string)args["id"]));
                    // With no emote given, "wave" is tried. ok is false when the NPC has no life
                    // data or ForceEmote refuses.
                    string emote = (string)args["emote"] ?? "wave";
                    result = new { ok = life != null && life.ForceEmote(emote), emote, names = life?.EmoteNames };
                    return true;
                }

                case "npc_wander":
                {
                    var life = NpcLife.Of(FindNpc((string)args["id"]));
                    // When no radius is given, -1 is passed to ForceWander.
                    bool ok = life != null && life.ForceWander(args["radius"] != null ? (float)args["radius"] : -1f);
                    result = new { ok, state = life?.State.ToString(), radius = life?.Radius };
                    return true;
                }

                case "npc_markers":
                {
                    // markers is computed only when a flat value is supplied and is null
                    // otherwise. Distances are horizontal, measured from the local player.
                    bool? markers = args["flat"] == null ? (bool?)null : QuestNpc.MarkerVisible((float)args["flat"]);
                    result = new
                    {
                        pingRadius = 60f,
                        markers,
                        npcs = UnityEngine.Object.FindObjectsOfType<QuestNpc>().Where(n => n != null && n.Def != null)
                            .Select(n => new { id = n.Def.id, distXZ = Utils.DistanceXZ(Me.transform.position, n.transform.position), text = n.MarkerText })
                            .ToArray()
                    };
                    return true;
                }

                case "npc_interact":
                {
                    var npc = FindNpc((string)args["id"]);
                    var p = Me;
                    // Two metres in front of the NPC, with the ray aimed from eye height at its chest.
                    var spot = npc.transform.position + npc.transform.forward * 2f;
                    p.transform.position = spot;
                    p.GetComponent<Rigidbody>().position = spot;
                    var eye = spot + Vector3.up * 1.6f;
                    var aim = npc.transform.position + Vector3.up * 1.2f - eye;
                    // Cast every hit and skip the player's own collider, which would otherwise be the ray's first hit.
                    var hits = Physics.RaycastAll(eye, aim.normalized, 6f, InteractMask(p)).OrderBy(h => h.distance)
                        .Where(h => h.collider != p.gameObject.GetComponentInParent<Character>()?.m_collider).ToList();
                    // Only the nearest hit after the player's own collider is filtered out counts.
                    // ok is true only when it belongs to the NPC being tested, so a wall or
                    // another NPC in between fails the check. Interact is invoked regardless of
                    // the result.
                    var first = hits.Count > 0 ? (RaycastHit?)hits[0] : null;
                    var hitNpc = first?.collider.GetComponentInParent<QuestNpc>();

                    PlayerInteract.Invoke(p, new object[] { npc.gameObject, false, false });
                    string why = npc.Def.id;
                    string role = CampBuilder.RoleOf(npc.Def);
                    bool ok = hitNpc == npc;
                    result = new { target = why, role, ok, hit = first?.collider.name, layer = first == null ? null : LayerMask.LayerToName(first.Value.collider.gameObject.layer), hover = npc.GetHoverText(), dialogs = Dialogs() };
                    return true;
                }

                case "npc_dialogs":
                    result = Dialogs();
                    return true;

                case "npc_view":
                {
                    // Puts the player in front of an NPC, facing them, so the look can be judged on the playing level instead
                    // of from a model canvas. "restore" shows the player again.
                    ShowPlayer();
                    // ShowPlayer runs before any early return, so "restore" and each new view both
                    // first undo the hiding done by an earlier call.
                    if ((bool?)args["restore"] == true) { result = new { restored = true }; return true; }

                    var npc = FindNpc((string)args["id"]);
                    var p = Me;
                    // The player stands d metres along the NPC's forward axis, 3 by default, at
                    // ground height so they neither float nor sink.
                    float d = (float?)args["distance"] ?? 3f;
                    var at = npc.transform.position + npc.transform.forward * d;
                    at.y = ZoneSystem.instance.GetGroundHeight(at);
                    p.transform.position = at;
                    p.GetComponent<Rigidbody>().position = at;
                    // Looking along the NPC's reversed forward vector faces the player back toward
                    // the NPC. Only the yaw is kept, so the player stays upright.
                    var aim = Quaternion.LookRotation(-npc.transform.forward);
                    float yaw = aim.eulerAngles.y;
                    var look = Quaternion.Euler(0f, yaw, 0f);
                    p.transform.rotation = look;
                    // The player's private look yaw is set by reflection to the same rotation as
                    // the transform.
                    AccessTools.Field(typeof(Player), "m_lookYaw").SetValue(p, look);

                    // hidePlayer defaults to true. Only renderers that are currently enabled are
                    // switched off and recorded, so a restore does not turn on anything that was
                    // already hidden.
                    if ((bool?)args["hidePlayer"] ?? true)
                        foreach (var r in p.GetComponentsInChildren<Renderer>())
                            if (r.enabled) { r.enabled = false; HiddenPlayerRenderers.Add(r); }

                    result = new { id = npc.Def.id, yaw, pos = new[] { at.x, at.y, at.z }, playerHidden = HiddenPlayerRenderers.Count };
                    return true;
                }

                default: return false;
            }
        }

        /// <summary>
        /// Re-enables every renderer hidden by npc_view and empties the list. Destroyed renderers
        /// compare equal to null in Unity and are skipped.
        /// </summary>
        private static void ShowPlayer()
        {
            foreach (var r in HiddenPlayerRenderers)
                if (r != null) r.enabled = true;
            HiddenPlayerRenderers.Clear();
        }

        /// <summary>
        /// A definition with no camp counts as belonging to "starter", and every filter and report
        /// here uses that name.
        /// </summary>
        private static string CampOf(NpcDef d) => string.IsNullOrEmpty(d.camp) ? "starter" : d.camp;

        /// <summary>
        /// Matches NPC ids without regard to case, takes the first match found in the scene, and
        /// throws when none is found.
        /// </summary>
        private static QuestNpc FindNpc(string id)
            => UnityEngine.Object.FindObjectsOfType<QuestNpc>().FirstOrDefault(n => n.Def != null && string.Equals(n.Def.id, id, StringComparison.OrdinalIgnoreCase))
               ?? throw new ArgumentException("no NPC '" + id + "' nearby");

        /// <summary>
        /// Reads each dialog's open flag. The dual-spec dialog counts as open for 8 seconds after
        /// OpenedAt, so if it opened at time 100 it reads true at 105 and false at 109.
        /// </summary>
        private static object Dialogs() => new
        {
            quest = QuestDialog.IsOpen, vendor = VendorDialog.IsOpen, trainer = TrainerDialog.IsOpen,
            classTrainer = ClassTrainerDialog.IsOpen, flight = FlightDialog.IsOpen,
            bank = BankClient.IsOpen, mail = MailPanel.IsOpen, auction = AuctionPanel.IsOpen,
            transmog = TransmogPanel.IsOpen, honorVendor = HonorVendorDialog.IsOpen, battleground = BattlegroundPanel.IsOpen,
            ridingTrainer = RidingTrainerDialog.IsOpen, harbourMaster = HarbourMasterDialog.IsOpen,
            minigames = MiniGamesPanel.IsOpen,
            dualSpec = (Time.time - DualSpecDialog.OpenedAt) < 8f
        };

        /// <summary>
        /// Returns null for a missing appearance. A Model of 1 reads as female and any other value
        /// as male.
        /// </summary>
        private static object DescribeLook(NpcAppearance a)
        {
            if (a == null) return null;
            // Colours are stored as Vector3 RGB components and shown as hex without alpha, so (1,
            // 0, 0) becomes "FF0000".
            string Hex(Vector3 c) => ColorUtility.ToHtmlStringRGB(new Color(c.x, c.y, c.z));
            return new
            {
                kit = a.Kit,
                biome = a.Biome,
                model = a.Model == 1 ? "female" : "male",
                modelSource = a.ModelSource,
                hair = a.Hair, beard = a.Beard, helmet = a.Helmet, hideHelmet = a.HideHelmet, chest = a.Chest, legs = a.Legs,
                cape = a.Cape, utility = a.Utility, right = a.Right, left = a.Left, rightBack = a.RightBack, leftBack = a.LeftBack,
                skin = Hex(a.SkinColor), hairColor = Hex(a.HairColor), missing = a.Missing
            };
        }

        /// <summary>
        /// A null or empty prefab name gives 0. Any other name gives its stable hash code.
        /// </summary>
        private static int LookHash(string prefab) => string.IsNullOrEmpty(prefab) ? 0 : prefab.GetStableHashCode();
    }
}
