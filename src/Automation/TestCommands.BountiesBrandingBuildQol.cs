/*
 * Test-automation handlers for bounty and weekly quests, loading-screen and main-menu branding,
 * and building helpers. Each TryHandle method takes a command name and its JSON arguments and
 * switches on the name. A matching case sets result to an anonymous object or list and returns
 * true. An unknown name returns false so the caller can try another handler. Bad input or a wrong
 * game state throws ArgumentException or InvalidOperationException rather than returning false.
 * Commands read or force the mod's static state directly and act as Me, the player shared across
 * this partial class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Dungeons;
using ValheimMMO.Loot;
using ValheimMMO.Progression;
using ValheimMMO.Quests;
using ValheimMMO.Social;
using ValheimMMO.UI;
using ValheimMMO.Humans;
using ValheimMMO.World;
using ValheimMMO.Building;
#pragma warning disable IDE0051

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        // Dotted bounty subcommands: each calls the mod straight and returns.
        // Falling through means the caller isn't a bounty command at all.
        static bool TryHandleBounties(string cmd, JObject args, out object result)
        {
            // An out parameter must be assigned on every path, including the default case that
            // returns false.
            result = null;
            switch (cmd)
            {
                case "bounties":   // what's offered: {day?, camp?}
                {
                    // An absent day falls back to Bounties.Today and is only echoed back as shown.
                    int day = (int?)args["day"] ?? Bounties.Today;
                    // A null camp keeps every pool; otherwise only pools whose camp matches
                    // exactly are listed.
                    string only = (string)args["camp"];
                    // There may be no local player, for example before one spawns; in that case
                    // pos is null for every pool.
                    Player p = Player.m_localPlayer;
                    result = new
                    {
                        today = Bounties.Today, shown = day, yesterday = Bounties.Yesterday,
                        serverDay = Bounties.ServerDay, testDay = Bounties.TestDay,
                        enabled = Bounties.Enabled, resetHour = Bounties.ResetHour,
                        untilResetSec = (int)Bounties.UntilReset.TotalSeconds,
                        pools = Bounties.Data.pools.Where(q => only == null || q.camp == only).Select(q =>
                        {
                            // The NPC is resolved once per pool and reused for both npc and giver.
                            string npc = Bounties.NpcOf(q);
                            return (object)new
                            {
                                // The null-conditional lets a camp with no zone report a null zone
                                // name instead of throwing.
                                camp = q.camp, npc = npc, giver = Npcs.QuestNpc.PrefabOf(npc),
                                offerKinds = Bounties.Offers(q),
                                zone = Zones.ForCamp(q.camp)?.Name,
                                pos = p == null ? null : new[] { Math.Round((double)p.transform.position.x), Math.Round((double)p.transform.position.z) },
                                kinds = Bounties.Offers(q).Select(kind =>
                                {
                                    // Maps the kind name to the pool's list: kill, collect and
                                    // interact pick their own list, and any other kind falls
                                    // through to q.dungeon.
                                    var list = kind == "kill" ? q.kill : kind == "collect" ? q.collect : kind == "interact" ? q.interact : q.dungeon;
                                    // A null list is treated as empty, so that kind yields an
                                    // empty array rather than failing.
                                    return (object)((list ?? new List<BountyEntry>()).Select((e, i) =>
                                    {
                                        // count repeats the entry's min, the smallest amount the
                                        // post can ask for.
                                        return new
                                        {
                                            kind = kind, target = e.target, min = e.min, max = e.max, level = e.level,
                                            line = BountyBoard.Line(e), verb = BountyBoard.Verb(kind), slot = BountyBoard.Known(kind, e)?.name ?? e.target,
                                            prefab = e.prefab, radius = e.radius, bandits = e.bandits, count = e.min
                                        };
                                    }).ToArray());
                                }).ToArray()
                            };
                        }).ToArray()
                    };
                    // Returns true even when the camp filter matches nothing; pools is then an
                    // empty array.
                    return true;
                }
                // clear takes precedence over day, and day over offset. With none of them the
                // command only reports. An offset counts from the real UTC day, not from any
                // current test day, so offset -1 always means the day before the actual one.
                case "bounty_day":   // {day:"yyyyMMdd"} set, {clear:true}, {offset:±n} shift
                    if ((bool?)args["clear"] == true)
                        Bounties.TestDay = 0;
                    else if (args["day"] != null)
                    {
                        int d = (int)args["day"];
                        // The day is validated before it is assigned, so a rejected value leaves
                        // TestDay unchanged.
                        if (!Bounties.ValidDay(d)) throw new ArgumentException("day: yyyyMMdd");
                        Bounties.TestDay = d;
                    }
                    else if (args["offset"] != null)
                        Bounties.TestDay = Bounties.AddDays(Bounties.DayOf(DateTime.UtcNow), (int)args["offset"]);
                    // Only a running server calls Bounties.Retell after the change; anywhere else
                    // only the local value moves.
                    if (ZNet.instance != null && ZNet.instance.IsServer())
                        Bounties.Retell();
                    // actual is the real UTC day, so a caller can see how far the overridden today
                    // is from it.
                    result = new { today = Bounties.Today, testDay = Bounties.TestDay, actual = Bounties.DayOf(DateTime.UtcNow) };
                    return true;
                case "bounty":       // {id | camp,slot, action?, n?}
                {
                    // Without an id, one is built from camp (default "starter"), today's day and
                    // slot (default "0").
                    string id = (string)args["id"] ?? Bounties.Id((string)args["camp"] ?? "starter", Bounties.Today, (string)args["slot"] ?? "0");
                    string action = (string)args["action"] ?? "status";
                    if (action == "progress")
                    {
                        // Progressing requires the bounty to be registered with QuestManager; an
                        // unknown id throws.
                        QuestDef q = QuestManager.Get(id) ?? throw new ArgumentException("no bounty '" + id + "'");
                        ObjectiveDef o = q.objectives.FirstOrDefault() ?? throw new ArgumentException("no objective");
                        // n defaults to the objective's full count, so a bare progress call
                        // completes it.
                        int n = (int?)args["n"] ?? o.count;
                        string t = o.target.Split('|')[0];   // for a multi-target kill: the first
                        // collect gives n items, and dungeon and kill fire their event hooks n
                        // times. Any other objective type is forced once, whatever n is.
                        switch (o.type)
                        {
                            case "collect": Give(t, n); break;
                            // Uses the dungeon's registered name when DungeonData knows the
                            // target, otherwise the raw target string.
                            case "dungeon": for (int i = 0; i < n; i++) QuestManager.OnDungeonCleared(Me, DungeonData.Get(t)?.name ?? t); break;
                            case "kill": for (int i = 0; i < n; i++) QuestManager.OnKill(Me, t, t); break;
                            default: QuestManager.ForceProgress(Me, q); break;
                        }
                    }
                    // After progressing, the result is the bounty's status. Any other action
                    // string is passed to QuestAction unchanged.
                    result = QuestAction(action == "progress" ? "status" : action, id);
                    return true;
                }
                case "bounty_state": // what Today's offers and the quest log say
                {
                    var q = Quests.QuestState.Get(Me);
                    // Active keys and done ids are both filtered through Bounties.IsBounty and
                    // sorted, so repeated calls list them in a stable order.
                    result = new
                    {
                        today = Bounties.Today,
                        active = q.Active.Keys.Where(Bounties.IsBounty).OrderBy(x => x).ToArray(),
                        done = q.Done.Where(Bounties.IsBounty).OrderBy(x => x).ToArray()
                    };
                    return true;
                }
                case "bounty_prune": // drop bounties no longer posted
                    // Prunes against Bounties.Today, which follows any test-day override.
                    result = new { pruned = Bounties.Prune(Me, Bounties.Today) };
                    return true;
                case "bounty_dialog":// open/close the quest-giver dialogue: {camp, close?}
                {
                    // Closing returns at once and reports IsOpen after the close call.
                    if ((bool?)args["close"] == true) { QuestDialog.Close(); result = new { open = QuestDialog.IsOpen }; return true; }
                    // camp defaults to "starter"; a camp with no pool NPC throws before any scene
                    // search.
                    string npc = Bounties.NpcOf(Bounties.Pool((string)args["camp"] ?? "starter")) ?? throw new ArgumentException("no such camp");
                    // Among loaded QuestNpc objects whose definition id matches, the one nearest
                    // to Me is chosen.
                    var giver = UnityEngine.Object.FindObjectsOfType<Npcs.QuestNpc>().Where(x => x.Def?.id == npc)
                        .OrderBy(x => Vector3.Distance(x.transform.position, Me.transform.position)).FirstOrDefault();
                    if (giver == null) throw new InvalidOperationException(npc + " isn't spawned here");
                    float d = Vector3.Distance(giver.transform.position, Me.transform.position);
                    // The giver must be within 6 m. At 7.4 m this throws, and the format rounds
                    // the distance to "7 m away".
                    if (d > 6f) throw new InvalidOperationException(string.Format("{0} is {1:0} m away", npc, d));
                    QuestDialog.Open(giver);
                    // The reported distance is rounded to one decimal place.
                    result = new { open = QuestDialog.IsOpen, npc = npc, distance = (double)Math.Round(d, 1) };
                    return true;
                }

                case "weeklies":     // this week's posts: {week?, camp?}
                {
                    // week defaults to Weeklies.ThisWeek and is only echoed back as shown.
                    int week = (int?)args["week"] ?? Weeklies.ThisWeek;
                    string only = (string)args["camp"];
                    Player p = Player.m_localPlayer;
                    result = new
                    {
                        thisWeek = Weeklies.ThisWeek, lastWeek = Weeklies.LastWeek, shown = week,
                        untilResetSec = (int)Weeklies.UntilReset.TotalSeconds,
                        credited = Weeklies.Credited,
                        pools = Bounties.Data.pools.Where(q => only == null || q.camp == only).Select(q =>
                        {
                            return (object)new
                            {
                                // lineCount is the number of lines Weeklies.Lines returns for the
                                // pool.
                                camp = q.camp, npc = Bounties.NpcOf(q), lineCount = Weeklies.Lines(q).Length,
                                offerKinds = Bounties.Offers(q),
                            };
                        }).ToArray()
                    };
                    return true;
                }
                case "weekly_credit": // credit an online player: {name, kind, target}
                {
                    // The check below treats a peer id of 0 as no online player of that name.
                    long peer = ServerPlayers.PeerOf((string)args["name"]);
                    if (peer == 0) throw new ArgumentException("not online");
                    // kind and target are passed exactly as given and may be null if omitted.
                    Weeklies.Credit(peer, (string)args["kind"], (string)args["target"]);
                    result = new { peer = peer, credited = Weeklies.Credited };
                    return true;
                }

                case "uncollected_roll": // {tier, n?}: that many rolls → {made:[{prefab, isGear, discovered}], tierSize, undiscovered}
                {
                    // tier defaults to 0 and n to 10 rolls.
                    int tier = (int?)args["tier"] ?? 0;
                    int n = (int?)args["n"] ?? 10;
                    var made = new List<object>();
                    for (int i = 0; i < n; i++)
                    {
                        // Each roll is Uncommon with a biased role. The predicate lets the roller
                        // see which prefabs Me has already discovered.
                        ItemDrop.ItemData d = LootRoller.CreateUncollectedGear(tier, Rarity.Uncommon, LootRoller.BiasedRole(),
                            pf => Discovery.IsDiscovered(Me, pf));
                        // d may be null. Unity's object-to-bool conversion also catches a missing
                        // drop prefab, and name is null in either case.
                        string name = d?.m_dropPrefab ? d.m_dropPrefab.name : null;
                        made.Add(new { prefab = name, isGear = Discovery.IsGear(name), discovered = Discovery.IsDiscovered(Me, name) });
                    }
                    // TierPrefabs is enumerated twice. tierSize is the total, and undiscovered
                    // counts prefabs still undiscovered after all the rolls.
                    result = new { made, tierSize = LootRoller.TierPrefabs(tier).Count(),
                        undiscovered = LootRoller.TierPrefabs(tier).Count(pf => !Discovery.IsDiscovered(Me, pf)) };
                    return true;
                }

                case "weekly_prune": // mirrors bounty_prune
                    // Prunes against the current week, just as bounty_prune uses the current day.
                    result = new { pruned = Weeklies.Prune(Me, Weeklies.ThisWeek) };
                    return true;
                case "bounty_validate": // no post names a creature/item/dungeon/bandit camp the build doesn't register
                    result = ValidateBounties();
                    return true;
                default: return false;
            }
        }

        /// <summary>
        /// Summarises a bounty quest by its first objective. A null player gives a null status and
        /// progress 0, and so does a quest with no objectives.
        /// </summary>
        static object DescribeBounty(QuestDef q, Player p)
        {
            // A quest with no objectives yields null kind and target and a count of 0.
            ObjectiveDef o = q.objectives.FirstOrDefault();
            return new
            {
                id = q.id, title = q.title,
                kind = o?.type, target = o?.target, count = o?.count ?? 0,
                level = q.minLevel, xp = QuestManager.RewardXp(q), gold = q.rewardGold,
                rep = Reputation.QuestValue(q), npc = q.npc,
                status = p == null ? null : QuestManager.StatusOf(p, q).ToString(),
                progress = p == null || o == null ? 0 : QuestManager.Progress(p, q, 0)
            };
        }

        // Every creature, item, dungeon and zone a bounty can name against what the build actually has.
        static object ValidateBounties()
        {
            // The case-insensitive set holds both the prefab name and the m_name of every prefab
            // with a Character component, so a kill target may use either form.
            var creatures = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var prefab in ZNetScene.instance.m_prefabs)
            {
                Character c = prefab.GetComponent<Character>();
                if (c == null) continue;
                creatures.Add(prefab.name);
                creatures.Add(c.m_name);
            }

            // bad collects one message per problem; checks counts the entries examined.
            var bad = new List<string>();
            int checks = 0;
            foreach (BountyPool pool in Bounties.Data.pools)
            {
                string npc = Bounties.NpcOf(pool);
                // A missing giver is recorded, but the pool's entries are still checked.
                if (QuestManager.Npc(npc) == null) bad.Add(pool.camp + ": giver " + npc);
                Zones.Zone zone = Zones.ForCamp(pool.camp);
                // Without a zone the level bounds can't be tested, so the whole pool is skipped
                // after one message.
                if (zone == null) { bad.Add(pool.camp + ": not a camp"); continue; }
                // Kinds map to lists the same way as in the bounties listing; anything not named
                // falls to the dungeon list.
                foreach (string kind in Bounties.Kinds)
                {
                    var entries = kind == "kill" ? pool.kill : kind == "collect" ? pool.collect
                        : kind == "interact" ? pool.interact : pool.dungeon;
                    foreach (BountyEntry e in entries ?? new List<BountyEntry>())
                    {
                        // An entry is counted as checked even when it fails at once for having no
                        // target.
                        checks++;
                        string where = pool.camp + " " + kind + " " + e.target;
                        if (string.IsNullOrEmpty(e.target)) { bad.Add(where + ": no target"); continue; }
                        // The count must be at least 1 with max not below min; min 3 and max 2
                        // gives "count 3-2".
                        if (e.min < 1 || e.max < e.min) bad.Add(where + string.Format(": count {0}-{1}", e.min, e.max));
                        // A level of 0 is exempt. Otherwise it must lie from two below the zone's
                        // Min to one above its Max, so a zone of 5-10 accepts levels 3 to 11 and
                        // flags 2 or 12.
                        if (e.level != 0 && (e.level < zone.Min - 2 || e.level > zone.Max + 1)) bad.Add(where + string.Format(": level {0} outside the {1} ({2}-{3})", e.level, zone.Name, zone.Min, zone.Max));
                        switch (kind)
                        {
                            case "kill":
                                // Each bar-separated creature is checked separately, and each
                                // missing one adds its own message.
                                bad.AddRange(e.target.Split('|').Where(t => !creatures.Contains(t)).Select(t => where + ": no creature " + t));
                                break;
                            case "collect":
                                // collect targets are looked up as item prefab names in ObjectDB.
                                if (ObjectDB.instance.GetItemPrefab(e.target) == null) bad.Add(where + ": no item");
                                break;
                            case "dungeon":
                                if (DungeonData.Get(e.target) == null) bad.Add(where + ": no dungeon");
                                break;
                            case "interact":
                                // The deed needs something to act on: at least one of its prefabs must exist.
                                if (string.IsNullOrEmpty(e.prefab) || e.prefab.Split('|').All(x => ZNetScene.instance.GetPrefab(x) == null))
                                    bad.Add(where + ": no prefab of " + e.prefab);
                                // A bandit camp is checked only when the entry names one and the
                                // BanditCamps registry has loaded any camps; an empty registry
                                // skips the test.
                                if (!string.IsNullOrEmpty(e.bandits) && BanditCamps.All.Count > 0 && BanditCamps.Get(e.bandits) == null)
                                    bad.Add(where + ": no bandit camp " + e.bandits);
                                break;
                        }
                    }
                }
            }
            // ok is true exactly when no problem was recorded.
            return new { pools = Bounties.Data.pools.Count, checks, bad, ok = bad.Count == 0 };
        }

        static bool TryHandleBranding(string cmd, JObject args, out object result)
        {
            // Assigned first so the default branch can return false with result set.
            result = null;
            switch (cmd)
            {
                case "branding_state": // what the loading screen did: logo swapped?, tip cycling
                    result = new
                    {
                        logoReplaced = Branding.LogoReplaced, logoSize = new[] { Branding.LogoSize.x, Branding.LogoSize.y },
                        logoEnabled = Branding.LogoEnabled, tips = Branding.LoadingEnabled,
                        imagesLoaded = Branding.ImagesLoaded, tipCount = Branding.Tips.Count,
                        currentTip = Branding.CurrentTip, currentImage = Branding.CurrentImage
                    };
                    return true;
                case "menu_images": // every logo-sized image in scene, plus every sprite renderer
                {
                    var found = new List<object>();
                    // inactive ones too
                    foreach (var g in UnityEngine.Object.FindObjectsByType<Graphic>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                    {
                        // Only Image and RawImage are reported; other Graphic types are skipped.
                        if (!(g is Image || g is RawImage)) continue;
                        Rect r = g.rectTransform.rect;
                        // An image is dropped only when it is both narrower than 200 and shorter
                        // than 100: 250x50 is kept, 150x80 is not.
                        if (r.width < 200f && r.height < 100f) continue;
                        Image im = g as Image;
                        RawImage raw = g as RawImage;
                        found.Add(new
                        {
                            path = HierarchyPath(g.transform),
                            activeInHierarchy = g.gameObject.activeInHierarchy,
                            width = r.width, height = r.height,
                            spriteName = im != null && im.sprite != null ? im.sprite.name : null,
                            textureName = raw != null && raw.texture != null ? raw.texture.name : null
                        });
                    }
                    // This overload has no inactive flag, unlike the Graphic search above. Sprite
                    // renderers have no rect, so width and height are reported as 0.
                    foreach (var sr in UnityEngine.Object.FindObjectsByType<SpriteRenderer>(FindObjectsSortMode.None))
                        found.Add(new
                        {
                            path = HierarchyPath(sr.transform),
                            activeInHierarchy = sr.gameObject.activeInHierarchy,
                            width = 0f, height = 0f,
                            spriteName = sr.sprite != null ? sr.sprite.name : null,
                            textureName = (string)null
                        });
                    result = found;
                    return true;
                }
                case "menu_changelog": // open the game's own notes view over the main menu
                {
                    // Finding a FejdStartup in the scene is taken as being at the main menu.
                    FejdStartup f = UnityEngine.Object.FindFirstObjectByType<FejdStartup>();
                    if (f == null) throw new InvalidOperationException("not at the main menu");
                    // The method is found by name through Harmony's AccessTools and invoked on the
                    // menu instance with no arguments.
                    AccessTools.Method(typeof(FejdStartup), "OnButtonShowChangelog")?.Invoke(f, null);
                    result = new { opened = true, shown = MenuExtras.NotesShown, versions = MenuExtras.NotesVersions,
                        discordShown = MenuExtras.DiscordButtonDone, invite = MenuExtras.InviteUrl };
                    return true;
                }
                case "menu_settings": // open the settings page over the main menu (keys:true = Keys tab)
                {
                    FejdStartup f = UnityEngine.Object.FindFirstObjectByType<FejdStartup>();
                    if (f == null) throw new InvalidOperationException("not at the main menu");
                    // OpenSettings is static, so the target is null. Its arguments are the menu
                    // instance and whether to open the Keys tab.
                    AccessTools.Method(typeof(MenuExtras), "OpenSettings").Invoke(null, new object[] { f, (bool?)args["keys"] == true });
                    result = new { addedLinks = MenuExtras.LinksAdded };
                    return true;
                }
                case "menu_scene": // the little world behind the logo: {camp?: "starter"} then {angle?, dist?}
                    // With no camp it only reports. An empty camp passes null to Force, and any
                    // other camp forces that scene with the optional angle and distance.
                    string camp = (string)args["camp"];
                    if (camp != null)
                        MenuCampScene.Force(camp.Length == 0 ? null : camp, (float?)args["angle"], (float?)args["dist"]);
                    result = MenuCampScene.Report();
                    return true;
                case "loading_show": // front the tip screen and the background for {seconds?}; returns whether it fronted
                    // seconds defaults to 8; ForceShow's return value is reported as fronted.
                    result = new { fronted = Branding.ForceShow((float?)args["seconds"] ?? 8f) };
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Builds the path from the root down by prepending each parent: "Logo" under "Canvas"
        /// under "Menu" gives "Menu/Canvas/Logo".
        /// </summary>
        static string HierarchyPath(Transform t)
        {
            string path = t.name;
            for (Transform parent = t.parent; parent != null; parent = parent.parent)
                path = parent.name + "/" + path;
            return path;
        }

        // Each piece of building QoL, switched on/off and its knobs turned, so it's checkable without a screenshot.
        static bool TryHandleBuildQol(string cmd, JObject args, out object result)
        {
            // Assigned first so the default branch can return false with result set.
            result = null;
            switch (cmd)
            {
                case "buildqol_state":
                    result = new
                    {
                        camera = BuildCamera.State(Me),
                        bench = BuildFromChests.State(Me),
                        noDust = NoDust.Enabled,
                        areaRepair = AreaRepair.Radius,
                        placementStatus = BqPlacementStatus(Me).ToString()
                    };
                    return true;
                case "buildcam": // {on?}
                {
                    // on defaults to true; Toggle's returned message is passed back along with the
                    // new camera state.
                    string msg = BuildCamera.Toggle(Me, (bool?)args["on"] ?? true);
                    result = new { message = msg, camera = BuildCamera.State(Me) };
                    return true;
                }
                // Press place this frame, as a player's click would.
                case "buildqol_click":
                {
                    // The forward vector is flattened onto the ground plane. If that leaves almost
                    // nothing, because the player faces straight up or down, world forward is used
                    // instead.
                    Vector3 d = Me.transform.forward;
                    d.y = 0f;
                    if (d.sqrMagnitude < 0.01f) d = Vector3.forward;
                    // Look ahead and down at the ground, so the ghost lands in front of the player.
                    Me.SetLookDir((d.normalized + Vector3.down * 0.7f).normalized);
                    // BqPlacePressed returns a ref, so this stamps Time.time into the player's
                    // place-pressed time as a click would.
                    BqPlacePressed(Me) = Time.time;
                    result = new { pressed = true };
                    return true;
                }
                case "unwarded_state":
                    // A reset clears the session before the state is read, so the report reflects
                    // the fresh session.
                    if ((bool?)args["reset"] == true) UnwardedWarning.ResetSession();
                    Vector3? at = null;
                    if (args["x"] != null)
                    {
                        // x and z are given together; the height is then taken from the ground at
                        // that point.
                        at = new Vector3((float)args["x"], 0f, (float)args["z"]);
                        at = new Vector3(at.Value.x, ZoneSystem.instance.GetGroundHeight(at.Value), at.Value.z);
                    }
                    // "place": note that piece as placed at the spot
                    string placedName = (string)args["place"];
                    bool? placed = null;
                    if (placedName != null)
                    {
                        GameObject pp = ZNetScene.instance.GetPrefab(placedName);
                        // An unknown prefab name, or one without a Piece, passes null. The spot is
                        // the given point or else the player's own position.
                        placed = UnwardedWarning.NotePlaced(Me, pp != null ? pp.GetComponent<Piece>() : null, at ?? Me.transform.position);
                    }
                    // placed stays null when no place argument was given.
                    result = new { state = UnwardedWarning.State(Me, at), placed };
                    return true;
                default:
                    return false;
            }
        }
    }
}
