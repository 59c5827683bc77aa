/*
 * Runs in-game test commands for dual wielding and duels, turning each JSON command into calls on
 * the weapon, stat, mastery, spellbook and duel code and returning an anonymous object that
 * describes the outcome. Each handler switches on the command name, returns true once it has
 * filled result, and returns false when the name is not one of its own. Many commands read
 * MessagesTotal before acting and report MessagesSince afterwards. Commands that change equipment
 * or stats run a DualWield.CheckNow pass before reading DualWield.State, so the reported state
 * includes that pass. Own finds or creates the inventory items that the equip commands use.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.InventoryExt;
using ValheimMMO.Loot;
using ValheimMMO.Progression;
using ValheimMMO.Pvp;
using ValheimMMO.Stats;
using UnityEngine;

namespace ValheimMMO.Automation
{
    /// <summary>
    /// In-game test driver.
    /// </summary>
    public static partial class TestCommands
    {
        // ------------------------------------------------------------------
        // Dual wield
        // ------------------------------------------------------------------

        private static bool TryHandleDualWield(string cmd, JObject args, out object result)
        {
            // The out parameter must be assigned even when the command is not handled, so it
            // starts as null.
            result = null;
            switch (cmd)
            {
                case "dw_state":
                    DualWield.CheckNow();
                    result = DualWield.State(Me);
                    return true;

                case "dw_log":
                    // The count defaults to 20 and clear defaults to false; the log is read before
                    // it is cleared.
                    result = DualWield.Log((int?)args["count"] ?? 20);
                    if ((bool?)args["clear"] ?? false) DualWield.ClearLog();
                    return true;

                // Two weapons out: named ones from the bags, or whatever
                // already sits in the matching belts. `via = "set"` routes
                // the off-hand through the weapon-set import.
                case "dw_equip":
                {
                    var me = Me;
                    var main = (string)args["main"];
                    var off = (string)args["off"];
                    // Give defaults to true, so a named weapon missing from the bags is created
                    // rather than causing an error.
                    bool give = (bool?)args["give"] ?? true;
                    string via = (string)args["via"] ?? "item";
                    // Only the messages raised after this point are returned in the result.
                    int before = MessagesTotal;

                    var weapon = main != null ? Own(main, null, give) : null;
                    // The off-hand search excludes the main weapon, or the current right-hand item
                    // when no main is named. For example, main and off both "AxeBronze" gives two
                    // distinct copies: the second call skips the first copy and then finds or
                    // creates another.
                    var partner = off != null ? Own(off, weapon ?? DualWield.Right(me), give) : null;
                    bool okMain = true, okOff = true;
                    // An already equipped weapon is not equipped again, and okMain then stays
                    // true.
                    if (weapon != null && !weapon.m_equipped)
                        okMain = me.EquipItem(weapon);
                    if (partner != null)
                    {
                        // On the weapon-set path no equip result is returned, so okOff stays true.
                        if (via == "set")
                            WeaponSets.Assign(me, WeaponSets.Active(me), false, partner);
                        else
                            okOff = me.EquipItem(partner);
                    }
                    // CheckNow runs after both hands are set, so the state and messages below
                    // include its effects.
                    DualWield.CheckNow();
                    result = new
                    {
                        okMain,
                        okOff,
                        partnerEquipped = partner != null && partner.m_equipped,
                        partnerInOffhand = DualWield.InOffhand(me, partner),
                        messages = MessagesSince(before),
                        state = DualWield.State(me),
                    };
                    return true;
                }

                case "dw_shield":
                {
                    var me = Me;
                    var before = MessagesTotal;
                    // The prefab defaults to ShieldWood and give defaults to true, the same as in
                    // dw_equip.
                    var item = Own((string)args["prefab"] ?? "ShieldWood", null, (bool?)args["give"] ?? true);
                    bool ok = me.EquipItem(item);
                    result = new { okShield = ok, messages = MessagesSince(before), state = DualWield.State(me) };
                    return true;
                }

                // One real swing; the state after it is reported too.
                case "dw_swing":
                {
                    var me = Me;
                    // The swing count is read before the attack, so swung is true only if the
                    // attack added an entry to Swings.
                    int before = DualWield.Swings.Count;
                    // A null target is passed, and secondary defaults to false.
                    bool attacked = me.StartAttack(null, (bool?)args["secondary"] ?? false);
                    // This is the last recorded swing, which may come from an earlier attack when
                    // swung is false.
                    var swing = DualWield.Swings.Count > 0
                        ? DualWield.Swings[DualWield.Swings.Count - 1]
                        : null;
                    result = new
                    {
                        attacked,
                        swung = DualWield.Swings.Count != before,
                        hand = swing?.Hand,
                        weapon = swing?.Weapon,
                        animation = swing?.Animation,
                        chain = swing?.Chain ?? 0,
                        swingStamina = swing?.Stamina ?? 0f,
                        staminaNow = me.GetStamina(),
                    };
                    return true;
                }

                // What a hit is multiplied by, per hand.
                case "dw_damage":
                {
                    var me = Me;
                    var s = StatCalculator.Get(me);
                    // The main hand always uses factor 1; the off-hand is reported only while dual
                    // wielding is active, using OffhandFactor, and is null otherwise.
                    result = new
                    {
                        dualWielding = DualWield.Active(me),
                        main = Factor("main", DualWield.Right(me), 1f, s),
                        off = DualWield.Active(me)
                            ? Factor("off", DualWield.Left(me), DualWield.OffhandFactor(me), s)
                            : (object)null,
                        swingSpeed = DualWield.SwingSpeed(me),
                        dpsVsShield = DualWield.DpsVsShield(me),
                    };
                    return true;
                }

                // The offhand item's own rolled stats next to the full
                // aggregate in the same frame.
                case "dw_stats":
                {
                    var me = Me;
                    var off = DualWield.Offhand(me);
                    // The cache is invalidated before Get, so the totals are recomputed now and do
                    // not come from an earlier frame.
                    StatCalculator.Invalidate();
                    var total = StatCalculator.Get(me);
                    var mine = new Dictionary<string, float>();
                    if (off != null)
                        for (int i = 0; i < StatSheet.Count; i++)
                        {
                            // Every StatType index below StatSheet.Count is read, but only
                            // non-zero values are kept in mine.
                            float v = LootRoller.GetItemStat(off, (StatType)i);
                            if (v != 0f) mine[((StatType)i).ToString()] = v;
                        }
                    // With no off-hand, statShare falls back to 1, budget to 0 and problem to
                    // null.
                    result = new
                    {
                        prefab = off?.m_dropPrefab?.name,
                        statShare = off != null ? DualWield.StatShare(me, off) : 1f,
                        mine = mine,
                        // the whole sheet, zeros included, so a test can ask
                        // "which statuses move?" without a list the caller
                        // has to keep in step
                        total = Enumerable.Range(0, StatSheet.Count)
                            .ToDictionary(i => ((StatType)i).ToString(), i => total[(StatType)i]),
                        problem = off != null ? Reforge.BudgetProblem(off, false) : null,
                        budget = off != null ? LootRoller.Budget(LootRoller.ItemLevel(off), off) : 0f,
                        levelSync = LevelSync.Active(me),
                    };
                    return true;
                }

                // Reset the mastery trees, then spend into the branch whose
                // `passive` is named, and re-measure the weapons.
                case "dw_spec":
                {
                    var me = Me;
                    // The trees are reset first, so the reported points come only from the
                    // purchase below.
                    MasteryTrees.Reset(me);
                    string name = (string)args["branch"] ?? "none";
                    var branch = MasteryTrees.For(ProgressionData.Get(me).ClassId);
                    // The name must match exactly. A class with no tree, or the default "none"
                    // when no branch has that name, gives -1, and no purchase happens.
                    int at = branch == null ? -1
                        : Array.FindIndex(branch, b => b.Name == name);
                    object buy = at >= 0 ? (object)MasteryAuto(at) : null;
                    // Stats are invalidated after spending, so the CheckNow pass sees the new
                    // mastery.
                    StatCalculator.Invalidate();
                    // The message mark is taken after the purchase, so messages lists only what
                    // CheckNow raised.
                    int before = MessagesTotal;
                    DualWield.CheckNow();
                    result = new
                    {
                        spec = SpecMastery.Spec(me),
                        points = MasteryTrees.TotalPoints(me),
                        buy, // null when no branch matched
                        messages = MessagesSince(before),
                        state = DualWield.State(me),
                    };
                    return true;
                }

                // `train` buys the passive for its cost in gold; otherwise
                // `learn` sets it directly.
                case "dw_passive":
                {
                    var me = Me;
                    // Gold is read before training, so the reply shows both the before and after
                    // amounts.
                    var gold = Currency.Gold.Get(me);
                    string shortfall = null;
                    bool confirmed = false;
                    // Train takes priority over learn; when train is present and false, learn is
                    // ignored too. Only train goes through the cost check and can set shortfall.
                    if (args["train"] != null && (bool)args["train"])
                        confirmed = Spellbook.TrainPassive(
                            me, "Dual Wield", 10,
                            DualWield.PassiveCost, out shortfall, null);
                    else if (args["learn"] != null)
                        Spellbook.SetPassive(me, "Dual Wield", (bool)args["learn"]);
                    // Saved is the raw custom-data entry for the current class id, or null when
                    // there is none.
                    result = new
                    {
                        learned = DualWield.Learned(me),
                        confirmed,
                        shortfall,
                        cost = DualWield.PassiveCost,
                        goldBefore = gold,
                        goldAfter = Currency.Gold.Get(me),
                        saved = me.m_customData.TryGetValue(
                            "ValheimMMO.SpellsV2." + ProgressionData.Get(me).ClassId, out var v) ? v : null,
                    };
                    return true;
                }

                // One `CheckNow` pass.
                case "dw_tick":
                {
                    // The tick reports only the messages raised by this single pass.
                    int before = MessagesTotal;
                    DualWield.CheckNow();
                    result = new
                    {
                        messages = MessagesSince(before),
                        state = DualWield.State(Me),
                    };
                    return true;
                }

                // Unequip every weapon-set item and remove any named bag copy.
                case "dw_clear":
                {
                    var me = Me;
                    // The equipped set items are collected into a list before unequipping, so the
                    // inventory is not changed while its items are being enumerated.
                    foreach (var set in me.GetInventory().GetAllItems()
                        .Where(i => i.m_equipped && WeaponSets.IsSetItem(i)).ToList())
                        me.UnequipItem(set, false);
                    // A missing remove array becomes an empty sequence. Names here must match
                    // exactly, unlike the case-insensitive search in Own.
                    foreach (var prefab in (args["remove"] as JArray)?
                        .Select(t => (string)t) ?? Enumerable.Empty<string>())
                    foreach (var held in me.GetInventory().GetAllItems()
                        .Where(i => i.m_dropPrefab != null
                            && i.m_dropPrefab.name == prefab).ToList())
                    {
                        // Each copy is taken out of the weapon sets before it is removed from the
                        // inventory.
                        WeaponSets.Remove(me, held);
                        me.GetInventory().RemoveItem(held);
                    }
                    // The swing log is cleared too, so later dw_log calls start empty.
                    DualWield.ClearLog();
                    result = DualWield.State(me);
                    return true;
                }
            }
            return false;
        }

        // An item of the prefab from the bags, other than `except`; when
        // `give` is set and there is none, a new one is added.
        private static ItemDrop.ItemData Own(string prefab, ItemDrop.ItemData except, bool give)
        {
            // The first match other than except, compared by prefab name ignoring case. When
            // except is null, an item that is equipped and sitting in the off-hand is skipped, so
            // main-hand lookups do not take the current off-hand weapon.
            var found = Me.GetInventory().GetAllItems().FirstOrDefault(i => i != except
                && i.m_dropPrefab != null
                && string.Equals(i.m_dropPrefab.name, prefab, StringComparison.OrdinalIgnoreCase)
                && (except != null || !i.m_equipped || !DualWield.InOffhand(Me, i)));
            // A found item is returned. When nothing is found and give is false, the
            // null-coalescing throw reports the missing prefab.
            if (found != null || !give)
                return found ?? throw new ArgumentException("'" + prefab + "' is not in the inventory");

            // An unknown prefab name makes NewItem return null, which raises an error here.
            var item = ItemCodec.NewItem(prefab, 1, 1) ?? throw new ArgumentException("no item '" + prefab + "'");
            // A full inventory is an error rather than a silent null.
            if (!Me.GetInventory().AddItem(item))
                throw new InvalidOperationException("no room in the bags");
            // After adding, the bags are searched again for the last unequipped copy other than
            // except. The new item itself is returned only when no such copy exists.
            return Me.GetInventory().GetAllItems().LastOrDefault(i => i.m_dropPrefab != null
                && i.m_dropPrefab.name == item.m_dropPrefab?.name
                && i != except
                && !i.m_equipped) ?? item;
        }

        // ------------------------------------------------------------------
        // Duels
        // ------------------------------------------------------------------

        /// <summary>
        /// The duel conversation without two humans: open, answer, damage and
        /// inspect duels from this client.
        /// </summary>
        private static bool TryHandleDuel(string cmd, JObject args, out object result)
        {
            // Assigned for the unhandled path, as in TryHandleDualWield.
            result = null;
            switch (cmd)
            {
                case "duel_request":
                    // Challenge's return value is passed through as the reason the test should
                    // expect.
                    result = new { expectedReason = DuelClient.Challenge((string)args["name"]) };
                    return true;
                case "duel_accept":
                    // Accept defaults to true; reason is passed on as given and may be null.
                    DuelClient.Answer((bool?)args["accept"] ?? true, (string)args["reason"]);
                    result = new { ok = true };
                    return true;
                case "duel_forfeit":
                    // Withdraw takes no reason; forfeit passes one on.
                    if ((bool?)args["withdraw"] ?? false) DuelClient.Withdraw();
                    else DuelClient.Forfeit((string)args["reason"]);
                    result = new { ok = true };
                    return true;
                case "duel_state":
                    result = DuelClient.Describe();
                    return true;

                // `creature` lets the NEAREST living non-player character hit
                // this player instead. `fire` adds fire damage to the hit.
                case "duel_hit":
                {
                    // Both duel_hit and duel_set_health need a spawned local player.
                    var me = Player.m_localPlayer ?? throw new InvalidOperationException("not in the world");
                    bool creature = (bool?)args["creature"] ?? false;
                    Character attacker = me;
                    Character target;
                    if (creature)
                    {
                        target = me;
                        // The creature mode picks the living non-player character closest to this
                        // player and turns it into the attacker against this player.
                        attacker = Character.GetAllCharacters()
                            .Where(c => c != null && !(c is Player) && !c.IsDead())
                            .OrderBy(c => Vector3.Distance(
                                c.transform.position, me.transform.position))
                            .FirstOrDefault()
                            ?? throw new InvalidOperationException("no creature nearby");
                    }
                    else
                        target = DuelClient.Body((string)args["name"])
                            ?? throw new ArgumentException("that player is not nearby");
                    // Slash damage defaults to 10 and fire to 0, so a bare duel_hit is a plain
                    // 10-point slash.
                    var hit = new HitData();
                    hit.m_damage.m_slash = (float?)args["damage"] ?? 10f;
                    hit.m_damage.m_fire = (float?)args["fire"] ?? 0f;
                    // The hit lands one unit above the target's origin and points from the
                    // attacker toward the target.
                    hit.m_point = target.transform.position + Vector3.up;
                    hit.m_dir = (target.transform.position
                        - attacker.transform.position).normalized;
                    // Setting the attacker ties the hit to that character rather than leaving it
                    // without a source.
                    hit.SetAttacker(attacker);
                    // Only the health before the hit is returned; the caller reads the result
                    // afterwards with duel_state or a later command.
                    float before = target.GetHealth();
                    target.Damage(hit);
                    result = new { attacker = attacker.m_name, target = target.m_name, before };
                    return true;
                }

                case "duel_set_health":
                {
                    var me = Player.m_localPlayer ?? throw new InvalidOperationException("not in the world");
                    // The percentage is clamped to the range 0 to 1 and defaults to 1. For
                    // example, 0.25 with a maximum of 200 sets health to 50, and 1.5 sets it to
                    // the full 200.
                    me.SetHealth(me.GetMaxHealth()
                        * Mathf.Clamp01((float?)args["pct"] ?? 1f));
                    result = new { health = me.GetHealth(), max = me.GetMaxHealth() };
                    return true;
                }

                case "duel_server":
                    // The raw arguments go unchanged to the duel test hook on the Pvp side.
                    result = Pvp.Duels.TestState(args);
                    return true;
            }
            // Any other command is left unhandled.
            return false;
        }
    }
}
