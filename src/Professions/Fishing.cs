using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Currency;
using ValheimMMO.Loot;

namespace ValheimMMO.Professions
{
    // FISHING. A profession of its own, for rods.
    //
    // A catch on the rod rolls by zone and skill for a rare fish, a sunken chest or junk.
    // With skill a nibble is more often a bite, the hook window is wider and the reel is
    // faster. Fish carry their weight as item data, and the weekly contest is shown in
    // the tooltips.
    [HarmonyPatch]
    public static class Fishing
    {
        public const string Name = "Fishing";
        public const int LearnCost = 500;
        const string KeyLearned = "ValheimMMO.Fishing";
        /// <summary>Weight in kg, on the fish item. Kept in the item data, so it shows in the
        /// tooltip wherever the item is.</summary>
        public const string KeyWeight = "ValheimMMO.FishWeight";
        /// <summary>On the trophy: species|weight|unix-time, for the tooltip.</summary>
        public const string KeyTrophy = "ValheimMMO.FishTrophy";

        /// <summary>Client to server: report a finished catch.</summary>
        public const string CatchRpc = "ValheimMMO_FishCatch";
        /// <summary>Server to the one angler: the weight and any note.</summary>
        public const string WeightRpc = "ValheimMMO_FishWeight";
        /// <summary>Client to server: "state" asks for the contest.</summary>
        public const string ReqRpc = "ValheimMMO_FishReq";
        /// <summary>Server to clients: the contest (FishingContest.View, JSON).</summary>
        public const string StateRpc = "ValheimMMO_FishState";

        public const float GainBase = 1.5f;
        public const float GainMin = 0.25f;
        public const float BiteBonusMax = 0.30f;
        public const float HookWindowMax = 1.00f;
        public const float ReelBonusMax = 0.50f;

        // --- data -----------------------------------------------------------
        public static List<ZoneDef> Zones = new List<ZoneDef>();
        public static List<SpeciesDef> Species = new List<SpeciesDef>();
        public static List<RareFishDef> RareFish = new List<RareFishDef>();
        public static ContestDef Contest = new ContestDef();
        public static string LoadedFrom = "";

        public static void Register(string dir)
        {
            Load(dir);
            // Rare fish and trophies are cloned from vanilla prefabs, so they go in once those exist.
            PrefabManager.OnVanillaPrefabsAvailable += AddItems;
        }

        public static void Load(string dir)
        {
            // A null directory makes the path relative to the working directory.
            string path = Path.Combine(dir ?? "", "fishing.json");
            try
            {
                string json = DataFiles.Text(path);
                // This is set before the null check, so it also names the source when nothing was
                // read.
                LoadedFrom = File.Exists(path) ? path : "built in";
                if (json == null) { Plugin.Log.LogWarning("Fishing: no fishing.json"); return; }
                // Replace makes a list or array given in the file take the place of its default
                // instead of adding to it.
                FileDef file = JsonConvert.DeserializeObject<FileDef>(json, new JsonSerializerSettings
                {
                    ObjectCreationHandling = ObjectCreationHandling.Replace
                });
                if (file == null) return;
                // A "zones", "species" or "rareFish" set to null in the file throws here. The
                // error is logged below.
                Zones = file.zones.Where(z => !string.IsNullOrEmpty(z.zone)).ToList();
                Species = file.species.Where(s => !string.IsNullOrEmpty(s.prefab)).ToList();
                RareFish = file.rareFish.Where(r => !string.IsNullOrEmpty(r.prefab)).ToList();
                Contest = file.contest ?? new ContestDef();
                Plugin.Log.LogInfo($"Fishing: {Zones.Count} zones, {Species.Count} species, {RareFish.Count} rare fish ({LoadedFrom})");
            }
            catch (Exception ex)
            {
                // On an error the lists that were not yet reassigned keep their earlier contents.
                Plugin.Log.LogError("Fishing: could not read fishing.json: " + ex.Message);
            }
        }

