/*
 * Gives a test-command layer read-only snapshots of wand, caster offhand, caster weapon and
 * item-roll state, and two dispatchers that run chat and chest-gear commands from a command name
 * plus JSON arguments. Each dispatcher returns false for a name it does not handle, leaving result
 * null, so a caller can try another handler. Client-side chat commands drive ChatClient,
 * ChatWindow and ChatLayout, while most server commands first check ChatServer.Active and throw
 * when it is off. The chest-gear commands share ChestGear's static counters and its Force flag,
 * which chestgear_fill raises only while a chest is being instantiated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ValheimMMO.Classes;
using ValheimMMO.InventoryExt;
using ValheimMMO.Loot;
using ValheimMMO.Social;
using ValheimMMO.Stats;
using ValheimMMO.UI;
using ValheimMMO.WowHud;
using ValheimMMO.World;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        // Wand equip and cast-time scaling state.
        private static object WandState()
        {
            var p = Me;
            // wand is null when nothing is worn; every wand-dependent field below then falls back
            // to null, false or 0 instead of throwing.
            var wand = Wands.Worn(p);
            Character target = TargetTracker.Selected;
            // cadencePower divides the shot base by the player's interval, so a base of 10 at an
            // interval of 0.5 reads 20. perHit treats quality below 1 as 1 and divides the total
            // by 1.4. roll goes through SafeRollInfo so a failing roll still leaves the rest of
            // the snapshot.
            return new {
                wand = wand?.m_dropPrefab?.name,
                element = wand != null ? Wands.ElementOf(wand).ToString() : null,
                shooting = Wands.Shooting,
                shots = Wands.Shots,
                lastStop = Wands.LastStop,
                interval = Math.Round((double)Wands.Interval(p), 3),
                baseDamage = wand != null ? Math.Round((double)Wands.ShotBase(wand), 2) : 0,
                cadencePower = wand != null ? Math.Round((double)(Wands.ShotBase(wand) / Wands.Interval(p)), 2) : 0,
                perHit = wand != null
                    ? Math.Round((double)(wand.GetDamage(Math.Max(1, wand.m_quality), Game.m_worldLevel).GetTotalDamage() / 1.4f), 2)
                    : 0,
                target = target != null ? target.m_name : null,
                busy = AbilityRunner.Busy,
                inSet = wand != null && WeaponSets.InSet(wand),
                worn = wand != null && wand.m_equipped,
                roll = wand != null ? SafeRollInfo(wand) : null
            };
        }

        // What a caster offhand looks like: the row, the prefab's shield values, and the recipe
        // exactly as the crafting table will display and pay it.
        private static object OffhandInfo(CasterOffhands.Def d)
        {
            // Each lookup is guarded, so a missing ObjectDB or an unknown prefab gives exists =
            // false and null or 0 fields rather than an exception.
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(d.Prefab) : null;
            ItemDrop.ItemData item = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData : null;
            // The recipe is found from the item data, so station, level and requirements are what
            // ObjectDB resolves for this item rather than values from the Def row.
            Recipe recipe = ObjectDB.instance != null && prefab != null ? ObjectDB.instance.GetRecipe(item) : null;
            // inTable is true only when the prefab name appears in the loot roller's list for the
            // Def's tier.
            return new
            {
                prefab = d.Prefab, name = d.Name, tier = d.Tier, book = d.Book,
                exists = item != null,
                itemType = item != null ? item.m_shared.m_itemType.ToString() : null,
                blockPower = item != null ? (float?)item.m_shared.m_blockPower : null,
                station = recipe?.m_craftingStation != null ? recipe.m_craftingStation.name : null,
                stationLevel = recipe != null ? recipe.m_minStationLevel : 0,
                requirements = recipe != null ? recipe.m_resources.ToDictionary(r => r.m_resItem.name, r => r.m_amount) : null,
                inTable = System.Linq.Enumerable.Contains(LootRoller.TierPrefabs(d.Tier), d.Prefab),
            };
        }

        /// <summary>
        /// Reports a caster weapon Def next to the live prefab values. Quarterstaff rows also read
        /// the tier's atgeir values through TierAtgeir: size holds its primary attack stamina,
        /// stamina its secondary attack stamina, power its block power, and tierSwing its
        /// animation. Refs2H is indexed with the tier clamped to 0..7, so tier 9 reads index 7 and
        /// tier -1 reads index 0. Non-quarterstaff rows get 0 or null there.
        /// </summary>
        private static object CasterInfo(CasterWeapons.Def d)
        {
            // the recipe exactly as the crafting table will display and pay it - not the row read back
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(d.Prefab) : null;
            ItemDrop.ItemData item = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData : null;
            Recipe recipe = ObjectDB.instance != null && prefab != null ? ObjectDB.instance.GetRecipe(item) : null;
            // drain is computed only for casting staffs, from the primary attack's eitr.
            // perProjectile multiplies the level-1, world-level-0 total by the projectile count,
            // at least 1, so 8 damage with 3 projectiles gives 24. beadsOverPole counts enabled
            // renderers, inactive children included, whose parent is not MMO_Pole, skipping
            // particle renderers.
            return new
            {
                prefab = d.Prefab, name = d.Name, tier = d.Tier, twoHanded = d.TwoHanded,
                kind = d.Kind.ToString(),
                exists = item != null,
                drain = item != null && d.Kind == CasterWeapons.WeaponKind.CastingStaff
                    ? CasterWeapons.ManaCost(item, item.m_shared.m_attack != null ? item.m_shared.m_attack.m_attackEitr : 0f)
                    : 0f,
                referenceDamage = d.Kind == CasterWeapons.WeaponKind.Quarterstaff
                    ? CasterWeapons.Refs2H[Mathf.Clamp(d.Tier, 0, 7)] : null,
                size = d.Kind == CasterWeapons.WeaponKind.Quarterstaff ? CasterWeapons.TierAtgeir(d)?.m_attack?.m_attackStamina ?? 0 : 0,
                stamina = d.Kind == CasterWeapons.WeaponKind.Quarterstaff ? CasterWeapons.TierAtgeir(d)?.m_secondaryAttack?.m_attackStamina ?? 0 : 0,
                power = d.Kind == CasterWeapons.WeaponKind.Quarterstaff ? CasterWeapons.TierAtgeir(d)?.m_blockPower ?? 0 : 0,
                tierSwing = d.Kind == CasterWeapons.WeaponKind.Quarterstaff ? CasterWeapons.TierAtgeir(d)?.m_attack?.m_attackAnimation : null,
                projectiles = item?.m_shared.m_attack?.m_projectiles ?? 0,
                range = d.Range,
                perProjectile = item != null ? item.GetDamage(1, 0).GetTotalDamage() * Mathf.Max(1, item.m_shared.m_attack?.m_projectiles ?? 1) : 0f,
                asTargeted = CasterWeapons.TargetDamage(d),
                maceBlunt = item?.m_shared.m_damages.m_blunt ?? 0f,
                attackStamina = item?.m_shared.m_attack?.m_attackStamina ?? 0f,
                stamina2 = item?.m_shared.m_secondaryAttack?.m_attackStamina ?? 0f,
                secondaryAnim = item?.m_shared.m_secondaryAttack?.m_attackAnimation,
                blockPower = item?.m_shared.m_blockPower ?? 0f,
                eitr = item?.m_shared.m_attack?.m_attackEitr ?? 0f,
                attachOverride = item?.m_shared.m_attachOverride.ToString(),
                gemBolted = prefab != null && prefab.transform.Find("attach/MMO_Pole") != null,
                beadsOverPole = prefab != null
                    ? prefab.GetComponentsInChildren<Renderer>(true).Count(
                        r => r.enabled && r.transform.parent != null
                          && r.transform.parent.name != "MMO_Pole"
                          && r.GetType().Name != "ParticleSystemRenderer") : 0,
                skill = item != null ? (QuarterstaffSkill.Is(item.m_shared.m_skillType) ? "Quarterstaff" : item.m_shared.m_skillType.ToString()) : null,
                itemType = item != null ? item.m_shared.m_itemType.ToString() : null,
                referenceOpens = item != null ? item.GetDamage(1, 0).GetTotalDamage() : 0f,
                referenceAgainst = CasterWeapons.ReferenceDamage(d, false),
                maceAgainst = CasterWeapons.MaceDamage(d),
                element = d.TwoHanded ? null : d.Element.ToString(),
                curSwing = item?.m_shared.m_attack?.m_attackAnimation,
                curProjectile = item?.m_shared.m_attack?.m_attackProjectile?.name,
                station = recipe?.m_craftingStation != null ? recipe.m_craftingStation.name : null,
                stationLevel = recipe != null ? recipe.m_minStationLevel : 0,
                requirements = recipe != null ? recipe.m_resources.ToDictionary(r => r.m_resItem.name, r => r.m_amount) : null,
                inTable = System.Linq.Enumerable.Contains(LootRoller.TierPrefabs(d.Tier), d.Prefab),
                isTierGear = LootRoller.IsTierGear(d.Prefab),
                itemLevel = Zones.ItemLevelForTier(d.Tier),
            };
        }

        // The drop decision for an item, exactly as the roller makes it.
        // A failure is returned as data rather than rethrown.
        private static object SafeRollInfo(ItemDrop.ItemData item)
        {
            // The error is returned under the __error key as the exception type name and message,
            // so a caller can tell it apart from a real roll.
            try { return RollInfo(item); }
            catch (Exception e) { return new { __error = e.GetType().Name + ": " + e.Message }; }
        }

        /// <summary>
        /// Lists the item's positive stats and sets their summed cost beside the level, budget and
        /// slot weight the loot roller gives.
        /// </summary>
        private static object RollInfo(ItemDrop.ItemData item)
        {
            var level = LootRoller.ItemLevel(item);
            // Walks every stat index from 0 to StatSheet.Count - 1 and keeps only those whose item
            // value is above zero, so the dictionary is empty for an item with no rolled stats.
            var stats = Enumerable.Range(0, StatSheet.Count)
                .Where(s => LootRoller.GetItemStat(item, (StatType)s) > 0f)
                .ToDictionary(s => ((StatType)s).ToString(), s => LootRoller.GetItemStat(item, (StatType)s));
            // cost parses each stat name back into StatType and adds value times StatCost: stats
            // of 5 and 3 with costs 2 and 1 give 13.
            return new
            {
                prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : "",
                role = ItemRoles.RoleOf(item).ToString(),
                rarity = LootRoller.GetRarity(item).ToString(),
                itemLevel = level,
                budget = LootRoller.Budget(level, item),
                slot = LootRoller.SlotWeight(item),
                stats,
                cost = stats.Sum(kv => kv.Value * LootRoller.StatCost((StatType)Enum.Parse(typeof(StatType), kv.Key)))
            };
        }

        /// <summary>
        /// Returns true with result set for each chat command it knows, false otherwise.
        /// </summary>
        private static bool TryHandleChat(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                case "chat_send":
                {
                    // channel defaults to say; the word input is replaced by the client's current
                    // input channel before sending, and the result reports both.
                    string channel = (string)args["channel"] ?? "say";
                    string text = (string)args["text"] ?? "";
                    string target = (string)args["target"];
                    if (channel == "input")
                        channel = ChatClient.InputChannel;
                    ChatClient.Send(channel, text, target);
                    result = new { channel, input = ChatClient.InputChannel };
                    return true;
                }
                case "chat_log":
                {
                    // Tab selection, input change and cycling all run before the snapshot is
                    // taken, so the returned window state already reflects them.
                    if (args["tab"] != null)
                        ChatWindow.SelectTab((string)args["tab"]);
                    if (args["input"] != null)
                        ChatClient.SetInput((string)args["input"], (string)args["target"]);
                    if (((bool?)args["cycle"]).GetValueOrDefault())
                        ChatClient.CycleInput(1);
                    // count defaults to 12 and the log keeps only its last count entries: with 30
                    // entries it skips 18, and with fewer than 12 it returns them all.
                    int count = ((int?)args["count"]).GetValueOrDefault(12);
                    result = new
                    {
                        window = ChatWindow.State(count),
                        log = ChatClient.Log.Skip(Math.Max(0, ChatClient.Log.Count - count)).ToArray()
                    };
                    return true;
                }
                case "chat_type_line":
                    // The line is typed and tabbed the given number of times, default 0; the
                    // result shows the input channel that leaves.
                    ChatWindow.TypeAndTab((string)args["text"] ?? "", ((int?)args["tabs"]).GetValueOrDefault());
                    result = new { input = ChatClient.InputChannel };
                    return true;
                case "chat_tab_press":
                {
                    string tab = (string)args["tab"] ?? "general";
                    // focused defaults to true when the argument is absent.
                    result = ChatWindow.PressTab(tab, ((bool?)args["focused"]).GetValueOrDefault(true));
                    return true;
                }
                case "chat_op":
                    ChatClient.Op((string)args["op"] ?? "state", (string)args["arg"] ?? "");
                    // The op sent defaults to state, but the result echoes the raw argument, which
                    // is null when op was omitted.
                    result = new { op = (string)args["op"] };
                    return true;
                case "chat_raw":
                    // The request goes straight to the routed RPC with missing arguments as empty
                    // strings, and is sent only when a ZRoutedRpc instance exists.
                    ZRoutedRpc.instance?.InvokeRoutedRPC("ValheimMMO_ChatReq",
                        (string)args["channel"] ?? "", (string)args["text"] ?? "", (string)args["target"] ?? "");
                    result = new { sent = true };
                    return true;
                case "chat_server_check":
                {
                    // Server-side commands need a live chat server in this process and fail
                    // instead of acting on nothing.
                    if (!ChatServer.Active)
                        throw new InvalidOperationException("the chat server is not running here");
                    // The throw expression makes as mandatory: without it the command fails before
                    // any limits are reset.
                    string actor = (string)args["as"] ?? throw new ArgumentException("as: the character to act as");
                    if (((bool?)args["resetLimits"]).GetValueOrDefault())
                        ChatServer.ResetLimits();
                    // Delivered is counted before Handle so the slice taken afterwards is what
                    // this one call added: 40 before and 43 after gives the last 3. Max keeps
                    // added at zero if the list shrank.
                    int before = ChatServer.Delivered.Count;
                    string reply = ChatServer.Handle(actor, (string)args["channel"] ?? "global", (string)args["text"] ?? "", (string)args["target"]);
                    int added = Math.Max(0, ChatServer.Delivered.Count - before);
                    result = new
                    {
                        reply,
                        delivered = ChatServer.Delivered.Skip(ChatServer.Delivered.Count - added).ToArray(),
                        muted = ChatServer.IsMuted(actor),
                        view = ChatServer.View(actor)
                    };
                    return true;
                }
                case "chat_server_op":
                {
                    if (!ChatServer.Active)
                        throw new InvalidOperationException("the chat server is not running here");
                    // admin defaults to false, so an op runs as a normal character unless asked
                    // otherwise.
                    string actor = (string)args["as"] ?? throw new ArgumentException("as: the character to act as");
                    result = new
                    {
                        reply = ChatServer.HandleOp(actor, ((bool?)args["admin"]).GetValueOrDefault(), (string)args["op"] ?? "", (string)args["arg"] ?? ""),
                        view = ChatServer.View(actor)
                    };
                    return true;
                }
                case "chat_mute":
                {
                    if (!ChatServer.Active)
                        throw new InvalidOperationException("the chat server is not running here");
                    // A mute is applied only when name is given, default 60 minutes; without it
                    // the command just lists mutes.
                    string muted = args["name"] != null
                        ? ChatServer.Mute((string)args["name"], ((int?)args["minutes"]).GetValueOrDefault(60), (string)args["reason"] ?? "", "test bridge")
                        : null;
                    // now is Unix seconds, and only mutes whose Until is later than it are listed,
                    // so expired ones drop out.
                    long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    result = new { muted, mutes = ChatServer.Mutes.Where(m => m.Until > now).ToArray() };
                    return true;
                }
                case "chat_bridge":
                {
                    if (!ChatServer.Active)
                        throw new InvalidOperationException("the chat server is not running here");
                    // The bridge is switched only when on is present; otherwise its state is left
                    // alone.
                    if (args["on"] != null)
                        ChatServer.SetBridge((bool)args["on"], "test bridge");
                    object discord = null;
                    // A Discord message is injected only when discordText is present, with Tester
                    // as the default name.
                    if (args["discordText"] != null)
                        discord = ChatServer.FromDiscord((string)args["discordName"] ?? "Tester", (string)args["discordText"], (string)args["account"]);
                    // after defaults to 0 and boot to the server's own Boot value; 50 is passed to
                    // Since as its third argument.
                    long after = ((long?)args["after"]).GetValueOrDefault();
                    long? boot = (long?)args["boot"];
                    result = new { since = ChatServer.Since(after, boot ?? ChatServer.Boot, 50), discord };
                    return true;
                }
                case "chat_reset_limits":
                    ChatServer.ResetLimits();
                    result = new { reset = true };
                    return true;
                case "chat_window":
                {
                    // A raw layout is written only when raw is an array of exactly four numbers.
                    var raw = args["raw"] as JArray;
                    if (raw != null && raw.Count == 4)
                        ChatLayout.WriteRaw((float)raw[0], (float)raw[1], (float)raw[2], (float)raw[3]);
                    // The steps run in a fixed order (raw, scale, reset, edit toggle, drag) and
                    // Set comes last, so its return value describes the layout after all of them.
                    if (args["uiScale"] != null)
                        ChatLayout.SetUiScale((float)args["uiScale"]);
                    if (args["reset"] != null && (bool)args["reset"])
                        ChatLayout.Reset();
                    if (args["edit"] != null)
                    {
                        if ((bool)args["edit"])
                            ChatLayout.StartEdit();
                        else
                            ChatLayout.EndEdit();
                    }
                    // A drag value of resize resizes and any other value moves; dx and dy default
                    // to 0.
                    if (args["drag"] != null)
                        ChatLayout.Drag((string)args["drag"] == "resize", ((float?)args["dx"]).GetValueOrDefault(), ((float?)args["dy"]).GetValueOrDefault());
                    result = ChatLayout.Set((float?)args["x"], (float?)args["y"], (float?)args["w"], (float?)args["h"],
                        (int?)args["font"], (float?)args["opacity"], (float?)args["visible"]);
                    return true;
                }
                case "chat_render":
                {
                    // Entries are counted before Receive so lines holds only what this one message
                    // appended to the window.
                    int before = ChatWindow.Entries.Count;
                    ChatClient.Receive((string)args["channel"] ?? "global", (string)args["from"] ?? "", (string)args["text"] ?? "",
                        (string)args["extra"] ?? "", (string)args["tag"] ?? "");
                    string[] lines = ChatWindow.Entries.Skip(before).Select(e => e.Text).ToArray();
                    result = new { lines, log = ChatClient.Log.LastOrDefault(), tags = ChatClient.Tags };
                    return true;
                }
                case "chat_tags":
                    // Server tags appear only when the chat server is active, and the Discord name
                    // only when there is a local player.
                    result = new
                    {
                        tags = ChatClient.Tags,
                        server = ChatServer.Active ? ChatServer.TagsNow() : null,
                        discordName = Player.m_localPlayer != null ? ChatClient.DiscordNameFor(Player.m_localPlayer.GetPlayerName(), "") : null,
                        chatName = DiscordLinkClient.View?.ChatName
                    };
                    return true;
                case "chat_discord_name":
                {
                    if (!ChatServer.Active)
                        throw new InvalidOperationException("the chat server is not running here");
                    // as is required; the throw expression fails the command when it is missing.
                    string actor = (string)args["as"] ?? throw new ArgumentException("as: the character");
                    result = new { discordName = ChatServer.DiscordNameOf(actor) };
                    return true;
                }
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns true with result set for each chest-gear command it knows, false otherwise.
        /// </summary>
        private static bool TryHandleChestGear(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                case "chestgear_state":
                    result = ChestGear.State();
                    return true;
                case "chestgear_reset":
                    // Caps are reset and all three counters zeroed before State is read, so the
                    // returned state shows the cleared values.
                    ChestGear.ResetCaps();
                    ChestGear.Rolled = ChestGear.Placed = ChestGear.Capped = 0;
                    result = ChestGear.State();
                    return true;
                case "chestgear_make":
                {
                    string zoneName = (string)args["zone"] ?? "Meadows";
                    // Zone names match case-insensitively; an unknown name throws instead of
                    // falling back to Meadows.
                    var zone = Array.Find(Zones.All, z => string.Equals(z.Name, zoneName, StringComparison.OrdinalIgnoreCase))
                        ?? throw new ArgumentException("no zone '" + zoneName + "'");
                    var item = ChestGear.Make(zone);
                    // Make can return null, and then the result is null too; chestGear reports
                    // whether the item carries the ValheimMMO.ChestGear custom-data key.
                    result = item != null
                        ? new
                        {
                            name = ItemCodec.DisplayName(item),
                            prefab = item.m_dropPrefab?.name,
                            rarity = LootRoller.GetRarity(item).ToString(),
                            bind = Binding.Get(item).ToString(),
                            itemLevel = LootRoller.ItemLevel(item),
                            chestGear = item.m_customData.ContainsKey("ValheimMMO.ChestGear")
                        }
                        : null;
                    return true;
                }
                case "chestgear_fill":
                {
                    string prefabName = (string)args["prefab"] ?? "TreasureChest_blackforest";
                    GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
                    if (prefab is null)
                        throw new ArgumentException("no prefab '" + prefabName + "'");
                    // Missing coordinates give the point (0, 30, 0).
                    var at = new Vector3(((float?)args["x"]).GetValueOrDefault(), ((float?)args["y"]).GetValueOrDefault(30f), ((float?)args["z"]).GetValueOrDefault());
                    // Force defaults to true and stays raised only across Instantiate, so whatever
                    // ChestGear does while this chest is created sees it, and later chests do not.
                    ChestGear.Force = ((bool?)args["force"]).GetValueOrDefault(true);
                    GameObject chest = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
                    ChestGear.Force = false;
                    var container = chest.GetComponent<Container>();
                    var items = new List<object>();
                    // The container is read right after instantiation, so the list shows what the
                    // chest holds once it has been created.
                    foreach (ItemDrop.ItemData item in container.GetInventory().GetAllItems())
                    {
                        items.Add(new
                        {
                            name = ItemCodec.DisplayName(item),
                            rarity = LootRoller.GetRarity(item).ToString(),
                            bind = Binding.Get(item).ToString(),
                            chestGear = item.m_customData.ContainsKey("ValheimMMO.ChestGear")
                        });
                    }
                    result = new { prefab = prefabName, items, state = ChestGear.State() };
                    // The result is built before the chest is destroyed; unless keep is true the
                    // chest is removed, and the item summaries stay valid because they are copies
                    // of its contents.
                    if (!((bool?)args["keep"]).GetValueOrDefault())
                        ZNetScene.instance.Destroy(chest);
                    return true;
                }
                default:
                    return false;
            }
        }

        /// <summary>
        /// Parses the zdo argument as uid:id, so 123:45 gives ZDOID(123, 45); a missing value, a
        /// wrong number of parts or a part that is not a number throws ArgumentException.
        /// </summary>
        private static ZDOID ChestZdoId(JObject args)
        {
            string[] parts = ((string)args["zdo"] ?? "").Split(':');
            if (parts.Length != 2 || !long.TryParse(parts[0], out long user) || !uint.TryParse(parts[1], out uint id))
                throw new ArgumentException("zdo must be \"uid:id\"");
            return new ZDOID(user, id);
        }
    }
}
