using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Npcs;
using ValheimMMO.World;

namespace ValheimMMO.QuickUi
{
    /// <summary>One player's own numbers at the dummies: the damage they dealt and,
    /// separately, what they healed. A run clears after five seconds of quiet.
    /// Totals only, the numbers are rounded when they go out.</summary>
    public class TrainingMeter
    {
        public const float ResetAfter = 5f;

        public float First = -1f;         // the time of the first counted hit of the run
        public float Last = -1f;          // the time of the latest hit of the run
        public double Total;
        public int Hits;

        public float HFirst = -1f;        // the same for healing received
        public float HLast = -1f;
        public double Heal;
        public int Heals;
        public int Refused;

        /// <summary>The server's one-second window for limiting the rows a client
        /// may report.</summary>
        public float WindowStart;
        public int WindowCount;

        public void AddDamage(float now, float amount)
        {
            // A gap longer than ResetAfter starts a fresh run before this hit is counted: hits at
            // 10 s and then 16 s leave a run starting at 16 s.
            if (Last >= 0f && now - Last > ResetAfter) { ClearDamage(); }
            if (First < 0f) { First = now; }
            Last = now;
            Total += amount;
            Hits++;
        }

        public void AddHeal(float now, float amount)
        {
            if (HLast >= 0f && now - HLast > ResetAfter) { ClearHeal(); }
            if (HFirst < 0f) { HFirst = now; }
            HLast = now;
            Heal += amount;
            Heals++;
        }

        public void ClearDamage() { First = Last = -1f; Total = 0; Hits = 0; }
        public void ClearHeal() { HFirst = HLast = -1f; Heal = 0; Heals = 0; }
        public void Clear() { ClearDamage(); ClearHeal(); }

        /// <summary>Resets a damage or healing run that has been quiet too long.</summary>
        public void Expire(float now)
        {
            if (Last >= 0f && now - Last > ResetAfter) { ClearDamage(); }
            if (HLast >= 0f && now - HLast > ResetAfter) { ClearHeal(); }
        }

        public float Length { get { return First < 0f ? 0f : Last - First; } }
        public float HealLength { get { return HFirst < 0f ? 0f : HLast - HFirst; } }

        /// <summary>Averages over the run, not over one-second windows, so quiet
        /// seconds lower the number the way they lower the actual output. A single
        /// hit is divided by one second rather than by zero.</summary>
        public float Dps
        {
            // 300 damage over 0.5 s divides by 1 and reads 300; over 4 s it reads 75.
            get { return Hits == 0 ? 0f : (float)(Total / Mathf.Max(1f, Length)); }
        }
        public float Hps
        {
            get { return Heals == 0 ? 0f : (float)(Heal / Mathf.Max(1f, HealLength)); }
        }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal point, and the field order is what the reader
        /// splits on. "0.#" drops a trailing zero: 12.0 becomes "12".
        /// </summary>
        public string Encode()
        {
            // total|length|dps|hits|heal|heallength|hps|refused
            return string.Join("|", new[]
            {
                Total.ToString("0.#", CultureInfo.InvariantCulture),
                Length.ToString("0.##", CultureInfo.InvariantCulture),
                Dps.ToString("0.#", CultureInfo.InvariantCulture),
                Hits.ToString(CultureInfo.InvariantCulture),
                Heal.ToString("0.#", CultureInfo.InvariantCulture),
                HealLength.ToString("0.##", CultureInfo.InvariantCulture),
                Hps.ToString("0.#", CultureInfo.InvariantCulture),
                Refused.ToString(CultureInfo.InvariantCulture) });
        }

        public object Describe()
        {
            return new
            {
                total = Math.Round(Total, 1),
                length = Math.Round(Length, 2),
                dps = Math.Round(Dps, 1),
                hits = Hits,
                heal = Math.Round(Heal, 1),
                healLength = Math.Round(HealLength, 2),
                hps = Math.Round(Hps, 1),
                heals = Heals,
                refused = Refused
            };
        }
    }

    /// <summary>The dummies' receiving end. The client reports every hit or heal,
    /// and the server keeps a meter per player. A row has to be reported from
    /// within reach, at a camp, with a bounded amount, and the rows per second are
    /// limited. The readout is a routed RPC back to the one peer it is about.</summary>
    public static class TrainingServer
    {
        public const string HitRpc = "ValheimMMO_TrainHit";
        public const string ResetRpc = "ValheimMMO_TrainReset";
        public const string StateRpc = "ValheimMMO_TrainState";
        public const float MaxReach = 40f;
        public const int MaxPerSecond = 30;

        internal static ConfigEntry<float> MaxHitDamage;
        internal static ConfigEntry<float> MaxHeal;
        internal static ConfigEntry<bool> EnabledCfg;

        public static bool Enabled { get { return EnabledCfg == null || EnabledCfg.Value; } }

        public static void Bind(ConfigFile config)
        {
            EnabledCfg = ServerConfig.Bind(config, "Training", "Enabled", true,
                "Training dummies with a damage and healing meter in the camps. Off: the dummies count nothing and show no readout");
            MaxHitDamage = ServerConfig.Bind(config, "Training", "MaxHitDamage", 5000f,
                "A single hit on a training dummy above this is refused (not counted)");
            MaxHeal = ServerConfig.Bind(config, "Training", "MaxHeal", 5000f,
                "A single heal counted at a training dummy above this is refused");
        }

