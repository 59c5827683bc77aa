/*
 * Answers named test-bridge commands by switching on the command string, reading optional fields
 * from the JSON arguments with per-field defaults, calling into the game, UI, server or anti-cheat
 * code, and putting an anonymous object, array or list into result. Some cases return true
 * directly and the rest break to the shared return true after the switch, so any recognised
 * command reports true. A command not matched here goes to DispatchToHandlers, and its answer
 * becomes the return value. Most verbs act on Me, the local player, and several reach private game
 * fields through Traverse and AccessTools.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Classes;
using ValheimMMO.Currency;
using ValheimMMO.Guilds;
using ValheimMMO.Party;
using ValheimMMO.Professions;
using ValheimMMO.Progression;
using ValheimMMO.Pvp;
using ValheimMMO.Server;
using ValheimMMO.Social;
using ValheimMMO.Stats;
using ValheimMMO.Territory;
using ValheimMMO.UI;
using ValheimMMO.WowHud;
using ValheimMMO.Loot;
using ValheimMMO.World;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        /// <summary>
        /// Scenario verbs for the test bridge; a verb not known here goes to the
        /// registered handlers.
        /// </summary>
        public static bool TryHandle(string cmd, JObject args, out object result)
        {
            // Set first so the out parameter has a value on every normal path; each case then
            // overwrites it, and the default case hands it to DispatchToHandlers.
            result = null;
            // Runs before the switch, so it runs for every command, including the ones passed on
            // to the registered handlers.
            Progression.Seen.BridgeDefault();
            // lines and depth are captured by the local Walk function at the bottom: only ui_tree
            // fills lines and sets depth, which Walk reads to indent each row; every other verb
            // leaves them at null and 0.
            List<string> lines = null;
            var depth = 0;
            switch (cmd)
            {
                case "use":
                    result = Use((string)args["ability"]);
                    return true;

                case "swim_pretend":
                    // A missing "on" key casts to a null bool?, so the default turns pretend
                    // swimming on rather than off; the result reads the flag back.
                    AbilityRunner.TestSwimming = (bool?)args["on"] ?? true;
                    result = new { swimming = AbilityRunner.TestSwimming };
                    return true;

                case "shared_buffs":
                    result = SharedBuffs.Status();
                    return true;

                case "target_buffs":
                    // The Tab target's buff row, by character name (test/human aid)
                    {
                        // Picks the first player whose name matches exactly; with no name, or no
                        // match, character stays null and buffs comes back null, while the frame's
                        // buff text is still reported.
                        var character = args["name"] != null
                            ? Player.GetAllPlayers().FirstOrDefault(x => x.GetPlayerName() == (string)args["name"])
                            : null;
                        // Remaining time is rounded to whole seconds with Math.Round, which sends
                        // halves to the even neighbour, so 2.5 s shows as 2 and 3.5 s as 4.
                        result = new
                        {
                            text = UnitFrames.TargetBuffText,
                            buffs = character != null
                                ? BuffDisplay.Of(character).Select(b => new
                                    { b.Id, left = Math.Round(b.Left), b.Strength }).ToArray()
                                : null,
                        };
                    }
                    return true;

                // peer and id have no fallback, so a call without them fails on the cast; seconds
                // falls back to 1800 and strength to 1.
                case "shared_buff_request":
                    // A client asking to join a region buff it did not start
                    SharedBuffs.Request((long)args["peer"], (string)args["id"],
                        (float?)args["seconds"] ?? 1800f, (float?)args["strength"] ?? 1f);
                    result = new { ok = true };
                    return true;

                case "dot_shared":
                    // Toggle shared periodic damage for testing, no restart
                    if (args["on"] != null) DamageLedger.DotShared = (bool)args["on"];
                    // The flag is written only when "on" is present, so a call without it just
                    // reports the current setting.
                    result = new { dotShared = DamageLedger.DotShared };
                    return true;

                case "destroy_echo":
                    // Toggle the fast-destroy redundancy and its receive guard
                    if (args["on"] != null) DestroyEcho.Enabled = (bool)args["on"];
                    // Each of the three settings is optional and changed independently; delayMs is
                    // read as a float number of milliseconds.
                    if (args["delayMs"] != null) DestroyEcho.TestDelayMs = (float)args["delayMs"];
                    if (args["guard"] != null) DestroyEcho.Guard = (bool)args["guard"];
                    // The echoed and refused counters come back with the switches, so a test can
                    // see how many echoes went out and how many were turned away since they
                    // started counting.
                    result = new
                    {
                        enabled = DestroyEcho.Enabled, guard = DestroyEcho.Guard,
                        echoed = DestroyEcho.Echoed, refused = DestroyEcho.Refused,
                    };
                    return true;

                case "zdo_touch":
                    // Re-assert an object for a while so its holder echoes it
                    {
                        // The object is named as "user:id"; for example "123456:42" splits into
                        // user 123456 and id 42, and a missing key becomes "" and then one part.
                        var id = ((string)args["zdo"] ?? "").Split(':');
                        // Any input that doesn't split into exactly two parts stops here, before
                        // either number is parsed.
                        if (id.Length != 2) throw new ArgumentException("zdo must be user:id");
                        // long.Parse and uint.Parse throw FormatException on text that isn't a
                        // number, so "abc:1" fails here.
                        var zdo = new ZDOID(long.Parse(id[0]), uint.Parse(id[1]));
                        // Without "seconds" the object is re-asserted for 10 seconds.
                        DestroyEcho.Touch(zdo, (float?)args["seconds"] ?? 10f);
                        result = new { touched = true };
                    }
                    return true;

                case "zdo_exists":
                    // Does the server still hold this object?
                    {
                        // Takes the same "user:id" form as zdo_touch, split on the colon.
                        var id = ((string)args["zdo"] ?? "").Split(':');
                        var zdoid = new ZDOID(long.Parse(id[0]), uint.Parse(id[1]));
                        // GetZDO returns null when the server's object manager holds no record for
                        // that id.
                        var zdo = ZDOMan.instance.GetZDO(zdoid);
                        // exists only needs the record; live also needs a spawned instance in this
                        // scene. With no record, owner reads 0 and health -1, and health also
                        // reads -1 for an object that stores no health value.
                        result = new
                        {
                            exists = zdo != null,
                            live = zdo != null && ZNetScene.instance.FindInstance(zdo) != null,
                            owner = zdo?.GetOwner() ?? 0L,
                            health = zdo?.GetFloat(ZDOVars.s_health, -1f) ?? -1f,
                        };
                    }
                    return true;

                case "spawn":
                    // With no arguments this spawns a level-1 Boar 3 m away.
                    result = Spawn((string)args["prefab"] ?? "Boar",
                        (float?)args["distance"] ?? 3f, (int?)args["level"] ?? 1);
                    return true;

                case "creature":
                    result = CreatureInfo(args);
                    return true;

                case "creature_set":
                    // healthPct is passed on as a nullable, so a missing value arrives as null
                    // rather than as zero.
                    result = CreatureSet(args, (float?)args["healthPct"]);
                    return true;

                case "despawn":
                    result = Despawn();
                    return true;

                case "give":
                    // count falls back to 1.
                    result = Give((string)args["prefab"], (int?)args["count"] ?? 1);
                    return true;

                case "item_destroy":
                    // Pick an item up and press the destroy button, then answer the
                    // confirm: "open" leaves it open, true/false answers it.
                    {
                        // Takes the first bag item whose drop prefab has the given name, and
                        // throws when there is none.
                        var prefab = (string)args["prefab"];
                        var inv = Me.GetInventory();
                        var item = inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab?.name == prefab)
                                   ?? throw new InvalidOperationException($"no {prefab} in the bags");
                        // Counts by the shared display name, so before and after cover every stack
                        // of that item, not only the one picked up.
                        var before = inv.CountItems(item.m_shared.m_name);

                        // The inventory window is shown first if hidden, so the pick-up and
                        // destroy press happen with it open.
                        if (!InventoryGui.IsVisible()) InventoryGui.instance.Show(null);
                        // amount falls back to the whole stack of the chosen item.
                        InventoryDrag.TestPickUp(item, inv, (int?)args["amount"] ?? item.m_stack);
                        ItemDestroy.Pressed();

                        // Read before any answer is given, so asked says whether the destroy press
                        // raised a confirm dialog at all.
                        var asked = ConfirmDialog.IsOpen;
                        // The string test must come first, since "open" could not be cast to bool;
                        // any other value counts as a yes unless it is false, which closes the
                        // dialog instead, and a missing value also confirms.
                        if ((string)args["confirm"] == "open") { }
                        else if ((bool?)args["confirm"] ?? true) ConfirmDialog.TestConfirm();
                        else ConfirmDialog.Close();

                        // after against before shows how many went, while stillEquipped and
                        // heldStill show whether the item left the equipment slot and the drag.
                        result = new
                        {
                            asked,
                            before,
                            after = inv.CountItems(item.m_shared.m_name),
                            stillEquipped = Me.IsItemEquiped(item),
                            heldStill = InventoryDrag.Current != null,
                        };
                    }
                    return true;

                case "equip":
                    result = Equip((string)args["prefab"]);
                    return true;

                case "sheathe":
                    // Test/human aid: holster the hand items.
                    Me.HideHandItems(false, true);
                    result = new { sheathed = true };
                    return true;

                case "arm":
                    {
                        // Only an explicit true asks for a ranged weapon; false or a missing key
                        // means melee.
                        var ranged = (bool?)args["ranged"] == true;
                        // A stand-alone ability definition, built only so MissingGear can judge
                        // whether the hand items meet the asked gear kind.
                        var need = new AbilityDef { Name = "arm",
                            Needs = ranged ? AbilityDef.Gear.Ranged : AbilityDef.Gear.Melee };
                        var gave = false;
                        // When the hands already meet the need nothing is found, made or equipped,
                        // and gave stays false.
                        if (AbilityRunner.MissingGear(Me, need) != null)
                        {
                            // Default: a sure weapon of the asked kind.
                            var prefab = (string)args["prefab"] ?? (ranged ? "Bow" : "Club");
                            // Default prefabs are Bow for ranged and Club for melee; an item
                            // already in the bags is equipped as it is.
                            var item = Find(prefab);
                            // Only when the bags lack the item is a new one made with
                            // ItemCodec.NewItem, throwing if the name doesn't resolve.
                            if (item == null)
                            {
                                item = ItemCodec.NewItem(prefab, 1, 1)
                                    ?? throw new ArgumentException($"no item '{prefab}'");
                                // gave holds AddItem's own answer, so a full inventory reports
                                // false; the equip below is tried either way.
                                gave = Me.GetInventory().AddItem(item);
                            }
                            // Equips either the found item or the new one.
                            Me.EquipItem(item);
                        }
                        // The weapon is read after the equip so the result shows what the hand
                        // really holds.
                        var weapon = Me.GetCurrentWeapon();
                        // armed repeats the MissingGear check after equipping, so it reports the
                        // outcome rather than the intent; weapon prefers the drop prefab name,
                        // falls back to the shared name, and is null with nothing in hand.
                        result = new
                        {
                            armed = AbilityRunner.MissingGear(Me, need) == null,
                            gave,
                            weapon = weapon?.m_dropPrefab != null ? weapon.m_dropPrefab.name : weapon?.m_shared.m_name,
                        };
                    }
                    return true;

                case "unequip":
                    {
                        // Find takes the prefab name; no match throws with that name in the
                        // message.
                        var item = Find((string)args["prefab"])
                                   ?? throw new ArgumentException($"'{args["prefab"]}' is not in the inventory");
                        // Unequips only that one item; the rest of the gear stays as it is.
                        Me.UnequipItem(item);
                        // Reads the item's own equipped flag back, false after a successful
                        // unequip.
                        result = new { equipped = item.m_equipped };
                    }
                    return true;

                case "remove_items":
                    result = RemoveItems((string)args["prefab"]);
                    return true;

                case "clear_inventory":
                    {
                        // Take everything back; rings stay unless jewelry is asked for.
                        var inv = Me.GetInventory();
                        // jewelry only changes the ring rule; it defaults to false, which keeps
                        // rings.
                        var jewelry = (bool?)args["jewelry"] ?? false;
                        // Charm items, any necklace or a prefab named with the sigil prefix, are
                        // kept whether or not jewelry is asked for, since this test sits outside
                        // the jewelry switch.
                        bool Charm(string name) => name.Contains("MagicNecklace") || name.StartsWith("ValheimMMO_Sigil_");
                        // An item is removed when jewelry is on, or it has no drop prefab, or its
                        // prefab name lacks "Ring", and it is not a charm. For example, with
                        // jewelry false a Club goes, a prefab with Ring in its name stays, and an
                        // item with no prefab is checked against "" and goes.
                        var items = inv.GetAllItems()
                            .Where(i => (jewelry || (i.m_dropPrefab == null
                                || !i.m_dropPrefab.name.Contains("Ring"))) && !Charm(i.m_dropPrefab?.name ?? "")).ToList();
                        // The matches were copied with ToList first, so removing items doesn't
                        // change the collection being enumerated.
                        foreach (var i in items) inv.RemoveItem(i);

                        // removed counts the taken items and left counts what remains, including
                        // kept rings and charms.
                        result = new
                        {
                            removed = items.Count,
                            left = inv.GetAllItems().Count,
                        };
                    }
                    return true;

                case "inventory":
                    result = Inventory();
                    return true;

                case "lootwindow":
                    // take falls back to false, so a plain call reads the window's state.
                    result = LootWindowState((bool?)args["take"] ?? false);
                    return true;

                // Each reserve list is copied into an array inside the dictionary, so the result
                // is a snapshot of this client's current copy.
                case "sr_state":
                    // Test aid: the shared soft-reserve list as this client holds it
                    result = new
                    {
                        open = SoftReserve.Open,
                        reserves = SoftReserve.Reserves.ToDictionary(kv => kv.Key, kv => kv.Value.ToArray()),
                    };
                    return true;

                case "master_loot":
                    // Test/admin aid: the Master Looter's window — open an entry, assign it,
                    // or pass the roll over to the class rules
                    {
                        // assign and roll are separate and both run when both are given, assign
                        // first; each finds the pending entry by its numeric id and throws if
                        // there is no match.
                        if (args["assign"] != null)
                        {
                            // The id compare casts the argument to int inside the lambda, once per
                            // entry it checks.
                            var entry = MasterLoot.Pending.FirstOrDefault(e => e.Id == (int)args["assign"])
                                ?? throw new ArgumentException("no such master loot entry");
                            // The member is looked up by the "to" name through PartyManager; no
                            // match throws.
                            var member = PartyManager.Find((string)args["to"])
                                ?? throw new ArgumentException("no such party member");
                            MasterLoot.Assign(entry, member);
                        }
                        // roll hands the entry over to the class rules instead of assigning it by
                        // hand.
                        if (args["roll"] != null)
                        {
                            var entry = MasterLoot.Pending.FirstOrDefault(e => e.Id == (int)args["roll"])
                                ?? throw new ArgumentException("no such master loot entry");
                            MasterLoot.Roll(entry);
                        }
                        // Opens the window on the first pending entry; with none pending
                        // FirstOrDefault hands it null.
                        if ((bool?)args["open"] == true)
                            MasterLootWindow.Open(MasterLoot.Pending.FirstOrDefault());
                        // detail:true returns the full view with candidates, log and window state;
                        // otherwise only id, name, prefab and seconds left per pending entry. left
                        // is rounded and goes below zero once an entry has expired, since nothing
                        // clamps it.
                        if ((bool?)args["detail"] == true)
                            result = new
                            {
                                pending = MasterLoot.Pending.Select(e => new
                                {
                                    id = e.Id,
                                    item = ItemCodec.DisplayName(e.Item),
                                    prefab = e.Item.m_dropPrefab != null ? e.Item.m_dropPrefab.name : "",
                                    left = Math.Round(e.ExpiresAt - Time.time),
                                    candidates = MasterLoot.Candidates(e).Select(m => {
                                        // Hints are keyed by member; with no hint stored,
                                        // TryGetValue leaves hint null, so have is false and
                                        // score, wornLevel and canUse are null.
                                        e.Hints.TryGetValue(m.Key, out var hint);
                                        // group is shown 1-based, so a member in group 0 reads as
                                        // group 1; hint and wanted both come from one ArmorHint
                                        // call through its out value.
                                        return new { name = m.Name, classId = m.ClassId,
                                            group = m.Group + 1, role = m.Role.ToString(),
                                            refused = MasterLoot.Refusal(e, m),
                                            hint = MasterLoot.ArmorHint(e.Item, m, out var w),
                                            wanted = w,
                                            have = hint != null,
                                            score = hint?.Score,
                                            wornLevel = hint?.WornLevel,
                                            canUse = hint?.CanUse,
                                        };
                                    }).ToArray(),
                                }).ToArray(),
                                log = MasterLoot.Log.Select(g => new { item = g.Item, to = g.To, how = g.How }).ToArray(),
                                open = MasterLootWindow.IsOpen,
                                cards = MasterLootWindow.ShownCards,
                            };
                        else
                            result = MasterLoot.Pending.Select(e => new
                            {
                                id = e.Id, item = ItemCodec.DisplayName(e.Item),
                                prefab = e.Item.m_dropPrefab != null ? e.Item.m_dropPrefab.name : "",
                                left = Math.Round(e.ExpiresAt - Time.time),
                            }).ToArray();
                    }
                    return true;

                case "buffs":
                    result = BuffState();
                    return true;

                case "set":
                    result = Set(args);
                    return true;

                case "stats":
                    result = StatSheetOf();
                    return true;

                case "spec_mastery_info":
                    result = SpecMasteryInfo();
                    return true;

                case "guard_test":
                    result = GuardTest();
                    return true;

                case "train":
                    result = Train((string)args["ability"], (string)args["trainer"]);
                    return true;

                case "spells_reset":
                    // Re-learn on the fly.
                    Spellbook.ResetForClass(Me);
                    // Reads the ranks after the reset, so a test sees what the class starts with.
                    result = new { ranks = Spellbook.Ranks(Me) };
                    return true;

                case "consume":
                    result = Consume((string)args["prefab"]);
                    return true;

                case "learn_profession":
                    result = LearnProfession((string)args["name"]);
                    return true;

                case "mastery":
                    result = Mastery((string)args["node"]);
                    return true;

                case "teleport":
                    {
                        // Clear the teleport state before moving
                        var me = Me;
                        // x and z have no fallback; y is filled in below.
                        var at = new Vector3((float)args["x"], 0f, (float)args["z"]);
                        // These calls are assignment targets, so they return references to the
                        // player's own fields and the writes land directly in its teleport state.
                        TestTeleporting(me) = false;
                        TestTeleportCooldown(me) = 10f;
                        // No y: put them on the ground — land or sea
                        at.y = (float?)args["y"] ?? (BalanceArena.Ground(at) + 0.3f);
                        // Only a missing y combined with an unloaded zone takes the deferred path;
                        // an explicit y always moves the body directly, even into an unloaded
                        // zone.
                        if ((float?)args["y"] == null && ZoneSystem.instance != null
                            && !ZoneSystem.instance.IsZoneLoaded(at))
                        {
                            // The zone is not loaded yet: stand on the generator's
                            // terrain height instead.
                            if (WorldGenerator.instance != null)
                                at.y = WorldGenerator.instance.GetHeight(at.x, at.z) + 1.5f;
                            // Facing is the flat direction from the target spot to (faceX, faceZ),
                            // so faceZ must come with faceX; without faceX the current forward is
                            // kept. A direction with squared length under 0.01, under 0.1 m, falls
                            // back to world forward, since LookRotation of a near-zero vector has
                            // no direction.
                            var heads = args["faceX"] != null
                                ? new Vector3((float)args["faceX"] - at.x, 0f, (float)args["faceZ"] - at.z)
                                : me.transform.forward;
                            // A real teleport, so the zone loads around the player.
                            var flew = me.TeleportTo(at, heads.sqrMagnitude > 0.01f
                                ? Quaternion.LookRotation(heads.normalized) : Quaternion.LookRotation(Vector3.forward), true);
                            // Reports the target position, not where the player stands now, plus
                            // TeleportTo's own answer in teleported.
                            result = new
                            {
                                pos = new[] { at.x, at.y, at.z },
                                deferred = true,
                                teleported = flew,
                            };
                        }
                        else
                        {
                            // The rigidbody and the transform are both set below, so the physics
                            // body and the visible player agree at once.
                            var body = me.GetComponent<Rigidbody>();
                            body.position = at;
                            // Velocity is cleared only on a non-kinematic body, so any falling or
                            // running speed from before doesn't carry over.
                            if (!body.isKinematic) body.linearVelocity = Vector3.zero;
                            // Set after the body so the transform matches the same position.
                            me.transform.position = at;

                            // The same faceX and faceZ rule as the deferred path, but a short
                            // direction here leaves the facing as it was.
                            if (args["faceX"] != null)
                            {
                                // Face the given point
                                var face = new Vector3((float)args["faceX"] - at.x, 0f, (float)args["faceZ"] - at.z);
                                // Under 0.1 m of horizontal distance, face.normalized has no
                                // useful direction, so nothing is turned.
                                if (face.sqrMagnitude > 0.01f)
                                {
                                    // SetLookDir turns the player's look, and the body and
                                    // transform rotation are set to the same heading so they don't
                                    // disagree.
                                    me.SetLookDir(face.normalized);
                                    body.rotation = me.transform.rotation = Quaternion.LookRotation(face.normalized);
                                }
                            }

                            // The direct path has no deferred or teleported field; their absence
                            // marks an immediate move.
                            result = new { pos = new[] { at.x, at.y, at.z } };
                        }
                    }
                    return true;

                case "diag_area":
                    {
                        // Test aid: a look at what is around the player
                        result = DiagArea(args);
                    }
                    return true;

                case "modes":
                    // Test aid: ghost and god mode, health, death
                    result = new
                    {
                        ghost = Me.InGhostMode(),
                        god = Me.InGodMode(),
                        health = Me.GetHealth(),
                        dead = Me.IsDead(),
                    };
                    return true;

                case "clear_spirit":
                    // Reads the spirit state after the clear, so spirit false means it took
                    // effect.
                    DeathSystem.ClearSpirit(Me);
                    result = new { spirit = DeathSystem.IsSpirit(Me) };
                    return true;

                case "spirit_state":
                    // Test aid: the spirit state, where the body is and what the spirit
                    // screen shows
                    {
                        // Corpse and Entrance give nullable positions; each becomes a three-number
                        // array or null.
                        var corpse = DeathSystem.Corpse(Me);
                        var entrance = DeathSystem.Entrance(Me);
                        result = new
                        {
                            spirit = DeathSystem.IsSpirit(Me),
                            corpse = corpse != null
                                ? new[] { corpse.Value.x, corpse.Value.y, corpse.Value.z } : null,
                            entrance = entrance != null
                                ? new[] { entrance.Value.x, entrance.Value.y, entrance.Value.z } : null,
                            corpseInside = DeathSystem.BodyInside(Me),
                            banner = SpiritHud.BannerText,
                            tint = SpiritHud.TintAlpha,
                            pin = SpiritHud.PinShown,
                            indoors = Me.InInterior(),
                        };
                    }
                    return true;

                case "revive":
                    // revived is TryRevive's answer, and spirit is read afterwards to confirm the
                    // state changed.
                    result = new
                    {
                        revived = DeathSystem.TryRevive(Me),
                        spirit = DeathSystem.IsSpirit(Me),
                    };
                    return true;

                case "repair_all":
                    // Repair price and the gold before and after, for tests
                    {
                        // Gold is read on both sides of RepairAll, so a test can compare the fee
                        // it returns with the gold really taken.
                        var goldBefore = Gold.Get(Me);
                        var fee = DeathSystem.RepairAll(Me);
                        result = new { fee, goldBefore, goldAfter = Gold.Get(Me) };
                    }
                    return true;

                // Only items with durability in use are listed; durability and max are rounded to
                // one decimal, and a prefab-less item shows an empty prefab name.
                case "durability":
                    // Test/admin aid: durability of the items that wear — for the break tests
                    result = Me.GetInventory().GetAllItems()
                        .Where(i => i.m_shared.m_useDurability)
                        .Select(i => new {
                            prefab = i.m_dropPrefab != null ? i.m_dropPrefab.name : "",
                            equipped = i.m_equipped,
                            durability = Math.Round(i.m_durability, 1),
                            max = Math.Round(i.GetMaxDurability(), 1),
                            broken = DeathSystem.IsBroken(i),
                            cost = DeathSystem.RepairCost(i),
                        }).ToArray();
                    return true;

                case "set_durability":
                    {
                        var item = Find((string)args["prefab"])
                                   ?? throw new ArgumentException("not in inventory");
                        // pct is a fraction of the maximum, not a percentage: with a max of 200,
                        // pct 0.5 sets 100 and pct 0 sets 0.
                        item.m_durability = item.GetMaxDurability() * (float)args["pct"];
                        // StatCalculator.Invalidate runs after the durability write.
                        StatCalculator.Invalidate();
                        result = new { durability = item.m_durability };
                    }
                    return true;

                case "cleanup_orphans":
                    // Test/admin aid: the orphaned-effect cleanup, on demand
                    result = new { left = FxLifetime.CleanupOrphanedEffects() };
                    return true;

                case "die":
                    {
                        // God and ghost mode are both switched off first, so neither is still on
                        // when health drops to zero.
                        var player = Me;
                        player.SetGodMode(false);
                        player.SetGhostMode(false);
                        // The private m_lastHit field is set through Traverse to an undefined-type
                        // hit at the player's own position, so the death that follows has a last
                        // hit on record.
                        Traverse.Create(player).Field("m_lastHit").SetValue(new HitData
                        {
                            m_point = player.transform.position,
                            m_hitType = HitData.HitType.Undefined,
                        });
                        // Setting health to zero is what kills; the result reports dead without
                        // reading it back.
                        player.SetHealth(0f);
                        result = new { dead = true };
                    }
                    return true;

                case "rolls":
                    {
                        // Test/human aid: the shared need-before-greed windows,
                        // and a way to choose in them without typing at the table
                        var pick = (string)args["choose"];
                        // The prompts are copied once, so the same set is both shown and chosen
                        // on.
                        var prompts = LootRolls.Prompts.ToList();
                        // Built before any choice, so shown lists the prompts and seconds left as
                        // they stood before choosing.
                        var shown = prompts.Select(p => new { item = ItemCodec.DisplayName(p.Item),
                            left = Math.Round(p.ExpiresAt - Time.time) }).ToArray();
                        // With no "choose" the call only reads the windows.
                        if (!string.IsNullOrEmpty(pick))
                        {
                            // The name is matched to a RollChoice member ignoring case; a name
                            // that isn't a member makes Enum.Parse throw.
                            var choice = (RollChoice)Enum.Parse(typeof(RollChoice), pick, ignoreCase: true);
                            // The same choice goes to every open prompt.
                            foreach (var p in prompts) LootRolls.Choose(p, choice);
                        }
                        // chosen echoes the raw text given, or null when none was.
                        result = new { prompts = shown, chosen = pick };
                    }
                    return true;

                case "chatlog":
                    // The last 30 chat lines by default.
                    result = TestBridge.ChatLines((int?)args["count"] ?? 30);
                    return true;

                case "catalog":
                    result = Catalog();
                    return true;

                case "validate_content":
                    // Test aid: the content audit
                    result = ValidateContent();
                    return true;

                case "camps":
                    result = CampList();
                    return true;

                case "quests":
                    // npc can be null, passed on as it stands.
                    result = QuestList((string)args["npc"]);
                    return true;

                case "quest":
                    result = QuestAction((string)args["action"], (string)args["id"]);
                    return true;

                case "progress":
                    result = ProgressAction(args);
                    return true;

                case "class_info":
                    result = ClassInfo();
                    return true;

                case "mastery_tree":
                    result = MasteryTree();
                    return true;

                case "mastery_auto":
                    // branch falls back to 0.
                    result = MasteryAuto((int?)args["branch"] ?? 0);
                    return true;

                case "train_all":
                    result = TrainAll();
                    return true;

                case "sim_fight":
                    result = SimFight(args);
                    // From here on cases break instead of returning; the switch then reaches the
                    // shared return true, so the outcome is the same.
                    break;

                case "sim_result":
                    result = SimResult();
                    break;

                case "sim_stop":
                    result = SimStop();
                    break;

                // Only a running simulation is touched: HoldUntil becomes now plus the seconds
                // clamped to 0–30, so asking for 45 holds 30 and the default holds 3; with none
                // running held is false.
                case "sim_hold":
                    // Keep the simulated fight's target held for a few more seconds
                    if (_sim != null)
                        _sim.HoldUntil = Time.time
                            + Mathf.Clamp((float?)args["seconds"] ?? 3f, 0f, 30f);
                    result = new { held = _sim != null };
                    break;

                case "gear_set":
                    {
                        // tier has no fallback and must be present; rarity and focus may be null.
                        var tier = (int)args["tier"];
                        var rarity = (string)args["rarity"];
                        var focus = (string)args["focus"];
                        // A missing seed stays null rather than becoming 0.
                        var seed = (int?)args["seed"];
                        // average is on only for an explicit true.
                        var average = (bool?)args["average"] == true;
                        // The full args go along too, for any further options GearSet reads.
                        result = GearSet(tier, rarity, focus, seed, average, args);
                    }
                    break;

                case "guild":
                    // op is required; arg falls back to "".
                    GuildClient.Request((string)args["op"], (string)args["arg"] ?? "");
                    // The result echoes the op, not any answer to it; guild_state reads the
                    // client's state afterwards.
                    result = new { sent = (string)args["op"] };
                    break;

                case "guild_state":
                    // invite is "from|guild" only while an invite is pending, else null. log keeps
                    // the last count entries, 15 by default: with 40 entries it skips 25, and with
                    // 10 it skips none and returns all 10.
                    result = new
                    {
                        view = GuildClient.State,
                        invite = GuildClient.HasInvite ? $"{GuildClient.InviteFrom}|{GuildClient.InviteGuild}" : null,
                        version = GuildClient.Version,
                        log = GuildClient.Log.Skip(Math.Max(0, GuildClient.Log.Count - ((int?)args["count"] ?? 15))).ToArray(),
                    };
                    break;

                case "guilds":
                    // Both are read from the server side's own guild state.
                    result = new { active = GuildServer.Active, all = GuildServer.All.ToArray() };
                    break;

                case "chars":
                    // The client's character list and selection state
                    result = new
                    {
                        active = CharacterClient.Active,
                        selecting = CharacterClient.Selecting,
                        listReceived = CharacterClient.ListReceived,
                        chosen = CharacterClient.Chosen,
                        message = CharacterClient.Message,
                        lastSaveResult = CharacterClient.LastSaveResult,
                        list = CharacterClient.List,
                        maxSlots = CharacterClient.MaxSlots,
                    };
                    break;

                // class falls back to warrior and model to 0, while hair, beard, the two scale
                // vectors and the last flag are fixed values.
                case "char_create":
                    // Create a character from the bridge — the picker's path, for headless runs
                    CharacterClient.Create((string)args["name"],
                        (string)args["class"] ?? "warrior",
                        (int?)args["model"] ?? 0, "Hair1", "Beard1", Vector3.one, Vector3.one, false);
                    result = new { ok = true };
                    break;

                case "char_select":
                    // Switch to a stored character
                    CharacterClient.Select((string)args["name"]);
                    result = new { ok = true };
                    break;

                case "char_prefer":
                    // Mark a stored character as the preferred one
                    CharacterClient.PreferredCharacter = (string)args["name"];
                    // Reads the property back after setting it.
                    result = new { preferred = CharacterClient.PreferredCharacter };
                    break;

                case "char_delete":
                    // name goes straight through; the result doesn't report whether a character
                    // was deleted.
                    CharacterClient.Delete((string)args["name"]);
                    result = new { ok = true };
                    break;

                case "char_save":
                    CharacterClient.SaveNow();
                    result = new { ok = true };
                    break;

                case "char_records":
                    // Everything the character server holds
                    result = CharacterServer.All.ToArray();
                    break;

                case "sim_breakdown":
                    // The top 30 entries by default.
                    result = ServerSimulation.Breakdown((int?)args["top"] ?? 30);
                    break;

                case "server_perf":
                    result = ServerPerf.Snapshot();
                    break;

                case "gc_status":
                    result = GcPacer.Status();
                    break;

                case "sync_status":
                    result = ParallelSync.Status();
                    break;

                case "spellbook_tab":
                    // tab falls back to 1; the result reads back the tab shown and the general
                    // ability ids.
                    SpellbookPanel.TestOpen((int?)args["tab"] ?? 1);
                    result = new { open = true, tab = SpellbookPanel.Tab,
                        generalIds = SpellbookPanel.GeneralIds() };
                    break;

                // Toggle flips the mode, so it is called only when the asked state differs from
                // the current one; without "on" the call just reads the status.
                case "streamer":
                    // Switch it to the asked state, then read back the filter state
                    if (args["on"] != null && (bool)args["on"] != StreamerMode.On) StreamerMode.Toggle();
                    result = StreamerMode.Status();
                    break;

                // TestNow runs only on an explicit true; the status is read either way.
                case "support_notice":
                    // Status, or open the popup again right now
                    if ((bool?)args["now"] == true) SupportNotice.TestNow();
                    result = SupportNotice.Status();
                    break;

                case "relay_status":
                    result = RelayRange.Status();
                    break;

                case "garbage_fixes_check":
                    // n falls back to 20000.
                    result = GarbageFixes.Check((int?)args["n"] ?? 20_000);
                    break;

                case "zdo_serialize_check":
                    // max falls back to 2000000.
                    result = ZdoFastSerialize.Check((int?)args["max"] ?? 2_000_000);
                    break;

                // A radius starts warming and returns what Start gives; without one the status is
                // read. The object cast lets the two branches share a type.
                case "pregen":
                    // What the cache holds, or start warming it
                    result = args["radius"] != null
                        ? WorldPregen.Start((float)args["radius"])
                        : (object)WorldPregen.Status();
                    break;

                case "client_perf":
                    // Reads the same ServerPerf.Snapshot as server_perf, here on the client's own
                    // process.
                    result = ServerPerf.Snapshot();
                    break;

                case "hud_eitr":
                    // Whether the vanilla Eitr bar is hidden, and how many Eitr bars
                    // the player frame holds
                    {
                        // bar is null when there is no HUD or no vanilla Eitr root.
                        var bar = Hud.instance != null && Hud.instance.m_eitrBarRoot != null
                            ? Hud.instance.m_eitrBarRoot : null;
                        // Searches every descendant of the canvas, inactive ones too, for the
                        // player frame by its exact name.
                        var pf = ValheimMMO.UI.UiKit.Canvas != null
                            ? ValheimMMO.UI.UiKit.Canvas.GetComponentsInChildren<Transform>(true)
                                .FirstOrDefault(t => t.name == "ValheimMMO_PlayerFrame") : null;
                        // eitrHidden is true for a missing bar, a zero scale or an inactive bar.
                        // frameChildrenEitrBars counts transforms under the frame, inactive ones
                        // included, whose name contains "eitr" in any case, and reads -1 when the
                        // frame isn't found, so it differs from a count of 0.
                        result = new
                        {
                            eitrHidden = bar == null || bar.localScale == Vector3.zero
                                || !bar.gameObject.activeInHierarchy,
                            maxEitr = Me.GetMaxEitr(),
                            frameChildrenEitrBars = pf != null
                                ? pf.GetComponentsInChildren<Transform>(true).Count(t =>
                                    t.name.IndexOf("eitr", StringComparison.OrdinalIgnoreCase) >= 0)
                                : -1,
                        };
                    }
                    break;

                case "ui_texts":
                    // Live text on a named panel under our canvas
                    {
                        // The root is matched by exact name against every canvas descendant,
                        // inactive ones too.
                        var wantRoot = (string)args["root"] ?? "";
                        var under = ValheimMMO.UI.UiKit.Canvas != null
                            ? ValheimMMO.UI.UiKit.Canvas.GetComponentsInChildren<Transform>(true)
                                .FirstOrDefault(t => t.name == wantRoot) : null;
                        // Only Text components on active objects that are also enabled are listed;
                        // open shows whether the root itself is active in the hierarchy.
                        result = under == null
                            ? (object)new { foundRoot = false }
                            : new
                            {
                                foundRoot = true,
                                open = under.gameObject.activeInHierarchy,
                                texts = under.GetComponentsInChildren<Text>(false)
                                    .Where(t => t.enabled).Select(t => t.text).ToArray(),
                            };
                    }
                    break;

                case "photo":
                    // Staging for screenshots: HUD, time of day, weather, player and camera
                    {
                        // hud:true shows the HUD, so the user-hidden flag gets the opposite value.
                        if (args["hud"] != null && Hud.instance != null)
                            Hud.instance.m_userHidden = !(bool)args["hud"];
                        // Showcase is set only when given.
                        if (args["showcase"] != null)
                            PartyManager.Showcase = (bool)args["showcase"];
                        // Hour and sky; a negative tod gives the clock back
                        if (EnvMan.instance != null)
                        {
                            // Both sky settings change only when a world environment exists.
                            if (args["tod"] != null)
                            {
                                // A tod of 0 or more turns the debug clock on at that time, for
                                // example 0.5; any negative value turns it off and leaves the
                                // stored time alone.
                                var tod = (float)args["tod"];
                                // The flag is written first so a negative tod still clears it.
                                EnvMan.instance.m_debugTimeOfDay = tod >= 0;
                                if (tod >= 0) EnvMan.instance.m_debugTime = tod;
                            }
                            // env is taken as an environment name and only set, never cleared,
                            // here.
                            if (args["env"] != null)
                                EnvMan.instance.m_debugEnv = (string)args["env"];
                        }

                        // Character: hide it, or face a world direction
                        var photoMe = Me;
                        // hidePlayer:true deactivates the private m_visual object and false brings
                        // it back.
                        if (args["hidePlayer"] != null)
                        {
                            // Read through Traverse, since the field is private.
                            var visual = Traverse.Create(photoMe).Field<GameObject>("m_visual").Value;
                            // A null visual is left alone.
                            if (visual != null) visual.SetActive(!(bool)args["hidePlayer"]);
                        }
                        // yaw is a world heading in degrees around the vertical axis.
                        if (args["yaw"] != null)
                        {
                            // Only the yaw is used; the rotation has no tilt.
                            var look = Quaternion.Euler(0f, (float)args["yaw"], 0f);
                            // The transform turns at once.
                            photoMe.transform.rotation = look;
                            // The private m_lookYaw gets the same rotation, so the stored look
                            // heading agrees with the body.
                            AccessTools.Field(typeof(Player), "m_lookYaw").SetValue(photoMe, look);
                        }
                        // pitch is written as given into the private m_lookPitch field, with no
                        // clamp here.
                        if (args["pitch"] != null)
                            AccessTools.Field(typeof(Player), "m_lookPitch").SetValue(photoMe, (float)args["pitch"]);

                        // Camera: the asked distance lifts the zoom cap if needed
                        if (GameCamera.instance != null)
                        {
                            // Distance applies only when a game camera exists.
                            if (args["distance"] != null)
                            {
                                // The requested zoom distance.
                                var d = (float)args["distance"];
                                // The private zoom cap field.
                                var cap = AccessTools.Field(typeof(GameCamera), "m_maxDistance");
                                // The cap is only ever raised: with a cap of 6 and distance 10 it
                                // becomes 10, while distance 4 leaves the cap at 6.
                                if (cap != null && (float)cap.GetValue(GameCamera.instance) < d)
                                    cap.SetValue(GameCamera.instance, d);
                                // The distance itself is then set, within the possibly raised cap.
                                AccessTools.Field(typeof(GameCamera), "m_distance").SetValue(GameCamera.instance, d);
                            }
                            // fov is written as given.
                            if (args["fov"] != null) GameCamera.instance.m_fov = (float)args["fov"];
                        }
                        // The position is read after any turn, for the result.
                        var p = photoMe.transform.position;
                        // tod here is the debug flag, on or off, not the clock value; env is the
                        // debug environment name.
                        result = new
                        {
                            hud = !Hud.IsUserHidden(),
                            tod = EnvMan.instance?.m_debugTimeOfDay,
                            env = EnvMan.instance?.m_debugEnv,
                            pos = new[] { p.x, p.y, p.z },
                        };
                    }
                    break;

                case "viewpoints":
                // Test aid: high points on a grid around a spot, optionally of one biome.
                    {
                        // x and z are required; y is not used.
                        var at = new Vector3((float)args["x"], 0f, (float)args["z"]);
                        // The grid spans 500 m each way by default.
                        var radius = (float?)args["radius"] ?? 500f;
                        var step = (float?)args["step"] ?? 25f;
                        var biome = (string)args["biome"];
                        // Each dot is x, terrain height, z.
                        var dots = new List<float[]>();
                        // The float step walks from at minus radius to at plus radius: radius 500
                        // and step 25 give about 41 values per axis, so up to about 1681 samples.
                        for (var x = at.x - radius; x <= at.x + radius; x += step)
                            for (var z = at.z - radius; z <= at.z + radius; z += step)
                            {
                                // A biome filter compares the biome's enum name exactly, so the
                                // name must match its case.
                                if (biome != null
                                    && WorldGenerator.instance.GetBiome(x, z, 0.02f, false).ToString() != biome) continue;
                                // Heights come straight from the world generator, so unloaded
                                // areas are sampled too.
                                dots.Add(new[] { x, WorldGenerator.instance.GetHeight(x, z), z });
                            }
                        // then spread out, the highest first
                        var pts = new List<float[]>();
                        // Greedy spread: highest dots first, each kept only if no kept point is
                        // within 50 m by the sum of the x and z gaps.
                        foreach (var v in dots.OrderByDescending(v => v[1]))
                        {
                            // For example, with a point kept at (0, 0), a dot at (30, 15) sums to
                            // 45 and is skipped, while (30, 25) sums to 55 and is kept.
                            if (pts.Any(p => Math.Abs(p[0] - v[0]) + Math.Abs(p[2] - v[2]) < 50d)) continue;
                            pts.Add(v);
                            // count falls back to 8 and is read again on each pass; the loop stops
                            // once that many are kept.
                            if (pts.Count >= ((int?)args["count"] ?? 8)) break;
                        }
                        // The water level comes back alongside the points, so heights can be read
                        // as above or below sea.
                        result = new { water = ZoneSystem.instance.m_waterLevel, points = pts };
                    }
                    break;

                // uncovered falls back to false.
                case "location_audit":
                    // Every spawning location, counted
                    result = LocationReset.Audit((bool?)args["uncovered"] ?? false);
                    break;

                case "location_resets":
                // The location resets near a spot. Test aid.
                    {
                        var at = new Vector3((float)args["x"], 0f, (float)args["z"]);
                        // range falls back to 200 m.
                        result = LocationReset.Near(at, (float?)args["range"] ?? 200f);
                    }
                    break;

                case "craft":
                // Pick a recipe in the open crafting panel by name, set the amount,
                // and press craft.
                    {
                        // The inventory GUI is needed even to set the amount or press craft.
                        var inv = InventoryGui.instance
                                  ?? throw new InvalidOperationException("no inventory");
                        // Without "recipe" the currently chosen recipe stays.
                        if (args["recipe"] != null)
                        {
                            // The private recipe list is read through reflection and used as a
                            // plain IList, since only an index and each element's Recipe property
                            // are needed.
                            var recipes = (IList)AccessTools.Field(
                                typeof(InventoryGui), "m_availableRecipes").GetValue(inv);
                            var want = (string)args["recipe"];
                            int hit = -1;
                            // The first recipe whose name contains the asked text in any case
                            // wins, so "axe" picks whichever axe-named recipe is listed first.
                            for (var k = 0; k < recipes.Count; k++)
                            {
                                // Each element's Recipe property is read through Traverse; null
                                // entries are skipped.
                                var r = Traverse.Create(recipes[k]).Property("Recipe").GetValue<Recipe>();
                                if (r != null && r.name.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0)
                                { hit = k; break; }
                            }
                            // No match throws before anything is selected.
                            if (hit < 0)
                                throw new ArgumentException($"no recipe '{want}' here");
                            // SetRecipe gets the found index and true.
                            AccessTools.Method(typeof(InventoryGui), "SetRecipe")
                                .Invoke(inv, new object[] { hit, true });
                        }
                        // Amount is set after the recipe is chosen, so it applies to the new
                        // selection.
                        if (args["amount"] != null)
                            CraftingPlus.SetAmount((int)args["amount"]);
                        // The press comes last, after recipe and amount, and only for an explicit
                        // true.
                        if ((bool?)args["press"] == true)
                            AccessTools.Method(typeof(InventoryGui), "OnCraftPressed")
                                .Invoke(inv, null);
                        // The crafting state is read after every step.
                        result = CraftingPlus.State(Me);
                    }
                    break;

                case "actionbar2":
                // The second ability row — enable it, bind it, give it abilities,
                // and read back what key each slot shows.
                    {
                        // Enabling is independent of the slot options.
                        if (args["on"] != null)
                            ActionBar.Bar2Enabled = (bool)args["on"];
                        // slot is 1-based: slot 3 binds key index 2 of the second row.
                        if (args["slot"] != null && args["key"] != null)
                            ActionBar.SetKey((int)args["slot"] - 1, ActionBar.KeyBind.Parse((string)args["key"]));
                        // Second-row abilities sit at flat slot 10 plus the 0-based slot, so slot
                        // 3 goes to 12; true marks the entry as an ability.
                        if (args["slot"] != null && args["ability"] != null)
                            ActionBar.SetSlot(Me, 10 + (int)args["slot"] - 1,
                                (string)args["ability"], true);
                        // keys lists the key text of all ten key indexes.
                        result = new
                        {
                            enabled = ActionBar.Bar2Enabled,
                            binding = ActionBar.Binding,
                            keys = Enumerable.Range(0, 10).Select(ActionBar.KeyText).ToArray(),
                        };
                    }
                    break;

                case "actionbars":
                // Bars 1 to 4: enable, lay out, bind a slot (an ability or an item),
                // move, and press them like the real keys do
                    {
                        // bar is 1-based and falls back to 2.
                        var num = (int?)args["bar"] ?? 2;
                        // Anything outside 1 to 4 throws before any change.
                        if (num < 1 || num > 4)
                            throw new ArgumentException("bar: 1 (main) to 4");
                        // bar is now the 0-based index used by every ActionBar call below.
                        var bar = num - 1;

                        // Enable, reset, orientation, scale, lock and position run in this order,
                        // so a reset in the same call comes before the new layout values and does
                        // not wipe them.
                        if (args["on"] != null) ActionBar.SetBarEnabled(bar, (bool)args["on"]);
                        // Reset runs only on an explicit true.
                        if ((bool?)args["reset"] == true) ActionBar.ResetBarLayout(bar);
                        if (args["vertical"] != null) ActionBar.SetBarVertical(bar, (bool)args["vertical"]);
                        if (args["scale"] != null) ActionBar.SetBarScale(bar, (float)args["scale"]);
                        if (args["locked"] != null) ActionBar.SetBarLocked(bar, (bool)args["locked"]);
                        if (args["x"] != null && args["y"] != null)
                            ActionBar.SetBarPosition(bar, (float)args["x"], (float)args["y"]);
                        // The flat slot index is bar times ten plus the 0-based slot: bar 3 slot 5
                        // gives 2 × 10 + 4 = 24. true marks an ability.
                        if (args["slot"] != null && args["ability"] != null)
                            ActionBar.SetSlot(Me, bar * 10 + (int)args["slot"] - 1,
                                (string)args["ability"], true);
                        // The same slot index with false marks an item by prefab name.
                        if (args["slot"] != null && args["prefab"] != null)
                            ActionBar.SetSlot(Me, bar * 10 + (int)args["slot"] - 1,
                                (string)args["prefab"], false);
                        // Keys are set per bar with the 0-based slot.
                        if (args["slot"] != null && args["key"] != null)
                            ActionBar.SetBarKey(bar, (int)args["slot"] - 1,
                                ActionBar.KeyBind.Parse((string)args["key"]));

                        // `press` runs the activation path of a slot
                        var press = args["press"] != null && (bool)args["press"] && args["slot"] != null
                            && ActionBar.TestActivate(Me, bar, (int)args["slot"] - 1);
                        // edit:true starts editing and false ends it; missing leaves it as it is.
                        if (args["edit"] != null)
                        {
                            if ((bool)args["edit"]) ActionBar.StartEdit();
                            else ActionBar.EndEdit();
                        }
                        // The && stops at the first false test, so TestActivate above runs only
                        // for press:true with a slot, and TestDrag here only when dx is given; dy
                        // falls back to 0 and snap to true.
                        var drag = args["dx"] != null && ActionBar.TestDrag(bar,
                            (float)args["dx"], (float)(args["dy"] ?? 0f), (bool?)args["snap"] ?? true);

                        // label is read only when a slot is given, else null.
                        result = new
                        {
                            state = ActionBar.BarState(bar),
                            pressed = press,
                            dragged = drag,
                            label = args["slot"] != null
                                ? ActionBar.TestKeyLabel(bar, (int)args["slot"] - 1) : null,
                        };
                    }
                    break;

                case "ui_audit":
                    result = UiAudit.Run();
                    break;

                case "ui_tree":
                // Dump a UI subtree as lines: names, components, rect and image
                    {
                        // root falls back to keyhints.
                        var which = (string)args["root"] ?? "keyhints";
                        // Written to the shared depth that Walk reads for its indent; the default
                        // 3 dumps the root and three levels below.
                        depth = (int?)args["depth"] ?? 3;
                        // "build" takes the first BuildUi found, inactive ones included;
                        // "container" and "playergrid" take the two inventory grids, and any other
                        // name falls to the build HUD.
                        var root = which == "keyhints" ? KeyHints.instance?.transform
                                 : which == "build" ? UnityEngine.Object.FindObjectsOfType<BuildUi>(true)
                                     .FirstOrDefault()?.transform
                                 : which == "container" ? InventoryGui.instance?.m_container
                                 : which == "playergrid" ? InventoryGui.instance?.m_player
                                 : Hud.instance?.m_buildHud?.transform;
                        if (root == null)
                            throw new ArgumentException("root: keyhints, build or buildhud");
                        // Walk appends to lines, so it must be created first.
                        lines = new List<string>();
                        // Starts at the root with the full depth left.
                        Walk(root, depth);
                        result = lines;
                    }
                    break;

                case "piece_info":
                    {
                        // A missing prefab becomes "", which fails the lookup below.
                        var prefab = (string)args["prefab"] ?? "";
                        // Throws when the prefab doesn't exist or has no Piece component.
                        var piece = ZNetScene.instance?.GetPrefab(prefab)?.GetComponent<Piece>()
                                    ?? throw new ArgumentException($"no piece '{prefab}'");
                        result = new
                        {
                            name = piece.m_name,
                            enabled = piece.m_enabled,
                            station = piece.m_craftingStation != null ? piece.m_craftingStation.name : null,
                            resources = piece.m_resources.Select(r => new
                            {
                                item = r.m_resItem != null ? r.m_resItem.name : null,
                                amount = r.m_amount,
                                recover = r.m_recover,
                            }).ToArray(),
                        };
                    }
                    break;

                case "nobuild":
                // The no-build area and camp at a spot (or where the player stands),
                // with the placement ghost and its status
                    {
                        var me = Me;
                        // x and z are taken on the player's own height; without x the player's
                        // position is used.
                        var at = args["x"] != null
                            ? new Vector3((float)args["x"], me.transform.position.y, (float)args["z"])
                            : me.transform.position;
                        // The camp and the no-build area are looked up separately, so a spot can
                        // be in one, both or neither.
                        var camp = CampNoBuild.CampAt(at);
                        var area = CampNoBuild.AreaAt(at);
                        // The private placement ghost is read through Traverse, and is null when
                        // nothing is being placed.
                        var ghost = Traverse.Create(me).Field<GameObject>("m_placementGhost").Value;
                        // Radii and distance read 0 and names null when nothing is found;
                        // campDistance is flat, ignoring height.
                        result = new
                        {
                            area = area != null ? area.Name : null,
                            areaId = area != null ? area.Id : null,
                            areaRadius = area != null ? area.Radius : 0f,
                            areas = CampNoBuild.Areas.Count,
                            camp = camp != null ? camp.Name : null,
                            campRadius = camp != null ? CampNoBuild.RadiusOf(camp) : 0f,
                            campDistance = camp != null ? Utils.DistanceXZ(camp.Position, at) : 0f,
                            ghost = ghost != null
                                ? new[] { ghost.transform.position.x, ghost.transform.position.z } : null,
                            status = Traverse.Create(me).Field("m_placementStatus").GetValue()?.ToString(),
                            camps = Camps.All.Select(c => new
                            {
                                id = c.Id,
                                name = c.Name,
                                x = c.Position.x,
                                z = c.Position.z,
                                radius = CampNoBuild.RadiusOf(c),
                            }).ToArray(),
                        };
                    }
                    break;

                case "pvp_trading":
                // Feed kills and finished matches to the win-trading check, read its findings
                    {
                        // Reset first, so the findings reflect only what this call feeds in.
                        WinTrading.Reset();
                        // Each kill is a two-element array whose first and second strings become
                        // one key/value pair.
                        if (args["kills"] is JArray kills)
                            WinTrading.CheckKills(kills.Select(k =>
                                new KeyValuePair<string, string>((string)k[0], (string)k[1])));
                        // Each match is fed in order, ending the match as soon as it is read.
                        if (args["matches"] is JArray matches)
                            foreach (var match in matches)
                            {
                                // Each player row is [name, team, kills, objectives].
                                var players = ((JArray)match["players"]).Select(p => new WinTrading.Entry
                                {
                                    Name = (string)p[0],
                                    Team = (int)p[1],
                                    Kills = (int)p[2],
                                    Objectives = (int)p[3],
                                }).ToList();
                                // Every match is named "test"; share falls back to 0.3.
                                WinTrading.OnMatchEnd("test", (int)match["winner"], players,
                                    (float?)match["share"] ?? 0.3f);
                            }
                        // Findings are copied after all input is fed in.
                        result = WinTrading.Findings.ToArray();
                    }
                    break;

                case "achievements":
                    {
                        // Reset only on an explicit true, before the state is read.
                        if ((bool?)args["reset"] == true) Achievements.Reset(Me);
                        // points, earned and counters are read after any reset.
                        var state = Achievements.Of(Me);
                        result = new
                        {
                            points = Achievements.Points(Me),
                            earned = state.Earned.Keys.ToArray(),
                            counters = state.Counters,
                            total = Achievements.All.Count,
                        };
                    }
                    break;

                case "nobuild_test":
                    result = CampNoBuild.TestOp((string)args["op"], args);
                    break;

                // keys is optional and passed as null when missing.
                case "nobuild_dump":
                // What the registry returns from storage for the given keys
                    result = NoBuildRestore.Dump(args["keys"]?.ToObject<string[]>());
                    break;

                case "nobuild_restore":
                // The restore for real — a dry run by default
                    {
                        // A dry run unless dryRun:false is given; strict and force fall back to
                        // false.
                        var notReally = (bool?)args["dryRun"] ?? true;
                        var strict = (bool?)args["strict"] ?? false;
                        // The three flags go through in this order.
                        result = NoBuildRestore.Restore(notReally, strict,
                            (bool?)args["force"] ?? false);
                    }
                    break;

                case "nobuild_scan":
                // Test aid: the scan, on demand
                    result = CampNoBuild.ScanNow();
                    break;

                case "nobuild_spare":
                // Operator exception for one object near an area
                    CampNoBuild.Spare(ParseZdo((string)args["zdo"]));
                    // Echoes the text given rather than the parsed id.
                    result = new { spared = (string)args["zdo"] };
                    break;

                case "zdos_near":
                    {
                        // x and z are required; height is ignored.
                        var at = new Vector3((float)args["x"], 0f, (float)args["z"]);
                        // r falls back to 10 m.
                        var r = (float?)args["r"] ?? 10f;
                        var list = new List<ZDO>();
                        // Collects objects from the sectors FindSectorObjects returns around the
                        // point's zone.
                        ZDOMan.instance.FindSectorObjects(
                            ZoneSystem.GetZone(at), new SimulationDistance(1, 0, false), list, null);
                        // Keeps those within r metres on the flat plane and reports at most 40; a
                        // prefab with no known name shows its hash.
                        result = list
                            .Where(z => z.GetPosition().FlatDistanceTo(at) <= r)
                            .Select(z => new
                            {
                                prefab = ZNetScene.instance.GetPrefab(z.GetPrefab())?.name ?? z.GetPrefab().ToString(),
                                creator = z.GetLong(ZDOVars.s_creator, 0L),
                                zdo = z.m_uid.ToString(),
                                x = Math.Round(z.GetPosition().x, 1),
                                y = Math.Round(z.GetPosition().y, 1),
                                z = Math.Round(z.GetPosition().z, 1),
                            }).Take(40).ToArray();
                    }
                    break;

                case "nobuild_place":
                // Does placing the selected piece go through here?
                    result = new { ok = Me.TryPlacePiece(Me.GetSelectedPiece()) };
                    break;

                case "piece_select":
                // Select a build piece by prefab name
                    {
                        var prefab = (string)args["prefab"] ?? "";
                        // Throws when the prefab doesn't exist or has no Piece component.
                        var piece = ZNetScene.instance?.GetPrefab(prefab)?.GetComponent<Piece>()
                                    ?? throw new ArgumentException($"no piece '{prefab}'");
                        // Reports SetSelectedPiece's own answer.
                        result = new { selected = Me.SetSelectedPiece(piece) };
                    }
                    break;

                case "bug_open":
                // Open the bug/feature report window
                    BugReportWindow.Begin();
                    result = new { ok = true };
                    break;

                case "bug_state":
                    result = BugReportWindow.TestState();
                    break;

                case "bug_close":
                    BugReportWindow.Close();
                    result = BugReportWindow.TestState();
                    break;

                case "bug_fill":
                // Put text into the report window's boxes
                    BugReportWindow.TestFill((string)args["title"], (string)args["text"]);
                    result = BugReportWindow.TestState();
                    break;

                case "bug_send":
                    // Send a report with a category, optionally with screenshot and log
                    {
                        var title = (string)args["title"];
                        var text = (string)args["text"];
                        // category falls back to 0.
                        var cat = (int?)args["category"] ?? 0;
                        // shot and log both fall back to true, so a plain send includes the
                        // screenshot and the log.
                        var pad = (bool?)args["shot"] ?? true;
                        var log = (bool?)args["log"] ?? true;
                        result = new
                        {
                            sent = BugReportWindow.TestSend(title, text, cat, pad, log),
                        };
                    }
                    break;

                case "ui_sprites":
                // For every Image under the named root, grouped by sprite: count, size,
                // color and type — or, for "path", the chain of transforms above a
                // build tag button
                    {
                        var which = (string)args["root"] ?? "build";
                        // "path" is a separate mode that ends early with its own result.
                        if (which == "path")
                        {
                            // Every transform from a BuildUiTagButton up to its canvas
                            var button = UnityEngine.Object.FindObjectsOfType<BuildUiTagButton>()
                                .FirstOrDefault(t => t.gameObject.activeInHierarchy);
                            // The first entry is the button itself and the last is the topmost
                            // parent.
                            var path = new List<string>();
                            // With no active tag button, at starts null and the path comes back
                            // empty.
                            var at = button != null ? button.transform : null;
                            // Climbs parent by parent until there is none.
                            while (at != null)
                            {
                                // Each entry is name[component types], for example
                                // "Button[RectTransform,Image]".
                                path.Add($"{at.name}[{string.Join(",", at.GetComponents<Component>().Select(c => c.GetType().Name))}]");
                                at = at.parent;
                            }
                            result = path;
                            // Leaves the switch at once, the same as the break at the end of this
                            // case.
                            break;
                        }

                        // "keyhints" and "build" pick those roots; any other name, "hud" included,
                        // uses the HUD.
                        var root = which == "keyhints" ? KeyHints.instance?.transform
                                 : which == "build" ? UnityEngine.Object.FindObjectsOfType<BuildUi>(true)
                                     .FirstOrDefault()?.transform
                                 : Hud.instance?.transform;
                        if (root == null) throw new ArgumentException(
                            "root: build, keyhints or hud (and open it first)");

                        // With active:true every Image counts, inactive ones too; by default only
                        // those active in the hierarchy.
                        var active = (bool?)args["active"] ?? false;
                        // Images are grouped by sprite name, "(none)" for an empty sprite, with up
                        // to 12 parts listed per group and the largest groups first.
                        result = root.GetComponentsInChildren<Image>(true)
                            .Where(i => active || i.gameObject.activeInHierarchy)
                            .GroupBy(i => i.sprite != null ? i.sprite.name : "(none)")
                            .Select(g => new
                            {
                                sprite = g.Key,
                                count = g.Count(),
                                firstName = g.First().name,
                                size = g.First().rectTransform.rect.size.ToString(),
                                parts = g.Take(12).Select(i =>
                                    $"{(i.transform.parent != null ? i.transform.parent.name + "/" : "")}{i.name} " +
                                    $"{i.rectTransform.rect.size} #{ColorUtility.ToHtmlStringRGBA(i.color)} " +
                                    $"{i.type}").ToArray(),
                            })
                            .OrderByDescending(x => x.count)
                            .ToArray();
                    }
                    break;

                case "ui_show":
                // Show or hide a vanilla panel: the F2 connect panel, the console or
                // the build menu
                    {
                        // on falls back to true.
                        var on = (bool?)args["on"] ?? true;
                        var panel = (string)args["panel"] ?? "";
                        // A panel whose instance is missing falls through to the else and throws,
                        // like an unknown name: "f2" with no connect panel fails.
                        if (panel == "f2" && ConnectPanel.instance != null)
                            ConnectPanel.instance.m_connectRoot.gameObject.SetActive(on);
                        else if (panel == "console" && global::Console.instance != null)
                            global::Console.instance.m_chatWindow.gameObject.SetActive(on);
                        else if (panel == "build" && Hud.instance != null)
                        {
                            // TogglePieceSelection flips the menu, so it runs only when the
                            // current visibility differs from the asked one.
                            if (Hud.IsPieceSelectionVisible() != on) Hud.instance.TogglePieceSelection();
                        }
                        else
                            throw new ArgumentException("panel: f2, console or build");
                        result = new { panel, on };
                    }
                    break;

                case "chat_line":
                    // Test/human aid: put one line in this client's chat window
                    ClientChat.Show(new List<string>(), (string)args["color"] ?? "#ffffff",
                        (string)args["text"] ?? "");
                    // The line goes only to this client's window; color falls back to white and
                    // text to "".
                    result = new { shown = true };
                    break;

                // The crafting pane toggles only when the asked state differs, since
                // ToggleCrafting flips it.
                case "bags":
                // Toggle the crafting pane and describe the bag and chest layouts
                    if (args["crafting"] != null && (bool)args["crafting"] != BagLayout.CraftingOpen)
                        BagLayout.ToggleCrafting();
                    result = new { payload = BagLayout.Describe(), tabs = ChestDock.Describe() };
                    break;

                case "afk_idle":
                    // Test aid: set how long this client has been idle
                    RealmRules.SetIdleForTests((float?)args["seconds"] ?? 0f);
                    result = new { ok = true };
                    break;

                case "afk_state":
                    result = RealmRules.AfkState();
                    break;

                case "maintenance":
                // Plan or set maintenance, or read its state. Test aid: testAdmin
                // overrides the admin list.
                    {
                        // A given testAdmin always empties the list first; "" leaves it empty, and
                        // any other name becomes its only entry.
                        if (args["testAdmin"] != null)
                        {
                            RealmRules.TestAdmins.Clear();
                            if ((string)args["testAdmin"] != "")
                                RealmRules.TestAdmins.Add((string)args["testAdmin"]);
                        }
                        // at takes precedence and plans ahead; otherwise on sets maintenance now
                        // with a 120-second warning by default; with neither the current state is
                        // read. The object casts let the three branches share a type.
                        result = args["at"] != null
                                     ? (object)RealmRules.PlanMaintenance((long)args["at"],
                                         (string)args["message"] ?? "",
                                         (bool?)args["reopenOnUpdate"] ?? false)
                               : args["on"] != null
                                     ? RealmRules.SetMaintenance((bool)args["on"],
                                         (string)args["message"] ?? "",
                                         (int?)args["warnSeconds"] ?? 120,
                                         (bool?)args["reopenOnUpdate"] ?? false)
                                     : (object)RealmRules.Maintenance;
                    }
                    break;

                case "access":
                // The admin-managed access list, through the same entry the server exposes.
                // Test aid: `testAdmin` overrides who counts as an admin for this call.
                    {
                        // Same testAdmin handling as maintenance.
                        if (args["testAdmin"] != null)
                        {
                            RealmRules.TestAdmins.Clear();
                            if ((string)args["testAdmin"] != "")
                                RealmRules.TestAdmins.Add((string)args["testAdmin"]);
                        }
                        // by names who the change is recorded under, "test bridge" by default.
                        var by = (string)args["by"] ?? "test bridge";
                        // op falls back to "state"; an unknown op also falls to the default state
                        // read.
                        switch ((string)args["op"] ?? "state")
                        {
                            case "add":    result = RealmAccess.Add(RealmAccess.Accounts(args),
                                               (string)args["note"], (string)args["source"], by); break;
                            case "remove": result = RealmAccess.Remove(RealmAccess.Accounts(args),
                                               (string)args["source"], by, null); break;
                            case "mode":   result = RealmAccess.SetMode((string)args["mode"],
                                               (string)args["message"], by); break;
                            // The last 50 audit rows by default.
                            case "audit":  result = RealmAccess.AuditTail((int?)args["limit"] ?? 50); break;
                            case "refuse": result = new { wasListed = RealmAccess.Refuse(
                                               (string)args["account"]) }; break;
                            // The plain state read.
                            default:       result = RealmAccess.State(null, 0, 1000, null); break;
                        }
                    }
                    break;

                // With a local player the client's own log is returned; without one the recent
                // deaths from the feed, with no player context.
                case "deathfeed":
                    // The death feed: this client's log, or the recent deaths without a player
                    result = Player.m_localPlayer != null
                        ? (object)new { log = DeathFeed.Log.ToArray() }
                        : new { recent = DeathFeed.Since(0, 100).ToArray() };
                    break;

                // InCombat runs before why is read, since an object initializer sets its members
                // in the order written, so combatWhy holds its out value.
                case "effects":
                // Test aid: the packed status effects and the combat state
                    result = new
                    {
                        pack = LogoutGuard.Pack(Me),
                        inCombat = LogoutGuard.InCombat(Me, out var combatWhy),
                        why = combatWhy,
                    };
                    break;

                case "effect_add":
                // Test aid: restore a buff, or add a named status effect (with
                // damage for poison and burning)
                    {
                        // Both paths act on the local player.
                        var actor = Me;
                        // buff builds a "buff:<id>:<seconds>:<prefab>" string for Restore, with
                        // seconds in invariant culture so the decimal mark is always "."; buff "x"
                        // with the defaults gives "buff:x:120:".
                        if (args["buff"] != null)
                            LogoutGuard.Restore(actor, $"buff:{(string)args["buff"]}:" +
                                $"{((float?)args["seconds"] ?? 120f).ToString(System.Globalization.CultureInfo.InvariantCulture)}:" +
                                $"{(string)args["prefab"]}");
                        else
                        {
                            // The name is hashed with GetStableHashCode into a status effect id;
                            // AddStatusEffect returns the added effect.
                            var se = actor.GetSEMan().AddStatusEffect(StringExtensionMethods.GetStableHashCode((string)args["name"]), true);
                            // Extra damage only applies to poison and burning effects; other types
                            // ignore it.
                            if (se is SE_Poison poison && args["damage"] != null)
                                poison.AddDamage((float)args["damage"]);
                            if (se is SE_Burning burn && args["damage"] != null)
                                burn.AddFireDamage((float)args["damage"]);
                        }
                        // Packs again after the change, so the result shows the new effect.
                        result = new { pack = LogoutGuard.Pack(actor) };
                    }
                    break;

                // timer:true leaves the countdown running; by default an open countdown is
                // finished at once.
                case "menu_logout":
                    // Press Yes on the logout confirm
                    Menu.instance.OnLogoutYes();
                    // The logout waits for the countdown; unless timer is true,
                    // finish it at once for an unattended run.
                    if (!((bool?)args["timer"] ?? false) && LogoutTimer.IsOpen)
                        LogoutTimer.TestFinish();
                    // The timer state is read after any finish.
                    result = new { ok = true, timer = LogoutTimer.TestState() };
                    break;

                case "location_damage":
                case "location_objects":
                    {
                        // The two verbs share the location lookup; cmd picks the action after it.
                        var at = new Vector3((float)args["x"], 0f, (float)args["z"]);
                        // The nearest location within 120 m by default; none throws.
                        var proxy = LocationReset.NearestProxy(at, (float?)args["range"] ?? 120f)
                                    ?? throw new ArgumentException("no location there");
                        // location_damage breaks 5 objects by default and reports how many.
                        if (cmd == "location_damage")
                            result = new { ruined = LocationReset.Damage(proxy, (int?)args["count"] ?? 5) };
                        else
                        {
                            // Collect gathers the location's parts once, and every count below
                            // reads that one gathering.
                            var f = LocationReset.Collect(proxy);
                            // ore keeps parts whose prefab hash is in the ore set. inBlocks and
                            // outside count other non-creature, non-ambient parts by prefab, split
                            // by whether they are inside. insideStill counts item drops inside
                            // with crafter id 0.
                            result = new
                            {
                                location = f.Location?.m_prefab.name,
                                problem = f.Problem,
                                blocked = f.Blocked,
                                radius = f.Radius,
                                ore = f.Parts
                                    .Where(p => ResourceRefresh.OreSet().Contains(p.Zdo.GetPrefab()))
                                    .Select(p => new { p.Prefab, x = p.Zdo.GetPosition().x,
                                        y = p.Zdo.GetPosition().y, z = p.Zdo.GetPosition().z, p.Inside })
                                    .ToArray(),
                                hasInterior = f.HasInterior,
                                playerPieces = f.PlayerPieces.Count,
                                kept = f.Kept,
                                inBlocks = f.Parts.Where(p => p.Inside && !p.Creature && !p.Ambient)
                                    .GroupBy(p => p.Prefab).ToDictionary(g => g.Key, g => g.Count()),
                                outside = f.Parts.Where(p => !p.Inside && !p.Creature && !p.Ambient)
                                    .GroupBy(p => p.Prefab).ToDictionary(g => g.Key, g => g.Count()),
                                creaturesTotal = f.Parts.Count(p => p.Creature),
                                // loose items left inside that nobody crafted
                                insideStill = f.Parts.Count(p => p.Inside && !p.Creature
                                    && p.Zdo.GetLong(ZDOVars.s_crafterID, 0L) == 0L
                                    && ZNetScene.instance.GetPrefab(p.Zdo.GetPrefab())
                                        ?.GetComponent<ItemDrop>() != null),
                                keepAwayMetres = LocationReset.KeepAwayMetres,
                            };
                        }
                    }
                    break;

                case "location_reset":
                    // Re-run the reset now, regardless of the age gate - for testing
                    // and for restoring a single broken location
                    {
                        // x and z name a spot; the nearest location within range is reset.
                        var at = new Vector3((float)args["x"], 0f, (float)args["z"]);
                        // Range falls back to 120 m; none throws.
                        var proxy = LocationReset.NearestProxy(at, (float?)args["range"] ?? 120f)
                                    ?? throw new ArgumentException("no location there");
                        // Reset returns null on success or the reason it stopped; kept comes
                        // through its out value.
                        var why = LocationReset.Reset(proxy, true, out var kept);
                        // keptCreatures comes from LastKept after the run; key is derived from the
                        // proxy's position.
                        result = new { ok = why == null, why, kept,
                            keptCreatures = LocationReset.LastKept,
                            location = LocationReset.LocationOf(proxy)?.m_prefab.name,
                            key = LocationReset.Key(proxy.GetPosition()) };
                    }
                    break;

                case "location_loot":
                    // Loot, containers, spawners and creatures of one location
                    {
                        // Same lookup as the other location verbs.
                        var at = new Vector3((float)args["x"], 0f, (float)args["z"]);
                        var proxy = LocationReset.NearestProxy(at, (float?)args["range"] ?? 120f)
                                    ?? throw new ArgumentException("no location there");
                        // One Collect feeds all the counts below.
                        var f = LocationReset.Collect(proxy);
                        // radius is the interior reach, 0 when the location is unknown; containers
                        // also look in child objects, while spawners check only the root; heldGold
                        // reads InteriorSpawnGuard.Held.
                        result = new
                        {
                            location = f.Location?.m_prefab.name,
                            problem = f.Problem, blocked = f.Blocked,
                            radius = f.Location != null ? LocationReset.InteriorReach(f.Location) : 0f,
                            loot = f.Parts.Count(p => !p.Creature
                                && LocationReset.IsLoot(p.Zdo)),
                            lootInside = f.Parts.Count(p => p.Inside && !p.Creature
                                && LocationReset.IsLoot(p.Zdo)),
                            containers = f.Parts.Count(p => ZNetScene.instance.GetPrefab(
                                p.Zdo.GetPrefab())?.GetComponentInChildren<Container>() != null),
                            spawners = f.Parts.Count(p => ZNetScene.instance.GetPrefab(
                                p.Zdo.GetPrefab())?.GetComponent<CreatureSpawner>() != null),
                            creatures = f.Parts.Count(p => p.Creature),
                            heldGold = InteriorSpawnGuard.Held,
                        };
                    }
                    break;

                case "location_sweep":
                    // Sweep the locations with a prefab prefix; a dry run by default
                    {
                        // prefix falls back to TrollCave.
                        var prefix = (string)args["prefix"] ?? "TrollCave";
                        var dryRun = (bool?)args["dryRun"] ?? true;
                        var loose = (bool?)args["loose"] ?? true;
                        var radius = (float?)args["radius"] ?? 40f;
                        var markDue = (bool?)args["markDue"] ?? true;
                        var strict = (bool?)args["strict"] ?? false;
                        // A dry run by default; loose and markDue default true, strict and force
                        // false, radius 40 m.
                        result = LocationReset.Sweep(prefix, dryRun, loose, radius, markDue, strict,
                            (bool?)args["force"] ?? false);
                    }
                    break;

                case "logout":
                    // Leave the world for the menu
                    if (Game.instance == null) throw new InvalidOperationException("not in a world");
                    // Logout leaves the world for the menu.
                    Game.instance.Logout();
                    result = new { ok = true };
                    break;

                // Sum builds a summary from JSON with defaults of level 1, no xp, no gold, empty
                // class and no quests done; a missing quests array becomes empty.
                case "ac_savecheck":
                    {
                        // Compare two save summaries the way the save check does.
                        SaveSummary Sum(JToken t) => new SaveSummary
                        {
                            Level = (int?)t["level"] ?? 1,
                            Xp = (long?)t["xp"] ?? 0,
                            Gold = (long?)t["gold"] ?? 0,
                            ClassId = (string)t["class"] ?? "",
                            QuestsDone = new HashSet<string>(((JArray)t["quests"] ?? new JArray()).Select(x => (string)x)),
                        };

                        // Both summaries use the same builder.
                        var before = Sum(args["before"]);
                        // now is the later save.
                        var now = Sum(args["now"]);
                        // QuestCredit runs first and its two out values go into the result beside
                        // credible.
                        AntiCheat.QuestCredit(before, now, out var storedRewards, out var rewardedXp, (string)args["name"]);

                        // credible is CheckSave's answer for the pair, with seconds falling back
                        // to 60 and the earlier class; no bucket is passed here.
                        result = new
                        {
                            credible = AntiCheat.CheckSave(
                                before, now, (float?)args["seconds"] ?? 60f, before.ClassId,
                                0, 0, 0, 0, null, (string)args["name"]),
                            storedRewards, rewardedXp,
                        };
                    }
                    break;

                case "ac_savebucket":
                    {
                        // A sequence of saves through one bucket. The stored snapshot
                        // advances only on accepted saves.
                        var bucket = new SaveBucket();
                        // A missing base becomes an empty object, so every field takes its
                        // default.
                        var b = (JToken)(args["base"] ?? new JObject());
                        // acceptedNow is the baseline each step is checked against.
                        var acceptedNow = new SaveSummary
                        {
                            Level = (int?)b["level"] ?? 1, Xp = (long?)b["xp"] ?? 0,
                            Gold = (long?)b["gold"] ?? 0, ClassId = (string)b["class"] ?? "",
                        };
                        // The simulated clock starts at 1000 and each step adds its gap: gaps 60
                        // then 30 refill at 1060 and then 1090.
                        var t = 1000f;
                        var results = new List<object>();
                        // steps is required.
                        foreach (var st in (JArray)args["steps"])
                        {
                            // gap falls back to 60 seconds.
                            var gap = (float?)st["gap"] ?? 60f;
                            t += gap;
                            // Each field the step omits is copied from the accepted baseline; xp
                            // and class always come from it.
                            var now = new SaveSummary
                            {
                                Level = (int?)st["level"] ?? acceptedNow.Level,
                                Xp = acceptedNow.Xp,
                                Gold = (long?)st["gold"] ?? acceptedNow.Gold,
                                ClassId = acceptedNow.ClassId,
                                EpicItems = (int?)st["epics"] ?? acceptedNow.EpicItems,
                                RareItems = (int?)st["rares"] ?? acceptedNow.RareItems,
                            };
                            // The bucket refills to the new clock before the check.
                            bucket.Refill(t);
                            // The step is checked against the last accepted save, with the bucket
                            // passed along.
                            var why = AntiCheat.CheckSave(acceptedNow, now, gap,
                                acceptedNow.ClassId, 0, 0, 0, 0, bucket, null);
                            // Only an accepted step commits the bucket and becomes the new
                            // baseline, so a rejected step leaves the next one checked against the
                            // same old save.
                            if (why == null) { bucket.Commit(); acceptedNow = now; }
                            // why is null for an accepted step.
                            results.Add(new { gap, why });
                        }
                        result = new { results };
                    }
                    break;

                case "ac_test":
                    {
                        // Test aid: flip server toggles in-process and recheck peers
                        if ((bool?)args["reset"] == true)
                        {
                            // reset clears the overrides to null and empties the revoked set
                            // before any new value is applied, so reset and learn in one call ends
                            // with learn set.
                            AntiCheat.TestLearn = null;
                            AntiCheat.TestAllowBridge = null;
                            AntiCheat.TestRevoked.Clear();
                        }
                        // learn and bridge are set only when given.
                        if (args["learn"] != null) AntiCheat.TestLearn = (bool)args["learn"];
                        if (args["bridge"] != null) AntiCheat.TestAllowBridge = (bool)args["bridge"];
                        // revoke matches approved file names by substring in any case and adds
                        // their keys; ToList gathers the matches first.
                        if (args["revoke"] != null)
                            foreach (var f in AntiCheat.ApprovedFiles
                                .Where(f => f.Value.IndexOf((string)args["revoke"], StringComparison.OrdinalIgnoreCase) >= 0).ToList())
                                AntiCheat.TestRevoked.Add(f.Key);
                        // recheck is either "all" or a player name.
                        if (args["recheck"] != null)
                        {
                            var who = (string)args["recheck"];
                            // "all" passes 0 to Recheck; otherwise each peer whose name matches in
                            // any case is rechecked by its id.
                            if (who == "all") AntiCheat.Recheck(0);
                            else foreach (var p in ZNet.instance.GetPeers()
                                .Where(p => string.Equals(p.m_playerName, who, StringComparison.OrdinalIgnoreCase)))
                                AntiCheat.Recheck(p.m_uid);
                        }
                        // The log is read from the anticheat.log file under BepInEx's config
                        // folder.
                        var logTail = Path.Combine(Paths.ConfigPath, "ValheimMMO", "anticheat.log");
                        // lastLog keeps the final 10 lines in their file order, reversing twice,
                        // or an empty array when the file is missing.
                        result = new
                        {
                            learn = AntiCheat.TestLearn,
                            bridge = AntiCheat.TestAllowBridge,
                            revoked = AntiCheat.TestRevoked.Count,
                            fileNames = AntiCheat.ApprovedFiles.Select(f => f.Value).ToArray(),
                            peers = ZNet.instance.GetPeers().Select(p => new
                            {
                                name = p.m_playerName,
                                verified = AntiCheat.IsVerified(p.m_uid),
                            }).ToArray(),
                            lastLog = File.Exists(logTail)
                                ? File.ReadAllLines(logTail).Reverse().Take(10).Reverse().ToArray() : new string[0],
                        };
                    }
                    break;

                case "ac_timeline":
                // What the admins see — the server's own record of an account
                    result = AntiCheatTimeline.AdminTimeline(
                        (string)args["name"], (string)args["account"],
                        (int?)args["limit"] ?? 300, (int?)args["days"] ?? 90,
                        (int?)args["window"] ?? 7);
                    break;

                case "ac_flags":
                // The flagged accounts
                    result = AntiCheatTimeline.AdminFlags(
                        (int?)args["days"] ?? 7, (int?)args["limit"] ?? 100,
                        (bool?)args["all"] ?? false);
                    break;

                case "ac_timeline_test":
                // Test aid: the timeline in-process — recording on every save, entries
                // and notes by hand, pruning by days, erasure by account
                    {
                        // The every-save flag changes only when given.
                        if (args["every"] != null)
                            AntiCheatTimeline.TestEverySave = (bool)args["every"];
                        // Counts the rows appended in this call.
                        var added = 0;
                        // Rows that aren't JSON objects are skipped; a missing add list means
                        // none.
                        foreach (var row in ((args["add"] as JArray) ?? new JArray()).OfType<JObject>())
                        {
                            // Each row is read as a timeline entry by field name.
                            var e = row.ToObject<AntiCheatTimeline.Entry>();
                            // ago sets the time to that many seconds before now: ago 3600
                            // backdates the entry one hour.
                            if (row["ago"] != null) e.T = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - (long)row["ago"];
                            AntiCheatTimeline.TestAppend(e);
                            added++;
                        }
                        // A note's kind falls back to "flag" and its reason to "test".
                        if (args["note"] is JObject n)
                            AntiCheatTimeline.Note((string)n["kind"] ?? "flag", (string)n["account"],
                                (string)n["name"], (string)n["why"] ?? "test");
                        // prune_days removes entries older than now minus that many days, 0 pruned
                        // when absent.
                        var pruned = args["prune_days"] != null
                            ? AntiCheatTimeline.PruneOlderThan(DateTime.UtcNow.AddDays(-(int)args["prune_days"])) : 0;
                        // erase removes one account's entries, 0 when absent.
                        var erased = args["erase"] != null
                            ? AntiCheatTimeline.EraseAccount((string)args["erase"]) : 0;
                        result = new { added, pruned, erased,
                            everySave = AntiCheatTimeline.TestEverySave };
                    }
                    break;

                case "ac_fake_tool":
                // Report a tool name for the next check
                    AntiCheat.TestFakeTool = (string)args["name"];
                    result = new { tool = AntiCheat.TestFakeTool };
                    break;

                case "ac_qol":
                    {
                        // Test aid: drive the wand rate check and read the counters
                        var bursts = 0;
                        // Drives wand_burst calls at times k × dt: 5 calls with dt 0.1 land at 0,
                        // 0.1, 0.2, 0.3 and 0.4; each the check rejects counts as dropped.
                        for (var k = 0; k < ((int?)args["wand_burst"] ?? 0); k++)
                            if (AntiCheat.WandTooFast(-7, k * ((float?)args["dt"] ?? 0.1f)))
                                bursts++;
                        // burstDropped counts only this call's drops; the other fields are the
                        // running counters and limits.
                        result = new
                        {
                            allowed = AntiCheat.WandShotsAllowed,
                            dropped = AntiCheat.WandDropped,
                            burstDropped = bursts,
                            limit = AntiCheat.FootSpeedLimit,
                            reports = AntiCheat.FootReports,
                            buildLimit = AntiCheat.BuildDistanceLimit,
                            buildRemoved = AntiCheat.BuildRemoved,
                        };
                    }
                    break;

                case "char_trust":
                // Let the next save of a stored character through
                    result = new { ok = CharacterServer.TrustNextSave((string)args["name"]) };
                    // Reports TrustNextSave's own answer.
                    break;

                case "messages":
                    // The last 20 messages by default: with 50 it skips 30, with 5 none.
                    result = Messages.Skip(Math.Max(0, Messages.Count - ((int?)args["count"] ?? 20))).ToArray();
                    break;

                case "bridge_handlers":
                    // The names of the registered handlers.
                    result = HandlerNames.ToArray();
                    break;

                default:
                    // Unknown verbs pass on with result and args, and the handlers' answer, false
                    // included, is returned as it stands.
                    return DispatchToHandlers(cmd, args, out result);
            }

            // Reached by every case that breaks.
            return true;
            // Walk writes one row per transform into the shared lines, indented by two spaces per
            // level: with depth 3 the root is at 0, a child at 2 and a grandchild at 4 spaces; the
            // recursion stops when left is 0, so depth 3 shows four levels.
            void Walk(Transform t, int left)
            {
                // rt is null for a plain Transform, which leaves out the rect part of the row.
                var rt = t as RectTransform;
                // RectTransform and CanvasRenderer are left out of the component list, since
                // nearly every UI object carries them.
                var comps = string.Join(",", t.GetComponents<Component>()
                    .Select(c => c.GetType().Name)
                    .Where(tr => tr != "RectTransform" && tr != "CanvasRenderer"));
                // Each row is the name, " (off)" if the object itself is inactive, the other
                // components, the anchors, pivot, position, size and scale for a rect, and the
                // sprite, color and type of any Image.
                lines.Add($"{new string(' ', 2 * (depth - left))}{t.name}{(t.gameObject.activeSelf ? "" : " (off)")} [{comps}]" +
                          (rt != null ? $" a{rt.anchorMin}-{rt.anchorMax} p{rt.pivot} pos{rt.anchoredPosition} size{rt.rect.size} scale{t.localScale.x:0.##}" : "")
                          + (t.GetComponent<Image>() is var im && im != null
                              ? $" img[{(im.sprite != null ? im.sprite.name : "-")} {im.color} {im.type}]" : ""));
                // Children are walked whether active or not; at left 0 this transform is written
                // but none below it.
                if (left > 0)
                    foreach (Transform c in t) Walk(c, left - 1);
            }
        }
    }
}
