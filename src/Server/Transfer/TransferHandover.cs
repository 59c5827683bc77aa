using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

namespace ValheimMMO.Server.Transfer
{
    /// <summary>
    /// What a player keeps and what they leave behind when their character moves to another world,
    /// and doing it: guild, wards, portals.
    ///
    /// The character leaves its guild (a leaving leader hands it to an heir, or the guild is
    /// disbanded). If the account keeps another character here, its wards and portals stay with it.
    /// Otherwise every ward and portal goes to the guild's new leader, to a player allowed on it, or
    /// with the ward around it; a ward nobody gets is taken down.
    ///
    /// The plan is made when the move is queued and applied when it lands, so the line that tells the
    /// player what happened describes things that have happened.
    /// </summary>
    public static class TransferHandover
    {
        /// <summary>
        /// Its public fields are the JSON keys ToJson writes. Renaming one changes the stored form.
        /// Role stays empty outside a guild, and Heir stays empty unless a leader has an heir.
        /// </summary>
        public class Plan
        {
            public string Guild = "";
            public string Role = "";
            public bool Disband;
            public string Heir = "";
            public List<string> Alts = new List<string>();
            public bool AccountKeeps;
            public List<Build> Builds = new List<Build>();
        }

        /// <summary>What the mover sees: where this will end up, decided now.</summary>
        public class Build
        {
            public bool Ward;
            public float X;
            public float Z;
            // The object's id, its mark and its prefab, to find it again when the plan is applied.
            public string Id = "";
            public string Mark = "";
            public string Prefab = "";
            public string To = "";
            // The players To was picked from at random.
            public List<string> Candidates = new List<string>();
            // Why it goes to To: guild / allowed / ward / none.
            public string Why = "";
        }

        /// <summary>
        /// Builds stays empty when the account keeps another character here or ZDOMan.instance is
        /// null.
        /// </summary>
        public static Plan Make(string account, string name)
        {
            Plan p = new Plan();
            Guilds.Guild g = Guilds.GuildServer.GuildOf(name);
            Guilds.GuildMember m = g?.Find(name);
            if (m != null)
            {
                p.Guild = g.Name;
                p.Role = m.Rank == 0 ? "leader" : "member";
                if (m.Rank == 0)
                {
                    Guilds.GuildMember heir = Guilds.GuildServer.HeirOf(g, name);
                    if (heir == null) p.Disband = true;
                    else p.Heir = heir.Name;
                }
            }
            // The mover and GM characters never count as alts. Names compare case-insensitively.
            p.Alts = CharacterServer.All
                .Where(r => r.Account == account && !r.Gm && !string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase))
                .Select(r => r.Name).ToList();
            p.AccountKeeps = p.Alts.Count > 0;

            // Wards and portals next — only matters when the account keeps no one here.
            if (p.AccountKeeps || ZDOMan.instance == null) return p;
            CharacterServer.Record heirRecord = p.Heir.Length > 0 ? CharacterServer.ByName(p.Heir) : null;
            // Wards (true) sort before portals, so every ward is already in p.Builds when a portal
            // looks for the ward covering it.
            foreach (var kv in Territory.TerritoryServer.OwnedStructures(account)
                         .OrderByDescending(s => s.Value))   // ward areas first (find ward for a build)
            {
                ZDO z = ZDOMan.instance.GetZDO(kv.Key);
                if (z == null) continue;
                Vector3 pos = z.GetPosition();
                var b = new Build { Id = kv.Key.ToString(), Mark = Territory.WardOwners.MarkOf(kv.Key) ?? "", Prefab = Territory.WardOwners.PieceOf(z).Prefab, Ward = kv.Value, X = pos.x, Z = pos.z };
                // The heir takes everything only when they are on another account. An heir on the
                // mover's own account falls through to the per-piece rules.
                if (heirRecord != null && heirRecord.Account != account)
                {
                    b.To = heirRecord.Name;
                    b.Why = "guild";
                }
                else if (kv.Value)
                {
                    // Distinct keeps a player listed more than once from weighting the random
                    // pick. The mover's account and GMs are left out.
                    b.Candidates = Territory.TerritoryServer.AllowedOn(z)
                        .Where(r => r.Account != account && !r.Gm)
                        .Select(r => r.Name).Distinct().ToList();
                    if (b.Candidates.Count > 0) { b.To = b.Candidates[Rng.Next(b.Candidates.Count)]; b.Why = "allowed"; }
                    else b.Why = "none";
                }
                else
                {
                    // A build: where the nearest ward covering it goes.
                    Build ward = p.Builds.Where(w => w.Ward && w.To.Length > 0 && Covers(w, b)).OrderBy(w => Dist(w, b)).FirstOrDefault();
                    if (ward != null) { b.To = ward.To; b.Why = "ward"; }
                    else b.Why = "none";
                }
                p.Builds.Add(b);
            }
            return p;
        }

