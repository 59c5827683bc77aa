using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Threading;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Currency;
using ValheimMMO.InventoryExt;
using ValheimMMO.Loot;
using ValheimMMO.QuickUi;
using ValheimMMO.Quests;
using ValheimMMO.Social;
using ValheimMMO.UI;
using ValheimMMO.WowHud;
using ValheimMMO.World;
using ValheimMMO.World.Builds;

namespace ValheimMMO.QuickWins
{
    /// <summary>
    /// Extra movement speed on the paved streets of camps, out of combat.
    /// </summary>
    public static class RoadSpeed
    {
        public const string EffectName = "ValheimMMO_pavedroad";
        public const string IconItem = "Stone";

        /// <summary>Speed fraction, e.g. 0.10 means 10% faster.</summary>
        public static ConfigEntry<float> Bonus;
        public static ConfigEntry<bool> Enabled;

        /// <summary>Extra reach around each paved shape for the player's own extent.</summary>
        const float Margin = 0.5f;

        static float _next;

        /// <summary>Whether the last test found the player on the road.</summary>
        public static bool OnRoadNow;

        public static void Bind(ConfigFile config)
        {
            Enabled = ServerConfig.Bind(config, "Exploration", "RoadSpeedEnabled", true,
                "Paved camp streets give the road speed bonus (off: no bonus, same as RoadSpeedBonus 0)");
            Bonus = ServerConfig.Bind(config, "Exploration", "RoadSpeedBonus", 0.10f,
                "Extra movement speed on the paved streets of camps, out of combat" +
                " (0.10 = +10%; 0 switches it off)");
        }

        /// <summary>The effective fraction: both settings, kept inside the same bounds.</summary>
        public static float BonusValue
        {
            get
            {
                if (Enabled != null && !Enabled.Value) return 0f;
                // Before Bind runs, both entries are null: Enabled counts as on and the bonus as
                // 0.10. Configured values above 0.5 are held at +50%.
                return Bonus == null ? 0.10f : Mathf.Clamp(Bonus.Value, 0f, 0.5f);
            }
        }

        /// <summary>
        /// The speed effect is attached only while the player is standing on pavement.
        /// The test is arithmetic against the nearest camp's plan, run twice a second.
        /// </summary>
        public static void Tick()
        {
            var p = Player.m_localPlayer;
            // The test runs at most every 0.5 s. A player leaving the road can keep the bonus up
            // to that long.
            if (p == null || Time.time < _next) return;
            _next = Time.time + 0.5f;

            // The bonus is read fresh on each test. Any condition failing removes the effect on
            // the next test.
            bool want = BonusValue > 0f && !p.IsDead() && !Hearthstone.InCombat(p, out _) &&
                        !p.IsRiding() && !p.IsAttached() && !p.IsSwimming() &&
                        OnRoad(p.transform.position);
            OnRoadNow = want;
            var man = p.GetSEMan();
            var have = man.GetStatusEffect(EffectHash);

            if (!want) { if (have != null) man.RemoveStatusEffect(EffectHash, true); return; }
            // An effect already attached keeps the speed it was made with. A changed bonus applies
            // only after the player leaves the road and comes back.
            if (have != null) return;

            // No expiry: the effect stays until the player leaves the road and it is removed.
            var se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = EffectName;
            se.m_name = "Paved road";
            se.m_tooltip = string.Format("Moving {0:0}% faster on the camp's paved streets. Ends in combat.", BonusValue * 100f);
            se.m_ttl = 0f;
            se.m_speedModifier = BonusValue;
            var icon = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(IconItem) : null;
            // The effect is added even when the icon item or its icon is missing, just without an
            // icon.
            se.m_icon = icon != null ? icon.GetComponent<ItemDrop>()?.m_itemData.GetIcon() : null;
            man.AddStatusEffect(se, true);
        }