        /// <summary>The zone by Heightmap.Biome ("Meadows") or by the zone's own name ("Salmon").</summary>
        public static ZoneDef ZoneNamed(string name)
        {
            // A name is matched against both the zone name and the biome, ignoring case. The first
            // zone in file order wins.
            return string.IsNullOrEmpty(name) ? null
                : Zones.FirstOrDefault(z => string.Equals(z.zone, name, StringComparison.OrdinalIgnoreCase)
                                         || string.Equals(z.biome, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The zone the line is in: the biome under it (Meadows without a world), else the first zone.</summary>
        public static ZoneDef ZoneAt(Vector3 at)
        {
            // An unmatched biome falls back to the first zone. With no zones at all the result is
            // null.
            return ZoneNamed(WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(at).ToString() : "Meadows")
                ?? Zones.FirstOrDefault();
        }

        public static SpeciesDef SpeciesOf(string prefab)
        {
            // Prefab names are matched exactly, case included.
            return prefab == null ? null : Species.FirstOrDefault(s => s.prefab == prefab);
        }

        public static RareFishDef RareOf(string prefab)
        {
            return prefab == null ? null : RareFish.FirstOrDefault(r => r.prefab == prefab);
        }

        public static string SpeciesName(string prefab)
        {
            // An unknown prefab shows as its prefab name.
            return SpeciesOf(prefab)?.name ?? RareOf(prefab)?.name ?? prefab;
        }

        // --- world items: rare fish and angler trophies ----------------------
        static void AddItems()
        {
            // The handler unsubscribes at once, so the items are added a single time.
            PrefabManager.OnVanillaPrefabsAvailable -= AddItems;

            foreach (RareFishDef r in RareFish)
            {
                // A failing rare fish is logged and skipped, and the others are still added.
                try { AddRareFish(r); }
                catch (Exception ex) { Plugin.Log.LogError("Fishing: " + r.prefab + ": " + ex.Message); }
            }

            // One trophy per place, cloned from a vanilla trophy.
            string[] places = { "Golden Angler's Trophy", "Silver Angler's Trophy", "Bronze Angler's Trophy" };
            // The places array has one entry per Trophies entry, in the same gold, silver, bronze
            // order.
            for (int i = 0; i < Trophies.Length; i++)
            {
                // TrophyDeer is the base when TrophySerpent is not available.
                string baseName = PrefabManager.Cache.GetPrefab<GameObject>("TrophySerpent") != null
                    ? "TrophySerpent" : "TrophyDeer";
                CustomItem ci = new CustomItem(Trophies[i], baseName);
                if (ci.ItemDrop == null) continue;
                ItemDrop.ItemData.SharedData sh = ci.ItemDrop.m_itemData.m_shared;
                sh.m_name = places[i];
                sh.m_description = "Awarded for " + (i == 0 ? "first" : i == 1 ? "second" : "third")
                    + " place in the realm's weekly fishing contest.";
                sh.m_itemType = ItemDrop.ItemData.ItemType.Trophy;
                sh.m_maxStackSize = 1;
                sh.m_weight = 2f;
                sh.m_value = 0;
                ItemManager.Instance.AddItem(ci);
            }
        }

        static void AddRareFish(RareFishDef r)
        {
            CustomItem ci = new CustomItem(r.prefab,
                PrefabManager.Cache.GetPrefab<GameObject>(r.@base) != null ? r.@base : "FishRaw");
            if (ci.ItemDrop == null) return;
            // A clone of a fish item still carries the Fish component. Strip it so it is just an item.
            Fish fish = ci.ItemPrefab.GetComponent<Fish>();
            if (fish != null) UnityEngine.Object.DestroyImmediate(fish);
            ItemDrop.ItemData.SharedData sh = ci.ItemDrop.m_itemData.m_shared;
            sh.m_name = r.name;
            sh.m_description = r.description + "\n<color=#9d9d9d>A rare catch for skilled anglers (Fishing).</color>";
            sh.m_itemType = ItemDrop.ItemData.ItemType.Material;
            sh.m_maxStackSize = 20;
            sh.m_maxQuality = 1;
            sh.m_weight = 1f;
            sh.m_value = 0;
            sh.m_teleportable = true;
            // The clone keeps no food values or consume effect, so the rare fish cannot be eaten.
            sh.m_food = sh.m_foodStamina = sh.m_foodEitr = sh.m_foodRegen = 0f;
            sh.m_consumeStatusEffect = null;
            ItemManager.Instance.AddItem(ci);
        }

        // --- the profession -------------------------------------------------
        public static bool Knows(Player p)
        {
            return p != null && p.m_customData.ContainsKey(KeyLearned);
        }

        public static float Skill(Player p)
        {
            // A null player reads as skill 0.
            return p == null ? 0f : Crafting.Skill(p, Name);
        }

        public static void SetSkill(Player p, float value)
        {
            Crafting.SetSkill(p, Name, value);
        }

        public static bool Learn(Player p, out string message)
        {
            if (Knows(p)) { message = "You already know Fishing"; return false; }
            // The gold is spent before anything is set, so a failed payment leaves the player
            // untouched.
            if (!Gold.TrySpend(p, LearnCost))
            {
                message = "Learning costs " + Economy.Format(LearnCost);
                return false;
            }
            p.m_customData[KeyLearned] = "1";
            SetSkill(p, 1f);
            ProfessionRanks.SetRank(p, Name, 1);
            message = "You learned Fishing";
            return true;
        }

        public static void Forget(Player p)
        {
            p.m_customData.Remove(KeyLearned);
            // The stored profession entry is removed together with the learned flag and the rank.
            p.m_customData.Remove("ValheimMMO.Prof." + Name);
            ProfessionRanks.ClearRank(p, Name);
        }

        // --- the curve ------------------------------------------------------
        /// <summary>Points per catch: full at 0, shrinking with skill, never below GainMin.</summary>
        public static float GainAt(float skill)
        {
            // Example for Unit(skill) = 0.5: 1.5 * (1 - 50/110) is about 0.82 points. At Unit 1 it
            // gives 1.5 * 10/110, about 0.14, so GainMin 0.25 applies.
            return Mathf.Max(GainMin, GainBase * (1f - ProfessionData.Unit(skill) * 100f / 110f));
        }

        /// <summary>Bonus chance that a nibble is taken as a bite.</summary>
        public static float BiteBonus(float skill) { return BiteBonusMax * ProfessionData.Unit(skill); }

        /// <summary>Seconds the hook window lasts: 0.5 (vanilla) at 0 skill, up to 1.</summary>
        public static float HookWindow(float skill) { return 0.5f + 0.5f * ProfessionData.Unit(skill); }

        /// <summary>The reel speed multiplier: 1 at 0 skill, up to 1.5.</summary>
        public static float ReelFactor(float skill) { return 1f + ReelBonusMax * ProfessionData.Unit(skill); }

        public static string Description()
        {
            string c = ContestLine();
            return "Rod catches: rare fish by zone, sunken treasure, fish weights; with skill, more bites and a faster reel."
                + (c != null ? " Weekly contest: " + c + "." : "");
        }

        // --- the odds -------------------------------------------------------
        public class Odds
        {
            public float Rare, Treasure, Junk;
        }

        /// <summary>Rare and treasure chances scale with skill. Junk is worst at 0 skill and
        /// gone by its "until" skill.</summary>
        public static Odds OddsAt(ZoneDef z, float skill)
        {
            Odds o = new Odds();
            if (z == null) return o;
            // The scale runs from 0.5 at zero skill to 1.5 at full. A zone chance of 0.04
            // therefore becomes 0.02 to 0.06.
            float scale = 0.5f + ProfessionData.Unit(skill);
            if (z.rare != null && skill >= z.rare.minSkill) o.Rare = z.rare.chance * scale;
            if (z.treasure != null && skill >= z.treasure.minSkill) o.Treasure = z.treasure.chance * scale;
            // An until of 0 or less means no junk at all, which also avoids dividing by zero.
            if (z.junk != null && z.junk.until > 0)
                o.Junk = z.junk.chance * Mathf.Max(0f, 1f - skill / z.junk.until);
            return o;
        }

        /// <summary>Which of the four the roll gives.</summary>
        public static string Roll(Odds o)
        {
            // The slices stack in the order rare, treasure, junk. If they sum to 1 or more, the
            // later slices shrink and "none" never comes up.
            float r = UnityEngine.Random.value;
            if (r < o.Rare) return "rare";
            if (r < o.Rare + o.Treasure) return "treasure";
            if (r < o.Rare + o.Treasure + o.Junk) return "junk";
            return "none";
        }

        // --- the catch ------------------------------------------------------
        public class CatchResult
        {
            public string Fish, Zone, Outcome, Item, Gear;
            public int Quality, Amount;
            public long Copper;
            public float SkillBefore, SkillAfter;
        }

        /// <summary>The last catch handled.</summary>
        public static CatchResult LastCatch;

        /// <summary>A vanilla fish landed on the rod. forced fixes the outcome, and report
        /// false skips sending the catch to the server.</summary>
        public static CatchResult OnCatch(Player p, string prefab, int quality, Vector3 at, ZDOID fishId,
            ZoneDef zone = null, string forced = null, bool report = true)
        {
            if (p == null || !Knows(p)) return null;

            ZoneDef z = zone ?? ZoneAt(at);
            CatchResult res = new CatchResult { Fish = prefab, Quality = quality, Zone = z?.zone, SkillBefore = Skill(p) };

            // Every catch is an attempt for the skill.
            ProfessionSkill.SkillUp(p, Name, ProfessionData.TierSkill(z != null ? z.tier : 0), 1f);

            // This is read after the skill-up, so the odds below use the raised skill.
            float skill = Skill(p);
            res.SkillAfter = skill;

            // A forced outcome skips the roll, but the skill-up above still happens.
            res.Outcome = forced ?? Roll(OddsAt(z, skill));

            // Without a zone nothing is given, even when an outcome is forced.
            if (z != null)
            {
                switch (res.Outcome)
                {
                    case "rare":
                        // Give returns false when the prefab is not in the ObjectDB. Item and
                        // Amount then stay empty.
                        if (z.rare != null && Give(p, z.rare.prefab, 1, "Rare catch"))
                        {
                            res.Item = z.rare.prefab; res.Amount = 1;
                        }
                        break;
                    case "treasure":
                        Treasure(p, z, res);
                        break;
                    case "junk":
                        Junk(p, z, res);
                        break;
                }
            }
            LastCatch = res;
            // Reporting happens after the rewards, and also when the outcome is "none".
            if (report) SendCatch(prefab, quality, fishId);
            return res;
        }

        static void Treasure(Player p, ZoneDef z, CatchResult res)
        {
            TreasureDef td = z.treasure ?? new TreasureDef();
            int lvl = ProgressionData.Get(p).Level;
            // The payout level is capped at five above the player. Example: zone level 30 and
            // player level 10 pay as level 15.
            int atLvl = Mathf.Min(z.level, lvl + 5);

            // With no kills array the multiplier is 3. With one entry it is fixed at that entry.
            float kills = td.kills != null && td.kills.Length > 0 ? td.kills[0] : 3f;
            float kills2 = td.kills != null && td.kills.Length > 1 ? td.kills[1] : kills;
            // A chest always pays at least 1 copper.
            res.Copper = Math.Max(1L, (long)Mathf.Round(Economy.KillAverage(atLvl)
                * UnityEngine.Random.Range(kills, kills2)));
            Gold.Add(p, res.Copper, true);
            p.Message(MessageHud.MessageType.Center,
                "<color=#5fd35f>Sunken chest: " + Economy.Format(res.Copper) + "</color>");

            // A gearChance of 0 never gives gear.
            if (UnityEngine.Random.value >= td.gearChance) return;

            // Both tier and rarity follow the lower of zone and player, so a low player gets no
            // gear above their level. Rarity is capped at Rare.
            int tier = Mathf.Min(z.tier, LootRoller.TierForLevel(lvl));
            Rarity rar = LootRoller.RollRarity(Mathf.Min(z.level, lvl), false);
            if (rar > Rarity.Rare) rar = Rarity.Rare;
            // 70% of rolls use the player's class role, and the rest a biased random role.
            ItemRole role = UnityEngine.Random.value < 0.7f
                ? ItemRoles.RoleOfClass(ProgressionData.Get(p).ClassId)
                : LootRoller.BiasedRole();

            ItemDrop.ItemData gear;
            if (Discovery.On)
            {
                string skipped;
                gear = LootRoller.CreateWorldGear(tier, rar, role,
                    prefab => Discovery.IsDiscovered(p, prefab), out skipped);
                // When an undiscovered prefab was skipped and nothing was made, a discovered
                // replacement is used instead.
                if (gear == null && skipped != null) gear = Discovery.Replacement(p, skipped, rar, tier);
            }
            else gear = LootRoller.CreateGear(tier, rar, role);
            if (gear == null) return;

            res.Gear = gear.m_dropPrefab != null ? gear.m_dropPrefab.name : null;
            LootWindow.Add(gear, p.transform.position + Vector3.up);
        }

        static void Junk(Player p, ZoneDef z, CatchResult res)
        {
            if (z.junk == null || z.junk.items.Count == 0) return;
            string entry = z.junk.items[UnityEngine.Random.Range(0, z.junk.items.Count)];
            int colon = entry.LastIndexOf(':');
            int amount = 1;
            // A missing, unparsable or below-1 amount gives 1. "Stone:0" gives 1 Stone.
            if (colon > 0 && int.TryParse(entry.Substring(colon + 1), out int a)) amount = Mathf.Max(1, a);
            // A colon at index 0 is not taken as an amount separator.
            string choices = colon > 0 ? entry.Substring(0, colon) : entry;
            // Alternatives separated by '|': the first prefab that exists is caught.
            string prefab = choices.Split('|').Select(n => n.Trim())
                .FirstOrDefault(n => ObjectDB.instance?.GetItemPrefab(n) != null);
            if (prefab != null && Give(p, prefab, amount, "Snagged"))
            {
                res.Item = prefab; res.Amount = amount;
            }
        }

        /// <summary>Into the inventory when there is room, on the ground when not, so a full
        /// bag never eats a catch. Returns false when the prefab is not in the ObjectDB.</summary>
        static bool Give(Player p, string prefab, int amount, string label)
        {
            GameObject prefabObject = ObjectDB.instance?.GetItemPrefab(prefab);
            // A zero or negative amount gives nothing and returns false.
            if (prefabObject == null || amount <= 0) return false;
            // The whole amount goes in the bag or the whole amount is dropped; it is never split.
            if (p.GetInventory().CanAddItem(prefabObject, amount))
            {
                p.GetInventory().AddItem(prefabObject, amount);
            }
            else
            {
                ItemDrop.DropItem(ItemCodec.NewItem(prefab, amount, 1), amount,
                    p.transform.position + Vector3.up, Quaternion.identity);
            }
            string item = Localization.instance.Localize(prefabObject.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
            p.Message(MessageHud.MessageType.Center, $"<color=#5fd35f>{label}: {amount}x {item}</color>");
            return true;
        }

        /// <summary>The sell price of a fish, scaled by its zone: the same species is worth
        /// more in a better zone, and rare fish carry their own figure.</summary>
        public static int SellPrice(ItemDrop.ItemData item)
        {
            string prefab = item?.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            if (prefab == null) return 0;
            SpeciesDef sp = SpeciesOf(prefab);
            RareFishDef r = sp == null ? RareOf(prefab) : null;
            if (sp == null && r == null) return 0;
            // An unknown zone name prices the fish at level 1.
            ZoneDef z = ZoneNamed(sp != null ? sp.zone : r.zone);
            float value = Economy.KillAverage(z?.level ?? 1) * (sp != null ? sp.value : r.value);
            // Each quality step above 1 adds 50%, with quality clamped to 1 to 5. Quality 3
            // doubles the price and 5 triples it. Rare fish ignore quality.
            if (sp != null) value *= 1f + 0.5f * (Mathf.Clamp(item.m_quality, 1, 5) - 1); // quality
            // Rounding happens per fish, with a minimum of 1, and then the result is multiplied by
            // the stack. Example: 2.4 rounds to 2, and a stack of 5 sells for 10.
            return Mathf.Max(1, Mathf.RoundToInt(value)) * Mathf.Max(1, item.m_stack);
        }

        // --- client tick: rpc registration, weights, contest view ------------
        static ZRoutedRpc _registeredOn;

        public static void ClientTick()
        {
            // On leaving a session the registration is forgotten, so the next session's ZRoutedRpc
            // gets the handlers again. Weights still pending are dropped, since their fish belong
            // to the old session.
            if (ZRoutedRpc.instance == null || ZNet.instance == null)
            {
                _registeredOn = null;
                Pending.Clear();
                return;
            }
            // Handlers are registered once per ZRoutedRpc instance, not on every tick.
            if (_registeredOn != ZRoutedRpc.instance)
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<ZPackage>(WeightRpc, RPC_Weight);
                _registeredOn.Register<string>(StateRpc, (sender, json) =>
                {
                    ContestState = JsonConvert.DeserializeObject<FishingContest.View>(json);
                    ContestStateAt = Time.time;
                });
            }
            if (Pending.Count > 0) StampPending();
        }

        static void SendCatch(string prefab, int quality, ZDOID fish)
        {
            if (ZRoutedRpc.instance == null) return;
            if (!FishingGame.ClassicEnd())
            {
            ZPackage pkg = new ZPackage();
            // A null prefab is written as an empty string.
            pkg.Write(prefab ?? "");
            pkg.Write(quality);
            pkg.Write(fish);
            ZRoutedRpc.instance.InvokeRoutedRPC(CatchRpc, new object[] { pkg });
            }
        }

        /// <summary>Asks the server for the weekly contest.</summary>
        public static void RequestState()
        {
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(ReqRpc, new object[] { "state" });
        }

        /// <summary>The weight arrives from the server: it is shown, remembered, and queued to be
        /// stamped on the fish once it is in the inventory.</summary>
        static void RPC_Weight(long sender, ZPackage pkg)
        {
            // The read order string, float, string must match how the server writes the weight
            // package.
            string prefab = pkg.ReadString();
            float weight = pkg.ReadSingle();
            string note = pkg.ReadString();

            LastWeightPrefab = prefab;
            LastWeight = weight;
            LastWeightNote = note;
            WeightsReceived++;

            Player p = Player.m_localPlayer;
            if (p == null) return;
            // A weight of 0 or less is not stamped on any fish, but a note still shows.
            if (weight > 0f)
            {
                Pending.Add(new PendingWeight { Prefab = prefab, Weight = weight, Note = note, At = Time.time });
                p.Message(MessageHud.MessageType.Center, $"<color=#7fd4ff>{SpeciesName(prefab)}: {weight:0.00} kg</color>");
            }
            if (!string.IsNullOrEmpty(note))
                p.Message(MessageHud.MessageType.Center, "<color=#f2c84b>" + note + "</color>");
        }

        static void StampPending()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            // This iterates over a copy because entries are removed inside the loop.
            foreach (PendingWeight w in Pending.ToList())
            {
                List<ItemDrop.ItemData> matches = p.GetInventory().GetAllItems()
                    .Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == w.Prefab).ToList();
                // An unweighed stack of the species takes the weight at once.
                ItemDrop.ItemData fresh = matches.FirstOrDefault(i => !i.m_customData.ContainsKey(KeyWeight));
                // The weight is written with the invariant culture so WeightOf parses it the same
                // way on any locale.
                if (fresh != null) fresh.m_customData[KeyWeight] = w.Weight.ToString("0.00", CultureInfo.InvariantCulture);
                else if (Time.time - w.At > 3f && matches.Count > 0)
                {
                    // No unweighed item: the largest stack takes the weight, but only when it
                    // weighs less, so a heavier record is never overwritten.
                    ItemDrop.ItemData s = matches.OrderByDescending(i => i.m_stack).First();
                    if (WeightOf(s) < w.Weight) s.m_customData[KeyWeight] = w.Weight.ToString("0.00", CultureInfo.InvariantCulture);
                }
                else if (Time.time - w.At < 15f) continue; // still waiting
                Pending.Remove(w);
            }
        }

        /// <summary>Weight in kg, or 0 when the item carries none.</summary>
        public static float WeightOf(ItemDrop.ItemData item)
        {
            float w;
            // Missing or unparsable data reads as 0, which the tooltip treats as no weight.
            return item != null && item.m_customData.TryGetValue(KeyWeight, out string s)
                && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out w) ? w : 0f;
        }

