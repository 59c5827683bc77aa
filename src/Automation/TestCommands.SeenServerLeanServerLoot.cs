/*
 * Test-automation command handlers cover the seen/spoiler progression, the new-item badges, server
 * upkeep probes and server-side loot grants. Each TryHandle method takes a command name and its
 * JSON arguments and switches on the name. A recognized case fills result with an anonymous object
 * describing the resulting state and returns true. Any other name leaves result null and returns
 * false, so the caller can offer the command to another handler. Values and Token turn JSON
 * arguments into string lists and condition tokens. Plant, Summary and DescribeLoot build spawned
 * test objects, save summaries and item descriptions, and most cases act on the local player
 * through Me.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.UI;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        /// <summary>
        /// Missing argument keys come back from the JObject indexer as null tokens. Casting them to
        /// bool? gives null, so every "== true" check treats an absent flag as false.
        /// </summary>
        private static bool TryHandleSeen(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                case "spoiler_mode":
                    // Only acts when the key exists: a JSON null passes null to SetBridge, a
                    // boolean passes that value, and an absent key just reports the current state.
                    if (args.ContainsKey("show"))
                        Progression.Seen.SetBridge(args["show"].Type == JTokenType.Null ? (bool?)null : (bool)args["show"]);
                    result = new { showAll = Progression.Seen.ShowAll, bridge = Progression.Seen.BridgeShowAll };
                    return true;
                case "seen_state":
                {
                    Player p = Me;
                    // When reveal is absent, revealed is reported as null and Reveal is never
                    // called, so a plain query does not touch the player.
                    string reveal = (string)args["reveal"];
                    // entries is the length of the player's stored seen string, or 0 when that
                    // custom data key is missing. bosses keeps only boss-level keys that
                    // BossRegistry does not contain.
                    result = new
                    {
                        showAll = Progression.Seen.ShowAll,
                        bridge = Progression.Seen.BridgeShowAll,
                        version = Progression.Seen.Version,
                        entries = p.m_customData.TryGetValue("ValheimMMO.Seen", out string e) ? e.Length : 0,
                        tokens = Progression.Seen.Tokens(p).ToArray(),
                        pretended = Progression.Seen.TestUnseen.OrderBy(t => t).ToArray(),
                        zones = World.Zones.All.Select(z => z.Name).ToArray(),
                        factions = Progression.Reputation.Factions.Select(f => f.Id).ToArray(),
                        dungeons = Dungeons.DungeonData.Enabled.Select(d => d.name).ToArray(),
                        raids = Raids.RaidDefs.All.Select(r => r.name).ToArray(),
                        bosses = World.Zones.BossLevels.Keys.Where(b => !Bosses.BossRegistry.Contains(b)).ToArray(),
                        revealed = reveal == null ? (bool?)null : Progression.Seen.Reveal(p, reveal)
                    };
                    return true;
                }
                case "seen_mark":
                {
                    Player p = Me;
                    bool act = false;
                    // The steps run in a fixed order: pretendClear, clear, pretend, forget, then
                    // mark. A token listed under both forget and mark is therefore marked at the
                    // end of the call.
                    if ((bool?)args["pretendClear"] == true) { Progression.Seen.TestUnseen.Clear(); act = true; }
                    // act takes Forget's return value here, while pretend entries below set act to
                    // true whatever Forget returns.
                    if ((bool?)args["clear"] == true) act |= Progression.Seen.Forget(p, null);
                    foreach (string c in Values(args["pretend"]))
                        { string tok = Token(c); Progression.Seen.TestUnseen.Add(tok); Progression.Seen.Forget(p, tok); act = true; }
                    foreach (string c in Values(args["forget"])) act |= Progression.Seen.Forget(p, Token(c));
                    foreach (string c in Values(args["mark"])) act |= Progression.Seen.Mark(p, Token(c));
                    if (act) Progression.Seen.SetBridge(Progression.Seen.BridgeShowAll); // a deliberate change sets the bridge too
                    result = new
                    {
                        acted = act,
                        tokens = Progression.Seen.Tokens(p).ToArray(),
                        pretended = Progression.Seen.TestUnseen.OrderBy(t => t).ToArray()
                    };
                    return true;
                }
                case "badge_state":
                {
                    Player p = Me;
                    List<object> food = new List<object>();
                    foreach (string name in Values(args["food"]))
                    {
                        // An unknown prefab name makes the null-conditional chain yield null item
                        // data, and that null is what IsFood and FoodNew receive.
                        ItemDrop.ItemData d = ZNetScene.instance.GetPrefab(name)?.GetComponent<ItemDrop>()?.m_itemData;
                        food.Add(new { name, food = Progression.NewBadges.IsFood(d), isNew = Progression.NewBadges.FoodNew(d) });
                    }
                    // markers counts every Transform in the scene named VMMO_NewBadge whose object
                    // is active in the hierarchy. tokens keeps only the seen tokens that IsLore
                    // accepts.
                    result = new
                    {
                        on = Progression.NewBadges.On,
                        food,
                        pieces = Values(args["piece"]).Select(n => (object)new
                        { name = n, isNew = Progression.NewBadges.PieceNew(ZNetScene.instance.GetPrefab(n)?.GetComponent<Piece>()) }).ToList(),
                        recipes = Values(args["recipe"]).Select(n =>
                        {
                            // Matches a recipe by the name of its output item's game object and
                            // takes the first hit. When none matches, found is false and RecipeNew
                            // receives null.
                            Recipe r = ObjectDB.instance.m_recipes.Find(x => x.m_item?.gameObject.name == n);
                            return (object)new { name = n, found = r != null, isNew = Progression.NewBadges.RecipeNew(r) };
                        }).ToList(),
                        markers = UnityEngine.Object.FindObjectsOfType<Transform>().Count(x => x.name == "VMMO_NewBadge" && x.gameObject.activeInHierarchy),
                        tokens = Progression.Seen.Tokens(p).Where(t => Progression.NewBadges.IsLore(t)).ToArray()
                    };
                    return true;
                }
                case "badge_mark":
                {
                    bool acted = false;
                    // The lists are applied in order eat, place, craft, then the single forget
                    // value, and acted is true if any call reported a change. The on flag is
                    // written only when Cfg exists; otherwise it is ignored and the current On is
                    // reported.
                    foreach (string c in Values(args["eat"])) acted |= Progression.NewBadges.MarkEaten(c);
                    foreach (string c in Values(args["place"])) acted |= Progression.NewBadges.MarkPlaced(c);
                    foreach (string c in Values(args["craft"])) acted |= Progression.NewBadges.MarkCrafted(c);
                    if (args["forget"] != null) acted |= Progression.NewBadges.Forget((string)args["forget"]);
                    if (args["on"] != null && Progression.NewBadges.Cfg != null) Progression.NewBadges.Cfg.Value = (bool)args["on"];
                    result = new { acted, on = Progression.NewBadges.On };
                    return true;
                }
                case "seen_achievement":
                {
                    Player p = Me;
                    string id = (string)args["id"];
                    // An unknown id throws instead of returning a result. The reply pairs the
                    // shown name and description with the real name and reveal text, so veiling
                    // can be compared against the truth.
                    Progression.Achievements.Def d = Progression.Achievements.All.FirstOrDefault(a => a.id == id) ?? throw new ArgumentException("no achievement '" + id + "'");
                    result = new
                    {
                        id,
                        shown = Progression.Achievements.ShownName(p, d),
                        description = Progression.Achievements.ShownDescription(p, d),
                        veiled = Progression.Achievements.Veiled(p, d),
                        visible = Progression.Achievements.Visible(p, d),
                        visibility = Progression.Achievements.VisibilityOf(d),
                        realName = d.name,
                        realDescription = d.reveal,
                        earned = Progression.Achievements.IsEarned(p, d.id)
                    };
                    return true;
                }
                case "seen_achievements":
                {
                    Player p = Me;
                    // Leaves out achievements whose visibility is "hidden" and omits the real name
                    // and description that seen_achievement returns.
                    result = Progression.Achievements.All.Where(d => Progression.Achievements.VisibilityOf(d) != "hidden").Select(d => (object)new
                    {
                        id = d.id,
                        shown = Progression.Achievements.ShownName(p, d),
                        description = Progression.Achievements.ShownDescription(p, d),
                        veiled = Progression.Achievements.Veiled(p, d),
                        visible = Progression.Achievements.Visible(p, d),
                        visibility = Progression.Achievements.VisibilityOf(d),
                        earned = Progression.Achievements.IsEarned(p, d.id)
                    }).ToArray();
                    return true;
                }
                case "seen_collection":
                {
                    Player p = Me;
                    // Without a prefab argument, walks tiers 0 to TierCount-1 in order, flattens
                    // each tier's gear and picks the first item veiled for this player. When
                    // nothing is veiled, the reply carries a null prefab and returns early.
                    string prefab = (string)args["prefab"] ?? Enumerable.Range(0, Loot.LootRoller.TierCount).SelectMany(DiscoveryPanel.TierGear).FirstOrDefault(g => DiscoveryPanel.IsVeiled(p, g));
                    if (prefab == null) { result = new { prefab = (string)null }; return true; }
                    // The tooltip text goes through Strip before it is reported.
                    result = new
                    {
                        prefab,
                        shown = Loot.Discovery.DisplayName(prefab),
                        veiled = DiscoveryPanel.IsVeiled(p, prefab),
                        found = Loot.Discovery.IsDiscovered(p, prefab),
                        tooltip = Strip(DiscoveryPanel.TooltipText(p, prefab))
                    };
                    return true;
                }
                case "seen_pets":
                {
                    bool specials = (bool?)args["specials"] == true;
                    // Special pets are appended after the regular ones only when specials is true.
                    // A veiled pet's shown name is the stripped first line of its tooltip; an
                    // unveiled one uses the display name of its prefab.
                    result = Pets.PetCatalog.Available.Concat(specials ? Pets.PetCatalog.AvailableSpecials : new List<Pets.PetDef>()).Select(d => (object)new
                    {
                        id = d.Id,
                        shown = !PetsPanel.IsVeiled(d) ? Loot.Discovery.DisplayName(d.Prefab) : Strip(PetsPanel.Tooltip(d).Split('\n')[0]),
                        realName = d.Display,
                        real = !PetsPanel.IsVeiled(d),
                        hint = PetHinted(d),
                        prefab = d.Prefab
                    }).ToArray();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A missing key or JSON null gives an empty array, so the foreach loops over it do
        /// nothing. An array maps each element to a string, and a scalar becomes a one-element
        /// array: "a" gives ["a"], ["a","b"] gives both.
        /// </summary>
        private static string[] Values(JToken t)
        {
            if (t == null || t.Type == JTokenType.Null) return new string[0];
            return t.Type == JTokenType.Array ? t.Select(x => (string)x).ToArray() : new[] { (string)t };
        }

        // Resolve a condition the way a designer types it: a token passes through, a well-known name is looked up, anything else throws.
        private static string Token(string cond)
        {
            if (string.IsNullOrEmpty(cond)) throw new ArgumentException("empty condition");
            // A string longer than two characters whose second character is a colon, such as
            // "a:b", is returned as is. Everything else goes to TokenOf, and a null answer throws.
            if (cond.Length > 2 && cond[1] == ':') return cond;
            return Progression.Seen.TokenOf(cond) ?? throw new ArgumentException("unknown condition '" + cond + "' (zone:, boss:, dungeon:, raid:, camp:, event:, creature:, item:, legendary:, set:)");
        }

        // Server upkeep: footprint and orphan-cleanup status, a sweep, and the plant/probe commands that drive them.
        private static bool TryHandleServerLean(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                case "footprint":
                    result = Server.ServerFootprint.Status();
                    return true;
                case "orphan_status":
                    result = Server.OrphanCleanup.Status();
                    return true;
                case "orphan_sweep":
                    // dryRun is true only when the argument is explicitly true; a missing or null
                    // value calls RunNow with dryRun false.
                    result = Server.OrphanCleanup.RunNow(dryRun: (bool?)args["dryRun"] == true);
                    return true;
                case "orphan_plant":
                {
                    // Four sacrificial instances: tagged, a creator-owned piece, tagged with a creator, and untagged. Returns their ids.
                    float x = (float?)args["x"] ?? 9000f, z = (float?)args["z"] ?? 9000f;
                    // x and z default to 9000 each. y sits one unit above the generated terrain
                    // height at that point.
                    float y = WorldGenerator.instance.GetHeight(x, z) + 1f;
                    // Without a tag argument, a random suffix from 0 to 99999 is added, so
                    // repeated plants usually get different tags.
                    string tag = (string)args["tag"] ?? "event|orphan-test-" + UnityEngine.Random.Range(0, 100000);
                    var main = Plant((string)args["prefab"] ?? "Boar", new Vector3(x, y, z), z0 => z0.Set("ValheimMMO.WorldEvent", tag));
                    // The four objects sit on the corners of a 6-unit square. The ward and child
                    // carry the same creator value.
                    var ward = Plant("wood_floor", new Vector3(x + 6, y, z), z0 => z0.Set(ZDOVars.s_creator, 424242L));
                    var child = Plant((string)args["prefab"] ?? "Boar", new Vector3(x, y, z + 6), z0 =>
                    { z0.Set("ValheimMMO.WorldEvent", tag); z0.Set(ZDOVars.s_creator, 424242L); });
                    // The no-op action leaves the untagged object's ZDO with neither the event tag
                    // nor a creator.
                    var untagged = Plant((string)args["prefab"] ?? "Boar", new Vector3(x + 6, y, z + 6), z0 => { });
                    result = new { main = main.ToString(), ward = ward.ToString(), child = child.ToString(), untagged = untagged.ToString(), tag };
                    return true;
                }
                case "lobby_state":
                {
                    // Optionally kill the accept thread first, then report the lobby state.
                    if ((bool?)args["kill"] == true) Server.LobbyServer.KillAcceptForTest();
                    result = Server.LobbyServer.StateForTest();
                    return true;
                }
                case "zdo_alive":
                {
                    // "<user>:<id>" plus an optional same-tick destroy.
                    string[] p = ((string)args["id"] ?? "").Split(':');
                    // A missing id becomes "", which splits into one part. Any id without exactly
                    // two parts, or with a part that does not parse, yields a null ZDO and ok
                    // false rather than an exception; "abc", for example, gives ok false.
                    ZDO z = p.Length == 2 && long.TryParse(p[0], out long u) && uint.TryParse(p[1], out uint id) ? ZDOMan.instance.GetZDO(new ZDOID(u, id)) : null;
                    bool ok = z != null && z.IsValid();
                    if (ok && (bool?)args["destroy"] == true)
                    {
                        z.SetOwner(ZDOMan.GetSessionID()); // ours now, so the engine may stop waiting for the previous owner
                        // When the object is loaded, its GameObject is destroyed through the
                        // scene. Otherwise the ZDO itself is destroyed through ZDOMan.
                        ZNetView v = ZNetScene.instance.FindInstance(z);
                        if (v != null && v.IsValid()) ZNetScene.instance.Destroy(v.gameObject);
                        else ZDOMan.instance.DestroyZDO(z);
                    }
                    result = new { ok };
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// An unknown prefab throws before anything is instantiated. An instance without a valid
        /// ZNetView is destroyed again and throws. The tag callback writes to the ZDO before its id
        /// is returned.
        /// </summary>
        private static ZDOID Plant(string prefab, Vector3 at, Action<ZDO> tag)
        {
            GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab) ?? throw new ArgumentException("no prefab " + prefab), at, Quaternion.identity);
            ZNetView view = go.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                UnityEngine.Object.Destroy(go);
                throw new InvalidOperationException(prefab + " has no ZDO");
            }
            tag(view.GetZDO());
            return view.GetZDO().m_uid;
        }

        private static bool TryHandleServerLoot(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                case "serverloot_enable":
                    // ServerRolls changes only when on is given. The reply always reports Enabled
                    // and Active.
                    if (args["on"] != null) Loot.ServerLoot.ServerRolls.Value = (bool)args["on"];
                    result = new { enabled = Loot.ServerLoot.Enabled, active = Loot.LootGrants.Active };
                    return true;

                case "serverloot_kill":
                {
                    // The defaults describe a level-20, rank-0 Greydwarf with fixed health and XP
                    // multiplier, placed two units in front of the player.
                    var info = new Progression.KillInfo
                    {
                        Prefab = (string)args["prefab"] ?? "Greydwarf", Name = (string)args["name"] ?? "",
                        Level = (int?)args["level"] ?? 20, Rank = (int?)args["rank"] ?? 0, Boss = (bool?)args["boss"] == true,
                        MaxHealth = 100, XpMultiplier = 1,
                        Position = Me.transform.position + Me.transform.forward * 2, Dungeon = (bool?)args["dungeon"] == true
                    };
                    // received is the number of loot-window entries added while this call ran,
                    // taken as the count after the call minus the count before it.
                    int before = Loot.LootWindow.Entries.Count;
                    // The discovery flag is inverted: the third argument is true unless discovery
                    // is explicitly true. The remote path also sends drops (default 0) and rarity
                    // (default -1).
                    if ((bool?)args["local"] == true)
                        Loot.LootRoller.OnCreatureKilled(Me, info, (bool?)args["discovery"] != true);
                    else
                        Loot.ServerLoot.SendRequest(Me, info, (bool?)args["discovery"] != true,
                            (int?)args["drops"] ?? 0, (int?)args["rarity"] ?? -1);
                    result = new { sent = true, enabled = Loot.ServerLoot.Enabled, received = Loot.LootWindow.Entries.Count - before };
                    return true;
                }

                case "serverloot_state":
                {
                    // Client: what round trips returned. Server: the decisions, the rolled items listed, and the grant ledger.
                    if (Player.m_localPlayer != null)
                        result = new
                        {
                            enabled = Loot.ServerLoot.Enabled, received = Loot.ServerLoot.Received.ToArray(),
                            entries = Loot.LootWindow.Entries.Select(e => (object)DescribeLoot(e.Item)).ToArray()
                        };
                    else
                        result = new
                        {
                            enabled = Loot.ServerLoot.Enabled, active = Loot.LootGrants.Active,
                            requests = Loot.ServerLoot.Requests, rejected = Loot.ServerLoot.Rejected, rolled = Loot.ServerLoot.Rolled,
                            openRolls = Loot.ServerLoot.OpenRolls, issued = Loot.LootGrants.Issued, refused = Loot.LootGrants.Refused,
                            recent = Loot.LootGrants.All.Reverse().Take(20).Select(g => (object)new
                            {
                                // recent reverses the whole grant ledger and takes 20, which gives
                                // the last 20 entries of All in reverse order.
                                id = g.Id, core = g.Core, names = g.Names.ToArray(), redeemed = g.Redeemed, bop = g.Bop, source = g.Source
                            }).ToArray(),
                            log = Loot.ServerLoot.Log.ToArray(),
                            grantLog = Loot.LootGrants.Log.ToArray()
                        };
                    return true;
                }

                case "serverloot_bags":
                    // A description of every grant-tagged item in the local player's inventory.
                    result = Me.GetInventory().GetAllItems()
                        .Where(i => i.m_customData.ContainsKey("ValheimMMO.Grant")).Select(DescribeLoot).ToArray();
                    return true;

                case "serverloot_clear":
                    Loot.LootWindow.Entries.Clear();
                    // Version is incremented along with clearing Entries.
                    Loot.LootWindow.Version++;
                    Loot.ServerLoot.Received.Clear();
                    result = new { cleared = true };
                    return true;

                case "serverloot_issue":
                {
                    // Roll an item the way a grant would and issue it, for driving the save-inspection paths without a fight.
                    ItemDrop.ItemData item = Loot.LootRoller.MakeGear((string)args["prefab"] ?? "SwordIron", 2,
                                   (Loot.Rarity)((int?)args["rarity"] ?? 2), Loot.ItemRole.Any) ?? throw new ArgumentException("no such prefab");
                    // Pickup binding is set before Issue receives the item.
                    if ((bool?)args["bop"] == true) Loot.Binding.Set(item, Loot.BindType.Pickup);
                    // names is read only from a JSON array; a single string or a missing key gives
                    // an empty list.
                    string[] names = args["names"] is JArray ja ? ja.Select(x => (string)x).ToArray() : new string[0];
                    string id = Loot.LootGrants.Issue(item, names, "test");
                    // core is computed only when Issue returned an id; otherwise it is null.
                    result = new { id, core = id != null ? Loot.LootGrants.CoreOf(item) : null, active = Loot.LootGrants.Active };
                    return true;
                }

                case "serverloot_check":
                {
                    string name = (string)args["name"];
                    // now takes the "now" marks plus the dupes, while before takes only marks. An
                    // argument of the wrong JSON type becomes null through "as" and adds nothing
                    // to the summary.
                    var now = Summary(args["now"] as JObject, args["dupes"] as JArray);
                    var before = Summary(args["before"] as JObject, null);
                    string err = Loot.LootGrants.CheckSave(name, before, now);
                    // OnGoodSave runs only when CheckSave returned no error and commit is
                    // explicitly true.
                    if (err == null && (bool?)args["commit"] == true) Loot.LootGrants.OnGoodSave(name, before, now);
                    result = new { err, active = Loot.LootGrants.Active };
                    return true;
                }

                case "serverloot_grant":
                {
                    Loot.LootGrants.Grant g = Loot.LootGrants.Find((string)args["id"]);
                    // An unknown id gives a null result, not an exception.
                    result = g == null ? null : (object)new { id = g.Id, core = g.Core, names = g.Names.ToArray(), redeemed = g.Redeemed, bop = g.Bop };
                    return true;
                }

                case "serverloot_rules":
                {
                    // Seed a party roster and its loot rules, then ask for a member's mode, without a real party.
                    string name = (string)args["name"];
                    var members = args["members"] as JArray;
                    // A non-empty member list seeds the roster and rules, with mode defaulting to
                    // 0 and leader defaulting to the party name. A missing or empty list passes
                    // nulls to both setters. Either way, ModeOf then reports the mode and leader.
                    if (members != null && members.Count > 0)
                    {
                        Territory.PartyRegistry.SetRosterForTest(name, members.Select(x => (string)x));
                        Territory.PartyRegistry.SetLootRulesForTest(name, (Party.LootMode)((int?)args["mode"] ?? 0), (string)args["leader"] ?? name);
                    }
                    else
                    {
                        Territory.PartyRegistry.SetRosterForTest(name, null);
                        Territory.PartyRegistry.SetLootRulesForTest(name, null, null);
                    }
                    Party.LootMode m = Territory.PartyRegistry.ModeOf(name, out string leader);
                    result = new { mode = m.ToString(), leader };
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Each mark's key and value are copied into Grants, so a repeated key keeps the later
        /// value. Dupes are appended in the order given.
        /// </summary>
        private static Server.SaveSummary Summary(JObject marks, JArray dupes)
        {
            var s = new Server.SaveSummary();
            if (marks != null) foreach (var p in marks) s.Grants[p.Key] = (string)p.Value;
            if (dupes != null) foreach (string d in dupes) s.GrantDupes.Add(d);
            return s;
        }

        /// <summary>
        /// prefab is "" when the item has no drop prefab. id and core are filled only when the item
        /// carries the grant key, and are null otherwise.
        /// </summary>
        private static object DescribeLoot(ItemDrop.ItemData i)
        {
            string cid;
            return new
            {
                prefab = i.m_dropPrefab != null ? i.m_dropPrefab.name : "",
                rarity = (int)Loot.LootRoller.GetRarity(i),
                id = i.m_customData.TryGetValue("ValheimMMO.Grant", out cid) ? cid : null,
                core = i.m_customData.ContainsKey("ValheimMMO.Grant") ? Loot.LootGrants.CoreOf(i) : null,
                scrolls = Loot.Binding.Get(i).ToString()
            };
        }
    }
}
