using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Server;

namespace ValheimMMO.Currency
{
    // A daily loop over the economy levers. It may touch how much repair costs
    // (EconomyLevers.RepairCostMult), how much of an auction sale is cut (EconomyRules.CutPercent)
    // and the looted-coin multiplier, each within the caps below. It never moves trash drops,
    // quest gold or any price. `Governor = Advise` logs what it WOULD do, `Auto` applies it.
    public static class EconomyGovernor
    {
        public const float RepairStep = 0.10f;          // at most +0.1 a day...
        public const float RepairMax = 5f;              // ...up to a 500 percent repair bill
        public const int CutStep = 1;                   // at most one cut point a day...
        public const int CutMax = 20;                   // ...up to 20 percent

        // Above +1.5% a week of ACTIVE money supply inflation the loop drains; below 0% it steps
        // back. The middle is a dead band, so the levers do not flap day to day.
        public const double CeilingPct = 1.5;
        public const double FloorPct = 0.0;
        public const double TargetSpend = 0.9;   // fraction of earnings spent
        public const int MinActive = 10;
        public const int WindowDays = 7;
        public const int HistoryDays = 30;
        public const long ActiveSeconds = 900;   // 15 minutes of timed play counts as using the supply
        // The looted-coin lever widens on its own band (DropMargin) once it has moved in a direction.
        public const double DropMargin = 0.25;
        // Wallets below this fraction of target (at non-inflating times) let the coin lever rise.
        public const double WalletLow = 0.3;
        /// <summary>
        /// Inflation is read over 14 days, while the character samples cover 7.
        /// </summary>
        public const int InflationWindowDays = 14;

        public static readonly string[] Modes = { "Off", "Advise", "Auto" };
        public static BepInEx.Configuration.ConfigEntry<string> Mode;
        // the lever's own band: looted coins, never trash, quests or prices
        public static BepInEx.Configuration.ConfigEntry<float> DropMinCfg;
        public static BepInEx.Configuration.ConfigEntry<float> DropMaxCfg;
        public static BepInEx.Configuration.ConfigEntry<float> DropStepCfg;
        // effective only once the config binds (read via the accessors, never assume)
        public static float DropMin
        {
            // The default applies until Bind runs, and the clamp holds even for a bound value.
            get { return Mathf.Clamp(DropMinCfg?.Value ?? 0.7f, 0.3f, 1f); }
        }
        public static float DropMax
        {
            get { return Mathf.Clamp(DropMaxCfg?.Value ?? 1.3f, 1f, 2f); }
        }
        public static float DropStep
        {
            get { return Mathf.Clamp(DropStepCfg?.Value ?? 0.05f, 0.005f, 0.25f); }
        }
        // The worst coin multiplier the lever may ever reach is GovernorDropMax.
        public static float MaxDropMult { get { return DropMax; } }

        public static void Bind(BepInEx.Configuration.ConfigFile config)
        {
            Mode = ServerConfig.BindChoice(config, "Economy", "Governor", "Advise", Modes,
                "Off, Advise or Auto. Once a day the server reads the week's inflation of the ACTIVE money supply and, above +1.5% a week, raises the repair cost multiplier (+0.1 a day, up to 5.0), then the auction cut (+1 point, up to 20%), and lowers the looted coin multiplier one step (GovernorDropStepPerDay, down to GovernorDropMin); below 0% (or with wallets far under target) it steps back, and raises coin up to GovernorDropMax. Only looted coin: never trash, quest gold or prices. Advise only logs and shows it; Auto applies it");
            DropMinCfg = ServerConfig.Bind(config, "Economy", "GovernorDropMin", 0.7f,
                "Lowest looted-coin multiplier the governor may apply (Auto), 0.3-1.0. 0.7 = 70% of the economy.json coin",
                new BepInEx.Configuration.AcceptableValueRange<float>(0.3f, 1f));
            DropMaxCfg = ServerConfig.Bind(config, "Economy", "GovernorDropMax", 1.3f,
                "Highest looted-coin multiplier the governor may apply (Auto), 1.0-2.0. 1.3 = 130% when gold is scarce",
                new BepInEx.Configuration.AcceptableValueRange<float>(1f, 2f));
            DropStepCfg = ServerConfig.Bind(config, "Economy", "GovernorDropStepPerDay", 0.05f,
                "At most this much the looted-coin multiplier moves in one day (0.05 = 5 points)",
                new BepInEx.Configuration.AcceptableValueRange<float>(0.005f, 0.25f));
        }

