using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Core;

namespace ValheimMMO.Classes
{
    /// <summary>
    /// What effect and sound each stage of an ability plays, as data. The registry never says "make this burn"; it says
    /// "cast here, small burst there, persist there", and this maps those words to prefabs.
    ///
    /// Every stage names the effects it uses, so two abilities stop sharing, and which effect plays can be changed without touching an ability.
    /// </summary>
    public static class SpellFxData
    {
        /// <summary>
        /// Every value is nullable so that null can mean "take it from the template" when stages
        /// are merged.
        /// </summary>
        public class Stage
        {
            public string Anim;        // animator state(s) to play
            public float? AnimTime;    // seconds into the clip
            public string[] Fx;        // effect prefab names
            public string[] Sfx;       // SFX prefab names
            public string At;          // caster | target | between | along | orbit
            public string Tint;        // #rrggbb
            public float? Scale;
            public float? Life;        // how long the effect plays, seconds
            public float? Every;       // repeat interval, for persisting effects
            public float? Delay;       // seconds after the phase starts
            public int? Scatter;
            public float? Radius;
            public float? Shake;       // camera shake where it lands
            public bool? Flash;        // whether hits flash a colour
            public bool? Light;        // whether the effect's point light is kept
            public float? Sigil;
            public bool? Beam;
            public bool? Replace;
            public float? Volume;      // 0..1, over the loaded clip's own level
            public float? Duration; // how long the thing physically lasts, seconds
            public string[] Arrive;     // projectile landing
            public string[] Trail;      // effects that ride with a held bolt
            public float? TrailEvery;  // how often the trail is repositioned, seconds
            public bool? Hide;         // hide the weapon while the ball is held
            public string[] ArriveSfx;  // plays at the landing spot
            // Movement ability only.
            public bool? Streak;   // a speed-line streak from start to end that fades
            public float? Fov;     // FOV change at the launch moment, degrees
            public float? Lean;    // forward body lean during the leap, degrees
            public float? Hop;     // extra upward arc, metres
            public float? Ring;    // hit ring on impact, metres
            public string Carry;   // effect prefab that follows the player along the way
            public float? Alpha;  // ground stage: material opacity
            public int? Max;  // ground stage: cap on simultaneous patches
            public bool? Additive;  // ground stage: additive pass
        }

        // Field names are capitalised and visible to Newtonsoft, so Stage and File mirror the spellfx.json shape; the PascalCase is deliberate.
        public class Entry
        {
            public string Use;              // a template by name
            public string Class;
            public string Color;
            public Stage Cast, Release, Travel, Impact, Burst, Tick, Persist, Ground,
                         Blink, Lunge, Leap, Afterimage;  // movement abilities only
        }

        /// <summary>Which movement-ability stage a definition uses.</summary>
        public static Stage MoveOf(Entry e, out string kind)
        {
            kind = null;
            if (e == null) return null;
            // When an entry sets several movement stages, blink wins over lunge, and lunge over
            // leap.
            if (e.Blink != null) { kind = "blink"; return e.Blink; }
            if (e.Lunge != null) { kind = "lunge"; return e.Lunge; }
            if (e.Leap != null) { kind = "leap"; return e.Leap; }
            return null;
        }

        public class File
        {
            public int Version;
            public Dictionary<string, string> Colors = new Dictionary<string, string>();
            public Dictionary<string, Stage> Elements = new Dictionary<string, Stage>();
            public Dictionary<string, Entry> Templates = new Dictionary<string, Entry>();
            public Dictionary<string, Entry> Abilities = new Dictionary<string, Entry>();
        }

        /// <summary>Every effect name a definition names, so the prefab resolver can check each one a cast would otherwise skip silently.</summary>
        public class Ref
        {
            public string Ability;        // ability name, or element:fire
            public string Stage; // cast | release | travel | impact | burst | tick | persist | ground | blink | lunge | leap | afterimage
            public string Reference;       // effect or sound prefab name
        }

