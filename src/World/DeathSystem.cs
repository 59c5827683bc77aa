using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace ValheimMMO.World
{
    /// <summary>Death: the vanilla tombstone and skill loss are replaced by a
    /// spirit walk back to the body, or a Valkyrie's mercy at a shrine, and equipped gear loses
    /// durability. The spirit is a custom-data entry on the player, so it survives logging out;
    /// the ghost flags other clients read are kept in the player's own ZDO.</summary>
    [HarmonyPatch]
    public static class DeathSystem
    {
        // Death wear is a server lever, read via EconomyLevers, never a fixed literal.
        // A duel death takes no gear wear.
        public static float DeathWear        => ValheimMMO.Currency.EconomyLevers.DeathLoss;
        public const float MercyWear         = 0.15f;    // extra wear for being carried back ("Hel's Chill")
        public const float ReviveRange       = 12f;      // reviving at your body is free
        public const float ShrineRange       = 15f;      // any camp shrine also revives
        public const float ChillDuration     = 300f;     // seconds
        public const float SpiritSpeed       = 1.5f;     // metres above the rise point the spirit is set down

        private const string KeySpirit = "ValheimMMO.Spirit";  // "x,y,z" of the body
        private const string KeyRise   = "ValheimMMO.SpiritRise"; // the rising point, picked at death
        public  const string HelsChill = "helschill";
        private const string KeyEntrance = "ValheimMMO.SpiritEntrance"; // dungeon/cave door the player entered by

        // Dungeon / cave bodies: a death inside an interior stays
        // inside, but the spirit rises at the door the player went in by, not above the body.
        private static Vector3 _lastOutside; private static bool _haveOutside;
        private const float DungeonHeight = 1000f;

        /// <summary>
        /// Arriving stays true until Time.time passes this.
        /// </summary>
        private static float _reviveAllowedAt;   // set when a rise teleport lands
        private static Vector3? _pendingRise;    // teleport here on the next tick, over loaded ground
        private static float _pendingSince;

        // Configuration Manager (F1) entries; Bind() is called once at plugin init.
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<KeyCode> _reviveKey;
        private static ConfigEntry<float> _riseMin;
        private static ConfigEntry<float> _riseMax;
        private static ConfigEntry<float> _graveyardMax;
        private static ConfigEntry<string> _riseAt; // Ring | Graveyard
        private static ConfigEntry<bool> _dungeonEntrance;
        private static bool _pendingSpirit;

        private static float _nextStationHint;
        public const string NoProfessionText = "You can't repair this here without the Blacksmithing profession or a Repair Kit.\nLearn Blacksmithing from a profession trainer, carry a Repair Kit, or pay a smith in a camp.";

        public static void ApplyChill(Player p, float seconds)
        {
            ValheimMMO.Classes.Buffs.Add(HelsChill, seconds);
            ValheimMMO.Classes.AbilityFx.ShowBuffPublic(p, HelsChill, "Hel's Chill", "-25% Strength, Agility, Intellect and Stamina", "TrophyGhost", seconds);
            ValheimMMO.Stats.StatCalculator.Invalidate();
        }

        public static void Bind(ConfigFile config)
        {
            _enabled = ValheimMMO.Core.ServerConfig.Bind(config, "Death", "MmoDeath", true,
                "Keep items on death, gear wear, spirit walk / Valkyrie's mercy, smith repairs (DESIGN.md section 9).");
            _reviveKey = config.Bind("Keys", "Revive", KeyCode.Y,
                "As a spirit: revive at your body, or accept Valkyrie's mercy at a shrine (the spirit banner shows the key)");
            _riseMin = ValheimMMO.Core.ServerConfig.Bind(config, "Death", "SpiritDistanceMin", 60f,
                "The spirit rises at least this many metres from where you died");
            _riseMax = ValheimMMO.Core.ServerConfig.Bind(config, "Death", "SpiritDistanceMax", 120f,
                "... and at most this many (a random spot on land in that ring)");
            _riseAt = ValheimMMO.Core.ServerConfig.BindChoice(config, "Death", "RiseAt", "Ring", new[] { "Ring", "Graveyard" },
                "Where the spirit rises. Ring: a random spot SpiritDistanceMin-Max from the body. Graveyard: at the shrine of the nearest camp you know (its spirit healer), if one is within GraveyardMaxDistance of the body, else the ring");
            _graveyardMax = ValheimMMO.Core.ServerConfig.Bind(config, "Death", "GraveyardMaxDistance", 800f,
                "RiseAt Graveyard: a camp shrine further than this (m) from the body is too far; the ring is used");
            _dungeonEntrance = ValheimMMO.Core.ServerConfig.Bind(config, "Death", "DungeonRiseAtEntrance", true,
                "A death inside a dungeon, crypt or cave: the spirit rises at the door the player went in by (Valkyrie's mercy is offered there). Off: in the ring around the ground above the body");
        }

        /// <summary>
        /// Reads as enabled before Bind has run.
        /// </summary>
        public static bool Enabled => _enabled == null || _enabled.Value;
        public static KeyCode ReviveKey => _reviveKey?.Value ?? KeyCode.Y;

        // ----------------------------------------------------------- spirit state

        public static bool IsSpirit(Player p) => p != null && p.m_customData.ContainsKey(KeySpirit);

        /// <summary>Where the body lies, or null.</summary>
        public static Vector3? Corpse(Player p)
        {
            if (p == null || !p.m_customData.TryGetValue(KeySpirit, out string s)) return null;
            var parts = s.Split(',');
            if (parts.Length != 3) return null;
            // float.Parse throws on a malformed number. Only the part count is checked before
            // parsing.
            return new Vector3(float.Parse(parts[0], CultureInfo.InvariantCulture),
                               float.Parse(parts[1], CultureInfo.InvariantCulture),
                               float.Parse(parts[2], CultureInfo.InvariantCulture));
        }

        private static void SetCorpse(Player p, Vector3 pos) => p.m_customData[KeySpirit] = Pack(pos);

        /// <summary>
        /// InvariantCulture matters here. A culture with a comma decimal separator would add commas
        /// and break the three-part Split. "0.##" keeps two decimals, so 12.3456 is stored as
        /// "12.35".
        /// </summary>
        private static string Pack(Vector3 pos)
            => string.Join(",", new[] { pos.x, pos.y, pos.z }.Select(f => f.ToString("0.##", CultureInfo.InvariantCulture)));

        /// <summary>Remember where to rise when the body is inside a dungeon/cave: the door the
        /// player last crossed into it, else the overworld just above. Not inside: forget it.</summary>
        private static void SetEntrance(Player p, Vector3 body)
        {
            p.m_customData.Remove(KeyEntrance);
            // Interiors sit at y >= 1000. A body below that height is outdoors, and any stale
            // entrance was removed just above.
            if (body.y < DungeonHeight) return; // outside: the ring rule applies
            // The last outdoor spot counts as the door only if it lies within 400 m horizontally
            // of the body. Otherwise the spirit uses the terrain height straight above the body.
            var door = _haveOutside && Utils.DistanceXZ(_lastOutside, body) < 400f ? _lastOutside
                     : new Vector3(body.x, ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(new Vector3(body.x, 0f, body.z)) : 0f, body.z);
            p.m_customData[KeyEntrance] = Pack(door);
        }

        /// <summary>Where an interior body's doorway is, or null for an above-ground body.</summary>
        public static Vector3? Entrance(Player p)
        {
            if (p == null || !p.m_customData.TryGetValue(KeyEntrance, out string s)) return null;
            var parts = s.Split(',');
            if (parts.Length != 3) return null;
            return new Vector3(float.Parse(parts[0], CultureInfo.InvariantCulture),
                               float.Parse(parts[1], CultureInfo.InvariantCulture),
                               float.Parse(parts[2], CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// True when the body was recorded inside an interior but the player now stands below 1000,
        /// i.e. out of doors.
        /// </summary>
        public static bool BodyInside(Player p) => Entrance(p).HasValue && p.transform.position.y < DungeonHeight;

        /// <summary>Where the spirit walked out, or null before death.</summary>
        public static Vector3? RisePoint(Player p)
        {
            if (p == null || !p.m_customData.TryGetValue(KeyRise, out string s)) return null;
            var parts = s.Split(',');
            if (parts.Length != 3) return null;
            return new Vector3(float.Parse(parts[0], CultureInfo.InvariantCulture),
                               float.Parse(parts[1], CultureInfo.InvariantCulture),
                               float.Parse(parts[2], CultureInfo.InvariantCulture));
        }

        /// <summary>A random spot RiseMin..RiseMax metres from the corpse, on land (above the
        /// water, not in open sea). Null if no candidate turns up, e.g. the body is at sea.</summary>
        public static Vector3? FindRisePoint(Vector3 corpse)
        {
            if (WorldGenerator.instance == null || ZoneSystem.instance == null) return null;
            // rMin is clamped to at least 0, and rMax to at least rMin + 1. With a min of 100 and
            // a max of 50, the ring becomes 100..101 m.
            float rMin = Mathf.Max(0f, _riseMin?.Value ?? 60f);
            float rMax = Mathf.Max(rMin + 1f, _riseMax?.Value ?? 120f);
            float water = ZoneSystem.instance.m_waterLevel;
            // After 40 misses the search gives up and returns null. RiseFor then falls back to a
            // shrine.
            for (int tries = 0; tries < 40; tries++)
            {
                float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                float d = UnityEngine.Random.Range(rMin, rMax);
                float x = corpse.x + Mathf.Cos(a) * d, z = corpse.z + Mathf.Sin(a) * d;
                float y = WorldGenerator.instance.GetHeight(x, z);
                // A candidate must stand at least 0.5 m above the water level.
                if (y < water + 0.5f) continue; // sea or shore
                if (ClosedLand(new Vector3(x, y, z))) continue; // no escape over the border fence
                return new Vector3(x, y, z);
            }
            return null;
        }

        /// <summary>In land whose border gate is shut: no overworld rise, or the spirit could walk
        /// out where the player cannot.</summary>
        public static bool ClosedLand(Vector3 p)
            => !ValheimMMO.Progression.OpenZones.MayEnterClosedLand && !ValheimMMO.Progression.OpenZones.IsOpenAt(p);

        /// <summary>The body sits in closed land: Valkyrie's mercy is offered here, not back there.</summary>
        public static bool BodyUnreachable(Player p)
            => Corpse(p) is Vector3 b && b.y < DungeonHeight && ClosedLand(b);

        /// <summary>A spirit whose rise is still in progress. Revive refuses, so reviving cannot
        /// pull the body to the last rise point and leave the spirit behind.</summary>
        public static bool Arriving(Player p)
            => p != null && (p.IsDead() || _pendingRise.HasValue || p.IsTeleporting() || Time.time < _reviveAllowedAt);

        // The corpse stays where it fell and you walk back to it as a spirit; the vanilla tombstone
        // is skipped for the local player.
        [HarmonyPatch(typeof(Player), "CreateTombStone")]
        [HarmonyPrefix]
        private static bool Player_CreateTombStone(Player __instance)
            => !Enabled || __instance != Player.m_localPlayer;

        // and no "You died" skill loss.
        [HarmonyPatch(typeof(Skills), nameof(Skills.OnDeath))]
        [HarmonyPrefix]
        private static bool Skills_OnDeath() => !Enabled;

        // The local death still ragdolls (Character.OnDeath runs); afterwards the equipped gear
        // loses durability and the body stays behind as a spirit.

        [HarmonyPatch(typeof(Player), "OnDeath")]
        [HarmonyPostfix]
        private static void Player_OnDeath(Player __instance)
        {
            if (!Enabled || __instance != Player.m_localPlayer) return;
            // A second death while already a spirit neither wears gear again nor moves the corpse.
            if (IsSpirit(__instance)) return; // already a spirit; never re-apply a full corpse run

            // A duel death is clean: the corpse run still happens (you still walk back as a
            // spirit), but no durability and no Death achievement.
            if (ValheimMMO.Pvp.DuelClient.PenaltyFree(__instance))
            {
                SetCorpse(__instance, __instance.transform.position);
                SetEntrance(__instance, __instance.transform.position);
                _pendingSpirit = true;
                __instance.Message(MessageHud.MessageType.TopLeft,
                    "<color=#f0b860>A duel death: no durability lost</color>");
                return;
            }
            ValheimMMO.Progression.Achievements.Count(__instance, "deaths");
            // The factors multiply. For example, a DeathWear of 0.10 with a saga factor of 0.5 and
            // a pet factor of 1 wears 5% of max durability.
            int worn = Wear(__instance, DeathWear * ValheimMMO.Progression.Saga.DeathWearFactor(__instance)
                                                  * ValheimMMO.Pets.PetBonus.DeathWearFactor(__instance));
            // The corpse is stored before the entrance, and both before the spawn.
            // Player_OnSpawned reads them when choosing the rise point.
            SetCorpse(__instance, __instance.transform.position);
            SetEntrance(__instance, __instance.transform.position);
            _pendingSpirit = true;
            __instance.Message(MessageHud.MessageType.TopLeft,
                $"<color=#ff8080>Your gear lost {DeathWear * 100f:0}% durability ({worn} items)</color>");
        }

        // ---- the run back

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        [HarmonyPostfix]
        private static void Player_OnSpawned(Player __instance)
        {
            // Any respawn heals every carried item (Durability.Heal).
            if (Enabled && __instance == Player.m_localPlayer)
                foreach (var it in __instance.GetInventory().GetAllItems()) Durability.Heal(it);

            // Clearing the flag here means a death flag from a non-spirit spawn cannot leak into a
            // later spawn.
            if (!Enabled || __instance != Player.m_localPlayer || !IsSpirit(__instance))
            { _pendingSpirit = false; return; }
            // _pendingSpirit is set only by a death in this session. Logging in as an existing
            // spirit keeps the saved rise point and is not moved again.
            bool justDied = _pendingSpirit; _pendingSpirit = false;
            EnterSpirit(__instance);
            // Revive stays locked for 2 s after every spawn, even when no teleport is needed.
            _reviveAllowedAt = Time.time + 2f;
            if (justDied)
            {
                var corpse = Corpse(__instance) ?? __instance.transform.position;
                var rise = RiseFor(__instance, corpse);
                __instance.m_customData[KeyRise] = Pack(rise);
                // Walk back to the spot, not spawn on top of the corpse. Deferred until the zone is
                // live; while the teleport is pending the spirit cannot revive.
                if (Vector3.Distance(rise, __instance.transform.position) > 3f)
                { _pendingRise = rise; _pendingSince = Time.time; }
            }
        }

        /// <summary>Where the spirit rises: the doorway of a dungeon/cave the player died in,
        /// else the configured rule (ring around the body, or the shrine of the nearest camp
        /// known), else the nearest shrine as fallback.</summary>
        public static Vector3 RiseFor(Player p, Vector3 corpse)
        {
            // An interior door takes precedence over both the Graveyard and the Ring rule while
            // DungeonRiseAtEntrance is on.
            if ((_dungeonEntrance?.Value ?? true) && Entrance(p) is Vector3 door) return door;
            // Graveyard rule: the shrine of the nearest camp you know, within GraveyardMaxDistance.
            if (_riseAt?.Value == "Graveyard")
            {
                Vector3 grave = NearestShrine(p, corpse);
                // Horizontal distance only. A shrine 700 m away across the map is accepted under
                // the default 800 m limit, whatever the height difference.
                if (Utils.DistanceXZ(grave, corpse) <= (_graveyardMax?.Value ?? 800f)) return grave;
            }
            // The ring is tried next, and the nearest shrine is used only when no land spot was
            // found.
            return FindRisePoint(corpse) ?? NearestShrine(p, corpse);
        }

        /// <summary>Server summary and banner text.</summary>
        public static string RiseText
            => (_riseAt?.Value == "Graveyard"
                   ? "You rise as a spirit at the shrine of the nearest camp you know, or a short walk away if none is near."
                   : "You rise as a spirit a short walk away.")
             + (_dungeonEntrance?.Value ?? true ? " Die inside a dungeon and you rise at its door." : "");

        /// <summary>Compact mode token: entrance+ and the rise rule.</summary>
        public static string RiseMode => (_dungeonEntrance?.Value ?? true ? "entrance+" : "") + (_riseAt?.Value ?? "Ring");

        /// <summary>The shrine of the nearest discovered camp (or the starter camp) outside closed
        /// land; if there is none, the world's start location; else where the player stands.</summary>
        public static Vector3 NearestShrine(Player p, Vector3 corpse)
        {
            var known = ValheimMMO.World.Camps.Discovered(p);
            var pos = ValheimMMO.World.Camps.All.Where(c => known.Contains(c.Id) || c.Id == "starter").Select(c => c.Position)
                .Where(pt => !ClosedLand(pt)).ToList(); // a spirit may not rise in closed land
            if (pos.Count == 0 && ZoneSystem.instance != null
                && ZoneSystem.instance.GetLocationIcon(Game.instance.m_StartLocation, out var start))
                pos.Add(start);
            // Camps are compared by full 3D distance to the corpse. With no camp and no start
            // location, the spirit stays where the player stands.
            return pos.Count == 0 ? p.transform.position : pos.OrderBy(o => Vector3.Distance(o, corpse)).First();
        }

        private static void EnterSpirit(Player p)
        {
            p.SetGhostMode(true);
            MarkLawfulGhost(p, true);
            p.Message(MessageHud.MessageType.Center, "You are a spirit");
            ValheimMMO.Stats.StatCalculator.Invalidate();
        }

        private static void LeaveSpirit(Player p, float healthFraction)
        {
            // Cancelling the pending rise stops Tick from moving the revived player to the rise
            // point afterwards.
            _pendingRise = null;
            p.m_customData.Remove(KeySpirit);
            p.m_customData.Remove(KeyRise);
            p.m_customData.Remove(KeyEntrance);
            p.SetGhostMode(false);
            MarkLawfulGhost(p, false);
            // Health on leaving: 0.5 when reviving at the body or shrine, 0.4 after a priest's
            // Resurrection, 1 through ClearSpirit.
            p.SetHealth(p.GetMaxHealth() * healthFraction);
            // The class resource is set to half of its max, whatever it was before death.
            ValheimMMO.Classes.ClassResource.Current = ValheimMMO.Classes.ClassResource.Max * 0.5f;
            ValheimMMO.Stats.StatCalculator.Invalidate();
        }

        /// <summary>A priest cast Resurrection on this spirit: be whole where the body lies,
        /// without the Valkyrie's mercy.</summary>
        public static void ResurrectedBy(Player p, string casterName)
        {
            if (!IsSpirit(p)) return;
            // The teleport must come before LeaveSpirit, which removes the stored corpse position.
            if (Corpse(p) is Vector3 corpse) p.TeleportTo(corpse + Vector3.up * 0.5f, p.transform.rotation, false);
            LeaveSpirit(p, 0.4f);
            ValheimMMO.Classes.AbilityFx.SecondWind(p);
            p.Message(MessageHud.MessageType.Center, casterName + " brought you back to life");
        }

        /// <summary>Ends the spirit state at full health.</summary>
        public static void ClearSpirit(Player p) { if (IsSpirit(p)) LeaveSpirit(p, 1f); }

        /// <summary>At your body: free. At the rise point or a discovered camp shrine: Valkyrie's mercy,
        /// Hel's Chill and extra wear. Else refused.</summary>
        public static bool NearBody(Player p) => Corpse(p) is Vector3 c && Vector3.Distance(p.transform.position, c) <= ReviveRange;
        /// <summary>
        /// Mercy is allowed within 15 m of either the recorded rise point or the nearest shrine,
        /// measured from where the spirit stands.
        /// </summary>
        public static bool NearShrine(Player p) => !BodyUnreachable(p) // no cross-border pull: body unreachable
                                                   && ((RisePoint(p) is Vector3 r && Vector3.Distance(p.transform.position, r) <= ShrineRange)
                                                       || Vector3.Distance(p.transform.position, NearestShrine(p, p.transform.position)) <= ShrineRange);

        /// <summary>Returns a message telling the player what happened or why they can't yet.</summary>
        public static string TryRevive(Player p)
        {
            if (!IsSpirit(p)) return "You are not a spirit";
            if (Arriving(p)) return "Your spirit is still on its way";
            // Checked before the shrine, so when both are in range the free revive wins.
            if (NearBody(p)) { LeaveSpirit(p, 0.5f); ValheimMMO.Classes.AbilityFx.SecondWind(p); return "You return to your body"; }
            if (NearShrine(p))
            {
                LeaveSpirit(p, 0.5f);
                // Wear is applied after leaving the spirit. It hits equipped items only, like
                // death wear, but without the saga and pet factors.
                Wear(p, MercyWear);
                ApplyChill(p, ChillDuration);
                return $"A Valkyrie lifts you back to life. Hel's Chill lingers, and your gear lost {MercyWear * 100f:0}% more durability.";
            }
            return "Return to your body, or to where you rose (or a camp shrine) for Valkyrie's mercy";
        }

        /// <summary>Hel's Chill: -25% Strength, Agility, Intellect and Stamina while it lasts.</summary>
        public static void ApplyChill(ValheimMMO.Stats.StatSheet total)
        {
            if (!ValheimMMO.Classes.Buffs.IsActive(HelsChill)) return;
            // Each listed stat is multiplied by 0.75, so Strength 40 becomes 30.
            // ApplyChill(Player) invalidates the stats so this takes effect at once.
            foreach (ValheimMMO.Stats.StatType st in new[] { ValheimMMO.Stats.StatType.Strength, ValheimMMO.Stats.StatType.Agility, ValheimMMO.Stats.StatType.Intellect, ValheimMMO.Stats.StatType.Stamina })
                total[st] *= (1f - 0.25f);
        }

        public static void Tick()
        {
            var me = Player.m_localPlayer;
            // Outside landmark for dungeon spirits: last spot the local player stood out of doors.
            if (me != null && !me.IsDead() && me.transform.position.y < DungeonHeight && !me.InInterior())
            { _lastOutside = me.transform.position; _haveOutside = true; }
            // Called before the spirit check, so the banner is updated for living players too.
            SpiritHud.Tick(me); // owns the banner and its key hints whether alive or dead
            if (me == null || !IsSpirit(me)) return;

            // Ghost mode is re-asserted each tick in case anything switched it off while the
            // player is still a spirit.
            if (!me.InGhostMode()) me.SetGhostMode(true);
            MarkLawfulGhost(me, true);

            if (_pendingRise.HasValue)
            {
                // Set the teleport cooldown while the spirit is moved to its rise point.
                TeleportCooldown(me) = 10f;
                // The teleport is retried every tick until TeleportTo accepts it or 10 s have
                // passed since death. After that the spirit stays where it respawned and the
                // pending rise is dropped.
                if (me.TeleportTo(_pendingRise.Value + Vector3.up * SpiritSpeed, me.transform.rotation, true) || Time.time - _pendingSince > 10f)
                    _pendingRise = null; // landed on loaded ground, or out of patience
            }
            // Keeps revive locked until 2 s after the last teleport or pending tick. For example,
            // a teleport that finishes at t = 30 allows a revive from t = 32.
            if (me.IsTeleporting() || _pendingRise.HasValue) _reviveAllowedAt = Time.time + 2f;
            if (ZInput.GetKeyDown(ReviveKey, false) && ValheimMMO.Classes.AbilityRunner.CanTakeInput())
                me.Message(MessageHud.MessageType.Center, TryRevive(me));
        }

        // ------------------------------ ghost as data

        private static readonly int GhostKey = "ValheimMMO.Ghost".GetStableHashCode();
        private static readonly int LawfulGhostKey = "ValheimMMO.GhostLawful".GetStableHashCode();

        private static readonly AccessTools.FieldRef<Player, float> TeleportCooldown =
            AccessTools.FieldRefAccess<Player, float>("m_teleportCooldown");

        /// <summary>True when a player's own ZDO carries ghost = 1 (client reads for remote players).</summary>
        public static bool GhostOn(ZDO playerZdo) => playerZdo != null && playerZdo.GetBool(GhostKey, false);

        // Ghost mode is mirrored into a ZDO bool by the owner, so other clients see it.
        [HarmonyPatch(typeof(Player), nameof(Player.SetGhostMode))]
        [HarmonyPostfix]
        private static void Player_SetGhostMode(ZNetView ___m_nview, bool ghostmode)
        {
            var nv = ___m_nview;
            // Written only by the owner, and only when the value changes. Tick re-asserts ghost
            // mode every frame, so this avoids a ZDO write each tick.
            if (nv != null && nv.IsValid() && nv.IsOwner() && nv.GetZDO().GetBool(GhostKey, false) != ghostmode)
                nv.GetZDO().Set(GhostKey, ghostmode);
        }

        // For remote players the ZDO flag also counts as ghost mode.
        [HarmonyPatch(typeof(Player), nameof(Player.InGhostMode))]
        [HarmonyPostfix]
        private static void Player_InGhostMode(Player __instance, ZNetView ___m_nview, ref bool __result)
        {
            // This check comes before the local-player early return, so it overrides a true result
            // even for the local player. While a lawful-ghost attacker's hit on a non-player is
            // being applied, that attacker reads as not in ghost mode.
            if (__instance == _cheatCheckIgnores) { __result = false; return; } // the attacker flagged in ApplyDamage is not a ghost
            if (__result || __instance == Player.m_localPlayer) return;
            var nv = ___m_nview;
            if (nv != null && nv.IsValid() && nv.GetZDO().GetBool(GhostKey, false)) __result = true;
        }

        /// <summary>Sets the lawful-ghost flag in the player's own ZDO (owner only).</summary>
        public static void MarkLawfulGhost(Player p, bool on)
        {
            var nv = p != null ? p.GetComponent<ZNetView>() : null;
            // Compared before Set for the same reason: Tick calls this every frame while the
            // player is a spirit.
            if (nv != null && nv.IsValid() && nv.IsOwner() && nv.GetZDO().GetBool(LawfulGhostKey, false) != on)
                nv.GetZDO().Set(LawfulGhostKey, on);
        }

        // ------------------------ While a hit from a lawful-ghost player on a non-player is applied,
        // that attacker reads as not in ghost mode. The finalizer clears it even if vanilla
        // ApplyDamage throws.

        private static Player _cheatCheckIgnores; // the lawful-ghost attacker of the hit being applied
        /// <summary>Test-only switch: turns the hook off.</summary>
        internal static bool TestNoLawfulGhost;

        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Low)]
        private static void Character_ApplyDamage_Ghost(Character __instance, HitData hit)
        {
            // Cleared first, so a hit that takes any of the early returns below never inherits the
            // previous hit's attacker.
            _cheatCheckIgnores = null;
            // Only hits on non-players are affected. Player-versus-player damage never clears a
            // ghost attacker's mode.
            if (TestNoLawfulGhost || hit == null || __instance == null || __instance.IsPlayer() || hit.m_attacker.IsNone()) return;
            if (!(hit.GetAttacker() is Player attacker)) return;
            // The ZDO flag, read directly.
            var nv = attacker.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid() && nv.GetZDO().GetBool(LawfulGhostKey, false)) _cheatCheckIgnores = attacker;
        }

        /// <summary>
        /// A void finalizer runs whether or not ApplyDamage throws, and it does not swallow the
        /// exception. The flag therefore cannot outlive the hit that set it.
        /// </summary>
        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        [HarmonyFinalizer]
        private static void Character_ApplyDamage_Ghost_Done() { _cheatCheckIgnores = null; }

        [HarmonyPatch(typeof(Player), "AutoPickup")]
        [HarmonyPrefix]
        private static bool Player_AutoPickup(Player __instance)
            => __instance != Player.m_localPlayer || !IsSpirit(__instance);

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        [HarmonyPrefix]
        private static bool Humanoid_StartAttack(Humanoid __instance, ref bool __result)
        {
            // Blocks attacks only for the local player while a spirit, reporting false to the
            // caller.
            if (!(__instance is Player p) || p != Player.m_localPlayer || !IsSpirit(p)) return true;
            __result = false; return false;
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
        [HarmonyPrefix]
        private static bool Humanoid_Pickup(Humanoid __instance, ref bool __result)
        {
            if (!(__instance is Player p) || p != Player.m_localPlayer || !IsSpirit(p)) return true;
            __result = false; return false;
        }

        /// <summary>Ghosts can not activate crafting stations, containers, doors, fire.</summary>
        [HarmonyPatch(typeof(Player), "Interact", typeof(GameObject), typeof(bool), typeof(bool))]
        [HarmonyPrefix]
        private static bool Player_Interact(Player __instance, GameObject go)
        {
            if (__instance != Player.m_localPlayer || !IsSpirit(__instance)) return true;
            Plugin.Log.LogInfo("[Death] spirit: interact with " + (go != null ? Utils.GetPrefabName(go) : "?") + " refused");
            __instance.Message(MessageHud.MessageType.Center, "Spirits can't do that. Return to your body first.");
            return false;
        }

        // -------------------------------------------------------------- gear wear

        public static bool IsBroken(ItemDrop.ItemData item)
        {
            // Always false while the death system is off, and for items without durability.
            return Enabled && item != null && item.m_shared.m_useDurability && item.m_durability <= 0f;
        }

        public static int Wear(Player p, float fraction)
        {
            int n = 0;
            foreach (var it in p.GetInventory().GetAllItems())
            {
                // Only equipped items that use durability are worn.
                if (!it.m_equipped || !it.m_shared.m_useDurability) continue;
                // Exempt items are restored to full rather than worn, and are not counted in the
                // returned total.
                if (Durability.Exempt(it)) { Durability.Heal(it); continue; }
                // For example, max 200 with fraction 0.1 and multiplier 1 loses 20. The value is
                // clamped at 0, which makes the item broken.
                it.m_durability = Mathf.Max(0f, it.m_durability - it.GetMaxDurability() * fraction * Durability.WearMultiplier(it));
                n++;
            }
            ValheimMMO.Stats.StatCalculator.Invalidate();
            return n;
        }

        // A broken item gives no armor.

        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetArmor), typeof(int), typeof(float))]
        [HarmonyPostfix]
        private static void ItemData_GetArmor(ItemDrop.ItemData __instance, ref float __result)
        {
            if (IsBroken(__instance))
            {
                __result = 0f;
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
        [HarmonyPostfix]
        private static void ItemData_GetTooltip(ItemDrop.ItemData item, ref string __result)
        {
            if (IsBroken(item)) __result += "\n<color=#ff6060>Broken: gives no stats or armor until repaired by a smith</color>";
        }

        // ------------------------------------------------------------- repair

        // Durability.GoldCost is the one cost formula.
        public static int RepairCost(ItemDrop.ItemData item) => Durability.GoldCost(item);

        /// <summary>Every carried item that costs something to repair.</summary>
        public static List<ItemDrop.ItemData> Damaged(Player p)
            => p.GetInventory().GetAllItems().Where(i => RepairCost(i) > 0).ToList();

        public static int RepairAllCost(Player p) => Damaged(p).Sum(i => RepairCost(i));

        /// <summary>Broken items first, then equipped ones, then the cheapest.</summary>
        public static List<ItemDrop.ItemData> RepairOrder(IEnumerable<ItemDrop.ItemData> items)
            => items.OrderByDescending(i => IsBroken(i)).ThenByDescending(i => i.m_equipped).ThenBy(i => RepairCost(i)).ToList();

        /// <summary>Repairs as much as the purse covers, in RepairOrder; returns what happened.</summary>
        public static string RepairAll(Player p)
        {
            var damaged = Damaged(p);
            if (damaged.Count == 0) return "Nothing needs repairing";
            long purse = ValheimMMO.Currency.Gold.Get(p);
            var paid = new List<ItemDrop.ItemData>();
            var skipped = new List<ItemDrop.ItemData>();
            // Greedy in RepairOrder: an item too dear is skipped, but cheaper ones after it may
            // still be paid for. With a purse of 50, a broken item at 80 is skipped, then items at
            // 30 and 15 are repaired for 45.
            foreach (var it in RepairOrder(damaged))
            {
                int cost = RepairCost(it);
                if (cost > purse) skipped.Add(it);
                else { purse -= cost; paid.Add(it); }
            }
            int total = paid.Sum(i => RepairCost(i));
            if (paid.Count > 0 && ValheimMMO.Currency.Gold.Get(p) >= total)
                ValheimMMO.Currency.EconomyTelemetry.Count("repair", total);
            // One TrySpend covers the whole total. If it fails, no item is repaired.
            if (paid.Count == 0 || !ValheimMMO.Currency.Gold.TrySpend(p, total))
                return "<color=#e65242>Not enough money to repair anything. " + Skipped(skipped) + "</color>";
            // Durability is restored only after the gold has been taken.
            foreach (var it in paid) it.m_durability = it.GetMaxDurability();
            ValheimMMO.Stats.StatCalculator.Invalidate();
            string done = $"Repaired {paid.Count} item{(paid.Count == 1 ? "" : "s")} for {ValheimMMO.Currency.Economy.Format(total, false)}";
            if (skipped.Count != 0) return done + ". <color=#ff9e40>Not enough money for the rest. " + Skipped(skipped) + "</color>";
            return done;
        }

        /// <summary>Repairs one item for gold: null on success, else the reason it refused. Pure logic, no UI.</summary>
        public static string RepairOne(Player p, ItemDrop.ItemData item)
        {
            int cost = item == null ? 0 : RepairCost(item);
            // Refuses an item that is no longer in the player's inventory, as well as one with
            // nothing to repair.
            if (cost <= 0 || !p.GetInventory().ContainsItem(item)) return "Nothing to repair";
            // Gold is taken before durability is restored. A failed spend leaves the item
            // untouched.
            if (!ValheimMMO.Currency.Gold.TrySpend(p, cost)) return "Not enough money (" + Currency.Economy.Format(cost) + ")";
            ValheimMMO.Currency.EconomyTelemetry.Count("repair", cost);
            item.m_durability = item.GetMaxDurability();
            ValheimMMO.Stats.StatCalculator.Invalidate();
            return null;
        }

        private static string Skipped(List<ItemDrop.ItemData> items)
            => "Still damaged: " + string.Join(", ", items.Select(i => Localization.instance.Localize(i.m_shared.m_name)
                   + " (" + ValheimMMO.Currency.Economy.Format(RepairCost(i), false) + ")").ToArray());

        // Repair kits decide what the vanilla repair button may fix.
        [HarmonyPatch(typeof(InventoryGui), "CanRepair")]
        [HarmonyPostfix]
        private static void InventoryGui_CanRepair(ItemDrop.ItemData item, ref bool __result)
        {
            if (!__result || !Enabled || Player.m_localPlayer == null || RepairKits.Ungated) return;
            // A non-null Block result is a reason, and it disables the vanilla repair for this
            // item.
            if (RepairKits.Block(Player.m_localPlayer, item) != null) __result = false;
        }

        /// <summary>Without the Blacksmithing profession, the repair button stays clickable while
        /// worn gear is damaged (its glow stays off).</summary>
        [HarmonyPatch(typeof(InventoryGui), "UpdateRepair")]
        [HarmonyPostfix]
        private static void InventoryGui_UpdateRepair(InventoryGui __instance)
        {
            var p = Player.m_localPlayer;
            if (!Enabled || p == null || __instance.m_repairButton == null || !__instance.m_repairButton.gameObject.activeSelf) return;
            // Smiths, and buttons vanilla already enabled, are left as they are.
            if (Professions.Crafting.Knows(p, "Blacksmithing") || __instance.m_repairButton.interactable) return;
            if (!HasWornDamage(p)) return;
            __instance.m_repairButton.interactable = true;
            if (__instance.m_repairButtonGlow != null) __instance.m_repairButtonGlow.gameObject.SetActive(false);
        }

        /// <summary>Worn gear that can be repaired and has lost durability.</summary>
        public static bool HasWornDamage(Player p)
        {
            var worn = new List<ItemDrop.ItemData>();
            p.GetInventory().GetWornItems(worn);
            // The 0.01 margin keeps float rounding from counting a full item as damaged.
            return worn.Any(i => i.m_shared.m_useDurability && i.m_shared.m_canBeReparied
                                 && i.m_durability < i.GetMaxDurability() - 0.01f);
        }

        /// <summary>At a crafting station (or with the no-cost cheat) the repair button toggles the repair panel.</summary>
        [HarmonyPatch(typeof(InventoryGui), "RepairOneItem")]
        [HarmonyPrefix]
        private static bool InventoryGui_RepairOneItem()
        {
            var p = Player.m_localPlayer;
            if (!Enabled || p == null) return true;
            // Away from a station and without the no-cost cheat, the vanilla repair runs.
            if (p.GetCurrentCraftingStation() == null && !p.NoCostCheat()) return true;
            if (ValheimMMO.UI.RepairPanel.IsOpen) ValheimMMO.UI.RepairPanel.Close();
            else ValheimMMO.UI.RepairPanel.Open();
            return false;
        }

        /// <summary>Repairs the first candidate at a station; a player with neither the profession nor a
        /// kit is told how to get repairs instead.</summary>
        public static void RepairFirstAtStation(Player p)
        {
            string msg = RepairKits.RepairFirst(p, out int _);
            if (msg == null) return;
            // The hint appears at most every 2 s, and only when some candidate is not a tool.
            if (!RepairKits.IsSmith(p) && RepairKits.KitCount(p) <= 0 && Time.time > _nextStationHint
                && RepairKits.Candidates(p).Any(i => !RepairKits.IsTool(i)))
            {
                _nextStationHint = Time.time + 2f;
                p.Message(MessageHud.MessageType.Center, NoProfessionText);
                return;
            }
            p.Message(MessageHud.MessageType.Center, msg);
        }
    }
}