        /// <summary>
        /// True when the point sits on a paved surface of its camp's plan.
        /// Arithmetic only: no scene search, no allocation. A camp whose plan has no
        /// pavement reports false everywhere.
        /// </summary>
        public static bool OnRoad(Vector3 pos)
        {
            // A point in the Sky height layer never counts, whatever lies below it.
            if (HeightLayers.Sky(pos.y)) return false;
            // Only the nearest camp within 150 m is tested. A street of a second, farther camp
            // nearby is not seen.
            var camp = Camps.NearestCamp(pos, 150f);
            if (camp == null) return false;
            var plan = CampBuilder.Plan(camp.Id);
            if (plan == null) return false;

            // Plan shapes are stored relative to the camp centre and tested on x and z only.
            // Height above the pavement does not matter.
            float x = pos.x - camp.Position.x;
            float z = pos.z - camp.Position.z;

            if (plan.plaza != null && Within(x, z, plan.plaza.x, plan.plaza.z, plan.plaza.radius))
                return true;
            if (plan.squares != null)
                foreach (var s in plan.squares)
                    if (Within(x, z, s.x, s.z, s.radius)) return true;
            if (plan.streets != null)
                foreach (var s in plan.streets)
                {
                    if (s.points == null) continue;
                    // The ribbon is its width plus a margin for the player's own extent.
                    float half = s.width * 0.5f + Margin;
                    // Consecutive points form segments. A street with fewer than two points adds
                    // nothing.
                    for (int i = 0; i + 1 < s.points.Count; i++)
                        if (SegmentDistance(x, z, s.points[i][0], s.points[i][1],
                                s.points[i + 1][0], s.points[i + 1][1]) <= half)
                            return true;
                }
            return false;
        }

        /// <summary>A point on a camp's first paved street, and a point away from every camp.</summary>
        public static bool TestPoints(string campId, out Vector3 street, out Vector3 off)
        {
            street = off = Vector3.zero;
            // A null id means the "starter" camp.
            var camp = Camps.Get(campId ?? "starter");
            var plan = camp != null ? CampBuilder.Plan(camp.Id) : null;
            if (plan == null || plan.streets == null) return false;
            foreach (var s in plan.streets)
            {
                if (s.points == null || s.points.Count < 2) continue;
                // The street point is the midpoint of the first segment of the first street with
                // at least two points.
                float mx = (s.points[0][0] + s.points[1][0]) * 0.5f;
                float mz = (s.points[0][1] + s.points[1][1]) * 0.5f;
                street = camp.Position + new Vector3(mx, 0f, mz);
                break;
            }
            // An open-country point at least 70 m out that lies off every paved shape.
            for (float r = 20f; r <= 120f; r += 4f)
                for (int k = 0; k < 16; k++)
                {
                    float a = k * Mathf.PI / 8f;
                    var probe = camp.Position + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
                    // This succeeds only when a street point was found as well. Vector3.zero
                    // stands for "none found".
                    if (!OnRoad(probe) && r >= 70f) { off = probe; return street != Vector3.zero; }
                }
            return false;
        }

        static bool Within(float x, float z, float cx, float cz, float r)
        {
            // Squared distances avoid a square root. Example: radius 10 reaches 10.5 m, so the
            // limit is 110.25.
            return (x - cx) * (x - cx) + (z - cz) * (z - cz) <= (r + Margin) * (r + Margin);
        }

        static float SegmentDistance(float px, float pz, float ax, float az, float bx, float bz)
        {
            float vx = bx - ax, vz = bz - az;
            float len2 = vx * vx + vz * vz;
            // A segment shorter than about 1 cm is treated as its first point, which avoids a
            // division by zero. Clamping t keeps the nearest point inside the segment's ends.
            float t = len2 <= 1e-4f ? 0f : Mathf.Clamp01(((px - ax) * vx + (pz - az) * vz) / len2);
            float dx = ax + t * vx - px, dz = az + t * vz - pz;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        public static readonly int EffectHash = EffectName.GetStableHashCode();

        /// <summary>A snapshot of the road state for the player.</summary>
        public static object State(Player p)
        {
            var have = p != null ? p.GetSEMan().GetStatusEffect(EffectHash) : null;
            return new
            {
                onRoad = p != null && OnRoad(p.transform.position),
                attached = have != null,
                name = have != null ? have.m_name : null,
                icon = have != null && have.m_icon != null,
                speed = (have as SE_Stats)?.m_speedModifier ?? 0f,
                configured = BonusValue,
                combat = p != null && Hearthstone.InCombat(p, out _)
            };
        }
    }