        /// <summary>
        /// Every name here must have a case in StageOf, or its stage is never reported.
        /// </summary>
        public static readonly string[] StageNames = { "cast", "release", "travel", "impact", "burst", "tick", "persist", "ground", "blink", "lunge", "leap", "afterimage" };
        public static readonly string[] MoveStages = { "blink", "lunge", "leap" };

        public static File Data
        {
            get
            {
                // The file is loaded lazily on first access.
                if (_file == null) Load();
                return _file;
            }
        }
        private static File _file;
        private static readonly Dictionary<string, Entry> Resolved = new Dictionary<string, Entry>();

        public static readonly List<string> Problems = new List<string>();
        /// <summary>
        /// The file sits next to the plugin assembly. A null directory falls back to a bare file
        /// name.
        /// </summary>
        public static string OverridePath => Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? "", "spellfx.json");

        public static void Load()
        {
            // Clearing the cache here lets a reload take effect for abilities that were already
            // resolved.
            Resolved.Clear();
            Problems.Clear();
            try
            {
                string text = DataFiles.Text(OverridePath);
                // A missing file, a file that deserializes to null, or a parse error all leave an
                // empty File. After Load, _file is never null.
                _file = text == null ? new File() : JsonConvert.DeserializeObject<File>(text) ?? new File();
                if (text == null) Problems.Add("spellfx.json not found");
            }
            catch (Exception e)
            {
                _file = new File();
                Problems.Add("spellfx.json: " + e.Message);
            }
            foreach (var p in Problems) Plugin.Log.LogWarning("SpellFx: " + p);
        }

        /// <summary>Resolve an ability, following 'use' to a template, with fields the ability sets taking precedence per stage.</summary>
        public static Entry For(string ability)
        {
            // Null or empty names return early, before they can be used as a dictionary key.
            if (string.IsNullOrEmpty(ability)) return null;
            if (Resolved.TryGetValue(ability, out var hit)) return hit;
            Data.Abilities.TryGetValue(ability, out var raw);
            // A missing ability is cached as null too, so it is only looked up again after Load
            // clears the cache.
            return Resolved[ability] = raw == null ? null : Merge(raw, 0);
        }

        public static Stage StageOf(Entry e, string stage)
        {
            if (e == null) return null;
            switch (stage)
            {
                case "cast": return e.Cast;
                case "release": return e.Release;
                case "travel": return e.Travel;
                case "impact": return e.Impact;
                case "burst": return e.Burst;
                case "tick": return e.Tick;
                case "persist": return e.Persist;
                case "ground": return e.Ground;
                case "blink": return e.Blink;
                case "lunge": return e.Lunge;
                case "leap": return e.Leap;
                case "afterimage": return e.Afterimage;
                default: return null;
            }
        }

        private static Entry Merge(Entry e, int depth)
        {
            Entry def = null;
            // At most four template levels are followed, which also stops a template that uses
            // itself or loops through others. The template reached at depth 4 is taken as it
            // stands. An unknown template name is ignored.
            if (!string.IsNullOrEmpty(e.Use) && depth < 4 && Data.Templates.TryGetValue(e.Use, out var t)) def = Merge(t, depth + 1);
            // With no template, the loaded entry itself is returned and cached, not a copy.
            if (def == null) return e;
            // The merged entry has no Use, and the ability's own Class and Color win over the
            // template's.
            return new Entry
            {
                Class = e.Class ?? def.Class,
                Color = e.Color ?? def.Color,
                Cast = Merge(e.Cast, def.Cast), Release = Merge(e.Release, def.Release), Travel = Merge(e.Travel, def.Travel),
                Impact = Merge(e.Impact, def.Impact), Burst = Merge(e.Burst, def.Burst), Tick = Merge(e.Tick, def.Tick),
                Persist = Merge(e.Persist, def.Persist), Ground = Merge(e.Ground, def.Ground),
                Blink = Merge(e.Blink, def.Blink), Lunge = Merge(e.Lunge, def.Lunge), Leap = Merge(e.Leap, def.Leap),
                Afterimage = Merge(e.Afterimage, def.Afterimage),
            };
        }

