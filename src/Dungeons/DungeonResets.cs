using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using ValheimMMO.Core;
using ValheimMMO.Currency;
using ValheimMMO.Server;

using Paths = BepInEx.Paths;

namespace ValheimMMO.Dungeons
{
    /// <summary>
    /// The per-account throttle on dungeon resets. Each authorised entry into a new dungeon copy stamps a start on the
    /// account of every member taking part. At most <see cref="EconomyLevers.ResetsPerWindow"/> stamps count in any
    /// one <see cref="EconomyLevers.ResetWindowMinutes"/>: an entry past that is refused with the minutes remaining.
    /// <para>
    /// State is per-world flat JSON in the ValheimMMO config folder, account to the start times of its live stamps,
    /// pruned on read. A create that could not happen returns its stamps (<see cref="Unrecord"/>).
    /// Serverside only; loaded once per world.
    /// </para>
    /// </summary>
    public static class DungeonResets
    {
        private static Dictionary<string, List<long>> _starts = new Dictionary<string, List<long>>(StringComparer.OrdinalIgnoreCase);
        private static string _world;
        private static bool _dirty;

        /// <summary>Test seam: a frozen clock for the window, so a test doesn't sleep an hour. Unset in the game.</summary>
        public static long? TestNow;

        /// <summary>Test seam: switches the throttle off.</summary>
        public static bool TestExempt;
        private static long Now => TestNow ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        /// <summary>
        /// The window is in minutes and stamps are Unix seconds; 60L keeps the product a long.
        /// </summary>
        private static long Window => EconomyLevers.ResetWindowMinutes * 60L;

        private static string PathOf(string world) =>
            Path.Combine(Path.Combine(Paths.ConfigPath, "ValheimMMO"), "dungeon_resets_" + world + ".json");

        /// <summary>The account behind a character. A character that isn't loaded stands for itself.</summary>
        public static string AccountOf(string name) => CharacterServer.ByName(name)?.Account ?? name ?? "";

        private static List<long> Recent(string account)
        {
            Load();
            if (!_starts.TryGetValue(account ?? "", out List<long> all))
            {
                // An unknown account gets a fresh empty list that is not added to the map.
                return new List<long>();
            }
            long since = Now - Window;
            // A stamp exactly one window old counts as expired here; Save keeps only t > since, so
            // both use the same boundary.
            if (all.RemoveAll(t => t <= since) > 0)      // prune on read
            {
                _dirty = true;
            }
            // This is the stored list itself, not a copy, so any change to it changes the saved
            // state.
            return all;
        }

        /// <summary>New copies this account has opened in the current window.</summary>
        public static int Used(string account) => Recent(account).Count;

        /// <summary>Minutes until this account is under the limit again; 0 when it already is.</summary>
        public static double MinutesUntilFree(string account)
        {
            List<long> s = Recent(account);
            if (s.Count < EconomyLevers.ResetsPerWindow)
            {
                return 0;
            }
            // Sorted oldest first, the stamp at index Count - ResetsPerWindow is the last one that
            // must expire to bring the count below the cap. With a cap of 3, a 60-minute window
            // (3600 s) and stamps at 100, 200 and 300, skip 0 gives 100, so the account frees at
            // 3700.
            long freesAt = s.OrderBy(t => t).Skip(s.Count - EconomyLevers.ResetsPerWindow).First() + Window;
            return Math.Max(0, (freesAt - Now) / 60.0);
        }

        /// <summary>False and the chat line when this authorised reset of a fresh copy would put the account over.</summary>
        public static bool Allowed(string account, string name, out string message)
        {
            message = "";
            if (!EconomyLevers.ResetLimit || TestExempt || Used(account) < EconomyLevers.ResetsPerWindow)
            {
                return true;
            }
            // Rounding up means 0.2 minutes left shows as "1 minute", never "0 minutes".
            double wait = Math.Ceiling(MinutesUntilFree(account));
            message = $"{name} has entered too many new dungeon copies: at most {EconomyLevers.ResetsPerWindow} an hour per account. " +
                      $"Try again in {wait:0} minute{(wait == 1 ? "" : "s")}, or rejoin a run your party already has.";
            return false;
        }