        /// <summary>The contest for the angler's tooltips: next event, what is heaviest.</summary>
        public static string ContestLine()
        {
            FishingContest.View v = ContestState;
            // A running contest is shown even when the contest is not enabled.
            if (v == null || (!v.Enabled && !v.Active)) return null;
            if (v.Active) return "on now, heaviest " + v.SpeciesName + " wins";
            // With no next start time known, there is no line.
            if (v.NextStart <= 0) return null;
            DateTime at = DateTimeOffset.FromUnixTimeSeconds(v.NextStart).UtcDateTime;
            // Example: "Sat 18:00 UTC, heaviest" followed by the next species name.
            return "" + at.ToString("ddd HH:mm") + " UTC, heaviest " + v.NextSpeciesName;
        }

        // --- hook window: a private view of the float -----------------------
        // The nibbling fish and the nibble time are private vanilla state. Looked up once.
        static AccessTools.FieldRef<FishingFloat, Fish> _nibbler;
        static AccessTools.FieldRef<FishingFloat, float> _nibbleTime;
        static bool _refsTried;

        static bool HookRefs()
        {
            // The lookup runs once. A failed lookup is remembered, so reflection is not retried on
            // every hook and the warning is logged only once.
            if (_refsTried) return _nibbler != null && _nibbleTime != null;
            _refsTried = true;
            try
            {
                _nibbler = AccessTools.FieldRefAccess<FishingFloat, Fish>("m_nibbler");
                _nibbleTime = AccessTools.FieldRefAccess<FishingFloat, float>("m_nibbleTime");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Fishing: no hook window (" + ex.Message + ")");
                _nibbler = null;
                _nibbleTime = null;
            }
            return _nibbler != null && _nibbleTime != null;
        }

