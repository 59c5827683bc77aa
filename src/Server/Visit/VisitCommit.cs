using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Server.Hub;
using ValheimMMO.Social;

namespace ValheimMMO.Server.Visit
{
   // What a visitor does that has to be stored by his home realm waits here until home confirms a save that holds it, is dropped when home refuses it or
   // the visit ends first, and sends him home when home doesn't answer in time.
   public static class VisitCommit
   {
      public const string Unreachable = "Your home realm can't be reached right now, so this can't be done while you visit. Try again in a moment.";

      private static void Note(string line)
      {
         Log.Add($"{DateTime.UtcNow:HH:mm:ss} {line}");
         // Only the last 100 lines are kept; the 101st line pushes out the oldest.
         if (Log.Count > 100) Log.RemoveAt(0);
      }

      public static bool Applies(string name) => VisitHost.Of(name)?.State == "here";
      public static bool Applies(long peer) => Applies(CharacterServer.CharacterOf(peer));

      // Cheaply, before anything is charged: while home doesn't answer, nothing that needs it can start.
      public static string CanStart(string name)
      {
         // Null means go ahead. The message is returned only for a visitor whose home is
         // unreachable.
         return Applies(name) && !VisitHost.HomeReachable(name) ? Unreachable : null;
      }

      public static void Require(string name, string reason, Action ok, Action<string> fail)
      {
         VisitHost.Visitor v = VisitHost.Of(name);
         // Someone who isn't visiting needs nothing from home, so the action goes ahead at once.
         if (v == null || v.State != "here") { ok(); return; }
         // This fails before registering, so nothing waits on a home already known to be down.
         if (v.HomeDown) { fail(Unreachable); return; }
         // Needs one later than the next to go out: asked for the seq just about to go, that upload may be a save made before this happened.
         Step s = new Step { Visit = v.Id, Reason = reason, Need = v.GoodSeq + 1, Since = Time.time, Fresh = true, Ok = ok, Fail = fail };
         steps.Add(s);
         long peer = CharacterServer.PeerOfCharacter(name);
         Visits.Send(peer, "saving", new JObject { ["text"] = "Saving..." });    // not a shrug, not an error: he's doing something, and it will finish
         // The save this asks for is the upload that should carry GoodSeq + 1.
         CharacterServer.RequestSaveFrom(peer);
         s.Asked = true;
         Note($"{name}: {reason} waits for home (save {s.Need})");
      }

      // After a save that was already on its way, asked for by somebody else. (Require is for the actions, which are happening AT the save they then
      // wait on; this is for a save that's happening for other reasons and turning out to matter.)
      internal static void AfterSave(long peer, string reason, Action ok, Action<string> fail)
      {
         VisitHost.Visitor v = VisitHost.Of(CharacterServer.CharacterOf(peer));
         if (v == null) { ok(); return; }
         // The seq the save now on its way produces.
         Step s = new Step { Visit = v.Id, Reason = reason, Need = v.GoodSeq, Since = Time.time, Ok = ok, Fail = fail };
         steps.Add(s);
         Visits.Send(peer, "saving", new JObject { ["text"] = "Saving..." });
         Note($"{v.Name}: {reason} waits for home (save {s.Need})");
         // A checkpoint already in flight carries GoodSeq, so only start one when none is.
         if (!v.InFlight) VisitHost.SendCheckpoint(v, false);
      }

      // The auction hold: the charge goes through only once home has this visitor's current save. Register the step, then take the checkpoint it depends
      // on -- it's released when home confirms (VisitCommit.Accepted).
      // "done(null)" is the common path (home confirmed, or there was nothing to confirm); "done(why)" is a charge that didn't happen.
      public static void ForAuction(string name, string reason, Action<string> done)
      {
         VisitHost.Visitor v = VisitHost.Of(name);
         // With AckGoodSeq >= GoodSeq, say 7 >= 7, home already holds the newest save and the
         // charge needn't wait.
         if (v == null || v.State != "here" || v.AckGoodSeq >= v.GoodSeq) { done(null); return; }   // not a visit, or home already has this save
         if (steps.Any(s => s.Visit == v.Id && s.Reason == reason)) return;                          // one per visit and reason — a second one is ignored
         steps.Add(new Step { Visit = v.Id, Reason = reason, Need = v.GoodSeq, Since = Time.time, Ok = () => done(null), Fail = done });
         Note($"{name}: {reason} waits for home (save {v.GoodSeq})");
         if (!v.InFlight) VisitHost.SendCheckpoint(v, false);
      }

