/*
 * Two test-automation command handlers that each take a command name and JSON arguments, build an
 * anonymous result object, and return true when they recognise the command or false so the caller
 * can try another handler. The legacy handler reads and changes a character's legacy flag on the
 * server records and in client state, and earns achievements either through Achievements.Reach or
 * by writing an earned entry straight into the saved custom data. It also inspects ward ownership,
 * and it can place, forge, hold, forget or flush ward owner records and their object fields. The
 * legendary handler lists the catalogue, creates items, sends simulated kills, sets luck, equips
 * or uses items, and reports or clears the drop and effect logs. Unknown objects or characters and
 * missing required arguments raise ArgumentException. Both handlers act on Me and use
 * MessagesTotal and MessagesSince to capture only the messages raised during one command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValheimMMO.UI;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Splatform;
using UnityEngine;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.Loot;
using ValheimMMO.Progression;
using ValheimMMO.Raids;
using ValheimMMO.Server;
using ValheimMMO.Stats;
using ValheimMMO.Territory;
using Text = UnityEngine.UI.Text;
using ValheimMMO.WowHud;
using ValheimMMO.World;
using ValheimMMO.Pets;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        /// <summary>
        /// Legacy characters and ward owners: read and set a character's legacy flag on the server
        /// and the client, earn achievements, and read, place, forge and age ward ownership records.
        /// </summary>
        private static bool TryHandleLegacy(string cmd, JObject args, out object result)
        {
            // Stays null when the command is not one of these cases, and the caller then sees
            // false.
            result = null;
            switch (cmd)
            {
                case "legacy_state":
                {
                    // An unknown name throws here, before any other lookup. The summary is then
                    // fetched by the stored record name, not by the raw argument.
                    var rec = CharacterServer.ByName((string)args["name"]) ?? throw new ArgumentException("no such character");
                    var summary = CharacterServer.SummaryOf(rec.Name);
                    // Keys are sorted so the list comes out in a stable order. A missing summary
                    // leaves this null, and the next step turns that into an empty array.
                    string[] earned = summary == null ? null : summary.AchEarned.Keys.OrderBy(k => k).ToArray();
                    if (earned == null)
                    {
                        earned = new string[0];
                    }
                    // slots is fixed at 5 here. slotsUsed counts only the account's non-legacy
                    // characters, and legacy ones go to legacyCount, so an account with three
                    // characters, one of them legacy, reports slotsUsed 2 and legacyCount 1.
                    result = new
                    {
                        name = rec.Name,
                        legacy = rec.Legacy,
                        legacyChecked = rec.LegacyChecked,
                        legacyTold = rec.LegacyTold,
                        created = rec.Created,
                        cutoff = CharacterServer.LegacyCutoff(),
                        gm = rec.Gm,
                        slotsUsed = CharacterServer.All.Count(x => x.Account == rec.Account && !x.Legacy),
                        slots = 5,
                        legacyCount = CharacterServer.All.Count(x => x.Account == rec.Account && x.Legacy),
                        achievements = earned,
                        points = summary != null ? summary.AchievementPoints : 0
                    };
                    return true;
                }
                case "legacy_set":
                {
                    string name = (string)args["name"];
                    bool? legacy = (bool?)args["legacy"];
                    // A missing "legacy" argument defaults to true, so a call with only a name
                    // marks the character legacy. Pass false to clear the flag. The reply is
                    // whatever message SetLegacy returns.
                    result = new { message = CharacterServer.SetLegacy(name, legacy.GetValueOrDefault(true)) };
                    return true;
                }
                // This is the client-side view. The achievements list is empty without a local
                // player, and otherwise holds the names of at most five earned ones, in the order
                // of Achievements.All.
                case "legacy_client":
                    result = new
                    {
                        legacy = CharacterClient.Legacy,
                        maxSlots = CharacterClient.MaxSlots,
                        notice = "This is a Legacy character from before 0.36.0. Play it as much as you like and it keeps everything it has, but it no longer earns achievements or new collection unlocks, and it doesn't use a character slot.",
                        achievements = Player.m_localPlayer == null
                            ? new string[0]
                            : Achievements.All.Where(d => Achievements.IsEarned(Me, d.id)).Select(d => d.name).Take(5).ToArray(),
                        characters = CharacterClient.List.Select(s => new { name = s.Name, legacy = s.Legacy, told = s.LegacyTold }).ToArray()
                    };
                    return true;
                case "legacy_client_set":
                {
                    // The flag is read before TestSetLegacy so the result shows the transition. An
                    // absent argument sets it to true.
                    bool before = CharacterClient.Legacy;
                    bool? legacy = (bool?)args["legacy"];
                    CharacterClient.TestSetLegacy(legacy.GetValueOrDefault(true));
                    result = new { before, after = CharacterClient.Legacy };
                    return true;
                }
                case "legacy_earn":
                {
                    // With "inject", the earned entry is written directly, bypassing Reach and any
                    // rule it applies. Without it, "key" is required and Reach is called with
                    // "value", which defaults to 1.
                    if (args["inject"] != null)
                    {
                        string inject = (string)args["inject"];
                        var state = Achievements.Of(Me);
                        // The earned time is stored as Unix seconds, and injecting an id that is
                        // already earned overwrites its time. The whole state is then serialised
                        // back into the custom data key so the change is persisted with the
                        // player.
                        state.Earned[inject] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                        Me.m_customData["ValheimMMO.Achievements"] = JsonConvert.SerializeObject(state);
                    }
                    else
                    {
                        string key = (string)args["key"];
                        if (key == null)
                        {
                            throw new ArgumentException("key or inject");
                        }
                        long? value = (long?)args["value"];
                        Achievements.Reach(Me, key, value.GetValueOrDefault(1L));
                    }
                    // The id to check is "id", falling back to the injected id. With neither,
                    // earned is reported as false.
                    string id = (string)args["id"] ?? (string)args["inject"];
                    result = new
                    {
                        legacy = CharacterClient.Legacy,
                        earned = id != null && Achievements.IsEarned(Me, id),
                        points = Achievements.Points(Me)
                    };
                    return true;
                }
                case "ward_owner":
                {
                    // With all=true the whole ward owner state is returned and no object argument
                    // is needed.
                    if (((bool?)args["all"]).GetValueOrDefault())
                    {
                        result = WardOwners.State();
                        return true;
                    }
                    // The object id comes from the "zdo" argument through ParseZdo. An id that is
                    // not found locally throws.
                    ZDO zdo = ZDOMan.instance.GetZDO(ParseZdo((string)args["zdo"])) ?? throw new ArgumentException("no such object");
                    WardOwnerRecord record = WardOwners.Of(zdo.m_uid);
                    // A null account means the structure maps to no account, and owned and limit
                    // are then reported as 0.
                    string account = TerritoryServer.AccountOfStructure(zdo);
                    string asName = (string)args["as"];
                    result = new
                    {
                        owner = TerritoryServer.OwnerOf(zdo),
                        hasAccount = account != null,
                        recorded = record != null,
                        recordName = record != null ? record.Name : null,
                        recordCreator = record != null ? record.Creator : 0L,
                        creator = zdo.GetLong(ZDOVars.s_creator, 0L),
                        mark = WardOwners.MarkOf(zdo.m_uid),
                        zdoMark = zdo.GetString("mmo_owner_mark", ""),
                        built = TerritoryServer.BuiltAccounts(Access.IsWard(zdo)).Any(kv => kv.Key == zdo.m_uid),
                        x = zdo.GetPosition().x,
                        y = zdo.GetPosition().y,
                        z = zdo.GetPosition().z,
                        token = zdo.GetString("mmo_owner_tok", ""),
                        ownersAccount = asName == null ? (bool?)null : TerritoryServer.OwnersAccountOf(zdo, asName),
                        characters = TerritoryServer.AccountCharacters(zdo),
                        owned = account != null ? TerritoryServer.Owned(account, true) : 0,
                        limit = account != null ? TerritoryServer.LimitFor(account, true) : 0
                    };
                    return true;
                }
                case "ward_owner_find":
                {
                    // Only x and z are read. The distance test below is horizontal, so height
                    // never excludes an object.
                    Vector3 at = new Vector3((float)args["x"], 0f, (float)args["z"]);
                    // The search radius defaults to 3 when "r" is absent.
                    float radius = ((float?)args["r"]).GetValueOrDefault(3f);
                    // Both lists, wards and other structures, are searched. Ids whose object
                    // cannot be fetched yield null and are dropped before the distance filter.
                    result = TerritoryServer.BuiltAccounts(true).Concat(TerritoryServer.BuiltAccounts(false))
                        .Select(kv => ZDOMan.instance.GetZDO(kv.Key))
                        .Where(z => z != null && Utils.DistanceXZ(z.GetPosition(), at) <= radius)
                        .Select(z => new
                        {
                            zdo = z.m_uid.ToString(),
                            ward = Access.IsWard(z),
                            owner = TerritoryServer.OwnerOf(z),
                            hasAccount = TerritoryServer.AccountOfStructure(z) != null,
                            recorded = WardOwners.Of(z.m_uid) != null,
                            mark = WardOwners.MarkOf(z.m_uid),
                            token = z.GetString("mmo_owner_tok", ""),
                            x = z.GetPosition().x,
                            z = z.GetPosition().z
                        })
                        .ToArray();
                    return true;
                }
                case "ward_owner_test":
                {
                    // The op selects the sub-test. An unknown or missing op throws with the list
                    // of valid ones.
                    string op = (string)args["op"];
                    switch (op)
                    {
                        case "hold":
                        case "release":
                        {
                            ZDO zdo = ZDOMan.instance.GetZDO(ParseZdo((string)args["zdo"])) ?? throw new ArgumentException("no such object");
                            if (op == "hold")
                            {
                                // hold adds the id to TestHoldMarks, takes ownership for this
                                // session and blanks the stored mark. release only removes the id
                                // from the set and does not restore the mark.
                                TerritoryServer.TestHoldMarks.Add(zdo.m_uid);
                                zdo.SetOwner(ZDOMan.GetSessionID());
                                zdo.Set("mmo_owner_mark", "");
                            }
                            else
                            {
                                TerritoryServer.TestHoldMarks.Remove(zdo.m_uid);
                            }
                            // Both the mark stored on the object and the one WardOwners reports
                            // are returned so the two can be compared.
                            result = new { op, zdoMark = zdo.GetString("mmo_owner_mark", ""), mark = WardOwners.MarkOf(zdo.m_uid) };
                            return true;
                        }
                        case "stale":
                        {
                            var rec = CharacterServer.ByName((string)args["as"]);
                            // A stale record needs a real character's account, so an unknown "as"
                            // name throws.
                            string account = (rec != null ? rec.Account : null) ?? throw new ArgumentException("no such character");
                            result = new
                            {
                                op,
                                zdo = WardOwners.TestAddStale(Access.WardPrefabs[0], new Vector3((float)args["x"], 30f, (float)args["z"]), account),
                                count = WardOwners.Count
                            };
                            return true;
                        }
                        case "old":
                        {
                            var rec = CharacterServer.ByName((string)args["as"]);
                            string key = (string)args["key"];
                            // Without a known character, the account comes from "account" and the
                            // name from the raw "as" value. creator falls back to the character's
                            // player id, or to 0 when there is none.
                            string account = (rec != null ? rec.Account : null) ?? (string)args["account"];
                            string name = (rec != null ? rec.Name : null) ?? (string)args["as"];
                            long? creator = (long?)args["creator"];
                            WardOwners.TestAddOld(key, account, name, creator ?? (rec != null ? rec.PlayerId : 0L));
                            result = new { op, added = true };
                            return true;
                        }
                        case "forget":
                        {
                            ZDO zdo = ZDOMan.instance.GetZDO(ParseZdo((string)args["zdo"])) ?? throw new ArgumentException("no such object");
                            // The reply reports whether a record is still found for this object
                            // after Forget.
                            WardOwners.Forget(zdo.m_uid);
                            result = new { op, recorded = WardOwners.Of(zdo.m_uid) != null };
                            return true;
                        }
                        case "save":
                            // Records are flushed first, then counted.
                            WardOwners.Flush();
                            result = new { op, count = WardOwners.Count };
                            return true;
                        default:
                            throw new ArgumentException("op: hold, release, stale, old, forget, save");
                    }
                }
                case "ward_owner_place":
                {
                    // The structure is placed at the given x and z with height 0, and its owner
                    // token is returned for later checks.
                    ZDO zdo = TerritoryServer.TestPlace((string)args["name"], new Vector3((float)args["x"], 0f, (float)args["z"]));
                    result = new { zdo = zdo.m_uid.ToString(), token = zdo.GetString("mmo_owner_tok", "") };
                    return true;
                }
                case "ward_owner_client":
                {
                    ZDO zdo = ZDOMan.instance.GetZDO(ParseZdo((string)args["zdo"])) ?? throw new ArgumentException("no such object here");
                    string reason;
                    // Build permission is checked at the object's position. reason is filled in by
                    // AllowedHere and returned as is.
                    bool allowed = TerritoryClient.AllowedHere(zdo.GetPosition(), WardPerm.Build, out reason);
                    result = new
                    {
                        ownedByMyAccount = TerritoryClient.OwnedByMyAccount(zdo),
                        mine = TerritoryClient.IsMine(zdo),
                        hasToken = zdo.GetString("mmo_owner_tok", "").Length > 0,
                        allowed,
                        reason
                    };
                    return true;
                }
                case "ward_owner_forge":
                {
                    ZDO zdo = ZDOMan.instance.GetZDO(ParseZdo((string)args["zdo"])) ?? throw new ArgumentException("no such object here");
                    // Only the fields present in the arguments are overwritten, and the others
                    // keep their value. Both are read back so the caller sees the final state.
                    if (args["owner"] != null)
                    {
                        zdo.Set("mmo_owner", (string)args["owner"]);
                    }
                    if (args["token"] != null)
                    {
                        zdo.Set("mmo_owner_tok", (string)args["token"]);
                    }
                    result = new { owner = zdo.GetString("mmo_owner", ""), token = zdo.GetString("mmo_owner_tok", "") };
                    return true;
                }
                default:
                    return false;
            }
        }

        /// <summary>Legendary set effects, exercised directly rather than waiting on a drop nobody controls: show the catalogue and what this character has dropped so far, make one drop somewhere chosen (a sized kill, exactly the data a monster would send), say whether that could happen, test a withdrawal, or clear the log.</summary>
        private static bool TryHandleLegendary(string cmd, JObject args, out object result)
        {
            // Stays null for commands not handled here, and the method then returns false.
            result = null;
            switch (cmd)
            {
                case "legendary_list":
                    // inGame maps each tier to whether that tier's prefab exists. It is false for
                    // every tier while no ObjectDB instance is present.
                    result = new
                    {
                        tiers = Legendaries.Tiers,
                        itemLevelBonus = Legendaries.ItemLevelBonus,
                        powerOverBest = Legendaries.PowerOverBest,
                        legendaries = Legendaries.All.Select(d => new
                        {
                            id = d.Id,
                            classId = d.ClassId,
                            name = d.Name,
                            baseItem = d.Base,
                            kind = d.Kind,
                            role = d.Role.ToString(),
                            effect = d.Effect?.Id,
                            effectName = d.Effect?.Name,
                            effectText = d.Effect?.Text,
                            onUse = d.OnUse?.Id,
                            onUseText = d.OnUse?.Text,
                            inGame = Legendaries.Tiers.ToDictionary(
                                t => t.ToString(),
                                t => ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(Legendaries.PrefabName(d, t)) != null)
                        }).ToArray()
                    };
                    return true;
                case "legendary_give":
                {
                    var def = Legendaries.Get((string)args["id"]) ?? throw new ArgumentException("no such legendary");
                    // Without a "tier" argument, the tier is derived from Me's progression level
                    // through Zones.TierForLevel.
                    int tier = ((int?)args["tier"]) ?? Zones.TierForLevel(ProgressionData.Get(Me).Level);
                    // Each test item gets an id of "test-" followed by the first 10 hex digits of
                    // a new GUID. A null result from Create throws.
                    ItemDrop.ItemData item = Legendaries.Create(def, tier, "test-" + Guid.NewGuid().ToString("N").Substring(0, 10), (string)args["finder"], (string)args["source"])
                        ?? throw new InvalidOperationException("could not create it (prefab missing?)");
                    bool added;
                    // With loot=true the item goes into the loot window one unit above Me and
                    // always counts as added. Otherwise added is whatever AddItem returns.
                    if (((bool?)args["loot"]).GetValueOrDefault())
                    {
                        LootWindow.Add(item, Me.transform.position + Vector3.up);
                        added = true;
                    }
                    else
                    {
                        added = Me.GetInventory().AddItem(item);
                    }
                    result = new { added, item = Describe(item) };
                    return true;
                }
                case "legendary_kill":
                {
                    // The defaults are GoblinBrute at level 50, rank 1 and not a boss, with fixed
                    // health and XP multiplier, placed three units in front of Me.
                    var kill = new KillInfo
                    {
                        Prefab = (string)args["prefab"] ?? "GoblinBrute",
                        Name = (string)args["name"] ?? "",
                        Level = ((int?)args["level"]).GetValueOrDefault(50),
                        Rank = ((int?)args["rank"]).GetValueOrDefault(1),
                        Boss = ((bool?)args["boss"]).GetValueOrDefault(),
                        MaxHealth = 1000f,
                        XpMultiplier = 1f,
                        Position = Me.transform.position + Me.transform.forward * 3f
                    };
                    // Eligibility is computed locally and reported, but the kill is sent whether
                    // or not it is eligible. force is sent as 1 or 0, and a missing id or tier
                    // goes out as an empty string or 0.
                    bool eligible = LegendaryDrops.Eligible(kill);
                    int force = ((bool?)args["force"]).GetValueOrDefault() ? 1 : 0;
                    LegendaryDrops.SendKill(Me, kill, force, (string)args["id"] ?? "", ((int?)args["tier"]).GetValueOrDefault());
                    // The chance shown is only the base chance from boss status and rank. It has
                    // no luck applied.
                    result = new { sent = true, eligible, chance = LegendaryDrops.BaseChance(kill.Boss, kill.MobRank) };
                    return true;
                }
                case "legendary_luck":
                    // A missing value sets luck to 0. The reply reads it back through LuckOf.
                    LegendaryDrops.SetLuck((string)args["name"], ((float?)args["value"]).GetValueOrDefault());
                    result = new { name = (string)args["name"], luck = LegendaryDrops.LuckOf((string)args["name"]) };
                    return true;
                case "legendary_inspect":
                {
                    string id = (string)args["id"];
                    // A null id matches every legendary in the bags, and otherwise only items
                    // whose definition has that id.
                    result = Me.GetInventory().GetAllItems()
                        .Where(i => Legendaries.IsLegendary(i) && (id == null || Legendaries.DefOf(i)?.Id == id))
                        .Select<ItemDrop.ItemData, object>(Describe)
                        .ToArray();
                    return true;
                }
                case "legendary_trinket":
                {
                    // The message count is taken first so MessagesSince returns only what this use
                    // produced.
                    int before = MessagesTotal;
                    // With no "slot" the kind is "Trinket1". item is null when no matching trinket
                    // is carried, and it is passed on as is.
                    string kind = "Trinket" + ((int?)args["slot"]).GetValueOrDefault(1).ToString();
                    ItemDrop.ItemData item = Me.GetInventory().GetAllItems().FirstOrDefault(i => Legendaries.DefOf(i)?.Kind == kind);
                    bool used = ActionBar.PutAndUse(Me, item, 9);
                    result = new { used, messages = MessagesSince(before) };
                    return true;
                }
                case "legendary_equip":
                {
                    ItemDrop.ItemData item = Me.GetInventory().GetAllItems().FirstOrDefault(i => Legendaries.DefOf(i)?.Id == (string)args["id"])
                        ?? throw new ArgumentException("not in the bags");
                    int before = MessagesTotal;
                    // Items with no jewelry kind go through the normal EquipItem. Jewelry goes
                    // through CharacterMenu into a slot, and any kind other than Ring or Neck maps
                    // to Trinket.
                    JewelryKind kind = Jewelry.KindOf(item);
                    if (kind == JewelryKind.None)
                    {
                        Me.EquipItem(item, true);
                    }
                    else
                    {
                        GearSlot slot;
                        switch (kind)
                        {
                            case JewelryKind.Ring:
                                slot = GearSlot.Ring;
                                break;
                            case JewelryKind.Neck:
                                slot = GearSlot.Neck;
                                break;
                            default:
                                slot = GearSlot.Trinket;
                                break;
                        }
                        CharacterMenu.Equip(Me, slot, item);
                    }
                    // Stats are invalidated after the equip so later reads are recalculated.
                    StatCalculator.Invalidate();
                    result = new
                    {
                        equipped = item.m_equipped || LootRoller.IsJewelryEquipped(item),
                        messages = MessagesSince(before),
                        item = Describe(item)
                    };
                    return true;
                }
                case "legendary_state":
                    // With a local player this reports the client logs and effects. Without one it
                    // reports the server-side drop bookkeeping.
                    if (Player.m_localPlayer != null)
                    {
                        result = new
                        {
                            drops = LegendaryDrops.Log.ToArray(),
                            effects = LegendaryEffects.Log.ToArray(),
                            feasts = LegendaryEffects.Feasts,
                            absorbLeft = Math.Round((double)Combat.AbsorbLeft, 1),
                            uniques = Specials.ExtraUniques.Where(u => Specials.HasUnique(Me, u.Id)).Select(u => u.Id).ToArray()
                        };
                    }
                    else
                    {
                        result = new
                        {
                            drops = LegendaryDrops.Drops.ToArray(),
                            announced = LegendaryDrops.Announced.ToArray(),
                            luck = CharacterServer.All.ToDictionary(r => r.Name, r => LegendaryDrops.LuckOf(r.Name)),
                            requests = LegendaryDrops.Requests,
                            rejected = LegendaryDrops.Rejected,
                            simulation = ServerSimulation.Enabled,
                            hybrid = ServerSimulation.HybridNow
                        };
                    }
                    return true;
                case "legendary_remove":
                {
                    // The matches are copied to a list first so that removing items does not
                    // change the collection being enumerated. Equipped items are unequipped before
                    // they are removed.
                    List<ItemDrop.ItemData> items = Me.GetInventory().GetAllItems().Where(i => Legendaries.IsLegendary(i)).ToList();
                    foreach (ItemDrop.ItemData item in items)
                    {
                        if (item.m_equipped)
                        {
                            Me.UnequipItem(item, false);
                        }
                        Me.GetInventory().RemoveItem(item);
                    }
                    // Legendaries waiting in the loot window are stripped too. Version is bumped
                    // after changing Entries.
                    LootWindow.Entries.RemoveAll(e => Legendaries.IsLegendary(e.Item));
                    LootWindow.Version++;
                    StatCalculator.Invalidate();
                    result = new { removed = items.Count };
                    return true;
                }
                case "legendary_chance":
                {
                    // This kill only feeds the chance and eligibility checks. Rank defaults to 0
                    // here, unlike the default of 1 in legendary_kill.
                    var kill = new KillInfo
                    {
                        Prefab = "x",
                        Level = ((int?)args["level"]).GetValueOrDefault(50),
                        Rank = ((int?)args["rank"]).GetValueOrDefault(),
                        Boss = ((bool?)args["boss"]).GetValueOrDefault()
                    };
                    // With raid=true and at least one raid defined, the kill is positioned at the
                    // first raid's entry point. Otherwise Position keeps its default.
                    if (((bool?)args["raid"]).GetValueOrDefault() && RaidDefs.All.Count > 0)
                    {
                        RaidDef raid = RaidDefs.All[0];
                        kill.Position = RaidDefs.ToWorld(raid, 0, raid.entry.x, raid.entry.z, 1.5f);
                    }
                    float chance = LegendaryDrops.BaseChance(kill.Boss, kill.MobRank);
                    // luck is the multiplier derived from the given luck value, which defaults to
                    // 0. total multiplies it with the base chance, so for example a chance of 0.01
                    // with a multiplier of 2 gives 0.02.
                    float luck = LegendaryDrops.LuckMultiplier(((float?)args["luck"]).GetValueOrDefault());
                    result = new { eligible = LegendaryDrops.Eligible(kill), chance, luck, total = chance * luck };
                    return true;
                }
                case "legendary_effects_clear":
                    // Only the two logs are cleared. The server-side drop and announcement lists
                    // are left as they are.
                    LegendaryEffects.Log.Clear();
                    LegendaryDrops.Log.Clear();
                    result = new { cleared = true };
                    return true;
                default:
                    return false;
            }
        }
    }
}
