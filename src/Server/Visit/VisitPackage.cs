/*
 * Packs a character moving to another realm into a signed JSON envelope and reads one back. Make
 * zips the serialized Content into Data and signs a newline-separated text of the header fields
 * plus the SHA-256 hex of Data through HubKey. It then serializes the envelope, or returns null
 * when no signature is produced. Open checks the version and field shape and confirms that the
 * package belongs to the expected visit. It verifies the signature and only then unzips the
 * content.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ValheimMMO.Server.Hub;
using ValheimMMO.Server.Transfer;

namespace ValheimMMO.Server.Visit
{
    /// <summary>
    /// A character leaving one realm for another: its record and parts, zipped and signed by the sending realm.
    /// </summary>
    public class VisitPackage
    {
        /// <summary>
        /// Record and Character must both be present for Open to accept the package; Parts and
        /// Detail start empty.
        /// </summary>
        public class Content
        {
            public CharacterServer.TransferRecord Record;
            public string Character;
            public JObject Parts = new JObject();
            public JObject Detail = new JObject();
        }

        public int V = 1;
        public string Id = "";
        public string Home = "";
        public string Host = "";
        public string Account = "";
        public string Name = "";
        public string Purpose = "";
        public long Epoch;
        /// <summary>
        /// Lease is a line of the signed text, so it can't be changed without breaking the
        /// signature.
        /// </summary>
        public long Lease;
        public long Time;
        public string Key = "";
        public string Data = "";
        public string Sig = "";

        /// <summary>
        /// Starts with its own first line, so this text never equals the one signed for a
        /// checkpoint, even where the field values match.
        /// </summary>
        private string SignedText()
        {
            return "ValheimMMO visit package v1\n" +
                "id=" + Id + "\nhome=" + Home + "\nhost=" + Host + "\naccount=" + Account +
                "\nname=" + Name + "\npurpose=" + Purpose +
                "\nepoch=" + HubKey.Unix(Epoch) + "\nlease=" + HubKey.Unix(Lease) +
                "\ntime=" + HubKey.Unix(Time) + "\nkey=" + Key + "\ndata=" + HubKey.Sha256Hex(Data);
        }

        public static string Make(string id, string home, string host, string account, string name, string purpose,
            long epoch, long lease, Content content)
        {
            var pkg = new VisitPackage { Id = id, Home = home, Host = host, Account = account, Name = name, Purpose = purpose,
                                         Epoch = epoch, Lease = lease, Key = HubKey.KeyId,
                                         Time = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                                         Data = TransferPackage.Zip(JsonConvert.SerializeObject(content)) };
            pkg.Sig = HubKey.Sign(pkg.SignedText());
            return pkg.Sig == null ? null : JsonConvert.SerializeObject(pkg);
        }

        /// <summary>Read and verify against the visit it is expected for. null with a reason when it doesn't check out.</summary>
        public static VisitPackage Open(string json, string id, string home, string host, out Content content, out string problem)
        {
            content = null;
            VisitPackage pkg;
            try { pkg = JsonConvert.DeserializeObject<VisitPackage>(json ?? ""); }
            catch (JsonException) { problem = "the package is not readable"; return null; }
            if (pkg == null || pkg.V != 1) { problem = "unknown package version"; return null; }
            // Purpose is checked here too, since it is also a line of the signed text.
            foreach (var s in new[] { pkg.Id, pkg.Home, pkg.Host, pkg.Account, pkg.Name, pkg.Purpose, pkg.Key })
                if (s == null || s.IndexOf('\n') >= 0 || s.Length > 128) { problem = "a package field is malformed"; return null; }
            // The caller names the visit it expects; a package signed correctly for another id,
            // home or host is refused before its signature is verified.
            if (pkg.Id != id || pkg.Home != home || pkg.Host != host) { problem = "the package is for another visit"; return null; }
            if (!HubKey.Verify(pkg.Key, pkg.SignedText(), pkg.Sig)) { problem = "the package's signature is not a realm's"; return null; }
            // Unzipping happens only after verification; exceptions of types other than those
            // listed reach the caller.
            try { content = JsonConvert.DeserializeObject<Content>(TransferPackage.Unzip(pkg.Data)); }
            catch (Exception e) when (e is JsonException || e is FormatException || e is InvalidDataException || e is IOException)
                { problem = "the package's content is not readable"; return null; }
            // A Character that is an empty string counts as missing, like a null one.
            if (content?.Record == null || string.IsNullOrEmpty(content.Character)) { problem = "the package is empty"; return null; }
            problem = null;
            return pkg;
        }
    }
}