        /// <summary>The line is OURS and we angle, for the patches below.</summary>
        static bool MyLine(FishingFloat ff, out Player me)
        {
            me = Player.m_localPlayer;
            return me != null && Knows(me) && IsMyLine(ff);
        }

        /// <summary>My float, on my rod.</summary>
        public static bool IsMyLine(FishingFloat ff)
        {
            Player p = Player.m_localPlayer;
            if (p == null || ff == null) return false;
            ZNetView zn = ff.GetComponent<ZNetView>();
            // A float belongs to the local player when the rod owner stored on its ZDO equals the
            // player's UserID.
            return zn != null && zn.IsValid() && zn.GetZDO().GetLong(ZDOVars.s_rodOwner, 0L) == p.GetZDOID().UserID;
        }

        /// <summary>A faster reel with skill.</summary>
        [HarmonyPatch(typeof(FishingFloat), "Setup")]
        [HarmonyPostfix]
        static void FishingFloat_Setup(FishingFloat __instance, Character owner)
        {
            // Only the local angler's own float is sped up.
            if (owner == null || owner != Player.m_localPlayer || !Knows((Player)owner)) return;
            float f = ReelFactor(Skill((Player)owner));
            // Both speeds are scaled, so the skill-based speed keeps its ratio. At full skill both
            // are 1.5 times.
            __instance.m_pullLineSpeed *= f;
            __instance.m_pullLineSpeedMaxSkill *= f;
        }