        private static readonly Dictionary<long, TrainingMeter> Meters =
            new Dictionary<long, TrainingMeter>();
        public static readonly List<string> Log = new List<string>();

        private static ZRoutedRpc _registeredOn;
        private static float _nextPrune;

        public static void Tick()
        {
            // On a client nothing is registered; meters are dropped only once ZNet itself is gone.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null)
            {
                if (ZNet.instance == null) { _registeredOn = null; Meters.Clear(); }
                return;
            }
            if (_registeredOn != ZRoutedRpc.instance)
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<Vector3, float, int>(HitRpc, RPC_Hit);
                _registeredOn.Register(ResetRpc, RPC_Reset);
            }

            // Pruning runs at most every ten seconds. The host's own UID is added to the online
            // set so its meter is kept.
            if (Time.time < _nextPrune) return;
            _nextPrune = Time.time + 10f;
            HashSet<long> online = new HashSet<long>(ZNet.instance.GetPeers().Select(p => p.m_uid))
            {
                ZNet.GetUID()
            };
            foreach (long gone in Meters.Keys.Where(k => !online.Contains(k)).ToList())
            {
                Meters.Remove(gone);
            }
            // Runs also expire here, so a meter resets after quiet even with no new rows.
            foreach (TrainingMeter m in Meters.Values) { m.Expire(Time.time); }
        }

        public static TrainingMeter Meter(long peer)
        {
            if (!Meters.TryGetValue(peer, out TrainingMeter m))
            {
                // A meter is created on first use, so every sender has one, even when its rows are
                // refused, until pruning removes it.
                Meters[peer] = m = new TrainingMeter();
            }
            return m;
        }

        /// <summary>The sender's standing position, or null when no such peer is
        /// known. A remote peer is read from its reference position; the host
        /// from its own character.</summary>
        private static Vector3? PositionOf(long sender)
        {
            if (sender == ZNet.GetUID())
            {
                return Player.m_localPlayer != null ? (Vector3?)Player.m_localPlayer.transform.position : null;
            }
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            return peer == null ? null : (Vector3?)peer.m_refPos;
        }

        /// <summary>Validation and counting, kept apart from the RPC so a test can
        /// feed it a peer and a time directly. Returns null on an accepted hit or
        /// heal, or the reason the row is refused.</summary>
        public static string Count(long sender, Vector3 at, float amount, int kind, float now)
        {
            TrainingMeter meter = Meter(sender);
            string refused = null;

            // Comparisons with NaN are false, so without IsNaN a NaN would pass "amount <= 0f".
            if (float.IsNaN(amount) || float.IsInfinity(amount) || amount <= 0f)
            {
                refused = "amount";
            }
            else if (kind == 0 && amount > MaxHitDamage.Value
                     || kind == 1 && amount > MaxHeal.Value)
            {
                refused = "too much";
            }
            else if (kind != 0 && kind != 1)
            {
                refused = "kind";
            }
            else
            {
                Vector3? pos = PositionOf(sender);
                // Distance is measured in XZ only, so height does not count. The reported point
                // must lie within 40 units of where the sender stands.
                if (pos == null || Utils.DistanceXZ(pos.Value, at) > MaxReach)
                {
                    refused = "too far";
                }
                else if (!Camps.IsInCamp(at))
                {
                    // The dummies stand in the camps.
                    refused = "not at a camp";
                }
            }

            if (refused == null)
            {
                // The window opens at the first accepted row after the last one ran out, and the
                // 31st row inside it is refused. Only rows that pass every other check count
                // toward it.
                if (now - meter.WindowStart >= 1f) { meter.WindowStart = now; meter.WindowCount = 0; }
                if (++meter.WindowCount > MaxPerSecond) { refused = "too fast"; }
            }

            if (refused != null)
            {
                // Clear does not reset Refused, so it keeps counting across runs.
                meter.Refused++;
                Log.Add($"{sender}: {refused} ({amount})");
                if (Log.Count > 40) { Log.RemoveAt(0); }
                return refused;
            }

            if (kind == 0) meter.AddDamage(now, amount);
            else meter.AddHeal(now, amount);
            return null;
        }

        /// <summary>Sends a peer its own meter.</summary>
        private static void Send(long peer)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, StateRpc, Meter(peer).Encode());
        }

        private static void RPC_Hit(long sender, Vector3 at, float amount, int kind)
        {
            if (!Enabled) return;
            // The readout goes back even for a refused row, so the client sees Refused go up.
            Count(sender, at, amount, kind, Time.time);
            Send(sender);
        }

        private static void RPC_Reset(long sender)
        {
            if (!Enabled) return;
            Meter(sender).Clear();
            Send(sender);
        }

        public static object Describe()
        {
            // Runs are expired first, so a quiet run does not show stale numbers.
            foreach (TrainingMeter m in Meters.Values) { m.Expire(Time.time); }
            return new
            {
                meters = Meters.ToDictionary(kv => kv.Key.ToString(), kv => kv.Value.Describe()),
                log = Log.ToArray()
            };
        }
    }
}
