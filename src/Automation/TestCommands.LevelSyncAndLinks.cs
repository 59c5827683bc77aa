/*
 * Test commands, each picked by a string name with JSON arguments, act on the local player reached
 * through Me and report the outcome as serializable objects. TryHandleLevelSync covers level sync
 * state, forced or fake engagements, skill and config edits, gear sets, reward previews and live
 * hits. TryHandleLinks covers chat item links, player inspection, terrain duplicate cleanup, build
 * piece selection and placement locking, log retention and object ownership. Each handler sets
 * result and returns true for a name it knows and returns false otherwise, so a caller can try one
 * handler after another. StatsNow and Probe serve the level sync commands, and Probe rebuilds the
 * damage chain factor by factor. Private Player and Skills members are reached through Harmony's
 * Traverse and AccessTools reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.Loot;
using ValheimMMO.Social;
using ValheimMMO.Stats;
using ValheimMMO.Territory;
using ValheimMMO.World;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        // -------- level sync -----
        private static bool TryHandleLevelSync(string cmd, JObject args, out object result)
        {
            // The out parameter must be assigned on every path, including the fall-through that
            // returns false for an unknown command.
            result = null;
            // Every case sets result and returns true. A name with no case leaves the switch and
            // reaches the final return false.
            switch (cmd)
            {
                // The client's and the server's view of the level sync state.
                case "levelsync_state": result = Progression.LevelSync.ClientDescribe(); return true;
                case "levelsync_server": result = Progression.LevelSync.ServerDescribe(); return true;
                // Pin the addressed player's combat level, tier and engagement.
                case "levelsync_force":
                    // Missing level and tier become 0 and missing seconds becomes 600. Missing
                    // name, kind, id and title are passed on as null, because the nullable casts
                    // yield null for an absent token.
                    result = Progression.LevelSync.Force(
                        (string)args["name"], (int?)args["level"] ?? 0, (int?)args["tier"] ?? 0,
                        (string)args["kind"],
                        (float?)args["seconds"] ?? 600f, (string)args["id"], (string)args["title"]);
                    return true;
                // Eval and ClearEngaged take only the player name, and any other argument is
                // ignored.
                case "levelsync_eval": result = Progression.LevelSync.Eval((string)args["name"]); return true;
                case "levelsync_unengage": result = Progression.LevelSync.ClearEngaged((string)args["name"]); return true;
                // Mastery fixtures: drop every tree and the calculator cache,
                // then report what is available.
                case "levelsync_mastery_reset":
                    // Only the local player's trees are reset. Invalidate follows so that the next
                    // stat read is recomputed rather than served from a sheet cached before the
                    // reset.
                    MasteryTrees.Reset(Me);
                    StatCalculator.Invalidate();
                    result = new { available = MasteryTrees.Available(Me) };
                    return true;
                // Read or set a skill level directly (the given skill, or the
                // current weapon's, or Unarmed).
                case "levelsync_skill":
                {
                    // A given skill name is parsed case-insensitively, and an unknown name makes
                    // Enum.Parse throw. Without a skill argument the current weapon's skill type
                    // is used, or Unarmed when nothing is held.
                    var skill = args["skill"] != null
                        ? (Skills.SkillType)Enum.Parse(typeof(Skills.SkillType), (string)args["skill"], true)
                        : (Skills.SkillType)(Me.GetCurrentWeapon()?.m_shared.m_skillType ?? Skills.SkillType.Unarmed);
                    // GetSkill is called through AccessTools reflection on the player's Skills,
                    // and the returned Skill is the object whose m_level is read and written
                    // below.
                    var s = (Skills.Skill)AccessTools.Method(typeof(Skills), "GetSkill")
                        .Invoke(Me.GetSkills(), new object[] { skill });
                    // The old level is captured before any write, so with no level argument before
                    // and after are equal and the command is read-only.
                    var before = s.m_level;
                    // The token is read as double and narrowed to float, which accepts both
                    // integer and decimal JSON numbers.
                    if (args["level"] != null) s.m_level = (float)(double)args["level"];
                    result = new { skill = skill.ToString(), before, after = s.m_level };
                    return true;
                }
                case "levelsync_engage":
                    // Level is required here because the non-nullable int cast throws on a missing
                    // token. The engagement id defaults to c1 and boss to false.
                    result = Progression.LevelSync.FakeEngage(
                        (string)args["name"], (int)args["level"], (string)args["id"] ?? "c1",
                        (bool?)args["boss"] ?? false, (string)args["bossName"]);
                    return true;
                case "levelsync_fake":
                    // Level defaults to 1 and each missing coordinate defaults to 0, so a bare
                    // call places the fake at the world origin. The remove flag is passed through
                    // unchanged.
                    result = Progression.LevelSync.FakePlayer(
                        (string)args["name"], (int?)args["level"] ?? 1,
                        new Vector3((float?)args["x"] ?? 0f, (float?)args["y"] ?? 0f,
                                    (float?)args["z"] ?? 0f),
                        (string)args["creature"], (bool?)args["remove"] ?? false);
                    return true;
                // A synthetic party roster for fake players, under `name`.
                case "levelsync_party":
                {
                    // The members array is turned into a list of strings. A missing or non-array
                    // members gives an empty roster instead of failing.
                    var ml = (args["members"] as JArray)?.Select(x => (string)x).ToList()
                             ?? new List<string>();
                    PartyRegistry.SetRosterForTest((string)args["name"], ml);
                    result = new { leader = (string)args["name"], roster = ml };
                    return true;
                }
                // Where the level scaling lands for a synthetic hit.
                case "levelsync_hitcheck":
                    // Damage is required, because the double cast throws when the token is absent.
                    result = Progression.LevelSync.HitCheck((string)args["name"], (float)(double)args["damage"]);
                    return true;
                case "levelsync_bench":
                    // Defaults are 150 simulated players over 5 rounds.
                    result = Progression.LevelSync.Bench(
                        (int?)args["players"] ?? 150, (int?)args["rounds"] ?? 5);
                    return true;
                case "levelsync_config":
                {
                    // prev keeps the old value of each key this call changes, so sending previous
                    // back as set restores them.
                    var prev = new Dictionary<string, object>();
                    var set = args["set"] as JObject;
                    if (set != null)
                        foreach (var kv in set)
                        {
                            // Each key must name an entry in the LevelSync section. An unknown key
                            // throws, and any keys already applied earlier in the same set stay
                            // changed.
                            var entry = ServerConfig.Entries
                                .FirstOrDefault(x => x.Definition.Section == "LevelSync"
                                                  && x.Definition.Key == kv.Key)
                                ?? throw new ArgumentException("no [LevelSync] " + kv.Key);
                            prev[kv.Key] = entry.BoxedValue;
                            // The JSON value is converted to the entry's own setting type, so for
                            // example 3 lands as an int or true as a bool. A value that cannot
                            // convert throws from ToObject after the old value was already
                            // recorded.
                            entry.BoxedValue = kv.Value.ToObject(entry.SettingType);
                        }
                    // current lists every LevelSync entry after the changes. With no set, previous
                    // is empty and the command only reads.
                    result = new { previous = prev,
                        current = ServerConfig.Entries
                            .Where(x => x.Definition.Section == "LevelSync")
                            .ToDictionary(x => x.Definition.Key, x => x.BoxedValue) };
                    return true;
                }
                // Gear sets for the drills: one rarity + focus at the given tier.
                // Reports the derived stats, the weapon and the equipped armor count.
                case "levelsync_gear":
                {
                    // Tier is required. Rarity defaults to Epic, and focus may stay null.
                    var robeTier = (int)args["tier"];
                    var rarity = (string)args["rarity"] ?? "Epic";
                    var focusIn = (string)args["focus"];
                    // GearSet receives the tier, rarity, focus and optional seed, and its return
                    // value is reported as set.
                    var res = GearSet(robeTier, rarity, focusIn,
                        (int?)args["seed"]);
                    // Representative mode also turns on re-tuning and wins over average, because
                    // the loop checks rep first.
                    bool rep = (string)args["mode"] == "representative";
                    if ((bool?)args["average"] == true || rep)
                    {
                        // Re-tune the equipped rolled items to the band's average
                        // (or representative) values, so the bench reads stat
                        // direction, not roll luck.
                        var rr = System.Enum.TryParse<Rarity>(rarity, true, out var r0)
                            ? r0 : Rarity.Epic;
                        // A rarity that does not parse falls back to Epic. A missing or unknown
                        // focus falls back to the default StatFocus value, since null is replaced
                        // by an empty string that TryParse rejects.
                        var fo = System.Enum.TryParse<StatFocus>(focusIn ?? "", true, out var f0)
                            ? f0 : default(StatFocus);
                        // The role comes from the local player's class id, and a player without a
                        // class passes a null id.
                        var role = ItemRoles.RoleOfClass(ClassRegistry.Of(Me)?.Id);
                        // Only equipped items that carry the ValheimMMO.Rarity custom data key are
                        // re-tuned. Equipped items without it keep their values.
                        foreach (var it in Me.GetInventory().GetAllItems()
                                     .Where(i => i.m_equipped && i.m_customData
                                         .ContainsKey("ValheimMMO.Rarity")))
                            if (rep)
                                Progression.LevelSync.ApplyRepresentative(it, rr, robeTier, role, fo);
                            else
                                Progression.LevelSync.ApplyAverage(it, rr, robeTier, role, fo);
                        StatCalculator.Invalidate();
                    }
                    // The weapon name is null when nothing is held, when the item has no drop
                    // prefab, or when it is the PlayerUnarmed placeholder.
                    var w = Me.GetCurrentWeapon();
                    // sets counts equipped chest, legs and helmet items, so 3 means all three
                    // armor slots are filled. stats comes from StatsNow, which recomputes the
                    // sheet after any re-tuning.
                    result = new { set = res, stats = StatsNow(),
                        weapon = w != null && w.m_dropPrefab != null
                            && w.m_dropPrefab.name != "PlayerUnarmed"
                            ? w.m_dropPrefab.name : null,
                        sets = Me.GetInventory().GetAllItems().Count(i => i.m_equipped
                            && (i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Chest
                                || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Legs
                                || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet)) };
                    return true;
                }
                // Replicate the damage formulas for a deterministic bench and
                // report each factor, so a mismatch points at its cause.
                case "levelsync_probe":
                    result = Probe((int?)args["creatureLevel"] ?? 8,
                        (float?)args["incoming"] ?? 30f, (bool?)args["clearFood"] ?? false);
                    return true;
                // What a kill of a probe creature would pay now versus at the
                // player's real level. Nothing is killed.
                case "levelsync_rewards":
                {
                    // The probe is a Greydwarf at the player's position with default level 7, rank
                    // 0 and health 300. It exists only as data and is never spawned.
                    var probe = new Progression.KillInfo
                    {
                        Prefab = "Greydwarf", Name = "$enemy_greydwarf",
                        Level = (int?)args["level"] ?? 7,
                        Rank = (int?)args["rank"] ?? 0,
                        MaxHealth = (float?)args["health"] ?? 300f,
                        XpMultiplier = 1f,
                        Boss = (bool?)args["boss"] ?? false,
                        Position = Me.transform.position,
                    };
                    // ForRewards gives the effective kill info under the current sync, and its
                    // Level drives the gold mean and the loot tier reported below.
                    var eff = Progression.LevelSync.ForRewards(Me, probe);
                    // The real level is read from stored progression, independent of any sync
                    // engagement.
                    var realLevel = ProgressionData.Get(Me).Level;
                    // killXpTarget and costTarget are 0 when no sync is current. costReal clamps
                    // the real level to 59 before XpToNext, so a level 60 player reports the cost
                    // at 59.
                    result = new
                    {
                        engaged = Progression.LevelSync.Active(Me),
                        realLevel,
                        combat = Progression.LevelSync.CombatLevel(Me),
                        killXp = Progression.LevelSync.KillXp(Me, probe),
                        killXpReal = Progression.XpSystem.KillXp(probe, realLevel),
                        killXpTarget = Progression.LevelSync.Current != null
                            ? Progression.XpSystem.KillXp(probe, Progression.LevelSync.Current.Level) : 0L,
                        costReal = (long)Progression.XpSystem.XpToNext(Mathf.Min(realLevel, 59)),
                        costTarget = Progression.LevelSync.Current != null
                            ? (long)Progression.XpSystem.XpToNext(Progression.LevelSync.Current.Level) : 0L,
                        probeLevel = eff.Level,
                        goldMean = Math.Round(Currency.Economy.KillAverage(eff.Level), 2),
                        lootTier = LootRoller.TierForLevel(eff.Level),
                    };
                    return true;
                }
                case "levelsync_hit":
                {
                    // Land one hit on the nearest creature in range (optionally
                    // by prefab prefix); report its level, the damage and
                    // whether this client owns it.
                    var range = (float?)args["range"] ?? 15f;
                    // A null prefab matches any creature. A given prefab is compared as a
                    // case-insensitive prefix of the prefab name.
                    var prefab = (string)args["prefab"];
                    // Candidates exclude the local player and every other player and must lie
                    // within range, which defaults to 15. The nearest one is chosen, and none in
                    // range throws.
                    var victim = Character.GetAllCharacters()
                        .Where(c => c != Me && !c.IsPlayer() && Vector3.Distance(c.transform.position,
                            Me.transform.position) <= range
                            && (prefab == null || Utils.GetPrefabName(c.gameObject)
                                .StartsWith(prefab, StringComparison.OrdinalIgnoreCase)))
                        .OrderBy(c => Vector3.Distance(c.transform.position, Me.transform.position))
                        .FirstOrDefault()
                        ?? throw new InvalidOperationException("no creature near");
                    var weaponLocal = Me.GetCurrentWeapon();
                    var hit = new HitData();
                    // Without a weapon the hit is a synthetic 10 blunt damage.
                    hit.m_damage = weaponLocal != null
                        ? weaponLocal.GetDamage()
                        : new HitData.DamageTypes { m_blunt = 10f }; // fists
                    // Structure damage means nothing to a creature; leave it out.
                    hit.m_damage.m_chop = 0f;
                    hit.m_damage.m_pickaxe = 0f;
                    // The skill type follows the same weapon or Unarmed choice as the damage.
                    hit.m_skill = weaponLocal != null
                        ? weaponLocal.m_shared.m_skillType : Skills.SkillType.Unarmed;
                    hit.m_point = victim.GetCenterPoint();
                    // The direction runs from the player toward the victim. When the two stand at
                    // the same point, normalized yields a zero vector.
                    hit.m_dir = (victim.transform.position - Me.transform.position).normalized;
                    // The player is set as attacker so the hit is attributed to the local player.
                    hit.SetAttacker(Me);
                    // Health is read before Damage. The reported damage is read from hit after
                    // Damage returns, so it reflects whatever the call left in hit.
                    var before = victim.GetHealth();
                    victim.Damage(hit);
                    // A missing or invalid ZNetView gives a null id and owner false.
                    var z = victim.GetComponent<ZNetView>();
                    result = new
                    {
                        hit = Utils.GetPrefabName(victim.gameObject),
                        level = MobLevels.EffectiveLevel(victim),
                        healthBefore = Math.Round((double)before, 1),
                        damage = Math.Round((double)hit.GetTotalDamage(), 1),
                        id = (z != null && z.IsValid()) ? z.GetZDO().m_uid.ToString() : null,
                        owner = z != null && z.IsValid() && z.IsOwner(),
                    };
                    return true;
                }
                case "levelsync_food":
                {
                    // The active foods and the resulting bars, with the
                    // reference food for the engaged tier.
                    var p = Me;
                    // With no engagement the reference food is the zero vector, so every reference
                    // value, including cooked, reads 0.
                    var refv = Progression.LevelSync.Current != null
                        ? Progression.LevelSync.RefFood(Progression.LevelSync.Current.Tier)
                        : Vector3.zero;
                    // Food eitr is reported as mana and every value is rounded to one decimal. For
                    // example a reference mana of 40 gives cooked 20.
                    result = new
                    {
                        foods = p.GetFoods().Select(f => new
                        {
                            name = f.m_name,
                            health = Math.Round((double)f.m_health, 1),
                            stamina = Math.Round((double)f.m_stamina, 1),
                            mana = Math.Round((double)f.m_eitr, 1),
                        }).ToArray(),
                        maxHealth = Math.Round((double)p.GetMaxHealth(), 1),
                        maxStamina = Math.Round((double)p.GetMaxStamina(), 1),
                        maxMana = Math.Round((double)p.GetMaxEitr(), 1),
                        foodMana = Math.Round((double)ClassResource.FoodMana, 1),
                        bar = Math.Round((double)ClassResource.Max, 1),
                        reference = new
                        {
                            hp = refv.x, stam = refv.y, mana = refv.z,
                            // Half the reference mana.
                            cooked = Math.Round((double)(refv.z * 0.5f), 1),
                        },
                    };
                    return true;
                }
            }
            return false;
        }

        // The derived stats now.
        private static Dictionary<string, double> StatsNow()
        {
            // Invalidate first so the sheet reflects current gear, food and buffs rather than a
            // cached result.
            StatCalculator.Invalidate();
            var s = StatCalculator.Get(Me);
            // One entry per StatType value, keyed by the enum name and rounded to three decimals.
            return Enum.GetValues(typeof(StatType)).Cast<StatType>()
                .ToDictionary(t => t.ToString(), t => Math.Round((double)s[t], 3));
        }

        /// <summary>
        /// Expected damage dealt against a creature of the given level and
        /// damage taken from an incoming hit, with every factor reported.
        /// </summary>
        private static object Probe(int creatureLevel, float incoming, bool clearFood)
        {
            var p = Me;
            // clearFood empties the live player's food before anything is read, so max health and
            // the stats below are those of an unfed player. The change persists after the probe.
            if (clearFood) p.ClearFood();

            StatCalculator.Invalidate();
            var sheet = StatCalculator.Get(p);
            var cd = ClassRegistry.Of(p);
            var weapon = p.GetCurrentWeapon();
            var skill = weapon != null ? weapon.m_shared.m_skillType : Skills.SkillType.Unarmed;
            // With no weapon the base is 0, which makes dealt 0 whatever the other factors are.
            var baseW = weapon != null
                ? Progression.LevelSync.CombatDamage(weapon.GetDamage()) : 0f;
            // The midpoint of the random skill range is the expected roll. For example a range of
            // 0.8 to 1.0 gives 0.9.
            p.GetSkills().GetRandomSkillRange(out var rLo, out var rHi, skill);
            var roll = (rLo + rHi) / 2f;        // expected value

            var combat = Progression.LevelSync.CombatLevel(p);
            // Skill-damage stats, then the class bonus for its chosen skills.
            var damageMult = StatCalculator.DamageMultiplier(sheet, skill);
            // The class bonus is added to the multiplier, not multiplied, and only for skills
            // listed in BonusSkills.
            if (cd != null && cd.BonusSkills.Contains(skill)) damageMult += cd.BonusSkillDamage;

            var gap = StatCalculator.LevelGapDamage(combat, creatureLevel);
            // Miss and crit chances arrive as percentages and are divided by 100, so 12 becomes
            // 0.12.
            var miss = StatCalculator.MissChance(sheet, combat, creatureLevel) / 100f;
            var critChance = StatCalculator.CritChance(sheet) / 100f;
            // Crit damage: 1.5 plus the Crit Damage mastery percentage.
            var critDmg = 1.5f + MasteryTrees.Sum(p, Fx.CritDamage, "") / 100f;
            // The spec multiplier is the class damage at the combat level, or 1 without a class,
            // times the proficiency factor for the skill, times the mastery spec damage.
            var specMult = (cd != null ? cd.DamageAt(combat) : 1f)
                           * Proficiency.DamageFactor(p, skill)
                           * MasteryTrees.SpecDamage(p);
            // The crit term is the expected multiplier, 1 + min(1, crit) × (critDamage − 1). For
            // example a crit chance of 0.2 and a crit damage of 1.75 gives 1.15. Miss is clamped
            // to 0..1, so a chance over 100% yields 0 rather than a negative value.
            var dealt = baseW * roll * damageMult * gap
                        * (1f + Mathf.Min(1f, critChance) * (critDmg - 1f))
                        * (1f - Mathf.Clamp01(miss)) * specMult;

            var body = p.GetBodyArmor();
            // Incoming damage goes through the armor formula with the player's body armor, then
            // through the mastery damage-taken multiplier.
            var taken = HitData.DamageTypes.ApplyArmor(incoming, body)
                        * MasteryTrees.DamageTakenMultiplier(p);
            var em = p.GetMaxHealth();

            // stag divides max health by taken with a floor of 0.01 to avoid division by zero. For
            // example 200 max health and 25 taken gives 8.
            return new
            {
                engaged = Progression.LevelSync.Active(p),
                realLevel = ProgressionData.Get(p).Level,
                combat,
                weapon = weapon?.m_dropPrefab?.name,
                baseWeapon = Math.Round((double)baseW, 2),
                roll = Math.Round(roll, 4),
                damageMult = Math.Round(damageMult, 4),
                gap = Math.Round(gap, 4),
                miss = Math.Round(miss, 4),
                crit = Math.Round((double)critChance, 4),
                critDamage = Math.Round((double)critDmg, 4),
                classMult = Math.Round(specMult, 4),
                good = Math.Round(dealt, 3),
                armor = Math.Round((double)body, 2),
                incoming = incoming,
                taken = Math.Round((double)taken, 3),
                healthMax = Math.Round((double)em, 2),
                // share of max health one incoming hit takes
                dps = Math.Round((double)(taken / Mathf.Max(1f, em)), 5),
                // incoming hits it takes to empty max health
                stag = Math.Round((double)((em * 1f) / Mathf.Max(0.01f, taken)), 2),
                mastery = Progression.LevelSync.MasteryScale(p),
                stats = StatsNow(),
            };
        }

        // ---- Links, inspection, terrain, building, retention ------------

        /// <summary>
        /// Item links through the real chat input, player inspection, terrain
        /// duplicate cleanup, build piece selection and placement lock, log
        /// retention and object ownership.
        /// </summary>
        private static bool TryHandleLinks(string cmd, JObject args, out object result)
        {
            // The out parameter must be assigned before the switch, since default returns false
            // without setting it.
            result = null;
            switch (cmd)
            {
                // Find looks the prefab up in the player's inventory. A miss throws with the
                // requested name in the message, and the response is the link state after
                // insertion.
                case "link_insert":
                    // Link an item of that prefab from the player's own inventory.
                    ItemLinks.Insert(Find((string)args["prefab"])
                        ?? throw new ArgumentException(
                            $"'{args["prefab"]}' is not in the inventory"));
                    result = ItemLinks.State();
                    return true;
                case "link_send":
                {
                    var chat = Chat.instance;
                    // The prefix goes in front of the trimmed join of what is already typed and
                    // the new text, so a link inserted earlier stays in the sent line. For example
                    // an input of [link] and a text of " hi" send [link] hi after the prefix.
                    var line = (string)args["prefix"]
                               + (chat.m_input.text + (string)args["text"]).Trim();
                    chat.m_input.text = line;
                    // SendInput sends the composed line through the normal chat path, the same way
                    // a typed line is sent.
                    chat.SendInput();
                    result = ItemLinks.State();
                    return true;
                }
                case "link_state":
                {
                    // linkInfo is stale between refreshes — force the mesh pass
                    // first.
                    var output = Chat.instance?.m_output;
                    output?.ForceMeshUpdate();
                    // The linkInfo array can hold more slots than there are links, so only the
                    // first linkCount entries are taken. With no chat output the list is empty.
                    var linkIDs = output == null ? new string[0]
                        : output.textInfo.linkInfo.Take(output.textInfo.linkCount)
                            .Select(l => l.GetLinkID()).ToArray();

                    // The linked item behind `id`, if any.
                    var prefab = ItemLinks.Get((string)args["id"]);
                    // item is null when the id resolves to nothing. stats counts every custom data
                    // entry on the item.
                    result = new
                    {
                        state = ItemLinks.State(),
                        linkIDs,
                        item = prefab == null ? null : new
                        {
                            name = prefab.m_dropPrefab?.name,
                            rarity = LootRoller.GetRarity(prefab).ToString(),
                            itemLevel = LootRoller.ItemLevel(prefab),
                            stats = prefab.m_customData.Count,
                        },
                    };
                    return true;
                }
                // Ask another player, by name, for an inspect snapshot.
                case "inspect":
                {
                    // The name must match exactly, and the local player is excluded. With no match
                    // ok is false and no request is sent, because of the short-circuit.
                    var who = Player.GetAllPlayers().FirstOrDefault(p =>
                        p != Player.m_localPlayer && p.GetPlayerName() == (string)args["name"]);
                    result = new
                    {
                        ok = who != null && Social.Inspect.Ask(who),
                        message = Social.Inspect.LastMessage,
                    };
                    return true;
                }
                case "player_dist":
                {
                    // dist is −1 when the named player is not found or there is no local player.
                    var who = Player.GetAllPlayers().FirstOrDefault(p =>
                        p != Player.m_localPlayer && p.GetPlayerName() == (string)args["name"]);
                    result = new
                    {
                        dist = who == null || Player.m_localPlayer == null ? -1f
                            : Vector3.Distance(Player.m_localPlayer.transform.position,
                                               who.transform.position),
                    };
                    return true;
                }
                case "inspect_state":
                {
                    // The inspect window's state plus the last snapshot and
                    // request outcome message.
                    var snap = Social.Inspect.Last;
                    // gear maps each slot key's text to the item's prefab name, or null when the
                    // item has no drop prefab.
                    result = new
                    {
                        open = UI.InspectWindow.IsOpen,
                        shown = UI.InspectWindow.ShownPieces,
                        message = Social.Inspect.LastMessage,
                        data = snap == null ? null : new
                        {
                            name = snap.Name, level = snap.Level, cls = snap.ClassId,
                            guild = snap.Guild, ilvl = snap.ItemLevel,
                            gear = snap.Gear.ToDictionary(kv => kv.Key.ToString(),
                                                          kv => kv.Value.m_dropPrefab?.name),
                        },
                    };
                    return true;
                }
                case "terrain_dupes":
                    // Only reports the duplicates and changes nothing.
                    result = TerrainDedupe.Duplicates();
                    return true;
                // Dedupe every _TerrainCompiler object and report the copies
                // that still duplicate.
                case "terrain_dedupe":
                {
                    // The iterative query appends matches into terrains and advances sector on
                    // each call. It returns true once every sector is scanned, so the empty loop
                    // runs until then.
                    var terrains = new List<ZDO>();
                    int sector = 0;
                    while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(
                               "_TerrainCompiler", terrains, ref sector)) { }
                    // remaining is computed after Dedupe runs, so it shows what the cleanup left.
                    result = new
                    {
                        deleted = TerrainDedupe.Dedupe(terrains),
                        remaining = TerrainDedupe.Duplicates(),
                    };
                    return true;
                }
                // Select a piece on the live build tool by its prefab name.
                case "build_select":
                {
                    // The private m_buildPieces field is read through Traverse. When no build tool
                    // is equipped it is null and the command throws.
                    var pt = (Traverse.Create(Me).Field("m_buildPieces").GetValue()
                              as PieceTable) ?? throw new InvalidOperationException("no build tool equipped");
                    // A piece matches when its Piece component's object name equals the name
                    // argument exactly.
                    var piece = pt.m_pieces.Select(go => go.GetComponent<Piece>())
                        .FirstOrDefault(pc => pc != null && pc.name == (string)args["name"])
                        ?? throw new ArgumentException($"no piece '{args["name"]}' on this tool");
                    // GetPieceIndex yields the piece's category and its index within that
                    // category, or false when the piece is not available.
                    if (!pt.GetPieceIndex(piece, out var idx, out var cat))
                        throw new InvalidOperationException("piece not available (unknown recipe?)");
                    // The category is set before the index, so the index is taken within the right
                    // category.
                    pt.SetCategory(cat);
                    pt.SetSelected(idx);
                    // SetSelected alone doesn't bind the placement ghost.
                    Traverse.Create(Me).Method("SetupPlacementGhost").GetValue();
                    result = new { selected = pt.GetSelectedPiece()?.name };
                    return true;
                }
                // Drive the placement lock. `do`:
                //   lock     lock the ghost where it stands
                //   at       lock at {x, z} (binds the ghost first if build
                //            mode has none)
                //   unlock   release the lock
                //   step     PlacementLock.ChangeStep(bigger)
                //   nudge    move by f/r/u steps along the `camera` direction
                //   state    (default) just read back
                // `pitch` sets the look pitch first.
                case "place_lock":
                {
                    // With no do argument the command only reads the state back.
                    string doMode = (string)args["do"] ?? "state";
                    // Pitch is applied before any mode, so a lock in this same call uses the new
                    // look angle.
                    if (args["pitch"] != null)
                        Traverse.Create(Me).Field("m_lookPitch").SetValue((float)(double)args["pitch"]);
                    if (doMode == "lock")
                        Building.PlacementLock.Lock(Me);
                    string note = null;
                    if (doMode == "at")
                    {
                        // When in place mode without a ghost, setup is tried once. If the ghost is
                        // still missing, note explains the cause instead of locking.
                        if (Traverse.Create(Me).Field<GameObject>("m_placementGhost").Value == null
                            && Me.InPlaceMode())
                            Traverse.Create(Me).Method("SetupPlacementGhost").GetValue();
                        if (Traverse.Create(Me).Field<GameObject>("m_placementGhost").Value == null)
                            note = Me.InPlaceMode()
                                ? "no placement ghost: no piece selected"
                                : $"no placement ghost: not in build mode (hammer in hand? swimming: {Me.IsSwimming()})";
                        else if (!Building.PlacementLock.LockAt(Me,
                                     new Vector3((float)(double)args["x"], 0f,
                                                 (float)(double)args["z"])))
                            note = "the lock refused the ghost";
                    }
                    else if (doMode == "unlock")
                        Building.PlacementLock.Unlock();
                    else if (doMode == "step")
                        Building.PlacementLock.ChangeStep((bool?)args["bigger"] ?? true);
                    else if (doMode == "nudge")
                    {
                        // The camera direction defaults to {0, 1}, forward along +z. Its two
                        // values fill x and z, with y set to 0.
                        var camDir = args["camera"]?.ToObject<float[]>() ?? new float[] { 0f, 1f };
                        Building.PlacementLock.Nudge(new Vector3(camDir[0], 0f, camDir[1]),
                            (int?)args["f"] ?? 0, (int?)args["r"] ?? 0, (int?)args["u"] ?? 0);
                    }
                    // The ghost is updated in every mode, including state, so the reported
                    // position and status reflect this call's changes.
                    Traverse.Create(Me).Method("UpdatePlacementGhost", false).GetValue();
                    // A missing ghost gives a null position and active false.
                    var ghost = Traverse.Create(Me).Field<GameObject>("m_placementGhost").Value;
                    var off = Building.PlacementLock.Offset;
                    result = new
                    {
                        locked = Building.PlacementLock.Locked,
                        step = Building.PlacementLock.Step,
                        offset = new float[] { off.x, off.y, off.z },
                        position = ghost == null ? null
                            : new float[] { ghost.transform.position.x,
                                            ghost.transform.position.y,
                                            ghost.transform.position.z },
                        active = ghost != null && ghost.activeSelf,
                        status = Traverse.Create(Me).Field<Player.PlacementStatus>("m_placementStatus").Value.ToString(),
                        message = note,
                    };
                    return true;
                }
                // Run log retention now, with the cutoff `days` back (default 365).
                case "retention_run":
                {
                    // The cutoff is now minus days in UTC. For example days of 30 keeps the last
                    // 30 days and passes everything older to retention.
                    var asOf = System.DateTime.UtcNow;
                    result = new {
                        unlinked = ValheimMMO.Server.LogRetention.Run(
                            asOf.AddDays(-((int?)args["days"] ?? 365)), files: true)
                    };
                    return true;
                }
                case "world_claim":
                {
                    // The object id string is parsed and looked up, and an unknown object throws.
                    // Ownership then moves to this session.
                    var zdo = ZDOMan.instance.GetZDO(ParseZdo((string)args["zdo"]))
                              ?? throw new ArgumentException("no such object here");
                    zdo.SetOwner(ZDOMan.GetSessionID());
                    // claimed confirms the owner change took hold. instantiated tells whether the
                    // scene holds a live instance of the object.
                    result = new
                    {
                        claimed = zdo.GetOwner() == ZDOMan.GetSessionID(),
                        instantiated = ZNetScene.instance.FindInstance(zdo) != null,
                    };
                    return true;
                }
                case "inspect_close":
                    // The window is closed first, and the reported state is read afterward.
                    UI.InspectWindow.Close();
                    result = new { open = UI.InspectWindow.IsOpen };
                    return true;
                // A command name no case here handles returns false with result still null.
                default:
                    return false;
            }
        }
    }
}
