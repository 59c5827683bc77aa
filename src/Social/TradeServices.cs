/*
 * Plans, checks and applies the profession services a trade can carry: enchanting, setting a gem,
 * punching a socket and extracting a gem. Plan runs the shared checks (kind, item, soulbinding,
 * the crafter's tool), then the kind's own rules, then prices reagents and gold against the
 * crafter's stock and purse, yielding either a refusal sentence or a PendingService. The server
 * calls Plan with the crafter's data from CrafterData, and the client calls it through ClientPlan
 * with the local player as crafter and the partner's offered item. SamePlan compares two such
 * plans before anything is withdrawn, and Apply then writes the agreed plan into the item.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Loot;
using ValheimMMO.Professions;
using ValheimMMO.Stats;

namespace ValheimMMO.Social
{
    // The services a trade can carry, by the kind string a request names.

    public static class ServiceKinds
    {
        public const string Enchant = "ENCHANT";
        public const string SetGem = "SET_GEM";
        public const string AddSocket = "ADD_SOCKET";
        public const string ExtractGem = "EXTRACT_GEM";
        /// <summary>
        /// Plan refuses any request whose Kind is not in this list; Request.From uppercases the
        /// kind so lowercase requests still match these values.
        /// </summary>
        public static readonly string[] All = new[] { Enchant, SetGem, AddSocket, ExtractGem };
    }

    /// <summary>
    /// One reagent line of a plan: a prefab name and how many of it the crafter must hold.
    /// </summary>
    public class ServiceReagent
    {
        public string Prefab;
        public int Count;
    }

    // The plan both ends agree on: what is taken, what is paid for it.
    public class PendingService
    {
        /// <summary>
        /// One of the ServiceKinds values; Apply switches on it.
        /// </summary>
        public string Kind;
        /// <summary>
        /// Stays -1 for enchants and socket punches; gem setting and extraction store the resolved
        /// socket index here.
        /// </summary>
        public int Slot = -1;
        public string Stat;
        public int Value;
        public string GemId;
        public string PunchId;
        public string Crafter;
        public string Owner;
        public string Target;
        public List<ServiceReagent> Reagents = new List<ServiceReagent>();
        public long Gold;
        /// <summary>
        /// Shown to both ends and also compared by SamePlan, so differing text alone makes two
        /// plans unequal.
        /// </summary>
        public string Preview;
        public string Profession;
        /// <summary>
        /// The skill level the plan had to meet, for the profession named above.
        /// </summary>
        public int SkillFor;
        /// <summary>
        /// Starts from whether the item binds on equip; gem setting recomputes it.
        /// </summary>
        public bool Binds;
        /// <summary>
        /// True only for extraction, the one kind where Apply hands a gem back.
        /// </summary>
        public bool GemOut => Kind == ServiceKinds.ExtractGem;
    }

    public static class TradeServices
    {
        /// <summary>
        /// Custom-data keys whose values are comma-separated profession lists; Knows reads both.
        /// </summary>
        const string KeyCrafts = "ValheimMMO.Crafts";
        const string KeySecondary = "ValheimMMO.Secondary";

        // Test hook: skips the crafter's tool check.
        public static bool TestNoStation;

        public static bool Knows(Dictionary<string, string> custom, string profession)
        {
            if (custom == null) return false;
            // CSV strings compared whole: each entry is a profession, not a hint.
            foreach (var key in new[] { KeyCrafts, KeySecondary })
            {
                // Exact, case-sensitive entries: with "Mining,Enchanting", asking for "Enchanting"
                // matches but "Enchant" does not.
                if (custom.TryGetValue(key, out var csv) && (csv ?? "").Split(',').Contains(profession)) return true;
            }
            return false;
        }

        public static float Skill(Dictionary<string, string> custom, string profession) => Professions.ProfessionRanks.SkillOf(custom, profession);

        //========server========

        // A service's whole plan: the item's wish, the crafter's tools and
        // skill, the stock and purse passed through `have` and `gold`.
        // Null when the plan holds, else the reason a trade stops here.
        public static string Plan(Request r, ItemDrop.ItemData item, string owner,
            string crafter, Dictionary<string, string> custom,
            Func<string, int> have, long gold, out PendingService ps)
        {
            ps = null;
            // The checks run cheapest and most general first; the first failure returns its
            // sentence and ps stays null.
            if (r == null || !ServiceKinds.All.Contains(r.Kind)) return "Unknown service.";
            if (item == null) return "Your partner shows no item.";
            if (!Reforge.Enabled) return "Salvage and reforging are off on this server.";
            // An item soulbound to the owner passes; one bound to anyone else stops every kind of
            // service.
            if (Binding.IsSoulbound(item) && !Binding.IsBoundTo(item, owner)) return "That item is soulbound to someone else.";
            if (!TestNoStation)
            {
                // Enchanting needs the enchanting tool; every gem kind needs the gem tool, with a
                // phrase naming the task for the message.
                bool enchanting = r.Kind == ServiceKinds.Enchant;
                var toolNeed = crafter + " needs";
                var tool = ProfessionTools.ServerProblem(have,
                    enchanting ? ProfessionTools.EnchantTool : ProfessionTools.GemTool,
                    enchanting ? "enchant this" :
                    r.Kind == ServiceKinds.AddSocket ? "punch a socket" :
                    r.Kind == ServiceKinds.ExtractGem ? "take out gems" : "set gems");
                // Turns the tool message from the owner's point of view into the crafter's, so
                // "You need …" reads "<crafter> needs …".
                if (tool != null) return tool.Replace("You need", toolNeed);
            }

            var ps2 = new PendingService { Kind = r.Kind, Crafter = crafter, Owner = owner, Binds = Binding.WillBindOnEquip(item) };
            ItemCodec.DisplayName(item);
            switch (r.Kind)
            {
                case ServiceKinds.Enchant:
                    {
                        if (Legendaries.IsLegendary(item)) return "A legendary's stats are fixed.";
                        if (!Enchants.IsEnchantable(item)) return "Only weapons and armor can be enchanted.";
                        if (!Knows(custom, "Enchanting")) return "Requires Enchanting.";
                        int reqSkill = Enchants.RequiredSkill(item);
                        if (Skill(custom, "Enchanting") < reqSkill)
                            return $"Requires Enchanting {reqSkill}.";
                        // Enum.TryParse also accepts numeric strings, so IsDefined is what rejects
                        // a number like "999" that names no stat.
                        if (!Enum.TryParse(r.Stat ?? "", out StatType stat) || !Enum.IsDefined(typeof(StatType), stat))
                            return "Choose an enchant.";
                        if (!Enchants.Options(item).Contains(stat))
                            return $"{StatSheet.Label(stat)} doesn't fit this item.";
                        int asked = Enchants.ValueFor(item, stat);
                        // Refused only when the same stat is already there at least as strong; a
                        // different stat, or a weaker value of the same one, goes ahead and is
                        // overwritten by Apply.
                        if (Enchants.TryGet(item, out var cur, out int curVal) && cur == stat && curVal >= asked)
                            return "Already enchanted with that.";
                        // Its gold and per-prefab item counts become the plan's price, checked
                        // against stock below.
                        var r2 = Enchants.Cost(null, item);
                        ps2.Stat = stat.ToString();
                        ps2.Value = asked;
                        ps2.Gold = r2.Gold;
                        ps2.Reagents.AddRange(r2.Items.Select(kv => new ServiceReagent { Prefab = kv.Key, Count = kv.Value }));
                        ps2.Preview = "Pending enchant: " + Enchants.Text(stat, asked);
                        ps2.Profession = "Enchanting";
                        ps2.SkillFor = reqSkill;
                        break;
                    }
                case ServiceKinds.SetGem:
                    {
                        if (!Gems.Active) return "Gems are off on this server.";
                        if (!Knows(custom, "Gemcutting")) return "Requires Gemcutting.";
                        if (!Gems.TryRead(item, out var cur) || cur.Length == 0) return "This piece has no sockets.";
                        // A slot of -1 means the first empty socket: with sockets ["gemA", "",
                        // ""], slot 1 is chosen; none empty gives -1 and the next check refuses.
                        int slot = r.Slot >= 0 ? r.Slot : Array.FindIndex(cur, string.IsNullOrEmpty);
                        if (slot < 0 || slot >= cur.Length) return "This piece has no empty socket.";
                        // An explicit slot can point at a filled socket; setting never replaces a
                        // gem.
                        if (!string.IsNullOrEmpty(cur[slot])) return "The socket is taken: extract its gem first.";
                        var gem = Gems.Find(r.GemId);
                        string fit = Gems.FitReason(item, gem);
                        if (fit != null) return fit + ".";
                        // The gem's tier sets the Gemcutting skill needed, through ZoneSkill's
                        // clamped tier table.
                        int need = ZoneSkill(gem.Tier);
                        if (Skill(custom, "Gemcutting") < need) return $"Requires Gemcutting {need}.";
                        ps2.GemId = gem.Id;
                        ps2.Slot = slot;
                        ps2.Reagents.Add(new ServiceReagent { Prefab = gem.Id, Count = 1 });
                        // Replaces the starting value: setting binds only when the item's bind
                        // type is Equip and it is not already soulbound.
                        ps2.Binds = Binding.Get(item) == BindType.Equip && !Binding.IsSoulbound(item);
                        ps2.Preview = "Pending: set " + gem.Name;
                        ps2.Profession = "Gemcutting";
                        ps2.SkillFor = need;
                        break;
                    }
                case ServiceKinds.AddSocket:
                    {
                        if (!Gems.Active) return "Gems are off on this server.";
                        if (!Knows(custom, "Gemcutting")) return "Requires Gemcutting.";
                        // The punch item is both the reagent consumed and the source of the skill
                        // the service needs.
                        var punch = SocketPunch.Find(r.PunchId);
                        string fit = SocketPunch.FitReason(item, punch);
                        if (fit != null) return fit + ".";
                        string craft = SocketPunch.CrafterBlock(custom, punch);
                        if (craft != null) return craft + ".";
                        ps2.PunchId = punch.Prefab;
                        ps2.Reagents.Add(new ServiceReagent { Prefab = punch.Prefab, Count = 1 });
                        ps2.Preview = "Pending: add a prismatic socket";
                        ps2.Profession = "Gemcutting";
                        ps2.SkillFor = SocketPunch.SkillFor(punch);
                        break;
                    }
                case ServiceKinds.ExtractGem:
                    {
                        if (!Gems.Active) return "Gems are off on this server.";
                        if (!Knows(custom, "Gemcutting")) return "Only a Gemcutter can take a gem out.";
                        if (!Gems.TryRead(item, out var cur) || cur.Length == 0) return "This piece has no sockets.";
                        // With no slot given, the first socket holding a gem Gems recognises is
                        // taken; an explicit slot holding no known gem is refused as empty below.
                        int slot = r.Slot >= 0 ? r.Slot : Array.FindIndex(cur, s => Gems.Find(s) != null);
                        if (slot < 0 || slot >= cur.Length) return "There is no gem to take out.";
                        var g = Gems.Find(cur[slot]);
                        if (g == null) return "The socket is empty.";
                        int need = ZoneSkill(g.Tier);
                        if (Skill(custom, "Gemcutting") < need) return $"Requires Gemcutting {need}.";
                        ps2.GemId = g.Id;
                        ps2.Slot = slot;
                        // Extraction costs a gold fee and no reagents, so only the purse is
                        // checked for it.
                        ps2.Gold = Gems.ExtractFee(g);
                        ps2.Preview = "Pending: extract " + g.Name;
                        ps2.Profession = "Gemcutting";
                        ps2.SkillFor = need;
                        break;
                    }
            }
            // Shortfalls read as one sentence.
            var missing = new List<string>();
            foreach (var en in ps2.Reagents)
            {
                // With no stock function every reagent counts as zero held, so each one is listed
                // as missing.
                int h = have == null ? 0 : have(en.Prefab);
                // Lists the shortfall, not the total: needing 3 while holding 1 adds "2 <item
                // name>".
                if (h < en.Count) missing.Add($"{en.Count - h} {Reforge.ItemName(en.Prefab)}");
            }
            // Gold is added last, formatted as the shortfall amount, after any reagents.
            if (gold < ps2.Gold) missing.Add(Currency.Economy.Format(ps2.Gold - gold));
            // All shortfalls are reported together in one sentence instead of one at a time.
            if (missing.Count > 0) return crafter + " is missing " + string.Join(", ", missing) + ".";
            // ps is published only here, so a caller never receives a partial plan alongside a
            // refusal.
            ps = ps2;
            return null;
        }

        // Gem tier to the skill it needs: tier clamped to the known tiers, floored at 1.
        public static int ZoneSkill(int tier) =>
            Gems.Tiers.Count == 0 ? 1 : Mathf.Max(1, Gems.Tiers[Mathf.Clamp(tier, 0, Gems.Tiers.Count - 1)].Skill);

        // Write the service into the target item. Returns the packed gem
        // an extraction gives back, else null.
        public static string Apply(PendingService ps, ItemDrop.ItemData item)
        {
            string spec = null;
            switch (ps.Kind)
            {
                case ServiceKinds.Enchant:
                    // Stored as "Stat|Value" in invariant culture, replacing any enchant already
                    // on the item.
                    item.m_customData["ValheimMMO.Enchant"] = ps.Stat + "|" + ps.Value.ToString(CultureInfo.InvariantCulture);
                    break;
                case ServiceKinds.SetGem:
                    {
                        Gems.TryRead(item, out var cur);
                        cur[ps.Slot] = ps.GemId;
                        Gems.Put(item, cur);
                        break;
                    }
                case ServiceKinds.AddSocket:
                    SocketPunch.Apply(item, ps.Owner);
                    break;
                case ServiceKinds.ExtractGem:
                    {
                        // The gem item is made before the socket is touched, so the socket is
                        // cleared only when there is an item to return.
                        var made = ItemCodec.NewItem(ps.GemId, 1, 1);
                        if (made == null) return null;
                        Gems.TryRead(item, out var cur);
                        cur[ps.Slot] = "";
                        Gems.Put(item, cur);
                        var gem = Gems.Find(ps.GemId);
                        if (made != null)
                        {
                            if (gem != null && gem.IsSpec)
                            {
                                // A gem marked IsSpec comes back bound on pickup and tied to the
                                // item's owner.
                                Binding.Set(made, BindType.Pickup);
                                made.m_customData["ValheimMMO.BoundTo"] = ps.Owner;
                            }
                            // If the gem item could not be made, null is returned and the socket
                            // is left as it was.
                            spec = StoredItem.Pack(made);
                        }
                        break;
                    }
            }
            // Runs after every kind, so any service can trigger the bind-on-equip binding for the
            // owner.
            SocketPunch.BindIfBoE(item, ps.Owner);
            return spec;
        }

        // Same steps to the same item: what both ends compare before either
        // withdraws what it offered.
        public static bool SamePlan(PendingService a, PendingService b)
        {
            if (a == null || b == null) return false;
            // Crafter and owner are not compared; only the steps, price and preview text must
            // agree.
            if (a.Kind != b.Kind || a.Stat != b.Stat || a.Value != b.Value ||
                a.GemId != b.GemId || a.PunchId != b.PunchId || a.Slot != b.Slot ||
                a.Gold != b.Gold || a.Preview != b.Preview || a.Reagents.Count != b.Reagents.Count) return false;
            // Reagent counts were checked equal above, so Zip pairs every entry; the same reagents
            // in a different order count as different plans.
            return a.Reagents.Zip(b.Reagents, (x, y) => x.Prefab == y.Prefab && x.Count == y.Count).All(ok => ok);
        }

        //========client========

        // A crafter's custom data, stock and purse: the local player's own,
        // else read from the character's saved summary.
        public static bool CrafterData(string name, out Dictionary<string, string> custom,
            out Func<string, int> have, out long gold)
        {
            custom = null; have = null; gold = 0;
            var local = Player.m_localPlayer;
            // The local branch is taken only when the name maps to this peer's UID and matches the
            // local player's name, so live inventory and purse are used.
            if (local != null && ServerPlayers.PeerOf(name) == ZNet.GetUID() && ServerPlayers.Same(local.GetPlayerName(), name))
            {
                custom = local.m_customData;
                var self = local;
                have = prefab => Reforge.CountOf(self, prefab);
                gold = Currency.Gold.Get(local);
                return true;
            }
            // Otherwise the character's saved summary supplies the data; a name with no summary
            // fails and leaves all outputs empty.
            var s = Server.CharacterServer.SummaryOf(name);
            if (s == null) return false;
            custom = s.Custom;
            // one pass counts what each prefab means; a dozen different reagents
            // would each rescan the whole tree otherwise.
            var counts = Server.DupeWatch.ByPrefab(s);
            // A null or unknown prefab counts as zero held.
            have = prefab => prefab != null && counts.TryGetValue(prefab, out var n) ? n : 0;
            gold = s.Gold;
            return true;
        }
        // The item this trade is about, as the partner sees it offered.
        public static ItemDrop.ItemData PartnerItem()
        {
            // Null when no trade is open, there is no view, or the partner's side offers no
            // service.
            var p = TradeClient.IsOpen ? TradeClient.View?.Theirs?.Service : null;
            return p == null ? null : ValheimMMO.UI.TradeUi.ItemOf(p);
        }

        // The request an offer slot carries.
        public class Request
        {
            /// <summary>
            /// Kind is uppercased on reading; the other strings are kept as sent and may be null.
            /// </summary>
            public string Kind, Stat, GemId, PunchId;
            public int Slot = -1;

            /// <summary>
            /// A request with no "Slot" gets -1, which Plan treats as pick automatically; a Kind of
            /// "enchant" becomes "ENCHANT".
            /// </summary>
            public static Request From(JObject a) =>
                new Request
                {
                    Kind = ((string)a["Kind"] ?? "").ToUpperInvariant(),
                    Stat = (string)a["Stat"], GemId = (string)a["Gem"], PunchId = (string)a["Punch"],
                    Slot = (int?)a["Slot"] ?? -1,
                };
        }

        // Same plan, this player's purse and stock instead of a crafter's,
        // with the partner's item standing in for the one not in hand yet.
        public static string ClientPlan(Request r, out PendingService ps)
        {
            ps = null;
            var me = Player.m_localPlayer;
            var item = PartnerItem();
            if (me == null || item == null) return "Your partner shows no item.";
            // Here the partner is the item's owner and the local player is the crafter, so the
            // same checks run against this player's own skills, stock and gold.
            return Plan(r, item, TradeClient.View.Partner, me.GetPlayerName(),
                me.m_customData, prefab => Reforge.CountOf(me, prefab), Currency.Gold.Get(me), out ps);
        }
    }
}
