/*
 * Binds the instance settings and, on each server tick, drives one of two paths: the booking and
 * run ticks on an instance server, or the routing tick on a realm. On needs both this Enabled and
 * Visits.Enabled, and any role other than instance counts as a realm. Until Bind has run, On stays
 * false and RunLease falls back to 180. The first tick while On registers bookings and routing
 * once, and State gathers both sides for the GM view.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using ValheimMMO.Core;
using ValheimMMO.Raids;
using ValheimMMO.Server.Visit;

namespace ValheimMMO.Server.Instances
{
    /// <summary>
    /// Instance servers: a realm sends dungeon parties to a fresh server that does nothing else,
    /// and brings them back.
    /// </summary>
    public static class Instances
    {
        /// <summary>
        /// Profiling handles for the three tick paths, looked up once when the class is first used.
        /// </summary>
        private static readonly Prof.Sys BookingsSys = Prof.Get("instances.bookings");
        private static readonly Prof.Sys RunsSys = Prof.Get("instances.runs");
        private static readonly Prof.Sys RouteSys = Prof.Get("instances.route");

        /// <summary>
        /// Compared to the Role setting ignoring case and surrounding spaces.
        /// </summary>
        public const string RealmRole = "realm";
        public const string InstanceRole = "instance";

        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<string> Role;
        public static ConfigEntry<string> Serves;
        public static ConfigEntry<int> RunLeaseSeconds;

        /// <summary>Tests only.</summary>
        public static int TestRunLease = -1;

        /// <summary>
        /// Registration happens on the first tick while On, not at Bind, so a server with the
        /// feature off never registers.
        /// </summary>
        private static bool _registered;

        public static void Bind(ConfigFile config)
        {
            Enabled = ValheimMMO.Core.ServerConfig.Bind(config, "Instances", "Enabled", false,
                "Instance servers (DESIGN.md \"Instance servers\"): a realm sends dungeon parties to a fresh instance that serves the " +
                "dungeon (falls back to its own copies when none is free); an instance realm hosts those runs. Off: nothing changes, every door works locally");
            // The choice list holds only the two role constants, with realm as the default.
            Role = ValheimMMO.Core.ServerConfig.BindChoice(config, "Instances", "Role", RealmRole, new[] { RealmRole, InstanceRole },
                "realm: a realm players live on (its doors may send parties to instances). instance: this server only hosts dungeon runs booked by realms (no logins, no characters, no other visits)");
            Serves = ValheimMMO.Core.ServerConfig.Bind(config, "Instances", "Serves", "dungeons",
                "Instance: what it hosts (dungeons; raids come in a later release)");
            // Declares 120 to 1800 as the acceptable range, and the 180 default lies inside it.
            RunLeaseSeconds = ValheimMMO.Core.ServerConfig.Bind(config, "Instances", "RunLeaseSeconds", 180,
                "Home realm: a character in a run on an instance that sends no accepted checkpoint for this long is taken back at its last checkpoint (shorter than a visit's lease: an instance that crashed strands nobody for long)",
                new AcceptableValueRange<int>(120, 1800));
        }

        // --- state ------------------------------------------------------------------

        public static bool On => Enabled != null && Enabled.Value && Visits.Enabled != null && Visits.Enabled.Value;
        /// <summary>
        /// A null Role reads as empty, so it makes a realm, while " Instance " still counts after
        /// the trim.
        /// </summary>
        public static bool IsInstance => On && string.Equals((Role?.Value ?? "").Trim(), InstanceRole, StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// A mistyped role therefore runs as a realm, not as an instance.
        /// </summary>
        public static bool IsRealm => On && !IsInstance;

        /// <summary>An instance serves what it was set up for (dungeons; raids later).</summary>
        public static bool ServesKind(string kind) =>
            (Serves?.Value ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Any(t => string.Equals(t.Trim(), kind, StringComparison.OrdinalIgnoreCase)
                       || string.Equals(t.Trim(), kind + "s", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// TestRunLease only wins above zero, so at its -1 default the configured seconds are used,
        /// or 180 when Bind has not run.
        /// </summary>
        public static long RunLease => TestRunLease > 0 ? TestRunLease : (RunLeaseSeconds != null ? RunLeaseSeconds.Value : 180);

        /// <summary>The instance turns residents away at login (null: it plays normally).</summary>
        public static string RefuseResident => IsInstance ? "This realm only hosts dungeon runs: play on your home realm." : null;

        // --- the server tick ---------------------------------------------------------

        public static void Tick()
        {
            // With Instances or Visits off, nothing is registered and neither side ticks.
            if (!On) return;
            if (!_registered)
            {
                // Set before the two Register calls, so if one of them throws it is not tried
                // again on later ticks.
                _registered = true;
                InstanceBookings.Register();
                InstanceRoute.Register();
            }
            // Exactly one side ticks per call, and the role is read again each tick.
            if (IsInstance)
            {
                // The booking tick runs before the run tick, so runs see the booking states
                // already updated on this tick.
                using (Prof.Begin(BookingsSys))
                    InstanceBookings.Tick();
                using (Prof.Begin(RunsSys))
                    InstanceRuns.Tick();
            }
            else
            {
                // A realm only routes parties, and bookings and runs are left to instances.
                using (Prof.Begin(RouteSys))
                    InstanceRoute.Tick();
            }
        }

        // --- GM ------------------------------------------------------------------------

        public static object State() => new
        {
            enabled = Enabled?.Value ?? false, on = On, role = Role?.Value, isInstance = IsInstance, serves = Serves?.Value,
            runLease = RunLease,
            bookings = InstanceBookings.State(),   // instance
            runs = InstanceRuns.State(),           // instance
            route = InstanceRoute.State()          // realm
        };
    }
}
