using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Dungeons;
using ValheimMMO.Npcs;
using ValheimMMO.Progression;
using ValheimMMO.Quests;
using ValheimMMO.Raids;
using ValheimMMO.UI;
using ValheimMMO.World;
using Camps = ValheimMMO.World.Camps;

namespace ValheimMMO.Map
{
    // Icons the game does not have: the service providers of found camps you are near, and the raid
    // entrances you have seen. Held apart from the game's own pins so a rebuild only ever puts back
    // what should be there.
    public static class MapPoi
    {
        /// <summary>
        /// Keys are "svc:&lt;camp id&gt;:flight", "svc:&lt;npc id&gt;" or "raid:&lt;raid id&gt;";
        /// each value is the pin this class added to the minimap and must remove itself.
        /// </summary>
        private static readonly Dictionary<string, Minimap.PinData> Pins = new Dictionary<string, Minimap.PinData>();

        // Which raid each raid pin stands for, so Describe can name its gate.
        private static readonly Dictionary<Minimap.PinData, RaidDef> RaidPins = new Dictionary<Minimap.PinData, RaidDef>();

        /// <summary>
        /// Counts only service pins; raid pins are left out.
        /// </summary>
        public static int ServicePins => Pins.Keys.Count(k => k.StartsWith("svc:"));

        // Enumeration only, so another reader cannot insert mid-walk.
        public static IEnumerable<string> Keys => Pins.Keys;
        /// <summary>
        /// Keyed like Pins. Emptied whenever Camps.All hands back a different list.
        /// </summary>
        private static readonly Dictionary<string, Vector3> Spots = new Dictionary<string, Vector3>();

        // The camp list the cached spots were taken from.
        private static List<Camps.Camp> _campsRef;
        /// <summary>
        /// Game time of the next refresh.
        /// </summary>
        private static float _next;
        private static Sprite _raid;

        // The service an NPC's role offers, or null when it offers none.
        public static ServiceKind? KindOf(string role)
        {
            // Matching is exact and case-sensitive; any other role, null included, falls through
            // to null.
            switch (role)
            {
                case "vendor": return ServiceKind.Vendor;
                case "classtrainer": return ServiceKind.ClassTrainer;
                case "trainer": return ServiceKind.ProfessionTrainer;
                case "banker": return ServiceKind.Banker;
                case "auctioneer": return ServiceKind.Auction;
                case "mailbox": return ServiceKind.Mailbox;
                case "flight": return ServiceKind.Flight;
            }
            return null;
        }

        // Where a service pin goes: the spot its NPC spawns at, cached per key so the pin never moves
        // between visits.
        static Vector3 SpotOf(string key, NpcDef def, Vector3 campCenter)
        {
            if (Spots.TryGetValue(key, out Vector3 s))
            {
                return s;
            }
            // The NPC's own spot, not the camp's centre.
            return Spots[key] = NpcSpawner.PositionOf(def, campCenter);
        }