        // --- bite odds: a wrong-bait nibble may still count as a bite --------
        [HarmonyPatch(typeof(FishingFloat), "RPC_Nibble")]
        [HarmonyPrefix]
        static void FishingFloat_RPC_Nibble(FishingFloat __instance, ZDOID fishID, ref bool correctBait)
        {
            // Only a nibble that vanilla judged wrong-bait can be upgraded. Other players' floats
            // and non-anglers are left alone.
            if (correctBait || !MyLine(__instance, out Player p) || ZNetScene.instance == null) return;
            Fish fish = ZNetScene.instance.FindInstance(fishID)?.GetComponent<Fish>();
            string bait = __instance.GetBait();
            if (fish == null || string.IsNullOrEmpty(bait) || !fish.m_baits.Any(b => b.m_bait != null && b.m_bait.name == bait)) return;
            // This gives up to a 0.30 extra chance at full skill, rolled once per nibble.
            if (UnityEngine.Random.value < BiteBonus(Skill(p))) correctBait = true;
        }

        // --- hook window: open it wider -------------------------------------
        [HarmonyPatch(typeof(FishingFloat), "TryToHook")]
        [HarmonyPrefix]
        static void FishingFloat_TryToHook(FishingFloat __instance)
        {
            // HookRefs must run first, because the two refs are only non-null after it succeeds.
            // With no nibbler there is no nibble time to move.
            if (!HookRefs() || _nibbler.Invoke(__instance) == null || !MyLine(__instance, out Player p)) return;
            float since = Time.time - _nibbleTime.Invoke(__instance);
            // Moving the nibble time back to 0.45 s ago makes a late hook count as in time. Only
            // hooks between 0.5 s and HookWindow are moved, so earlier ones are left alone.
            // Example: at a window of 0.8 s, a hook 0.7 s after the nibble is moved and one at 0.9
            // s is not.
            if (since >= 0.5f && since < HookWindow(Skill(p))) _nibbleTime.Invoke(__instance) = Time.time - 0.45f;
        }

