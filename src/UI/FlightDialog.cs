/*
 * Runs the flight menu, opened either at a Flight Master NPC or at a Valkyrie perch, and starts
 * the flight the player picks from it. The window, the NPC and the perch are kept in static
 * fields: Open or OpenAtNode sets which of the two modes is active, Rebuild draws from that, and
 * Tick closes the menu once the player leaves. Rebuild gives each destination its route and price,
 * using RouteTo for camps and perches and HallRoute for the guild hall. Each enabled Fly button
 * calls Fly or FlyToHall, which check Refusal again, spend the gold, announce the route to
 * FlightServer and start FlightRide.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Currency;
using ValheimMMO.Guilds;
using ValheimMMO.Npcs;
using ValheimMMO.Progression;
using ValheimMMO.World;

namespace ValheimMMO.UI
{
    // The Flight Master's menu, and the flight itself.
    //
    // Every camp the player has found is a destination; a camp they've never
    // found is listed unnamed. Valkyrie perches the player has found are
    // listed beside the camps, and the route and its price is shown beside
    // each destination, so the player can see what a trip costs before
    // committing.
    public static class FlightDialog
    {
        const float Width = 640f;
        const float Height = 640f;

        /// <summary>
        /// One row height shared by camp, perch and guild hall rows.
        /// </summary>
        const float CampRowH = 56f;

        /// <summary>
        /// Reused across openings, and created again only when missing or no longer Alive.
        /// </summary>
        static UiWindow _win;
        /// <summary>
        /// Open sets this and clears _node, and OpenAtNode does the reverse, so Rebuild and Tick
        /// tell the two modes apart by which one is null.
        /// </summary>
        static QuestNpc _npc;
        // The perch the rider is talking to, when the menu was opened at one
        // instead of at a Flight Master.
        static FlightNode _node;

        // The upgrade that lets a guild hall be flown to, and what a guild
        // flight costs against a camp's: the hall is not a camp, the price is
        // doubled, and the road is slower.
        public const string RoostUpgrade = "roost";
        public const float HallPriceFactor = 2f;
        public const float HallPace = 0.6f;

        /// <summary>
        /// Null in Flight Master mode. Close does not clear _node, so after a perch visit this
        /// keeps the last perch id until Open is called.
        /// </summary>
        public static string AtNodeId
        {
            get { return _node == null ? null : _node.Id; }
        }

        public static bool IsOpen
        {
            get { return _win != null && _win.IsOpen; }
        }

        // The whole price of a trip, scaled by the player's saga.
        public static int Cost(int legs)
        {
            // The network price is multiplied by the saga factor and rounded, with a floor of 1 so
            // any trip charges something. With 10 legs and a factor of 0.84, 8.4 rounds to 8; with
            // 0 legs the result is 1.
            return Mathf.Max(1, Mathf.RoundToInt(legs * Saga.FlightPriceFactor(Player.m_localPlayer)));
        }

        public static int Cost(Vector3 from, Vector3 to)
        {
            // The price of a single straight leg, measured on the ground plane, so height
            // differences add nothing.
            return Cost(FlightNetwork.LegPrice(Utils.DistanceXZ(from, to)));
        }

        // Every stop the player has earned.
        public static HashSet<string> Known(Player p)
        {
            HashSet<string> found = Camps.Discovered(p);
            // Perch ids join the set only while perches are on, so with perches off no route can
            // pass through or end at a perch.
            if (FlightNodes.On)
            {
                foreach (string id in FlightNodeClient.Found)
                    found.Add(id);
            }
            return found;
        }

        // The way from here to the destination over known stops. Null when the
        // destination is not reachable by the network from where you are.
        public static FlightNetwork.Route RouteTo(Player p, FlightNetwork.Stop here, FlightNetwork.Stop dest, out string why)
        {
            why = null;
            // No route and no reason for a missing end or a trip to where the player already
            // stands. The menu never asks for the current stop's route.
            if (here == null || dest == null || here.Id == dest.Id)
                return null;
            HashSet<string> found = Known(p);
            if (!found.Contains(dest.Id))
            {
                why = "Undiscovered";
                return null;
            }
            FlightNetwork.Route route = FlightNetwork.Find(here.Id, dest.Id, found);
            // When pathfinding over known stops fails, Blocker supplies the text shown in place of
            // a route.
            if (route == null)
                why = FlightNetwork.Blocker(here.Id, dest.Id, found);
            return route;
        }

        // To a guild hall: the way is to the known stop nearest the hall, and
        // the last leg is the stretch from there to the hall itself. Null when
        // there is no place to leave from.
        public static FlightNetwork.Route HallRoute(Player p, FlightNetwork.Stop here, Vector3 hall, out int cost)
        {
            cost = 0;
            if (here == null)
                return null;
            // One set serves both to choose the landing stop and to find the path to it.
            HashSet<string> found = Camps.Discovered(p);
            found.UnionWith(Known(p));
            Camps.Camp landing = FlightNetwork.NearestNode(hall, found);
            // When there is no landing stop, or the player is already at it, there are no network
            // legs to fly.
            FlightNetwork.Route way = landing == null || landing.Id == here.Id
                ? null
                : FlightNetwork.Find(here.Id, landing.Id, found);
            if (way == null)
                way = new FlightNetwork.Route { Nodes = { here } };
            // The last stretch runs from the route's final stop to the hall and is added to the
            // length and to the leg price. For example, legs priced 12 plus a stretch priced 3
            // make 15; with a saga factor of 1, Cost gives 15 and the hall factor makes it 30.
            float last = Utils.DistanceXZ(way.Nodes[way.Nodes.Count - 1].Position, hall);
            way.Length += last;
            way.Price += FlightNetwork.LegPrice(last);
            cost = Mathf.RoundToInt(Cost(way.Price) * HallPriceFactor);
            return way;
        }

        public static void Open(QuestNpc npc)
        {
            // Flight Master mode: the departure is the NPC's camp.
            _npc = npc;
            _node = null;
            // Builds the window on first use, or again after it has been destroyed.
            if (_win == null || !_win.Alive)
                _win = UiWindow.Create("FlightDialog", Width, Height, Close);
            _win.Open();
            // A guild member asks for hall state here. Rebuild reads whatever
            // GuildHallClient.State holds at the moment it runs.
            if (GuildClient.State?.Name != null)
                GuildHallClient.Request("hall");
            Rebuild();
        }

        public static void OpenAtNode(FlightNode node)
        {
            _npc = null;
            _node = node;
            if (_win == null || !_win.Alive)
                _win = UiWindow.Create("FlightDialog", Width, Height, Close);
            _win.Open();
            if (GuildClient.State?.Name != null)
                GuildHallClient.Request("hall");
            Rebuild();
        }

        public static void Refresh()
        {
            // Does nothing while closed, so outside code can call it at any time.
            if (IsOpen)
                Rebuild();
        }

        public static void Close()
        {
            if (!IsOpen)
                return;
            _win.Close();
        }

        public static void Tick()
        {
            if (!IsOpen)
                return;
            Player p = Player.m_localPlayer;
            // The menu ends when the player walks away from it.
            if (p == null || UiKit.EscPressed()
                || ((_npc == null && (_node == null || !FlightNodes.On
                    || Utils.DistanceXZ(p.transform.position, _node.Pos) > FlightNodes.Reach + 6f))
                || (_npc != null && Vector3.Distance(p.transform.position, _npc.transform.position) > 6f)))
            {
                Close();
            }
        }

        static void Rebuild()
        {
            Player p = Player.m_localPlayer;
            // Nothing is drawn without a player or without a mode set.
            if (p == null || (_npc == null && _node == null))
                return;
            _win.SetTitle(_node != null ? _node.Name : _npc.Def.name, _node != null ? "Valkyrie Perch" : "Flight Master");
            RectTransform c = _win.NewContent();
            // The departure stop is the perch itself, or the camp the NPC belongs to.
            FlightNetwork.Stop here = _node != null
                ? FlightNetwork.Of(_node)
                : FlightNetwork.Of(Camps.Get(_npc.Def.camp));
            // At a perch, the reason the flight can't leave from it, if any.
            bool found = _node != null;
            // A departure reason is worked out only at a perch; in Flight Master mode moat stays
            // null and Fly buttons depend only on gold.
            string moat = found ? (FlightNodes.On ? FlightNodeClient.DepartureRefusal(p)
                : "The Valkyrie perches are dark on this realm.") : null;
            // A perch the player hasn't found yet can't be flown from.
            if (found && !FlightNodeClient.Found.Contains(_node.Id))
                moat = moat ?? "Finding this perch";
            HashSet<string> discovered = Known(p);

            // Perches are ordered by zone, then by name, so the list order is stable between
            // rebuilds.
            List<FlightNode> perches = FlightNodes.Offered.OrderBy(n => n.Zone).ThenBy(n => n.Name).ToList();
            int perchesKnown = perches.Count(n => discovered.Contains(n.Id));

            UiKit.SectionHeader(c, 0, "Destinations", string.Format("{0} discovered", discovered.Count));
            ScrollRect listScroll;
            RectTransform scroll = UiKit.ScrollView(UiKit.Stretch("List",
                c, 0, 40f, 0f, 36f), out listScroll);
            Flow flow = new Flow(scroll, 0f, 0f);

            // Every camp gets a row; unknown camps are shown as "Undiscovered" with no button.
            foreach (FlightNetwork.Stop s in Camps.All.Select(FlightNetwork.Of).ToList())
            {
                bool here_ = here != null && s.Id == here.Id;
                bool known = discovered.Contains(s.Id);
                string why = null;
                // A route is looked up only for known camps other than the current one.
                FlightNetwork.Route route = known && !here_
                    ? RouteTo(p, here, s, out why)
                    : null;

                RectTransform row = flow.Row(CampRowH, here_, null, 6f,
                    route != null ? Theme.Gold : (Color?)null);
                if (known)
                {
                    // The caption is the blocking reason, or empty. Routes with more than two
                    // nodes have stops in between: A to B to C shows "Over", while A to C shows
                    // "Straight there".
                    string through = route == null
                        ? why ?? ""
                        : route.Nodes.Count > 2
                            ? string.Format("Over {0}, {1:0} m", route.Via, route.Length)
                            : string.Format("Straight there, {0:0} m", route.Length);
                    UiKit.RowText(row, s.Name, TextStyle.BodyBold, 18f, 360f,
                        route != null || here_ ? Theme.Text : Theme.TextMuted, false, 24f, 9f);
                    UiKit.RowText(row, through, TextStyle.Caption, 18f, 420f,
                        route != null ? Theme.TextDim : Theme.TextMuted, false, 20f, -11f);
                }
                else
                {
                    UiKit.RowText(row, "Undiscovered", TextStyle.BodyBold, 18f, 300f,
                        Theme.TextMuted, false);
                }

                if (here_)
                {
                    UiKit.RowText(row, Theme.Tint("You are here", Theme.HexGood), TextStyle.BodyBold, 18f, 160f,
                        null, true, 0f, 0f);
                }
                else if (route != null)
                {
                    int cost = Cost(route.Price);
                    // The button is enabled only when the player's gold covers the price and no
                    // departure reason is set. The lambda captures this iteration's route and
                    // cost, which are declared inside the loop.
                    UiKit.RowButton(row, "Fly (" + Economy.Format(cost) + ")", 12f, 140f,
                        () => Fly(p, route, cost),
                        Gold.Get(p) >= cost && moat == null, ButtonKind.Primary);
                }
            }

            if (perches.Count > 0)
            {
                flow.Space(8f);
                flow.Header("Valkyrie perches",
                    string.Format("{0} of {1} found", perchesKnown, perches.Count));
                // Only found perches get rows; the rest are counted in the summary row below.
                foreach (FlightNode pn in perches.Where(n => discovered.Contains(n.Id)))
                {
                    FlightNetwork.Stop s = FlightNetwork.Of(pn);
                    bool here_ = here != null && s.Id == here.Id;
                    string why = null;
                    // RouteTo returns null when here is null, so such rows show no button.
                    FlightNetwork.Route route = here_ ? null : RouteTo(p, here, s, out why);

                    RectTransform row = flow.Row(CampRowH, here_, null, 6f,
                        route != null ? Theme.Gold : (Color?)null);
                    string through = route == null
                        ? why ?? ""
                        : route.Nodes.Count > 2
                            ? string.Format("Over {0}, {1:0} m", route.Via, route.Length)
                            : string.Format("Straight there, {0:0} m", route.Length);
                    UiKit.RowText(row, pn.Name, TextStyle.BodyBold, 18f, 360f,
                        route != null || here_ ? Theme.Text : Theme.TextMuted, false, 24f, 9f);
                    UiKit.RowText(row, through, TextStyle.Caption, 18f, 420f,
                        route != null ? Theme.TextDim : Theme.TextMuted, false, 20f, -11f);

                    if (here_)
                    {
                        UiKit.RowText(row, Theme.Tint("You are here", Theme.HexGood), TextStyle.BodyBold, 18f, 160f,
                            null, true, 0f, 0f);
                    }
                    else if (route != null)
                    {
                        int cost = Cost(route.Price);
                        UiKit.RowButton(row, "Fly (" + Economy.Format(cost) + ")", 12f, 140f,
                            () => Fly(p, route, cost),
                            Gold.Get(p) >= cost && moat == null, ButtonKind.Primary);
                    }
                }
                // For example, 7 perches offered with 4 found shows "3 more perches to find".
                if (perchesKnown < perches.Count)
                {
                    RectTransform left = flow.Row(44.8f, false, null, 6f);
                    UiKit.RowText(left, string.Format("{0} more perches to find", perches.Count - perchesKnown),
                        TextStyle.BodyBold, 18f, 440f, Theme.TextMuted, false, 24f, 4f);
                    UiKit.RowText(left, "Walk the wild to find them and touch the post.",
                        TextStyle.Caption, 18f, 440f, Theme.TextMuted, false, 20f, -10f);
                }
            }

            // A guild's own hall sits past the camps, with its own (higher) price, and can only be
            // flown to once the guild has built the Roost and the hall is active.
            GuildHallView hall = GuildHallClient.State;
            if (hall != null && hall.Has)
            {
                flow.Space(8f);
                flow.Header("Guild hall", "slower, and dearer than a camp");
                // The Roost level is read from the hall's upgrade list, and is 0 when that upgrade
                // is absent.
                int roost = hall.Upgrades.Find(u => u.Id == RoostUpgrade)?.Level ?? 0;
                RectTransform row = flow.Row(CampRowH, false, null, 6f, roost > 0 && hall.Active ? Theme.Gold : (Color?)null);
                Vector3 to = new Vector3(hall.X, hall.Y, hall.Z);
                // The straight ground distance is used for the fallback caption and for the 50 m
                // minimum below.
                float dist = here == null ? 0f : Utils.DistanceXZ(here.Position, to);
                int fare = 0;
                FlightNetwork.Route onward = here == null ? null : HallRoute(p, here, to, out fare);
                UiKit.RowText(row, "<" + hall.Guild + "> hall", TextStyle.BodyBold, 18f, 300f,
                    Theme.Text, false, 24f, 9f);
                // The first matching case wins: no Roost, then a lapsed hall, then a route with
                // stops past the first (every node after the departure is listed), then plain
                // distance. HallRoute's single-node fallback falls through to the distance text.
                string via = roost <= 0 ? "Needs the Valkyrie Roost (guild upgrade)"
                    : !hall.Active ? "The hall has lapsed"
                    : onward != null && onward.Nodes.Count > 1
                        ? string.Format("Over {0}, {1:0} m",
                            string.Join(", ", onward.Nodes.Skip(1).Select(n => n.Name).ToArray()), onward.Length)
                    : string.Format("{0:0} m", dist);
                UiKit.RowText(row, via, TextStyle.Caption, 18f, 420f,
                    roost > 0 && hall.Active ? Theme.TextDim : Theme.TextMuted,
                    false, 20f, -11f);
                // The button also needs the hall to be more than 50 m from the departure, so a
                // hall right beside it gets no button.
                if (roost > 0 && hall.Active && onward != null && dist > 50f)
                {
                    int cost = fare;
                    UiKit.RowButton(row, "Fly (" + Economy.Format(cost) + ")", 12f, 140f,
                        () => FlyToHall(p, onward, to, cost),
                        Gold.Get(p) >= cost && moat == null, ButtonKind.Primary);
                }
            }

            // The scroll height is set to the total height of the rows added, so every row can be
            // reached.
            UiKit.SetScrollHeight(scroll, flow.Y);

            RectTransform note = UiKit.Rect("Note", c, new Vector2(0.5f, 0f), Vector2.zero, new Vector2(0, 28f), new Vector2(0.5f, 0f));
            note.anchorMin = new Vector2(0, 0);
            note.anchorMax = new Vector2(1, 0);
            // The departure reason is put before the note, but only in perch mode.
            UiKit.Fill(note, ((moat != null && found) ? moat + ". " : "") + "The Valkyries fly the roads between camps and perches, only over stops you have found. Walk into a camp, or touch a perch's post, to discover it.",
                TextStyle.Caption, Theme.TextMuted, TextAnchor.MiddleCenter);

            _win.NewFooter();
            _win.FooterButton("Goodbye", ButtonKind.Secondary, Close);
            _win.FooterText(Theme.GoldText(Gold.Get(p)));
        }

        // Why a ride can't begin, or null if it can: an empty reason when the rider is already
        // carried, the perch's own refusal when leaving from a perch, and a refusal when the
        // rider carries what can't be teleported.
        static string Refusal(Player p)
        {
            // An empty string means refuse without a toast, because both callers skip the toast
            // when the reason is empty. Checks run in order, so a ride already in progress wins
            // over every other reason.
            if (FlightRide.Active != null)
                return "";
            if (_node != null)
            {
                // Checked again at click time instead of reusing the moat from Rebuild, since
                // conditions may have changed since the menu was drawn.
                string moat = FlightNodes.On ? FlightNodeClient.DepartureRefusal(p)
                    : "The Valkyrie perches are dark on this realm.";
                if (moat != null)
                    return moat;
            }
            if (!p.IsTeleportable(false))
                return "The Valkyrie won't carry ore or metal";
            return null;
        }

        // To the member's own hall, off the end of the network: the whole run,
        // the legs and the last stretch, is flown slower (HallPace).
        static void FlyToHall(Player p, FlightNetwork.Route route, Vector3 hall, int cost)
        {
            string refusal = Refusal(p);
            if (refusal != null)
            {
                if (refusal.Length > 0)
                    Toast.Show(refusal, Theme.Bad, 3f);
                return;
            }
            // Gold is checked again here, because the button's enabled state was set when the menu
            // was drawn.
            if (!Gold.TrySpend(p, cost))
            {
                Toast.Show("Not enough money", Theme.Bad, 3f);
                return;
            }
            EconomyTelemetry.Count("flight", cost);
            // The menu is closed before the ride begins.
            Close();
            // The first node is the departure, so the waypoints start at the next stop; the hall
            // is the final point.
            List<FlightNetwork.Stop> through = route.Nodes.Skip(1).ToList();
            // Along with the stop ids, the server is sent the hall position and the slower pace.
            FlightServer.Announce(route.Nodes.Select(c => c.Id).ToList(), hall, HallPace);
            // The player lands 4 m off the hall on both ground axes. The flight is counted for
            // achievements only when Begin returns true, though gold is already spent by then.
            if (FlightRide.Begin(p,
                through.Select(c => c.Position).ToList(),
                through.Select(c => c.Name).ToList(),
                hall + new Vector3(4f, 0f, -4f), "your guild hall", HallPace))
                Achievements.Count(p, "flights");
        }

        public static void Fly(Player p, FlightNetwork.Route route, int cost)
        {
            string refusal = Refusal(p);
            if (refusal != null)
            {
                if (refusal.Length > 0)
                    Toast.Show(refusal, Theme.Bad, 3f);
                return;
            }
            if (!Gold.TrySpend(p, cost))
            {
                Toast.Show("Not enough money", Theme.Bad, 3f);
                return;
            }
            EconomyTelemetry.Count("flight", cost);
            Close();
            // The last node is the destination; its Landing point, not its Position, is where the
            // ride ends.
            FlightNetwork.Stop destination = route.Nodes[route.Nodes.Count - 1];
            List<FlightNetwork.Stop> through = route.Over.ToList();
            // The server is sent every stop id on the route, departure included.
            FlightServer.Announce(route.Nodes.Select(c => c.Id).ToList());
            if (FlightRide.Begin(p,
                through.Select(c => c.Position).ToList(),
                through.Select(c => c.Name).ToList(),
                destination.Landing, destination.Name))
                Achievements.Count(p, "flights");
        }
    }
}
