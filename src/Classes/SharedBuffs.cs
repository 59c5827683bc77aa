using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using ValheimMMO.Party;
using ValheimMMO.Progression;
using ValheimMMO.Pvp;
using ValheimMMO.Stats;
using ValheimMMO.UI;

namespace ValheimMMO.Classes {
    /// Offensive and defensive buffs cast on other players.
    ///
    /// Shape:
    ///   client -> RPC to the server -> the SERVER checks range, rate and that both players are really
    ///   there -> one targeted RPC to the target -> the target's own client applies it through Buffs.Offer.
    ///
    /// If the target already has an equal or stronger copy, it keeps its own and the caster is told.
    public static class SharedBuffs {
        const string RequestRpc = "ValheimMMO_BuffRequest";
        const string ApplyRpc = "ValheimMMO_BuffApply";
        const string ResultRpc = "ValheimMMO_BuffResult";
        const string NoteRpc = "ValheimMMO_BuffNote";

        /// Range to the target, measured on the server between the players' reference positions.
        public const float Range = 40f;
        const float MaxSeconds = 1800f;
        const float RangeSlack = 15f; // tolerance on the server's range test and on late answers
        const float MaxStrength = 2f;
        const int PerTenSeconds = 40;

        static readonly Dictionary<string, Def> Shareable = new Dictionary<string, Def> {
            ["nornsblessing"] = new Def { Name = "Norn's Blessing", Text = "+8 Intellect, +8 Stamina", Icon = "Feathers", Scope = BuffScope.Raid },
            ["runeofmight"] = new Def { Name = "Rune of Might", Text = "+12 Strength, +8 Stamina", Icon = "MaceIron", Scope = BuffScope.Raid },
            ["warding"] = new Def { Name = "Warding Rune", Text = "+10 Armor", Icon = "ArmorBronzeChest", Scope = BuffScope.Party },
        };

        static ZRoutedRpc _registeredOn;
        static readonly Dictionary<long, Queue<float>> Recent = new Dictionary<long, Queue<float>>();
        static readonly Dictionary<string, float> Given = new Dictionary<string, float>();
        // Counters for the status report.
        public static long Relayed, Refused, Kept;
        public static string LastReceived = "", LastNote = "", LastReach = "";

        sealed class Def { public string Name, Text, Icon; public BuffScope Scope; public bool WorldBuff; }

        /// Whether the buff can be given to other players.
        public static bool IsShareable(string id) { return id != null && Shareable.ContainsKey(id); }

        /// The sharing radius for a buff. Unknown ids report Party.
        public static BuffScope ScopeOf(string id) { Def d; return id != null && Shareable.TryGetValue(id, out d) ? d.Scope : BuffScope.Party; }
        public static bool IsWorldBuff(string id) { Def d; return id != null && Shareable.TryGetValue(id, out d) && d.WorldBuff; }

        /// id -> "Name|Label|world".
        public static Dictionary<string, string> Describe() {
            return Shareable.ToDictionary(kv => kv.Key, kv => kv.Value.Name + "|" + BuffReach.Label(kv.Value.Scope) + "|" + (kv.Value.WorldBuff ? "world" : ""));
        }

        /// The strength of a shared buff; every caster currently shares at full strength.
        public static float StrengthFor(Player caster, string id) {
            return 1f;
        }

        /// RPCs register on the session's router, which only exists in an online session. Register once per
        /// router, the moment it exists.
        public static void Tick() {
            if (ZRoutedRpc.instance == null) { _registeredOn = null; return; }
            if (_registeredOn == ZRoutedRpc.instance) return;
            _registeredOn = ZRoutedRpc.instance;
            ZRoutedRpc.instance.Register(RequestRpc, (Action<long, ZPackage>)RPC_Request);
            ZRoutedRpc.instance.Register(ApplyRpc, (Action<long, ZPackage>)RPC_Apply);
            ZRoutedRpc.instance.Register(ResultRpc, (Action<long, ZPackage>)RPC_Result);
            ZRoutedRpc.instance.Register(NoteRpc, (Action<long, ZPackage>)RPC_Note);
            Recent.Clear();
            Given.Clear();
        }

