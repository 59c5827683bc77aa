/*
 * Handles the GM-only /roads console command: it sends requests through GmClient, and OnReply
 * receives the server's answers, filling the shared Spots list or updating walk progress. Next and
 * prev either page through the report by Index or, when WalkRoad is set, move WalkStep metres
 * along one road. Sync rebuilds the map pins and creates or destroys the labels object, and Tick
 * calls it whenever those fall out of step with Show or with the latest report. A report has to
 * arrive before goto, next or prev can find any spot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using Newtonsoft.Json.Linq;
using Splatform;
using UnityEngine;

namespace ValheimMMO.Server
{
    // Check the roads. /roads report asks the server for its road checks and lists the
    // flagged spots with their x and z coordinates. Or just step through them: the game
    // map and the world around you mark each one, and paging through here teleports you
    // to it.
    //
    // GM characters only.
    public static class GmRoads
    {
        /// <summary>
        /// One flagged spot from a report, filled from the reply's JSON in OnReply. N is the number
        /// the server gave it, which goto uses; it is not the spot's position in Spots.
        /// </summary>
        public sealed class Spot
        {
            public int N;
            public string Check = "";
            public int Road;
            public float Along;
            public float X;
            public float Z;
            public float Size;
            public string Detail = "";
        }

        public static readonly List<Spot> Spots = new List<Spot>();
        public static int Index = -1;     // position in Spots, for next/prev
        public static bool Show;          // flags drawn on the map and in the world
        public static int WalkRoad = -1;  // -1: stepping through the list; else walking this road
        /// <summary>
        /// WalkLength stays 0 until a roads_tp reply in walk mode sets it, and Step treats 0 as no
        /// end at all.
        /// </summary>
        public static float WalkAlong, WalkLength;
        public const float WalkStep = 50f;

        private static GameObject _labels;
        private static readonly List<Minimap.PinData> Pins = new List<Minimap.PinData>();
        private static int _version;      // bumped after each report
        /// <summary>
        /// The _version the current pins were built for. Starting at -1 makes the first Tick call
        /// Sync.
        /// </summary>
        private static int _pinsFor = -1;

        public static void RegisterCommands()
        {
            new Terminal.ConsoleCommand("roads", "<report|goto <n>|goto road <id> <metres>|next|prev|show|walk <id>> - check the roads (GM characters)",
                args =>
                {
                    // Args[0] is the command word itself, so only the subcommand and its arguments
                    // are passed on.
                    return Command(args.Args.Skip(1).ToArray());
                });
        }

        public static string Command(string[] a)
        {
            if (!GmClient.Mine) { GmClient.Say("Road checks are for GM characters."); return "not a GM"; }
            // No arguments falls through to the help text in the default branch.
            string sub = a.Length > 0 ? a[0].ToLowerInvariant() : "help";
            switch (sub)
            {
                case "report":
                    GmClient.Request("roads_report", null);
                    return sub;
                case "goto":
                    // The road form needs all four words to parse. If any of them fails, the
                    // numeric form below fails too, because "road" is not a number, and the usage
                    // line is shown. Leaving walk mode here keeps the reply from being read as a
                    // walk step.
                    if (a.Length >= 2 && a[1].ToLowerInvariant() == "road" && a.Length >= 3
                        && int.TryParse(a[2], out int rd) && a.Length >= 4 && float.TryParse(a[3], out float along))
                    {
                        WalkRoad = -1;
                        GmClient.Request("roads_tp", new JObject { ["road"] = rd, ["along"] = along });
                        return sub;
                    }
                    // n is matched against Spot.N, not the list position.
                    if (a.Length >= 2 && int.TryParse(a[1], out int n)) { GoTo(n); return sub; }
                    GmClient.Say("/roads goto <n> | /roads goto road <id> <metres>");
                    return sub;
                case "next": Step(1); return sub;
                case "prev": Step(-1); return sub;
                case "show":
                    // Without an argument this toggles. With one, only exactly "on" turns it on,
                    // and any other word turns it off.
                    Show = a.Length >= 2 ? a[1] == "on" : !Show;
                    GmClient.Say(Show ? "Roads: flagged spots drawn on your map and in the world (only you see them)."
                                      : "Roads: markers off.");
                    Sync();
                    return sub;
                case "walk":
                    if (a.Length >= 2 && int.TryParse(a[1], out int id))
                    {
                        // Clearing WalkLength stops Step from clamping to the previous road's
                        // length before the new reply arrives.
                        WalkRoad = id; WalkAlong = 0; WalkLength = 0;
                        GmClient.Request("roads_tp", new JObject { ["road"] = id, ["along"] = 0f });
                        return sub;
                    }
                    GmClient.Say("/roads walk <road id>, then /roads next and /roads prev step every "
                        + WalkStep + " m along it.");
                    return sub;
                default:
                    GmClient.Say("/roads report | goto <n> | goto road <id> <metres> | next | prev | show [on|off] | walk <road id>");
                    return sub;
            }
        }

        private static void GoTo(int n)
        {
            // Index only moves when the number is found.
            int i = Spots.FindIndex(s => s.N == n);
            if (i < 0) { GmClient.Say(Spots.Count == 0 ? "Run /roads report first." : $"No flagged spot {n} (1-{Spots.Count})."); return; }
            Index = i;
            WalkRoad = -1;
            GmClient.Request("roads_tp", new JObject { ["n"] = n });
        }

        // In walk mode next/prev move along the road; otherwise they page the list.
        private static void Step(int d)
        {
            if (WalkRoad >= 0)
            {
                // With WalkAlong at 480 and a length of 500, next asks for 530 and clamps to 500.
                // The press after that clamps to 500 again, matches, and says end of the road.
                // Going back from 0 clamps -50 to 0 in the same way.
                float a = Mathf.Clamp(WalkAlong + d * WalkStep, 0f, WalkLength > 0 ? WalkLength : float.MaxValue);
                if (Mathf.Approximately(a, WalkAlong)) { GmClient.Say(d > 0 ? "End of the road." : "Start of the road."); return; }
                WalkAlong = a;
                GmClient.Request("roads_tp", new JObject { ["road"] = WalkRoad, ["along"] = a });
                return;
            }
            if (Spots.Count == 0) { GmClient.Say("Run /roads report first."); return; }
            // Right after a report Index is -1: next goes from -1 to 0, the first spot, and prev
            // starts from 0 and wraps to the last spot.
            int from = Index < 0 && d < 0 ? 0 : Index;
            // The second modulo fixes the negative remainder C# gives. With 5 spots and a start of
            // 0, prev gives (-1 % 5 + 5) % 5 = 4.
            Index = ((from + d) % Spots.Count + Spots.Count) % Spots.Count;
            GoTo(Spots[Index].N);
        }

        public static void OnReply(string op, bool ok, JObject data)
        {
            // Failed or empty replies change nothing.
            if (!ok || data == null) return;
            if (op == "roads_report")
            {
                Spots.Clear();
                // A reply without "spots" leaves the list empty.
                foreach (JToken t in (JArray)data["spots"] ?? new JArray())
                    Spots.Add(new Spot
                    {
                        N = (int)t["n"], Check = (string)t["check"], Road = (int)t["road"],
                        Along = (float)t["along"], X = (float)t["x"], Z = (float)t["z"],
                        Size = (float)t["size"], Detail = (string)t["detail"],
                    });
                // A new report restarts paging and leaves walk mode.
                Index = -1; WalkRoad = -1;
                // Only the first 40 are printed; the rest are still reachable by number or by
                // paging.
                foreach (Spot s in Spots.Take(40))
                    GmClient.Say($"{s.N}. {s.Check}: road {s.Road} at {s.Along:0} m ({s.X:0}, {s.Z:0}) {s.Detail}");
                if (Spots.Count > 40) GmClient.Say($"... {Spots.Count - 40} more: /roads goto <n>, or /roads next");
                if (Spots.Count > 0) GmClient.Say("/roads goto <n> | next | prev | show");
                // Bumping the version marks the pins as stale for Tick, on top of the direct Sync
                // here.
                _version++;
                Sync();
            }
            else if (op == "roads_tp" && WalkRoad >= 0)
            {
                // Only walk mode uses roads_tp replies. The server's along replaces the local
                // value, and its length becomes the end Step clamps to.
                WalkLength = (float)data["length"];
                WalkAlong = (float)data["along"];
                GmClient.Say($"Walk of road {WalkRoad}: {WalkAlong:0} of {WalkLength:0} m. /roads next, /roads prev.");
            }
        }

        // Each frame: keep the pins and the labels in step with what's wanted.
        public static void Tick()
        {
            // The labels object should exist exactly when Show is on; a mismatch, or pins built
            // for an older report, triggers a rebuild.
            if (Show != (_labels != null) || _pinsFor != _version) Sync();
        }

        private static void Sync()
        {
            Minimap map = Minimap.instance;
            if (map != null)
                foreach (Minimap.PinData p in Pins) map.RemovePin(p);
            // Pins are always rebuilt from scratch rather than updated.
            Pins.Clear();
            _pinsFor = _version;
            if (Show && map != null && GmClient.Mine)
                foreach (Spot s in Spots)
                    Pins.Add(map.AddPin(new Vector3(s.X, 0f, s.Z), Minimap.PinType.Icon3,
                        $"{s.N}. {s.Check} (road {s.Road})", false, false, 0L, default(PlatformUserID)));

            if (Show && GmClient.Mine && _labels == null)
            {
                _labels = new GameObject("ValheimMMO_RoadLabels");
                // Kept across scene loads; only the branch below destroys it.
                UnityEngine.Object.DontDestroyOnLoad(_labels);
                _labels.AddComponent<Labels>();
            }
            else if (!Show || !GmClient.Mine)
            {
                if (_labels != null) { UnityEngine.Object.Destroy(_labels); _labels = null; }
            }
        }

        // The spots within 100 m of you, as numbered labels just above the ground, so you
        // can tell them apart even when a cluster is together. Drawing is all this does;
        // the map pins are kept in Sync.
        private sealed class Labels : MonoBehaviour
        {
            private GUIStyle _style;

            private void OnGUI()
            {
                Player lp = Player.m_localPlayer;
                Camera cam = Utils.GetMainCamera();
                if (lp == null || cam == null || Spots.Count == 0) return;
                // Built lazily inside OnGUI, because Unity only lets GUI.skin be read during GUI
                // calls.
                if (_style == null)
                    _style = new GUIStyle(GUI.skin.label)
                    {
                        fontSize = 13, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter,
                        normal = { textColor = new Color(1f, 0.82f, 0.25f) }
                    };
                Vector3 player = lp.transform.position;
                foreach (Spot s in Spots)
                {
                    // Horizontal distance only; height is ignored.
                    if (Utils.DistanceXZ(player, new Vector3(s.X, 0, s.Z)) > 100f) continue;
                    float ground = player.y;
                    // Falls back to the player's own height when the ground height isn't
                    // available.
                    if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(new Vector3(s.X, 0, s.Z), out float g)) ground = g;
                    Vector3 sp = cam.WorldToScreenPoint(new Vector3(s.X, ground + 2.5f, s.Z));
                    // A z of zero or less means the point is behind the camera.
                    if (sp.z <= 0) continue;
                    // Screen y counts up from the bottom but GUI y counts down from the top, hence
                    // the flip. The 220 by 28 box is centred on the point.
                    GUI.Label(new Rect(sp.x - 110f, Screen.height - sp.y - 14f, 220f, 28f),
                        $"{s.N}. {s.Check} {s.Size:0.#}", _style);
                }
            }
        }
    }
}
