/*
 * Builds read-only views of saved character data and live server stores as anonymous objects: a
 * public armory, an explored map with pins and found places, a rendered map image, auction
 * listings and mail folders. Armory, OwnMap, OwnMapImage and MailView look the character up
 * through Find and treat GM records as unknown; all of them except Armory also require the
 * caller's account to match the record. Map views parse the saved map blob with ZPackage, reading
 * fields strictly in order and gated by the blob's version number. Unknown characters raise
 * ArgumentException, and stores that are not running raise InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimMMO.Server
{
    // Read-only slices of our state for the download page: a character's
    // armory, own explored map and map image, live auction listings and mail.
    public static class PublicApi
    {
        // Map grid cell size sent with the explored map.
        private const float PixelSize = 12f;

        // Boss pin names shown as plain names.
        private static readonly Dictionary<string, string> BossNames = new Dictionary<string, string>
        {
            { "$enemy_eikthyr", "Eikthyr" }, { "$enemy_gdking", "The Elder" }, { "$enemy_bonemass", "Bonemass" },
            { "$enemy_dragon", "Moder" }, { "$enemy_goblinking", "Yagluth" }, { "$enemy_seekerqueen", "The Queen" },
            { "$enemy_fader", "Fader" }, { "$enemy_frozenking", "The Frozen King" },
        };

        /// <summary>
        /// Matches names case-insensitively and returns the first match, or null when no record has
        /// that name.
        /// </summary>
        private static CharacterServer.Record Find(string name) => CharacterServer.All.FirstOrDefault(r =>
            string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));

        // Armory for the download page: the character's saved equipment as
        // display data, with stats, gem sockets, rarity and item level.
        private static string ItemName(ItemDrop.ItemData item)
        {
            // If localizing throws, the drop prefab's name is used instead, or "Item" when there
            // is no prefab.
            try { return Localization.instance.Localize(item.m_shared.m_name); } catch (Exception) { return item.m_dropPrefab != null ? item.m_dropPrefab.name : "Item"; }
        }

        private static string SlotOf(ItemDrop.ItemData item)
        {
            string recorded;
            // A non-empty jewelry slot recorded in the item's custom data takes precedence over
            // wand detection and the item type; an empty recorded value counts as absent.
            if (item.m_customData.TryGetValue("ValheimMMO.JewelrySlot", out recorded) && !string.IsNullOrEmpty(recorded)) return recorded;
            if (Loot.CasterWeapons.IsWand(item)) return "Wand";
            // Any item type not listed below, weapons included, is reported as "Weapon".
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Helmet: return "Head";
                case ItemDrop.ItemData.ItemType.Chest: return "Chest";
                case ItemDrop.ItemData.ItemType.Legs: return "Legs";
                case ItemDrop.ItemData.ItemType.Shoulder: return "Back";
                case ItemDrop.ItemData.ItemType.Utility: return "Utility";
                case ItemDrop.ItemData.ItemType.Hands: return "Hands";
                case ItemDrop.ItemData.ItemType.Shield: return "Off hand";
                default: return "Weapon";
            }
        }

        public static object Armory(string name)
        {
            CharacterServer.Record r = Find(name);
            // GM characters raise the same error as unknown names, so the response does not tell
            // the two apart.
            if (r == null || r.Gm) throw new ArgumentException("no such character");

            CharacterData data = CharacterServer.DataFor(r.Account, r.Name);
            // With no saved player data the summary is null, the item list stays empty and the
            // class falls back to the record's ClassId.
            SaveSummary summary = data?.PlayerData != null ? SaveSummary.Inspect(data.PlayerData) : null;
            // A class id stored in the save wins over the record's; the record's is used only when
            // the save has none.
            string classId = !string.IsNullOrEmpty(summary?.ClassId) ? summary.ClassId : r.ClassId;

            List<object> items = new List<object>();
            if (summary != null)
            {
                foreach (ItemDrop.ItemData item in summary.Equipped)
                {
                    // Slots with no shared item data are skipped, as are items for which
                    // InventoryExt.Bags.IsEquipped returns true.
                    if (item?.m_shared == null || InventoryExt.Bags.IsEquipped(item)) continue;

                    List<object> stats = new List<object>();
                    // Stat types are walked by index from 0 to StatSheet.Count minus one and cast
                    // to StatType, so the enum values must be contiguous from zero and line up
                    // with the sheet.
                    int statTypes = Stats.StatSheet.Count;
                    for (int i = 0; i < statTypes; i++)
                    {
                        float v = Loot.LootRoller.GetItemStat(item, (Stats.StatType)i);
                        // Stats smaller than 0.01 in magnitude are dropped; kept values are
                        // rounded to one decimal, e.g. 3.14 becomes 31.4, then 31, then 3.1.
                        if (Mathf.Abs(v) >= 0.01f)
                            stats.Add(new
                            {
                                name = Stats.StatSheet.Label((Stats.StatType)i),
                                value = Mathf.Round(v * 10f) / 10f,
                                percent = Stats.StatSheet.IsPercent((Stats.StatType)i)
                            });
                    }

                    // Gem slots and the gems they hold.
                    List<object> gems = new List<object>();
                    string[] colours;
                    // Sockets are listed only when gems are active and the item's colours can be
                    // read; each colour yields exactly one entry, so the socket count matches the
                    // colour count.
                    if (Loot.Gems.Active && Loot.Gems.TryRead(item, out colours))
                        foreach (string colour in colours)
                        {
                            Loot.GemDef gem = Loot.Gems.Find(colour);
                            // A colour with no matching gem definition is shown as an empty socket
                            // with blank fields.
                            if (gem == null) { gems.Add(new { empty = true, name = "", colour = "", effect = "", stats = new object[0] }); continue; }
                            // Meta gems show their effect text and no stats; other gems show their
                            // stats both joined as text and as a separate list.
                            gems.Add(new
                            {
                                empty = false,
                                name = gem.Name,
                                colour = Loot.Gems.ColourHex(gem.Colour),
                                effect = gem.IsMeta ? Loot.ItemEffects.Get(gem.EffectId)?.Text ?? "" : string.Join(", ", Loot.Gems.StatsOf(gem, item).Select(kv =>
                                    Loot.Enchants.Text(kv.Key, kv.Value)).ToArray()),
                                stats = gem.IsMeta ? new object[0] : Loot.Gems.StatsOf(gem, item).Select(kv => (object)new
                                {
                                    name = Stats.StatSheet.Label(kv.Key),
                                    value = kv.Value,
                                    percent = Stats.StatSheet.IsPercent(kv.Key)
                                }).ToArray()
                            });
                        }

                    // Armour and damage including the rarity upgrade.
                    float armor = 0, damage = 0;
                    // If either call throws, armor and damage keep their zero values instead of
                    // failing the whole armory, and damage is only read for weapons.
                    try
                    {
                        armor = item.GetArmor();
                        if (item.IsWeapon()) damage = item.GetDamage().GetTotalDamage();
                    }
                    catch (Exception) { }

                    // Armor and damage are rounded to whole numbers, and the item suffix is
                    // appended to the localized name.
                    items.Add(new
                    {
                        slot = SlotOf(item),
                        name = ItemName(item) + Loot.ItemSuffix.Of(item),
                        prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : "",
                        rarity = (int)Loot.LootRoller.GetRarity(item),
                        itemLevel = Loot.LootRoller.ItemLevel(item),
                        armor = Mathf.Round(armor),
                        damage = Mathf.Round(damage),
                        stats = stats.ToArray(),
                        sockets = gems.ToArray()
                    });
                }
            }

            Guilds.Guild guild = Guilds.GuildServer.GuildOf(r.Name);
            Classes.ClassDef cls = Classes.ClassRegistry.Get(classId);
            // Honor is 0 when PvP data is not loaded or the character has no PvP record; the rank
            // title below is derived from this value.
            long honor = Pvp.PvpServer.Data == null ? 0 : (Pvp.PvpServer.Rec(r.Name, false)?.Lifetime ?? 0);
            return new
            {
                name = r.Name, level = r.Level, classId, className = cls?.Name ?? classId,
                created = r.Created, lastPlayed = r.LastPlayed,
                online = Metrics.Players.Any(p => string.Equals(p.character, r.Name, StringComparison.OrdinalIgnoreCase)) && !Social.StreamerMode.Is(r.Name),
                guild = guild?.Name, achievementPoints = r.AchievementPoints,
                accountPoints = Progression.AccountProgress.AccountPointsOf(r.Account),
                sagaPoints = Progression.AccountProgress.SagaPointsOf(r.Account),
                // PvP record with the Honour rank title.
                kills = r.Kills, deaths = r.Deaths, honor, rank = Pvp.Honor.Title(Pvp.Honor.RankOf(honor)),
                bossKills = r.BossKills, dungeonClears = r.DungeonClears,
                playedSeconds = r.PlayedSeconds,
                bossCounters = (summary?.BossCounters ?? new Dictionary<string, long>())
                    .Select(kv => new { name = kv.Key, value = kv.Value }).ToArray(),
                // Mastery trees for the character's class.
                masteries = summary != null ? Classes.MasteryTrees.PublicView(summary.Custom, classId) : (object)new object[0],
                // Per-faction standing.
                reputation = ReputationServer.PublicView(r.Name),
                items = items.ToArray()
            };
        }

        /// <summary>
        /// The name matches case-insensitively, but the account must match the record's account
        /// exactly.
        /// </summary>
        public static object OwnMap(string account, string name)
        {
            CharacterServer.Record r = Find(name);
            if (r == null || r.Gm || string.IsNullOrEmpty(account) || r.Account != account)
                throw new ArgumentException("no such character on that account");

            CharacterData data = CharacterServer.DataFor(account, r.Name);
            // A blob shorter than 8 bytes cannot hold the version and size integers, so an empty
            // map with zero discovered cells is returned.
            if (data?.MapData == null || data.MapData.Length < 8)
                return new { size = 0, grid = PixelSize, data = "", pins = new object[0], places = new object[0], discovered = 0 };

            // Map data: Int32 version; from 7 the rest is a compressed package. Then Int32 size,
            // size*size explored bytes, a second layer of the same size from 5, and pins from 2.
            var pkg = new ZPackage(data.MapData);
            int version = pkg.ReadInt();
            // From version 7 on, every later field is read from the inner decompressed package.
            if (version >= 7) pkg = pkg.ReadCompressedPackage();
            int size = pkg.ReadInt();
            // Sizes outside 16 to 4096 are rejected before allocating size*size bytes; at 4096 the
            // layer is already 16,777,216 bytes.
            if (size < 16 || size > 4096) throw new InvalidOperationException("odd map size " + size);
            byte[] fogNew = pkg.ReadByteArray(size * size);
            // The second layer is read only to move past it to the pins.
            if (version >= 5) pkg.ReadByteArray(size * size);

            // The player's own pins and ownerless ones; other players' pins are left out.
            var pins = new List<object>();
            if (version >= 2)
            {
                // The stored pin count is clamped to 0 to 5000 so a negative or huge value cannot
                // drive the loop.
                int pinCount = Mathf.Clamp(pkg.ReadInt(), 0, 5000);
                for (int i = 0; i < pinCount; i++)
                {
                    string pinName = pkg.ReadString();
                    Vector3 pos = pkg.ReadVector3();
                    int pinType = pkg.ReadInt();
                    // Every field is read in stored order even when it is discarded, because
                    // skipping one would misalign all later pins; ownerLocal is false before
                    // version 3.
                    bool ownerLocal = version >= 3 && pkg.ReadBool();
                    long owner = version >= 6 ? pkg.ReadLong() : 0;
                    if (version >= 8) pkg.ReadString();
                    // Pins with owner 0 are kept; any other owner must equal the saved player id.
                    if (owner != 0 && owner != data.PlayerId) continue;
                    // Pin type numbers missing from Minimap.PinType are named "Icon" plus the
                    // number.
                    string icon = Enum.IsDefined(typeof(Minimap.PinType), pinType) ? ((Minimap.PinType)pinType).ToString() : "Icon" + pinType;
                    pins.Add(new { name = PinLabel(pinName), x = Mathf.Round(pos.x), z = Mathf.Round(pos.z), icon = icon, self = ownerLocal });
                }
            }

            // Explored bitmap as run lengths of alternating unexplored/explored cells, varint-coded.
            var bytes = new List<byte>();
            // Encoding starts in the unexplored state, so the first run counts leading unexplored
            // cells and can be 0; cells 0,0,1,1,1,0 give runs 2, 3, 1.
            bool state = false; int run = 0; int discovered = 0;
            for (int i = 0; i < fogNew.Length; i++)
            {
                bool on = fogNew[i] != 0;
                if (on) discovered++;
                if (on == state) run++;
                else { Varint(bytes, run); state = on; run = 1; }
            }
            // Flushes the final run, which the loop only writes when the state changes.
            Varint(bytes, run);

            return new
            {
                size, grid = PixelSize, data = Convert.ToBase64String(bytes.ToArray()),
                pins = pins.ToArray(), places = Places(data), discovered
            };
        }

        // Readable pin label: boss names from the table, other "$" keys
        // localized, unresolved keys blank.
        private static string PinLabel(string name)
        {
            // Null, empty and names without a leading "$" are returned unchanged.
            if (string.IsNullOrEmpty(name) || name[0] != '$') return name;
            string boss;
            if (BossNames.TryGetValue(name, out boss)) return boss;
            try
            {
                string localized = Localization.instance?.Localize(name);
                // A result that still starts with "$" is treated as unresolved, so the label is
                // left blank.
                if (!string.IsNullOrEmpty(localized) && localized[0] != '$') return localized;
            }
            catch (Exception) { }
            return "";
        }

        // Places the character has found: camps, dungeon entrances and raids.
        private static object[] Places(CharacterData data)
        {
            // Local helper that rounds coordinates to whole units.
            object Place(string kind, string name, Vector3 pos) => new
            {
                kind, name, x = Mathf.Round(pos.x), z = Mathf.Round(pos.z)
            };
            var list = new List<object>();

            Dictionary<string, string> custom;
            // If the save cannot be inspected, the map is still returned with no places rather
            // than failing.
            try { custom = SaveSummary.Inspect(data.PlayerData).Custom; } catch (Exception) { return list.ToArray(); }
            if (custom == null) return list.ToArray();

            HashSet<string> camps = World.Camps.DiscoveredIn(custom);
            foreach (var camp in World.Camps.All)
                if (camps.Contains(camp.Id)) list.Add(Place("Camp", camp.Name, camp.Position));

            // Seen entries are comma-separated and prefixed "d:" for dungeons and "r:" for raids;
            // dungeon entrances are semicolon-separated.
            var seen = new HashSet<string>(custom.TryGetValue("ValheimMMO.Seen", out string seenCsv) ? seenCsv.Split(',') : new string[0]);
            var entrances = new HashSet<string>(custom.TryGetValue("ValheimMMO.DungeonEntrances", out string entranceCsv)
                ? entranceCsv.Split(';') : new string[0]);

            // Only hosts with no Built value and a definition count, and only when their key is
            // among the character's recorded entrances.
            foreach (var host in Dungeons.DungeonServer.Hosts)
                if (host.Built == null && host.Def != null && entrances.Contains(host.Key))
                    list.Add(Place("Dungeon", $"{host.Def.name} (level {host.Def.minLevel}-{host.Def.maxLevel})", host.Position));
            // Built dungeons are listed only while the dungeon server is enabled, and they count
            // when either the "built:" entrance or the "d:" seen entry is present.
            foreach (var def in Dungeons.DungeonServer.Enabled ? Dungeons.DungeonBuilt.All : Enumerable.Empty<Dungeons.DungeonDef>())
                if (entrances.Contains("built:" + def.id) || seen.Contains("d:" + def.id))
                    list.Add(Place("Dungeon", $"{def.name} (level {def.minLevel}-{def.maxLevel})", Dungeons.DungeonBuilt.EntranceOf(def)));
            foreach (var def in Raids.RaidDefs.All)
                if (seen.Contains("r:" + def.id))
                    list.Add(Place("Raid", $"{def.name} (raid, level {def.minLevel}+)", Raids.RaidDefs.Entrance(def)));

            // The 400 cap applies after camps, hosted dungeons, built dungeons and raids are added
            // in that order, so raids are the first to be cut.
            return list.Take(400).ToArray();
        }

        // Server-side PNG of the character's explored map, base64 inline.
        public static object OwnMapImage(string account, string name)
        {
            CharacterServer.Record r = Find(name);
            if (r == null || r.Gm || string.IsNullOrEmpty(account) || r.Account != account)
                throw new ArgumentException("no such character on that account");

            CharacterData data = CharacterServer.DataFor(account, r.Name);
            if (data?.MapData == null || data.MapData.Length < 8) return new { image = false, data = (string)null };

            // Same header as OwnMap: version, optional compressed package, size.
            var pkg = new ZPackage(data.MapData);
            // Reads the same header as OwnMap, but only the first explored layer is used; the
            // second layer and pins are never read.
            if (pkg.ReadInt() >= 7) pkg = pkg.ReadCompressedPackage();
            int size = pkg.ReadInt();
            if (size < 16 || size > 4096) throw new InvalidOperationException("odd map size " + size);

            byte[] png = WorldMapRender.Masked(pkg.ReadByteArray(size * size), size);
            // When the renderer returns null, image is false and data is null.
            return new { image = png != null, data = png != null ? Convert.ToBase64String(png) : null };
        }

        // Unsigned LEB128 varint.
        private static void Varint(List<byte> to, int v)
        {
            // Seven low bits go in each byte, with the high bit set while more follow; 300 becomes
            // 0xAC then 0x02.
            while (v >= 0x80) { to.Add((byte)(v | 0x80)); v >>= 7; }
            to.Add((byte)v);
        }

        // Auction house: live listings for the download-page market. Gold stays as
        // the coin count.
        public static object AuctionListings()
        {
            // Throws when no world is loaded rather than returning an empty list.
            if (!Social.AuctionServer.Active)
                throw new InvalidOperationException("the auction house is not running (no world loaded)");
            // Unix seconds used both to drop expired listings and to compute expiresIn; when the
            // shared auction is on, an empty list is returned with shared set to true.
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The shared group's central feed owns the market list.
            if (Social.SharedAuction.On) return new { now, shared = true, listings = new object[0] };
            // GM sellers are shown as blank, minBid comes from the auction server's rule, and
            // expiresIn never goes below zero.
            object Row(Social.Auction a) => new
            {
                id = a.Id,
                seller = CharacterServer.IsGmName(a.Seller) ? "" : a.Seller,
                name = a.Item.Name, prefab = a.Item.Prefab, type = a.Item.Type,
                rarity = a.Item.Rarity, itemLevel = a.Item.ItemLevel, tier = a.Item.Tier,
                stack = a.Item.Stack, quality = a.Item.Quality,
                startBid = a.StartBid, buyout = a.Buyout, bid = a.Bid,
                hasBid = a.Bidder != null,
                minBid = Social.AuctionServer.MinBid(a.StartBid, a.Bid, a.Bidder != null),
                expiresIn = Math.Max(0L, a.Expires - now)
            };
            // Expired listings and those with no item are left out, and at most 2000 are returned
            // in store order.
            return new
            {
                now,
                listings = Social.AuctionServer.Store.Auctions.Where(a => a.Expires > now && a.Item != null).Take(2000).Select(Row).ToArray()
            };
        }

        // Mail as the character's own in/out folders, newest first. Viewing
        // does not change the mail's read state.
        public static object MailView(string account, string name)
        {
            CharacterServer.Record r = Find(name);
            if (r == null || r.Gm || string.IsNullOrEmpty(account) || r.Account != account)
                throw new ArgumentException("no such character on that account");
            // The account check comes first, so a wrong account is reported even when the mail
            // store is not running.
            if (Social.MailServer.Store == null)
                throw new InvalidOperationException("the mail server is not running (no world loaded)");
            // Names compare case-insensitively; mail a character sends to itself is marked "in"
            // because the recipient is checked first.
            bool Mine(string n) => string.Equals(n, r.Name, StringComparison.OrdinalIgnoreCase);
            object Row(Social.Mail m) => new
            {
                id = m.Id, dir = Mine(m.To) ? "in" : "out",
                from = m.From, to = m.To, subject = m.Subject, body = m.Body,
                sent = m.Sent, expires = m.Expires, read = m.Read,
                gold = m.Gold, cod = m.Cod, system = m.System,
                items = m.Items.Select(i => new { name = i.Name, stack = i.Stack, quality = i.Quality, rarity = i.Rarity }).ToArray()
            };
            // Only mail where the character is the sender or the recipient is included, newest 300
            // by sent time.
            return new
            {
                character = r.Name,
                mails = Social.MailServer.Store.Mails.Where(m => Mine(m.To) || Mine(m.From))
                    .OrderByDescending(m => m.Sent).Take(300).Select(Row).ToArray()
            };
        }
    }
}
