using System;
using System.Collections.Generic;
using System.Linq;

namespace ValheimMMO.Server.Identity
{
    /// <summary>
    /// The signed contents of a server licence (LicenseDoc.ParsePayload): which realm, under
    /// which host names and game ports, on which machine, and from when until when.
    /// </summary>
    public sealed class LicensePayload
    {
        public int V;
        public string Id = "";
        public string Realm = "";
        public string Name = "";
        public string Note = "";
        /// <summary>"live" or "test" (trimmed, lower case).</summary>
        public string Kind = "";
        /// <summary>Trimmed, lower case, none empty.</summary>
        public List<string> Hostnames = new List<string>();
        public List<int> Ports = new List<int>();
        public MachineFingerprint Machine;
        public DateTime Issued;
        public DateTime Expires;
        public int GraceDays;
        public List<string> Features = new List<string>();

        /// <summary>
        /// True when the licence names this host (compared trimmed and case-insensitively; an
        /// empty host is never allowed).
        /// </summary>
        public bool AllowsHost(string host)
        {
            var h = (host ?? "").Trim().ToLowerInvariant();
            return h.Length > 0 && Hostnames != null && Hostnames.Any(n => string.Equals(n, h, StringComparison.Ordinal));
        }
    }
}
