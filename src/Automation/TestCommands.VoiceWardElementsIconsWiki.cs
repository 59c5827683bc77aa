/*
 * Dispatches test automation commands for voice chat, ward terrain, weapon elements, icon export
 * and wiki export, each TryHandle method taking a command name plus JSON args and returning false
 * when the name is not one of its own. On a match it sets result to a status object or an
 * anonymous summary and returns true. Missing arguments fall back to defaults through nullable
 * casts and ??, so most commands run with no args at all. The element checks roll real items
 * through LootRoller and round-trip them through ItemCodec packing to compare stats, damage and
 * budget problems. The icon export shares a per-call atlas cache with IconPng and destroys those
 * copies once its loop ends.
 */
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
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Stats;
using ValheimMMO.Classes;
using ValheimMMO.Loot;
using ValheimMMO.Social;
using ValheimMMO.Territory;
using ValheimMMO.World;
namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        private static bool TryHandleVoice(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                case "voice_status":
                    // On the server the status comes from VoiceServer; on a client it is
                    // VoiceChat's status with StreamerMode.On.
                    result = TestBridge.IsServer ? VoiceServer.Status() : VoiceChat.Status(StreamerMode.On);
                    return true;
                case "voice_set":
                    // The explicit (bool) cast on a JToken throws when the value cannot be
                    // converted, so a malformed enabled argument fails the whole command.
                    if (args["enabled"] != null) VoiceChat.Enabled = (bool)args["enabled"];
                    // Wanted open-mic state is true only when mode equals Modes[1] ignoring case,
                    // and ToggleMode runs only when that differs from OpenMic; e.g. OpenMic true
                    // with mode equal to Modes[1] gives true != true, so nothing toggles and
                    // resending the current mode is harmless.
                    if (args["mode"] != null && VoiceChat.OpenMic != string.Equals((string)args["mode"], VoiceChat.Modes[1], StringComparison.OrdinalIgnoreCase))
                        VoiceChat.ToggleMode();
                    if (args["mute"] != null) VoiceChat.ToggleMute((string)args["mute"]);
                    result = VoiceChat.Status(StreamerMode.On);
                    return true;
                case "voice_tone":
                    // Duration defaults to 5 seconds when seconds is absent.
                    result = new
                    {
                        detail = VoiceChat.TestTone((string)args["player"], (float?)args["seconds"] ?? 5f)
                    };
                    return true;
                case "voice_forge":
                    // The id is read as a string and parsed as ulong, so a non-numeric id throws;
                    // a fixed default id is used when it is absent.
                    result = new
                    {
                        ok = VoiceChat.TestForge(ulong.Parse((string)args["id"] ?? "76561190000000001"))
                    };
                    return true;
                case "voice_flood":
                    // Count defaults to 300 when absent.
                    result = new
                    {
                        detail = VoiceChat.TestFlood((string)args["player"], (int?)args["count"] ?? 300)
                    };
                    return true;
                case "voice_relay":
                    result = VoiceChat.TestRelay();
                    return true;
                case "voice_defaults":
                    result = VoiceChat.TestDefaults();
                    return true;
                default:
                    return false;
            }
        }

        private static bool TryHandleWardTerrain(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                case "ward_terrain_status":
                    NeedWorld();
                    result = WardJournal.Status();
                    return true;
                case "ward_restore":
                    NeedWorld();
                    // dryRun defaults to true when omitted; ward, account and what pass through as
                    // strings, null when absent.
                    result = WardJournal.Restore((string)args["ward"], (string)args["account"], (string)args["what"],
                        (bool?)args["dryRun"] ?? true);
                    return true;
                case "ward_terrain_scan":
                    NeedWorld();
                    WardTerrain.Invalidate();
                    WardJournal.ScanNow();
                    result = WardJournal.Status();
                    return true;
                case "ward_terrain_areas":
                    NeedWorld();
                    WardTerrain.Invalidate();
                    // Each area becomes x, z, r (taken from Half), circle and mini.
                    result = WardTerrain.All()
                        .Select(a => new { x = a.X, z = a.Z, r = a.Half, circle = a.Circle, mini = a.Mini })
                        .ToArray();
                    return true;
                case "ward_terrain_protected":
                    NeedWorld();
                    WardTerrain.Invalidate();
                    result = new
                    {
                        protected_ = WardTerrain.ProtectedXZ((float)args["x"], (float)args["z"])
                    };
                    return true;
                case "ward_terrain_dig":
                {
                    // Only x and z come from args (each 0 when absent); y is replaced with the
                    // ground height there before Dig runs with radius 3 and depth 1 by default.
                    Vector3 at = new Vector3((float?)args["x"] ?? 0f, 0f, (float?)args["z"] ?? 0f);
                    at.y = ZoneSystem.instance.GetGroundHeight(at);
                    result = TerrainRestore
                        .Dig(at, (float?)args["r"] ?? 3f, (float?)args["depth"] ?? 1f)
                        .ToString();
                    return true;
                }
                case "ward_terrain_forge":
                {
                    NeedWorld();
                    Vector3 at = PointArg(args);
                    float r = (float?)args["r"] ?? 3f, depth = (float?)args["depth"] ?? 1f;
                    string mode = (string)args["mode"] ?? "dig";
                    long peer = (long?)args["peer"] ?? 0L;
                    var all = new List<ZDO>();
                    // Gathers the objects in the zone that contains the point, then keeps only
                    // those whose prefab hash matches TerrainCodec.Prefab and takes the one
                    // nearest the point.
                    ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(at), new SimulationDistance(1, 0, false), all, null);
                    ZDO victim = all.Where(z => z.m_prefab == TerrainCodec.Prefab.GetStableHashCode())
                        .OrderBy(z => (z.GetPosition() - at).sqrMagnitude).FirstOrDefault();
                    if (victim == null) throw new InvalidOperationException("no terrain compiler there (dig first)");
                    // The untouched bytes are kept so TestJudge can be given the data as it was
                    // before this forged write.
                    byte[] original = victim.GetByteArray(ZDOVars.s_TCData);
                    TerrainCells e = TerrainCodec.Decode(original);
                    Vector3 pos = victim.GetPosition();
                    int touched = 0;
                    // Cells are stored row by row: i % Pitch is the column and i / Pitch the row;
                    // with Pitch 10, i = 23 is column 3, row 2.
                    for (int i = 0; i < e.Count; i++)
                    {
                        float px = WardTerrainRules.CellX(pos.x, e.Pitch, i % e.Pitch);
                        float pz = WardTerrainRules.CellZ(pos.z, e.Pitch, i / e.Pitch);
                        // Squared distances avoid a square root; with r = 3 a cell offset (2, 2)
                        // gives 8 <= 9 and is kept, while (3, 1) gives 10 > 9 and is skipped.
                        if ((px - at.x) * (px - at.x) + (pz - at.z) * (pz - at.z) > r * r) continue;
                        // dig marks the height modified and lowers the level by depth on every
                        // cell in range; any other mode resets only cells that already carry a
                        // height or paint change, so touched counts just those.
                        if (mode == "dig")
                        {
                            e.ModH[i] = true; e.Level[i] -= depth; touched++;
                        }
                        else if (e.ModH[i] || e.ModP[i])
                        {
                            e.ModH[i] = false; e.Level[i] = 0; e.Smooth[i] = 0; e.ModP[i] = false; touched++;
                        }
                    }
                    // stale lowers the operation counter by 5, never below 0 (e.g. 3 becomes 0);
                    // every other mode raises it by one.
                    if (mode == "stale") e.Operations = Math.Max(0, e.Operations - 5);
                    else e.Operations++;

                    // Heights are measured before the write and again after TestJudge, so the
                    // result shows what the guard left in place.
                    TerrainRestore.Edits before = TerrainRestore.Measure(at, r);
                    victim.Set(ZDOVars.s_TCData, TerrainCodec.Encode(e));
                    WardTerrain.Invalidate();
                    // The guard is handed the requesting peer (0 when absent), the object id and
                    // the original bytes after the new data is already set.
                    WardTerrainGuard.TestJudge(peer, victim.m_uid, original);
                    TerrainRestore.Edits after = TerrainRestore.Measure(at, r);
                    result = new
                    {
                        mode, touched,
                        beforeHeight = before.ToString(), afterHeight = after.ToString(),
                        minBefore = before.Height, minAfter = after.Height, maxDelta = after.MaxDelta,
                        guard = WardTerrainGuard.Status()
                    };
                    return true;
                }
                default:
                    return false;
            }
        }

        private static bool TryHandleWeaponElements(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                case "weapon_element_roll": result = WeaponElementRoll(args); return true;
                case "weapon_element_check": result = WeaponElementCheck(args); return true;
                default: return false;
            }
        }

        //test-only, local: what the stats panel would tell the player about this weapon
        private static float ElemPoints(ItemDrop.ItemData item, out float budget)
        {
            // Budget comes from the item's level; points are each stat's value times its cost,
            // plus 15% of the budget when an element is present, e.g. budget 100 and stats worth
            // 80 with an element gives 95.
            budget = LootRoller.Budget(LootRoller.ItemLevel(item), item);
            return Reforge.StatsOn(item).Sum(s => LootRoller.GetItemStat(item, s) * LootRoller.StatCost(s))
                + (item.m_customData.ContainsKey("ValheimMMO.Elem") ? budget * 0.15f : 0f);
        }

        /// <summary>
        /// Rolls n fresh copies of the prefab with elements allowed and reports the element rate,
        /// counts per element, the pct range, the worst panel overrun and up to five budget
        /// problems.
        /// </summary>
        private static object WeaponElementRoll(JObject args)
        {
            string prefab = (string)args["prefab"] ?? throw new ArgumentException("prefab missing");
            int tier = (int?)args["tier"] ?? 1;
            Rarity rarity = (Rarity)Enum.Parse(typeof(Rarity), (string)args["rarity"] ?? "Rare", ignoreCase: true);
            // n defaults to 400; with n of 0 or less the loop never runs and rate is reported as
            // 0.
            int n = (int?)args["n"] ?? 400;
            var byElement = new Dictionary<string, int>();
            var problems = new List<string>();
            int applied = 0;
            // minPct starts at float.MaxValue and maxOver at float.MinValue so the first applied
            // roll replaces them; both are reported as 0 when no roll applied.
            float minPct = float.MaxValue, maxPct = 0f, maxOver = float.MinValue;
            bool eligible = false;
            for (int i = 0; i < n; i++)
            {
                ItemDrop.ItemData item = ItemCodec.NewItem(prefab, 1) ?? throw new ArgumentException("no item '" + prefab + "'");
                // Overwritten on each iteration, so the reported value is the last item's
                // eligibility.
                eligible = WeaponElements.IsEligible(item);
                LootRoller.ApplyRarity(item, rarity, tier, ItemRole.Any, null, element: true);
                string p = Reforge.BudgetProblem(item);
                if (p != null && problems.Count < 5) problems.Add(p);
                if (WeaponElements.TryGet(item, out WandElement el, out float pct))
                {
                    applied++;
                    // Adds one to this element's count, starting at 1 the first time it appears.
                    byElement[el.ToString()] = byElement.TryGetValue(el.ToString(), out int c) ? c + 1 : 1;
                    minPct = Math.Min(minPct, pct); maxPct = Math.Max(maxPct, pct);
                    float pts = ElemPoints(item, out float budget);
                    maxOver = Math.Max(maxOver, pts - budget);
                }
            }
            // rate is applied over rolls, e.g. 60 of 400 gives 0.15; capPct uses the tier's item
            // level plus twice the rarity's enum value, and hardCap is a fixed 0.5 reported
            // alongside.
            return new
            {
                prefab, tier, rarity = rarity.ToString(), rolls = n, eligible, applied,
                rate = n > 0 ? (float)applied / n : 0f,
                expected = WeaponElements.Chance(rarity),
                byElement,
                minPct = applied > 0 ? minPct : 0f, maxPct,
                capPct = WeaponElements.PctFor(Zones.ItemLevelForTier(tier) + 2 * (int)rarity),
                hardCap = 0.5f,
                panelOverBudgetBy = applied > 0 ? maxOver : 0f,
                problems
            };
        }

        //Real path: force one element onto a real item, round-trip it through the server's own item codec
        //(the database the listing actually uses), then show every number the panel and the tooltip print.
        private static object WeaponElementCheck(JObject args)
        {
            // Element defaults to frost; an unknown name makes Parse return null and throws.
            string prefab = (string)args["prefab"] ?? throw new ArgumentException("prefab missing");
            int tier = (int?)args["tier"] ?? 1;
            Rarity rarity = (Rarity)Enum.Parse(typeof(Rarity), (string)args["rarity"] ?? "Rare", ignoreCase: true);
            WandElement element = WeaponElements.Parse((string)args["element"] ?? "frost")
                ?? throw new ArgumentException("unknown element");
            ItemDrop.ItemData item = ItemCodec.NewItem(prefab, 1) ?? throw new ArgumentException("no item '" + prefab + "'");

            //same stats with the element rolled back - the first Rand draw inside ApplyRarity is the element
            UnityEngine.Random.State at0 = UnityEngine.Random.state;
            // plain is rolled from the saved state and the state is then reset, so the forced roll
            // on item starts from the same random sequence.
            ItemDrop.ItemData plain = ItemCodec.NewItem(prefab, 1);
            LootRoller.ApplyRarity(plain, rarity, tier, ItemRole.Any, null, element: false);
            UnityEngine.Random.state = at0;

            // Forcing is switched on only around this one roll and cleared in finally, so a
            // throwing roll does not leave later rolls forced.
            WeaponElements.ForceRoll = true;
            WeaponElements.ForceElement = element;
            try { LootRoller.ApplyRarity(item, rarity, tier, ItemRole.Any, null, element: true); }
            finally
            {
                WeaponElements.ForceRoll = false;
                WeaponElements.ForceElement = null;
            }
            // An explicit pct overrides whatever percentage the forced roll produced.
            if (args["pct"] != null) WeaponElements.Set(item, element, (float)args["pct"]);

            // Despite its name this is the plain item's total damage, reported as deltaDamage.
            float delta = plain.GetDamage().GetTotalDamage();
            var before = Reforge.StatsOn(plain).ToDictionary(s => s.ToString(), s => LootRoller.GetItemStat(plain, s));
            bool has = WeaponElements.TryGet(item, out WandElement gotE, out float gotPct);
            HitData.DamageTypes d = item.GetDamage();
            // Picks the damage channel matching the element; any element other than fire, frost,
            // lightning or spirit reads poison.
            float damage = element == WandElement.Fire ? d.m_fire
                : element == WandElement.Frost ? d.m_frost
                : element == WandElement.Lightning ? d.m_lightning
                : element == WandElement.Spirit ? d.m_spirit : d.m_poison;
            string tip = Localization.instance.Localize(ItemDrop.ItemData.GetTooltip(item, item.m_quality, false, Game.m_worldLevel));

            // triggerSurvived is true only when the unpacked copy exists, keeps the same element
            // string and signature, and its total damage is within 0.01 of the original.
            ItemDrop.ItemData back = ItemCodec.Unpack(new ZPackage(ItemCodec.Pack(item).GetArray()));
            bool triggerSurvived = back != null && back.m_customData.TryGetValue("ValheimMMO.Elem", out string backElem)
                && backElem == item.m_customData["ValheimMMO.Elem"]
                && Reforge.Signature(back) == Reforge.Signature(item)
                && Math.Abs(back.GetDamage().GetTotalDamage() - d.GetTotalDamage()) < 0.01f;

            // A second unpacked copy is raised to quality 2 to read its flat bonus; flatQ2 stays 0
            // when unpacking fails or the item has a single quality level.
            ItemDrop.ItemData q2 = ItemCodec.Unpack(new ZPackage(ItemCodec.Pack(item).GetArray()));
            float flat = WeaponElements.Flat(item), flatQ2 = 0f;
            if (q2 != null && q2.m_shared.m_maxQuality > 1)
            {
                q2.m_quality = 2;
                flatQ2 = WeaponElements.Flat(q2);
            }

            // Each call unpacks a fresh copy, applies the edit and returns that copy's budget
            // problem, so no edit touches item or another check.
            Func<Action<ItemDrop.ItemData>, string> first = edit =>
            {
                ItemDrop.ItemData got = ItemCodec.Unpack(new ZPackage(ItemCodec.Pack(item).GetArray()));
                edit(got);
                return Reforge.BudgetProblem(got);
            };
            // A wood shield rolled for the melee role with a 5% element shows what the budget
            // check says for a non-weapon; shieldProblem stays null if that prefab cannot be
            // created.
            ItemDrop.ItemData shield = ItemCodec.NewItem("ShieldWood", 1);
            string shieldProblem = null;
            if (shield != null)
            {
                LootRoller.ApplyRarity(shield, rarity, tier, ItemRole.Melee, null, element: true);
                WeaponElements.Set(shield, element, 5f);
                shieldProblem = Reforge.BudgetProblem(shield);
            }

            float pts = ElemPoints(item, out float budget);
            return new
            {
                prefab, tier, rarity = rarity.ToString(), element = element.ToString(),
                eligible = WeaponElements.IsEligible(item),
                has, gotPct, gotElement = item.m_customData.TryGetValue("ValheimMMO.Elem", out string g) ? g : null,
                deltaDamage = delta,
                totalDamageWithElement = d.GetTotalDamage(), damageOfElement = damage,
                flat, flatQ2, maxQuality = item.m_shared.m_maxQuality,
                plainStats = before,
                elementalStats = Reforge.StatsOn(item).ToDictionary(s => s.ToString(), s => LootRoller.GetItemStat(item, s)),
                panelPoints = pts, budget,
                budgetProblem = Reforge.BudgetProblem(item),
                triggerSurvived, shown = WeaponElements.Shown(flat),
                chipLine = WeaponElements.Tooltip(item)?.Trim(),
                chipInTooltip = WeaponElements.Tooltip(item) != null && tip.Contains(WeaponElements.Tooltip(item).Trim()),
                tip = tip.Split('\n').Take(10).ToArray(),
                rerollAt50 = first(i => WeaponElements.Set(i, element, 50f)),
                rerollAt0 = first(i => WeaponElements.Set(i, element, 0f)),
                brokenTrigger = first(i => i.m_customData["ValheimMMO.Elem"] = "lava:5"),
                rarityTampered = first(i => i.m_customData["ValheimMMO.Rarity"] = 0.ToString()),
                remodeledDamage = first(i =>
                {
                    // Every plain stat is raised by 60% and written as an invariant-culture
                    // string, e.g. 12.5 becomes "20", so the decimal point never depends on the
                    // machine's locale.
                    foreach (var kv in before) i.m_customData["ValheimMMO.Stat." + kv.Key]
                        = (kv.Value * 1.6f).ToString(CultureInfo.InvariantCulture);
                }),
                shieldProblem
            };
        }

        /// <summary>
        /// Render every item icon in ObjectDB to PNG, alongside a manifest and the localized names.
        /// </summary>
        private static bool TryHandleWebIcons(string cmd, JObject args, out object result)
        {
            result = null;
            if (cmd != "web_icons_export") return false;

            string dir = (string)args["dir"];
            if (string.IsNullOrEmpty(dir)) throw new ArgumentException("dir is required (absolute)");
            // Size defaults to 64 and is clamped to 16..256, so 512 becomes 256.
            int px = Mathf.Clamp((int?)args["size"] ?? 64, 16, 256);
            if (ObjectDB.instance == null) throw new InvalidOperationException("no ObjectDB yet");

            Directory.CreateDirectory(dir);

            //one readable copy per atlas - every icon is a sub-rect of the game's shared atlases
            var atlases = new Dictionary<Texture, Texture2D>();
            var manifest = new SortedDictionary<string, string>();
            var names = new SortedDictionary<string, string>();
            int missing = 0;
            try
            {
                foreach (GameObject go in ObjectDB.instance.m_items)
                {
                    ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
                    // Uses the first icon; prefabs without an ItemDrop or with an empty icon array
                    // get null and count as missing.
                    Sprite icon = drop?.m_itemData?.m_shared?.m_icons is { Length: > 0 } set ? set[0] : null;
                    if (icon == null || icon.texture == null) { missing++; continue; }

                    byte[] png = IconPng(icon, px, atlases);
                    if (png == null) { missing++; continue; }

                    // The PNG is named after the prefab, and the manifest maps that prefab name to
                    // its file.
                    File.WriteAllBytes(Path.Combine(dir, go.name + ".png"), png);
                    manifest[go.name] = go.name + ".png";
                    // A failed localization is swallowed, leaving the item out of names.json while
                    // its PNG and manifest entry stay.
                    try { names[go.name] = Localization.instance.Localize(drop.m_itemData.m_shared.m_name); }
                    catch (Exception) { }
                }
            }
            finally
            {
                // The readable atlas copies are destroyed even when a file write throws partway.
                foreach (Texture2D t in atlases.Values) UnityEngine.Object.Destroy(t);
            }

            // Both JSON files are written after the loop, sorted by prefab name, each ending with
            // a newline.
            File.WriteAllText(Path.Combine(dir, "manifest.json"),
                JsonConvert.SerializeObject(manifest, Formatting.Indented) + "\n");
            File.WriteAllText(Path.Combine(dir, "names.json"),
                JsonConvert.SerializeObject(names, Formatting.Indented) + "\n");

            // missing counts prefabs with no icon, no texture, or a zero-sized sprite rect.
            result = new { dir, exported = manifest.Count, missing, size = px };
            return true;
        }

        /// <summary>
        /// Crop one sprite out of its atlas and fit it into a square, aspect preserved.
        /// </summary>
        private static byte[] IconPng(Sprite icon, int size, Dictionary<Texture, Texture2D> atlases)
        {
            // The readable copy of each atlas is made once and cached in atlases; the caller owns
            // and destroys those copies.
            Texture src = icon.texture;
            if (!atlases.TryGetValue(src, out Texture2D whole))
            {
                //the atlas texture is not CPU-readable - blit it through a render texture first
                RenderTexture scratch = RenderTexture.GetTemporary(src.width, src.height, 0,
                    RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                Graphics.Blit(src, scratch);
                // The previously active render texture is restored afterwards so other rendering
                // is not left reading from scratch.
                RenderTexture prev = RenderTexture.active;
                RenderTexture.active = scratch;
                whole = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false);
                whole.ReadPixels(new Rect(0, 0, src.width, src.height), 0, 0);
                whole.Apply();
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(scratch);
                atlases[src] = whole;
            }

            // textureRect is in atlas pixels, rounded to whole pixels for the crop.
            Rect r = icon.textureRect;
            int w = Mathf.RoundToInt(r.width), h = Mathf.RoundToInt(r.height);
            // A zero-sized rect yields null, which the caller counts as missing.
            if (w <= 0 || h <= 0) return null;

            Texture2D piece = new Texture2D(w, h, TextureFormat.RGBA32, false);
            piece.SetPixels(whole.GetPixels(
                Mathf.RoundToInt(r.x), Mathf.RoundToInt(r.y), w, h));
            piece.Apply();

            Texture2D out_ = new Texture2D(size, size, TextureFormat.RGBA32, false);
            // A new Color array is all zeros, so the square starts fully transparent around the
            // scaled icon.
            Color[] clear = new Color[size * size];
            out_.SetPixels(clear);

            // The longer side fills the square; with size 64 and a 40x20 sprite, scale is 1.6,
            // giving 64x32 drawn at offset (0, 16).
            float scale = (float)size / Mathf.Max(w, h);
            int nw = Mathf.Max(1, Mathf.RoundToInt(w * scale)), nh = Mathf.Max(1, Mathf.RoundToInt(h * scale));
            int ox = (size - nw) / 2, oy = (size - nh) / 2;
            //per-pixel bilinear sample
            for (int y = 0; y < nh; y++)
                for (int x = 0; x < nw; x++)
                    out_.SetPixel(ox + x, oy + y, piece.GetPixelBilinear((x + 0.5f) / nw, (y + 0.5f) / nh));
            // Each output pixel samples the crop at its pixel centre, (x + 0.5) / nw, before the
            // pixels are applied.
            out_.Apply();

            byte[] png = out_.EncodeToPNG();
            // Only the temporary crop and output textures are destroyed here; the cached atlas
            // stays for the next icon.
            UnityEngine.Object.Destroy(piece);
            UnityEngine.Object.Destroy(out_);
            return png;
        }

        private static bool TryHandleWiki(string cmd, JObject args, out object result)
        {
            result = null;
            if (cmd != "wiki_export") return false;

            // The manifest is built before the path is resolved, so an export failure throws
            // before any file is written.
            object manifest = WikiExport();

            string path = (string)args["path"];
            // Without a path the file goes to ValheimMMO/wiki_classes.json under BepInEx's config
            // folder.
            if (string.IsNullOrEmpty(path))
                path = Path.Combine(Path.Combine(Paths.ConfigPath, "ValheimMMO"), "wiki_classes.json");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(manifest, Formatting.Indented) + "\n");

            List<ClassDef> cs = ClassRegistry.Classes.Values.ToList();
            // nodes sums node counts over every branch of each class's mastery tree, counting 0
            // for a class with no tree; the full manifest is returned only when inline is true.
            result = new
            {
                path,
                classes = cs.Count,
                //combat abilities only
                abilities = cs.Sum(c => c.Abilities.Count(a => !a.Utility)),
                nodes = cs.Sum(c => (MasteryTrees.For(c.Id) ?? Array.Empty<MasteryTrees.Branch>())
                    .Sum(b => b.Nodes.Count)),
                manifest = ((bool?)args["inline"] ?? false) ? manifest : null
            };
            return true;
        }

        /// <summary>
        /// Lower-case ASCII slug of a game name; diacritics are folded off first so accented
        /// letters keep their base letter instead of becoming separators.
        /// </summary>
        private static string WikiSlug(string name)
        {
            // FormD splits an accented letter into its base letter plus a combining mark, and the
            // marks are dropped.
            string folded = new string(name.Normalize(System.Text.NormalizationForm.FormD)
                .Where(ch => System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) != System.Globalization.UnicodeCategory.NonSpacingMark)
                .ToArray());
            // Runs of anything outside a-z and 0-9 collapse to one hyphen and edge hyphens are
            // trimmed, e.g. "Ásgeir's Axe" becomes "asgeir-s-axe".
            return System.Text.RegularExpressions.Regex.Replace(folded.ToLowerInvariant(), "[^a-z0-9]+", "-")
                .Trim('-');
        }
        /// <summary>
        /// Weapon name for a skill; quarterstaffs are named apart from the skill they use.
        /// </summary>
        private static string WikiWeapon(Skills.SkillType w) =>
            QuarterstaffSkill.Is(w) ? "Quarterstaff" : w.ToString();
    }
}