        // --- the catch, at the moment of it ---------------------------------
        [HarmonyPatch(typeof(FishingFloat), "Catch")]
        [HarmonyPrefix]
        static void FishingFloat_Catch(Fish fish, Character owner)
        {
            if (fish == null || owner == null || owner != Player.m_localPlayer || !Knows((Player)owner)) return;
            // Fish the minigame handles are reported by the minigame, so counting them here would
            // count them twice.
            if (FishingGame.Handles(fish)) return; // the minigame reports its own
            try
            {
                ItemDrop drop = fish.GetComponent<ItemDrop>();
                int quality = drop != null ? drop.m_itemData.m_quality : 1;
                OnCatch((Player)owner, Utils.GetPrefabName(fish.gameObject), quality,
                    fish.transform.position, fish.GetZDOID());
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Fishing: catch: " + ex.Message);
            }
        }

        // --- skill gain: vanilla fishing skill grows faster for anglers -----
        [HarmonyPatch(typeof(Player), "RaiseSkill")]
        [HarmonyPrefix]
        static void Player_RaiseSkill(Player __instance, Skills.SkillType skill, ref float value)
        {
            if (skill != Skills.SkillType.Fishing || __instance != Player.m_localPlayer) return;
            if (!Knows(__instance)) return;
            // The vanilla fishing skill grows 1.5 times as fast for anglers, and only for the
            // local player.
            value = value * GainBase;
        }