        private static Stage Merge(Stage s, Stage b)
        {
            // When only one side sets a stage, that stage object is shared as is. Arrays are
            // replaced whole: an ability's Fx hides the template's Fx rather than adding to it.
            if (s == null || b == null) return s ?? b;
            return new Stage
            {
                Anim = s.Anim ?? b.Anim,
                AnimTime = s.AnimTime ?? b.AnimTime,
                Fx = s.Fx ?? b.Fx,
                Sfx = s.Sfx ?? b.Sfx,
                At = s.At ?? b.At,
                Tint = s.Tint ?? b.Tint,
                Scale = s.Scale ?? b.Scale,
                Life = s.Life ?? b.Life,
                Every = s.Every ?? b.Every,
                Delay = s.Delay ?? b.Delay,
                Scatter = s.Scatter ?? b.Scatter,
                Radius = s.Radius ?? b.Radius,
                Shake = s.Shake ?? b.Shake,
                Flash = s.Flash ?? b.Flash,
                Light = s.Light ?? b.Light,
                Sigil = s.Sigil ?? b.Sigil,
                Beam = s.Beam ?? b.Beam,
                Replace = s.Replace ?? b.Replace,
                Volume = s.Volume ?? b.Volume,
                Duration = s.Duration ?? b.Duration,
                Arrive = s.Arrive ?? b.Arrive,
                ArriveSfx = s.ArriveSfx ?? b.ArriveSfx,
                Trail = s.Trail ?? b.Trail,
                TrailEvery = s.TrailEvery ?? b.TrailEvery,
                Hide = s.Hide ?? b.Hide,
                Streak = s.Streak ?? b.Streak,
                Fov = s.Fov ?? b.Fov,
                Lean = s.Lean ?? b.Lean,
                Hop = s.Hop ?? b.Hop,
                Ring = s.Ring ?? b.Ring,
                Carry = s.Carry ?? b.Carry,
                Alpha = s.Alpha ?? b.Alpha,
                Max = s.Max ?? b.Max,
                Additive = s.Additive ?? b.Additive,
            };
        }

        public static Color Color(string text, Color fallback)
        {
            if (string.IsNullOrEmpty(text)) return fallback;
            // "$name" is looked up in Colors. An unknown name stays as written, fails to parse and
            // yields the fallback.
            if (text.StartsWith("$", StringComparison.Ordinal) && Data.Colors.TryGetValue(text.Substring(1), out string named)) text = named;
            return !ColorUtility.TryParseHtmlString(text, out var c) ? fallback : c;
        }

        /// <summary>Every effect and sound name this register refers to, keyed for reporting.</summary>
        public static IEnumerable<Ref> AllRefs()
        {
            foreach (var kv in Data.Abilities)
            {
                // Resolved entries are used, so names inherited from templates are reported under
                // each ability. Duplicates are not removed.
                var e = For(kv.Key);
                foreach (var stage in StageNames)
                {
                    var s = StageOf(e, stage);
                    if (s == null) continue;
                    foreach (var r in Concat(s.Fx, s.Sfx, s.Arrive, s.ArriveSfx, s.Trail)) yield return new Ref { Ability = kv.Key, Stage = stage, Reference = r };
                }
            }
            // Element names are all reported under the impact stage.
            foreach (var kv in Data.Elements)
                foreach (var r in Concat(kv.Value.Fx, kv.Value.Sfx))
                    yield return new Ref { Ability = "element:" + kv.Key, Stage = "impact", Reference = r };
        }

        /// <summary>
        /// Null arrays are skipped, so a stage that sets only some lists still reports the others.
        /// </summary>
        private static IEnumerable<string> Concat(params string[][] arrays)
        {
            foreach (var a in arrays)
                if (a != null) foreach (var s in a)
                    yield return s;
        }
    }
}