    // ------------------------------------------------------------------
    // Quieter terrain building and support re-check, client or server.
    // ------------------------------------------------------------------

    /// <summary>
    /// Small, contained improvements, each with a client and a server switch: the
    /// client entry applies on a client, the server entry on a dedicated server.
    /// Every transpiler and prefix is fail-open: when its shape is not found or it
    /// fails, the game's own code runs.
    /// </summary>
    [HarmonyPatch]
    public static class RuntimePerf
    {
        public static ConfigEntry<bool> TerrainNoPause;       // no 10 ms pause while work is still queued (an empty queue still pauses)
        public static ConfigEntry<bool> CollisionSkip;        // keep a zone collider whose heights did not change
        public static ConfigEntry<bool> QuietLogs;         // drop per-update and per-open log lines
        public static ConfigEntry<bool> WearDelay;      // defer the support check of networked-in pieces until their area is ready

        public static ConfigEntry<bool> ServerTerrainNoPause;
        public static ConfigEntry<bool> ServerCollisionSkip;
        public static ConfigEntry<bool> ServerQuietLogs;
        public static ConfigEntry<bool> ServerWearDelay;

        static readonly FieldInfo BuilderInstance = AccessTools.Field(typeof(HeightmapBuilder), "m_instance");
        static readonly FieldInfo BuilderLock = AccessTools.Field(typeof(HeightmapBuilder), "m_lock");
        static readonly FieldInfo BuilderQueue = AccessTools.Field(typeof(HeightmapBuilder), "m_toBuild");
        static readonly ConditionalWeakTable<Heightmap, Hash> Hashes = new ConditionalWeakTable<Heightmap, Hash>();
        static readonly AccessTools.FieldRef<Heightmap, List<float>> Heights = AccessTools.FieldRefAccess<Heightmap, List<float>>("m_heights");
        static readonly AccessTools.FieldRef<Heightmap, Mesh> CollisionMesh = AccessTools.FieldRefAccess<Heightmap, Mesh>("m_collisionMesh");
        static readonly AccessTools.FieldRef<Heightmap, MeshCollider> Collider = AccessTools.FieldRefAccess<Heightmap, MeshCollider>("m_collider");
        static readonly AccessTools.FieldRef<WearNTear, float> CreateTime = AccessTools.FieldRefAccess<WearNTear, float>("m_createTime");

        sealed class Hash { public ulong Value; }   // last hash of a heightmap's collision source
        /// <summary>
        /// These are written on the main thread by Refresh and read by the builder thread in Pause.
        /// </summary>
        static volatile bool _noPause, _quiet;
        /// <summary>
        /// Pause counts on the builder thread, so all counters use Interlocked.
        /// </summary>
        static long _pauseSkipped, _collisionSkipped, _collisionBuilt, _quietDropped, _wearDelayed;
        static readonly Dictionary<Vector2s, KeyValuePair<float, bool>> Ready
            = new Dictionary<Vector2s, KeyValuePair<float, bool>>();
        static float _readyCleanAt;