        // --- tooltips: weight, and the contest win on a trophy --------------
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
            typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
        [HarmonyPostfix]
        static void ItemData_GetTooltip(ItemDrop.ItemData item, ref string __result)
        {
            if (item == null) return;
            float kg = WeightOf(item);
            // The weight line comes first, then the trophy line is put above it.
            if (kg > 0f) __result = $"<color=#7fd4ff>Weight: {kg:0.00} kg</color>\n" + __result;
            // A contest trophy shows the winning catch.
            if (item.m_customData.TryGetValue(KeyTrophy, out string t))
            {
                string[] bits = t.Split('|');
                // The trophy data is "species|weight|unix-time". With fewer than three parts or an
                // unparsable time, the line is left out.
                if (bits.Length >= 3 && long.TryParse(bits[2], out long at))
                    __result = $"<color=#f2c84b>Won with a {bits[1]} kg {SpeciesName(bits[0])}, {DateTimeOffset.FromUnixTimeSeconds(at).UtcDateTime:yyyy-MM-dd}</color>\n" + __result;
            }
        }

        // --- the data -------------------------------------------------------
        // One zone per biome: its rare fish, treasure and junk. level: what treasure pays around.
        public class ZoneDef
        {
            public string zone;        // display/control name ("Salmon", "Sea")
            public string biome;       // Heightmap.Biome ("Meadows", "Ocean", "Mountain", ...)
            public int level = 1;
            public int tier;
            public RareDef rare;
            public TreasureDef treasure;
            public JunkDef junk;
        }

