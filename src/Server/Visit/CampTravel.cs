using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Managers;
using Jotunn.Utils;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Cosmetics;
using ValheimMMO.Dungeons;
using ValheimMMO.Guilds;
using ValheimMMO.Mounts;
using ValheimMMO.Party;
using ValheimMMO.Pets;
using ValheimMMO.Progression;
using ValheimMMO.Sailing;
using ValheimMMO.UI;
using ValheimMMO.World;

namespace ValheimMMO.Server.Visit
{
    /// <summary>Travel to other shards, from a camp. <c>camp_realms</c> asks which realms will
    /// take a call from this camp right now and from whom; <c>camp_travel</c> sends: travel
    /// block, party question, and the trip.</summary>
    public static class CampTravel
    {
        /// <summary>The camp the caller is inside right now, refused unless it is the one they
        /// asked about.</summary>
        private static Camps.Camp CampOf(long peer, string want)
        {
            // An unknown peer, or one whose reference position is higher than 1000, counts as
            // outside every camp.
            var p = ZNet.instance?.GetPeer(peer);
            if (p == null || p.m_refPos.y > 1000.0f)
                return null;
            // Only the camp within 10 units of the caller is considered, and only if its Id
            // matches the one asked about. Naming another camp gets the same null as standing
            // outside.
            var found = Camps.ZoomAreaCamp(p.m_refPos, 10f);
            return found != null && found.Id == want ? found : null;
        }

        /// <summary>The handler's INFO question: which realms will take a call from here. Every
        /// peer may ask (only the open ones come back) and nothing here touches anything.</summary>
        internal static void Realms(long sender, string name, JObject a)
        {
            string camp = (string)a["camp"] ?? "";
            var c = CampOf(sender, camp);
            var realms = new JArray();
            // The name falls back to the camp that was asked about, so a refusal can still name it
            // while the caller is away from it.
            var msg = new JObject { ["camp"] = camp, ["campName"] = c?.Name ?? Camps.Get(camp)?.Name, ["realms"] = realms };
            // This is checked before the camp, so "travel is off" wins over "stand in the camp".
            if (!Visits.On || !Visits.UseOn("travel")) { msg["why"] = "Travel to other realms is off on this realm."; }
            else if (c == null) { msg["why"] = "Stand in the camp to travel from it."; }
            else
            {
                // A visitor is offered only its home realm, never the open list. The player count
                // is for this camp.
                var mine = VisitHost.Of(name);
                if (mine != null)
                    realms.Add(new JObject { ["realm"] = mine.Home, ["name"] = mine.HomeName, ["home"] = true, ["players"] = VisitUses.CountOn(mine.Home, camp) });
                else
                    foreach (var row in VisitUses.OpenRealms(camp))
                        realms.Add(row);
            }
            // There is always an answer, even a refusal with "why" and no realms, because the
            // client redraws from it.
            Visits.Send(sender, "camp_realms", msg);
        }

        /// <summary>The handler's travel question: send the caller, through the travel block,
        /// the party question and the trip, the party question carrying where the journey will
        /// set everyone down.</summary>
        internal static void Ask(long sender, string name, JObject a)
        {
            string camp = (string)a["camp"] ?? "", realm = (string)a["realm"] ?? "";
            var c = CampOf(sender, camp);
            if (c == null) { Visits.Tell(sender, "Stand in the camp to travel from it.", true); return; }
            var here = VisitHost.Of(name);
            // Going home skips the realm check, the travel block and the party question below.
            if (here != null)
            {
                // A visitor may only travel home from here.
                if (realm != here.Home) { Visits.Tell(sender, "You are visiting: go home to " + here.HomeName + " first.", true); return; }
                VisitHost.GoHome(name, "You travel home to " + c.Name + " on " + here.HomeName + ".", false);
                return;
            }
            // The realm must still be open right now, because the list the client shows can be
            // older than this request.
            var open = VisitUses.OpenRealms(camp).FirstOrDefault(r => (string)r["realm"] == realm);
            if (open == null) { Visits.Tell(sender, "That realm can't take travellers right now.", true); return; }
            var stopped = VisitUses.WhyNotNow(sender, name, "travel");
            // The message may already end with its own full stop; add one only when it needs it.
            if (stopped != null) { Visits.Tell(sender, stopped.EndsWith(".") ? stopped : "You can't travel now: " + stopped + ".", true); return; }
            // CampOf has already found this peer, so GetPeer here is not null.
            var at = ZNet.instance.GetPeer(sender).m_refPos;
            string destName = (string)open["name"];
            // Everyone lands at the same camp on the other side.
            var lands = new JObject { ["camp"] = c.Id, ["campName"] = c.Name };
            bool straight;
            string ask = EventParty.CampQuestion(new DungeonServer.Online { Name = name, Peer = sender, Pos = at },
                                                 realm, destName, lands, DungeonServer.OnlinePlayers(), out straight);
            VisitUses.AskTrip(sender, name, realm, destName, "travel", c.Id, lands, at, ask, straight);
        }
    }

