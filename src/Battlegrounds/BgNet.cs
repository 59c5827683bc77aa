/*
 * Defines the JSON shapes the battlegrounds exchange (join requests, spawn spots, notices, entry
 * orders, invites, status, map listings and live match views) and a hook for honor awards. BgNet
 * writes any object to JSON and reads it back without throwing. Each message class uses public
 * fields with defaults, so a field missing from incoming JSON keeps its default. Positions travel
 * as separate x, y, z floats, and a Vector3 property rebuilds them for game code. BgRewards keeps
 * a capped record of awards and forwards each one to a replaceable sink.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

namespace ValheimMMO.Battlegrounds
{
    /// <summary>Battleground wire format: JSON over two ZRoutedRpc messages.</summary>
    public static class BgNet
    {
        /// <summary>
        /// The two routed RPC names that carry these JSON strings, one for requests and one for
        /// messages.
        /// </summary>
        public const string ReqRpc = "ValheimMMO_BgReq";
        public const string MsgRpc = "ValheimMMO_BgMsg";

        public static string Json(object o) => JsonConvert.SerializeObject(o);
        /// <summary>
        /// Null input becomes an empty string, and a parse failure or a JSON null yields a fresh T
        /// with its field defaults. For example, Read&lt;BgSpot&gt;("null") returns a BgSpot whose
        /// has is false, so callers never get null back.
        /// </summary>
        public static T Read<T>(string json) where T : new() { try { return JsonConvert.DeserializeObject<T>(json ?? "") ?? new T(); } catch { return new T(); } }
    }

    public class BgRequest
    {
        public bool party;
        public int level;
        public string map = "any";
        public string leader = "";
        public List<string> roster = new List<string>();
        public string cls = "";
        public string name = "";
        public float x, y, z;
        /// <summary>
        /// Pos is computed from x, y, z and excluded from JSON, so only the three floats go over
        /// the wire.
        /// </summary>
        [JsonIgnore]
        public Vector3 Pos => new Vector3(x, y, z);
        public string killer = ""; // death reports
    }

    public class BgSpot
    {
        public float x, y, z;
        public float yaw;
        public float delay;
        /// <summary>
        /// Only At sets this to true, so a default or failed read of a BgSpot reports no usable
        /// spot.
        /// </summary>
        public bool has;
        [JsonIgnore]
        public Vector3 Pos => new Vector3(x, y, z);
        /// <summary>
        /// Copies the vector's components into the serializable fields and marks the spot as
        /// present.
        /// </summary>
        public static BgSpot At(Vector3 p, float yaw = 0f, float delay = 0f) => new BgSpot { x = p.x, y = p.y, z = p.z, yaw = yaw, delay = delay, has = true };
        public string why = "";
    }

    public class BgNotice
    {
        public bool center;
        public string text = "";
        public string color = "#ffd75e";
    }

    public class BgEnter
    {
        public int copy;
        public int team;
        public string match = "";  // host-realm match id
        public string map = "";
        public float x, y, z;
        public float yaw;
        [JsonIgnore]
        public Vector3 Pos => new Vector3(x, y, z);
    }

    public class BgInvite
    {
        public string match = "";
        public string map = "";
        public string mapName = "";
        public string kind = "";
        public int size;
        public float left;
    }

    public class BgStatus
    {
        public bool queued;
        public string map = "";
        public string mapName = "";
        public float since;
        public string bracket = "";
        public string inMatch = "";
        public float deserter;
        public BgInvite invite;
    }

    public class BgMapInfo
    {
        public string id = "";
        public string name = "";
        public string kind = "";
        public string description = "";
        public int teamSize;
        public int minPerSide;
        public int queued;
        public int running;
        public float timeLimit;
        public int scoreToWin;
    }

    public class BgInfo
    {
        public int level;
        public int minLevel;
        public string bracket = "";
        public List<BgMapInfo> maps = new List<BgMapInfo>();
    }

    public class BgPlayerView
    {
        public string name = "";
        public int team;
        public string cls = "";
        public int level;
        public int kills, deaths, hk, obj1, obj2, honor; // score row
        public bool fallen, away;
    }

    public class BgFlagView
    {
        public int team;
        public float x, y, z;
        public string state = "home";
        public string carrier = "";
        public float left;
        public int stacks;
        [JsonIgnore]
        public Vector3 Pos => new Vector3(x, y, z);
    }

    public class BgPointView
    {
        public string id = "";
        public string name = "";
        public int owner = -1;
        public int capTeam = -1;
        public float progress;
        public bool contested;
    }

    public class BgMatchView
    {
        public string id = "";
        public string map = "";
        public int copy;
        public string phase = "";
        public float phaseLeft;
        public float timeLeft;
        public int[] score = new[] { 0, 0 };
        public int bracketTop;
        public float received;
        public int winner = -2;
        public List<BgPlayerView> players = new List<BgPlayerView>();
        public List<BgFlagView> flags = new List<BgFlagView>();
        public List<BgPointView> points = new List<BgPointView>();
    }

    public static class BgRewards
    {
        /// <summary>Records an honor award for a player and hands it to <see cref="Sink"/>; the last
        /// 200 awards stay in <see cref="Recent"/>.</summary>
        public static void Award(string characterName, int amount, string reason)
        {
            // An empty name or an amount of zero or less is dropped before recording, so Recent
            // and Sink only see positive awards.
            if (string.IsNullOrEmpty(characterName) || amount <= 0) return;
            Recent.Add($"{characterName}|{amount}|{reason}");
            // Removing one entry per add keeps at most 200 entries, oldest first.
            if (Recent.Count > 200) Recent.RemoveAt(0);
            // If the sink throws, the exception is only logged as a warning, so the award stays in
            // Recent; a null Sink skips forwarding.
            try { Sink?.Invoke(characterName, amount, reason); }
            catch (System.Exception ex) { Plugin.Log.LogWarning($"Battlegrounds: honor for {characterName} failed: {ex.Message}"); }
        }

        /// <summary>
        /// The default sink only logs the award; assigning a new delegate replaces it for all later
        /// calls.
        /// </summary>
        public static System.Action<string, int, string> Sink =
            (name, amount, reason) => Plugin.Log.LogInfo($"Battlegrounds: {name} earns {amount} honor ({reason})");

        public static readonly System.Collections.Generic.List<string> Recent = new System.Collections.Generic.List<string>();
    }
}
