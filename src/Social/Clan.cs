/*
 * Keeps clan rosters as server-side global keys and mirrors each player's clan id and tag onto
 * their own ZDO so other clients can read them. Client actions validate locally and send an
 * operation package to the server. OnOp re-checks the request, rewrites the roster keys and
 * answers the sender with a reply RPC. OnReply stores the returned clan id in the player's custom
 * data and forces Tick to republish it. Harmony patches clear invites and register RPCs on
 * Game.Start, run Tick from the local player's stat update, prefix hover names with the tag and
 * drop damage between clanmates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Config;
using ValheimMMO.Factions;
using ValheimMMO.Progression;

namespace ValheimMMO.Social
{
    /// <summary>
    /// Cla (guilda) — PvE/coop (MMO+). Server stores the roster in global zone keys (like the
    /// world economy); each member syncs their clan id/tag onto their own ZDO (mmo_clan) every
    /// few seconds — the client reads it off the ghost, so the HUD/hover tag work everywhere the
    /// player is visible. Invites/replies travel as routed RPCs. Friendly fire blocked in Character.RPC_Damage.
    /// </summary>
    internal static class Clan
    {
        /// <summary>
        /// Read by IdOf for non-local players and written by Tick; other clients see the owner's
        /// ZDO, so this value is what makes a remote player's clan visible.
        /// </summary>
        public const string ZdoClan = "mmo_clan";        // int clan id (0 = none)
        public const string ZdoTag  = "mmo_clan_tag";    // string short tag

        /// <summary>
        /// Holds the local player's clan id as an invariant-culture integer string, set by OnReply
        /// and cleared by Leave or by Tick.
        /// </summary>
        private const string KeyMine   = "mmo.clan";     // m_customData on the local player
        private const string RpcOp     = "ValheimMMO_Clan";
        private const string RpcReply  = "ValheimMMO_ClanReply";
        private const string RpcInvite = "ValheimMMO_ClanInvite";
        private const string RpcChat   = "ValheimMMO_ClanChat";

        /// <summary>
        /// Set by every server reply.
        /// </summary>
        public static string LastMessage;
        /// <summary>
        /// Pending invites, at most one per clan id because OnInvite replaces an older one; Tick
        /// drops entries older than 120 seconds.
        /// </summary>
        public static readonly List<Invite> Invites = new List<Invite>();
        /// <summary>
        /// Seconds accumulated since the last ZDO sync; OnReply sets it to 99 to force a sync on
        /// the next Tick.
        /// </summary>
        private static float _syncT;

        public static bool Enabled { get { return ModConfig.ClanEnabled.Value; } }

        // hex-prefixed to dodge the zone-key '-'/spaces/|/;/: problem
        internal static string Esc(string s)
        {
            // Each UTF-8 byte becomes two lowercase hex digits after an 'h' prefix, e.g. "ab"
            // gives bytes 0x61 0x62 and so "h6162".
            byte[] b = Encoding.UTF8.GetBytes(s ?? "");
            StringBuilder sb = new StringBuilder(b.Length * 2);
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return "h" + sb;
        }

        internal static string Unesc(string s)
        {
            // Inverse of Esc: an 'h' followed by an even number of hex digits, which makes the
            // total length odd, is decoded back to UTF-8.
            if (string.IsNullOrEmpty(s)) return "";
            if (s[0] == 'h' && s.Length % 2 == 1)
            {
                try
                {
                    byte[] b = new byte[(s.Length - 1) / 2];
                    // Non-hex pairs throw, e.g. "hey" fails on "ey", and fall through to the
                    // URI-unescape path below.
                    for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(s.Substring(1 + i * 2, 2), 16);
                    return Encoding.UTF8.GetString(b);
                }
                catch { }
            }
            // Values that are not hex-escaped are URI-unescaped; if that throws, the raw text is
            // returned unchanged.
            try { return Uri.UnescapeDataString(s); } catch { return s; }
        }

        /// <summary>
        /// Roster header and member list are stored under separate global keys for the same id.
        /// </summary>
        private static string Key(int id) { return "mmo_clan_" + id; }
        private static string MembersKey(int id) { return "mmo_clanm_" + id; }

        public sealed class Info
        {
            public int Id;
            public string Name;
            public string Tag;
            public long LeaderUid;
            public long Xp;
            public int Bank;
            public int CreatedDay;
            /// <summary>
            /// Kept in roster order; new members are appended, so index 0 is the oldest remaining
            /// member and inherits leadership in the "leave" case.
            /// </summary>
            public readonly List<System.ValueTuple<long, string>> Members = new List<System.ValueTuple<long, string>>(); // (uid, name)

            public bool IsLeader(long uid) { return LeaderUid == uid; }
            public bool Has(long uid)
            {
                foreach (System.ValueTuple<long, string> m in Members) if (m.Item1 == uid) return true;
                return false;
            }
        }

        public sealed class Invite
        {
            public int ClanId;
            public string ClanName;
            public string FromName;
            public float Time;
        }

        public static long MyUid
        {
            get
            {
                // Prefers the profile's player id and falls back to the live local Player; 0 means
                // no identity is available yet.
                if (Game.instance != null && Game.instance.GetPlayerProfile() != null)
                    return Game.instance.GetPlayerProfile().GetPlayerID();
                return Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
            }
        }

        public static Info Get(int id)
        {
            // The header value is six '|' fields: escaped name, escaped tag, leader uid, xp, bank
            // and creation day. Fewer fields yield null, and any unparsable number stays 0.
            if (id <= 0 || ZoneSystem.instance == null) return null;
            string roster;
            if (!ZoneSystem.instance.GetGlobalKey(Key(id), out roster)) return null;
            string[] parts = roster.Split('|');
            if (parts.Length < 6) return null;
            Info info = new Info { Id = id, Name = Unesc(parts[0]), Tag = Unesc(parts[1]) };
            long.TryParse(parts[2], out info.LeaderUid);
            long.TryParse(parts[3], out info.Xp);
            int.TryParse(parts[4], out info.Bank);
            int.TryParse(parts[5], out info.CreatedDay);
            string mem;
            // Members are "uid:escapedName" entries joined by ';'. Entries with no ':' at index 1
            // or later, or with a non-numeric uid, are skipped, and a missing member key leaves
            // the list empty.
            if (ZoneSystem.instance.GetGlobalKey(MembersKey(id), out mem))
                foreach (string m in mem.Split(';'))
                {
                    int sep = m.IndexOf(':');
                    long u;
                    if (sep > 0 && long.TryParse(m.Substring(0, sep), out u))
                        info.Members.Add(new System.ValueTuple<long, string>(u, Unesc(m.Substring(sep + 1))));
                }
            return info;
        }

        /// <summary>Clan id of any player: cheap local data first, then the replicated ZDO (works for ghosts).</summary>
        public static int IdOf(Player p)
        {
            if (p == null || !Enabled) return 0;
            string v;
            // The local player is answered from custom data, so the result does not wait for the
            // ZDO sync. Remote players, and a local player without the entry, fall back to the
            // replicated ZDO int.
            if (p == Player.m_localPlayer && p.m_customData.TryGetValue(KeyMine, out v))
            {
                int id;
                if (int.TryParse(v, out id)) return id;
            }
            ZDO z = (p.m_nview != null && p.m_nview.IsValid()) ? p.m_nview.GetZDO() : null;
            return z != null ? z.GetInt(ZdoClan, 0) : 0;
        }

        public static string TagOf(Player p)
        {
            if (p == null || !Enabled) return "";
            // The local tag is read from the roster keys on every call, whereas remote tags come
            // from the ZDO string that the owner's Tick published.
            if (p == Player.m_localPlayer)
            {
                Info mine = Mine;
                return mine != null ? mine.Tag : "";
            }
            ZDO z = (p.m_nview != null && p.m_nview.IsValid()) ? p.m_nview.GetZDO() : null;
            return z != null ? (z.GetString(ZdoTag, "") ?? "") : "";
        }

        public static int MyId { get { return IdOf(Player.m_localPlayer); } }
        public static Info Mine { get { return Get(MyId); } }
        /// <summary>
        /// Requires both a stored id and an existing roster, so an id pointing at a dissolved clan
        /// does not count as membership.
        /// </summary>
        public static bool InClan { get { return MyId > 0 && Mine != null; } }
        public static bool IAmLeader { get { return Mine != null && Mine.IsLeader(MyUid); } }

        public static bool SameClan(Player a, Player b)
        {
            int x = IdOf(a);
            int y = IdOf(b);
            // Two players with no clan both have id 0, and that does not count as a match.
            return x > 0 && x == y;
        }

        internal static void Tick(Player me, float dt)
        {
            // Runs at most once per 3 seconds of accumulated dt, because each sync reads the
            // global keys and may write the ZDO.
            if (!Enabled || me == null || me.m_nview == null || !me.m_nview.IsValid()) return;
            _syncT += dt;
            if (_syncT < 3f) return;
            _syncT = 0f;

            int id = MyId;
            Info info = id > 0 ? Get(id) : null;
            long uid = MyUid;
            // The roster is the authority: if it exists but no longer lists this uid, the stored
            // id is dropped and 0 plus an empty tag are published below.
            if (id > 0 && info != null && uid != 0 && !info.Has(uid)) // kicked while offline
            {
                me.m_customData.Remove(KeyMine);
                me.Message(MessageHud.MessageType.Center, "Voce nao faz mais parte do cla.");
                id = 0;
                info = null;
            }

            ZDO z = me.m_nview.GetZDO();
            // ZDO fields are written only when they differ, which avoids a network update every
            // cycle.
            if (z.GetInt(ZdoClan, 0) != id) z.Set(ZdoClan, id);
            string tag = info != null ? info.Tag : "";
            if (tag == null)
            {
                tag = "";
            }

            string s = tag;
            if (z.GetString(ZdoTag, "") != s) z.Set(ZdoTag, s);
            // Invites expire 120 seconds after they arrive, measured with Time.time.
            Invites.RemoveAll(delegate(Invite i) { return Time.time - i.Time > 120f; });
        }

        private static void Send(ZPackage pkg)
        {
            // Every operation goes to the server peer, where OnOp checks IsServer before acting.
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), RpcOp, new object[] { pkg });
        }

        // ---------------- actions (client) ----------------

        public static bool ValidName(string name, out string why)
        {
            why = null;
            name = (name ?? "").Trim();
            if (name.Length < 3) { why = "Nome muito curto (minimo 3)."; return false; }
            // Upper bound is the configured maximum clamped to 3..32, e.g. a setting of 50 still
            // caps names at 32 characters.
            if (name.Length > Mathf.Clamp(ModConfig.ClanNameMax.Value, 3, 32)) { why = "Nome muito longo."; return false; }
            // These characters are the roster's field and member separators.
            if (name.Contains("|") || name.Contains(";") || name.Contains(":")) { why = "Nome com caractere invalido (| ; :)."; return false; }
            return true;
        }

        public static bool ValidTag(string tag, out string why)
        {
            why = null;
            tag = (tag ?? "").Trim();
            if (tag.Length < 2) { why = "Tag muito curta (minimo 2)."; return false; }
            // Configured maximum clamped to 2..6; only letters and digits pass, so the tag can
            // never contain a separator.
            if (tag.Length > Mathf.Clamp(ModConfig.ClanTagMax.Value, 2, 6)) { why = "Tag muito longa."; return false; }
            foreach (char c in tag)
                if (!char.IsLetterOrDigit(c)) { why = "Tag so com letras e numeros."; return false; }
            return true;
        }

        public static void Create(string name, string tag)
        {
            Player me = Player.m_localPlayer;
            if (me == null) return;
            if (InClan) { me.Message(MessageHud.MessageType.Center, "Voce ja esta em um cla."); return; }
            string why;
            if (!ValidName(name, out why)) { me.Message(MessageHud.MessageType.Center, why); return; }
            if (!ValidTag(tag, out why)) { me.Message(MessageHud.MessageType.Center, why); return; }
            // Package field order must match the reads in OnOp's "create" case; the server repeats
            // both validations itself.
            ZPackage p = new ZPackage();
            p.Write("create");
            p.Write(MyUid);
            p.Write(me.GetPlayerName());
            p.Write(name.Trim());
            // Tags are stored uppercase, and the server compares them case-insensitively when it
            // checks for duplicates.
            p.Write(tag.Trim().ToUpperInvariant());
            Send(p);
        }

        public static void SendInvite(Player target)
        {
            Player me = Player.m_localPlayer;
            Info info = Mine;
            if (me == null || info == null || target == null || ZRoutedRpc.instance == null) return;
            if (!IAmLeader) { me.Message(MessageHud.MessageType.Center, "So o lider convida."); return; }
            // Capacity is at least 2 whatever the configuration says, e.g. a setting of 1 still
            // allows two members. OnOp re-checks it when the invitee joins.
            if (info.Members.Count >= Mathf.Max(2, ModConfig.ClanMaxMembers.Value)) { me.Message(MessageHud.MessageType.Center, "Cla cheio."); return; }
            // The invite goes straight to the peer that owns the target's ZDO, not through the
            // server handler, and it carries only the clan id, name and the sender's name.
            ZRoutedRpc.instance.InvokeRoutedRPC(target.GetZDOID().UserID, RpcInvite, new object[] { info.Id, info.Name, me.GetPlayerName() });
            me.Message(MessageHud.MessageType.Center, "Convite enviado a " + target.GetPlayerName() + ".");
        }

        public static void Accept(Invite inv)
        {
            Player me = Player.m_localPlayer;
            if (me == null || inv == null) return;
            // The invite is consumed before any check, so a refused attempt cannot be retried from
            // the same entry.
            Invites.Remove(inv);
            if (InClan) { me.Message(MessageHud.MessageType.Center, "Saia do seu cla antes de entrar em outro."); return; }
            ZPackage p = new ZPackage();
            p.Write("join");
            p.Write(inv.ClanId);
            p.Write(MyUid);
            p.Write(me.GetPlayerName());
            Send(p);
        }

        public static void Leave()
        {
            Player me = Player.m_localPlayer;
            // The stored id is cleared at once; the server sends no reply for "leave", so nothing
            // else would clear it.
            if (me == null || !InClan) return;
            ZPackage p = new ZPackage();
            p.Write("leave");
            p.Write(MyId);
            p.Write(MyUid);
            Send(p);
            // Clearing the stored id here makes IdOf fall back to the ZDO until the next Tick
            // publishes 0.
            me.m_customData.Remove(KeyMine);
            me.Message(MessageHud.MessageType.Center, "Voce saiu do cla.");
        }

        public static void Kick(long uid)
        {
            // Only a leader can kick and the leader cannot target themselves; the server re-checks
            // leadership against the sender's identity.
            if (Player.m_localPlayer == null || !IAmLeader || uid == MyUid) return;
            ZPackage p = new ZPackage();
            p.Write("kick");
            p.Write(MyId);
            p.Write(MyUid);
            p.Write(uid);
            Send(p);
        }

        public static void Deposit(int gold)
        {
            Player me = Player.m_localPlayer;
            // Coins leave the inventory before the server answers. If the server refuses, its
            // reply carries the same amount and OnReply pays it back.
            if (me == null || !InClan || gold <= 0) return;
            Inventory inv = me.GetInventory();
            int have = inv.CountItems("$item_coins", -1, true);
            if (have < gold) { me.Message(MessageHud.MessageType.Center, string.Format("Voce tem {0} moedas.", have)); return; }
            inv.RemoveItem("$item_coins", gold, -1, true);
            ZPackage p = new ZPackage();
            p.Write("deposit");
            p.Write(MyId);
            p.Write(MyUid);
            p.Write(gold);
            Send(p);
        }

        public static void Withdraw(int gold)
        {
            Player me = Player.m_localPlayer;
            if (me == null || !InClan || gold <= 0) return;
            // The client-side leader check only avoids a pointless request. The gold itself
            // arrives through the "gold" field of the server reply.
            if (!IAmLeader) { me.Message(MessageHud.MessageType.Center, "So o lider saca do cofre."); return; }
            ZPackage p = new ZPackage();
            p.Write("withdraw");
            p.Write(MyId);
            p.Write(MyUid);
            p.Write(gold);
            Send(p);
        }

        public static void Chat(string text)
        {
            Player me = Player.m_localPlayer;
            Info info = Mine;
            // The text is capped at 200 characters and broadcast to every peer. Receivers show it
            // only if their own clan tag matches, see OnChat.
            if (me == null || info == null || string.IsNullOrWhiteSpace(text) || ZRoutedRpc.instance == null) return;
            text = text.Trim();
            if (text.Length > 200) text = text.Substring(0, 200);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcChat, new object[] { info.Tag, me.GetPlayerName(), text });
        }

        // ---------------- queries ----------------

        public static List<Player> Invitable()
        {
            // Lists nearby human players who are not already members. The range is the
            // group-invite setting with a minimum of 5 units.
            List<Player> outP = new List<Player>();
            Player me = Player.m_localPlayer;
            Info info = Mine;
            if (me == null || info == null) return outP;
            float range = Mathf.Max(5f, ModConfig.GroupInviteRange.Value);
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p == me) continue;
                if (FactionBots.IsBot(p)) continue;
                if (info.Has(p.GetPlayerID())) continue;
                if (Vector3.Distance(p.transform.position, me.transform.position) > range) continue;
                outP.Add(p);
            }
            return outP;
        }

        public static bool IsOnline(long uid)
        {
            // Only Player instances returned by GetAllPlayers are checked, so a member counts as
            // online only if their Player is present there.
            foreach (Player p in Player.GetAllPlayers())
                if (p != null && p.GetPlayerID() == uid) return true;
            return false;
        }

        // ---------------- routed-RPC plumbing ----------------

        internal static void Register()
        {
            // Called from the Game.Start patch; if no routed RPC instance exists yet, none of the
            // four handlers are registered.
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null) return;
            rpc.Register<ZPackage>(RpcOp, OnOp);
            rpc.Register<bool, string, int, int>(RpcReply, OnReply);
            rpc.Register<int, string, string>(RpcInvite, OnInvite);
            rpc.Register<string, string, string>(RpcChat, OnChat);
        }

        private static void Reply(long to, bool ok, string msg, int clanId, int gold = 0)
        {
            // The reply carries the result flag, a message, a clan id and an amount of gold for
            // the client to credit; a null message is sent as empty.
            ZRoutedRpc.instance.InvokeRoutedRPC(to, RpcReply, new object[] { ok, msg ?? "", clanId, gold });
        }

        private static void Write(Info info)
        {
            // A global key is written as its name and value separated by a space, which is why the
            // name and tag are hex-escaped here, e.g. "mmo_clan_3 h…|h…|123|0|50|10".
            ZoneSystem.instance.SetGlobalKey(Key(info.Id) + " " + Esc(info.Name) + "|" + Esc(info.Tag) + "|" +
                info.LeaderUid + "|" + info.Xp + "|" + info.Bank + "|" + info.CreatedDay);
            List<string> mem = new List<string>();
            foreach (System.ValueTuple<long, string> m in info.Members) mem.Add(m.Item1 + ":" + Esc(m.Item2));
            ZoneSystem.instance.SetGlobalKey(MembersKey(info.Id) + " " + string.Join(";", mem));
        }

        private static void Remove(int id)
        {
            // Both keys go together, which dissolves the clan; Get then returns null for this id.
            ZoneSystem.instance.RemoveGlobalKey(Key(id));
            ZoneSystem.instance.RemoveGlobalKey(MembersKey(id));
        }

        private static long SenderUid(long sender)
        {
            // The host's own requests arrive with its own peer id, which has no remote peer, so
            // its uid comes from MyUid.
            if (Player.m_localPlayer != null && sender == Player.m_localPlayer.GetZDOID().UserID) return MyUid;
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            // For other peers the uid is read from their character ZDO's "playerID"; an unknown
            // peer or ZDO yields 0, which fails every comparison against a real uid.
            ZDO z = (peer != null && ZDOMan.instance != null) ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
            return z != null ? z.GetLong("playerID", 0L) : 0L;
        }

        private static void OnOp(long sender, ZPackage pkg)
        {
            // Runs only on the server; packages reaching a client are ignored. Any exception while
            // reading or handling is logged and the operation is dropped.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZoneSystem.instance == null) return;
            string op = pkg.ReadString();
            try
            {
                switch (op)
                {
                    case "create":
                        {
                            long uid = pkg.ReadLong();
                            string leaderName = pkg.ReadString();
                            string name = pkg.ReadString();
                            string tag = pkg.ReadString();
                            string why;
                            if (!ValidName(name, out why)) { Reply(sender, false, why, 0); return; }
                            if (!ValidTag(tag, out why)) { Reply(sender, false, why, 0); return; }
                            string nextStr;
                            int parsed;
                            // Ids are sequential and "mmo_clan_next" holds the next free one,
                            // defaulting to 1. With next = 3, ids 1 and 2 are scanned and the new
                            // clan gets 3.
                            int next = ZoneSystem.instance.GetGlobalKey("mmo_clan_next", out nextStr) && int.TryParse(nextStr, out parsed) ? parsed : 1;
                            // Dissolved ids return null and are skipped. The scan rejects a
                            // founder who is already in any clan, and a name or tag that matches
                            // an existing one case-insensitively.
                            for (int id = 1; id < next; ++id)
                            {
                                Info other = Get(id);
                                if (other == null) continue;
                                if (other.Has(uid)) { Reply(sender, false, "Voce ja esta em um cla.", 0); return; }
                                if (string.Equals(other.Name, name, StringComparison.OrdinalIgnoreCase)) { Reply(sender, false, "Ja existe um cla com esse nome.", 0); return; }
                                if (string.Equals(other.Tag, tag, StringComparison.OrdinalIgnoreCase)) { Reply(sender, false, "Ja existe um cla com essa tag.", 0); return; }
                            }
                            Info info = new Info { Id = next, Name = name.Trim(), Tag = tag.Trim().ToUpperInvariant(), LeaderUid = uid, Xp = 0, Bank = 0, CreatedDay = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0 };
                            info.Members.Add(new System.ValueTuple<long, string>(uid, leaderName));
                            Write(info);
                            // The counter is advanced after the roster is written, so the next
                            // clan created gets next + 1.
                            ZoneSystem.instance.SetGlobalKey("mmo_clan_next " + (next + 1));
                            Reply(sender, true, "Cla " + info.Name + " [" + info.Tag + "] fundado.", next);
                            Plugin.Log.LogInfo("[Cla] " + leaderName + " fundou " + info.Name + " [" + info.Tag + "] (id " + next + ").");
                            break;
                        }
                    case "join":
                        {
                            int id = pkg.ReadInt();
                            long uid = pkg.ReadLong();
                            string pname = pkg.ReadString();
                            // The uid in the package must match the sender's character, so a
                            // player can only add themselves.
                            if (uid != SenderUid(sender)) { Reply(sender, false, "Convite invalido.", 0); break; }
                            Info info = Get(id);
                            if (info == null) { Reply(sender, false, "Esse cla nao existe mais.", 0); break; }
                            if (info.Has(uid)) { Reply(sender, true, "Voce ja esta em " + info.Name + ".", id); break; }
                            // Full is checked again here, because the clan may have filled up
                            // since the invite was sent.
                            if (info.Members.Count >= Mathf.Max(2, ModConfig.ClanMaxMembers.Value)) { Reply(sender, false, "Cla cheio.", 0); break; }
                            string nextStr;
                            int parsed;
                            int next = ZoneSystem.instance.GetGlobalKey("mmo_clan_next", out nextStr) && int.TryParse(nextStr, out parsed) ? parsed : 1;
                            bool elsewhere = false;
                            // Every other existing clan is checked, so a player can only ever be
                            // in one roster.
                            for (int o = 1; o < next; ++o)
                            {
                                if (o == id) continue;
                                Info oi = Get(o);
                                if (oi != null && oi.Has(uid)) elsewhere = true;
                            }
                            if (elsewhere) { Reply(sender, false, "Saia do seu cla antes de entrar em outro.", 0); break; }
                            info.Members.Add(new System.ValueTuple<long, string>(uid, pname));
                            Write(info);
                            Reply(sender, true, "Bem-vindo ao cla " + info.Name + " [" + info.Tag + "].", id);
                            Plugin.Log.LogInfo("[Cla] " + pname + " entrou em " + info.Name + ".");
                            break;
                        }
                    case "leave":
                        {
                            int id = pkg.ReadInt();
                            long uid = pkg.ReadLong();
                            Info info = Get(id);
                            // Requests whose uid does not match the sender, or that name a missing
                            // clan, are ignored without a reply.
                            if (info == null || uid != SenderUid(sender)) break;
                            info.Members.RemoveAll(delegate(System.ValueTuple<long, string> m) { return m.Item1 == uid; });
                            if (info.Members.Count == 0) { Remove(id); Plugin.Log.LogInfo("[Cla] " + info.Name + " dissolvido (sem membros)."); break; }
                            // When the leader leaves, the oldest remaining member becomes leader,
                            // e.g. members [A, B, C] with leader A leave [B, C] led by B.
                            if (info.LeaderUid == uid) info.LeaderUid = info.Members[0].Item1; // heranca: o proximo assume
                            Write(info);
                            break;
                        }
                    case "kick":
                        {
                            int id = pkg.ReadInt();
                            long leader = pkg.ReadLong();
                            long targetUid = pkg.ReadLong();
                            Info info = Get(id);
                            if (info == null) break;
                            // The claimed leader must match the roster and also be the sender.
                            if (info.LeaderUid != leader || leader != SenderUid(sender)) { Reply(sender, false, "So o lider expulsa.", id); break; }
                            int before = info.Members.Count;
                            info.Members.RemoveAll(delegate(System.ValueTuple<long, string> m) { return m.Item1 == targetUid; });
                            // Nothing is written or answered if the target was not in the roster.
                            // The kicked player finds out in their own Tick.
                            if (info.Members.Count != before) { Write(info); Reply(sender, true, "Membro expulso.", id); }
                            break;
                        }
                    case "xp":
                        {
                            pkg.ReadInt();
                            pkg.ReadLong();
                            break;
                        }
                    case "deposit":
                        {
                            int id = pkg.ReadInt();
                            long uid = pkg.ReadLong();
                            int gold = pkg.ReadInt();
                            Info info = Get(id);
                            // A refusal returns the deposited gold through the reply. The overflow
                            // guard keeps Bank + gold within int range, e.g. a bank of
                            // 2,147,483,000 refuses a deposit of 1,000.
                            if (info == null || !info.Has(uid) || gold <= 0 || gold > int.MaxValue - info.Bank) { Reply(sender, false, "Deposito recusado; ouro devolvido.", id, gold); break; }
                            info.Bank += gold;
                            Write(info);
                            Reply(sender, true, string.Format("+{0} moedas no cofre do cla ({1}).", gold, info.Bank), id);
                            break;
                        }
                    case "withdraw":
                        {
                            int id = pkg.ReadInt();
                            long leader = pkg.ReadLong();
                            int gold = pkg.ReadInt();
                            Info info = Get(id);
                            // Only the roster's leader, confirmed by sender identity, may
                            // withdraw.
                            if (info == null || info.LeaderUid != leader || leader != SenderUid(sender)) { Reply(sender, false, "So o lider saca.", id); break; }
                            // The amount must be positive and covered by the bank, e.g. a bank of
                            // 500 refuses a withdrawal of 600 and reports 500.
                            if (gold <= 0 || info.Bank < gold) { Reply(sender, false, string.Format("O cofre tem {0} moedas.", info != null ? info.Bank : 0), id); break; }
                            info.Bank -= gold;
                            Write(info);
                            // The server does not touch the leader's inventory; the gold field of
                            // the reply is what pays out on the client.
                            Reply(sender, true, string.Format("-{0} moedas do cofre ({1}).", gold, info.Bank), id, gold);
                            break;
                        }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Cla] operacao '" + op + "' falhou: " + e.Message); }
        }

        private static void OnReply(long sender, bool ok, string msg, int clanId, int gold)
        {
            Player me = Player.m_localPlayer;
            if (me == null) return;
            LastMessage = msg;
            // Every successful reply that names a clan rewrites the stored id, whether it came
            // from create, join, kick, deposit or withdraw.
            if (ok && clanId > 0) me.m_customData[KeyMine] = clanId.ToString(CultureInfo.InvariantCulture);
            // When gold is attached, the message goes to GiveGoldPublic and is not shown
            // separately; this covers both withdrawals and refunded deposits.
            if (gold > 0) KillXpNetwork.GiveGoldPublic(me, gold, msg);
            else if (!string.IsNullOrEmpty(msg)) me.Message(MessageHud.MessageType.Center, msg);
            // Any value of at least 3 makes the next Tick publish the new id and tag at once.
            _syncT = 99f; // resync ZDO right away
        }

        private static void OnInvite(long sender, int clanId, string clanName, string fromName)
        {
            if (Player.m_localPlayer == null || !Enabled) return;
            // A repeated invite from the same clan replaces the older entry and restarts its
            // 120-second expiry.
            Invites.RemoveAll(delegate(Invite i) { return i.ClanId == clanId; });
            Invites.Add(new Invite { ClanId = clanId, ClanName = clanName, FromName = fromName, Time = Time.time });
            Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                fromName + " convidou voce para o cla " + clanName + ". Abra PERSONAGEM > Cla.");
        }

        private static void OnChat(long sender, string tag, string from, string text)
        {
            if (global::Chat.instance == null) return;
            Info mine = Mine;
            // Chat is sent to every peer, so filtering happens here by tag. Tags are unique across
            // existing clans, so a match means the same clan.
            if (mine == null || mine.Tag != tag) return;
            try
            {
                global::Chat.instance.AddString("<color=#F2C766>[" + tag + "]</color> " + from, text, Talker.Type.Normal, false);
            }
            catch { }
        }

        /// <summary>'/c texto' — clan chat console command.</summary>
        internal static void RegisterCommands()
        {
            // "/c hello" gives a FullLine of "c hello", and Substring(2) leaves "hello". An empty
            // remainder prints the usage line.
            new Terminal.ConsoleCommand("c", "Chat do cla. Uso: /c mensagem", delegate(Terminal.ConsoleEventArgs args)
            {
                if (!Enabled || Player.m_localPlayer == null) return;
                if (!InClan) { args.Context.AddString("Voce nao esta em um cla."); return; }
                string text = args.FullLine != null && args.FullLine.Length > 2 ? args.FullLine.Substring(2).Trim() : "";
                if (text.Length == 0) { args.Context.AddString("Uso: /c mensagem"); return; }
                Chat(text);
            }, false, false, false, false, false, false, null, false, false, false);
        }
    }

    /// <summary>Reset invites on new session (static list shouldn't keep dangling references).</summary>
    [HarmonyPatch(typeof(Game), "Start")]
    internal static class Game_Start_ClanPatch
    {
        private static void Postfix()
        {
            // Runs for each new game session. Invites hold only values, and clearing them keeps
            // old ones out of the new session.
            Clan.Invites.Clear();
            Clan.Register();
        }
    }

    [HarmonyPatch(typeof(Player), "UpdateStats", new Type[] { typeof(float) })]
    internal static class Player_UpdateStats_ClanPatch
    {
        private static void Postfix(Player __instance, float dt)
        {
            // UpdateStats runs for every Player, but only the local player publishes to its own
            // ZDO.
            if (__instance == Player.m_localPlayer) Clan.Tick(__instance, dt);
        }
    }

    [HarmonyPatch(typeof(Player), "GetHoverName")]
    internal static class Player_GetHoverName_ClanPatch
    {
        private static void Postfix(Player __instance, ref string __result)
        {
            if (!Clan.Enabled) return;
            string tag = Clan.TagOf(__instance);
            // Remote tags come from the ZDO and the local tag from the roster; players with no tag
            // keep the original name.
            if (!string.IsNullOrEmpty(tag)) __result = "<color=#F2C766>[" + tag + "]</color> " + __result;
        }
    }

    /// <summary>Friendly fire off: clanmate-sourced hits are dropped (NPC sources have no Player attacker, unaffected).</summary>
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class Character_RPC_Damage_ClanPatch
    {
        private static bool Prefix(Character __instance, HitData hit)
        {
            // With friendly fire enabled, or the clan feature off, damage always passes through.
            if (!Clan.Enabled || ModConfig.ClanFriendlyFire.Value || hit == null) return true;
            Player victim = __instance as Player;
            if (victim == null) return true;
            Player attacker = hit.GetAttacker() as Player;
            if (attacker == null || attacker == victim) return true;
            // Returning false makes Harmony skip the original RPC_Damage, so the hit is dropped.
            // Self-damage and non-player attackers were already let through above.
            return !Clan.SameClan(victim, attacker); // same non-zero clan => drop
        }
    }
}