        // What the governor currently applies (only in Auto; otherwise the "not applied" markers)
        private static string _world;
        public static float AppliedRepair;     // 0 = not applied
        public static int AppliedCut = -1;     // -1 = not applied
        public static float AppliedDrop;       // 0 = not applied
        private static float _notedDrop = 1f;
        // The last coin note shown to the local player.
        public static string LastCoinNote = "";

        public static float EffectiveDropMult
        {
            get { return AppliedDrop > 0f ? AppliedDrop : 1f; }
        }

        /// <summary>
        /// An applied 0 falls back to the economy.json lever.
        /// </summary>
        public static float EffectiveRepairMult
        {
            get { return AppliedRepair > 0f ? AppliedRepair : EconomyLevers.RepairCostMult; }
        }

        public static int EffectiveCutPercent
        {
            // An applied cut of 0 is valid, which is why -1 marks not applied here instead of 0.
            get { return AppliedCut >= 0 ? AppliedCut : EconomyRules.CutPercent; }
        }

        public static State Data = new State();
        /// <summary>
        /// Held until the first walk, so status before then reports no usable signal.
        /// </summary>
        public static Inputs Last = new Inputs { Held = true };

        public class Sample
        {
            public string Name;
            public int Level;
            public long Wallet, Earned, Spent;
            public long Seconds;
        }

        public class Day
        {
            [JsonProperty("day")] public string DayText;
            [JsonProperty("active")] public int Active;
            [JsonProperty("inflation")] public double? Inflation;
            [JsonProperty("wallet")] public double Wallet;
            [JsonProperty("sink")] public double Sink;
            [JsonProperty("score")] public double Score;
            [JsonProperty("suggested")] public float Suggested;
            [JsonProperty("applied")] public float Applied;
            [JsonProperty("cut")] public int Cut;
            [JsonProperty("appliedCut")] public int AppliedCut;
            [JsonProperty("held")] public bool Held;
            [JsonProperty("drop")] public float Drop = 1f;              // the suggested coin mult
            [JsonProperty("appliedDrop")] public float AppliedDrop = 1f;
        }

        public class State
        {
            [JsonProperty("repair")] public float? Repair;          // current suggestion (null = not yet worked out)
            [JsonProperty("cut")] public int? Cut;
            [JsonProperty("drop")] public float? Drop;              // governor suggestion (multiplier)
            [JsonProperty("dropDir")] public int DropDir;           // -1 lowered last, +1 raised, 0 still
            [JsonProperty("frozen")] public bool Frozen;            // stops the daily walk
            [JsonProperty("manualRepair")] public float? Manual;    // set by hand (null = automatic)
            [JsonProperty("manualCut")] public int? ManualCut;      // the cut, set by hand (null = automatic)
            [JsonProperty("lastDay")] public string LastDay = "";
            [JsonProperty("history")] public List<Day> History = new List<Day>();
        }

        public struct Levers
        {
            public float Repair;   // repair cost mult
            public int Cut;        // auction cut percent
            public float Drop;     // looted-coin (creature kill) multiplier
            public int DropDir;    // -1 lowered last, +1 raised, 0 still
        }

        public class Inputs
        {
            public int Active;
            public double? Inflation;             // %/week over the active band (null = unknown)
            public double WalletRatio, SinkRatio;
            public double WalletPressure, SinkPressure, Score;
            public bool Held;                     // signal too thin to move the levers
            public Dictionary<string, double> Bands = new Dictionary<string, double>();
            public Dictionary<string, int> BandCounts = new Dictionary<string, int>();
        }

        public static double Median(List<double> v)
        {
            // Callers rely on 0 for an empty list.
            if (v.Count == 0) return 0;
            // Sorts a copy, so the caller's list keeps its order.
            v = v.OrderBy(x => x).ToList();
            int n = v.Count;
            return n % 2 == 1 ? v[n / 2] : (v[n / 2 - 1] + v[n / 2]) / 2.0;
        }

