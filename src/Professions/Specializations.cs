using System;
using System.Collections.Generic;
using System.Linq;

namespace ValheimMMO.Professions
{
    /// <summary>
    /// A specialization: chosen in a gathering or crafting profession once its skill is
    /// high enough and paid for in gold. It adds perks and recipes of its own and lives
    /// in the character's saved data.
    /// </summary>
    public static class Specializations
    {
        /// <summary>
        /// The saved key is this prefix plus the profession name, and the value is the spec id;
        /// CheckSave splits keys the same way, so renaming breaks existing saves.
        /// </summary>
        public const string KeyPrefix = "ValheimMMO.Spec.";

        /// <summary>Does this profession have a specialisation at all?</summary>
        public static bool Applies(string profession) =>
            Enum.IsDefined(typeof(GatherProfession), profession ?? "") ||
            Enum.IsDefined(typeof(CraftProfession), profession ?? "");

        /// <summary>The specialization a character has chosen (null if none), as data, so
        /// the server can read a save file it does not have a Player for.</summary>
        public static string CurrentOf(Dictionary<string, string> custom, string profession)
        {
            if (custom == null || !custom.TryGetValue(KeyPrefix + profession, out var id)) { return null; }
            return ProfessionData.SpecById(id) == null ? null : id;   // a stale id is worth no perk
        }

        public static string Current(Player p, string profession) =>
            p == null ? null : CurrentOf(p.m_customData, profession);

        public static ProfessionData.SpecDef CurrentDef(Player p, string profession)
        {
            var id = Current(p, profession);
            return id == null ? null : ProfessionData.SpecById(id);
        }

        public static bool Has(Player p, string specId)
        {
            var def = ProfessionData.SpecById(specId);
            // An unknown id is never held.
            return def != null && Current(p, def.Profession) == specId;
        }

        /// <summary>One perk's value for this character right now; 0 when no specialization
        /// is chosen or the chosen one lacks that perk.</summary>
        public static float Perk(Player p, string profession, string perk)
        {
            var def = CurrentDef(p, profession);
            // The result cannot tell a missing perk from one set to 0.
            return def != null && def.Perk.TryGetValue(perk, out var v) ? v : 0f;
        }

        /// <summary>Test/inspection form: one profession's perk with no Player.</summary>
        public static float PerkOf(Dictionary<string, string> custom, string profession, string perk)
        {
            var id = CurrentOf(custom, profession);
            var def = id == null ? null : ProfessionData.SpecById(id);
            return def != null && def.Perk.TryGetValue(perk, out var v) ? v : 0f;
        }

        /// <summary>Sum of a perk over every specialization the character has chosen, for
        /// the few perks that are not tied to one profession.</summary>
        public static float PerkAny(Player p, string perk)
        {
            if (p == null) { return 0f; }
            var sum = 0f;
            foreach (var d in ProfessionData.Specs)
            {
                // Only a spec that is current for its own profession counts, so at most one adds
                // per profession.
                if (Current(p, d.Profession) == d.Id && d.Perk.TryGetValue(perk, out var v)) { sum += v; }
            }
            return sum;
        }

        // ---------------------------------------------------------------- choosing

        /// <summary>Why a character may not take this specialization, or null. Choosing
        /// another one in the same profession is respecialising and is allowed at the
        /// respec price.</summary>
        public static string Block(Player p, ProfessionData.SpecDef d)
        {
            if (d == null) { return "No such specialization"; }
            if (!Crafting.Knows(p, d.Profession)) { return "You don't know " + Crafting.Label(d.Profession); }
            // Choosing the same one again is refused; a different one in the same profession is a
            // respec and passes.
            if (Current(p, d.Profession) == d.Id) { return "You are already a " + d.Name; }
            if (Crafting.Skill(p, d.Profession) < ProfessionData.SpecSkill)
            {
                return "Specializing needs " + Crafting.Label(d.Profession) + " " + ProfessionData.SpecSkill.ToString("0");
            }
            return null;
        }

        /// <summary>What a choice in this profession costs: the specialization price for the
        /// first one, afterwards the respec price.</summary>
        public static long PriceFor(Player p, string profession) =>
            Current(p, profession) == null ? ProfessionData.SpecPrice : ProfessionData.RespecPrice;

        public static bool Choose(Player p, string specId, out string message)
        {
            var def = ProfessionData.SpecById(specId);
            // Block runs first and catches a null def, so def is set from here on.
            var blocked = Block(p, def);
            if (blocked != null) { message = blocked; return false; }
            // Priced before the key is written; writing it first would turn a first choice into a
            // respec.
            var price = PriceFor(p, def.Profession);
            if (Currency.Gold.Get(p) < price)
            {
                message = "Specializing costs " + Currency.Economy.Format(price, false);
                return false;
            }
            Server.EscrowClient.Before();
            if (!Currency.Gold.TrySpend(p, price))
            {
                message = "Specializing costs " + Currency.Economy.Format(price, false);
                return false;
            }
            // The spend and the key write both sit between Before and After.
            p.m_customData[KeyPrefix + def.Profession] = def.Id;
            Server.EscrowClient.After();
            message = "You are now a " + def.Name + " (" + Crafting.Label(def.Profession) + "): " + def.Description;
            return true;
        }

