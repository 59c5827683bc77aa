using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Social;

namespace ValheimMMO.Server.Visit
{
    /// <summary>
    /// Carries a travelling player's stat bars and status effects from one host to the next.
    ///
    /// Received values are checked against the local status-effect database: unknown effects and the mod's own are dropped,
    /// remaining times are capped at each effect's own duration, and burning and poison are capped in time and damage.
    /// What is remembered is handed to the next host with the time that has passed already taken off.
    /// </summary>
    public static class VisitCarry
    {
        /// <summary>
        /// At most this many effects are kept for a player; further rows in a packet are refused.
        /// </summary>
        private const int MaxEffects = 40;
        private const float DotMaxSeconds = 180f; // longest a burn or a poisoning may still run
        private const float DotMaxDamage = 5000f;
        private const float MaxBars = 100000f;
        /// <summary>
        /// Values older than this many seconds are no longer exported.
        /// </summary>
        private const long KeepSeconds = 900;

        static void Note(string line)
        {
            Log.Add(string.Format("{0:HH:mm:ss} {1}", DateTime.UtcNow, line));
            if (Log.Count > 60) Log.RemoveAt(0);
            Visits.Note("carry: " + line);
        }

        // How long an effect may still last, or 0 when it is unknown here or one of the mod's own.
        // Burning and poison are marked as damage over time and get a fixed cap.
        static float MaxLeft(int hash, out bool dot)
        {
            dot = false;
            StatusEffect s = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(hash) : null;
            // Unknown hashes, and every effect while the database is not loaded, return 0 and are
            // refused. An effect whose own duration is 0 or less is refused too.
            if (s == null || s.name.StartsWith("ValheimMMO_", StringComparison.Ordinal)) return 0;
            if (s is SE_Burning || s is SE_Poison) { dot = true; return DotMaxSeconds; }
            return Mathf.Max(0, s.m_ttl);
        }

        class Effect { public string Name; public int Hash; public float Left, Damage; }

        class Data
        {
            public long At;
            public float Hp = -1, Stamina = -1, Mana = -1; // -1 when unknown
            public readonly List<Effect> Effects = new List<Effect>();
        }

        static readonly Dictionary<string, Data> ByName = new Dictionary<string, Data>(StringComparer.OrdinalIgnoreCase);
        public static readonly List<string> Log = new List<string>();

        // Checks an incoming packet and remembers what passes under the player's name.
        internal static void Receive(string name, JObject a)
        {
            Data d = new Data {At = Visits.Now};
            int refused = 0;
            // A missing array counts as empty. At most 80 rows are looked at, and rows that are
            // not objects are skipped.
            foreach (JObject row in (a["effects"] as JArray ?? new JArray()).OfType<JObject>().Take(80))
            {
                int h = (int?)row["hash"] ?? 0;
                float left = (float?)row["left"] ?? 0f;
                bool dot;
                float limit = MaxLeft(h, out dot);
                // NaN is tested on its own because the comparison with 0.5 does not catch it.
                if (limit <= 0 || left <= 0.5f || float.IsNaN(left)) { refused++; continue; }
                // For a repeated hash the first row wins.
                if (d.Effects.Count >= MaxEffects || d.Effects.Any(x => x.Hash == h)) { refused++; continue; }
                // The lookup cannot be null here, since a limit above 0 needs a found effect.
                // Example: a burn sent with 600 s left and 9000 damage is kept at 180 s and 5000.
                float dmg = (float?)row["damage"] ?? 0f;
                d.Effects.Add(new Effect {Hash = h, Name = ObjectDB.instance.GetStatusEffect(h).name,
                    Left = Mathf.Min(left, limit), Damage = dot && !float.IsNaN(dmg) ? Mathf.Clamp(dmg, 0, DotMaxDamage) : 0});
            }
            d.Hp = Bar(a["hp"]); d.Stamina = Bar(a["stamina"]); d.Mana = Bar(a["mana"]);
            // Replaces anything already remembered under the same name, matched without case.
            ByName[name] = d;
            Note(name + ": " + d.Effects.Count + " effects kept, " + refused + " refused");
        }

        static float Bar(Newtonsoft.Json.Linq.JToken t)
        {
            float f = (float?)t ?? -1f;
            // Missing, negative or NaN means unknown (-1). Anything larger is capped at 100000.
            return float.IsNaN(f) || f < 0 ? -1 : Mathf.Min(f, MaxBars);
        }

        // For the archive and for the save. Null when there is nothing worth keeping.
        public static JObject Export(string name)
        {
            Data d;
            // Example: values taken at 1000 and exported at 1950 are 950 s old and give null.
            if (!ByName.TryGetValue(name, out d) || Visits.Now - d.At > KeepSeconds) return null;
            return new JObject
            {
                ["at"] = d.At, ["hp"] = d.Hp, ["stamina"] = d.Stamina, ["mana"] = d.Mana,
                ["effects"] = new JArray(d.Effects.Select(e => (object)new JObject
                {
                    ["hash"] = e.Hash, ["name"] = e.Name, ["left"] = e.Left, ["damage"] = e.Damage
                }).ToArray())
            };
        }

        // Back into memory, keeping the time the values were taken so that the time passed since then is counted.
        public static void Import(string name, JObject j)
        {
            if (j == null) return;
            long at = (long?)j["at"] ?? 0;
            if (at <= 0) return;
            JObject packet = new JObject { ["hp"] = j["hp"], ["stamina"] = j["stamina"], ["mana"] = j["mana"], ["effects"] = j["effects"] };
            // Receive stamps the current time, so the saved time is put back afterwards. In the
            // other order, the time spent in the save would not be counted.
            Receive(name, packet);
            Data d;
            if (ByName.TryGetValue(name, out d)) d.At = at;
        }

        public static void Forget(string name) { ByName.Remove(name); }

        internal static void Give(long peer, string name)
        {
            // With nothing remembered the packet still goes out, with no bars and no effects.
            JObject o = new JObject {["effects"] = new JArray()};
            Data d;
            if (ByName.TryGetValue(name, out d))
            {
                // Removed before sending, so the values are handed on only once. A second call
                // sends no effects.
                ByName.Remove(name);
                long gone = Math.Max(0, Visits.Now - d.At); // seconds passed since the values were taken; taken off every effect
                o["hp"]      = d.Hp;
                o["stamina"] = d.Stamina;
                o["mana"]    = d.Mana;
                o["gone"]    = gone;
                // Example: 120 s left with 30 s gone sends 90 s. 30.4 s left sends nothing, in
                // line with the next host refusing 0.5 s or less.
                o["effects"] = new JArray(d.Effects.Where(e => e.Left - gone > 0.5f).Select(e => (object)new JObject
                {
                    ["hash"] = e.Hash, ["name"] = e.Name, ["left"] = e.Left - gone, ["damage"] = e.Damage
                }).ToArray());
                Note(name + ": " + ((JArray)o["effects"]).Count + " effects handed back after " + gone + " s");
            }
            Visits.Send(peer, "carry", o);
        }

        public static object State()
        {
            return new { remembered = ByName.Keys.ToArray(), log = Log.Skip(Math.Max(0, Log.Count - 20)).ToArray() };
        }
    }
}
