/*
 * Builds the in-game guide as a flat list of Entry records, one for each zone, enabled dungeon,
 * raid, boss and reputation camp, plus the capital when that camp exists. Build stores the player
 * and the veil flag in static fields for the length of one build, so the helper predicates
 * (ZoneKnown, BossKnown, CampKnown, ItemKnown) can check what that player has discovered. A
 * finally block resets both fields, so those helpers only mean something while Build runs. Each
 * per-kind builder fills in facts, bosses, loot and Related link keys, and may finish by cutting
 * the entry down with Veil. Build then closes locked content, applies the tier rule under the
 * veil, and hides unreached zone names. Suggested picks from a finished list what a given level
 * should do next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Dungeons;
using ValheimMMO.Progression;
using ValheimMMO.Quests;
using ValheimMMO.Raids;
using ValheimMMO.World;

/// <summary>
/// The adventurer's guide: dungeons, raids, zones, bosses and camps in one list, for levels 1-60.
/// Built fresh from the live definitions every time it opens, so it always matches the server it
/// is running on: the bosses it names are the ones this server will actually fight.
/// </summary>
namespace ValheimMMO.UI
{
    public static class AdventureGuide
    {
        /// <summary>
        /// KindName turns each value into its lower-case name, which prefixes every KeyId and every
        /// Related link, so renaming a value changes every link key.
        /// </summary>
        public enum Kind { Zone, Dungeon, Raid, Boss, Camp }

        /// <summary>One line under a heading in the right column.</summary>
        public sealed class Fact
        {
            public string Label;
            public string Value;
            /// <summary>
            /// Optional colour string for the value; null leaves the default, and the builders pass
            /// Theme constants or rarity and reputation colours.
            /// </summary>
            public string Hex;
            public Fact(string label, string value, string hex = null) { Label = label; Value = value; Hex = hex; }
        }

        public sealed class BossLine
        {
            /// <summary>
            /// Shown as UnknownBoss while the veil hides a boss that has not been seen.
            /// </summary>
            public string Name;
            /// <summary>
            /// Each builder computes this in its own way: the zone's BossLevel, the dungeon level
            /// plus the boss's bonus, the raid boss's own level, or the zone's Max for an outlaw
            /// leader.
            /// </summary>
            public int Level;
            public string Note;
        }

        public sealed class LootLine
        {
            /// <summary>
            /// A loot line with no Hex is drawn in the default colour.
            /// </summary>
            public string Text;
            public string Hex;
            public LootLine(string text, string hex = null) { Text = text; Hex = hex; }
        }

        /// <summary>
        /// Filled by one builder, then read and changed by Build's later passes (gating, the tier
        /// rule, renaming the zone) and by Suggested.
        /// </summary>
        public sealed class Entry
        {
            public Kind Kind;
            /// <summary>
            /// Zones and bosses use Slug of their name, dungeons and raids their definition id, and
            /// camps their faction id or "capital".
            /// </summary>
            public string Id;
            public string Name;
            /// <summary>
            /// A zone display name; Build and ApplyTierRule match entries to zones by this string,
            /// and Build may replace it with Beyond after those passes.
            /// </summary>
            public string Zone;
            public string Intro;
            public string Where;
            /// <summary>
            /// For a raid, Max is fixed at the level cap and only Min is shown.
            /// </summary>
            public int Min;
            public int Max;
            /// <summary>
            /// Cleared by Build when the entry's zone is not open yet or its Min is still closed;
            /// Closed then holds the reason, and Suggested skips such entries.
            /// </summary>
            public bool Open = true;
            public string Closed;
            /// <summary>
            /// The progression key a dungeon or raid needs, or null when gates are off; HasKey
            /// stays true when there is no key.
            /// </summary>
            public string Key;
            public bool HasKey = true;
            /// <summary>
            /// Set only for bosses, from whether the local player holds the boss's key.
            /// </summary>
            public bool Defeated;
            /// <summary>
            /// True when the entry has a map Position: a found dungeon entrance, a discovered camp,
            /// a raid whose anchor camp is discovered, a boss pin, or the revealed capital.
            /// </summary>
            public bool Known;
            /// <summary>
            /// Set only for the capital, from whether it is in the discovered camp set.
            /// </summary>
            public bool Visited;
            public Vector3 Position;
            /// <summary>
            /// Whether the entry is cut down to what a newcomer knows: set while the player has not
            /// discovered it, so its name, zone and bosses stay hidden until they do.
            /// </summary>
            public bool Hidden;
            /// <summary>
            /// Filled in by Suggested with the reason the entry is recommended.
            /// </summary>
            public string Why;
            public readonly List<Fact> Facts = new List<Fact>();
            public readonly List<BossLine> Bosses = new List<BossLine>();
            public readonly List<LootLine> Loot = new List<LootLine>();
            /// <summary>Link keys of related entries, so the guide can follow a thread.</summary>
            public readonly List<string> Related = new List<string>();

            /// <summary>
            /// The link key format: kind Dungeon with Id "crypt" gives "dungeon:crypt". Related
            /// lists hold strings of this same form.
            /// </summary>
            public string KeyId { get { return KindName(Kind) + ":" + Id; } }
            public string Levels
            {
                get
                {
                    // Raids run to the level cap, so only the floor is shown: Min 50 gives "50+".
                    if (Kind == Kind.Raid) return Min + "+";
                    // Min 5 and Max 5 give "5"; Min 5 and Max 10 give "5-10".
                    return Min == Max ? "" + Min : Min + "-" + Max;
                }
            }
        }

        /// <summary>
        /// Replaces an entry's Zone, Where text and Zone fact when the player has not reached that
        /// zone.
        /// </summary>
        public const string Beyond = "Somewhere beyond"; // what the guide calls lands not yet reached
        /// <summary>
        /// Used in BossLines, in the Boss fact and as the name of a veiled boss entry.
        /// </summary>
        public const string UnknownBoss = "Unknown"; // the boss's name, before it has been seen

        /// <summary>
        /// Kind.Raid gives "raid"; the same string starts every link key of that kind.
        /// </summary>
        public static string KindName(Kind k) { return k.ToString().ToLowerInvariant(); }

        /// <summary>
        /// The veil: how much of the realm the player can see is what they have discovered, not
        /// what exists. It falls away when everything is set to be shown.
        /// </summary>
        private static Player _p;
        /// <summary>
        /// True only during Build, for a real player, while Seen.ShowAll is off; while it is false,
        /// every ...Known helper returns true and nothing is hidden.
        /// </summary>
        private static bool _veil;

        /// <summary>
        /// The order of the appends fixes display order: zones in Zones.All order, dungeons and
        /// raids by minLevel, bosses by BossLevel, then camps. With no player, only "starter"
        /// counts as discovered and the veil stays off.
        /// </summary>
        public static List<Entry> Build(Player p)
        {
            var list = new List<Entry>();
            var found = p == null ? new HashSet<string>(new[] { "starter" }) : Camps.Discovered(p);
            // The builders read _p and _veil through the helpers, so both must be set before the
            // first builder runs.
            _p = p;
            _veil = p != null && !Seen.ShowAll;
            try
            {
                // Zone entries come first, and the gating pass below finds zones by the same names
                // these entries carry.
                foreach (var z in Zones.All) list.Add(ZoneEntry(z, found));
                foreach (var d in DungeonData.Enabled.OrderBy(d => d.minLevel)) list.Add(DungeonEntry(p, d, found));
                foreach (var r in RaidDefs.All.OrderBy(r => r.minLevel)) list.Add(RaidEntry(p, r, found));
                // BossNames yields boss tokens; BossLevel sorts them in ascending level.
                foreach (var b in BossNames().OrderBy(ProgressionKeys.BossLevel)) list.Add(BossEntry(b));
                foreach (var f in Reputation.Factions)
                {
                    // Each faction is one camp entry; its tier decides its zone.
                    list.Add(CampEntry(f, found));
                    // The capital stands beside the starting camp and shares its faction.
                    if (f.Id == "starter" && Camps.Get("capital") != null) list.Add(CapitalEntry(f, found));
                }

                // Gate what is locked, so the guide is honest about what a player can reach now.
                foreach (var e in list)
                {
                    // Matched by display name; an entry whose Zone names no zone gets no zone
                    // gate.
                    var zone = Zones.All.FirstOrDefault(z => z.Name == e.Zone);
                    // A closed zone takes priority: continue skips the level check, so the zone's
                    // message is kept.
                    if (zone != null && !OpenZones.IsOpen(zone)) { e.Open = false; e.Closed = "Opens with the " + zone.Name + ", later in the beta"; continue; }
                    // Zone entries are spared the level check; any other entry closes when its Min
                    // is closed, using OpenZones' text with the trailing period trimmed.
                    if (e.Kind != Kind.Zone && OpenZones.Closed(e.Min)) { e.Open = false; e.Closed = OpenZones.ClosedText("It", e.Min).TrimEnd('.'); }
                }
                // Only under the veil; when everything is shown, locked tiers keep their full
                // entries.
                if (_veil) ApplyTierRule(list);
                // A hidden entry does not name a zone the player has not reached.
                foreach (var e in list) if (e.Hidden && !ZoneKnown(e.Zone)) e.Zone = Beyond;
                // The finally block still runs after this return and clears the statics.
                return list;
            }
            finally { _p = null; _veil = false; }
        }

        // The realm the player has reached, rather than the realm as it is.
        private static bool ZoneKnown(string zoneName) { return !_veil || Seen.ZoneNamed(_p, zoneName); }
        /// <summary>
        /// Takes the zone itself; the string overload above is used where only a zone name is at
        /// hand.
        /// </summary>
        private static bool ZoneKnown(Zones.Zone z) { return !_veil || Seen.Zone(_p, z); }
        private static bool BossKnown(string boss)
        {
            // A boss counts as known when its zone's tier is open or the player has seen it; a
            // boss with no zone from Zones.ForBoss needs the sighting.
            return !_veil || TierOpenOf(Zones.ForBoss(boss)) || Seen.Boss(_p, boss);
        }
        /// <summary>Whether the tier of a zone is open to the player.</summary>
        private static bool TierOpenOf(Zones.Zone z) { return z != null && Seen.TierOpen(_p, z.Tier); }
        /// <summary>
        /// A camp is known when its flight path is discovered (it is in found) or the player has
        /// seen it.
        /// </summary>
        private static bool CampKnown(string campId, HashSet<string> found) { return !_veil || found.Contains(campId) || Seen.Camp(_p, campId); }
        /// <summary>
        /// An item is known unless DiscoveryPanel still veils its prefab for this player.
        /// </summary>
        private static bool ItemKnown(string prefab) { return !_veil || !DiscoveryPanel.IsVeiled(_p, prefab); }

        /// <summary>
        /// A new player does not know the realm: only the zones of open tiers are shown. The first
        /// zone beyond them stays as a blank entry; everything in the zones after it is removed.
        /// </summary>
        private static void ApplyTierRule(List<Entry> list)
        {
            // Marks the earliest zone, in Zones.All order, whose tier is not open; zones in open
            // tiers are skipped without using it up.
            bool first = true;
            var knownKeys = new HashSet<string>();
            foreach (var z in Zones.All)
            {
                // Zones in open tiers keep all their entries untouched.
                if (Seen.TierOpen(_p, z.Tier)) continue;
                // Only the first locked zone keeps a blank entry of its own.
                bool guardian = first;
                first = false;
                // Loops over a copy because entries are removed from the list inside the loop.
                foreach (var e in list.ToList())
                {
                    if (e.Zone != z.Name) continue;
                    // In the first locked zone only the zone entry survives, cut down to its biome
                    // and level range; that zone's dungeons, raids, boss and camp are removed, as
                    // is everything in later locked zones.
                    if (guardian && e.Kind == Kind.Zone)
                    {
                        e.Hidden = true;
                        e.Known = false;
                        e.Where = "The " + BiomeName(z.Biome);
                        e.Intro = "Defeat the guardian of the previous land to learn more.";
                        e.Facts.Clear(); e.Bosses.Clear(); e.Loot.Clear(); e.Related.Clear();
                        // A zone with Min 20 and Max 30 keeps the single fact "Levels: 20-30".
                        e.Facts.Add(new Fact("Levels", string.Format("{0}-{1}", z.Min, z.Max)));
                    }
                    else { list.Remove(e); knownKeys.Add(e.KeyId); }
                }
            }
            // No link is allowed to lead somewhere the guide would not show.
            foreach (var e in list) e.Related.RemoveAll(knownKeys.Contains);
        }

        private static string FindHint(Zones.Zone zone)
        {
            // Both hint helpers read _veil through ZoneKnown, so called outside Build they always
            // name the zone.
            return ZoneKnown(zone) ? "Explore the " + zone.Name + " to find it." : "It lies somewhere beyond the lands you know. Keep exploring to find it.";
        }

        private static string WhereHint(Zones.Zone zone)
        {
            return ZoneKnown(zone) ? "Somewhere in the " + zone.Name : Beyond;
        }

        /// <summary>Cut an entry down to what a newcomer knows: its name, its land, and the hint.</summary>
        private static void Veil(Entry e, string name, Zones.Zone zone)
        {
            // Veil is the last step in the dungeon, raid, boss and camp builders. Callers that
            // keep something (the camp's bosses and loot, the boss's status) copy it before this
            // call and add it back afterwards.
            e.Hidden = true;
            e.Known = false;
            e.Name = name;
            e.Intro = FindHint(zone);
            // The zone is the world's to know, not the entry's: it names where to go.
            e.Where = WhereHint(zone);
            e.Bosses.Clear();
            e.Loot.Clear();
            e.Related.Clear();
            // The only link left points at the zone entry; if the tier rule removes that zone, the
            // link is pruned with it.
            e.Related.Add(KindName(Kind.Zone) + ":" + Slug(zone.Name));
            // Facts about a place the player has not reached are gone too, whatever the entry said.
            for (int i = e.Facts.Count - 1; i >= 0; i--)
            {
                var f = e.Facts[i];
                // The Zone fact is kept but may now read Beyond; facts that name people, places or
                // the boss are dropped.
                if (f.Label == "Zone") f.Value = ZoneKnown(zone) ? zone.Name : Beyond;
                else if (f.Label == "Flight Master" || f.Label == "Harbour Master" || f.Label == "Riding trainer"
                         || f.Label == "Outlaws" || f.Label == "Boss" || f.Label == "Camp") e.Facts.RemoveAt(i);
            }
        }

        /// <summary>Every boss the realm has: one per zone first, then the others by level.</summary>
        private static IEnumerable<string> BossNames()
        {
            // Deduplicates by localized name, so two tokens with one display name yield one boss,
            // and the first token seen wins.
            var seen = new HashSet<string>();
            // Each zone's boss comes first, so a zone boss is never replaced by another token with
            // the same name.
            foreach (var z in Zones.All)
                if (seen.Add(Localized(z.Boss))) yield return z.Boss;
            // The remaining bosses follow in ascending level order from BossLevels.
            foreach (var kv in Zones.BossLevels.OrderBy(kv => kv.Value))
            {
                if (kv.Key.EndsWith("_p3", StringComparison.Ordinal)) continue; // the forms, not bosses met on their own
                var n = Localized(kv.Key);
                // Skips names that come back from localization still beginning with "[" or "$".
                if (n.StartsWith("[", StringComparison.Ordinal) || n.StartsWith("$", StringComparison.Ordinal)) continue;
                if (seen.Add(n)) yield return kv.Key;
            }
        }

        /// <summary>
        /// Produces one of two shapes: an unreached zone gets only its biome, levels, gear tier and
        /// ship; a reached zone also gets its camp, boss, outlaws, loot and links to its boss,
        /// camp, dungeons and raids.
        /// </summary>
        private static Entry ZoneEntry(Zones.Zone z, HashSet<string> found)
        {
            var camp = CampOf(z);
            var e = new Entry
            {
                Kind = Kind.Zone, Id = Slug(z.Name), Name = z.Name, Zone = z.Name,
                Min = z.Min, Max = z.Max,
            };
            // The best rarity for the zone's top level, as a number; it widens the item-level
            // range and picks the colour. ItemLevel 10 with a value of 2 gives "item level 10 to
            // 14".
            int lootTier = (int)Loot.LootRoller.BestForLevel(z.Max);

            // A zone the player has not reached is a rumour, not a destination: its boss,
            // its camp and its outlaws all stay hidden until it has been seen.
            if (!ZoneKnown(z))
            {
                e.Where = "The " + BiomeName(z.Biome);
                e.Intro = string.Format("Not explored yet. Creatures of level {0} to {1}. Travel there to learn more.", z.Min, z.Max);
                e.Facts.Add(new Fact("Levels", z.Min + "-" + z.Max));
                e.Facts.Add(new Fact("Gear", z.Name + " tier, item level " + z.ItemLevel));
                e.Facts.Add(new Fact("Status", "Not explored yet", Theme.HexDim));
                // The ship fact is shown even for an unreached zone, because it tells how to get
                // there.
                AddShipFact(e, found);
                return e;
            }

            // Decides every place the boss's name appears below: the intro, the Boss fact, the
            // BossLine and the loot line.
            bool bossSeen = BossKnown(z.Boss);
            bool campFound = camp != null && CampKnown(camp.Id, found);
            string boss = bossSeen ? Localized(z.Boss) : "An unknown boss";
            // Null when the zone has no camp, which also drops the camp clause from Where.
            string campName = camp == null ? null : (campFound ? camp.Name : "not found yet");
            e.Where = camp != null ? "The " + BiomeName(z.Biome) + "; its camp is " + campName : "The " + BiomeName(z.Biome);
            e.Intro = string.Format("Creatures of level {0} to {1}, rising the farther they roam from the start. {2} waits at the end of the zone.",
                z.Min, z.Max, boss);
            // Gives the zone a map position only when its camp has been discovered.
            if (camp != null) Place(e, camp.Id, found);
            e.Facts.Add(new Fact("Levels", z.Min + "-" + z.Max));
            e.Facts.Add(new Fact("Gear", z.Name + " tier, item level " + z.ItemLevel));
            if (camp != null) e.Facts.Add(new Fact("Camp", campFound ? camp.Name : "Not found yet", campFound ? null : Theme.HexDim));
            e.Facts.Add(new Fact("Boss", (bossSeen ? boss : UnknownBoss) + " (level " + z.BossLevel + ")"));
            // Outlaws are looked up by biome; when there are none, both the fact and the leader's
            // BossLine are left out.
            var bandRoster = Humans.HumanRoster.ForBiome(z.Biome);
            if (bandRoster != null) e.Facts.Add(new Fact("Outlaws", bandRoster.Name));
            AddShipFact(e, found);
            e.Bosses.Add(new BossLine { Name = bossSeen ? boss : UnknownBoss, Level = z.BossLevel, Note = "The zone's boss" });
            if (bandRoster != null)
                e.Bosses.Add(new BossLine { Name = bandRoster.LeaderName, Level = z.Max, Note = "Leader of the " + bandRoster.Name + " (Elite), in their stronghold" });
            e.Loot.Add(new LootLine("World drops: " + z.Name + " gear, item level " + z.ItemLevel + " to " + (z.ItemLevel + 2 * lootTier), Loot.LootRoller.RarityColor((Loot.Rarity)lootTier)));
            var examples = TierExamples(z.Tier, 5);
            // TierExamples already filters out items the player has not seen, so this line can be
            // missing under the veil.
            if (examples.Count() > 0) e.Loot.Add(new LootLine("Such as " + string.Join(", ", examples.ToArray())));
            e.Loot.Add(new LootLine((bossSeen ? boss : "The zone's boss") + ": two pieces of boss gear, Bind on Pickup", Loot.LootRoller.RarityColor(Loot.Rarity.Rare)));
            // Before the camp is found, its name and cloak stay generic.
            if (camp != null)
                e.Loot.Add(new LootLine(campFound
                    ? "Exalted with " + camp.Name + ": the " + Reputation.CloakName(camp)
                    : "Exalted with the zone's camp: its cloak"));
            e.Related.Add(KindName(Kind.Boss) + ":" + Slug(z.Boss));
            if (camp != null) e.Related.Add(KindName(Kind.Camp) + ":" + camp.Id);
            foreach (var d in DungeonData.Enabled.Where(d => d.Zone == z)) e.Related.Add(KindName(Kind.Dungeon) + ":" + d.id);
            // Raids link to a zone through their tier, clamped by ZoneOfTier.
            foreach (var r in RaidDefs.All.Where(r => ZoneOfTier(r.tier) == z)) e.Related.Add(KindName(Kind.Raid) + ":" + r.id);
            return e;
        }

        /// <summary>
        /// Builds the entry in full and then, under the veil, cuts it down with Veil if the player
        /// has not seen this dungeon.
        /// </summary>
        private static Entry DungeonEntry(Player p, DungeonDef d, HashSet<string> camps)
        {
            var zone = d.Zone;
            var e = new Entry
            {
                Kind = Kind.Dungeon, Id = d.id, Name = d.name, Zone = zone.Name,
                Min = d.minLevel, Max = d.maxLevel, Intro = d.intro,
            };
            // A null anchorCamp is passed as an empty string.
            var anchor = Reputation.Get(d.anchorCamp ?? "");
            // Names the nearby camp only when the player knows it.
            string near = anchor != null && CampKnown(anchor.Id, camps) ? " near " + anchor.Name : "";
            // A built dungeon has one gate. Otherwise the text names the host and the number of
            // entrances: host "Crypt" with 3 copies reads "a burial chamber ... (3 entrances)".
            e.Where = DungeonBuilt.IsBuilt(d)
                ? zone.Name + ": a violet-lit gate" + near
                : zone.Name + ": " + HostName(d.host) + near + ", marked by violet braziers (" + d.copies + " entrances)";
            // The found entrance nearest to the player.
            var found = DungeonEntrances.Found(p);
            // Without a player, distances are measured from the world origin.
            Vector3 from = p != null ? p.transform.position : Vector3.zero;
            var nearest = DungeonEntrances.All.Values
                .Where(x => x.Def != null && x.Def.id == d.id && found.Contains(x.Key))
                .OrderBy(x => Utils.DistanceXZ(x.Position, from)).FirstOrDefault();
            if (nearest != null)
            {
                e.Known = true;
                // Uses the door position once the door has been found, and the entrance marker
                // until then.
                e.Position = nearest.DoorFound ? nearest.DoorPos : nearest.Position;
            }

            // The key before the crawl, so a player who lacks it knows the way in from the guide too.
            e.Key = ProgressionGates.Enabled ? ProgressionGates.DungeonKey(d) : null;
            // With no key needed, HasKey stays true; otherwise it reflects whether the local
            // player holds the key.
            e.HasKey = e.Key == null || ProgressionKeys.HasLocal(e.Key);

            // A dungeon for levels 10-15 built for level 12 reads "10-15 (made for 12)".
            e.Facts.Add(new Fact("Levels", d.minLevel + "-" + d.maxLevel + " (made for " + d.level + ")"));
            e.Facts.Add(new Fact("Group", "Up to " + d.maxPlayers + ": a tank, a healer and damage"));
            e.Facts.Add(new Fact("Zone", zone.Name));
            if (e.Key != null) e.Facts.Add(KeyFact(e));

            foreach (var b in d.bosses)
            {
                // Each boss is checked on its own, so a partly cleared dungeon shows some names
                // and hides the rest.
                var seen = !_veil || Seen.DungeonBoss(p, d, b);
                // A seen boss's note lists its mechanics' names, skipping empty ones; an unseen
                // boss gets an empty note.
                string note = seen ? string.Join(", ", b.mechanics.Select(m => m.name).Where(n => !string.IsNullOrEmpty(n)).ToArray()) : "";
                e.Bosses.Add(new BossLine
                {
                    Name = seen ? b.name : UnknownBoss,
                    Level = d.level + b.levelBonus,
                    Note = b == d.FinalBoss ? Join("Final boss", note) : note,
                });
            }
            var loot = Loot.LootRoller.BestForLevel(d.level);
            // A zone ItemLevel of 10 and a rarity value of 2 give 10 + 4 + 3 = 17.
            int ilvl = zone.ItemLevel + 2 * (int)loot + 3; // a dungeon is heroic, step above the world
            // A boss with no loot definition counts as a fresh LootDef, with whatever item count
            // and set chance that default holds.
            int perRun = d.bosses.Sum(b => (b.loot ?? new Dungeons.LootDef()).items);
            var maxSetChance = d.bosses.Max(b => (b.loot ?? new Dungeons.LootDef()).setChance);
            e.Loot.Add(new LootLine(loot + " gear, item level " + ilvl + ", Bind on Pickup: " + perRun + " pieces over " + d.bosses.Count + " bosses", Loot.LootRoller.RarityColor(loot)));
            // A maxSetChance of 0.25 shows as "up to 25%"; with 0 the line is left out.
            if (maxSetChance > 0f) e.Loot.Add(new LootLine("Class set pieces (up to " + Mathf.RoundToInt(maxSetChance * 100f) + "% of the gear)", Loot.LootRoller.RarityColor(Loot.Rarity.Epic)));
            // Reagents are matched by the dungeon's id as their source.
            AddReagents(e, d.id);
            e.Loot.Add(new LootLine("Completion: XP and gold for every player who finishes the run"));
            e.Related.Add(KindName(Kind.Zone) + ":" + Slug(zone.Name));
            if (anchor != null) e.Related.Add(KindName(Kind.Camp) + ":" + anchor.Id);
            // Runs last, so the veil can strip bosses, loot and links that were added above.
            if (_veil && !Seen.Dungeon(p, d)) Veil(e, "Undiscovered dungeon", zone);
            return e;
        }

        /// <summary>
        /// Builds the entry in full and cuts it down with Veil at the end when the player has not
        /// seen the raid.
        /// </summary>
        private static Entry RaidEntry(Player p, RaidDef r, HashSet<string> camps)
        {
            var zone = ZoneOfTier(r.tier);
            var e = new Entry
            {
                Kind = Kind.Raid, Id = r.id, Name = r.name, Zone = zone.Name,
                Min = r.minLevel, Max = 60, // the level cap
            };
            var anchor = Reputation.Get(r.anchor?.camp ?? "");
            // The gate's distance is r.anchor.side rounded: 42.6 reads "about 43 m". Without a
            // known anchor camp, only the zone is named.
            e.Where = anchor != null && CampKnown(anchor.Id, camps)
                ? zone.Name + ": a vault gate about " + Mathf.RoundToInt(r.anchor.side) + " m from " + anchor.Name
                : zone.Name + ": a vault gate";
            e.Intro = string.Format("A vault for {0} to {1} players: {2} bosses, tanks to trade them, healers for the whole room.",
                r.minRaidSize, r.maxPlayers, r.bosses.Count);
            // Uses the discovered set directly, not CampKnown, so only a discovered flight path
            // gives the raid a map position.
            if (anchor != null && camps.Contains(anchor.Id))
            {
                e.Known = true;
                e.Position = RaidDefs.Entrance(r);
            }
            // Worked out here but applied only at the end, so the full entry is built first.
            var seen = !_veil || Seen.Raid(p, r);

            e.Key = ProgressionGates.Enabled ? ProgressionGates.RaidKey(r) : null;
            e.HasKey = e.Key == null || ProgressionKeys.HasLocal(e.Key);

            e.Facts.Add(new Fact("Levels", r.minLevel + "+"));
            e.Facts.Add(new Fact("Raid", r.minRaidSize + "-" + r.maxPlayers + " players in a raid group"));
            e.Facts.Add(new Fact("Zone", zone.Name));
            // The raid's requiresKeyName, when set, replaces the title that would be taken from
            // the key.
            if (e.Key != null) e.Facts.Add(KeyFact(e, r.requiresKeyName));

            foreach (var b in r.bosses)
            {
                // Each boss is checked on its own; its note lists its ability names once seen.
                var bossSeen = !_veil || Seen.RaidBoss(p, r, b);
                string note = bossSeen ? string.Join(", ", b.abilities.Select(a => a.name).Where(n => !string.IsNullOrEmpty(n)).ToArray()) : "";
                e.Bosses.Add(new BossLine { Name = bossSeen ? b.name : UnknownBoss, Level = b.level, Note = note });
            }
            // Enumerable.Min and Max throw on an empty sequence, so the loot summary needs at
            // least one boss.
            if (r.bosses.Count > 0)
            {
                // One line, not one per boss: the range of item levels over all the bosses.
                int minIlvl = r.bosses.Min(b => b.loot.itemLevel);
                int maxIlvl = r.bosses.Max(b => b.loot.itemLevel);
                // The line says Epic only when every boss's epicChance is at least 1; otherwise it
                // says Rare and Epic.
                bool allEpic = r.bosses.All(b => b.loot.epicChance >= 1f);
                var rarity = allEpic ? Loot.Rarity.Epic : Loot.Rarity.Rare;
                // Item levels 60 to 66 read "item level 60-66"; equal levels show a single number.
                e.Loot.Add(new LootLine((allEpic ? "Epic" : "Rare and Epic")
                    + " gear, item level " + minIlvl + (maxIlvl > minIlvl ? "-" + maxIlvl : "") + ", Bind on Pickup", Loot.LootRoller.RarityColor(rarity)));
            }
            foreach (var s in r.sets)
                e.Loot.Add(new LootLine(!_veil || Seen.RaidSet(p, s.id)
                    ? s.name + " (" + s.role + " set: bonuses at 2 and 4 pieces)"
                    : "A " + s.role + " set not yet seen (bonuses at 2 and 4 pieces)",
                    Loot.LootRoller.RarityColor(Loot.Rarity.Epic)));
            // What the bosses drop from their pools, leaving out the entries with a ':' and the MMO's own items.
            var poolItems = r.bosses.SelectMany(b => b.loot.pool).Where(x => !x.Contains(":") && !x.StartsWith("MMO_", StringComparison.Ordinal)).Distinct().ToArray();
            // Shows up to eight distinct display names of seen items; hiddenWeapons counts the
            // distinct unseen prefabs.
            string[] weapons = poolItems.Where(ItemKnown).Select(Loot.Discovery.DisplayName).Distinct().Take(8).ToArray();
            int hiddenWeapons = poolItems.Count(x => !ItemKnown(x));
            // Known and hidden items share one line, e.g. "Weapons: A, B, and 3 weapons not yet
            // seen".
            if (weapons.Length > 0) e.Loot.Add(new LootLine("Weapons: " + string.Join(", ", weapons) + (hiddenWeapons > 0 ? ", and " + Plural(hiddenWeapons, "weapon") + " not yet seen" : "")));
            else if (hiddenWeapons > 0) e.Loot.Add(new LootLine("Weapons: " + Plural(hiddenWeapons, "weapon") + " not yet seen"));
            // The MMO_ items are summed up as a single line rather than named.
            if (r.bosses.Any(b => b.loot.pool.Any(x => x.StartsWith("MMO_", StringComparison.Ordinal)))) e.Loot.Add(new LootLine("Rings, necklaces and trinkets"));
            // Legendary items, and those of them the player's class can use.
            if (Loot.Legendaries.All.Count > 0)
            {
                // Without a configured BossChance, 0.03 is used, which shows as "about 1 in 33 per
                // boss".
                float chance = Loot.LegendaryDrops.BossChance?.Value ?? 0.03f;
                // Without a player, the class id passed is null.
                var mine = Loot.Legendaries.OfClass(p != null ? Core.ProgressionData.Get(p).ClassId : null).ToList();
                var shown = mine.Where(l => !_veil || Seen.Legendary(p, l.Id)).Select(l => l.Name).ToArray();
                // The player's class legendaries that are still veiled are counted but not named.
                int hidden = mine.Count - shown.Length;
                // Any chance of 0 or below shows as "rarely" instead of dividing by it.
                string odds = chance > 0f ? "about 1 in " + Mathf.RoundToInt(1f / chance) + " per boss" : "rarely";
                e.Loot.Add(new LootLine("Legendary items (" + odds + "): "
                    + Loot.Legendaries.All.Count + " for the classes", Loot.LootRoller.RarityColor(Loot.Rarity.Legendary)));
                if (shown.Length > 0) e.Loot.Add(new LootLine("For your class: " + string.Join(", ", shown) + (hidden > 0 ? ", and " + hidden + " not yet seen" : ""), Loot.LootRoller.RarityColor(Loot.Rarity.Legendary)));
                else if (hidden > 0) e.Loot.Add(new LootLine("For your class: " + hidden + " not yet seen", Loot.LootRoller.RarityColor(Loot.Rarity.Legendary)));
            }
            AddReagents(e, r.id);
            e.Related.Add(KindName(Kind.Zone) + ":" + Slug(zone.Name));
            if (anchor != null) e.Related.Add(KindName(Kind.Camp) + ":" + anchor.Id);
            // Uses the seen flag from above, which is always true when the veil is off.
            if (!seen) Veil(e, "Undiscovered raid", zone);
            return e;
        }

        /// <summary>
        /// 1 gives "1 weapon"; 3 gives "3 weapons".
        /// </summary>
        private static string Plural(int n, string what) { return n == 1 ? "1 " + what : n + " " + what + "s"; }

        /// <summary>
        /// Builds the full boss entry; when the boss is not known, it is veiled and then given a
        /// new intro, status and generic loot line.
        /// </summary>
        private static Entry BossEntry(string boss)
        {
            // A boss with no zone falls back to the last zone in Zones.All.
            var zone = Zones.ForBoss(boss) ?? Zones.All[Zones.All.Length - 1];
            int level = ProgressionKeys.BossLevel(boss);
            string locName = Localized(boss);
            var e = new Entry
            {
                Kind = Kind.Boss, Id = Slug(boss), Name = locName, Zone = zone.Name,
                Min = Mathf.Min(zone.Max, level), Max = level,
            };
            e.Where = zone.Name + ": its altar (a Vegvisir stone in the zone shows the way)";
            e.Intro = "The boss of the " + zone.Name + ", a fight for a group of three to five. Defeating it opens the next zone's gear, dungeons and powers to you.";

            string key = ProgressionKeys.KeyOfName(boss);
            // Defeated means the local player holds the key named after this boss.
            e.Defeated = ProgressionKeys.HasLocal(key);
            // The boss's pin on the world map, if there is one: where the boss waits.
            var pin = BossPin(boss, locName);
            // A pin gives the entry a map position even if the boss is later veiled.
            if (pin != null) { e.Known = true; e.Position = pin.m_pos; }

            // The level 32 boss above reads "32 (come at 30+)".
            e.Facts.Add(new Fact("Level", level + " (come at " + e.Min + "+)"));
            e.Facts.Add(new Fact("Zone", zone.Name));
            e.Facts.Add(new Fact("Status", e.Defeated ? "Defeated" : "Not defeated yet", e.Defeated ? Theme.HexGood : Theme.HexDim));
            e.Bosses.Add(new BossLine { Name = locName, Level = level, Note = "A group fight: three to five players" });

            int tier = zone.Tier;
            // The best rarity for the boss's level, named in the gear line and used for its
            // colour.
            var loot = Loot.LootRoller.BestForLevel(level);
            e.Loot.Add(new LootLine("Two pieces of " + ZoneOfTier(tier).Name + " gear, up to " + loot + ", Bind on Pickup", Loot.LootRoller.RarityColor(loot)));
            // Read from the boss's creature prefab and cached per world.
            var drops = VanillaDrops(boss);
            if (drops.Length > 0) e.Loot.Add(new LootLine(string.Join(", ", drops)));
            // Shown only when legendaries are not limited to raids and the boss's level reaches
            // MinLevel, which is 40 when no value is set.
            if (Loot.LegendaryDrops.RaidsOnly != null && !Loot.LegendaryDrops.RaidsOnly.Value &&
                level >= (Loot.LegendaryDrops.MinLevel?.Value ?? 40))
                e.Loot.Add(new LootLine("A small chance of a Legendary item", Loot.LootRoller.RarityColor(Loot.Rarity.Legendary)));
            e.Related.Add(KindName(Kind.Zone) + ":" + Slug(zone.Name));
            // Veil drops the Boss fact but keeps Status, so Status is swapped for "Not seen yet"
            // by hand, and one generic loot line replaces the cleared loot.
            if (!BossKnown(boss))
            {
                Veil(e, UnknownBoss, zone);
                e.Intro = "The boss of the " + (ZoneKnown(zone) ? zone.Name : "lands beyond") + ", a fight for a group of three to five. " + FindHint(zone);
                e.Facts.RemoveAll(f => f.Label == "Status");
                e.Facts.Add(new Fact("Status", "Not seen yet", Theme.HexDim));
                e.Loot.Add(new LootLine("Two pieces of boss gear, Bind on Pickup", Loot.LootRoller.RarityColor(Loot.Rarity.Rare)));
            }
            return e;
        }

        /// <summary>
        /// Builds a camp entry from a reputation faction; when the camp is unknown, loot texts lose
        /// the camp's name, and bosses and outlaws survive only if the zone is known.
        /// </summary>
        private static Entry CampEntry(Reputation.Faction f, HashSet<string> found)
        {
            var zone = ZoneOfTier(f.Tier);
            var e = new Entry
            {
                Kind = Kind.Camp, Id = f.Id, Name = f.Name, Zone = zone.Name,
                Min = zone.Min, Max = zone.Max,
            };
            // Only the starter camp gets a fixed location text; every other camp is described by
            // its biome.
            e.Where = f.Id == "starter" ? "The Meadows, at the start" : "The " + BiomeName(zone.Biome);
            e.Intro = "A safe town with a Flight Master, a quartermaster, quest givers and a sanctuary ward no creature crosses.";
            // Gives the camp a map position only once its flight path is discovered.
            Place(e, f.Id, found);

            var camp = Camps.All.FirstOrDefault(c => c.Id == f.Id);
            e.Facts.Add(new Fact("Zone", zone.Name + " (levels " + zone.Min + "-" + zone.Max + ")"));
            if (camp?.FlightMaster != null) e.Facts.Add(new Fact("Flight Master", camp.FlightMaster.name));

            // An NPC with no camp belongs to the starter camp, here and in the rider and quest
            // lookups below.
            var master = QuestManager.Db.npcs.FirstOrDefault(n => n.role == "harbour" && (n.camp ?? "starter") == f.Id);
            if (master != null) e.Facts.Add(new Fact("Harbour Master", master.name + ": sailing tiers, the Karve to the Drakkar"));

            // The riding trainer, when this camp holds him.
            var trainer = QuestManager.Db.npcs.FirstOrDefault(n => n.id == "arnbjorn" && (n.camp ?? "starter") == f.Id);
            var rt1 = Mounts.MountCatalog.Tier(1);
            // The trainer fact needs both the NPC in this camp and a first mount tier in the
            // catalog.
            if (trainer != null && rt1 != null)
                e.Facts.Add(new Fact("Riding trainer", trainer.name + ", the only one in the realm: riding from level " + rt1.Level + ", " + Currency.Economy.Format(rt1.Price, false)));

            // The flight path: unknown until the player has discovered the camp.
            e.Facts.Add(found.Contains(f.Id)
                ? new Fact("Flight path", "Discovered", Theme.HexGood)
                : new Fact("Flight path", "Not discovered yet", Theme.HexDim));
            // What this camp's quest-givers send the player on. Quests are per camp rather than per
            // zone, so three camps in one zone each have their own quests, and each must be counted.
            var givers = new HashSet<string>(QuestManager.Db.npcs
                .Where(n => (n.camp ?? "starter") == f.Id).Select(n => n.id));
            // Class quests are left out; the count and level range cover the rest.
            var qs = QuestManager.Db.quests.Where(q => givers.Contains(q.npc ?? "") && string.IsNullOrEmpty(q.classId)).ToList();
            // Quests starting at levels 1, 3 and 8 read "3, from level 1 to 8".
            if (qs.Count > 0) e.Facts.Add(new Fact("Quests", qs.Count + ", from level " + qs.Min(q => q.minLevel) + " to " + qs.Max(q => q.minLevel)));
            var standing = ReputationClient.StandingWith(f.Id);
            // Shows the local client's current standing with this faction, in that standing's
            // colour.
            e.Facts.Add(new Fact("Reputation", Reputation.Name(standing), Reputation.ColorOf(standing)));
            var band = Humans.HumanRoster.ForCamp(f.Id);
            if (band != null)
            {
                e.Facts.Add(new Fact("Outlaws", band.Name));
                e.Bosses.Add(new BossLine { Name = band.LeaderName, Level = zone.Max, Note = "Leader of the " + band.Name + " (Elite): " + band.Lore });
            }
            // Walks the standings from Friendly to Exalted inclusive, relying on their order in
            // the enum.
            for (var s = Reputation.Standing.Friendly; s <= Reputation.Standing.Exalted; s++)
                e.Loot.Add(new LootLine(Reputation.Name(s) + ": " + Reputation.RewardText(f, s), Reputation.ColorOf(s)));
            e.Related.Add(KindName(Kind.Zone) + ":" + Slug(zone.Name));
            foreach (var d in DungeonData.Enabled.Where(d => d.anchorCamp == f.Id)) e.Related.Add(KindName(Kind.Dungeon) + ":" + d.id);
            foreach (var r in RaidDefs.All.Where(r => r.anchor?.camp == f.Id)) e.Related.Add(KindName(Kind.Raid) + ":" + r.id);
            if (!CampKnown(f.Id, found))
            {
                // What the player has heard of is the town and its faction; what they have not is
                // where it stands, who holds it, and what sits around it.
                bool known = ZoneKnown(zone);
                // The loot lines are copied with the cloak name, then the faction name, swapped
                // for generic words; their colours are kept.
                var loot = e.Loot.Select(l => new LootLine(l.Text.Replace(Reputation.CloakName(f), "the camp's cloak").Replace(f.Name, "the camp"), l.Hex)).ToList();
                // Bosses and outlaws survive the veil only when the player knows the zone;
                // otherwise they stay cleared.
                var bosses = known ? e.Bosses.ToList() : new List<BossLine>();
                var outlaws = known ? e.Facts.FirstOrDefault(x => x.Label == "Outlaws") : null;
                // Veil clears bosses and loot and removes the Outlaws fact, which is why they were
                // copied above and are added back below.
                Veil(e, "Undiscovered camp", zone);
                e.Intro = "A safe town with a Flight Master, quest givers and a sanctuary ward. " + FindHint(zone);
                if (outlaws != null) e.Facts.Add(outlaws);
                e.Bosses.AddRange(bosses);
                e.Loot.AddRange(loot);
            }
            return e;
        }

        /// <summary>
        /// The capital: one town in the Meadows, with the class masters, auctions, battlegrounds,
        /// wardrobe, mounts and PvP gear the whole realm shares. It shares its reputation with the
        /// starting camp.
        /// </summary>
        private static Entry CapitalEntry(Reputation.Faction meadows, HashSet<string> found)
        {
            // Builds the capital as a camp entry in the starter faction's zone, and links it back
            // to the starter camp.
            var zone = ZoneOfTier(meadows.Tier);
            var e = new Entry
            {
                Kind = Kind.Camp, Id = "capital", Name = "Jarlsheim", Zone = zone.Name,
                Min = zone.Min, Max = zone.Max,
            };
            // Visited comes only from the discovered set; Suggested keeps pointing the player here
            // until it is true.
            e.Visited = found.Contains("capital");
            e.Where = "The Meadows, toward the Black Forest";
            e.Intro = "The capital and the biggest town of the realm: walled, with a strong guard and the services only the capital has. Auction house, battlegrounds, wardrobe (transmog), PvP honor gear, the stables, the class masters (every rank past level " + Classes.Spellbook.TrainerCap + ") and the Keeper of Two Paths (a second spec) are all here. Report to the Jarl at level 10.";
            var camp = Camps.Get("capital");
            // A quest that reveals the capital also places it on the map before the player has
            // visited; Known needs the camp to exist.
            if (e.Visited || (_p != null && Quests.QuestManager.RevealsCamp(_p, "capital")))
            {
                e.Known = camp != null;
                if (camp != null) e.Position = camp.Position;
            }

            e.Facts.Add(new Fact("Zone", zone.Name + " (levels " + zone.Min + "-" + zone.Max + ")"));
            if (camp?.FlightMaster != null) e.Facts.Add(new Fact("Flight Master", camp.FlightMaster.name));
            e.Facts.Add(e.Visited
                ? new Fact("Flight path", "Discovered", Theme.HexGood)
                : new Fact("Flight path", "Not discovered yet", Theme.HexDim));
            // The services inside it.
            var services = QuestManager.Db.npcs
                .Where(n => n.camp == "capital" && !string.IsNullOrEmpty(n.role) && n.role != "quest" && n.role != "flight" && n.RoleOn)
                .Select(n => ServiceName(n.role)).Distinct().ToArray();
            if (services.Length > 0) e.Facts.Add(new Fact("Services", string.Join(", ", services)));
            // Unlike CampEntry, only NPCs whose camp is exactly "capital" count; NPCs with no camp
            // belong to the starter camp.
            var givers = new HashSet<string>(QuestManager.Db.npcs.Where(n => n.camp == "capital").Select(n => n.id));
            var qs = QuestManager.Db.quests.Where(q => givers.Contains(q.npc ?? "") && string.IsNullOrEmpty(q.classId)).ToList();
            if (qs.Count > 0) e.Facts.Add(new Fact("Quests", qs.Count + ", from level " + qs.Min(q => q.minLevel) + " to " + qs.Max(q => q.minLevel)));
            // The capital shows the standing of the camp it shares its reputation with.
            var standing = ReputationClient.StandingWith(meadows.Id);
            // The capital keeps no reputation of its own and shows the starter faction's standing.
            e.Facts.Add(new Fact("Reputation", Reputation.Name(standing) + " (shared with the " + meadows.Name + ")", Reputation.ColorOf(standing)));
            for (var s = Reputation.Standing.Friendly; s <= Reputation.Standing.Exalted; s++)
                e.Loot.Add(new LootLine(Reputation.Name(s) + ": " + Reputation.RewardText(meadows, s) + " (as with the " + meadows.Name + ")", Reputation.ColorOf(s)));
            e.Related.Add(KindName(Kind.Zone) + ":" + Slug(zone.Name));
            // The link back to the camp it shares its faction with.
            e.Related.Add(KindName(Kind.Camp) + ":starter");
            return e;
        }

        /// <summary>A service's name as the guide lists it.</summary>
        private static string ServiceName(string role)
        {
            // Any role not listed here is shown under its raw name.
            switch (role)
            {
                case "vendor": return "Quartermaster";
                case "banker": return "Bank";
                case "mailbox": return "Mailbox";
                case "auctioneer": return "Auction house";
                case "noticeboard": return "Notice board";
                case "transmog": return "Wardrobe (transmog)";
                case "honor": return "PvP honor gear";
                case "battlemaster": return "Battlegrounds";
                case "riding": return "Stables (mounts)";
                case "classtrainer": return "Class masters";
                case "dualspec": return "Second spec";
                default: return role;
            }
        }

        /// <summary>
        /// What a player of a given level should do next, in story order. The level guide's sub-text.
        /// </summary>
        public static List<Entry> Suggested(List<Entry> all, int level)
        {
            // Entries are listed in the order of the Add calls below: zone, capital, dungeons,
            // bosses, next zone, raids, camp, ship.
            var list = new List<Entry>();
            var zone = Zones.ForLevel(level);
            // Ignores null entries, closed entries and entries already added; each entry added
            // gets its reason in Why.
            void Add(Entry e, string why) { if (e == null || !e.Open || list.Contains(e)) return; e.Why = why; list.Add(e); }

            // The zone is chosen from the level itself, not from what the player has discovered.
            Add(all.FirstOrDefault(e => e.Kind == Kind.Zone && e.Zone == zone.Name),
                string.Format("Your level's zone ({0}-{1})", zone.Min, zone.Max));
            // The capital is reached by quest: the Jarl sends a level 10 player to its gates.
            var capital = all.FirstOrDefault(e => e.Kind == Kind.Camp && e.Id == "capital");
            // Recommended from level 10 until the capital has been visited.
            if (level >= 10 && capital != null && !capital.Visited)
                Add(capital, "Report to the Jarl in " + capital.Name + ": class masters, auctions, battlegrounds, wardrobe, mounts");
            // Dungeons within one level of their range: at level 9, a 10-14 dungeon shows as
            // "Almost: from level 10".
            foreach (var e in all.Where(e => e.Kind == Kind.Dungeon && level >= e.Min - 1 && level <= e.Max + 1).OrderBy(e => e.Min))
                Add(e, level < e.Min ? string.Format("Almost: from level {0}", e.Min) : "A dungeon of your level");
            // Unbeaten bosses from one level below Min to three above Max; below Max the text
            // urges a group.
            foreach (var e in all.Where(e => e.Kind == Kind.Boss && !e.Defeated && level >= e.Min - 1 && level <= e.Max + 3))
                Add(e, level < e.Max ? "The boss that ends your zone: bring a group" : "Not defeated yet");
            int i = Array.IndexOf(Zones.All, zone);
            // The next zone is offered from one level below the current zone's Max, unless this is
            // the last zone.
            if (level >= zone.Max - 1 && i + 1 < Zones.All.Length)
                Add(all.FirstOrDefault(e => e.Kind == Kind.Zone && e.Zone == Zones.All[i + 1].Name), "Next on the level road");
            // Raids appear from two levels below their floor, with no upper bound.
            foreach (var e in all.Where(e => e.Kind == Kind.Raid && level >= e.Min - 2))
                Add(e, level < e.Min ? string.Format("Get ready: the raid opens at {0}", e.Min) : "Endgame raid");
            var camp = all.FirstOrDefault(e => e.Kind == Kind.Camp && e.Zone == zone.Name);
            // Only a camp without a map position is suggested, to send the player to find it.
            if (camp != null && !camp.Known) Add(camp, "Find its flight path");

            // The next ship, shown from one level before it can be captained.
            var tier = Sailing.SailingClient.Tier;
            var next = Sailing.SailingCatalog.Tier(tier + 1);
            var harbour = QuestManager.Db.npcs.FirstOrDefault(n => n.role == "harbour");
            // Needs sailing on, the client ready, a next tier, and a harbour master; it shows from
            // one level below the ship's level.
            if (Sailing.SailingCatalog.On && Sailing.SailingClient.Ready && next != null && harbour != null
                && level >= next.Level - 1)
                Add(all.FirstOrDefault(e => e.Kind == Kind.Camp && e.Id == (harbour.camp ?? "starter")),
                    string.Format("{0}: captain a {1} (level {2})", next.Name, next.Ship, next.Level));
            return list;
        }

        /// <summary>The colour of a level against a level range.</summary>
        public static string LevelHex(int level, int min, int max)
        {
            // For a range of 10-15: level 7 is bad, 8-9 is a warning, 10-17 is good and 18 or more
            // is muted.
            return level < min - 2 ? Theme.HexBad : level < min ? Theme.HexWarn : level > max + 2 ? Theme.HexMuted : Theme.HexGood;
        }

        /// <summary>The fact naming the boss a key needs, and whether it is done.</summary>
        private static Fact KeyFact(Entry e, string title = null)
        {
            // An explicit title wins; otherwise the title comes from the key.
            string title2 = !string.IsNullOrEmpty(title) ? title : ProgressionGates.BossTitle(e.Key);
            string name = ProgressionKeys.BossNameOfKey(e.Key);
            // Only a boss that the key names and that the player does not know has its name
            // withheld.
            if (name != null && !BossKnown(name))
            {
                // The name of the boss withheld, but the fact kept: the player knows a door is shut,
                // and what it takes to open, without being told which world the boss belongs to.
                var z = Zones.ForBoss(name);
                // The zone is named only when it is both known and in an open tier; otherwise the
                // boss is described without a place.
                title2 = z != null && ZoneKnown(z) && TierOpenOf(z) ? "the boss of the " + z.Name : "a boss you haven't met yet";
            }
            // The same fact turns from red to green once the key is held.
            return e.HasKey
                ? new Fact("Requires", title2 + " defeated (done)", Theme.HexGood)
                : new Fact("Requires", "Defeat " + title2 + " first", Theme.HexBad);
        }

        private static void AddShipFact(Entry e, HashSet<string> found)
        {
            // Only when sailing is on and a ship tier matches the entry's zone name; otherwise no
            // fact is added.
            var tier = Sailing.SailingCatalog.On ? Sailing.SailingCatalog.ForZone(e.Zone) : null;
            if (tier == null) return;
            var master = QuestManager.Db.npcs.FirstOrDefault(n => n.role == "harbour");
            string camp = master?.camp ?? "starter";
            // The harbour master and camp are named only when that camp is known; a camp missing
            // from Camps is called "camp".
            string from = master != null && CampKnown(camp, found) ? ", from " + master.name + " at the " + (Camps.Get(camp)?.Name ?? "camp") : ", from a harbour master";
            // The ship counts as known once the client's sailing tier has reached this one.
            bool have = Sailing.SailingClient.Tier >= tier.Tier;
            e.Facts.Add(new Fact("By sea", string.Format("A {0}: {1} (level {2}){3}{4}", tier.Ship, tier.Name, tier.Level, from, have ? " (known)" : ""), have ? Theme.HexGood : null));
        }

        private static void Place(Entry e, string campId, HashSet<string> found)
        {
            // Undiscovered camps give no position; neither does an id that is missing from
            // Camps.All.
            if (!found.Contains(campId)) return;
            var camp = Camps.All.FirstOrDefault(c => c.Id == campId);
            if (camp == null) return;
            e.Known = true;
            e.Position = camp.Position;
        }

        private static void AddReagents(Entry e, string source)
        {
            // Sources match the dungeon or raid id regardless of case; a reagent with no prefab is
            // always named.
            foreach (var r in Professions.Consumables.Reagents.Where(r => r.sources.Any(s => string.Equals(s, source, StringComparison.OrdinalIgnoreCase))))
                e.Loot.Add(new LootLine(string.IsNullOrEmpty(r.prefab) || ItemKnown(r.prefab) ? r.name + ": " + r.description : "A rare reagent not yet seen", Loot.LootRoller.RarityColor(Loot.Rarity.Uncommon)));
        }

        private static Reputation.Faction CampOf(Zones.Zone z)
        {
            // The first faction sharing the zone's tier is taken; with none, the result is null
            // and the zone has no camp.
            return Reputation.Factions.FirstOrDefault(f => f.Tier == z.Tier);
        }

        /// <summary>The zone of a tier, clamped to the zones there are.</summary>
        public static Zones.Zone ZoneOfTier(int tier) { return Zones.All[Mathf.Clamp(tier, 0, Zones.All.Length - 1)]; }

        /// <summary>
        /// Join("Final boss", "") gives "Final boss"; with a note it gives "Final boss: note".
        /// </summary>
        private static string Join(string a, string b) { return string.IsNullOrEmpty(b) ? a : a + ": " + b; }

        /// <summary>
        /// Strips "$enemy_", turns spaces into underscores and lowercases: "Black Forest" gives
        /// "black_forest". Null gives an empty string.
        /// </summary>
        public static string Slug(string s) { return (s ?? "").Replace("$enemy_", "").Replace(' ', '_').ToLowerInvariant(); }

        public static string Localized(string token)
        {
            // An empty token is returned as is and null becomes an empty string; without a
            // localization instance, the raw token is returned.
            return string.IsNullOrEmpty(token) || Localization.instance == null ? token ?? "" : Localization.instance.Localize(token);
        }

        private static string BiomeName(Heightmap.Biome b)
        {
            // Biomes not listed here fall back to the enum's own name.
            switch (b)
            {
                case Heightmap.Biome.Meadows: return "Meadows";
                case Heightmap.Biome.BlackForest: return "Black Forest";
                case Heightmap.Biome.Mountain: return "Mountains";
                case Heightmap.Biome.AshLands: return "Ashlands";
                case Heightmap.Biome.DeepNorth: return "Deep North";
                default: return b.ToString();
            }
        }

        private static string HostName(string host)
        {
            // Hosts not listed here are described as "a dungeon".
            switch (host)
            {
                case "Crypt": return "a burial chamber";
                case "SunkenCrypt": return "a sunken crypt";
                case "MountainCave": return "a frost cave";
                case "Mistlands_DvergrTownEntrance": return "an infested mine";
                default: return "a dungeon";
            }
        }

        /// <summary>Up to <paramref name="count"/> gear drops of a tier.</summary>
        private static IEnumerable<string> TierExamples(int tier, int count)
        {
            // Without the object database loaded, there are no examples.
            if (ObjectDB.instance == null) return new string[0];
            // Only prefabs the player has seen count as examples.
            var prefabs = Loot.LootRoller.TierPrefabs(tier).Where(ItemKnown);
            return prefabs
                // Weapons and tools first, armour, helmets and capes after them.
                .OrderBy(x => x.StartsWith("Armor", StringComparison.Ordinal) || x.StartsWith("Helmet", StringComparison.Ordinal)
                    || x.StartsWith("Cape", StringComparison.Ordinal) ? 1 : 0)
                .Select(Loot.Discovery.DisplayName).Distinct().Where(n => !string.IsNullOrEmpty(n)).Take(count).ToArray();
        }

        // The pins of the world map, where a boss pin marks where the boss waits.
        private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> MapPins = AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");

        private static Minimap.PinData BossPin(string token, string name)
        {
            // Returns null when there is no minimap or no pin list yet.
            if (Minimap.instance == null) return null;
            var pins = MapPins(Minimap.instance);
            if (pins == null) return null;
            // A boss pin matches either the raw token or the localized name, ignoring case.
            return pins.FirstOrDefault(p => p.m_type == Minimap.PinType.Boss &&
                (string.Equals(p.m_name, token, StringComparison.OrdinalIgnoreCase) || string.Equals(Localized(p.m_name), name, StringComparison.OrdinalIgnoreCase)));
        }

        // Once per boss, not once per open, is enough: drops do not change while a world is running.
        private static readonly Dictionary<string, string[]> DropCache = new Dictionary<string, string[]>();
        // The scene the cached drops were read from; a new scene means a new world.
        private static ZNetScene _dropScene;

        /// <summary>The engine's own drops of the boss's creature (its trophy and so on).</summary>
        private static string[] VanillaDrops(string boss)
        {
            // A different scene instance clears the cache, so drops from one world are never shown
            // in another.
            if (ZNetScene.instance != _dropScene) { DropCache.Clear(); _dropScene = ZNetScene.instance; }
            if (DropCache.TryGetValue(boss, out var cached)) return cached;
            // With no scene, an empty result is returned and nothing is cached.
            if (ZNetScene.instance == null) return new string[0];
            // Finds the creature prefab whose name is the boss token and which is flagged as a
            // boss.
            var prefab = ZNetScene.instance.m_prefabs.FirstOrDefault(g => g != null && g.GetComponent<Character>() is Character c && c.m_name == boss && c.m_boss);
            var drop = prefab != null ? prefab.GetComponent<CharacterDrop>() : null;
            // Keeps drops with a positive chance that are items, lists them by localized name and
            // drops duplicates.
            string[] drops = drop == null ? new string[0] : drop.m_drops
                .Where(d => d.m_prefab != null && d.m_chance > 0)
                .Select(d => d.m_prefab.GetComponent<ItemDrop>())
                .Where(i => i != null)
                .Select(i => Localized(i.m_itemData.m_shared.m_name))
                .Where(n => !string.IsNullOrEmpty(n))
                .Distinct().ToArray();
            // An empty array is cached too, so a boss without drops is not searched again in the
            // same scene.
            DropCache[boss] = drops;
            return drops;
        }
    }
}