        /// <summary>
        /// Distance on the ground plane; height is ignored. (0, 0) to (3, 4) gives 5.
        /// </summary>
        private static float Dist(Build a, Build b) => Mathf.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Z - b.Z) * (a.Z - b.Z));
        private static bool Covers(Build ward, Build b) => Territory.Access.InSquare(new Vector3(ward.X, 0, ward.Z), new Vector3(b.X, 0, b.Z), 0f);

        public static List<string> Apply(string id, string account, string name, string targetName, Plan plan)
        {
            List<string> lines = new List<string>();

            Territory.TerritoryServer.RecordOwnership(CharacterServer.ByName(name));

            // Checked again on arrival, because the account may have gained or lost a character
            // since the move was queued.
            bool keeps = CharacterServer.All.Any(r => r.Account == account && !r.Gm && !string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
            // Made before DepartForTransfer, while the mover is still in the guild, so the fresh
            // plan can still find the heir. With no stored plan nothing is handed.
            Plan fromNow = !keeps && plan != null && ZDOMan.instance != null ? Make(account, name) : null;

            string guildLine = Guilds.GuildServer.DepartForTransfer(name, targetName);
            if (guildLine != null) lines.Add(name + " " + guildLine);

            if (keeps)
            {
                // When the account keeps a character, nothing is handed. The line only explains
                // why a plan that had pieces was not carried out.
                if (plan != null && plan.Builds.Count > 0)
                    lines.Add("the account has another character here now: it keeps its builds");
            }
            else if (fromNow != null)
            {
                // Resolve what the mover was given against what is actually standing here now: by mark,
                // then by kind and place, then by the recorded id.
                List<BuildCandidate> mine = new List<BuildCandidate>();
                List<ZDOID> live = new List<ZDOID>();
                foreach (var kv in Territory.TerritoryServer.OwnedStructures(account))
                {
                    ZDO z = ZDOMan.instance.GetZDO(kv.Key);
                    if (z == null) continue;
                    Territory.WardPiece p = Territory.WardOwners.PieceOf(z);
                    mine.Add(new BuildCandidate(kv.Key.ToString(), p.Prefab, kv.Value, p.X, p.Z, Territory.WardOwners.MarkOf(kv.Key)));
                    live.Add(kv.Key);
                }
                // Iterates a copy because unmatched records are removed from plan.Builds inside
                // the loop.
                foreach (Build b in plan.Builds.ToList())
                {
                    string how;
                    int i = TransferBuildMatch.Resolve(b.Id, b.Mark, b.Prefab ?? "", b.Ward, b.X, b.Z, mine, out how);
                    // A record that matches no piece is dropped from the plan, so nothing is done
                    // under its stale id.
                    if (i < 0) { lines.Add(string.Format("{0} at ({1:0}, {2:0}) not handed by its stored id: {3}", b.Ward ? "ward" : "portal", b.X, b.Z, how)); plan.Builds.Remove(b); continue; }
                    if (b.Id != mine[i].Zdo) lines.Add(string.Format("{0} at ({1:0}, {2:0}) found again by {3}", b.Ward ? "ward" : "portal", b.X, b.Z, how));
                    // The record takes the current piece's id, mark and prefab, so the extras
                    // check and Recipient below match by the id standing now.
                    b.Id = mine[i].Zdo;
                    b.Mark = mine[i].Mark;
                    b.Prefab = mine[i].Prefab;
                }
                // A ward or portal the plan did not have belongs to the move, too, as a fresh plan places it.
                foreach (Build extra in fromNow.Builds.Where(b => plan.Builds.All(x => x.Id != b.Id)))
                    plan.Builds.Add(extra);

                foreach (Build b in plan.Builds)
                {
                    ZDOID zid = ParseZdoId(b.Id);
                    ZDO z = zid.IsNone() ? null : ZDOMan.instance.GetZDO(zid);
                    string kind = b.Ward ? "ward" : "portal";
                    if (z == null)
                    {
                        lines.Add(kind + " " + b.Id + " is gone");
                    }
                    else if (Territory.TerritoryServer.AccountOfStructure(z) != account)
                    {
                        lines.Add(string.Format("{0} {1} at ({2:0}, {3:0}) already belongs to someone else", kind, b.Id, b.X, b.Z));
                    }
                    else
                    {
                        CharacterServer.Record to = Recipient(b, fromNow, account);

                        if (to == null && b.Ward)
                        {
                            // Nobody to hand the ward to: it is taken down.
                            string why = Territory.TerritoryServer.TakeDownWard(zid);
                            // TakeDownWard returns null on success, else the reason.
                            lines.Add(why == null
                                ? string.Format("ward at ({0:0}, {1:0}) taken down: nobody to hand it to (its builds stay, unprotected)", b.X, b.Z)
                                : string.Format("ward at ({0:0}, {1:0}) not taken down: {2}", b.X, b.Z, why));
                        }
                        else if (to == null)
                        {
                            lines.Add(string.Format("{0} at ({1:0}, {2:0}) stays with the account: nobody to hand it to", kind, b.X, b.Z));
                        }
                        else
                        {
                            // HandOver returns null on success, else the reason.
                            string why = Territory.TerritoryServer.HandOver(zid, to);
                            lines.Add(why == null
                                ? string.Format("{0} at ({1:0}, {2:0}) handed to {3} ({4})", kind, b.X, b.Z, to.Name, Reason(b.Why))
                                : string.Format("{0} at ({1:0}, {2:0}) not handed: {3}", kind, b.X, b.Z, why));
                        }
                    }
                }
            }

            // Every line also goes to the hand-over's own log.
            foreach (string line in lines) Log(id, line);
            return lines;
        }

        /// <summary>Who gets a piece: the recipient the plan picked, while that is still another
        /// account's non-GM character; else the one a fresh plan picks now.</summary>
        static CharacterServer.Record Recipient(Build b, Plan fromNow, string account)
        {
            // The planned recipient is kept only while they are still another account's non-GM
            // character.
            CharacterServer.Record to = b.To.Length > 0 ? CharacterServer.ByName(b.To) : null;
            if (to != null && to.Account != account && !to.Gm) return to;
            Build picked = fromNow.Builds.FirstOrDefault(x => x.Id == b.Id);
            // b.Why takes the fresh pick's reason, so the handed line names the right cause. A
            // name ByName no longer finds counts as nobody.
            if (picked != null && picked.To.Length > 0) { b.Why = picked.Why; return CharacterServer.ByName(picked.To); }
            return null;
        }

        static string Reason(string why)
        {
            switch (why)
            {
                case "guild": return "the guild's new leader";
                case "allowed": return "a random player allowed on the ward";
                case "ward": return "with the ward around it";
                // Any other value, such as "none", is shown as it is.
                default: return why;
            }
        }

        /// <summary>
        /// Expects the form "user:id". Anything else gives ZDOID.None, which Apply reports as gone.
        /// </summary>
        static ZDOID ParseZdoId(string s)
        {
            string[] p = (s ?? "").Split(':');
            if (p.Length != 2 || !long.TryParse(p[0], out long user) || !uint.TryParse(p[1], out uint id)) return ZDOID.None;
            return new ZDOID(user, id);
        }

        #region Telling the player

        /// <summary>The consequences, in lines for the mover: what they keep and what they leave.</summary>
        public static List<string> Describe(Plan plan, string name)
        {
            var lines = new List<string>();
            // An empty Role means no guild, so no guild line.
            if (plan.Role == "leader")
                lines.Add(plan.Disband
                    ? "You are the only member of <" + plan.Guild + ">: the guild will be disbanded."
                    : "You lead <" + plan.Guild + ">: " + plan.Heir + " becomes its Guild Master and " + name + " leaves the guild.");
            else if (plan.Role == "member")
                lines.Add(name + " leaves <" + plan.Guild + ">.");

            if (plan.AccountKeeps)
            {
                lines.Add("Your wards and portals stay yours: this account keeps " + string.Join(", ", plan.Alts) + " here.");
                return lines;
            }
            if (plan.Builds.Count == 0) { lines.Add("You have no wards or portals here."); return lines; }
            foreach (Build b in plan.Builds)
            {
                string what = string.Format("{0} at ({1:0}, {2:0})", b.Ward ? "Ward" : "Portal", b.X, b.Z);
                switch (b.Why)
                {
                    case "guild":
                        lines.Add(what + " goes to " + b.To + ", the guild's new leader.");
                        break;
                    case "allowed":
                        lines.Add(b.Candidates.Count > 1
                            ? what + " goes to " + b.To + " (picked at random from the players allowed on it: " + string.Join(", ", b.Candidates) + ")."
                            : what + " goes to " + b.To + ", the only player allowed on it.");
                        break;
                    case "ward":
                        lines.Add(what + " goes to " + b.To + " with the ward around it.");
                        break;
                    default:
                        // Covers "none" and any reason not listed above.
                        if (b.Ward) lines.Add(what + " has nobody to go to: it is taken down. What it protected stays standing, but unprotected.");
                        else lines.Add(what + " has nobody to go to: it is abandoned (no one can use it).");
                        break;
                }
            }
            return lines;
        }

        #endregion

        #region Log

        static string LogPath
        {
            get { return System.IO.Path.Combine(System.IO.Path.Combine(System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "ValheimMMO"), "characters"), "transfer_handovers.log"); }
        }

        public static void Log(string id, string line)
        {
            // The timestamp is in UTC, and the move id is in brackets so one move's lines can be
            // picked out.
            string s = string.Format("{0:yyyy-MM-dd HH:mm:ss} [{1}] {2}", System.DateTime.UtcNow, id, line);
            Plugin.Log.LogInfo("Transfers: handover " + s);
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(LogPath));
                // A failed write only logs a warning, so the move itself goes on.
                System.IO.File.AppendAllText(LogPath, s + "\n");
            }
            catch (System.IO.IOException ex) { Plugin.Log.LogWarning("Transfers: could not write the handover log: " + ex.Message); }
            catch (System.UnauthorizedAccessException ex) { Plugin.Log.LogWarning("Transfers: could not write the handover log: " + ex.Message); }
        }

        /// <summary>The newest lines, newest first.</summary>
        public static List<string> LogTail(int count)
        {
            // Reads the whole file and reverses it. A missing or unreadable file gives an empty
            // list.
            try { return System.IO.File.Exists(LogPath) ? System.IO.File.ReadAllLines(LogPath).Reverse().Take(count).ToList() : new List<string>(); }
            catch (System.IO.IOException) { return new List<string>(); }
        }

        #endregion

        public static string ToJson(Plan p) => JsonConvert.SerializeObject(p);
        private static readonly System.Random Rng = new System.Random();
    }
}
