/*
 * Runs a professions playtest from a chat command. Start saves the player's profession-related
 * custom data as a newline-joined key=value snapshot, then grants the five test professions,
 * materials, gold and rolled gear, and prints the test steps. End deletes the same set of keys and
 * writes the snapshot back, so Take and End must use the same key filter. The hurt and poison
 * subcommands only set up the conditions that steps 4 to 6 need.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimMMO.Currency;
using ValheimMMO.Loot;
using ValheimMMO.Professions;

namespace ValheimMMO.Playtest
{
    // mmo_playtest profs start | profs end | profs hurt | profs poison
    public static class PlaytestProfessions
    {
        const string KeySnapshot = "ValheimMMO.PlaytestProfs";
        const float TestSkill = 180f;

        /// <summary>
        /// Reads the subcommand from a[1], lower-cased, and starts the playtest when it is missing
        /// or unrecognised. Returns null when the command is handled, or a message string from End
        /// when there is nothing to end.
        /// </summary>
        public static string Run(Player p, string[] a, Action<string> say)
        {
            string sub = a.Length > 1 ? a[1].ToLowerInvariant() : "start";
            switch (sub)
            {
                case "end":
                case "stop": return End(p, say);
                case "hurt":
                    // Sets health to 40% of max but never below 1, so 250 max gives 100 and the
                    // player is hurt but alive for the bandage step.
                    p.SetHealth(Mathf.Max(1f, p.GetMaxHealth() * 0.4f));
                    say("Health set to 40%. Use a bandage and stand still.");
                    return null;
                case "poison":
                    p.GetSEMan().AddStatusEffect(SEMan.s_statusEffectPoison, true);
                    say("You are poisoned. Use a Herbal Salve.");
                    return null;
                default: return Start(p, say);
            }
        }

        static string Start(Player p, Action<string> say)
        {
            // Only the first start stores a snapshot, so running start twice doesn't overwrite the
            // real values with the granted test ones.
            if (!p.m_customData.ContainsKey(KeySnapshot)) p.m_customData[KeySnapshot] = Take(p);

            // Uses the higher of 180 and the current skill, so a player at 200 keeps 200 while one
            // at 50 is raised to 180.
            foreach (string k in Learn) Crafting.GrantForTests(p, k, Mathf.Max(TestSkill, Crafting.Skill(p, k)));

            foreach (string[] m in Materials)
            {
                // The count in m[1] goes through int.Parse, so every count must be a plain
                // integer. Items the codec can't create are skipped.
                ItemDrop.ItemData it = ItemCodec.NewItem(m[0], int.Parse(m[1]));
                if (it != null) p.GetInventory().AddItem(it);
            }

            Gold.Add(p, 20000, true);
            int weapons = 0;
            foreach (Rarity r in new[] { Rarity.Uncommon, Rarity.Uncommon, Rarity.Rare, Rarity.Rare, Rarity.Rare })
            {
                ItemDrop.ItemData gear = null;
                // Rerolls up to 25 times while the roll is null or, until one weapon has been
                // kept, while it is not a weapon; after the first weapon any item is accepted. If
                // every try fails, the slot is skipped or a non-weapon is kept.
                for (int t = 0; t < 25 && (gear == null || (weapons < 1 && !gear.IsWeapon())); t++) { gear = LootRoller.CreateGear(1, r, ItemRole.Melee); }
                if (gear != null)
                {
                    if (gear.IsWeapon()) weapons++;
                    p.GetInventory().AddItem(gear);
                }
            }

            Crafting.Migrate(p);
            say("Professions playtest: Alchemy, Enchanting, Engineering, First Aid and Cooking learned at skill 60 (playtest only), materials, 5 test items and 2 gold given.");
            foreach (string s in Steps) say(s);
            return null;
        }

        static string End(Player p, Action<string> say)
        {
            if (!p.m_customData.TryGetValue(KeySnapshot, out string snapshot))
            {
                return "No professions playtest to end";
            }

            // The key filter matches the one in Take, so every profession key written during the
            // test is removed before the snapshot is replayed. ToList copies the keys first
            // because removing entries while enumerating the dictionary would throw.
            foreach (string key in p.m_customData.Keys.Where(k => k.StartsWith("ValheimMMO.Prof.") || k == "ValheimMMO.ProfScale" || k.StartsWith("ValheimMMO.Spec.") || k.StartsWith("ValheimMMO.Rank.") || k == "ValheimMMO.Crafts" || k == "ValheimMMO.Secondary").ToList())
            {
                p.m_customData.Remove(key);
            }

            // An empty snapshot restores nothing and leaves the player with no profession keys.
            // Each line splits on its first '=', so values may themselves contain '='; lines with
            // nothing before the '=' are skipped.
            foreach (string line in snapshot.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = line.IndexOf('=');
                if (eq > 0) p.m_customData[line.Substring(0, eq)] = line.Substring(eq + 1);
            }

            // Dropping the snapshot lets a later start take a fresh one.
            p.m_customData.Remove(KeySnapshot);
            say("Your real professions are back. The test items and materials stay in your bags (playtest-only: drop or destroy them).");
            return null;
        }

        static string Take(Player p)
        {
            // Joins the matching entries as key=value lines, one entry per line, for End to split
            // back apart.
            return string.Join("\n", p.m_customData.Where(kv => kv.Key.StartsWith("ValheimMMO.Prof.") || kv.Key == "ValheimMMO.ProfScale" || kv.Key.StartsWith("ValheimMMO.Spec.") || kv.Key.StartsWith("ValheimMMO.Rank.") || kv.Key == "ValheimMMO.Crafts" || kv.Key == "ValheimMMO.Secondary").Select(kv => kv.Key + "=" + kv.Value).ToArray());
        }

        static readonly string[] Learn = { "Alchemy", "Enchanting", "Engineering", "FirstAid", "Cooking" };

        static readonly string[] Steps =
        {
            "1. Enchant: Salvage & Reforge window (stand at a workbench), Enchant tab. Pick an Uncommon weapon, choose an enchant, press Enchant. Hover the item: 'Enchanted: +N ...' shows, and the character sheet (C) gains the stat. Enchant it again: the old one is replaced. Cost: dust + essences + copper.",
            "2. Disenchant: on the Salvage & Reforge tab, salvage a Rare item. As an enchanter you get Enchanting Dust and sometimes one more essence than a non-enchanter would.",
            "3. Throw a bomb: craft or use a Fire / Ooze / Frost bomb (materials are in your bags; Engineering workbench recipes). Aim at creatures and use it from the bags or action bar: damage to everyone in the blast, then 'Bomb cooldown' on the buff bar blocks the next one.",
            "4. Bandage while hurt: run 'mmo_playtest profs hurt', then use a Leather Strip Bandage. Stand still ~6 s: health rises. 'Recently bandaged' shows for 60 s and a second bandage is refused.",
            "5. Get hit while bandaging: hurt yourself again, bandage, then let a creature hit you (or walk away): 'Your bandage is interrupted' and the heal stops.",
            "6. Cure poison with a salve: run 'mmo_playtest profs poison', then use a Herbal Salve: the poison icon goes. (A salve is refused when you are not poisoned or burning.)",
            "7. Scholar's meal: craft and eat a Scholar's Honey Porridge (workbench). A buff shows; kill something and compare the XP number to normal (+3%). A second meal replaces it; a feast still stacks beside it.",
            "8. When done: 'mmo_playtest profs end' restores your real professions. (Gadgets to try too: Cart Axle Kit, Glimmerhook Lure, Scope Goggles, Bright Lantern.)",
        };

        /// <summary>
        /// Pairs of item name and count that Start adds to the inventory.
        /// </summary>
        static readonly string[][] Materials =
        {
            new[] { "MMO_EnchantingDust", "60" },
            new[] { "MMO_EssenceLesser", "30" },
            new[] { "MMO_EssenceGreater", "20" },
            new[] { "MMO_EssenceAstral", "5" },
            new[] { "LinenThread", "40" },
            new[] { "LeatherScraps", "60" },
            new[] { "Dandelion", "30" },
            new[] { "Honey", "20" },
            new[] { "Raspberry", "30" },
            new[] { "Thistle", "10" },
            new[] { "Resin", "30" },
            new[] { "Coal", "20" },
            new[] { "Flint", "20" },
            new[] { "Ooze", "15" },
            new[] { "FreezeGland", "10" },
            new[] { "Tin", "8" },
            new[] { "Bronze", "8" },
            new[] { "Crystal", "6" },
            new[] { "Feathers", "10" },
            new[] { "MMO_RoughGem", "6" },
            new[] { "Copper", "8" },
            new[] { "Guck", "4" },
            new[] { "SurtlingCore", "3" },
            new[] { "Iron", "4" },
        };
    }
}