      // Is `v` waiting on things this visit still needs to finish with home? (the final check's condition)
      internal static bool Waiting(VisitHost.Visitor v) => steps.Any(s => s.Visit == v.Id && !(s.Need > v.GoodSeq));

      // Called from VisitHost's Update, for each step:
      //   - whether home's confirmed enough of this player's save: yes runs its ok, no waits;
      //   - or it's been too long to call it quiet: the visitor is sent home, and whether what he was doing happened is home's to report.
      public static void Tick()
      {
         if (steps.Count == 0) return;
         // Iterate over a copy, because Finish removes steps from the list while the loop runs.
         foreach (Step s in steps.ToList())
         {
            VisitHost.Visitor v = VisitHost.ById(s.Visit);
            if (v == null) { Finish(s, false, "The visit is over."); continue; }
            // Visitors not in the "here" state are skipped, and their steps neither run nor time
            // out.
            if (v.State != "here") continue;                                                        // they know
            if (s.Need <= v.AckGoodSeq) { Finish(s, true, null); continue; }
            // The save this step needs already exists here but home hasn't confirmed it, so send
            // it again whenever nothing is in flight.
            if (s.Need <= v.GoodSeq && !v.InFlight) VisitHost.SendCheckpoint(v, false);             // home refused it and hasn't said so yet -- say it now
            // The timeout defaults to 15 seconds when no setting is present. Late is set once, so
            // GoHome runs once per step. The step stays listed until an ack or the visit's end
            // settles it.
            if (!s.Late && Time.time - s.Since > (Visits.CommitSeconds?.Value ?? 15))
            {
               s.Late = true;
               Note($"{v.Name}: {s.Reason}: home didn't answer in time");
               VisitHost.GoHome(v.Name, "Your home realm didn't answer in time, so you are going home. What you were doing finishes there if your home realm stored it.", false);
            }
         }
      }

      /// <summary>
      /// The step is removed before its callback runs. A callback that registers new steps then
      /// sees a consistent list, and one that throws is never retried.
      /// </summary>
      private static void Finish(Step s, bool ok, string why)
      {
         steps.Remove(s);
         // This logs the visit id rather than a name, because the visitor may already be gone.
         Note($"{s.Visit}: {s.Reason}: {(ok ? "stored at home" : "dropped: " + why)}");
         // A throwing callback is logged and swallowed so the rest of Tick's loop still runs.
         try { if (ok) s.Ok(); else s.Fail(why); }
         catch (Exception e) { Plugin.Log.LogError($"Visits: commit step {s.Reason} failed: {e}"); }
      }

      // VisitHost: home confirmed a save through goodSeq. Releases whatever was waiting on one this confirms; if there's still something else waiting on a
      // later one, taking the fresher checkpoint now is what lets THAT be released, too -- the host only confirms what it's been sent, so without this the
      // second step would only ever clear by going late.
      internal static void Accepted(VisitHost.Visitor v, long goodSeq)
      {
         // A step is released once home confirms any save at or past the one it needs.
         foreach (Step s in steps.Where(s => s.Visit == v.Id && !(s.Need > goodSeq)).ToList()) Finish(s, true, null);
         // This compares against v.GoodSeq, the newest save held here, not the confirmed goodSeq.
         // It resends only for steps whose save exists but isn't yet confirmed.
         if (steps.Any(s => s.Visit == v.Id && !(s.Need > v.GoodSeq)) && !v.InFlight) VisitHost.SendCheckpoint(v, false);
      }

      // Home keeps saying no to this checkpoint. Whatever was waiting on something in it can't be released by any retry; it's been refused, and the
      // player's told that plainly from here.
      internal static void Refused(VisitHost.Visitor v, string why)
      {
         // Every step of this visit is dropped, including ones waiting on later saves.
         foreach (Step s in steps.Where(s => s.Visit == v.Id).ToList()) Finish(s, false, "Your home realm didn't accept this, so it didn't happen: " + why);
      }

