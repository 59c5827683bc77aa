/*
 * Seals a character's data for a move between realms and checks it on arrival, and does the same
 * for the receipt the destination returns. Make serialises the content, gzips and base64-encodes
 * it, and signs a newline-joined text of the header fields plus a SHA-256 of the data. Open and
 * Check rebuild that text from the received fields and verify the signature under the key id the
 * message carries. Both readers also require the ids and realms to match the move the caller
 * expects.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using ValheimMMO.Server.Hub;

namespace ValheimMMO.Server.Transfer
{
    /// <summary>everything that arrives with the character, sealed by its
    ///   origin realm with a realm identity key the hub's directory vouches
    ///   for. The target only believes a package whose signature verifies under
    ///   a vouched key and whose move id matches the one this realm is
    ///   expecting</summary>
    public class TransferPackage
    {
        public int V = 1;
        public string Id = "", From = "", To = "", Account = "",
            Name = "", NewName = "";
        /// <summary>
        /// The key id of the sealing realm's key. It is part of the signed text and is what Open
        /// passes to HubKey.Verify.
        /// </summary>
        public string Key = "";
        public long Time;
        /// <summary>
        /// Gzipped, base64-encoded JSON of a Content. Only its SHA-256 enters the signed text.
        /// </summary>
        public string Data = "";
        public string Sig = "";

        [JsonIgnore]
        public string FinalName
        {
            get { return string.IsNullOrEmpty(NewName) ? Name : NewName; }
        }

        public class Content
        {
            // an ops table so a build that predates a newly added part still
            // imports the parts it knows, instead of refusing the character
            public CharacterServer.TransferRecord Record;
            public string Character;
            public Newtonsoft.Json.Linq.JObject Parts =
                new Newtonsoft.Json.Linq.JObject();
            public string Version = "";
        }

        public const int MaxAgeDays = 14;

        /// <summary>
        /// The first line and the field order are part of what is signed, so sealing and opening
        /// must build this text identically. Sig itself is not included.
        /// </summary>
        string SignedText()
        {
            return string.Join("\n", new[]
            {
                "ValheimMMO transfer package v1",
                "id=" + Id, "from=" + From, "to=" + To, "account=" + Account,
                "name=" + Name, "newName=" + NewName,
                "time=" + HubKey.Unix(Time),
                "key=" + Key, "data=" + HubKey.Sha256Hex(Data)
            });
        }

        public static string Make(string id, string from, string to,
            string account, string name, string newName, Content content)
        {
            TransferPackage p = new TransferPackage
            {
                Id = id, From = from, To = to, Account = account,
                Name = name, NewName = newName ?? "", Key = HubKey.KeyId,
                Time = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                Data = Zip(JsonConvert.SerializeObject(content))
            };
            // A null signature from HubKey.Sign makes Make return null rather than an unsigned
            // package.
            p.Sig = HubKey.Sign(p.SignedText());
            return p.Sig == null ? null : JsonConvert.SerializeObject(p);
        }

        /// <summary>open a sealed package: its fields must be well formed, it
        ///   must belong to this move and its signature must verify. On failure
        ///   problem names why and the returned package is null.</summary>
        public static TransferPackage Open(string json, string id, string from,
            string to, out Content content, out string problem)
        {
            content = null;
            TransferPackage p;
            try { p = JsonConvert.DeserializeObject<TransferPackage>(json ?? ""); }
            catch (JsonException) { problem = "the package is not readable"; return null; }
            if (p == null || p.V != 1) { problem = "unknown package version"; return null; }
            // The signed text separates fields by newlines, so a newline inside a field could let
            // different field values produce the same text. Each field is also capped at 128
            // characters.
            foreach (string f in new[] { p.Id, p.From, p.To, p.Account, p.Name,
                                         p.NewName, p.Key })
                if (f == null || f.IndexOf('\n') >= 0 || f.Length > 128)
                { problem = "a package field is malformed"; return null; }
            // Matching the caller's id, origin and destination rejects a validly signed package
            // that belongs to a different move.
            if (p.Id != id || p.From != from || p.To != to)
            { problem = "the package is for another move"; return null; }
            if (!HubKey.Verify(p.Key, p.SignedText(), p.Sig))
            { problem = "the package's signature is not a realm's"; return null; }
            // Content is unpacked only after the signature holds. Bad base64 throws
            // FormatException and damaged gzip throws InvalidDataException; both are reported as
            // unreadable.
            try { content = JsonConvert.DeserializeObject<Content>(
                      Unzip(p.Data)); }
            catch (Exception ex) when (ex is JsonException || ex is FormatException ||
                      ex is InvalidDataException || ex is IOException)
            {
                problem = "the package's content is not readable"; return null;
            }
            // A signed package without a record or character text still counts as empty.
            if (content?.Record == null || string.IsNullOrEmpty(content.Character))
            { problem = "the package is empty"; return null; }
            problem = null;
            return p;
        }

        internal static string Zip(string text)
        {
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
            {
                // The gzip stream is closed before ms.ToArray, so its final block and trailer are
                // in the buffer.
                using (System.IO.Compression.GZipStream gz =
                           new System.IO.Compression.GZipStream(ms,
                               System.IO.Compression.CompressionMode.Compress))
                {
                    byte[] raw = System.Text.Encoding.UTF8.GetBytes(text);
                    gz.Write(raw, 0, raw.Length);
                }
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        internal static string Unzip(string b64)
        {
            // Reverses Zip: base64 to bytes, gunzip, then UTF-8 text. A null input is decoded as
            // an empty string.
            using (MemoryStream ms = new MemoryStream(
                       Convert.FromBase64String(b64 ?? "")))
            using (System.IO.Compression.GZipStream gz =
                       new System.IO.Compression.GZipStream(ms,
                           System.IO.Compression.CompressionMode.Decompress))
            using (StreamReader sr = new StreamReader(gz,
                       System.Text.Encoding.UTF8))
                return sr.ReadToEnd();
        }
    }

    /// <summary>the target's witness that the package arrived and opened, signed
    ///   by the target realm the same way</summary>
    public class TransferReceipt
    {
        public int V = 1;
        public string Id = "", From = "", Realm = "", Account = "", Name = "";
        public string Key = "";
        public long Time;
        public string Sig = "";

        /// <summary>
        /// Uses the same scheme as the package, under a different first line, so a receipt's text
        /// never equals a package's.
        /// </summary>
        string SignedText()
        {
            return string.Join("\n", new[]
            {
                "ValheimMMO transfer receipt v1",
                "id=" + Id, "from=" + From, "realm=" + Realm,
                "account=" + Account, "name=" + Name,
                "time=" + HubKey.Unix(Time), "key=" + Key
            });
        }

        /// <summary>null when the receipt belongs to this move and its signature
        ///   verifies under the realm key it carries; otherwise the problem</summary>
        public static string Check(string json, string id, string from,
            string realm, string account, out TransferReceipt receipt)
        {
            // receipt can be left set even when a problem is returned, so it is meaningful only
            // when the result is null.
            receipt = null;
            try { receipt = JsonConvert.DeserializeObject<TransferReceipt>(
                      json ?? ""); }
            catch (JsonException) { return "the receipt is not readable"; }
            if (receipt == null || receipt.V != 1) return "unknown receipt";
            if (receipt.Id != id || receipt.From != from ||
                receipt.Realm != realm || receipt.Account != account)
                return "the receipt is for another move";
            // Name is not among the values the caller supplies, so it is checked on its own: it
            // must be non-empty and free of newlines.
            if (string.IsNullOrEmpty(receipt.Name) ||
                receipt.Name.IndexOf('\n') >= 0) return "the receipt names no character";
            if (!HubKey.Verify(receipt.Key, receipt.SignedText(), receipt.Sig))
                return "the receipt's signature is not a realm's";
            return null;
        }

        public static string Make(string id, string from, string realm,
            string account, string name)
        {
            TransferReceipt r = new TransferReceipt
            {
                Id = id, From = from, Realm = realm, Account = account,
                Name = name, Key = HubKey.KeyId,
                Time = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            };
            r.Sig = HubKey.Sign(r.SignedText());
            return r.Sig == null ? null : JsonConvert.SerializeObject(r);
        }
    }
}
