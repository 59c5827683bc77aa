/*
 * Holds a public RSA key as base64 strings and decodes it into RSAParameters on each call, with
 * RealmCrypto.TrimZeros applied to both parts.
 */
using System;
using System.Security.Cryptography;

namespace ValheimMMO.Server.Identity
{
    /// <summary>
    /// A public RSA key trusted by this server build, given as base64 modulus and exponent.
    /// </summary>
    public sealed class TrustedKey
    {
        public readonly string Id;
        public readonly string Modulus;
        public readonly string Exponent;
        public readonly bool DevOnly;

        public TrustedKey(string id, string modulus, string exponent, bool devOnly = false)
        {
            Id = id;
            Modulus = modulus;
            Exponent = exponent;
            DevOnly = devOnly;
        }

        /// <summary>
        /// Both strings are decoded again on every call, and a string that is not valid base64
        /// makes Convert.FromBase64String throw FormatException.
        /// </summary>
        public RSAParameters Parameters() => new RSAParameters
        {
            Modulus = RealmCrypto.TrimZeros(Convert.FromBase64String(Modulus)),
            Exponent = RealmCrypto.TrimZeros(Convert.FromBase64String(Exponent))
        };

        /// <summary>
        /// Counts bits from the trimmed modulus, so a 256-byte modulus gives 2048.
        /// </summary>
        public int Bits => RealmCrypto.TrimZeros(Convert.FromBase64String(Modulus)).Length * 8;
    }
}