        public class RareDef
        {
            public string prefab;
            public float chance;
            public int minSkill = 1; // below it, that slice becomes nothing
        }

        public class TreasureDef
        {
            public float chance;
            public float gearChance;
            public float[] kills = { 3f, 8f }; // times the zone's kill average
            public int minSkill = 1;
        }

        public class JunkDef
        {
            public float chance;
            public List<string> items = new List<string>(); // "Prefab" or "Prefab:amount"
            public int until = 50; // the chance has faded to nothing by this skill
        }

        public class SpeciesDef
        {
            public string prefab;
            public string name;        // the display name
            public string zone;        // a zone name, for the price
            public float value = 1f;   // times the zone's kill-average copper, for selling
            public float[] weight = { 0.5f, 2f }; // kg, the range a catch is drawn from
        }

        public class RareFishDef
        {
            public string prefab;
            public string @base;       // the vanilla fish to copy
            public string zone;
            public string name;
            public string description;
            public float value = 8f;
        }

        /// <summary>The weekly event: the species rotation, the prizes and the trophies.</summary>
        public class ContestDef
        {
            public List<string> rotation = new List<string>(); // species prefabs, in order
            public long[] prizes = { 10000, 5000, 2500 };      // gold, first to third
            public string[] trophies = new string[0];          // angler's trophy per place
        }

        private class FileDef
        {
            public List<ZoneDef> zones = new List<ZoneDef>();
            public List<SpeciesDef> species = new List<SpeciesDef>();
            public List<RareFishDef> rareFish = new List<RareFishDef>();
            public ContestDef contest = new ContestDef();
        }

        // --- state ----------------------------------------------------------
        /// <summary>The weight reported with the last fish.</summary>
        public static float LastWeight = -1f;
        public static string LastWeightPrefab;
        public static string LastWeightNote;
        /// <summary>How many weight RPCs arrived.</summary>
        public static int WeightsReceived;
        /// <summary>The contest, as last sent by the server.</summary>
        public static FishingContest.View ContestState;
        public static float ContestStateAt;

        /// <summary>The angler's trophy items, by place.</summary>
        public static readonly string[] Trophies = { "MMO_AnglerTrophyGold", "MMO_AnglerTrophySilver", "MMO_AnglerTrophyBronze" };

        /// <summary>Weights waiting for their fish to reach the inventory, oldest first.</summary>
        static readonly List<PendingWeight> Pending = new List<PendingWeight>();

        class PendingWeight
        {
            public string Prefab;
            public string Note;
            public float Weight;
            public float At;
        }
    }
}
