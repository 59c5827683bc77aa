using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Loot;
using ValheimMMO.Progression;
using ValheimMMO.UI;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        static bool TryHandleDiscovery(string cmd, JObject args, out object result)
        {
            // Set up front so the default branch leaves a defined out value.
            result = null;
            switch (cmd)
            {
                // `list` missing or null means false.
                case "discovery_state": result = DiscoveryState((bool?)args["list"] ?? false); return true;
                case "discovery_request": Discovery.RequestSet(); result = new { requested = true }; return true;
                case "discovery_lootwindow":
                    // Lists the loot window's entries; `clear` empties the window afterwards.
                    {
                        // ToArray builds the entries now, before the clear below; a lazy Select
                        // would report nothing once the list is emptied.
                        var es = LootWindow.Entries.Select(e => Entry(e.Item)).ToArray();
                        if ((bool?)args["clear"] == true)
                        {
                            LootWindow.Entries.Clear();
                            LootWindow.Version++;
                        }
                        result = new { count = es.Length, entries = es };
                        return true;
                    }
                case "discovery_roll": result = DiscoveryRoll(args); return true;
                case "discovery_kill": result = DiscoveryKill(args); return true;
                case "discovery_receive":
                    // Adds a rolled item to the loot window (tagged as a world drop
                    // unless `world:false`) and reports what came in and the gold
                    // change; the new entries are taken back out unless `keep`.
                    {
                        var it = RolledFor(args);
                        // The world tag defaults to on; its value here is the literal "?" rather
                        // than a player name.
                        if ((bool?)args["world"] ?? true) it.m_customData["ValheimMMO.WorldDrop"] = "?";
                        var before = LootWindow.Entries.Count;
                        // Gold is read before the add, so the result holds only the change it
                        // caused.
                        var gold = Currency.Gold.Get(Me);
                        LootWindow.Add(it, Me.transform.position + Vector3.up);
                        // New entries are taken as everything past the earlier count, so this
                        // relies on Add only appending to the end of the list.
                        var added = LootWindow.Entries.Skip(before).ToList();
                        // Built before the removal below, so the report still holds the entries
                        // that are then taken out.
                        var es = added.Select(e => Entry(e.Item)).ToArray();
                        if ((bool?)args["keep"] != true)
                            foreach (var e in added)
                                LootWindow.Entries.Remove(e);
                        // Bumped whether or not the new entries were taken back out, since Add may
                        // have changed the window either way.
                        LootWindow.Version++;
                        result = new
                        {
                            entries = es,
                            gold = Currency.Gold.Get(Me) - gold,
                            hastily = Discovery.LastReplacement
                        };
                        return true;
                    }
                case "discovery_inject":
                    // Puts a rolled item straight into the player's inventory,
                    // stamped with who found it.
                    {
                        var it = RolledFor(args);
                        // An absent `foundBy` stamps the local player's name.
                        it.m_customData["ValheimMMO.WorldDrop"] = (string)args["foundBy"] ?? Me.GetPlayerName();
                        bool added = Me.GetInventory().AddItem(it);
                        result = new
                        {
                            added,
                            prefab = it.m_dropPrefab.name,
                            foundBy = it.m_customData["ValheimMMO.WorldDrop"]
                        };
                        return true;
                    }
                case "discovery_craft":
                    // An item of `prefab` with the player as its crafter, added
                    // to the player's own inventory.
                    {
                        var name = (string)args["prefab"];
                        var item = ItemCodec.NewItem(name) ?? throw new ArgumentException($"no item '{name}'");
                        item.m_crafterID = Me.GetPlayerID();
                        item.m_crafterName = Me.GetPlayerName();
                        bool added = Me.GetInventory().AddItem(item);
                        result = new { added, prefab = name, crafter = item.m_crafterID, by = item.m_crafterName };
                        return true;
                    }
                case "discovery_tooltip":
                    {
                        var name = (string)args["prefab"];
                        var item = ItemCodec.NewItem(name) ?? throw new ArgumentException($"no item '{name}'");
                        var line = Discovery.TooltipLine(item);
                        // The discovery line is checked against the vanilla
                        // tooltip text for the same item.
                        var vanilla = ItemDrop.ItemData.GetTooltip(item, item.m_quality, false, Game.m_worldLevel);
                        // `beneath` is true only for a non-null line found verbatim in the vanilla
                        // tooltip text.
                        result = new
                        {
                            prefab    = name,
                            line,
                            stripped  = Strip(line),
                            beneath   = line != null && vanilla.Contains(line),
                            claimed   = Discovery.IsDiscovered(Me, name)
                        };
                        return true;
                    }
                case "discovery_panel":
                    if ((bool?)args["close"] == true) HeroWindow.Hide();
                    else
                    {
                        DiscoveryPanel.Open();
                        DiscoveryPanel.Tick();
                    }
                    result = new
                    {
                        open         = DiscoveryPanel.IsOpen,
                        discovered   = DiscoveryPanel.ShownDiscovered,
                        total        = DiscoveryPanel.ShownTotal
                    };
                    return true;
                case "discovery_sim":
                    {
                        // `name` is required; without it an ArgumentException is thrown.
                        var who = (string)args["name"] ?? throw new ArgumentException("name");
                        // An absent or JSON-null `prefabs` drops the simulation, and `known` then
                        // reports null; an empty array keeps an empty set, and duplicates
                        // collapse.
                        if (args["prefabs"] == null || args["prefabs"].Type == JTokenType.Null)
                            Discovery.Simulated.Remove(who);
                        else
                            Discovery.Simulated[who] = new HashSet<string>(
                                ((JArray)args["prefabs"]).Select(t => (string)t));
                        result = new
                        {
                            name  = who,
                            known = Discovery.Simulated.TryGetValue(who, out var s) ? s.ToArray() : null
                        };
                        return true;
                    }
                case "discovery_server":
                    {
                        // The discoveries the server keeps per character -
                        // `add`/`remove`/`reset` edit it, `flush` writes it out,
                        // and `check` walks a list of prefabs through TheyKnow.
                        var who = (string)args["name"] ?? throw new ArgumentException("name");
                        // Absent `add` or `remove` reach AdminChange as null, not as empty
                        // sequences.
                        var changed = DiscoveryServer.AdminChange(who,
                            ((JArray)args["add"])?.Select(t => (string)t),
                            ((JArray)args["remove"])?.Select(t => (string)t),
                            (bool?)args["reset"] == true);
                        // Flushing after the edit means the written file already holds this call's
                        // changes.
                        if ((bool?)args["flush"] == true) DiscoveryServer.Flush();
                        var path = System.IO.Path.Combine(
                            System.IO.Path.Combine(Paths.ConfigPath, "ValheimMMO"), "discovery.json");
                        var file = System.IO.File.Exists(path) ? System.IO.File.ReadAllText(path) : "";
                        // Read after the edit and flush, so it shows the result of this call.
                        var set = DiscoveryServer.SetOf(who);
                        result = new
                        {
                            name    = who,
                            changed,
                            seen    = DiscoveryServer.Seen(who),
                            size    = set.Count,
                            known   = set.OrderBy(x => x).ToArray(),
                            check   = ((JArray)args["check"])?.Select(t => (string)t)
                                .Where(set.Contains).ToArray(),
                            log     = DiscoveryServer.Log.Skip(
                                Math.Max(0, DiscoveryServer.Log.Count - 10)).ToArray()
                        };
                        return true;
                    }
                default:
                    return false;
            }
        }

        /// <summary>The text with its rich-text tags removed.</summary>
        static string Strip(string rich)
        {
            // Removes any text between < and >, not only real tags, and passes null through.
            return rich == null ? null : Regex.Replace(rich, "<[^>]+>", "");
        }

        /// <summary>Rolls one piece of gear off a prefab name, a tier and a
        /// rarity (Rare when missing or unknown).</summary>
        static ItemDrop.ItemData RolledFor(JObject args)
        {
            var name = (string)args["prefab"];
            // Parsing ignores case and also takes numeric strings; an absent or unknown word falls
            // back to Rare, and tier defaults to 1.
            var rarity = System.Enum.TryParse<Rarity>((string)args["rarity"] ?? "Rare", true, out var r)
                ? r : Rarity.Rare;
            return LootRoller.MakeGear(name,
                (int?)args["tier"] ?? 1, rarity, ItemRole.Any, false)
                ?? throw new ArgumentException($"no item '{name}'");
        }

        /// <summary>A loot entry as reported: the prefab, its stack, its rarity
        /// word (empty when it carries none), whether it is gear, whether the
        /// player already knows it, who found it as a world drop, and whether
        /// it carries a `ValheimMMO.Dungeon` tag.</summary>
        static object Entry(ItemDrop.ItemData i)
        {
            // An item without a drop prefab reports an empty name.
            var name = i.m_dropPrefab != null ? i.m_dropPrefab.name : "";
            // `t` stays null when the item carries no world tag.
            i.m_customData.TryGetValue("ValheimMMO.WorldDrop", out var t);
            return new
            {
                prefab    = name,
                stack     = i.m_stack,
                rarity    = LootRoller.HasRarity(i) ? LootRoller.GetRarity(i).ToString() : "",
                gear      = Discovery.IsGear(name),
                claimed   = Discovery.IsDiscovered((Me), name),
                world     = t,
                dungeon   = i.m_customData.ContainsKey("ValheimMMO.Dungeon")
            };
        }

        /// <summary>The discovery state for the local player, with the
        /// known prefabs and each tier's gear listed when `list` is set.</summary>
        static object DiscoveryState(bool list)
        {
            var p = Me;
            var all = Discovery.Known(p).OrderBy(x => x).ToList();
            return new
            {
                on         = Discovery.On,
                server     = Discovery.ServerMode,
                ready      = Discovery.Ready,
                known   = all.Count,
                needs    = list ? all.ToArray() : null,
                unconfirmed    = Discovery.Unconfirmed.Keys.ToArray(),
                announcement = Discovery.LastAnnounce,
                hastily    = Discovery.LastReplacement,
                replaced  = Discovery.Replaced,
                open     = DiscoveryPanel.IsOpen,
                swatches   = Enumerable.Range(0, LootRoller.TierCount).Select(t =>
                {
                    var gear = DiscoveryPanel.TierGear(t);
                    return new
                    {
                        tier = t,
                        total  = gear.Count,
                        got = gear.Count(x => Discovery.IsDiscovered(p, x)),
                        gear = list ? gear.ToArray() : null
                    };
                }).ToArray()
            };
        }

        // A kill of Eikthyr (boss) or a Greydwarf at the player's position,
        // with level, rank and dungeon taken from the arguments.
        static KillInfo FakeKill(JObject args, bool boss) => new KillInfo
        {
            Prefab   = boss ? "Eikthyr" : "Greydwarf",
            Name     = boss ? "$enemy_eikthyr" : "$enemy_greydwarf",
            Level    = (int?)args["level"] ?? 15,
            Rank     = (int?)args["rank"] ?? 0,
            Boss     = boss,
            Position = Me.transform.position,
            Dungeon  = (bool?)args["dungeon"] ?? false
        };

        /// <summary>N rolls through the gear picker at one tier, the rarity
        /// cycling with each roll. When the kill yields a filter, the world
        /// picker is used and its refusals are counted. Jewelry is counted
        /// apart; every other prefab is tallied by rarity, and the ones the
        /// player does not know yet are listed.</summary>
        static object DiscoveryRoll(JObject args)
        {
            var p = Me;
            // Count defaults to 200 and is held to 1..5000, so 0 still rolls once.
            int n  = Mathf.Clamp((int?)args["count"] ?? 200, 1, 5000);
            int tier = (int?)args["tier"] ?? 1;
            var role = System.Enum.TryParse<ItemRole>((string)args["role"] ?? "Any", true, out var rl)
                ? rl : ItemRole.Any;
            // A non-boss kill built from the arguments; a null result means the ordinary gear
            // picker is used.
            var quota = Discovery.ForKill(FakeKill(args, boss: false));
            var byPrefab = new Dictionary<string, Dictionary<string, int>>();
            int refused = 0; int jewelry = 0;
            var missing = new HashSet<string>();
            for (int i = 0; i < n; i++)
            {
                // Cycles through the first four Rarity values in turn; with the default 200 rolls
                // each one comes up 50 times.
                var rarity = (Rarity)(i % 4);
                ItemDrop.ItemData it;
                string refusal = null;
                // With role Any, a biased role is drawn again for each roll rather than once per
                // call.
                if (quota == null)
                    it = LootRoller.CreateGear(tier, rarity,
                        role == ItemRole.Any ? LootRoller.BiasedRole() : role);
                else
                    it = LootRoller.CreateWorldGear(tier, rarity,
                        role == ItemRole.Any ? LootRoller.BiasedRole() : role, quota, out refusal);
                if (it == null)
                {
                    // A missing item counts as refused only when the world picker gave a reason;
                    // the plain picker never sets one, so its misses are dropped uncounted.
                    if (refusal != null) refused++;
                    continue;
                }
                var key = it.m_dropPrefab.name;
                // Jewelry is counted before the discovery check, so it never appears in `gear` or
                // `prefabs`.
                if (Jewelry.IsJewelry(it)) { jewelry++; continue; }
                if (!Discovery.IsDiscovered(p, key)) missing.Add(key);
                // Per prefab, a count for each rarity name; the first hit on a rarity stores 1.
                if (!byPrefab.TryGetValue(key, out var by)) byPrefab[key] = by = new Dictionary<string, int>();
                var r = LootRoller.GetRarity(it).ToString();
                by[r] = by.TryGetValue(r, out var c) ? c + 1 : 1;
            }
            return new
            {
                world      = quota != null,
                rolls      = n, tier,
                refused, jewelry,
                gear       = missing.ToArray(),
                prefabs    = byPrefab
            };
        }

        /// <summary>N kills through the real kill path, and what came out in
        /// the loot window; the new entries are taken back out unless `keep`
        /// is set.</summary>
        static object DiscoveryKill(JObject args)
        {
            var p = Me;
            // Count defaults to 20 and is held to 1..500.
            int n = Mathf.Clamp((int?)args["count"] ?? 20, 1, 500);
            bool boss = (bool?)args["boss"] ?? true;
            // Snapshots, so the result reports only what this run added and replaced.
            int before = LootWindow.Entries.Count, replacedBefore = Discovery.Replaced;
            for (int i = 0; i < n; i++)
                LootRoller.OnCreatureKilled(p, FakeKill(args, boss), false);
            // Everything past the earlier count counts as this run's output, so this relies on
            // kills only appending entries to the end of the list.
            var made = LootWindow.Entries.Skip(before).ToList();
            // Built before the removal below, so the report keeps what the kills produced even
            // without `keep`.
            var gear = made.Select(e => Entry(e.Item)).ToArray();
            if ((bool?)args["keep"] != true)
                foreach (var e in made) LootWindow.Entries.Remove(e);
            // Bumped even when `keep` leaves the entries in, since the kills may have appended to
            // the window.
            LootWindow.Version++;
            // `made` is its own list, so these counts still see the entries after they are removed
            // from the window.
            int outside = made.Count(e => e.Item.m_dropPrefab != null
                && Discovery.IsGear(e.Item.m_dropPrefab.name)
                && !Discovery.IsDiscovered(p, e.Item.m_dropPrefab.name));
            return new
            {
                kills = n,
                gear,
                geary = made.Count(e => e.Item.m_dropPrefab != null && Discovery.IsGear(e.Item.m_dropPrefab.name)),
                outside,
                replaced = Discovery.Replaced - replacedBefore
            };
        }


        /// <summary>Command handlers: every static non-public method whose name
        /// starts with `TryHandle` and has the handler signature, in ordinal
        /// name order.</summary>
        static Handler[] Handlers => _handlers ?? (_handlers = typeof(TestCommands)
            .GetMethods(BindingFlags.Static | BindingFlags.NonPublic)
            .Where(m => m.Name.StartsWith("TryHandle", StringComparison.Ordinal)
                        && m.ReturnType == typeof(bool) && Fits(m.GetParameters()))
            .OrderBy(m => m.Name, StringComparer.Ordinal)
            .Select(m => (Handler)Delegate.CreateDelegate(typeof(Handler), m))
            .ToArray());

        /// <summary>
        /// Only the exact shape (string, JObject, out object) passes, so CreateDelegate below never
        /// meets a mismatched method.
        /// </summary>
        static bool Fits(ParameterInfo[] p) => p.Length == 3
            && p[0].ParameterType == typeof(string)
            && p[1].ParameterType == typeof(JObject)
            && p[2].IsOut && p[2].ParameterType == typeof(object).MakeByRefType();

        /// <summary>Runs the handlers in order; the first that claims the
        /// command wins.</summary>
        static bool DispatchToHandlers(string cmd, JObject args, out object result)
        {
            foreach (var handler in Handlers)
            {
                // Handlers return false for commands they do not know, so later ones in ordinal
                // order still get a turn.
                if (handler(cmd, args, out result))
                    return true;
            }
            // The out value must be set when no handler claims the command.
            result = null;
            return false;
        }

        /// <summary>The handlers' names, in the order they are tried.</summary>
        public static IEnumerable<string> HandlerNames => Handlers.Select(h => h.Method.Name);
    }
}