        /// <summary>
        /// Rebuilds the wanted set of pins and brings the minimap in line with it, at most once a
        /// second.
        /// </summary>
        public static void Tick()
        {
            if (Time.time < _next) return;
            // Set before the checks below, so the clearing path also waits a second between runs.
            _next = Time.time + 1f;

            Player player = Player.m_localPlayer;
            if (player == null || Minimap.instance == null || ZoneSystem.instance == null || WorldGenerator.instance == null)
            {
                // With no player or map, every pin goes, so none carry over into the next world or
                // session.
                Clear();
                return;
            }

            // A new list means the camps changed.
            List<Camps.Camp> camps = Camps.All;
            // Only a replaced list resets the spots; an edit made inside the same list keeps them.
            if (!ReferenceEquals(camps, _campsRef))
            {
                _campsRef = camps;
                Spots.Clear(); // membership shifted, so every cached spot may be stale
            }
            // Built from scratch each run; Apply then compares it with Pins.
            WantBuf.Clear();
            string classId = ProgressionData.Get(player).ClassId;

            foreach (var camp in camps)
            {
                if (!Progression.Seen.Camp(player, camp.Id)) continue;
                // Distance on the ground plane, height ignored. A camp with a ward radius of 30
                // shows its services up to 45 away.
                if (Utils.DistanceXZ(camp.Position, player.transform.position) > Camps.WardRadiusOf(camp) + 15f) continue;

                // The key carries the camp id because each camp has its own flight master.
                if (camp.FlightMaster != null) Add($"svc:{camp.Id}:flight", SpotOf($"svc:{camp.Id}:flight", camp.FlightMaster, camp.Position), ServiceKind.Flight, camp.FlightMaster.name);
                foreach (var def in QuestManager.Db.npcs)
                {
                    ServiceKind? kind = KindOf(def.role);
                    if (kind == null) continue;
                    // An NPC with no camp belongs to the "starter" camp.
                    if ((string.IsNullOrEmpty(def.camp) ? "starter" : def.camp) != camp.Id) continue;
                    if (!def.Present) continue; // a man with no body has no place to mark
                    // A class trainer tied to a class shows only to players of that class. One
                    // with no class shows to everyone.
                    if (kind == ServiceKind.ClassTrainer && !string.IsNullOrEmpty(def.classId) && def.classId != classId) continue;
                    Add($"svc:{def.id}", SpotOf($"svc:{def.id}", def, camp.Position), kind.Value, def.name);
                }
            }

            Minimap mm = Minimap.instance;

            // Raid pins have no distance limit; seeing the entrance once is enough.
            foreach (var raid in RaidDefs.All)
            {
                if (!Progression.Seen.Raid(player, raid)) continue;
                WantBuf[$"raid:{raid.id}"] = new Want
                {
                    Pos = RaidDefs.Entrance(raid),
                    Icon = RaidIcon(),
                    Cat = MapCat.Dungeons,
                    Name = $"{raid.name} (raid, level {raid.minLevel}+, {raid.size} players)",
                    Raid = raid
                };
            }

            Apply(mm);
        }

        /// <summary>
        /// A second Add with the same key in one run replaces the first.
        /// </summary>
        private static void Add(string key, Vector3 pos, ServiceKind kind, string who)
        {
            WantBuf[key] = new Want
            {
                Pos = pos,
                Icon = MapIcons.Service(kind),
                Cat = MapCat.Services,
                Name = MapIcons.ServiceName(kind) + (string.IsNullOrEmpty(who) ? "" : ": " + who)
            };
        }

        // The raid entrance icon on its disc, with the game's boss pin or a painted gate as the picture.
        internal static Sprite RaidIcon()
        {
            // Apply keeps a pin only while its sprite is the same object as last run. A new sprite
            // on each call would drop and re-add every raid pin every second. The same holds for
            // MapIcons.Service.
            return MapIcons.OnDisc("MMO_RaidEntrance", () => MapIcons.PinSprite(Minimap.PinType.Boss), PaintedRaidIcon,
                DungeonEntrances.Violet, "pin Boss", null);
        }

        // A violet arched gate with a dark doorway and a gold light above it, painted once.
        private static Sprite PaintedRaidIcon()
        {
            if (_raid == null)
            {
                _raid = IconPaint.Paint("MMO_RaidEntrance", new[]
                {
                    new IconPaint.Layer
                    {
                        // Both shapes centre on x 64, the midpoint of 22 and 106, so the arch is
                        // symmetric. The doorway below shares that centre.
                        Shape = IconPaint.Union(IconPaint.RoundRect(22f, 48f, 106f, 116f, 6f), IconPaint.Ellipse(64f, 48f, 42f, 42f)),
                        Color = DungeonEntrances.Violet,
                        Outline = 6f
                    },
                    new IconPaint.Layer
                    {
                        Shape = IconPaint.Union(IconPaint.RoundRect(44f, 62f, 84f, 116f, 2f), IconPaint.Ellipse(64f, 62f, 20f, 20f)),
                        Color = new Color(0.12f, 0.06f, 0.2f),
                        Outline = 0f,
                        Shade = 0f
                    },
                    new IconPaint.Layer
                    {
                        Shape = IconPaint.Ellipse(64f, 14f, 9f, 9f),
                        Color = new Color(1f, 0.85f, 0.4f),
                        Outline = 3f
                    }
                }, false);
            }
            return _raid;
        }

        // Difference instead of clear-and-rebuild: a pin whose icon and name are unchanged is kept and
        // only moved, so the map does not flicker.
        private static readonly Dictionary<string, Want> WantBuf = new Dictionary<string, Want>();
        /// <summary>
        /// Reused each run. Stale keys are gathered first because Drop removes from Pins, which
        /// cannot change while it is being enumerated.
        /// </summary>
        private static readonly List<string> Stale = new List<string>();