      // Home didn't account for this checkpoint. Nothing is decided from its absence; a step waiting on it goes late in Tick.
      internal static void Unanswered(VisitHost.Visitor v) { }

      // Called on the way back. Only a fenced ending settles the steps here: what home confirmed is stored, everything else didn't happen.
      internal static void VisitEnding(VisitHost.Visitor v, bool fenced = false)
      {
         // After an unfenced ending the steps stay listed; Tick drops them once the visitor can no
         // longer be found by id.
         if (!fenced) return;
         foreach (Step s in steps.Where(s => s.Visit == v.Id).ToList())
         {
            // Only saves home confirmed count as stored; anything needing a later save is dropped.
            if (s.Need <= v.AckGoodSeq) Finish(s, true, null);
            else Finish(s, false, "Your home realm took your character back before this was stored, so it didn't happen.");
         }
      }

      /// <summary>
      /// For diagnostics: waitingFor is in seconds, and only the last 40 log lines are shown.
      /// </summary>
      public static object State() => new
      {
         steps = steps.Select(s => new { visit = s.Visit, reason = s.Reason, need = s.Need, waitingFor = Time.time - s.Since, late = s.Late }).ToArray(),
         log = Log.Skip(Math.Max(0, Log.Count - 40)).ToArray()
      };

      private class Step { public string Visit, Reason; public long Need; public float Since; public bool Fresh, Asked, Late; public Action Ok; public Action<string> Fail; }
      private static readonly List<Step> steps = new List<Step>();
      public static readonly List<string> Log = new List<string>();
   }

   // Friends and groups away. What a visit changes is only WHERE the answer comes from: the player's own server, not the visit host.
   public static class VisitFriends
   {
      public const string OpType = "friends_op";
      public const string PushType = "friends_push";

      internal static void Register()
      {
         HubNotes.On(OpType, OnOp);     // the visit host -> the player's own server: run this friends command as if the player had sent it
         HubNotes.On(PushType, OnPush); // the player's own server -> the visit host: what the player's client would otherwise have been told here
      }

      // A friends command of a visiting player: ask the player's own server and relay what it answered back down, as the line the player's own chat
      // window would have been sent had they been there.
      public static void Proxy(string name, string op, string arg)
      {
         VisitHost.Visitor v = VisitHost.Of(name);
         if (v == null || v.State != "here") return;
         HubNotes.Send(OpType, v.Home, new JObject { ["name"] = name, ["op"] = op, ["arg"] = arg });
      }

      private static void OnOp(string from, JObject m)
      {
         string name = (string)m["name"] ?? "";
         // The player's name comes from the message, so it is checked against the host they are
         // away at.
         if (VisitHome.AwayHost(name) != from) return;   // only the host the player is away at may ask for them
         string line = Social.FriendsServer.Handle(name, (string)m["op"], (string)m["arg"]);
         // An empty answer from FriendsServer relays nothing.
         if (!string.IsNullOrEmpty(line)) Push(name, "msg", line, false);
      }

      public static bool Away(string name) => VisitHome.AwayHost(name) != null;

      // A player's own server passes on what it would have told the player about their own friends or group: state, note (with its on flag) or msg, for
      // a line the player's own server would have put on their chat window itself.
      public static void Push(string name, string kind, string text, bool on)
      {
         string host = VisitHome.AwayHost(name);
         // A player who isn't away has no host to relay to, so nothing is sent.
         if (host != null) HubNotes.Send(PushType, host, new JObject { ["name"] = name, ["kind"] = kind, ["text"] = text, ["on"] = on });
      }

      private static void OnPush(string from, JObject m)
      {
         string name = (string)m["name"] ?? "";
         VisitHost.Visitor v = VisitHost.Of(name);
         if (v == null || v.Home != from) return;   // only the character's own server speaks for them
         string text = (string)m["text"] ?? "";
         // Unknown kinds are ignored.
         switch ((string)m["kind"])
         {
            case "state": ServerPlayers.Send(name, "ValheimMMO_FriendState", text); break;
            // A missing on flag counts as false.
            case "note": ServerPlayers.Send(name, "ValheimMMO_FriendNote", text, ((bool?)m["on"]).GetValueOrDefault()); break;
            case "msg": ServerPlayers.Send(name, "ValheimMMO_FriendMsg", text); break;
         }
      }
   }
}