        /// <summary>Describes the specializations set or changed between two saves whose price
        /// was not spent between the two gold amounts, or null when everything was paid.</summary>
        public static string PaymentProblem(Dictionary<string, string> before, Dictionary<string, string> now, long goldBefore, long goldNow)
        {
            // Without both key sets, nothing is reported.
            if (before == null || now == null) { return null; }
            long owed = 0;
            var ids = new List<string>();
            foreach (var kv in now)
            {
                if (!kv.Key.StartsWith(KeyPrefix, StringComparison.Ordinal)) { continue; }
                // Unknown ids are skipped here; CheckSave is the one that reports them.
                if (ProfessionData.SpecById(kv.Value) == null) { continue; }
                before.TryGetValue(kv.Key, out var was);
                if (was == kv.Value) { continue; }   // not changed by this login
                // A changed key costs SpecPrice when the old value was empty or unknown, else
                // RespecPrice; e.g. a new spec in one profession and a switch in another owe
                // SpecPrice + RespecPrice.
                owed += string.IsNullOrEmpty(was) || ProfessionData.SpecById(was) == null ? ProfessionData.SpecPrice : ProfessionData.RespecPrice;
                ids.Add(kv.Value);
            }
            // Any gold drop at least as large as owed passes. Gold that rose is shown as 0c spent.
            if (owed <= 0 || goldBefore - goldNow >= owed) { return null; }
            return "specialization " + string.Join(", ", ids) + " without its price (" + owed + "c owed, " + Math.Max(0L, goldBefore - goldNow) + "c spent)";
        }

        // ---------------------------------------------------------------- tests

        public static void SetForTests(Player p, string profession, string specId)
        {
            // Null removes the key, leaving no specialization.
            if (specId == null) { p.m_customData.Remove(KeyPrefix + profession); return; }
            p.m_customData[KeyPrefix + profession] = specId;
        }

        /// <summary>Drop the specialization of a profession.</summary>
        public static void Clear(Player p, string profession)
        {
            if (!ReferenceEquals(p, null)) { p.m_customData.Remove(KeyPrefix + profession); }
        }

        // ---------------------------------------------------------------- recipes

        public class RecipeRef
        {
            public string prefab;
            public string name;
        }

        /// <summary>Everything only this specialization crafts: consumables, gems and
        /// socket punches.</summary>
        public static List<RecipeRef> RecipesOf(string specId)
        {
            // Consumables first, then gems, then socket punches.
            return Consumables.All.Where(c => c.spec == specId)
                .Select(c => new RecipeRef { prefab = c.prefab, name = c.name })
                .Concat(Loot.Gems.All.Where(g => g.Spec == specId)
                    .Select(g => new RecipeRef { prefab = g.Id, name = g.Name }))
                .Concat(Loot.SocketPunch.RecipeRefs(specId))
                .ToList();
        }

        // --------------------------------------------------------------- save check

        /// <summary>Does this login's save carry a specialization the character could not
        /// have earned: an unknown one, one of another profession, or a new one without
        /// the skill for it? Returns why, or null.</summary>
        public static string CheckSave(ValheimMMO.Server.SaveSummary before, ValheimMMO.Server.SaveSummary now)
        {
            foreach (var kv in now.Custom)
            {
                if (!kv.Key.StartsWith(KeyPrefix, StringComparison.Ordinal)) { continue; }
                var profession = kv.Key.Substring(KeyPrefix.Length);
                var def = ProfessionData.SpecById(kv.Value);
                // Checked for every key, changed or not, so an unknown id or one of another
                // profession fails even if the earlier save held it too.
                if (def == null || def.Profession != profession)
                {
                    return profession + " has the impossible specialization '" + kv.Value + "'";
                }
                string was = null;
                // With no earlier save, every specialization counts as new and must meet the skill
                // check.
                if (before != null) { before.Custom.TryGetValue(kv.Key, out was); }
                if (was == kv.Value) { continue; }   // not changed by this login
                // Up to 0.01 under SpecSkill still passes here, while Block in game needs the full
                // value.
                if (ProfessionRanks.SkillOf(now.Custom, profession) < ProfessionData.SpecSkill - 0.01f)
                {
                    return profession + " specialization " + def.Name + " needs skill "
                        + ProfessionData.SpecSkill.ToString("0") + ", character has "
                        + ProfessionRanks.SkillOf(now.Custom, profession).ToString("0.#");
                }
            }
            return null;
        }
    }
}
