using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Raids;

namespace ValheimMMO.Progression
{
    // Kills looped at one spot pay less: after FreeKills kills within Radius in the
    // rolling window, the reward factor steps down to a floor and recovers as the
    // window slides.
    public static class SpawnerFatigue
    {
        // Three steps, then the floor.
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<int> FreeKills;
        public static ConfigEntry<float> WindowMinutes;

        public const float Radius = 30f;
        public const float Floor = 0.10f;
        /// <summary>
        /// With free = 12: prior kills 0–11 pay 1.0; the 13th kill pays 0.75, then 0.5 and 0.25,
        /// and from the 16th on, 0.10.
        /// </summary>
        public static readonly float[] Steps = { 0.75f, 0.5f, 0.25f };
        public const string Hint = "This spot is picked clean for now: move on for full rewards.";

        private class Spot
        {
            public Vector3 Pos;
            public readonly List<float> Times = new List<float>();
        }
        private static readonly List<Spot> Spots = new List<Spot>();
        private static string _character;
        private static bool _hinted;

        public static void Bind(ConfigFile config)
        {
            Enabled = ServerConfig.Bind(config, "Progression", "SpawnerFatigue", true,
                "Camping one spot (a nest, a spawner) pays less: after FatigueFreeKills credited kills within 30 m in the window, XP, copper and loot rolls drop to 75%, 50%, 25% and 10%, and recover as the window slides. Bosses, dungeons, raids and quest kills are exempt");
            FreeKills = ServerConfig.Bind(config, "Progression", "FatigueFreeKills", 12,
                "Kills at one spot that pay in full before spawner fatigue starts");
            WindowMinutes = ServerConfig.Bind(config, "Progression", "FatigueWindowMinutes", 10f,
                "The rolling window of spawner fatigue, in minutes");
        }

        // Test seam: the curve without clocks or a character.
        public static float Curve(int prior, int free)
        {
            if (prior < free)
                return 1f;
            int step = prior - free;
            return step >= Steps.Length ? Floor : Steps[step];
        }

        // True for kills fatigue never applies to.
        public static bool Exempt(Player me, KillInfo info)
        {
            // Kills more than 1000 m up are always exempt.
            if (info.Boss || info.Dungeon || info.Position.y > 1000f)
                return true;
            // Any kill inside a raid area is exempt.
            if (RaidDefs.Find(info.Position, out var _, out int _))
                return true;
            return QuestNeeds(me, info);
        }

        // Kills that still count toward an active quest objective are exempt.
        private static bool QuestNeeds(Player me, KillInfo info)
        {
            var active = Quests.QuestState.Get(me).Active;
            foreach (var kv in active)
            {
                Quests.QuestDef def = Quests.QuestManager.Get(kv.Key);
                if (def == null)
                    continue;
                // Bound by both lengths so a quest edited after acceptance cannot index past its
                // progress array.
                for (int i = 0; i < def.objectives.Count && i < kv.Value.Length; i++)
                {
                    var obj = def.objectives[i];
                    if (obj.type == "kill" && kv.Value[i] < obj.count
                        && Quests.QuestManager.KillMatches(obj.target, info.Prefab, info.Name))
                        return true;
                }
            }
            return false;
        }

        // Called once per accounted kill; returns the reward factor.
        public static float Register(Player me, KillInfo info)
        {
            float factor = 1f;
            if (Enabled != null && Enabled.Value && !Exempt(me, info))
                factor = Apply(me.GetPlayerName(), info.Position, Time.time,
                    FreeKills?.Value ?? 8, (WindowMinutes?.Value ?? 10f) * 60f);
            LastFactor = factor;
            if (factor < 1f)
            {
                LastNote = info.Prefab + ": x" + factor.ToString("0.00");
                // The hint shows once per character until Reset or a character switch.
                if (!_hinted)
                {
                    _hinted = true;
                    me.Message(MessageHud.MessageType.TopLeft, Hint, 0, null);
                }
            }
            else
            {
                LastNote = info.Prefab + ": full";
            }
            return factor;
        }

        // Test seam: now = Time.time. Expires old kills, finds the nearest spot within
        // Radius (else a new spot), returns this kill's factor and records it.
        public static float Apply(string character, Vector3 pos, float now, int free, float window)
        {
            // Spots belong to one character name; switching clears them and re-arms the hint.
            if (character != _character)
            {
                _character = character;
                Spots.Clear();
                _hinted = false;
            }
            // Expire before counting so only kills inside the window weigh. A kill exactly one
            // window old still counts.
            Spots.RemoveAll(s =>
            {
                s.Times.RemoveAll(t => now - t > window);
                return s.Times.Count == 0;
            });
            Spot spot = null;
            // Starting at Radius with <= means a kill exactly 30 m away joins the nearest spot. A
            // spot keeps its first kill's position and never drifts.
            float best = Radius;
            foreach (Spot s in Spots)
            {
                float d = Utils.DistanceXZ(s.Pos, pos);
                if (d <= best)
                {
                    best = d;
                    spot = s;
                }
            }
            if (spot == null)
            {
                spot = new Spot { Pos = pos };
                Spots.Add(spot);
            }
            // The factor uses kills before this one; only then is this kill recorded.
            float factor = Curve(spot.Times.Count, free);
            spot.Times.Add(now);
            return factor;
        }

        // Forgets all spots, the character and the notice.
        public static void Reset()
        {
            Spots.Clear();
            _character = null;
            _hinted = false;
            LastFactor = 1f;
            LastNote = "";
        }

        // Whether the warning notice fired.
        public static bool Hinted => _hinted;

        // Last kill's factor and note.
        public static float LastFactor = 1f;
        public static string LastNote = "";
    }
}