        private sealed class Want
        {
            public Vector3 Pos;
            public Sprite Icon;
            public string Name;
            public MapCat Cat;
            /// <summary>
            /// Null for service pins.
            /// </summary>
            public RaidDef Raid;
        }

        private static void Apply(Minimap mm)
        {
            Stale.Clear();
            foreach (string k in Pins.Keys)
            {
                if (!WantBuf.ContainsKey(k)) Stale.Add(k);
            }
            foreach (string k in Stale) Drop(mm, k);

            foreach (var kv in WantBuf)
            {
                Want w = kv.Value;
                if (Pins.TryGetValue(kv.Key, out Minimap.PinData pin))
                {
                    // The icon is compared by reference and the name by text; position is not part
                    // of the test.
                    if (pin.m_icon == w.Icon && pin.m_name == w.Name)
                    {
                        // Only the position changes, and the existing pin object stays.
                        pin.m_pos = w.Pos; // a member that walked takes its pin along
                        continue;
                    }
                    // Also forgets the pin in RaidPins, so the new pin below is registered afresh.
                    Drop(mm, kv.Key); // the icon or the name changed: a new pin
                }
                // Save is off, so the pin stays out of the player's stored map; each session
                // builds these pins again.
                pin = mm.AddPin(w.Pos, Minimap.PinType.Icon3, w.Name, false, false, 0L, default);
                // Overrides the Icon3 sprite. This is the sprite the next run compares against.
                pin.m_icon = w.Icon;
                MapFilter.Tag(pin, w.Cat);
                Pins[kv.Key] = pin;
                // Registers the pin with its raid so Describe can find its gate.
                if (w.Raid != null) RaidPins[pin] = w.Raid;
            }
        }

        // Gone pin, or an icon or name that changed: the pin is removed.
        private static void Drop(Minimap mm, string key)
        {
            if (Pins.TryGetValue(key, out Minimap.PinData pin))
            {
                mm.RemovePin(pin);
                RaidPins.Remove(pin);
            }
            // A key with no pin is a no-op.
            Pins.Remove(key);
        }

        private static void Clear()
        {
            if (Pins.Count == 0) return;
            // Without a minimap the pins cannot be taken off it, but the bookkeeping is still
            // emptied.
            if (Minimap.instance != null)
            {
                foreach (var pin in Pins.Values) Minimap.instance.RemovePin(pin);
            }
            Pins.Clear();
            RaidPins.Clear();
        }

        // The boss a gate key waits on, localized where the game can.
        private static string BossOf(string key)
        {
            // A key with no known boss is shown as the key text itself.
            string boss = ProgressionKeys.BossNameOfKey(key);
            return boss == null ? key : (Localization.instance?.Localize(boss) ?? boss);
        }

        // The tooltip text of a dungeon or raid pin: its level range and whether its gate is open to you.
        public static string Describe(Minimap.PinData pin)
        {
            if (pin == null) return null;

            DungeonDef dungeon = null;
            // Dungeon pins are not held here. They are found by scanning DungeonEntrances for the
            // same pin object.
            foreach (var kv in DungeonEntrances.All)
            {
                if (ReferenceEquals(kv.Value.Pin, pin)) { dungeon = kv.Value.Def; break; }
            }

            string key;
            string range;
            if (dungeon != null)
            {
                range = $"Levels {dungeon.minLevel}-{dungeon.maxLevel}, up to {dungeon.maxPlayers} players";
                key = ProgressionGates.DungeonKey(dungeon);
            }
            else
            {
                // A pin that is neither a dungeon nor a raid pin gets no text.
                if (!RaidPins.TryGetValue(pin, out RaidDef raid)) return null;
                range = $"Level {raid.minLevel}+, {raid.size}-player raid";
                key = ProgressionGates.RaidKey(raid);
            }

            // A null key means no gate, and the gate shows as open.
            string gate = key == null || ProgressionKeys.HasLocal(key)
                ? "<color=#7fd36b>Open to you</color>"
                : "<color=#ff8a70>Closed: defeat " + BossOf(key) + " first</color>";
            // Two lines, e.g. "Level 40+, 10-player raid" over "Closed: defeat <boss> first".
            return range + "\n" + gate;
        }
    }
}
