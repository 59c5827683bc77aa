using System;
using System.Security.Cryptography;

namespace ValheimMMO.Server.Identity
{
    /// <summary>
    /// Signs with a realm's private RSA key (PKCS#1 v1.5 over SHA-256, the scheme
    /// RealmCrypto.Verify checks). <see cref="Public"/> is the matching public key under the id
    /// the signer was given, in the same base64 form RealmKeys embeds.
    /// </summary>
    public sealed class RealmSigner : IDisposable
    {
        private RSA _rsa;

        public TrustedKey Public { get; }

        public RealmSigner(RSAParameters privateKey, string id)
        {
            if (privateKey.D == null || privateKey.D.Length == 0)
            {
                throw new ArgumentException("a signer needs the private half of the key");
            }
            _rsa = RSA.Create();
            _rsa.ImportParameters(privateKey);
            var pub = _rsa.ExportParameters(false);
            Public = new TrustedKey(id,
                Convert.ToBase64String(RealmCrypto.TrimZeros(pub.Modulus)),
                Convert.ToBase64String(RealmCrypto.TrimZeros(pub.Exponent)));
        }

        /// <summary>The signature of exactly these bytes.</summary>
        public byte[] Sign(byte[] message)
        {
            var rsa = _rsa;
            if (rsa == null)
            {
                throw new ObjectDisposedException(nameof(RealmSigner));
            }
            lock (rsa)
            {
                return rsa.SignData(message ?? new byte[0], HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }

        public void Dispose()
        {
            _rsa?.Dispose();
            _rsa = null;
        }
    }
}