        public static void Bind(ConfigFile config)
        {
            TerrainNoPause = config.Bind("ClientPerformance", "TerrainNoPause", true,
                "The ground-mesh builder does not pause 10 ms between zones while more are waiting (zones near you appear sooner)");
            CollisionSkip = config.Bind("ClientPerformance", "GroundCollisionSkip", true,
                "A zone's ground collision is not rebuilt when none of its heights changed");
            QuietLogs = config.Bind("ClientPerformance", "QuietLogs", true,
                "Leave out the game's per-update liquid mesh log lines and per-opening chest log lines");
            WearDelay = config.Bind("ClientPerformance", "BuildingSupportDelay", true,
                "A building piece that arrived over the network is not support-checked until the objects around it exist (at most 120 s); pieces you place are checked at once");
            ServerTerrainNoPause = ServerConfig.Bind(config, "Performance", "ServerTerrainNoPause", false,
                "Server: the ground-mesh builder does not pause 10 ms between zones while more are waiting (faster new land; the builder thread then runs flat out while the queue is full). Off until measured");
            ServerCollisionSkip = ServerConfig.Bind(config, "Performance", "ServerGroundCollisionSkip", false,
                "Server: a zone's ground collision is not rebuilt when none of its heights changed (less physics cooking on the main thread when ground is touched). Off until measured");
            ServerQuietLogs = ServerConfig.Bind(config, "Performance", "ServerQuietLogs", false,
                "Server: leave out the game's per-opening chest log lines and liquid mesh lines (smaller log, a little less string work). Off until measured");
            ServerWearDelay = ServerConfig.Bind(config, "Performance", "ServerBuildingSupportDelay", false,
                "Server: a building piece is not support-checked until the objects around it exist (at most 120 s after it appeared), which spreads the checks of a newly loaded base. Pieces just placed by a player are checked at once. Off until measured");
            // Only these two groups are cached in flags. The collision and support groups call
            // Gate on every use, so they need no refresh.
            foreach (var e in new[] { TerrainNoPause, QuietLogs, ServerTerrainNoPause, ServerQuietLogs })
                e.SettingChanged += delegate { Refresh(); };
            Refresh();
        }

        /// <summary>The group applies only on its own realm: client entry on the client, server entry on the server.</summary>
        static bool Gate(ConfigEntry<bool> client, ConfigEntry<bool> server)
        {
            // On a dedicated server the client entries are ignored, and on a client the server
            // entries are ignored.
            if (Headless.Is) return server != null && server.Value;
            return client != null && client.Value;
        }

        static void Refresh()
        {
            _noPause = Gate(TerrainNoPause, ServerTerrainNoPause);
            _quiet = Gate(QuietLogs, ServerQuietLogs);
        }

        public static object State() => new
        {
            terrainNoPause = Interlocked.Read(ref _pauseSkipped),
            collisionSkipped = Interlocked.Read(ref _collisionSkipped),
            collisionBuilt = Interlocked.Read(ref _collisionBuilt),
            logsDropped = Interlocked.Read(ref _quietDropped),
            wearDelayed = Interlocked.Read(ref _wearDelayed),
            enabled = new { noPause = _noPause, quiet = _quiet, skipCollision = Gate(CollisionSkip, ServerCollisionSkip), wearDelay = Gate(WearDelay, ServerWearDelay) },
        };

        /// <summary>Replaces the builder thread's 10 ms sleep. Queued zones skip it; an empty queue still yields.</summary>
        public static void Pause(int ms)
        {
            if (_noPause)
                try
                {
                    var inst = BuilderInstance.GetValue(null);
                    int queued;
                    // Takes the builder's own lock around the read, so the count is not taken
                    // while the main thread is changing the queue.
                    lock (BuilderLock.GetValue(inst))
                        queued = ((ICollection)BuilderQueue.GetValue(inst)).Count;
                    // Returns without sleeping. The builder loop comes straight back for the next
                    // queued zone.
                    if (queued > 0) { Interlocked.Increment(ref _pauseSkipped); return; }
                }
                catch (Exception) { _noPause = false; }  // any reflection failure turns the skip off
            Thread.Sleep(ms);
        }

