/*
 * Serves automation commands for the Adventure Guide and the guild bank. A dispatcher passes each
 * command name and optional JSON arguments to TryHandleGuide or TryHandleGuildBank. Each returns
 * true with an anonymous result object when it knows the name, and false with a null result when
 * it does not. Guide commands read from, or drive, the guide data and its panel. Bank commands
 * call the guild bank client and server hooks, and VaultMove shifts one item stack between the
 * player's inventory and the open vault.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Core;
using ValheimMMO.Currency;
using ValheimMMO.Progression;
using ValheimMMO.UI;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        /// <summary>
        /// Another player by name, among those Player.GetAllPlayers lists.
        /// </summary>
        static Player OnlinePlayer(string name)
        {
            // A null or empty name is rejected before the player list is searched.
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("name");
            // Null entries are skipped and names match case-insensitively. The first match wins,
            // and an ArgumentException is thrown when nobody matches.
            return Player.GetAllPlayers()
                .FirstOrDefault(p => p != null && string.Equals(p.GetPlayerName(), name, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException(name + " has no character here");
        }

        /// <summary>A hit from a player: slash damage, the attacker, the victim's centre
        /// as the point and the direction from attacker to victim.</summary>
        static HitData PlayerHit(Player p, Character victim, float damage) => new HitData
        {
            m_damage = new HitData.DamageTypes { m_slash = damage },
            m_attacker = p.GetZDOID(),
            m_point = victim.GetCenterPoint(),
            m_dir = (victim.transform.position - p.transform.position).normalized,
            m_hitType = HitData.HitType.PlayerHit,
        };

        /// <summary>
        /// Returns true only for "guide_data" and "guide_panel". Any other name falls through to
        /// false, so the caller can try another handler.
        /// </summary>
        static bool TryHandleGuide(string cmd, JObject? args, out object? result)
        {
            // Set before the switch so the out value is null when the name is not recognised.
            result = null;
            switch (cmd)
            {
                case "guide_data":
                {
                    var me = Me;
                    var entries = AdventureGuide.Build(me);
                    // An explicit "level" argument overrides the player's progression level. For
                    // example, {"level":20} builds the suggestions and zone for level 20 whatever
                    // the character's level is.
                    int level = (int?)args?["level"] ?? ProgressionData.Get(me).Level;
                    // Suggestions come from the same entry list that is counted and listed below,
                    // so the three views agree.
                    var suggested = AdventureGuide.Suggested(entries, level);
                    // "counts" groups entries by their kind name. For example, three entries of
                    // one kind appear as that name mapped to 3.
                    result = new
                    {
                        level,
                        zone = World.Zones.ForLevel(level).Name,
                        openCount = OpenZones.Count,
                        levelCap = OpenZones.LevelCap,
                        counts = entries.GroupBy(e => AdventureGuide.KindName(e.Kind)).ToDictionary(g => g.Key, g => g.Count()),
                        suggested = suggested.Select(e => new
                        {
                            e.KeyId, kind = AdventureGuide.KindName(e.Kind), e.Name,
                            e.Min, e.Max, e.Open, e.Why,
                        }).ToArray(),
                        // Every entry with its facts and sources. `brief` skips it,
                        // for a quick read of the roster.
                        entries = (bool?)args?["brief"] == true ? null : entries.Select(GuideJson).ToArray(),
                    };
                    return true;
                }
                case "guide_panel":
                {
                    // The Adventure Guide as the player sees it: the tab/entry/map
                    // state, which rows are in view, and where its map pin ended up.
                    // Actions first so their own effects are what gets reported.
                    if ((bool?)args?["close"] == true) AdventureGuidePanel.Close();
                    // The actions run in a fixed order: close, open, tab, select, quest category,
                    // then map. If one call carries both "close" and "open", the panel ends up
                    // open.
                    if (args?["open"] != null) AdventureGuidePanel.Open((int)args["open"]!);
                    if (args?["tab"] != null) AdventureGuidePanel.SelectTab((int)args["tab"]!);
                    if (args?["select"] != null) AdventureGuidePanel.Select((string)args["select"]!);
                    if (args?["questCat"] != null) AdventureGuidePanel.SetQuestCategory((string)args["questCat"]!);
                    bool? onMap = null;
                    if (args?["map"] != null)
                    {
                        // The lookup uses the panel's own Entries, not a fresh
                        // AdventureGuide.Build, so the key must be one the open panel has loaded.
                        // A miss throws with that hint.
                        var e = AdventureGuidePanel.Entries.FirstOrDefault(x => x.KeyId == (string)args["map"]!)
                            ?? throw new ArgumentException($"no guide entry '{args["map"]}' (open the guide first)");
                        onMap = AdventureGuidePanel.ShowOnMap(e);
                    }
                    // Let the panel update before reading it back.
                    if (AdventureGuidePanel.IsOpen) AdventureGuidePanel.Tick();
                    // The pin is read after Tick, so a pin set by "map" in this same call is
                    // reported.
                    Minimap.PinData? pin = AdventureGuidePanel.MapPin;
                    // tabName indexes Tabs with the current Tab, so the two always describe the
                    // same tab.
                    result = new
                    {
                        open = AdventureGuidePanel.IsOpen,
                        tab = AdventureGuidePanel.Tab,
                        tabName = AdventureGuidePanel.Tabs[AdventureGuidePanel.Tab],
                        tabs = AdventureGuidePanel.Tabs,
                        shownRows = AdventureGuidePanel.ShownRows,
                        entriesInTab = AdventureGuidePanel.EntriesOf(AdventureGuidePanel.Tab).Count,
                        selected = AdventureGuidePanel.ShownSelected,
                        mapButton = AdventureGuidePanel.ShownMapButton,
                        questCat = AdventureGuidePanel.QuestCategory,
                        questCats = AdventureGuidePanel.Tab == 6 ? AdventureGuidePanel.ShownQuestIds.ToArray() : null,
                        onMap,
                        mapMode = Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large,
                        boss = pin == null ? null : new
                        {
                            name = pin.m_name,
                            type = pin.m_type.ToString(),
                            x = Mathf.Round(pin.m_pos.x), z = Mathf.Round(pin.m_pos.z),
                            pin.m_animate,
                        },
                        // Only when asked for - it walks the whole window's hierarchy.
                        texts = AdventureGuidePanel.IsOpen && (bool?)args?["texts"] == true
                            ? GameObject.Find("ValheimMMO_AdventureGuideWindow")?.GetComponentsInChildren<Text>(false)
                                .Select(t => Strip(t.text)).Where(t => t.Length > 0).ToArray()
                            : null,
                    };
                    // Reports the panel state even when no action argument was given, so a call
                    // with no arguments is a plain read.
                    return true;
                }
            }
            // Leaves result null for the dispatcher to try the next handler.
            return false;
        }

        /// <summary>
        /// Flattens one guide entry for JSON. Position is null unless the entry is Known, and
        /// facts, bosses, loot and related become plain arrays.
        /// </summary>
        static object GuideJson(AdventureGuide.Entry e) => new
        {
            e.KeyId, kind = AdventureGuide.KindName(e.Kind),
            e.Id, e.Name, e.Zone, e.Min, e.Max, e.Levels, e.Where, e.Intro, e.Open, e.Closed, e.Key, e.HasKey,
            e.Defeated, e.Known,
            // Rounded - a player reads "x -93 z 804", not a float's 6 digits.
            pos = e.Known ? new { x = Mathf.Round(e.Position.x), z = Mathf.Round(e.Position.z) } : null,
            facts = e.Facts.Select(f => new { f.Label, f.Value }).ToArray(),
            bosses = e.Bosses.Select(b => new { b.Name, b.Level, b.Note }).ToArray(),
            loot = e.Loot.Select(l => l.Text).ToArray(),
            related = e.Related.ToArray(),
        };

        /// <summary>
        /// The guild bank: the client's window and requests, and the server's
        /// views and test hooks.
        /// </summary>
        static bool TryHandleGuildBank(string cmd, JObject? args, out object? result)
        {
            // Reset first so an unknown command returns false with a null result.
            result = null;
            switch (cmd)
            {
                case "gvault_repair":
                    result = ValheimMMO.Guilds.GuildBankClient.TestRepair();
                    return true;
                case "gvault_repair_info":
                    // Calls RepairInfoNow(true) before reading RepairInfo so the reply carries the
                    // value that call produces.
                    ValheimMMO.Guilds.GuildBankClient.RepairInfoNow(true);
                    result = new { ok = true, info = ValheimMMO.Guilds.GuildBankClient.RepairInfo };
                    return true;
                case "gvault_wear":
                {
                    // Wears every repairable item down by a share of its durability.
                    float share = (float?)args?["share"] ?? 0.5f;
                    // Counts the items that were worn down, for the reply.
                    int n = 0;
                    // Only items that use durability and can be repaired are touched.
                    foreach (var it in Me.GetInventory().GetAllItems().Where(i => i.m_shared.m_useDurability && i.m_shared.m_canBeReparied))
                    { it.m_durability = Mathf.Max(1, it.GetMaxDurability() * (1 - share)); n++; }
                    // The price is what GuildPrice charges for the set DeathSystem.Damaged returns
                    // for the player after the wear above.
                    result = new { damaged = n, price = ValheimMMO.Guilds.GuildBankClient.GuildPrice(World.DeathSystem.Damaged(Me)) };
                    return true;
                }
                case "gvault_need_steward":
                    // With no "on" argument the flag is switched on. The reply reads NeedSteward
                    // back after the call.
                    ValheimMMO.Guilds.GuildBankServer.TestNeedSteward(((bool?)args?["on"]) ?? true);
                    result = new { needsSteward = Guilds.GuildBankServer.NeedSteward };
                    return true;
                case "gvault_guild_points":
                    // "guild" is required, and "points" defaults to 0.
                    result = new { skipped = Guilds.GuildBankServer.TestGuildPoints((string)args!["guild"]!, ((long?)args["points"]) ?? 0L) };
                    return true;
                case "gvault_open":
                    // The tab defaults to 0 when none is given.
                    ValheimMMO.Guilds.GuildBankClient.Open(((int?)args?["tab"]) ?? 0);
                    result = new { open = true };
                    return true;
                case "gvault_tab":
                    ValheimMMO.Guilds.GuildBankClient.ShowTab(((int?)args?["tab"]) ?? 0);
                    result = new { open = true };
                    return true;
                case "gvault_close":
                    ValheimMMO.Guilds.GuildBankClient.Close();
                    result = new { isOpen = ValheimMMO.Guilds.GuildBankClient.IsOpen };
                    return true;
                case "gvault_state":
                    // Passes 15 as the count unless "count" is given.
                    result = ValheimMMO.Guilds.GuildBankClient.TestState(((int?)args?["count"]) ?? 15);
                    return true;
                // ONE item stack between the bags and the vault: inventory -> vault stores it,
                // vault -> inventory withdraws it (count set = just that many, into an empty slot).
                case "gvault_store":
                case "gvault_withdraw":
                    // The command name picks the direction. A missing "count" moves the whole
                    // stack.
                    result = VaultMove((string)args!["prefab"]!, (int?)args["count"], cmd == "gvault_store");
                    return true;
                case "gvault_copper_in":
                {
                    // The gold is read before and after GiveCopper, so the reply shows any change
                    // together with the confirmation flag.
                    long before = Gold.Get(Me);
                    bool confirmed = ValheimMMO.Guilds.GuildBankClient.GiveCopper((long?)args?["amount"] ?? 0L);
                    result = new { confirmed, before, after = Gold.Get(Me) };
                    return true;
                }
                case "gvault_copper_out":
                    // Only the request is sent. The reply does not wait for or report the new
                    // balance.
                    ValheimMMO.Guilds.GuildBankClient.TakeCopper((long?)args?["amount"] ?? 0L);
                    result = new { requested = true };
                    return true;
                case "gvault_log":
                    // The guild log as a request, so a test reads the paged
                    // result instead of scraping the window.
                    ValheimMMO.Guilds.GuildBankClient.Request("log", new JObject
                    {
                        ["Money"] = (bool?)args?["money"] ?? false,
                        ["Member"] = (string?)args?["member"],
                        ["Tab"] = (int?)args?["tab"] ?? -1,
                        ["Page"] = (int?)args?["page"] ?? 0,
                    }.ToString());
                    // Unset filters default to money false, no member, tab -1 and page 0. The
                    // reply only says the request went out.
                    result = new { requested = true };
                    return true;
                case "gvault_raw":
                    // An op the typed helpers don't have, sent as a plain request.
                    ValheimMMO.Guilds.GuildBankClient.Request((string)args!["op"]!, (string?)args["arg"] ?? "");
                    // Echoes the op name back. "arg" defaults to an empty string.
                    result = new { requested = (string)args["op"]! };
                    return true;
                case "gvault_server":
                    // What the server holds for a guild.
                    result = ValheimMMO.Guilds.GuildBankServer.AdminView((string)args!["guild"]!);
                    return true;
                case "gvault_server_log":
                    // At most 50 log rows unless "limit" says otherwise.
                    result = ValheimMMO.Guilds.GuildBankServer.AdminLog((string)args!["guild"]!,
                                                                          ((int?)args["limit"]) ?? 50);
                    return true;
                case "gvault_reset":
                    result = new { removed = Guilds.GuildBankServer.TestReset((string)args!["guild"]!) };
                    return true;
                case "gvault_age":
                    // The member is aged by 100 hours unless "hours" is given.
                    result = new { aged = Guilds.GuildBankServer.TestAgeMember((string)args!["name"]!,
                                            ((double?)args["hours"]) ?? 100.0) };
                    return true;
                case "gvault_clear_use":
                    result = new { hadUse = Guilds.GuildBankServer.TestClearUse((string)args!["guild"]!) };
                    return true;
                case "guild_view":
                    result = new { view = ValheimMMO.Guilds.GuildServer.TestView((string)args!["name"]!) };
                    return true;
                case "guild_reload":
                {
                    // Reloads the guilds and reports how many there are.
                    result = new { guilds = ValheimMMO.Guilds.GuildServer.TestReload() };
                    return true;
                }
                case "gvault_reload":
                {
                    // Reloads the vaults and reports how many there are.
                    var ok = ValheimMMO.Guilds.GuildBankServer.Reload();
                    // The vault count is taken after Reload, so it reflects whatever was loaded,
                    // alongside Reload's own result.
                    result = new { ok, vaults = Guilds.GuildBankServer.All.Count() };
                    return true;
                }
                case "gvault_break_file":
                    result = ValheimMMO.Guilds.GuildBankServer.TestBreakFile();
                    return true;
            }
            return false;
        }

        /// <summary>Moves one stack INV->VAULT (store) or VAULT->INV (withdraw) with
        /// Inventory.MoveItemToThis, and reports what moved and which messages came in.</summary>
        static object VaultMove(string prefab, int? count, bool store)
        {
            // A move needs the vault's inventory from the client. If it is null, this throws
            // before anything is touched.
            var vault = Guilds.GuildBankClient.TestInventory
                ?? throw new InvalidOperationException("the guild vault is not open");
            var mine = Me.GetInventory();
            // store sends the item from the bags to the vault. Otherwise it goes from the vault to
            // the bags.
            var from = store ? mine : vault;
            var to = store ? vault : mine;
            // Finds the first item whose drop prefab name matches case-insensitively. Items
            // without a drop prefab are skipped, and a miss throws, naming the source.
            var item = from.GetAllItems().FirstOrDefault(i =>
                        i.m_dropPrefab != null && i.m_dropPrefab.name.Equals(prefab,
                        StringComparison.OrdinalIgnoreCase))
                    ?? throw new ArgumentException($"'{prefab}' is not in the "
                                                   + (store ? "inventory" : "vault"));
            // The message total and stack size are captured before any change, so the reply can
            // report only this move's effect.
            int msgBefore = MessagesTotal, before = item.m_stack;

            // An equipped item is taken off before it is stored.
            if (count.HasValue && count.Value < item.m_stack && EmptySlot(to).x < 0)
                throw new InvalidOperationException("no empty slot");
            // Unequipping happens only on store. A withdrawn item is never equipped in the vault.
            if (store && item.m_equipped) Me.UnequipItem(item, false);

            // A split happens only when count is below the stack. A count equal to or above it,
            // such as 60 of a 50 stack, moves the whole stack.
            if (count.HasValue && count.Value < item.m_stack)
            {
                // A partial move splits that many off into an empty slot.
                var empty = EmptySlot(to);
                // Checked again right before the split.
                if (empty.x < 0) throw new InvalidOperationException("no empty slot");
                to.MoveItemToThis(from, item, count.Value, empty.x, empty.y);
            }
            else
            {
                // A whole-stack move passes no target slot and leaves placement to MoveItemToThis.
                to.MoveItemToThis(from, item);
            }
            // Checks whether the item is still in the source inventory, which is what the stored
            // flag holds despite its name.
            bool stored = from.ContainsItem(item);
            // If the item stayed in the source, moved is the old stack minus what remains. A 50
            // stack left at 30 reports moved 20 and remaining 30. If the item left the source,
            // moved is 50 and remaining is 0.
            return new { moved = before - (stored ? item.m_stack : 0),
                         remaining = stored ? item.m_stack : 0,
                         messages = MessagesSince(msgBefore) };
        }
    }
}
