/*
 * Serves the Valkyrie perch feature over routed RPCs and keeps each character's found perches in a
 * per-world JSON store. Tick is called repeatedly. Whenever the RPC instance changes, it registers
 * the request handler on a server and the reply handler on any non-dedicated process. It clears
 * cached state when the network goes away and drives perch placement on the server. A request
 * names an operation: "sites" and "hello" are answered at once, while "touch" is throttled per
 * sender and goes through Touch, which checks range, records a first find and saves. Data loads
 * the store lazily and reloads it when the world name changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Dungeons;
using ValheimMMO.Mounts;
using ValheimMMO.QuickWins;
using ValheimMMO.Social;

namespace ValheimMMO.World
{
    /// <summary>
    /// Network side of the perches. Which perches a character has found is kept per world and
    /// character; nothing here costs gold and nothing is spent by using one.
    ///
    /// A client names a perch by id, never by position.
    /// </summary>
    public static class FlightNodeServer
    {
        public const string RequestRpc = "ValheimMMO_FnReq";
        public const string ReplyRpc   = "ValheimMMO_FnReply";

        /// <summary>
        /// Time.time of each sender's last throttled request, keyed by peer id; a further request
        /// within one second of it is dropped.
        /// </summary>
        private static readonly Dictionary<long, float> LastAsk = new Dictionary<long, float>();
        /// <summary>
        /// Recent finds shown by State, trimmed by Note to the newest 50 lines.
        /// </summary>
        public static readonly List<string> Log = new List<string>();
        /// <summary>
        /// Path of the old store the finds were carried over from; empty until a carry-over
        /// happens.
        /// </summary>
        public static string MigratedFrom = "";

        /// <summary>Found perches per character, keyed by lower-case character name.</summary>
        private class Store { public Dictionary<string, Record> Characters = new Dictionary<string, Record>(); }
        /// <summary>
        /// Found holds perch ids in the order they were found; Last is reset to 0 on every
        /// carried-over record.
        /// </summary>
        public class Record { public long Last; public List<string> Found = new List<string>(); }
        private static Store _store;
        private static string _path, _world;
        /// <summary>
        /// Handlers are registered on this instance; a new instance, such as after a reconnect,
        /// gets them registered again.
        /// </summary>
        private static ZRoutedRpc _registeredOn;

        public static void Tick()
        {
            // Without a network, everything is reset so that the next session registers again,
            // places perches again and reloads the store.
            if (ZRoutedRpc.instance == null || ZNet.instance == null) { _registeredOn = null; FlightNodes.Forget(); _store = null; return; }
            // A reference comparison, so registration runs once per instance rather than on every
            // tick.
            if (!ReferenceEquals(_registeredOn, ZRoutedRpc.instance))
            {
                _registeredOn = ZRoutedRpc.instance;
                if (ZNet.instance.IsServer()) _registeredOn.Register<ZPackage>(RequestRpc, RPC_Request);
                // A listen host is both server and client, so it registers both handlers.
                if (!ZNet.instance.IsDedicated()) _registeredOn.Register<ZPackage>(ReplyRpc, FlightNodeClient.RPC_Reply);
            }
            // TryResolve throttles itself and returns early once placement is done, so calling it
            // every tick costs little.
            if (ZNet.instance.IsServer() && FlightNodes.On) FlightNodes.TryResolve();
        }

        private static void Note(string line) { Plugin.Log.LogInfo("FlightNodes: " + line); Log.Add(line); if (Log.Count > 50) Log.RemoveAt(0); }

        // ----- store
        private static Store Data()
        {
            // A null world name maps to the file name "world"; a change of name reloads, so finds
            // from different worlds never mix.
            string world = ZNet.instance != null ? ZNet.instance.GetWorldName() : null;
            if (world != _world || _store == null)
            {
                _world = world;
                _path = JsonStore.PathFor("flightnodes", world ?? "world");
                _store = JsonStore.Load<Store>(_path, "FlightNodes");
                // With no flightnodes file yet, finds stored under the old "wayshrines" name carry over.
                if (!File.Exists(_path))
                {
                    string old = JsonStore.PathFor("wayshrines", world ?? "world");
                    _store = JsonStore.Load<Store>(old, "FlightNodes (migration)");
                    // The old store is written under the new path only if it holds characters;
                    // otherwise nothing is saved and the check repeats on the next reload.
                    if (_store.Characters.Count > 0)
                    {
                        MigratedFrom = old;
                        foreach (var r in _store.Characters.Values) r.Last = 0;
                        Save();
                        Plugin.Log.LogInfo("FlightNodes: " + _store.Characters.Count + " characters' found shrines carried over from " + old);
                    }
                }
            }
            return _store;
        }
        /// <summary>
        /// A failed write is logged and swallowed, so the changes then live only in memory until a
        /// later Save succeeds.
        /// </summary>
        private static void Save() { try { JsonStore.Save(_path, _store); } catch (Exception ex) { Plugin.Log.LogWarning("FlightNodes: could not save: " + ex.Message); } }
        public static Record RecordOf(string name)
        {
            var s = Data();
            string key = name.ToLowerInvariant();
            // An unknown name gets an empty record that is not saved yet. Names that differ only
            // in case share one record.
            if (!s.Characters.TryGetValue(key, out var r)) s.Characters[key] = r = new Record();
            return r;
        }
        /// <summary>
        /// Read-only: unlike RecordOf it adds no record. An empty name is never found, and ids
        /// compare case-insensitively.
        /// </summary>
        public static bool IsFound(string name, string id)
            => !string.IsNullOrEmpty(name) && Data().Characters.TryGetValue(name.ToLowerInvariant(), out var r)
               && r.Found.Contains(id, StringComparer.OrdinalIgnoreCase);

        // ----- RPC
        private static void RPC_Request(long sender, ZPackage pkg)
        {
            string op; string arg = "";
            // Only "touch" carries an argument; a package that cannot be read is dropped without a
            // reply.
            try { op = pkg.ReadString(); if (op == "touch") arg = pkg.ReadString(); } catch (Exception) { return; }
            string name = DungeonServer.NameOf(sender);
            // A sender whose character name cannot be resolved gets no answer.
            if (string.IsNullOrEmpty(name)) return;
            // "sites" and "hello" skip the one-second throttle; "touch" and unknown operations
            // both refresh LastAsk.
            if (op == "sites") { SendSites(sender); return; }
            if (op == "hello") { SendState(sender, name, ""); return; }
            if (LastAsk.TryGetValue(sender, out float last) && Time.time - last < 1f) return;
            LastAsk[sender] = Time.time;
            if (op == "touch")
            {
                string refused = Touch(sender, name, arg, out var w, out bool fresh);
                if (refused != null) { Reply(sender, "refused", refused); return; }
                // Success always sends the full state; the text is set only on a first find, so
                // touching a known perch again sends state with empty text.
                SendState(sender, name, fresh ? "Valkyrie perch found: " + w.Name : "");
            }
        }

        private static void Reply(long peer, string kind, string text)
        {
            if (ZRoutedRpc.instance == null) return;
            var pkg = new ZPackage();
            pkg.Write(kind); pkg.Write(text ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, ReplyRpc, pkg);
        }

        private static void SendSites(long peer)
        {
            var pkg = new ZPackage();
            pkg.Write("sites");
            // Offered already leaves out perches in zones that are not open; with the feature off,
            // a count of zero is sent.
            var list = FlightNodes.On ? FlightNodes.Offered : new List<FlightNode>();
            pkg.Write(list.Count);
            foreach (var w in list)
            {
                // The field order here is the wire format, so whatever reads the reply must read
                // in this same order.
                pkg.Write(w.Id); pkg.Write(w.Name); pkg.Write(w.Biome.ToString());
                pkg.Write(w.Pos); pkg.Write(w.Yaw); pkg.Write(w.Zone);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, ReplyRpc, pkg);
        }

        private static void SendState(long peer, string name, string text)
        {
            var r = RecordOf(name);
            var pkg = new ZPackage();
            pkg.Write("state"); pkg.Write(text ?? "");
            // Only ids that Find still resolves are sent, so finds of perches since removed or in
            // closed zones stay stored but hidden.
            var shown = r.Found.Where(id => FlightNodes.Find(id) != null).ToList();
            pkg.Write(shown.Count);
            foreach (var id in shown) pkg.Write(id);
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, ReplyRpc, pkg);
        }

        /// <summary>Finding a perch needs the character within reach of its post.</summary>
        public static string Touch(long sender, string name, string id, out FlightNode w, out bool fresh)
        {
            fresh = false; w = null;
            if (!FlightNodes.On) return "The Valkyrie perches are dark on this realm.";
            w = FlightNodes.Find(id);
            if (w == null) return "There is no such perch.";
            var body = Hearthstone.BodyOf(sender);
            if (body == null) return "You are not in the world.";
            // The distance is measured on the ground plane and allows 4 m beyond Reach; with the
            // default radius of 6, a body up to 10 m away counts, at any height.
            if (Utils.DistanceXZ(body.GetPosition(), w.Pos) > FlightNodes.Reach + 4f) return "You have to be at the post to touch it.";
            var r = RecordOf(name);
            if (!r.Found.Contains(w.Id, StringComparer.OrdinalIgnoreCase))
            {
                // Saved only on a first find; repeated touches write nothing.
                r.Found.Add(w.Id); fresh = true; Save();
                Note(name + " found " + w.Name);
            }
            return null;
        }

        /// <summary>Why you cannot call the Valkyrie right now, or null if you may.</summary>
        public static string DepartureRefusal(long sender, string name, ZDO body)
        {
            // Checks run in order and the first failure is returned, so a dead player inside a
            // dungeon hears only the death message.
            if (body == null) return "You are not in the world.";
            var pos = body.GetPosition();
            // A missing health value reads as 1, which counts as alive.
            if (body.GetFloat(ZDOVars.s_health, 1f) <= 0 || DeathSystem.GhostOn(body)) return "Not while you are dead.";
            if (Hearthstone.PlaceRefusal(name, pos) != null) return "The Valkyries don't land in dungeons, raids or battlegrounds.";
            var online = DungeonServer.OnlinePlayers().FirstOrDefault(o => o.Peer == sender);
            string hunted = Hearthstone.HuntedBy(pos, online != null ? online.Body : null);
            if (hunted != null) return "Not in combat (" + hunted + " is hunting you).";
            if (MountServer.HasMountOut(name)) return "Not while on a mount.";
            if (FerryServer.CarriesOre(sender)) return "You carry ore or metal the Valkyrie would not take.";
            return null;
        }

        // ----- admin / editor
        public static object Admin(string name, string[] found)
        {
            var r = RecordOf(name);
            // A single "*" replaces the list with every currently offered perch. A null array
            // leaves the finds unchanged but still saves, which stores a newly created record.
            if (found != null) r.Found = found.Length == 1 && found[0] == "*" ? FlightNodes.Offered.Select(w => w.Id).ToList() : found.ToList();
            Save();
            return StateOf(name);
        }
        public static object StateOf(string name)
        {
            // Creates no record; an unknown or null name yields an empty found array.
            Record r = name != null && Data().Characters.TryGetValue(name.ToLowerInvariant(), out var got) ? got : null;
            return new { character = name, found = (r ?? new Record()).Found.ToArray() };
        }
        /// <summary>
        /// A diagnostic snapshot. nearest is null when there are no camps, and network lists each
        /// site's links in ordinal order, or none.
        /// </summary>
        public static object State() => new
        {
            on = FlightNodes.On, resolved = FlightNodes.ResolvedOk, loadedFrom = FlightNodes.LoadedFrom,
            problems = FlightNodes.Problems.ToArray(), log = Log.ToArray(), migratedFrom = MigratedFrom,
            sites = FlightNodes.Resolved.Select(w => new
            {
                id = w.Id, name = w.Name, biome = w.Biome.ToString(), zone = w.Zone,
                x = Math.Round(w.Pos.x, 1), y = Math.Round(w.Pos.y, 2), z = Math.Round(w.Pos.z, 1),
                yaw = Math.Round(w.Yaw), source = w.Source,
                nearest = Camps.All.OrderBy(c => Utils.DistanceXZ(c.Position, w.Pos)).Select(c => new { camp = c.Id, m = Math.Round(Utils.DistanceXZ(c.Position, w.Pos)) }).FirstOrDefault(),
                network = FlightNetwork.Network.TryGetValue(w.Id, out var tos) ? tos.OrderBy(x => x, StringComparer.Ordinal).ToArray() : new string[0]
            }).ToArray()
        };
    }
}