        /// Ask the server to apply this buff to the party members in reach and to the friendly player the
        /// caster is targeting. Returns the names of those asked.
        public static List<string> Share(Player caster, string id, float seconds, float strength) {
            var shared = new List<string>();
            if (caster == null || !IsShareable(id) || ZRoutedRpc.instance == null || ZNet.instance == null) return shared;
            long me = ZDOMan.GetSessionID();
            var scope = ScopeOf(id);
            // peer -> display name, so a player found twice is asked only once.
            var to = new Dictionary<long, string>();
            if (PartyManager.InParty)
                foreach (long peer in BuffReach.Peers(scope, caster.transform.position, Range))
                    if (peer != 0 && peer != me)
                        to[peer] = PartyManager.Members.FirstOrDefault(m => m.PeerId == peer)?.Name ?? "";
            // The targeted friendly player is included when the scope allows it.
            var cand = Combat.FriendlyTarget(caster, Range);
            if (cand != null && cand != caster) {
                long owner = OwnerOf(cand);
                if (owner != 0 && owner != me && BuffReach.AllowsTarget(scope, owner)) to[owner] = cand.GetPlayerName();
            }
            LastReach = id + "|" + BuffReach.Label(scope) + "|" + string.Join(",", to.Values.ToArray());
            foreach (var t in to) { Request(t.Key, id, seconds, strength); shared.Add(t.Value); }
            return shared;
        }

        public static void Request(long target, string id, float seconds, float strength) {
            var pkg = new ZPackage(); pkg.Write(target); pkg.Write(id ?? ""); pkg.Write(seconds); pkg.Write(strength);
            ZRoutedRpc.instance.InvokeRoutedRPC(RequestRpc, pkg);
        }

        /// The peer that owns the character, which is the client that applies effects to it.
        static long OwnerOf(Player p) {
            var z = p != null ? p.GetComponent<ZNetView>() : null;
            return z != null && z.IsValid() ? z.GetZDO().GetOwner() : 0L;
        }

        static void RPC_Note(long sender, ZPackage pkg) {
            var server = ZNet.instance?.GetServerPeer();
            if (server == null || sender != server.m_uid) return; // only the server speaks this line
            string id = pkg.ReadString(), from = pkg.ReadString();
            Def d; if (!Shareable.TryGetValue(id, out d)) return;
            LastNote = from + " already has an equal or stronger " + d.Name;
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, LastNote);
        }

        // ---- server --------------------------------------------------------------------------

