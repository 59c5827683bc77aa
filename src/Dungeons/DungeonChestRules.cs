using System;
using System.Collections.Generic;
using System.Linq;

namespace ValheimMMO.Dungeons
{
    // Chests, doors and the keys that open them. Pure rules so they unit-test without
    // Valheim: whether a chest opens, what a door waits for, what an opened chest holds.
    public static class DungeonChestRules
    {
        // The dungeon clients' open range is 4; allow a little slack for lag.
        public const float OpenRange = 4f;
        public const float RangeSlack = 2.5f;
        public const string LockoutPrefix = "chest:";

        public enum Refusal
        {
            None,
            UnknownChest,
            NoRun,
            NotMember,
            NotInside,
            TooFar,
            Opened,      // already opened this run
            Guarded,     // its pack is still alive
            BossAlive,   // it sits beside a living boss arena
            Locked,      // needs the boss's key
        }

        // The rule. A chest opens once its guard pack is dead, its locking boss's arena is
        // empty, and - for a locked one - with its key.
        public static Refusal CanOpen(DungeonChestDef chest, bool inRun, bool member,
            bool inside, float distance, bool opened, bool guardAlive, bool bossAlive,
            bool hasKey)
        {
            if (chest == null) return Refusal.UnknownChest;
            if (!inRun) return Refusal.NoRun;
            if (!member) return Refusal.NotMember;
            if (!inside) return Refusal.NotInside;
            // Refused beyond 6.5 units.
            if (distance > OpenRange + RangeSlack) return Refusal.TooFar;
            // Order decides which refusal a player sees. An opened chest reports Opened even if
            // its guard is alive.
            if (opened) return Refusal.Opened;
            // A chest with no guard, boss or lock ignores the matching flag.
            if (!string.IsNullOrEmpty(chest.guard) && guardAlive) return Refusal.Guarded;
            if (!string.IsNullOrEmpty(chest.boss) && bossAlive) return Refusal.BossAlive;
            if (!string.IsNullOrEmpty(chest.locked) && !hasKey) return Refusal.Locked;
            return Refusal.None;
        }

        public static string Message(Refusal r, DungeonChestDef chest, string keyName)
        {
            // A null chest still gets a readable name.
            string name = chest?.name ?? "The chest";
            switch (r)
            {
                // None has no message. Callers get an empty string.
                case Refusal.None: return "";
                case Refusal.UnknownChest: return "There is no such chest here.";
                case Refusal.NoRun: return "Only a party inside the dungeon can open its chests.";
                case Refusal.NotMember: return "This copy belongs to another party.";
                case Refusal.NotInside: return "Stand inside the dungeon to open it.";
                case Refusal.TooFar: return "Come closer to open " + name + ".";
                case Refusal.Opened: return name + " has already been opened in this run.";
                case Refusal.Guarded: return name + " is guarded. Clear the room first.";
                case Refusal.BossAlive: return name + " is sealed while its keeper lives.";
                // An empty key name falls back to "a key".
                case Refusal.Locked: return name + " is locked. It needs " + (string.IsNullOrEmpty(keyName) ? "a key" : keyName) + ".";
                default: return "";
            }
        }

        // Chest rarity band for a boss level.
        public static int BossRarity(int level)
        {
            // Level 1 to 12 gives band 1, 13 to 34 gives band 2, and 35 and above gives band 3.
            if (level >= 35) return 3;
            if (level >= 13) return 2;
            return 1;
        }

        // What an opened chest holds. Coins follow the copper this run earned on
        // completion; one roll of the chest's own table.
        public static Roll Plan(ChestLootDef loot, int level, long completionCopper,
            Func<double> rnd)
        {
            loot = loot ?? new ChestLootDef();
            var r = new Roll();
            // Wallet fraction, clamped to at most 0.2 of the completion copper.
            double cf = Clamp(loot.coins, 0f, 0.2);
            // Coins scale the run's completion copper by the clamped fraction and a factor of 0.8
            // to 1.2 when rnd() is in [0, 1). With 1000 copper, coins 0.1 and rnd() 0.5 that gives
            // 100; it ranges from 80 to about 120. Any positive fraction pays at least 1.
            r.CoinsEach = cf <= 0 ? 0 : Math.Max(1L,
                (long)Math.Round(completionCopper * cf * (0.8 + rnd() * 0.4)));

            // Gear never exceeds rarity 2, even at band 3. Below level 13 the cap is 1, so a rare
            // roll there yields an uncommon.
            int cap = Math.Min(2, BossRarity(level));
            int gear = Math.Max(0, Math.Min(3, loot.items));
            for (int i = 0; i < gear; i++)
            {
                double r2 = rnd();
                // One draw picks the tier. With rare 0.1 and uncommon 0.3, a draw of 0.05 gives 2,
                // 0.25 gives 1 and 0.5 gives 0. A 0 adds nothing, so Gear can hold fewer entries
                // than items.
                int roll = r2 < loot.rare ? 2
                    : r2 < loot.rare + loot.uncommon ? 1
                    : 0;
                if (roll > 0) r.Gear.Add(Math.Min(roll, cap));
            }

            foreach (var f in loot.consumables ?? new List<ConsumableDropDef>())
            {
                if (f == null || string.IsNullOrEmpty(f.prefab)) continue;
                // A chance of 0 never drops. With rnd() below 1, a chance of 1 always drops.
                if (rnd() >= f.chance) continue;
                int min = Math.Max(1, f.min);
                int max = Math.Max(min, f.max);
                // This picks an amount from min to max inclusive. With min 2, max 4 and rnd() 0.5
                // that is 2 + floor(1.5) = 3. The Math.Min below keeps max if rnd() returns 1.
                int amount = min + (int)Math.Floor(rnd() * (max - min + 1));
                r.Consumables.Add(new KeyValuePair<string, int>(f.prefab, Math.Min(amount, max)));
            }

            // Signature luck is held to 0 to 0.5, the same range Problems checks.
            r.SignatureLuck = (float)Clamp(loot.signature, 0, 0.5);
            return r;
        }