        // The pressure signals. Median, not mean: one outlier wallet must not move the levers.
        public static Inputs Assess(List<Sample> samples, double? inflation)
        {
            // Counts as active only with at least 900 seconds of play in the window and level 1 or
            // above.
            var active = samples.Where(s => s.Seconds >= ActiveSeconds && s.Level >= 1).ToList();
            var x = new Inputs { Inflation = inflation };
            x.Active = active.Count;
            // Held is set before the signals are worked out, so a held Inputs still carries bands
            // and ratios for the status view.
            x.Held = active.Count < MinActive || !inflation.HasValue;
            if (active.Count == 0) return x;
            var bands = new List<KeyValuePair<double, int>>();
            // Levels are grouped in bands ten wide (MinActive doubles as the width): level 23
            // gives (23-1)/10 = 2, key "21-30".
            foreach (var g in active.GroupBy(s => (Math.Max(1, s.Level) - 1) / MinActive))
            {
                double pos = Median(g.Select(s => (double)s.Wallet / Math.Max(1L, Economy.TargetWallet(s.Level))).ToList());
                string key = (g.Key * MinActive + 1) + "-" + (g.Key * MinActive + MinActive);
                x.Bands[key] = Math.Round(pos, 3);
                x.BandCounts[key] = g.Count();
                bands.Add(new KeyValuePair<double, int>(pos, g.Count()));
            }
            // Count-weighted mean of band medians. Medians 0.5 over 4 characters and 1.5 over 6
            // give (2 + 9) / 10 = 1.1. At least one band exists here, so the divisor is never
            // zero.
            x.WalletRatio = bands.Sum(b => b.Key * b.Value) / bands.Sum(b => b.Value);
            // Median over characters who earned anything. With none it is 0, so SinkPressure
            // saturates at +1.
            x.SinkRatio = Median(active.Where(s => s.Earned > 0).Select(s => (double)s.Spent / s.Earned).ToList());
            // log2 of the ratio clamped to [-1, 1]: 2x target gives +1, 0.5x gives -1, 1x gives 0.
            // The 0.01 floor keeps an empty wallet from reaching log(0).
            x.WalletPressure = Math.Max(-1, Math.Min(1, Math.Log(Math.Max(0.01, x.WalletRatio)) / Math.Log(2)));
            // Spending 0.4 of earnings gives (0.9 - 0.4) / 0.5 = +1. Spending 1.4 gives -1.
            x.SinkPressure = Math.Max(-1, Math.Min(1, (TargetSpend - x.SinkRatio) / 0.5));
            x.Score = (x.WalletPressure + x.SinkPressure) / 2.0;
            return x;
        }