        /// <summary>Swaps the builder thread's 10 ms Thread.Sleep for RuntimePerf.Pause.</summary>
        [HarmonyPatch(typeof(HeightmapBuilder), "BuildThread")]
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> BuildThread_Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var sleep = AccessTools.Method(typeof(Thread), nameof(Thread.Sleep), new[] { typeof(int) });
            var mine = AccessTools.Method(typeof(RuntimePerf), nameof(Pause));
            int n = 0;
            foreach (var inst in instructions)
            {
                // Every Thread.Sleep(int) call in BuildThread is redirected. Pause keeps the given
                // length when it does sleep.
                if (inst.Calls(sleep)) { inst.operand = mine; n++; }
                yield return inst;
            }
            if (n == 0) Plugin.Log.LogWarning("RuntimePerf: the terrain builder's pause was not found; it keeps pausing");
        }

        /// <summary>Keeps the existing collider when its source heights did not change.</summary>
        [HarmonyPatch(typeof(Heightmap), "RebuildCollisionMesh")]
        [HarmonyPrefix]
        static bool RebuildCollisionMesh_Prefix(Heightmap __instance)
        {
            // Once ClientPerf reports the feature broken, every call runs the game's own rebuild.
            if (!Gate(CollisionSkip, ServerCollisionSkip) || ClientPerf.IsBroken("CollisionSkip")) return true;
            try                             // the reflection itself stays inside: when a fragment vanishes the game
            {                               // builds the collider as usual instead of leaving the zone without one
                var h = Heights(__instance);
                // Each float is hashed by its bit pattern, so any change to a height, even one too
                // small to see, forces a rebuild. Position, width and scale are mixed in first, so
                // the same heights in a different zone or at a different size never match.
                ulong v = 1469598103934665603UL;   // FNV-1a: cheap and stable for a few hundred floats
                var pos = __instance.transform.position;
                v = (v ^ (uint)BitConverter.ToInt32(BitConverter.GetBytes(pos.x), 0)) * 1099511628211UL;
                v = (v ^ (uint)BitConverter.ToInt32(BitConverter.GetBytes(pos.z), 0)) * 1099511628211UL;
                v = (v ^ (uint)__instance.m_width) * 1099511628211UL;
                v = (v ^ (uint)BitConverter.ToInt32(BitConverter.GetBytes(__instance.m_scale), 0)) * 1099511628211UL;
                for (int i = 0; i < h.Count; i++)
                    v = (v ^ (uint)BitConverter.ToInt32(BitConverter.GetBytes(h[i]), 0)) * 1099511628211UL;

                // The table holds each entry only as long as its heightmap lives. A new entry
                // starts at 0, so on the first call the game normally builds the collider.
                var hash = Hashes.GetOrCreateValue(__instance);
                var mesh = CollisionMesh(__instance);
                var col = Collider(__instance);
                // A missing mesh, or a collider no longer holding it, is rebuilt.
                bool stillAttached = hash.Value == v && mesh != null && (col == null || col.sharedMesh == mesh);
                // Stored even when a rebuild follows, so the next call compares against the
                // heights this rebuild is about to use.
                hash.Value = v;
                // Returning false skips the game's rebuild, and the existing collider stays.
                if (stillAttached) { Interlocked.Increment(ref _collisionSkipped); return false; }
                Interlocked.Increment(ref _collisionBuilt);
                return true;
            }
            catch (Exception ex) { ClientPerf.Fail("CollisionSkip", ex); return true; }
        }

        // ------------------------------------------------------------------
        // Per-update log lines the game writes into its own ZLog.Log.
        // ------------------------------------------------------------------

        /// <summary>Drops the per-open chest lines and the liquid mesh update lines.</summary>
        [HarmonyPatch(typeof(ZLog), nameof(ZLog.Log))]
        [HarmonyPrefix]
        static bool ZLog_Log(object o)
        {
            if (!_quiet) return true;
            // Anything that is not a string is always passed through, and so is a very short one.
            if (!(o is string s) || s.Length < 6) return true;
            if (!(s.StartsWith("Update mesh", StringComparison.Ordinal) ||
                  s.StartsWith("  but im not the owner", StringComparison.Ordinal) ||
                  s.StartsWith("  in use", StringComparison.Ordinal) ||
                  s.StartsWith("  not yours", StringComparison.Ordinal) ||
                  (s.StartsWith("Player ", StringComparison.Ordinal) &&
                   (s.IndexOf(" wants to open ", StringComparison.Ordinal) > 0 ||
                    s.IndexOf(" wants to stack all in ", StringComparison.Ordinal) > 0 ||
                    s.IndexOf(" wants to takeall from ", StringComparison.Ordinal) > 0))))
                return true;
            Interlocked.Increment(ref _quietDropped);
            return false;
        }

