using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ValheimMMO.Server.Identity
{
    /// <summary>
    /// The crypto the realm identity and licence checks share: RSA (PKCS#1 v1.5 over SHA-256)
    /// signatures checked against the public keys in RealmKeys, PEM private keys for the
    /// signers, hashes, hex and random ids.
    /// </summary>
    public static class RealmCrypto
    {
        /// <summary>
        /// Leading zero bytes dropped: base64 big-endian numbers may carry a sign byte, and the
        /// RSA parameters compare and size without it. An all-zero number keeps one byte.
        /// </summary>
        public static byte[] TrimZeros(byte[] value)
        {
            if (value == null)
            {
                return new byte[0];
            }
            int start = 0;
            while (start < value.Length - 1 && value[start] == 0)
            {
                start++;
            }
            if (start == 0)
            {
                return value;
            }
            var trimmed = new byte[value.Length - start];
            Array.Copy(value, start, trimmed, 0, trimmed.Length);
            return trimmed;
        }

        /// <summary>
        /// True when <paramref name="signature"/> is the key's signature of exactly these bytes.
        /// A key that does not parse, or a signature of the wrong size, is simply no match.
        /// </summary>
        public static bool Verify(TrustedKey key, byte[] message, byte[] signature)
        {
            if (key == null || message == null || signature == null || signature.Length == 0)
            {
                return false;
            }
            try
            {
                using (var rsa = RSA.Create())
                {
                    rsa.ImportParameters(key.Parameters());
                    if (signature.Length != (rsa.KeySize + 7) / 8)
                    {
                        return false;
                    }
                    return rsa.VerifyData(message, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (Exception e) when (e is CryptographicException || e is FormatException || e is ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// A PEM private key ("BEGIN RSA PRIVATE KEY" or PKCS#8 "BEGIN PRIVATE KEY") as RSA
        /// parameters with the private half. Throws CryptographicException or FormatException
        /// when the text holds no usable RSA private key.
        /// </summary>
        public static RSAParameters ParsePrivateKeyPem(string pem)
        {
            if (string.IsNullOrWhiteSpace(pem) || pem.IndexOf("PRIVATE KEY-----", StringComparison.Ordinal) < 0)
            {
                throw new FormatException("no PEM private key found");
            }
            if (pem.IndexOf("ENCRYPTED PRIVATE KEY", StringComparison.Ordinal) >= 0)
            {
                throw new FormatException("the private key is encrypted; use an unencrypted PEM");
            }
            using (var rsa = RSA.Create())
            {
                try
                {
                    rsa.ImportFromPem(pem.AsSpan());
                }
                catch (ArgumentException e)
                {
                    throw new FormatException(e.Message, e);
                }
                var parameters = rsa.ExportParameters(true);
                if (parameters.D == null || parameters.D.Length == 0)
                {
                    throw new FormatException("the PEM holds no private key");
                }
                return parameters;
            }
        }

        /// <summary>
        /// The trusted key with this public modulus and exponent, or null when none has it.
        /// </summary>
        public static TrustedKey Match(RSAParameters key, IEnumerable<TrustedKey> keys)
        {
            if (keys == null || key.Modulus == null || key.Exponent == null)
            {
                return null;
            }
            var modulus = TrimZeros(key.Modulus);
            var exponent = TrimZeros(key.Exponent);
            foreach (var candidate in keys)
            {
                try
                {
                    var p = candidate.Parameters();
                    if (p.Modulus.SequenceEqual(modulus) && p.Exponent.SequenceEqual(exponent))
                    {
                        return candidate;
                    }
                }
                catch (FormatException)
                {
                    // A trusted key that doesn't parse matches nothing.
                }
            }
            return null;
        }

        /// <summary>Lower-case hex of <paramref name="bytes"/>.</summary>
        public static string Hex(byte[] bytes)
        {
            if (bytes == null)
            {
                return "";
            }
            var sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
            {
                sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }

        public static byte[] Sha256(byte[] data)
        {
            using (var sha = SHA256.Create())
            {
                return sha.ComputeHash(data ?? new byte[0]);
            }
        }

        /// <summary>SHA-256 of the text's UTF-8 bytes, as lower-case hex (64 characters).</summary>
        public static string Sha256Hex(string text) => Hex(Sha256(Encoding.UTF8.GetBytes(text ?? "")));

        /// <summary>
        /// <paramref name="bytes"/> cryptographically random bytes as lower-case hex, so the text
        /// is twice as long: RandomHex(32) is a 64-character nonce.
        /// </summary>
        public static string RandomHex(int bytes)
        {
            var buffer = new byte[Math.Max(0, bytes)];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(buffer);
            }
            return Hex(buffer);
        }
    }
}
