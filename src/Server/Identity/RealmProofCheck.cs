using System;
using System.Collections.Generic;
using System.Linq;

namespace ValheimMMO.Server.Identity
{
    /// <summary>
    /// Checks a realm's proof against what the client expects and the keys it trusts.
    /// Null means the proof holds; otherwise the reason it does not.
    /// </summary>
    public static class RealmProofCheck
    {
        /// <summary>A proof older (or further ahead) than this many seconds is stale.</summary>
        public const long MaxAgeSeconds = 300;

        public static string Check(RealmProof proof, ProofExpectation expect, IList<TrustedKey> trusted, long nowUnix)
        {
            if (proof == null)
            {
                return "no proof";
            }
            if (expect == null)
            {
                return "nothing to check the proof against";
            }
            var key = trusted == null ? null : trusted.FirstOrDefault(k => k.Id == proof.Key);
            if (key == null)
            {
                return $"signed with an unknown key '{proof.Key}'";
            }
            if (key.DevOnly && !expect.DevKeysAllowed)
            {
                return $"signed with the developer key '{proof.Key}' (accepted only in developer mode)";
            }
            byte[] sig;
            try
            {
                sig = Convert.FromBase64String(proof.Sig ?? "");
            }
            catch (FormatException)
            {
                return "the proof's signature is damaged";
            }
            if (!RealmCrypto.Verify(key, proof.Message(), sig))
            {
                return "the proof's signature does not match (forged or edited)";
            }
            // Everything below reads signed fields only.
            if (!string.Equals(proof.Context ?? "", expect.Context ?? "", StringComparison.Ordinal))
            {
                return $"a '{proof.Context}' proof where a '{expect.Context}' proof was asked for";
            }
            if (!string.Equals(proof.Nonce ?? "", expect.Nonce ?? "", StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrEmpty(expect.Nonce))
            {
                return "the proof answers another challenge (replayed)";
            }
            if (!string.Equals((proof.Host ?? "").Trim(), (expect.Host ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return $"the proof is for host '{proof.Host}', not '{expect.Host}'";
            }
            if (proof.Port != expect.Port)
            {
                return $"the proof is for port {proof.Port}, not {expect.Port}";
            }
            // A client that knows no realm id (not in the registry) takes the realm the proof names.
            if (!string.IsNullOrEmpty(expect.RealmId)
                && !string.Equals(proof.Realm ?? "", expect.RealmId, StringComparison.Ordinal))
            {
                return $"the proof is for realm '{proof.Realm}', not '{expect.RealmId}'";
            }
            if (!string.IsNullOrEmpty(expect.Account)
                && !string.Equals(proof.Account ?? "", expect.Account, StringComparison.Ordinal))
            {
                return "the proof was made for another account";
            }
            if (Math.Abs(nowUnix - proof.Time) > MaxAgeSeconds)
            {
                return "the proof is stale (is the clock right?)";
            }
            return null;
        }
    }
}
