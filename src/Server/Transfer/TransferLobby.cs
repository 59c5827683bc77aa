/*
 * Serves three lobby requests about moving a character to another realm: a preview of destinations
 * and blockers, a confirmed start, and a cancel. Handle routes each op, and preview and start
 * share Preview. Preview checks the service, ownership, confirmation and name on the calling
 * thread, then queues the hub lookups on the thread pool. Targets turns the hub's realm directory
 * into a sorted list of destinations, each either eligible or carrying a refusal reason. Every
 * outcome reaches the caller through the done callback, and a start with no blockers posts
 * TransferServer.Begin back to the game thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ValheimMMO.Server.Hub;
using ValheimMMO.Server.Identity;

namespace ValheimMMO.Server.Transfer
{
    /// <summary>
    ///   the lobby's face of the transfer service. The client asks for a
    ///   preview (transfer_preview) to see where the character can go, and
    ///   starts the move only after the player confirms BY NAME
    ///   (transfer_start), so a one-click dialogue can never move anyone.
    ///   Cancel asks the hub to abandon an unresolved transfer. The work runs
    ///   on the common pool: the hub round-trips take several seconds and the
    ///   main thread must not wait for them.
    /// </summary>
    public static class TransferLobby
    {
        /// <summary>
        /// Builds the failure reply that every refusal in this class sends through done: ok false
        /// plus a message meant for the player.
        /// </summary>
        static JObject Error(string message)
        {
            return new JObject { ["ok"] = false, ["error"] = message };
        }

        /// <summary>
        /// Returns true when op is one of the three transfer requests, having arranged for done to
        /// be called, possibly later and from another thread. For any other op it returns false and
        /// never calls done. Every string taken from the request passes through Clip first.
        /// </summary>
        public static bool Handle(string op, string account, JObject r,
            Action<JObject> done)
        {
            switch (op)
            {
                case "transfer_preview":
                    Preview(account, Clip((string)r["name"]), Clip((string)r["target"]),
                            Clip((string)r["newName"]), false, null, done);
                    return true;
                case "transfer_start":
                    Preview(account, Clip((string)r["name"]), Clip((string)r["target"]),
                            Clip((string)r["newName"]), true,
                            Clip((string)r["confirm"]), done);
                    return true;
                case "transfer_cancel":
                    // A missing name becomes an empty string for the lookup. A character that
                    // doesn't exist and one owned by another account get the same reply.
                    CharacterServer.Record c = CharacterServer.ByName(
                        Clip((string)r["name"]) ?? "");
                    if (c == null || c.Account != account)
                    {
                        done(Error("No such character."));
                        return true;
                    }
                    // The callback receives null on success and a reason string otherwise. The id
                    // passed in is whatever ActiveOut reports for this character.
                    TransferServer.Cancel(TransferServer.ActiveOut(c.Name), c.Name,
                        why => done(why == null
                            ? new JObject { ["ok"] = true, ["message"] =
                                c.Name + " stays here." }
                            : Error(why)));
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Caps a request string at 32 characters and only then trims it. A 40-character value with
        /// a leading space is cut to its first 32 characters before that space is removed. Null
        /// stays null.
        /// </summary>
        static string Clip(string s)
        {
            if (s == null) return null;
            return (s.Length > 32 ? s.Substring(0, 32) : s).Trim();
        }

        /// <summary>
        /// Cheap failures are answered at once on the calling thread. With start false, the call
        /// ends in done(reply) unless an early check fails. With start true, it ends in an error or
        /// in the result of TransferServer.Begin.
        /// </summary>
        static void Preview(string account, string name, string target,
            string newName, bool start, string confirm, Action<JObject> done)
        {
            if (TransferServer.Enabled == null || !TransferServer.Enabled.Value ||
                !HubClient.Configured)
            {
                done(Error("Moving characters to another realm isn't " +
                    "open on this realm."));
                return;
            }
            CharacterServer.Record c = CharacterServer.ByName(name ?? "");
            if (c == null || c.Account != account)
            {
                done(Error("No such character."));
                return;
            }
            // The confirmation must equal the stored name apart from case, so "BOB" confirms a
            // character named Bob. A null confirm never matches.
            if (start && !string.Equals(confirm, c.Name,
                    StringComparison.OrdinalIgnoreCase))
            {
                done(Error("Type the character's name to confirm the move."));
                return;
            }
            // finalName is the stored name when no rename is asked for, otherwise the requested
            // name as returned by Proper. Only a rename is run through the local NameProblem
            // check.
            string finalName = string.IsNullOrEmpty(newName) ? c.Name
                : CharacterServer.Proper(newName);
            if (!string.IsNullOrEmpty(newName))
            {
                string taken = CharacterServer.NameProblem(newName);
                if (taken != null) { done(Error("New name: " + taken)); return; }
            }
            List<string> blockers = TransferServer.Blockers(account, c);
            TransferHandover.Plan military = TransferHandover.Make(account, c.Name);
            // What the player is told to expect: blockers and handovers are
            // stated plainly instead of surfacing as a late, opaque refusal
            JObject reply = new JObject
            {
                ["ok"] = true,
                ["name"] = c.Name, ["level"] = c.Level, ["cls"] = c.ClassId,
                ["legacy"] = c.Legacy, ["finalName"] = finalName,
                ["blockers"] = new JArray(blockers.Cast<object>().ToArray()),
                ["handovers"] = new JArray(
                    TransferHandover.Describe(military, c.Name).Cast<object>().ToArray()),
                ["moving"] = TransferServer.MovingInfo(c.Name),
                ["here"] = HubClient.RealmId
            };
            // Read on the calling thread and captured, so the queued work uses the values as they
            // were when the request arrived.
            string here = HubClient.RealmId;
            bool legacy = c.Legacy;
            bool sharedAuctions = ValheimMMO.Social.SharedAuction.On;
            // the directory, the population figures and the destination's own
            // verdict on the name are hub round-trips, so they run off the
            // main thread
            ThreadPool.QueueUserWorkItem(_ =>
            {
                string why;
                // If the directory can't be fetched, a preview still succeeds with no targets and
                // the hub's reason attached, while a start is refused outright.
                JObject dir = HubClient.CallBlocking("realms",
                    new JObject { ["account"] = account }, out why, out bool _, 12000);
                if (dir == null)
                {
                    reply["targets"] = new JArray();
                    reply["hubError"] = why;
                    done(start ? Error("The realm directory can't be reached " +
                        "right now. Try again later.") : reply);
                    return;
                }
                string hereName;
                List<Target> targets = Targets(dir, here, out hereName);
                reply["hereName"] = hereName;
                reply["cooldownDays"] = (int?)dir["cooldownDays"] ?? 0;
                reply["targets"] = new JArray(targets.Select(t => (object)new JObject { ["id"] = t.Id, ["name"] = t.Name,
                    ["measure"] = t.Measure, ["online"] = t.Online,
                    ["eligible"] = t.Eligible, ["why"] = t.Why }).ToArray());
                // A missing waitDays reads as 0 and adds no blocker. A wait of 1 reads "1 day" and
                // a wait of 3 reads "3 days".
                int wait = (int?)dir["account"]?["waitDays"] ?? 0;
                if (wait > 0)
                    blockers.Add("This account moved a character recently. The " +
                        "next move is possible in " + wait + " day" +
                        (wait == 1 ? "" : "s") + ".");
                // The busy message is skipped when a local blocker already mentions "already
                // moving", so the same fact isn't shown twice.
                if ((bool?)dir["account"]?["busy"] == true &&
                    !blockers.Any(b => b.Contains("already moving")))
                    blockers.Add("One of this account's characters is already moving.");
                if (sharedAuctions)
                    blockers.AddRange(ValheimMMO.Social.SharedAuction.HubBlockers(c.Name, here));
                // An unknown or empty target id leaves chosen null. Only an eligible destination
                // is asked about the name. An ineligible or missing choice matters only on start,
                // where its reason becomes a blocker.
                Target chosen = targets.FirstOrDefault(t => t.Id == target);
                if (chosen != null && chosen.Eligible)
                {
                    // the target owns its name pool: let IT rule on whether the
                    // name is free there
                    JObject ask = new JObject
                    {
                        ["account"] = account, ["name"] = finalName,
                        ["legacy"] = legacy, ["from"] = here,
                        ["version"] = HubClient.Version
                    };
                    // The query goes through the hub to the chosen realm under a fresh random id.
                    // Its result is a JSON string, parsed only when the query's state is "done".
                    JObject q = HubClient.CallBlocking("query", new JObject
                    {
                        ["id"] = "q-" + RealmCrypto.RandomHex(12),
                        ["type"] = "transfer_check", ["to"] = chosen.Id,
                        ["payload"] = ask.ToString(Formatting.None),
                        ["timeout"] = 7
                    }, out why, out bool _, 15000);
                    JObject verdict = null;
                    try
                    {
                        // A result that fails to parse is treated like no answer: verdict stays
                        // null and the player is told to try again.
                        verdict = q != null && (string)q["state"] == "done"
                            ? JObject.Parse((string)q["result"] ?? "{}")
                            : null;
                    }
                    catch (JsonException) { }
                    if (verdict == null)
                        blockers.Add(chosen.Name + " didn't answer. Try again " +
                            "in a moment.");
                    else
                    {
                        reply["check"] = verdict;
                        if (finalName != c.Name)
                        {
                            // a rename the destination would refuse is refused
                            // before anyone walks or waits
                            string verdictLocal = HubNames.CheckBlocking(finalName, account);
                            if (verdictLocal != null)
                                blockers.Add("The name " + finalName +
                                    " can't be used: " + verdictLocal +
                                    ". Choose another.");
                        }
                        // nameFree must be present and true, so a missing field counts as taken.
                        // "it is taken" is used when the destination gives no nameProblem.
                        if ((bool?)verdict["nameFree"] != true)
                            blockers.Add("The name " + finalName + " can't be used on " +
                                chosen.Name + ": " + ((string)verdict["nameProblem"] ?? "it is taken") +
                                ". Choose a new name for it there.");
                        // Each string in the destination's problems array becomes a blocker
                        // prefixed with the realm's name. A missing array adds none.
                        foreach (string p in (verdict["problems"] as JArray ?? new JArray())
                                 .Select(t => (string)t))
                            blockers.Add(chosen.Name + ": " + p);
                    }
                }
                else if (start)
                    blockers.Add(chosen == null ? "Choose the realm to move to."
                        : chosen.Why);
                // Exact duplicates are dropped, and this list replaces the one set when the reply
                // was built. On start, the first remaining blocker is the error shown.
                reply["blockers"] = new JArray(blockers.Distinct().Cast<object>().ToArray());
                if (!start) { done(reply); return; }
                if (blockers.Count > 0) { done(Error(blockers[0])); return; }
                // the move itself begins on the game thread
                HubClient.Post(() =>
                {
                    string error, id;
                    error = TransferServer.Begin(account, c.Name, chosen.Id,
                        chosen.Name, finalName == c.Name ? "" : finalName,
                        out id);
                    done(error == null
                        ? new JObject { ["ok"] = true, ["id"] = id,
                            ["message"] = c.Name + " is moving to " +
                                chosen.Name +
                                (finalName != c.Name ? " as " + finalName : "") +
                                ". Stay logged out of both realms until it " +
                                "is done (usually within a minute)." }
                        : Error(error));
                });
            });
        }

        /// <summary>
        /// One destination as shown to the player. Why holds the refusal when Eligible is false,
        /// and Measure stays -1 when the directory gives no population figure.
        /// </summary>
        class Target
        {
            public string Id, Name, Why;
            public double Measure = -1;
            public int Online;
            public bool Eligible;
        }

        /// <summary>the directory list, each with a verdict. A character can
        ///   only move from a live realm into a live realm, and only into one
        ///   measuring FEWER players than here (characters flow toward the
        ///   quieter), unless the target names this realm among the origins it
        ///   is open to. Refusals are stated as reasons</summary>
        static List<Target> Targets(JObject dir, string here, out string hereName)
        {
            // This realm's own directory entry supplies its display name, its measure and whether
            // it is live. With no entry, the name falls back to the id, the measure to -1 and live
            // to false, so every target is refused.
            JObject me = (dir["realms"] as JArray ?? new JArray()).OfType<JObject>()
                .FirstOrDefault(x => (string)x["id"] == here);
            hereName = (string)me?["name"] ?? here;
            double hereN = (double?)me?["measure"] ?? -1;
            bool hereLive = (string)me?["kind"] == "live";
            List<Target> targets = new List<Target>();
            foreach (JObject x in (dir["realms"] as JArray ?? new JArray()).OfType<JObject>())
            {
                string id = (string)x["id"];
                if (id == here) continue;
                Target t = new Target { Id = id, Name = (string)x["name"] ?? id,
                    Measure = (double?)x["measure"] ?? -1,
                    Online = (int?)x["online"] ?? 0 };
                // The checks run in order and the first failing one supplies Why. The order is:
                // this realm live, target live, transfers not switched off, fresh and accepting,
                // compatible version, then population.
                if (!hereLive)
                    t.Why = "Only characters of a live realm can move.";
                else if ((string)x["kind"] != "live")
                    t.Why = "Test realms don't take live characters.";
                else if ((bool?)x["transfers"] == false)
                    // the destination's operator has the character-move service
                    // switched off: name the reason instead of a generic refusal
                    t.Why = t.Name + " doesn't take part in character moves.";
                else if ((bool?)x["fresh"] != true || (bool?)x["accepting"] != true)
                    t.Why = t.Name + " isn't taking characters right now.";
                else
                {
                    // a build refuses a package sealed under another version:
                    // say why here, not after the handover
                    string versionProblem = RealmVersion.Problem(t.Name,
                        (string)x["version"], HubClient.Version);
                    if (versionProblem != null) t.Why = versionProblem;
                    else
                    {
                        // a realm may name the origins it takes characters
                        // from regardless of population
                        JArray open = x["openFrom"] as JArray;
                        // If this realm measures 50, a target at 30 is eligible and one at 50 or
                        // 80 is refused. A target at -1 has no known population. Whenever a
                        // target's openFrom lists this realm, it is accepted before population is
                        // looked at.
                        if (open != null && open.Any(o => (string)o == here))
                            t.Eligible = true;
                        else if (t.Measure < 0 || hereN < 0)
                            t.Why = "The realms' populations aren't known yet.";
                        else if (t.Measure >= hereN)
                            t.Why = t.Name + " has more players than " + hereName +
                                    ": characters only move to a quieter realm.";
                        else
                            t.Eligible = true;
                    }
                }
                targets.Add(t);
            }
            // Eligible realms come first, and each group is ordered by rising measure. Eligible A
            // at 10, eligible C at 3 and refused B at 5 sort as C, A, B.
            return targets.OrderByDescending(t => t.Eligible)
                          .ThenBy(t => t.Measure).ToList();
        }

    }
}
