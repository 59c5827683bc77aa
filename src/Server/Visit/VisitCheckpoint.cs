/*
 * Builds and reads three signed JSON envelopes that realms exchange during a visit: checkpoints of
 * a visitor's state, Home's answers to them, and travel orders. Each type joins its header fields
 * into a fixed newline-separated text and signs that text through HubKey under this realm's key
 * id. It then serializes the whole object with Newtonsoft.Json. The reading side deserializes,
 * rejects unknown versions, rebuilds the same text from the received fields and verifies it
 * against the key id and signature the envelope carries. Bulky state travels in Data as zipped
 * JSON, and only its SHA-256 hex enters the signed text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ValheimMMO.Server.Hub;
using ValheimMMO.Server.Transfer;

namespace ValheimMMO.Server.Visit
{
    /// <summary>
    /// A signed copy of a visiting character's state, taken by the realm hosting the visit and sent home while the visit lasts.
    /// </summary>
    public class VisitCheckpoint
    {
        /// <summary>
        /// The state carried inside a checkpoint; it is serialized to JSON and zipped into Data, so
        /// the signature covers it only through the hash of Data.
        /// </summary>
        public class Content
        {
            public string Character;
            public JObject Parts = new JObject();
            public bool HasMap;
            public long CreditGold;
            public int CreditRare;
            public int CreditEpic;
            public long Played;
            public bool Chosen;
            public List<string> Mail = new List<string>();
            public string Reason = "";
        }

        /// <summary>
        /// Envelope format version; Open refuses anything other than 1.
        /// </summary>
        public int V = 1;
        public string Id = "";
        public string Home = "";
        public string Host = "";
        public string Account = "";
        public string Name = "";
        public long Epoch;
        /// <summary>Orders the checkpoints of one visit: a later one has a higher number.</summary>
        public long Seq;
        public bool Final;      // the close marker; ordinary checkpoints are non-final
        public long Time;
        /// <summary>
        /// Id of the signing key, taken from HubKey.KeyId when made; Open passes it to
        /// HubKey.Verify to choose the key to check against.
        /// </summary>
        public string Key = "";
        /// <summary>
        /// Zipped JSON of a Content, as produced by TransferPackage.Zip.
        /// </summary>
        public string Data = "";
        /// <summary>
        /// Signature over SignedText rather than over the JSON; V and Sig itself are the fields
        /// left out of that text.
        /// </summary>
        public string Sig = "";

        /// <summary>
        /// Every field after the first line sits on its own line as name=value, numbers go through
        /// HubKey.Unix and Final becomes 1 or 0, so maker and reader build identical text from
        /// identical values. Open rejects newlines in the string fields because one would let a
        /// value spill into another field's line.
        /// </summary>
        private string SignedText()
        {
            return "ValheimMMO visit checkpoint v1\n" +
                "id=" + Id + "\nhome=" + Home + "\nhost=" + Host + "\naccount=" + Account +
                "\nname=" + Name +
                "\nepoch=" + HubKey.Unix(Epoch) + "\nseq=" + HubKey.Unix(Seq) + "\nfinal=" + (Final ? "1" : "0") +
                "\ntime=" + HubKey.Unix(Time) + "\nkey=" + Key + "\ndata=" + HubKey.Sha256Hex(Data);
        }

        /// <summary>What this envelope's data hashes to.</summary>
        [JsonIgnore]
        public string DataHash { get { return HubKey.Sha256Hex(Data); } }

        public static string Make(string id, string home, string host, string account, string name,
            long epoch, long seq, bool final, Content content, out string hash)
        {
            // Time is the current Unix time in seconds, so two checkpoints made from the same
            // content at different seconds still differ in their signed text.
            var cp = new VisitCheckpoint { Id = id, Home = home, Host = host, Account = account, Name = name,
                                           Epoch = epoch, Seq = seq, Final = final, Key = HubKey.KeyId,
                                           Time = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                                           Data = TransferPackage.Zip(JsonConvert.SerializeObject(content)) };
            // hash is the SHA-256 hex of Data, the same value DataHash gives and the one written
            // into the signed text.
            hash = HubKey.Sha256Hex(cp.Data);
            cp.Sig = HubKey.Sign(cp.SignedText());
            // Returns null instead of an unsigned envelope when HubKey.Sign gives no signature.
            return cp.Sig == null ? null : JsonConvert.SerializeObject(cp);
        }

        /// <summary>Like Make, but with a given signature instead of this realm's when <paramref name="signWith"/> is set,
        /// and serialized even when signing failed.</summary>
        public static string MakeRaw(string id, string home, string host, string account, string name,
            long epoch, long seq, bool final, Content content, string signWith = null)
        {
            var cp = new VisitCheckpoint { Id = id, Home = home, Host = host, Account = account, Name = name,
                                           Epoch = epoch, Seq = seq, Final = final, Key = HubKey.KeyId,
                                           Time = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                                           Data = TransferPackage.Zip(JsonConvert.SerializeObject(content)) };
            // Time was set fresh above, so a supplied signature verifies in Open only if it was
            // made over this exact text; otherwise Open reports the signature problem.
            cp.Sig = signWith ?? HubKey.Sign(cp.SignedText());
            return JsonConvert.SerializeObject(cp);
        }

        /// <summary>Read and verify. null with a reason when it doesn't check out — never a blind trust in the bytes.</summary>
        public static VisitCheckpoint Open(string json, out Content content, out string problem)
        {
            content = null;
            VisitCheckpoint cp;
            // A null json is read as an empty string rather than handed to the deserializer; any
            // JsonException ends the read as not readable.
            try { cp = JsonConvert.DeserializeObject<VisitCheckpoint>(json ?? ""); }
            catch (JsonException) { problem = "not readable"; return null; }
            if (cp == null || cp.V != 1) { problem = "unknown version"; return null; }
            // Each header string must be present, single-line and at most 128 characters before it
            // goes into SignedText; a 129-character Name fails here.
            foreach (var s in new[] { cp.Id, cp.Home, cp.Host, cp.Account, cp.Name, cp.Key })
                if (s == null || s.IndexOf('\n') >= 0 || s.Length > 128) { problem = "a field is malformed"; return null; }
            // The signature is checked before Data is unzipped, so content is only decompressed
            // and parsed for an envelope that verifies.
            if (!HubKey.Verify(cp.Key, cp.SignedText(), cp.Sig)) { problem = "the signature is not a realm's"; return null; }
            // Only the listed exception types become a problem; any other exception from unzipping
            // or parsing passes to the caller.
            try { content = JsonConvert.DeserializeObject<Content>(TransferPackage.Unzip(cp.Data)); }
            catch (Exception e) when (e is JsonException || e is FormatException || e is InvalidDataException || e is IOException)
                { problem = "the content is not readable"; return null; }
            // A content without a character text counts as empty even when the signature is good.
            if (content == null || content.Character == null || content.Character=="") { problem = "empty"; return null; }
            problem = null;
            return cp;
        }
    }

    /// <summary>
    /// The signed answer Home gives to a checkpoint.
    /// </summary>
    public class VisitAck
    {
        /// <summary>
        /// The three states Check accepts; anything else in State is refused as unknown.
        /// </summary>
        public const string Accepted = "accepted";
        public const string Refused = "refused";
        public const string Fenced = "fenced";

        public int V = 1;
        public string Id = "";
        public string Realm = "";
        public long Epoch;
        public long Seq;
        public string State = "";
        /// <summary>
        /// Lease is a line of the signed text, so it can't be altered without breaking the
        /// signature.
        /// </summary>
        public long Lease;
        public long Time;
        public string Why = "";
        public string Key = "";
        public string Sig = "";

        private string SignedText()
        {
            // Uses the same name=value line format as the checkpoint but starts with its own first
            // line, so the text signed for an ack never equals the text signed for a checkpoint.
            return "ValheimMMO visit ack v1\n" +
                "id=" + Id + "\nrealm=" + Realm + "\nepoch=" + HubKey.Unix(Epoch) + "\nseq=" + HubKey.Unix(Seq) +
                "\nstate=" + State + "\nlease=" + HubKey.Unix(Lease) + "\ntime=" + HubKey.Unix(Time) + "\nkey=" + Key;
        }

        public static string Make(string id, string realm, long epoch, long seq, string state, long lease, string why)
        {
            var ack = new VisitAck { Id = id, Realm = realm, Epoch = epoch, Seq = seq, State = state, Lease = lease,
                                     Why = why ?? "", Key = HubKey.KeyId, Time = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
            ack.Sig = HubKey.Sign(ack.SignedText());
            return JsonConvert.SerializeObject(ack);
        }

        /// <summary>Check an answer against the checkpoint it should be for. null when it checks out.</summary>
        public static string Check(string json, string id, string home, long seq, out VisitAck ack)
        {
            ack = null;
            try { ack = JsonConvert.DeserializeObject<VisitAck>(json ?? ""); }
            catch (JsonException) { return "the answer is not readable"; }
            if (ack == null || ack.V != 1) return "unknown answer";
            // The answer must carry the checkpoint's id and Seq and name the expected home realm;
            // these are compared before the signature is checked.
            if (ack.Id != id || ack.Realm != home || ack.Seq != seq) return "the answer is for another checkpoint";
            if (ack.State != Accepted && ack.State != Refused && ack.State != Fenced) return "unknown state";
            // Verifies with the key id the answer itself carries.
            if (!HubKey.Verify(ack.Key, ack.SignedText(), ack.Sig)) return "the answer's signature is not a realm's";
            return null;
        }
    }

    /// <summary>A signed instruction from one realm to another about a visiting character, such as sending the player home.</summary>
    public class TravelOrder
    {
        public int V = 1;
        public string Visit = "";
        public string From = "";
        public string To = "";
        public string ToName = "";
        public string Character = "";
        public string Purpose = "";
        public bool Home;    // true: despawn it and send this player home now
        public string Text = "";
        public long Time;
        public string Key = "";
        public string Sig = "";

        private string SignedText()
        {
            return "ValheimMMO travel order v1\n" +
                "visit=" + Visit + "\nfrom=" + From + "\nto=" + To + "\ncharacter=" + Character +
                "\npurpose=" + Purpose + "\nhome=" + (Home ? "1" : "0") + "\ntime=" + HubKey.Unix(Time) + "\nkey=" + Key;
        }

        public static string Make(string visit, string from, string to, string toName, string character, string purpose, bool home, string text)
        {
            var order = new TravelOrder { Visit = visit, From = from, To = to, ToName = toName, Character = character,
                                          Purpose = purpose, Home = home, Text = text ?? "", Key = HubKey.KeyId,
                                          Time = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
            order.Sig = HubKey.Sign(order.SignedText());
            return JsonConvert.SerializeObject(order);
        }

        /// <summary>Read and verify: the order must name this character, be at most ten minutes old and carry a realm's signature.
        /// null when it checks out.</summary>
        public static string Check(string json, string character, out TravelOrder order)
        {
            order = null;
            try { order = JsonConvert.DeserializeObject<TravelOrder>(json ?? ""); }
            catch (JsonException) { return "not readable"; }
            if (order == null || order.V != 1) return "unknown order";
            // Names that differ only in letter case count as the same character.
            if (!string.Equals(order.Character, character, StringComparison.OrdinalIgnoreCase)) return "the order is for another character";
            // Math.Abs makes the ten-minute window apply both ways: with the clock at 10000, an
            // order stamped 9300 or 10700 is 700 seconds off and refused, while one stamped 9400
            // passes.
            if (Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - order.Time) > 600) return "the order is too old";
            if (!HubKey.Verify(order.Key, order.SignedText(), order.Sig)) return "the order isn't signed by a realm";
            return null;
        }
    }
}