        private static double Clamp(double v, double lo, double hi) => v < lo ? lo : v > hi ? hi : v;

        public sealed class Roll
        {
            public long CoinsEach;
            /// <summary>
            /// Each entry is a rarity of 1 or 2.
            /// </summary>
            public readonly List<int> Gear = new List<int>();
            public readonly List<KeyValuePair<string, int>> Consumables = new List<KeyValuePair<string, int>>();
            public float SignatureLuck;
        }

        // Time limit in seconds that decides whether a member shares an opened chest.
        public const float PresentSeconds = 60f;

        // Who shares an opened chest: members under the time limit who are neither gms
        // nor already paid by their own chest.
        public static List<string> Sharers(IEnumerable<KeyValuePair<string, float>> membersSinceInside,
            Func<string, bool> savedToChest, Func<string, bool> isGm)
        {
            // The comparison is strict: a member at exactly 60 seconds does not share.
            return membersSinceInside
                .Where(m => m.Value < PresentSeconds && !isGm(m.Key) && !savedToChest(m.Key))
                .Select(m => m.Key)
                .ToList();
        }

        // -------------------------------------------------------------- doors

        // A door opens on "boss:<id>", "key:<id>" or "pack:<id>": its lock is met by a
        // boss's death, a chest's key, or a whole pack's.
        public static bool DoorOpen(DungeonDoorDef door, ICollection<string> killed,
            ICollection<string> keys, ICollection<string> cleared)
        {
            if (door == null || string.IsNullOrEmpty(door.opens)) return false;
            // The split is at the first colon, so the id part may itself contain colons here.
            // Problems splits on every colon and reports such an id. A colon at position 0 means
            // an empty kind and is refused.
            int colon = door.opens.IndexOf(':');
            if (colon <= 0) return false;
            string kind = door.opens.Substring(0, colon);
            string what = door.opens.Substring(colon + 1);
            switch (kind)
            {
                case "boss": return killed != null && killed.Contains(what);
                case "key": return keys != null && keys.Contains(what);
                case "pack": return cleared != null && cleared.Contains(what);
            }
            return false;
        }

        // ---------------------------------------------------------- validation