        // One daily walk. `inflation` null means the week was unreadable; the levers then RELAX toward
        // base rather than hold a stale reading. `active` below MinActive relaxes the same way. The walk
        // never goes past the bounds: repair [base..5.0] by 0.1, cut [base..20] by 1.
        public static Levers Next(Levers current, Levers baseLevers, double? inflation, int active, double? walletRatio = null)
        {
            // The coin lever relaxes toward 1.0, bounded by its own band.
            float step = DropStep, dmin = DropMin, dmax = DropMax;
            // A zero Drop, the struct default, is read as 1.0.
            float drop = current.Drop > 0f ? current.Drop : 1f;
            int dir = current.DropDir;
            if (active < MinActive || !inflation.HasValue)
            {
                // Relaxing moves coin one step toward 1.0 without crossing it: 0.8 with step 0.05
                // gives 0.85, 1.02 gives 1.0. Repair and cut snap straight back to base, and
                // DropDir resets.
                drop = drop > 1f ? Mathf.Max(1f, drop - step) : Mathf.Min(1f, drop + step);
                return new Levers { Repair = baseLevers.Repair, Cut = baseLevers.Cut,
                    Drop = (float)Math.Round(drop, 3), DropDir = 0 };
            }
            // Repairs move up to their ceiling first, then the cut.
            float repair = Mathf.Max(baseLevers.Repair, current.Repair);
            int cut = Math.Max(baseLevers.Cut, current.Cut);
            // Wallet relief needs inflation at or under the ceiling and a wallet ratio under 0.3,
            // or under 0.2 once the coin lever was last lowered, so it does not bounce straight
            // back after a drain.
            bool reliefReady = walletRatio.HasValue && inflation.Value <= CeilingPct && walletRatio.Value < WalletLow - (dir < 0 ? 0.1 : 0.0);
            // After coin was last raised (dir +1), lowering it again takes inflation above 1.75
            // rather than 1.5; this is the DropMargin hysteresis.
            bool raiseCoin = inflation.Value > CeilingPct + (dir > 0 ? DropMargin : 0.0);
            // Likewise, after coin was last lowered, raising it takes inflation below -0.25 rather
            // than below 0.
            bool lowerCoin = (inflation.Value < -(dir < 0 ? DropMargin : 0.0)) || reliefReady;
            if (inflation.Value > CeilingPct)
            {
                // The epsilon absorbs float drift, so 4.9 + 0.1 can still reach 5.0.
                if (repair + RepairStep <= RepairMax + 0.0001f) repair += RepairStep;
                else if (cut + CutStep <= CutMax) cut += CutStep;
            }
            else if (inflation.Value < FloorPct)
            {
                // Stepping back undoes the levers in reverse order: the cut first, then repair.
                if (cut > baseLevers.Cut) cut = Math.Max(baseLevers.Cut, cut - CutStep);
                else if (repair > baseLevers.Repair + 0.0001f) repair = Mathf.Max(baseLevers.Repair, repair - RepairStep);
            }
            if (raiseCoin)
            {
                // A drain lowers the coin multiplier and marks dir -1. At dmin nothing moves and
                // dir keeps its old value; the raise branch is skipped too, because it is an else.
                if (drop > dmin + 0.0001f) { drop = Mathf.Max(dmin, drop - step); dir = -1; }
            }
            else if (lowerCoin && drop < dmax - 0.0001f)
            {
                drop = Mathf.Min(dmax, drop + step); dir = 1;
            }
            // The final clamp also pulls a stored drop into a band that was narrowed in config
            // since the last walk.
            return new Levers { Repair = (float)Math.Round(repair, 2), Cut = cut,
                Drop = (float)Math.Round(Mathf.Clamp(drop, dmin, dmax), 3), DropDir = dir };
        }

        // The manual override wins over the suggestion, kept within base and the caps.
        public static Levers Applied(string mode, State s, Levers baseLevers)
        {
            // Outside Auto nothing is applied, and the economy.json levers stand.
            if (!string.Equals(mode, "Auto", StringComparison.OrdinalIgnoreCase)) return baseLevers;
            // Precedence is the manual pin, then the suggestion, then base.
            float raw = s.Manual ?? s.Repair ?? baseLevers.Repair;
            int cut = s.ManualCut ?? s.Cut ?? baseLevers.Cut;
            float drop = s.Drop ?? 1f;
            return new Levers
            {
                Repair = Mathf.Clamp(raw, baseLevers.Repair, Mathf.Max(baseLevers.Repair, RepairMax)),
                Cut = Mathf.Clamp(cut, baseLevers.Cut, Math.Max(baseLevers.Cut, CutMax)),
                Drop = Mathf.Clamp(drop, DropMin, DropMax),
                DropDir = s.DropDir,
            };
        }

        public static Levers Base { get {
            // Read EconomyLevers.RepairCostMult directly: EffectiveRepairMult consults AppliedRepair,
            // which would make this compare the applied mult against itself.
            return new Levers { Repair = EconomyLevers.RepairCostMult, Cut = EconomyRules.CutPercent, Drop = 1f };
        } }

        public static Levers CurrentApplied { get { return Applied(Mode?.Value ?? "Advise", Data, Base); } }

        public static Levers CurrentSuggested { get
        {
            return new Levers
            {
                Repair = Data.Repair ?? Base.Repair,
                Cut = Data.Cut ?? Base.Cut,
                // The suggestion, NOT the clamped apply (Applied() is where the band bites).
                Drop = Data.Drop ?? 1f,
                DropDir = Data.DropDir,
            };
        } }