    /// <summary>The client half: travel buttons on a quest giver's dialog at its camp,
    /// refreshed from the host's answer.</summary>
    public static class CampTravelClient
    {
        private static JObject _last;
        /// <summary>
        /// _askedAt starts at -100 so the first question is never held back by the five-second
        /// rule.
        /// </summary>
        private static float _at, _askedAt = -100f;
        private static string _askedFor;
        private static Action _rebuild;

        /// <summary>Offers realms to travel to on the dialog's footer. Two buttons at most,
        /// named for the place.</summary>
        public static void AddButtons(UiWindow win, Npcs.QuestNpc npc, Action rebuild)
        {
            if (win == null || npc?.Def == null || !CharacterClient.Active) return;
            // An empty role counts as "quest" and an empty camp as "starter".
            if ((string.IsNullOrEmpty(npc.Def.role) ? "quest" : npc.Def.role) != "quest") return;
            string camp = string.IsNullOrEmpty(npc.Def.camp) ? "starter" : npc.Def.camp;
            if (Camps.Get(camp) == null) return;
            _rebuild = rebuild;
            bool fresh = _last != null && (string)_last["camp"] == camp;
            // Ask again when the answer is for another camp or older than 20 seconds. For the same
            // camp, the old answer keeps showing while the new one is on its way.
            if (!fresh || Time.time - _at > 20.0f)
            {
                // One question only once every few seconds: a rebuild of the dialog must not
                // send it again.
                if (_askedFor != camp || Time.time - _askedAt > 5.0f) { _askedFor = camp; _askedAt = Time.time; VisitClient.Request("camp_realms", new JObject { ["camp"] = camp }); }
                // There is no answer for this camp yet, so no buttons are shown until Answer calls
                // the rebuild.
                if (!fresh) return;
            }
            string label = (string)_last["campName"] ?? "this camp";
            // A refusal carries an empty realms array, and a missing one gives no buttons at all.
            foreach (var r in ((_last["realms"] as JArray) ?? new JArray()).OfType<JObject>().Take(2))
            {
                // A missing "home" or "players" reads as false or 0.
                bool home = ((bool?)r["home"]).GetValueOrDefault();
                string name = (string)r["name"] ?? (string)r["realm"], realm = (string)r["realm"];
                int players = ((int?)r["players"]).GetValueOrDefault();
                var btn = win.FooterButtonLeft(home ? "Travel home to " + name + " (free)"
                                                   : "Travel to " + name + " (free)", ButtonKind.Secondary,
                                               () => Press(camp, realm), true, 0f);
                ItemTooltip.AttachText(btn.gameObject, () => home
                    ? "Back to " + label + " on " + name + ", where you live."
                    : string.Format("{0} on {1}: {2} {3} there now. Free. You arrive at the same camp and stay until you choose Go home. You stay in your party.", label, name, players, players == 1 ? "player" : "players"));
            }
        }

        private static void Press(string camp, string realm)
        {
            // Say why travel is blocked instead of leaving the button looking dead.
            var me = Player.m_localPlayer;
            // Without a local player nothing is checked here and the request still goes out. The
            // host checks the block again.
            string why = me != null ? VisitClient.Blocked(me, true) : null;
            if (why != null) { string msg = "You can't travel to another realm now (" + why + ")."; me.Message(MessageHud.MessageType.Center, msg); Toast.Show(msg, null, 4f); return; }
            VisitClient.Request("camp_travel", new JObject { ["camp"] = camp, ["realm"] = realm });
        }

        /// <summary>
        /// The rebuild calls AddButtons, which now sees a fresh answer and does not ask again.
        /// </summary>
        public static void Answer(JObject a)
        {
            _last = a;
            _at = Time.time;
            _rebuild?.Invoke();
        }

        /// <summary>What the dialog is standing on, for inspection.</summary>
        public static object State() => _last == null ? null
            : (object)new { camp = (string)_last["camp"], why = (string)_last["why"],
                            realms = _last["realms"], asked = Time.time - _at };

        public static void TestPress(string camp, string realm) => Press(camp, realm);
    }
}