        // Structural check of one dungeon's chests, doors and keys, so a bad id, a door
        // wired to nothing or a key nothing gives shows up before a party stands on it.
        public static List<string> Problems(string did, IList<DungeonChestDef> chests,
            IList<DungeonDoorDef> doors, IList<DungeonKeyDef> keys, Func<string, bool> roomExists,
            Func<string, string, bool> roomHasDoor, ICollection<string> bossIds,
            ICollection<string> packIds, ICollection<string> keyedByBossOrPack)
        {
            var problems = new List<string>();
            chests = chests ?? new List<DungeonChestDef>();
            doors = doors ?? new List<DungeonDoorDef>();
            keys = keys ?? new List<DungeonKeyDef>();
            // Null key ids count as "", so two null ids are reported as duplicates.
            var keyIds = new HashSet<string>(keys.Select(k => k.id ?? ""));
            if (keyIds.Count != keys.Count) problems.Add(did + ": key ids must be unique");
            if (chests.Select(c => c.id).Distinct().Count() != chests.Count)
                problems.Add(did + ": chest ids must be unique");
            if (doors.Select(c => c.id).Distinct().Count() != doors.Count)
                problems.Add(did + ": door ids must be unique");

            // This starts with keys that bosses or packs give. Chests add theirs below, and the
            // key loop checks every key against the result.
            var givenByKey = new HashSet<string>(keyedByBossOrPack ?? new List<string>());
            foreach (var c in chests)
            {
                string where = did + "/chest " + c.id;
                if (string.IsNullOrEmpty(c.id) || string.IsNullOrEmpty(c.name))
                    problems.Add(where + ": a chest needs an id and a name");
                // A null room is looked up as "".
                if (!roomExists(c.room ?? ""))
                    problems.Add(where + ": room '" + c.room + "' not in the layout");
                if (!string.IsNullOrEmpty(c.guard) && !packIds.Contains(c.guard))
                    problems.Add(where + ": guard '" + c.guard + "' is not a pack");
                if (!string.IsNullOrEmpty(c.boss) && !bossIds.Contains(c.boss))
                    problems.Add(where + ": boss '" + c.boss + "' is not a boss");
                if (!string.IsNullOrEmpty(c.locked) && !keyIds.Contains(c.locked))
                    problems.Add(where + ": locked by unknown key '" + c.locked + "'");
                if (!string.IsNullOrEmpty(c.key))
                {
                    if (!keyIds.Contains(c.key)) problems.Add(where + ": gives unknown key '" + c.key + "'");
                    // The key is recorded even when unknown, so only the unknown-key problem is
                    // reported for it.
                    givenByKey.Add(c.key);
                }
                var lt = c.loot ?? new ChestLootDef();
                // Plan clamps coins to the same 0 to 0.2 range. This reports values that would be
                // clamped silently.
                if (lt.coins < 0 || lt.coins > 0.2f)
                    problems.Add($"{where}: coins {lt.coins} (0-0.2 of the completion copper)");
                if (lt.items < 0 || lt.items > 3)
                    problems.Add($"{where}: items {lt.items} (0-3)");
                // The slack lets float sums such as 0.7 + 0.3 pass.
                if (lt.uncommon < 0 || lt.rare < 0 || lt.uncommon + lt.rare > 1.0001f)
                    problems.Add(where + ": uncommon + rare must be 0-1");
                if (lt.signature < 0 || lt.signature > 0.5f)
                    problems.Add($"{where}: signature luck {lt.signature} (0-0.5)");
                if (!string.IsNullOrEmpty(lt.signatureFrom) && !bossIds.Contains(lt.signatureFrom))
                    problems.Add(where + ": signatureFrom '" + lt.signatureFrom + "' is not a boss");
                foreach (var f in lt.consumables ?? new List<ConsumableDropDef>())
                {
                    if (f == null || string.IsNullOrEmpty(f.prefab) || f.min < 1 || f.max < f.min ||
                        f.chance <= 0 || f.chance > 1)
                        problems.Add(where + ": a consumable needs a prefab, 1 <= min <= max and a chance in (0, 1]");
                }
            }

            foreach (var d in doors)
            {
                string where = did + "/door " + d.id;
                if (string.IsNullOrEmpty(d.id) || string.IsNullOrEmpty(d.name))
                    problems.Add(where + ": a door needs an id and a name");
                if (!roomExists(d.room ?? ""))
                    problems.Add(where + ": room '" + d.room + "' not in the layout");
                else if (!roomHasDoor(d.room, d.side ?? ""))
                    problems.Add($"{where}: {d.room} has no doorway on side '{d.side}'");
                // An exact match, so a null or differently cased look is reported.
                if (d.look != "grate" && d.look != "wall")
                    problems.Add($"{where}: look '{d.look}' (grate | wall)");
                string[] o = (d.opens ?? "").Split(':');
                if (o.Length != 2)
                    problems.Add(where + ": opens must be boss:<id>, key:<id> or pack:<id>");
                else if (o[0] == "boss" && !bossIds.Contains(o[1]))
                    problems.Add(where + ": opens after unknown boss '" + o[1] + "'");
                else if (o[0] == "pack" && !packIds.Contains(o[1]))
                    problems.Add(where + ": opens after unknown pack '" + o[1] + "'");
                else if (o[0] == "key" && !keyIds.Contains(o[1]))
                    problems.Add(where + ": opens with unknown key '" + o[1] + "'");
                else if (o[0] != "boss" && o[0] != "pack" && o[0] != "key")
                    problems.Add(where + ": opens must be boss:<id>, key:<id> or pack:<id>");
            }
            // Every key must be givable: a key nothing can give is a locked door that
            // cannot open.
            foreach (var k in keys)
            {
                if (string.IsNullOrEmpty(k.name)) problems.Add(did + "/key " + k.id + ": a key needs a name");
                if (!givenByKey.Contains(k.id ?? ""))
                    problems.Add(did + "/key " + k.id + ": nothing gives it (a chest, boss or pack \"key\")");
            }
            return problems;
        }
    }
}