        // ------------------------------------------------------------------
        // A building piece between 30 s and 120 s old is not support-checked
        // while the objects of its area are still being created. The readiness
        // of each zone is cached for a second.
        // ------------------------------------------------------------------

        /// <summary>Defers a networked-in piece's support check until its surroundings exist, at most 120 s.</summary>
        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.UpdateWear))]
        [HarmonyPrefix]
        static bool UpdateWear_Prefix(WearNTear __instance, float time)
        {
            if (!Gate(WearDelay, ServerWearDelay) || ClientPerf.IsBroken("BuildingSupportDelay")) return true;
            try             // any failure falls back to the game's own check
            {
                float created = CreateTime(__instance);
                // A negative creation time counts as unknown, and the piece is checked at once.
                if (created < 0f) return true;          // no creation time: checked at once
                float age = time - created;
                // A piece 30 s old or younger is checked normally. Past 120 s it is always
                // checked, ready or not.
                if (age <= 30f || age > 120f) return true;   // 120 s ends the delay
                if (ZNetScene.instance == null || ZoneSystem.instance == null) return true;
                var pos = __instance.transform.position;
                // The readiness cache is keyed by zone. Every piece in a zone shares the answer
                // that IsAreaReady gave for whichever piece asked first in that second.
                var zone = ZoneSystem.GetZone(pos);
                float unscaled = Time.unscaledTime;
                // The whole cache is dropped every 30 s, so zones you leave do not pile up.
                if (unscaled > _readyCleanAt) { Ready.Clear(); _readyCleanAt = unscaled + 30f; }
                // Unscaled time keeps the 1 s freshness running even when the game's time scale
                // changes.
                if (!Ready.TryGetValue(zone, out KeyValuePair<float, bool> cached) || unscaled - cached.Key > 1f)
                    Ready[zone] = cached = new KeyValuePair<float, bool>(unscaled, ZNetScene.instance.IsAreaReady(pos));
                if (cached.Value) return true;
                Interlocked.Increment(ref _wearDelayed);
                // This skips the game's check for this call only. The next UpdateWear call asks
                // again.
                return false;
            }
            catch (Exception ex) { ClientPerf.Fail("BuildingSupportDelay", ex); return true; }
        }
    }

    // ------------------------------------------------------------------
    // Sell junk: one click at a vendor clears plain gear out of the bags.
    // The sale goes through the buyback client, so each item can be
    // bought back this session.
    // ------------------------------------------------------------------

    /// <summary>
    /// A vendor button that sells every plain piece of gear in the bags: common
    /// rarity, not crafted, not enchanted, not locked, not offered in a trade,
    /// unworn, not on a bar and not needed by a quest.
    /// </summary>
    public static class SellJunk
    {
        public static ConfigEntry<bool> Enabled;

        public static void Bind(ConfigFile config)
        {
            Enabled = ServerConfig.Bind(config, "QuickWins", "SellJunkEnabled", true,
                "Vendors offer Sell junk (sells all plain gear in the bags in one go)");
        }

        /// <summary>True when the item is safe for a one-click sale.</summary>
        public static bool IsJunk(Player p, ItemDrop.ItemData i, HashSet<string> onBars, HashSet<string> quest)
        {
            // Currency never reaches a vendor.
            if (ValuableMarket.IsValuable(i)) return false;

            // Any rarity above Common keeps its place: it belongs in the bags on purpose.
            if (!LootRoller.HasRarity(i) || LootRoller.GetRarity(i) != Rarity.Common) return false;

            // Crafted pieces and locked slots.
            if (i.m_crafterID != 0L) return false;      // crafting-station products carry their maker's id
            if (SlotLocks.IsLocked(i)) return false;     // the player pinned this slot: never sold in bulk

            // Enchanted items stay.
            if (i.m_customData.ContainsKey("ValheimMMO.Enchant")) return false;

            // Nothing on offer in a trade, worn, a bag or in a weapon set.
            if (TradeClient.Offered.Any(e => ReferenceEquals(e.Item, i))) return false;
            // The item's own equipped flag and the player's equip check are both tested, along
            // with jewellery and bag slots.
            if (i.m_equipped || p.IsItemEquiped(i) || LootRoller.IsJewelryEquipped(i) ||
                Bags.IsEquipped(i) || Bags.IsBag(i)) return false;
            if (WeaponSets.InSet(i)) return false;

            // Never strip a consumable out from under a bar the player chose.
            if (i.m_dropPrefab != null && onBars.Contains(i.m_dropPrefab.name)) return false;

            // Never sell what a quest still needs, even unworn.
            if (quest.Contains(i.m_shared.m_name)) return false;
            // Items worth nothing at a vendor are left in the bags.
            return LootRoller.SellPrice(i) > 0;
        }

        /// <summary>The sellable gear right now, in bag order.</summary>
        public static List<ItemDrop.ItemData> Find(Player p)
        {
            // When switched off, this finds nothing, so no path through Ask can sell.
            if (Enabled != null && !Enabled.Value) return new List<ItemDrop.ItemData>();
            var onBars = ActionBar.ItemsOnBars(p);
            var quest = QuestManager.CollectItems(p);

            // Never sell the item on the cursor.
            var dragged = InventoryDrag.Current;
            // The result follows the inventory's own item order.
            return p.GetInventory().GetAllItems()
                .Where(i => !ReferenceEquals(i, dragged) && IsJunk(p, i, onBars, quest))
                .ToList();
        }

        /// <summary>Total vendor value of a list, as the bags would give it back.</summary>
        public static long Value(List<ItemDrop.ItemData> items)
            => items.Sum(i => (long)LootRoller.SellPrice(i));

        /// <summary>Sells all of them through the buyback client, which records each item for repurchase.</summary>
        public static int SellAll(Player p, List<ItemDrop.ItemData> items, out long gold)
        {
            gold = 0;
            int n = 0;
            foreach (var it in items)
            {
                // The price is read before the sale, while the item is still in the bags.
                int price = LootRoller.SellPrice(it);
                // Only items the buyback client accepted add to the count and to the gold. A
                // refused item stays and is not counted.
                if (BuybackClient.Sell(p, it)) { n++; gold += price; }
            }
            return n;
        }

        /// <summary>Asks once, then sells. <paramref name="done"/> runs after a sale so the caller can refresh.</summary>
        public static void Ask(Player p, Action done)
        {
            if (Enabled != null && !Enabled.Value)
            {
                Toast.Show("Sell junk is switched off on this realm.", null, 3f);
                return;
            }
            var items = Find(p);
            if (items.Count == 0) { Toast.Show("You have no junk to sell.", null, 3f); return; }

            string msg = "Sell " + items.Count + " plain item" + (items.Count == 1 ? "" : "s") +
                         " for " + UI.Theme.Tint(Economy.Format(Value(items)), UI.Theme.HexGold) +
                         "?\nYou can buy them back this session.";
            ConfirmDialog.Show("Sell junk", msg, "Sell", () =>
            {
                // Re-find at the moment of confirmation: loot or a trade may have
                // changed the bags while the dialog was open.
                int n = SellAll(p, Find(p), out long gold);
                Toast.Show(n > 0
                    ? "Sold " + n + " item" + (n == 1 ? "" : "s") + " for " + Economy.Format(gold)
                    : "Nothing was sold.", null, 3f);
                // Runs after every confirmed attempt, even when nothing was sold.
                done?.Invoke();
            });
        }
    }

}