        // The sentence about the looted coin, or null at the base 100 percent.
        public static string CoinNoteText(float mult)
        {
            // Rounded to whole percent: 0.85 gives "85% ... much gold about", and 0.996 rounds to
            // 100, so no note.
            int pct = Mathf.RoundToInt(mult * 100f);
            if (pct == 100) return null;
            return "Coin from foes: " + pct + "% this week ("
                + (pct < 100 ? "much gold about" : "gold is scarce") + ")";
        }

        // Tells the local player once when the effective looted-coin multiplier changes.
        public static void TickNote()
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            float mult = EffectiveDropMult;
            // Changes under about half a percent are not announced. Starting _notedDrop at 1 keeps
            // the base rate silent at start.
            if (Mathf.Abs(mult - _notedDrop) < 0.0049f) return;
            _notedDrop = mult;
            string note = CoinNoteText(mult) ?? "Coin from foes: back to the usual 100%";
            LastCoinNote = note;
            p.Message(MessageHud.MessageType.TopLeft, note, 0);
        }

        // ---- persistence: economy_governor_<world>.json, atomic, loaded once per world ----
        private static string StatePath()
        {
            string world = ZNet.instance != null ? ZNet.instance.GetWorldName() : null;
            if (string.IsNullOrEmpty(world)) return null;
            // Characters other than letters, digits, '_' and '-' become '_': "My World!" gives
            // "economy_governor_My_World_.json".
            string name = "economy_governor_" + Regex.Replace(world, @"[^A-Za-z0-9_\-]", "_") + ".json";
            return Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, "ValheimMMO"), name);
        }

        private static void LoadState()
        {
            string p = StatePath();
            _world = ZNet.instance?.GetWorldName();
            // Reset before loading, so a failed or missing file leaves fresh state instead of the
            // previous world's.
            Data = new State();
            try
            {
                if (p != null && File.Exists(p))
                {
                    Data = AtomicFile.Load(p, "EconomyGovernor", s => JsonConvert.DeserializeObject<State>(s)) ?? new State();
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Economy governor: unreadable state: {ex.Message}");
            }

            // Recompute what is applied from the loaded state.
            PushApplied();
        }

        private static void SaveState()
        {
            string p = StatePath();
            if (p == null) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(p));
                AtomicFile.WriteAllText(p, JsonConvert.SerializeObject(Data, Formatting.Indented));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Economy governor: could not save: {ex.Message}");
            }
        }

        // Record what the governor applies (only in Auto) and notify the creature rewards on change.
        public static void PushApplied()
        {
            bool auto = string.Equals(Mode?.Value ?? "Advise", "Auto", StringComparison.OrdinalIgnoreCase);
            var applied = CurrentApplied;
            // 0 and -1 are the not-applied markers read by the Effective* properties.
            float newRepair = auto ? applied.Repair : 0f;
            int newCut = auto ? applied.Cut : -1;
            float newDrop = auto ? applied.Drop : 0f;
            // Creature rewards are notified only on an actual change, not on every minute poll.
            if (Mathf.Abs(AppliedRepair - newRepair) > 0.0001f || AppliedCut != newCut || Mathf.Abs(AppliedDrop - newDrop) > 0.0001f)
            {
                AppliedRepair = newRepair;
                AppliedCut = newCut;
                AppliedDrop = newDrop;
                // Every creature reward recomputes off this, so the new rate is live
                // the next time anything dies.
                CreatureCoins.Changed();
            }
        }

        // ---- the daily tick: polled once a minute, the walk itself runs once per UTC day ----
        private static float _nextCheck;
        public static void Tick()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (Time.time < _nextCheck) return; // cheap poll; the walk itself is once per day
            _nextCheck = Time.time + 60f;
            if (string.IsNullOrEmpty(ZNet.instance.GetWorldName())) return; // world not loaded yet
            // A world change reloads state, so one world's levers never carry into another.
            if (_world != ZNet.instance.GetWorldName()) LoadState();
            if (Mode == null) return; // config not bound yet; nothing to decide against
            PushApplied(); // a config edit lands without waiting for the next daily walk
            string today = DateTime.UtcNow.ToString("yyyy-MM-dd");
            // Off skips the walk but leaves LastDay alone, so switching back on walks the same
            // day. PushApplied above has already cleared the applied values.
            if (Data.LastDay != today && !string.Equals(Mode.Value, "Off", StringComparison.OrdinalIgnoreCase))
            {
                RunDay(today);
            }
        }

        // Who was using the economy in the last week, from the save timeline. Admins are excluded
        // because their wallets hold what they created.
        public static List<Sample> CollectSamples()
        {
            var samples = new List<Sample>();
            var entries = AntiCheatTimeline.SaveLines(WindowDays);
            // Characters are matched by name case-insensitively.
            foreach (var g in entries.GroupBy(e => e.N, StringComparer.OrdinalIgnoreCase))
            {
                var c = CharacterServer.ByName(g.Key);
                if (c == null || c.Gm) continue;
                // Entries are in time order, so the last one supplies the current level and
                // wallet.
                var days = g.OrderBy(e => e.T).ToList();
                var last = days[days.Count - 1];
                samples.Add(new Sample
                {
                    Name = c.Name, Level = last.Lv, Wallet = last.G,
                    Earned = days.Sum(e => Math.Max(0, e.Dg)),
                    Spent = days.Sum(e => Math.Max(0, -e.Dg)),
                    Seconds = days.Sum(e => e.S),
                });
            }
            return samples;
        }

        public static Day RunDay(string today, List<Sample> samples = null, double? inflation = null, bool inflationGiven = false)
        {
            // The inflation of the ACTIVE money supply.
            double? inf = inflationGiven ? inflation : EconomyTelemetry.ActiveInflation(null, null, 0, InflationWindowDays).PctPerWeek;
            var x = Assess(samples ?? CollectSamples(), inf);
            Last = x;
            var sugg = CurrentSuggested;
            var baseLevers = Base;
            Levers newly;
            // The walk also runs when frozen if the signal is held, so a frozen governor with too
            // few active characters or unknown inflation still relaxes repair and cut back to base
            // and steps coin toward 1.0.
            if (!Data.Frozen || x.Held) // frozen: read and report, never move
            {
                newly = Next(sugg, baseLevers, x.Inflation, x.Active, x.Active > 0 ? x.WalletRatio : null);
                Data.Repair = newly.Repair;
                Data.Cut = newly.Cut;
                Data.Drop = newly.Drop;
                Data.DropDir = newly.DropDir;
            }
            // LastDay is set even when frozen, so the walk still runs only once per UTC day.
            Data.LastDay = today;
            PushApplied();
            // Read back after the walk. When frozen and not held, this equals the suggestion from
            // before the walk.
            newly = CurrentSuggested;
            var applied = CurrentApplied;
            var day = new Day
            {
                DayText = today, Active = x.Active,
                Inflation = x.Inflation.HasValue ? Math.Round(x.Inflation.Value, 3) : null,
                Wallet = Math.Round(x.WalletRatio, 3), Sink = Math.Round(x.SinkRatio, 3), Score = Math.Round(x.Score, 3),
                Suggested = newly.Repair, Cut = newly.Cut,
                Applied = applied.Repair, AppliedCut = applied.Cut,
                Held = x.Held, Drop = newly.Drop, AppliedDrop = applied.Drop
            };
            // A second run on the same day, for example through evaluate, replaces that day's
            // entry instead of adding one.
            Data.History.RemoveAll(d => d.DayText == today);
            Data.History.Add(day);
            while (Data.History.Count > HistoryDays) Data.History.RemoveAt(0);
            SaveState();
            Plugin.Log.LogInfo($"Economy governor ({Mode?.Value}): {x.Active} active characters, active-supply inflation " + (x.Inflation.HasValue ? $"{x.Inflation.Value:+0.00;-0.00}%/week" : "unknown")
                + $", wallet {x.WalletRatio:0.00}x target, spent/earned {x.SinkRatio:0.00}" + (x.Held ? " (held: back to the economy.json levers)" : "")
                + $", suggested repairs x{sugg.Repair:0.00} -> x{newly.Repair:0.00}, cut {sugg.Cut}% -> {newly.Cut}%, applied x{applied.Repair:0.00} / {applied.Cut}%, coin drops {sugg.Drop:0.00} -> {newly.Drop:0.00}, applied {applied.Drop:0.00}");
            return day;
        }

        // ---- the admin surface: what it did, what it suggests, and the signal behind both ----
        public static object Health()
        {
            var sugg = CurrentSuggested;
            var app = CurrentApplied;
            return new
            {
                mode = Mode?.Value ?? "Advise", frozen = Data.Frozen,
                manualRepair = Data.Manual, manualCut = Data.ManualCut,
                suggestedRepair = sugg.Repair, appliedRepair = app.Repair,
                suggestedCut = sugg.Cut, appliedCut = app.Cut, suggestedDrop = sugg.Drop, appliedDrop = app.Drop,
                dropMin = DropMin, dropMax = DropMax, dropStep = DropStep,
                dropMargin = DropMargin, walletLoBand = WalletLow,
                baseRepair = Base.Repair, baseCut = Base.Cut,
                maxRepair = RepairMax, maxCut = CutMax, stepPerDay = RepairStep, cutStepPerDay = CutStep,
                ceilingPct = CeilingPct, floorPct = FloorPct,
                effect = "repair cost, auction cut and looted coin (bounded); never trash, quest gold or prices",
                lastDay = Data.LastDay, minActive = MinActive, windowDays = WindowDays,
                last = new { Last.Active, Last.Inflation, Wallet = Math.Round(Last.WalletRatio, 3), Sink = Math.Round(Last.SinkRatio, 3),
                             WalletPressure = Math.Round(Last.WalletPressure, 3), SinkPressure = Math.Round(Last.SinkPressure, 3),
                             Score = Math.Round(Last.Score, 3), Last.Held, Last.Bands, Last.BandCounts },
                history = Data.History
            };
        }

        // Operator overrides: the mode (persisted to config), the daily walk (freeze), pinning the
        // repair mult or the cut by hand, and resetting the coin walk. `evaluate` forces a walk now.
        public static object Set(string mode, bool? freeze, float? manual, bool clearManual, bool evaluate, int? manualCut = null, bool clearManualCut = false, bool resetDrop = false)
        {
            if (mode != null)
            {
                // Matched case-insensitively, then stored in its canonical spelling.
                var canon = Array.Find(Modes, x => string.Equals(x, mode, StringComparison.OrdinalIgnoreCase));
                if (canon == null) throw new ArgumentException("mode must be Off, Advise or Auto");
                // Before Bind there is no entry to hold the mode, so the requested mode is
                // dropped.
                if (Mode != null) Mode.Value = canon;
            }
            if (freeze.HasValue) Data.Frozen = freeze.Value;
            var baseLevers = Base;
            // Clearing takes precedence over a value passed in the same call.
            if (clearManual) Data.Manual = null;
            else if (manual.HasValue)
            {
                // Inclusive range, from the current base up to 5.0.
                if (manual.Value < baseLevers.Repair || manual.Value > RepairMax)
                    throw new ArgumentException($"manual (repair multiplier) must be {baseLevers.Repair:0.00}-{RepairMax:0.00}");
                Data.Manual = manual.Value;
            }
            if (clearManualCut) Data.ManualCut = null;
            else if (manualCut.HasValue)
            {
                if (manualCut.Value < baseLevers.Cut || manualCut.Value > CutMax)
                    throw new ArgumentException($"manualCut must be {baseLevers.Cut}-{CutMax}");
                Data.ManualCut = manualCut.Value;
            }
            // Clear the coin walk; the suggestion returns to 1.0.
            if (resetDrop) { Data.Drop = null; Data.DropDir = 0; }
            // Forces a walk even if one already ran today, and even in Off mode. RunDay saves
            // state itself.
            if (evaluate) RunDay(DateTime.UtcNow.ToString("yyyy-MM-dd"));
            else SaveState();
            // Needed on the save-only path so a new pin or mode is applied at once.
            PushApplied();
            return Health();
        }
    }
}