        /// <summary>Stamps each of <paramref name="members"/>' accounts once for an authorised entry; GM names stamp
        /// nothing.</summary>
        public static void Record(IEnumerable<string> members)
        {
            if (!EconomyLevers.ResetLimit || TestExempt)
            {
                return;
            }
            Load();
            // Distinct stamps each account once, even when it brings several characters into the
            // party.
            foreach (string account in members.Where(n => !CharacterServer.IsGmName(n)).Select(AccountOf).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!_starts.TryGetValue(account, out List<long> all))
                {
                    _starts[account] = all = new List<long>();
                }
                all.Add(Now);
            }
            _dirty = true;
            Save();
        }

        /// <summary>Takes back the stamps of a create that could not happen, so a retry re-fires no timer; GM names
        /// were never stamped.</summary>
        public static void Unrecord(IEnumerable<string> members)
        {
            if (!EconomyLevers.ResetLimit || TestExempt)
            {
                return;
            }
            Load();
            foreach (string account in members.Where(n => !CharacterServer.IsGmName(n)).Select(AccountOf).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (_starts.TryGetValue(account, out List<long> all) && all.Count > 0)
                {
                    // This removes the newest stamp, the one Record appended last, and takes back
                    // at most one per account.
                    all.RemoveAt(all.Count - 1);
                    _dirty = true;
                }
            }
            Save();
        }

        /// <summary>Dev: empty the count (one account, or all of them).</summary>
        public static void Clear(string account = null)
        {
            Load();
            if (account == null)
            {
                _starts.Clear();
            }
            else
            {
                _starts.Remove(account);
            }
            _dirty = true;
            Save();
        }

        /// <summary>(account, stamps in the current window) for every account holding one — for the dev dump.</summary>
        public static Dictionary<string, int> State()
        {
            Load();
            return _starts.Keys.ToList().Select(a => (a, n: Recent(a).Count)).Where(x => x.n > 0).ToDictionary(x => x.a, x => x.n);
        }

        private static string WorldName()
        {
            // With no ZNet instance, state is kept under the name "world".
            return ZNet.instance != null ? (ZNet.instance.GetWorldName() ?? "world") : "world";
        }

        private static void Load()
        {
            string world = WorldName();
            if (_world == world)
            {
                return;
            }
            // The world is set before the read, so a failed read is not retried on later calls for
            // the same world.
            _world = world;
            // This resets first, so a missing or unreadable file leaves an empty map rather than
            // the previous world's stamps.
            _starts = new Dictionary<string, List<long>>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string file = PathOf(world);
                if (File.Exists(file))
                {
                    _starts = JsonConvert.DeserializeObject<Dictionary<string, List<long>>>(File.ReadAllText(file))
                        ?? new Dictionary<string, List<long>>();
                    // The deserialised map uses the default ordinal comparer, so it is rebuilt to
                    // keep account lookups case-insensitive.
                    _starts = new Dictionary<string, List<long>>(_starts, StringComparer.OrdinalIgnoreCase);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Dungeon resets: {e.Message}");
            }
        }

        private static void Save()
        {
            if (!_dirty || _world == null)
            {
                return;
            }
            // The flag is cleared before writing, so a failed write is not retried until something
            // else changes.
            _dirty = false;
            try
            {
                long since = Now - Window;
                // Only live stamps are written, and accounts with none are dropped, so the file
                // stays small.
                Dictionary<string, List<long>> kept = _starts
                    .Where(kv => kv.Value.Any(t => t > since))
                    .ToDictionary(kv => kv.Key, kv => kv.Value.Where(t => t > since).ToList());
                string file = PathOf(_world);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                AtomicFile.WriteAllText(file, JsonConvert.SerializeObject(kept));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Dungeon resets: {e.Message}");
            }
        }
    }
}
