using System;
using System.Globalization;
using System.Text;
using Newtonsoft.Json.Linq;

namespace ValheimMMO.Server.Identity
{
    /// <summary>
    /// A realm's signed statement "I am realm R at host:port, answering nonce N (for account A,
    /// in context lobby/game) at time T", signed with the key named by Key. Sig is the base64
    /// signature over <see cref="Message"/>; RealmProofCheck checks it against the trusted keys.
    /// </summary>
    public sealed class RealmProof
    {
        /// <summary>Signed ahead of the fields, so a proof can't pass for another signed text.</summary>
        public const string SignedPrefix = "ValheimMMO realm proof v1\n";

        public string Context = "";
        public string Realm = "";
        public string Host = "";
        public int Port;
        public long Time;
        public string Nonce = "";
        public string Account = "";
        public string Key = "";
        public string Sig = "";

        /// <summary>
        /// The exact bytes the signature covers: the prefix, then one field per line. The host
        /// and nonce are compared case-insensitively, so they are signed in lower case.
        /// </summary>
        public byte[] Message()
        {
            var text = SignedPrefix
                + "context=" + (Context ?? "") + "\n"
                + "realm=" + (Realm ?? "") + "\n"
                + "host=" + (Host ?? "").ToLowerInvariant() + "\n"
                + "port=" + Port.ToString(CultureInfo.InvariantCulture) + "\n"
                + "time=" + Time.ToString(CultureInfo.InvariantCulture) + "\n"
                + "nonce=" + (Nonce ?? "").ToLowerInvariant() + "\n"
                + "account=" + (Account ?? "") + "\n"
                + "key=" + (Key ?? "") + "\n";
            return Encoding.UTF8.GetBytes(text);
        }

        /// <summary>A proof signed by <paramref name="signer"/> under its public key's id.</summary>
        public static RealmProof Make(RealmSigner signer, string context, string realm, string host, int port,
            string nonce, string account, long time)
        {
            var proof = new RealmProof
            {
                Context = context ?? "",
                Realm = realm ?? "",
                Host = (host ?? "").Trim().ToLowerInvariant(),
                Port = port,
                Time = time,
                Nonce = (nonce ?? "").ToLowerInvariant(),
                Account = account ?? "",
                Key = signer.Public.Id,
            };
            proof.Sig = Convert.ToBase64String(signer.Sign(proof.Message()));
            return proof;
        }

        public JObject ToJson()
        {
            return new JObject
            {
                ["context"] = Context,
                ["realm"] = Realm,
                ["host"] = Host,
                ["port"] = Port,
                ["time"] = Time,
                ["nonce"] = Nonce,
                ["account"] = Account,
                ["key"] = Key,
                ["sig"] = Sig,
            };
        }

        /// <summary>
        /// The proof a JSON object carries. Null, or anything that is not an object of the right
        /// shape, gives null (which RealmProofCheck refuses).
        /// </summary>
        public static RealmProof FromJson(JToken token)
        {
            if (!(token is JObject o))
            {
                return null;
            }
            try
            {
                return new RealmProof
                {
                    Context = (string)o["context"] ?? "",
                    Realm = (string)o["realm"] ?? "",
                    Host = (string)o["host"] ?? "",
                    Port = (int?)o["port"] ?? 0,
                    Time = (long?)o["time"] ?? 0,
                    Nonce = (string)o["nonce"] ?? "",
                    Account = (string)o["account"] ?? "",
                    Key = (string)o["key"] ?? "",
                    Sig = (string)o["sig"] ?? "",
                };
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException || e is InvalidCastException
                || e is OverflowException)
            {
                return null;
            }
        }
    }

    /// <summary>What a client expects a realm's proof to say.</summary>
    public sealed class ProofExpectation
    {
        public string Context = "";
        public string RealmId = "";
        public string Host = "";
        public int Port;
        public string Nonce = "";
        /// <summary>The client's own account; empty when it has none to offer (not checked then).</summary>
        public string Account = "";
        /// <summary>Developer mode: proofs under developer-only keys are accepted.</summary>
        public bool DevKeysAllowed;
    }
}
