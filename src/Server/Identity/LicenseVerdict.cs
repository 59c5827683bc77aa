using System.Collections.Generic;

namespace ValheimMMO.Server.Identity
{
    /// <summary>
    /// The outcome of a licence check (LicenseDoc): Ok with the licence it read, or the Problem
    /// that refused it; Warnings, the days left and whether it runs in its grace days.
    /// </summary>
    public sealed class LicenseVerdict
    {
        public bool Ok { get; set; }
        public string Problem { get; set; }
        /// <summary>The licence read, once its signature held (null before that).</summary>
        public LicensePayload License { get; set; }
        /// <summary>The licensing key the file names.</summary>
        public string KeyId { get; set; }
        public List<string> Warnings { get; } = new List<string>();
        /// <summary>Days until expiry, fractional; negative once expired.</summary>
        public double DaysLeft { get; set; }
        /// <summary>Expired but within the licence's grace days.</summary>
        public bool InGrace { get; set; }

        public static LicenseVerdict Fail(string problem, LicensePayload license = null, string keyId = null)
        {
            return new LicenseVerdict { Ok = false, Problem = problem, License = license, KeyId = keyId };
        }
    }
}