        static void RPC_Request(long sender, ZPackage pkg) {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            long target; string id;
            float seconds, strength;
            try { target = pkg.ReadLong(); id = pkg.ReadString(); seconds = pkg.ReadSingle(); strength = pkg.ReadSingle(); }
            // An unparseable request is refused, not crashed on.
            catch (Exception) { Refused++; return; }

            ZNetPeer caster = ZNet.instance.GetPeer(sender), recipient = ZNet.instance.GetPeer(target);
            // The player who hosts the session has no peer of its own: its local player stands in.
            Player host = target == ZNet.GetUID() && !ZNet.instance.IsDedicated() ? Player.m_localPlayer : null;
            string recipientName = host != null ? host.GetPlayerName() : recipient?.m_playerName;
            string refusal = null;
            if (!IsShareable(id)) refusal = "not a buff others can get";
            else if (float.IsNaN(strength) || strength <= 0f || strength > MaxStrength || float.IsNaN(seconds)) refusal = "not a real strength or length";
            else if (caster == null || !caster.IsReady() || host == null && (recipient == null || !recipient.IsReady())) refusal = "a player is not online";
            else if (Vector3.Distance(caster.GetRefPos(), host != null ? host.transform.position : recipient.GetRefPos()) > Range + RangeSlack) refusal = "too far apart";
            else if (!Allow(sender)) refusal = "too many at once";
            // A buff on yourself is always allowed; otherwise a duel on either side blocks it.
            else if (sender != target && (Duels.InDuel(caster.m_playerName) || Duels.InDuel(recipientName))) refusal = "in a duel";

            if (refusal != null) {
                Refused++;
                Plugin.Log.LogInfo("Shared buffs: " + (caster?.m_playerName ?? sender.ToString()) + " -> "
                    + (recipientName ?? target.ToString()) + " '" + id + "' refused (" + refusal + ")");
                return;
            }
            var answer = new ZPackage();
            answer.Write(id); answer.Write(Mathf.Clamp(seconds, 1f, MaxSeconds)); answer.Write(strength);
            answer.Write(sender); answer.Write(caster.m_playerName ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC(target, ApplyRpc, answer);
            Given[GivenKey(sender, target, id)] = Time.time;
            Relayed++;
        }

        static string GivenKey(long caster, long target, string id) { return caster + ">" + target + ":" + id; }

        /// From a receiving client that already had an equal or stronger copy: tell the caster. Valid for a
        /// short while after the relay went out; anything else is dropped.
        static void RPC_Result(long sender, ZPackage pkg) {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            long caster; string id;
            try { caster = pkg.ReadLong(); id = pkg.ReadString(); }
            catch (Exception) { return; }
            string key = GivenKey(caster, sender, id);
            float at;
            if (!Given.TryGetValue(key, out at) || Time.time - at > RangeSlack) return; // never relayed, or stale
            Given.Remove(key);
            Kept++;
            ZNetPeer from = ZNet.instance.GetPeer(sender);
            var note = new ZPackage(); note.Write(id); note.Write(from?.m_playerName ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC(caster, NoteRpc, note);
        }

        static bool Allow(long sender) {
            float now = Time.time;
            if (!Recent.TryGetValue(sender, out Queue<float> q)) Recent[sender] = q = new Queue<float>();
            while (q.Count > 0 && now - q.Peek() > 10f) q.Dequeue();
            if (q.Count >= PerTenSeconds) return false;
            q.Enqueue(now);
            // Bounded: relays that never got an answer must not pile up forever.
            if (Given.Count > 4096) Given.Clear();
            return true;
        }

        // ---- target ---------------------------------------------------------------------------

        static void RPC_Apply(long sender, ZPackage pkg) {
            if (ZNet.instance == null) return;
            // Accept server-relayed buffs only; on a hosting client the server is this session itself.
            var from = ZNet.instance.GetServerPeer();
            long server = ZNet.instance.IsServer() ? ZDOMan.GetSessionID() : (from != null ? from.m_uid : 0L);
            if (server == 0L || sender != server) return;
            string id = pkg.ReadString();
            float seconds = Mathf.Clamp(pkg.ReadSingle(), 1f, MaxSeconds);
            float strength = Mathf.Clamp(pkg.ReadSingle(), 0.01f, 2f);
            long caster = pkg.ReadLong();
            string name = pkg.ReadString();

            var local = Player.m_localPlayer;
            Def def;
            if (!Shareable.TryGetValue(id, out def) || local == null || local.IsDead()) return;

            if (Buffs.Offer(id, seconds, strength) == Buffs.Result.AlreadyStronger) {
                LastReceived = def.Name + " from " + name + ": kept mine";
                // Tell the server, so the caster learns the buff was not needed.
                var ack = new ZPackage(); ack.Write(caster); ack.Write(id);
                ZRoutedRpc.instance.InvokeRoutedRPC(ResultRpc, ack);
                return;
            }

            AbilityFx.ShowBuffPublic(local, id, def.Name, def.Text, def.Icon, Buffs.Remaining(id));
            StatCalculator.Invalidate();
            LastReceived = def.Name + " from " + name;
            local.Message(MessageHud.MessageType.TopLeft, name + " gave you " + def.Name);
        }

        /// For self-check reports: relay counters and who got it last.
        public static object Status() { return new { Relayed, Refused, Kept, LastReceived, LastNote }; }
    }
}
