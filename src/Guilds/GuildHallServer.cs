using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Currency;
using ValheimMMO.Social;

namespace ValheimMMO.Guilds
{
    /// <summary>
    /// The server half of the guild hall. GuildServer hands it every "hall*" request from a
    /// member (GuildClient/GuildHallClient): hall (the state), hall_check (the requirements at
    /// the hearthstone next to the player), hall_register (make that stone the guild's hall, or
    /// move it there), hall_gold (a treasury gift, already held by the escrow), hall_recall (the
    /// timed recall, answered with ValheimMMO_GuildHallTravel) and hall_upgrade (buy an upgrade
    /// level from the treasury). The hall itself is saved with its guild (Guild.Hall); the
    /// hearthstone's ZDO carries what clients read (guild, radius, ward on, levels, ward id).
    /// </summary>
    public static class GuildHallServer
    {
        public const string StateRpc = "ValheimMMO_GuildHallState";
        public const string TravelRpc = "ValheimMMO_GuildHallTravel";

        /// <summary>How close to a hearthstone a player must stand to check or register it.</summary>
        public const float StoneReach = 6f;
        private const float ReconcileSeconds = 5f;
        private const int MaxLog = 50;

        /// <summary>The server's halls, rebuilt from the guilds at every reconcile.</summary>
        public static readonly List<HallInfo> Halls = new List<HallInfo>();

        /// <summary>What the last reconcile did, for the test commands and the log.</summary>
        public static string LastReconcile = "";

        private static float _nextReconcile;
        private static readonly List<ZDO> Found = new List<ZDO>();

        private static GuildHallDefs.HallRules Rules => GuildHalls.Defs.Hall;
        private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        public static void Tick()
        {
            if (!GuildServer.Active)
            {
                if (ZNet.instance == null)
                {
                    Halls.Clear();
                }
                return;
            }
            if (Time.time < _nextReconcile)
            {
                return;
            }
            _nextReconcile = Time.time + ReconcileSeconds;
            Reconcile();
        }

        /// <summary>
        /// Brings the hall list and every hearthstone's ZDO in line with the saved halls: a
        /// stone that is gone lapses its hall; the ward decides whether the hall is active.
        /// </summary>
        private static void Reconcile()
        {
            Halls.Clear();
            int lapsed = 0;
            int active = 0;
            int swept = 0;
            foreach (Guild g in GuildServer.All)
            {
                GuildHallData h = g.Hall;
                if (h == null || !h.Has)
                {
                    continue;
                }
                ZDOID stoneId = GuildHalls.ParseZdo(h.Stone);
                ZDO stone = stoneId.IsNone() ? null : ZDOMan.instance.GetZDO(stoneId);
                if (stone == null || stone.GetPrefab() != GuildHalls.StoneHash)
                {
                    Lapse(g, "the hearthstone is gone");
                    lapsed++;
                    continue;
                }
                HallInfo info = InfoOf(g, stone);
                if (info.Active)
                {
                    active++;
                    swept += SweepCoffers(g, info);
                }
                Halls.Add(info);
                WriteStone(stone, info);
            }
            LastReconcile = string.Format(CultureInfo.InvariantCulture, "{0:u}: {1} halls, {2} active, {3} lapsed, {4} items from coffers",
                DateTime.UtcNow, Halls.Count, active, lapsed, swept);
        }

        private static HallInfo InfoOf(Guild g, ZDO stone)
        {
            GuildHallData h = g.Hall;
            ZDO ward = WardOf(h);
            return new HallInfo
            {
                Guild = g.Name,
                Position = stone.GetPosition(),
                Radius = Rules.Radius,
                Active = ward != null && ward.GetBool(ZDOVars.s_enabled, false),
                Stone = stone.m_uid,
                Ward = ward != null ? ward.m_uid : ZDOID.None,
                Levels = new Dictionary<string, int>(h.Levels, StringComparer.OrdinalIgnoreCase),
            };
        }

        private static readonly System.Reflection.MethodInfo ContainerLoad = HarmonyLib.AccessTools.Method(typeof(Container), "Load");

        /// <summary>
        /// Materials put in a coffer inside an active hall go to the guild's treasury: every coffer
        /// the server may write (nobody else's game holds it) is emptied into Hall.Coffer, counted
        /// by prefab. A coffer someone holds open is left for a later round.
        /// </summary>
        private static int SweepCoffers(Guild g, HallInfo hall)
        {
            int moved = 0;
            long me = ZDOMan.GetSessionID();
            foreach (ZDO z in Near(hall.Position).ToList())
            {
                if (z.GetPrefab() != GuildHalls.CofferHash || !hall.Contains(z.GetPosition())) continue;
                long owner = z.GetOwner();
                if (owner != 0 && owner != me) continue;
                byte[] data = z.GetByteArray(ZDOVars.s_items, null);
                if (data == null || data.Length == 0) continue;
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(z.GetPrefab()) : null;
                Container def = prefab != null ? prefab.GetComponentInChildren<Container>(true) : null;
                if (def == null) continue;
                var inv = new Inventory(def.m_name, null, def.m_width, def.m_height);
                inv.Load(new ZPackage(data));
                var items = inv.GetAllItems().Where(i => i.m_dropPrefab != null).ToList();
                if (items.Count == 0) continue;
                var names = new List<string>();
                foreach (ItemDrop.ItemData item in items)
                {
                    string key = item.m_dropPrefab.name;
                    g.Hall.Coffer[key] = (g.Hall.Coffer.TryGetValue(key, out int had) ? had : 0) + item.m_stack;
                    names.Add(item.m_stack + " " + key);
                    moved += item.m_stack;
                    inv.RemoveItem(item);
                }
                if (owner == 0) z.SetOwner(me);
                var pkg = new ZPackage();
                inv.Save(pkg);
                z.Set(ZDOVars.s_items, pkg.GetArray());
                ZNetView live = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(z) : null;
                Container c = live != null ? live.GetComponentInChildren<Container>() : null;
                if (c != null && ContainerLoad != null) ContainerLoad.Invoke(c, null);
                Note(g.Hall, "", "the coffer gave " + string.Join(", ", names.ToArray()));
            }
            if (moved > 0)
            {
                GuildServer.Save();
                PushState(g);
            }
            return moved;
        }

        private static ZDO WardOf(GuildHallData h)
        {
            ZDOID id = GuildHalls.ParseZdo(h.Ward);
            ZDO ward = id.IsNone() ? null : ZDOMan.instance.GetZDO(id);
            return ward != null && Territory.Access.IsWard(ward) ? ward : null;
        }

        private static void WriteStone(ZDO stone, HallInfo info)
        {
            string levels = HallInfo.EncodeLevels(info.Levels);
            string ward = info.Ward.IsNone() ? "" : Id(info.Ward);
            // Only changed values are written, so a steady hall sends nothing.
            if (stone.GetString(GuildHalls.KeyGuild, "") != info.Guild) stone.Set(GuildHalls.KeyGuild, info.Guild);
            if (!Mathf.Approximately(stone.GetFloat(GuildHalls.KeyRadius, 0f), info.Radius)) stone.Set(GuildHalls.KeyRadius, info.Radius);
            if (stone.GetBool(GuildHalls.KeyActive, false) != info.Active) stone.Set(GuildHalls.KeyActive, info.Active);
            if (stone.GetString(GuildHalls.KeyLevels, "") != levels) stone.Set(GuildHalls.KeyLevels, levels);
            if (stone.GetString(GuildHalls.KeyWard, "") != ward) stone.Set(GuildHalls.KeyWard, ward);
        }

        private static void ClearStone(GuildHallData h)
        {
            ZDOID id = GuildHalls.ParseZdo(h.Stone);
            ZDO stone = id.IsNone() ? null : ZDOMan.instance.GetZDO(id);
            if (stone == null)
            {
                return;
            }
            stone.Set(GuildHalls.KeyGuild, "");
            stone.Set(GuildHalls.KeyActive, false);
            stone.Set(GuildHalls.KeyLevels, "");
            stone.Set(GuildHalls.KeyWard, "");
        }

        private static void Lapse(Guild g, string why)
        {
            GuildHallData h = g.Hall;
            Plugin.Log.LogInfo("Guild halls: the hall of <" + g.Name + "> lapsed: " + why);
            Note(h, "", "The hall lapsed: " + why);
            h.Lapsed = why;
            h.Stone = "";
            h.StoneMark = "";
            h.Ward = "";
            h.WardMark = "";
            GuildServer.Save();
            GuildServer.Broadcast(g, "Your guild hall lapsed: " + why + ".");
            PushState(g);
        }

        private static string Id(ZDOID id) => id.UserID + ":" + id.ID;

        private static void Note(GuildHallData h, string name, string text)
        {
            h.Log.Add(new HallLogEntry { T = Now, Name = name ?? "", Text = text });
            while (h.Log.Count > MaxLog)
            {
                h.Log.RemoveAt(0);
            }
        }

        // ---------------------------------------------------------------
        // Requests
        // ---------------------------------------------------------------

        /// <summary>One "hall*" request from a member. The reply is told to them (null: nothing to say).</summary>
        public static string Handle(string me, Guild guild, GuildMember self, string op, string arg)
        {
            if (!FeatureSwitches.GuildHalls)
            {
                return FeatureSwitches.Off("The guild hall");
            }
            if (guild == null || self == null)
            {
                SendState(me, null);
                return op == "hall" ? null : "You are not in a guild.";
            }
            if (guild.Hall == null)
            {
                guild.Hall = new GuildHallData();
            }
            switch (op)
            {
                case "hall":
                    SendState(me, guild);
                    return null;
                case "hall_check":
                    return Check(me, guild);
                case "hall_register":
                    return Register(me, guild, self, arg == "move");
                case "hall_gold":
                    return Gold(me, guild, arg);
                case "hall_recall":
                    return Recall(me, guild, arg == "shard");
                case "hall_upgrade":
                    return Upgrade(me, guild, self, arg);
                default:
                    return "Unknown guild hall command '" + op + "'.";
            }
        }

        /// <summary>Where the player stands, as the server knows it.</summary>
        private static Vector3? PositionOf(string name)
        {
            long peer = GuildServer.PeerOf(name);
            if (peer == 0L)
            {
                return null;
            }
            if (peer == ZNet.GetUID())
            {
                return Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : (Vector3?)null;
            }
            ZNetPeer p = ZNet.instance.GetPeer(peer);
            return p != null ? p.GetRefPos() : (Vector3?)null;
        }

        private static List<ZDO> Near(Vector3 at)
        {
            Found.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(at), new SimulationDistance(1), Found, null);
            return Found;
        }

        private static ZDO StoneNear(Vector3 at)
        {
            ZDO best = null;
            float bestDistance = StoneReach;
            foreach (ZDO z in Near(at))
            {
                if (z.GetPrefab() != GuildHalls.StoneHash)
                {
                    continue;
                }
                float d = Vector3.Distance(z.GetPosition(), at);
                if (d < bestDistance)
                {
                    best = z;
                    bestDistance = d;
                }
            }
            return best;
        }

        private static string PrefabName(ZDO z)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(z.GetPrefab()) : null;
            return prefab != null ? prefab.name : "";
        }

        private static bool Matches(string prefab, List<string> keys)
        {
            return keys != null && keys.Any(k => !string.IsNullOrEmpty(k)
                && prefab.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// The hall rules at a hearthstone: walls, roofs, pieces, floors above, a hearth, comfort,
        /// and a switched-on ward of a member over the stone. Each line says what is there and
        /// what is needed; <paramref name="ward"/> is the ward found.
        /// </summary>
        private static List<string> Requirements(Guild g, ZDO stone, out bool ok, out ZDO ward)
        {
            var lines = new List<string>();
            ok = true;
            ward = null;
            Vector3 at = stone.GetPosition();
            int walls = 0, roofs = 0, pieces = 0, comfort = 0;
            bool hearth = false;
            var floors = new HashSet<int>();
            foreach (ZDO z in Near(at))
            {
                if (z == stone || Utils.DistanceXZ(z.GetPosition(), at) >= Rules.Radius
                    || Mathf.Abs(z.GetPosition().y - at.y) >= 40f)
                {
                    continue;
                }
                string prefab = PrefabName(z);
                if (prefab.Length == 0)
                {
                    continue;
                }
                if (Territory.Access.IsWard(z))
                {
                    string owner = Territory.TerritoryClient.OwnerOf(z);
                    if (owner != null && g.Find(owner) != null && Territory.Access.InSquare(z.GetPosition(), at)
                        && (ward == null || z.GetBool(ZDOVars.s_enabled, false)))
                    {
                        ward = z;
                    }
                }
                if (Rules.Hearths != null && Rules.Hearths.Any(hp => string.Equals(hp, prefab, StringComparison.OrdinalIgnoreCase)))
                {
                    hearth = true;
                }
                if (Matches(prefab, Rules.Exclude))
                {
                    continue;
                }
                GameObject go = ZNetScene.instance.GetPrefab(z.GetPrefab());
                Piece piece = go != null ? go.GetComponent<Piece>() : null;
                if (piece == null)
                {
                    continue;
                }
                pieces++;
                if (Matches(prefab, Rules.WallMatch)) walls++;
                if (Matches(prefab, Rules.RoofMatch)) roofs++;
                if (Matches(prefab, Rules.FloorMatch) && z.GetPosition().y > at.y + 1.5f)
                {
                    // Floors are told apart by their height in 2 m steps.
                    floors.Add(Mathf.FloorToInt((z.GetPosition().y - at.y) / 2f));
                }
                if (piece.m_comfort > 0 && Vector3.Distance(z.GetPosition(), at) < Rules.ComfortRadius)
                {
                    comfort += piece.m_comfort;
                }
            }
            ok &= Line(lines, "Walls", walls, Rules.MinWalls);
            ok &= Line(lines, "Roofs", roofs, Rules.MinRoofs);
            ok &= Line(lines, "Building pieces", pieces, Rules.MinPieces);
            ok &= Line(lines, "Floors above the hearthstone", floors.Count, Rules.MinFloors);
            ok &= Line(lines, "Comfort near the hearthstone", comfort, Rules.MinComfort);
            ok &= Line(lines, "A hearth or fire inside", hearth ? 1 : 0, Rules.Hearths != null && Rules.Hearths.Count > 0 ? 1 : 0);
            bool wardOn = ward != null && ward.GetBool(ZDOVars.s_enabled, false);
            ok &= Line(lines, "A switched-on ward of a member over the hearthstone", wardOn ? 1 : 0, 1);
            return lines;
        }

        private static bool Line(List<string> lines, string what, int have, int need)
        {
            bool met = have >= need;
            if (need > 0)
            {
                lines.Add((met ? "<color=#5fd35f>OK</color> " : "<color=#ff6060>MISSING</color> ") + what + ": " + have + " / " + need);
            }
            return met;
        }

        private static string Check(string me, Guild g)
        {
            Vector3? at = PositionOf(me);
            ZDO stone = at.HasValue ? StoneNear(at.Value) : null;
            if (stone == null)
            {
                return "Stand next to a Guild Hearthstone to check it.";
            }
            List<string> lines = Requirements(g, stone, out bool ok, out _);
            g.Hall.Report = lines;
            SendState(me, g);
            string owner = stone.GetString(GuildHalls.KeyGuild, "");
            string head = owner.Length > 0 ? "Hall of <" + owner + ">" : ok ? "This hearthstone can be your guild hall." : "Not a guild hall yet.";
            return head + "\n" + string.Join("\n", lines.ToArray());
        }

        private static string Register(string me, Guild g, GuildMember self, bool move)
        {
            if (!GuildServer.Can(g, self, GuildPerm.ManageGuild))
            {
                return "Only officers can register the guild hall.";
            }
            Vector3? at = PositionOf(me);
            ZDO stone = at.HasValue ? StoneNear(at.Value) : null;
            if (stone == null)
            {
                return "Stand next to a Guild Hearthstone to register it.";
            }
            string owner = stone.GetString(GuildHalls.KeyGuild, "");
            if (owner.Length > 0 && !string.Equals(owner, g.Name, StringComparison.OrdinalIgnoreCase))
            {
                return "This is already the hall of <" + owner + ">.";
            }
            GuildHallData h = g.Hall;
            if (h.Has && h.Stone == Id(stone.m_uid))
            {
                return "This is already your guild hall.";
            }
            if (h.Has && !move)
            {
                return "Your guild already has a hall: move it here instead.";
            }
            if (GuildServer.All.Any(o => o != g && o.Hall != null && o.Hall.Has
                && Vector3.Distance(new Vector3(o.Hall.X, o.Hall.Y, o.Hall.Z), stone.GetPosition()) < Rules.Radius * 2f))
            {
                return "Another guild's hall is too close.";
            }
            List<string> lines = Requirements(g, stone, out bool ok, out ZDO ward);
            h.Report = lines;
            if (!ok)
            {
                SendState(me, g);
                return "This is not a guild hall yet:\n" + string.Join("\n", lines.ToArray());
            }
            if (h.Has)
            {
                ClearStone(h);
            }
            Vector3 p = stone.GetPosition();
            h.Stone = Id(stone.m_uid);
            h.StonePrefab = GuildHalls.StonePrefab;
            h.X = p.x;
            h.Y = p.y;
            h.Z = p.z;
            h.Ward = Id(ward.m_uid);
            h.WardPrefab = PrefabName(ward);
            Vector3 wp = ward.GetPosition();
            h.WardX = wp.x;
            h.WardY = wp.y;
            h.WardZ = wp.z;
            h.Registered = Now;
            h.RegisteredBy = me;
            h.Lapsed = "";
            string text = (move ? "moved the guild hall to " : "registered the guild hall at ")
                + string.Format(CultureInfo.InvariantCulture, "{0:0}, {1:0}", p.x, p.z);
            Note(h, me, text);
            WriteStone(stone, InfoOf(g, stone));
            GuildServer.Save();
            Reconcile();
            GuildServer.Broadcast(g, GuildServer.By(me) + " " + text + ".", me);
            PushState(g);
            return move ? "The guild hall moved here." : "This is now the hall of <" + g.Name + ">.";
        }

        private static string Gold(string me, Guild g, string arg)
        {
            if (!long.TryParse(arg, out long amount) || amount <= 0L)
            {
                return "Give between 1c and 1,000g.";
            }
            GuildHallData h = g.Hall;
            h.Gold += amount;
            h.Contributed[me] = (h.Contributed.TryGetValue(me, out long had) ? had : 0L) + amount;
            Note(h, me, "gave " + Economy.Format(amount, false));
            GuildServer.Save();
            PushState(g);
            return "You gave " + Economy.Format(amount, false) + " to the guild treasury.";
        }

        /// <summary>The free recall cooldown in seconds: the best "recall" level of any upgrade, else the rules'.</summary>
        private static long RecallCooldown(GuildHallData h)
        {
            float minutes = Rules.RecallCooldownMinutes;
            foreach (GuildHallDefs.Upgrade u in GuildHalls.Defs.Upgrades)
            {
                GuildHallDefs.Level lv = GuildHallDefs.At(u.Id, h.Level(u.Id));
                if (lv != null && lv.RecallMinutes > 0f)
                {
                    minutes = Mathf.Min(minutes, lv.RecallMinutes);
                }
            }
            return (long)(Mathf.Max(0f, minutes) * 60f);
        }

        private static long ReadyIn(Dictionary<string, long> last, string name, long cooldown)
        {
            return last.TryGetValue(name, out long at) ? Math.Max(0L, at + cooldown - Now) : 0L;
        }

        private static string Recall(string me, Guild g, bool shard)
        {
            GuildHallData h = g.Hall;
            if (!h.Has)
            {
                return "Your guild has no hall.";
            }
            HallInfo hall = Halls.FirstOrDefault(x => x.Guild == g.Name);
            if (hall == null || !hall.Active)
            {
                return "The guild hall's ward is off: the recall doesn't work.";
            }
            long cooldown = RecallCooldown(h);
            long shardCooldown = (long)(Mathf.Max(0f, Rules.ShardCooldownMinutes) * 60f);
            // One second of slack, as the client counts it.
            if (shard)
            {
                if (ReadyIn(h.LastShard, me, shardCooldown) > 1L)
                {
                    return "The Hearthstone Shard is not ready yet.";
                }
                h.LastShard[me] = Now;
            }
            else
            {
                if (ReadyIn(h.LastRecall, me, cooldown) > 1L)
                {
                    return string.Format("The recall is ready in {0} min.", Mathf.CeilToInt(ReadyIn(h.LastRecall, me, cooldown) / 60f));
                }
                h.LastRecall[me] = Now;
            }
            long peer = GuildServer.PeerOf(me);
            if (peer == 0L)
            {
                return null;
            }
            // Arrive two metres in front of the stone, facing it.
            Vector3 stone = hall.Position;
            Vector3 arrive = stone + new Vector3(0f, 0.5f, -2f);
            Quaternion facing = Quaternion.LookRotation(new Vector3(0f, 0f, 1f));
            var pkg = new ZPackage();
            pkg.Write(arrive);
            pkg.Write(facing);
            pkg.Write(shard);
            pkg.Write(g.Name);
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, TravelRpc, pkg);
            GuildServer.Save();
            SendState(me, g);
            return null;
        }

        /// <summary>What an upgrade's next level still lacks, or null when it can be bought.</summary>
        private static string Missing(GuildHallData h, GuildHallDefs.Upgrade u, GuildHallDefs.Level next)
        {
            var missing = new List<string>();
            foreach (var need in next.Requires ?? new Dictionary<string, int>())
            {
                if (h.Level(need.Key) < need.Value)
                {
                    var other = GuildHallDefs.UpgradeById(need.Key);
                    missing.Add((other != null ? other.Name : need.Key) + " " + need.Value);
                }
            }
            if (h.Gold < next.Gold)
            {
                missing.Add(Economy.Format(next.Gold - h.Gold, false) + " more in the treasury");
            }
            foreach (var cost in next.Cost ?? new Dictionary<string, int>())
            {
                int have = h.Coffer.TryGetValue(cost.Key, out int c) ? c : 0;
                if (have < cost.Value)
                {
                    missing.Add((cost.Value - have) + " " + cost.Key);
                }
            }
            return missing.Count == 0 ? null : string.Join(", ", missing.ToArray());
        }

        private static string Upgrade(string me, Guild g, GuildMember self, string id)
        {
            if (!GuildServer.Can(g, self, GuildPerm.ManageGuild))
            {
                return "Only officers can buy guild upgrades.";
            }
            GuildHallData h = g.Hall;
            if (!h.Has)
            {
                return "Your guild needs a hall first.";
            }
            GuildHallDefs.Upgrade u = GuildHallDefs.UpgradeById((id ?? "").Trim());
            if (u == null)
            {
                return "There is no guild upgrade '" + id + "'.";
            }
            int level = h.Level(u.Id);
            if (level >= u.Max)
            {
                return u.Name + " is at its top level.";
            }
            GuildHallDefs.Level next = u.Levels[level];
            string missing = Missing(h, u, next);
            if (missing != null)
            {
                return u.Name + " " + (level + 1) + " needs " + missing + ".";
            }
            h.Gold -= next.Gold;
            foreach (var cost in next.Cost ?? new Dictionary<string, int>())
            {
                h.Coffer[cost.Key] -= cost.Value;
                if (h.Coffer[cost.Key] <= 0)
                {
                    h.Coffer.Remove(cost.Key);
                }
            }
            h.Levels[u.Id] = level + 1;
            Note(h, me, "raised " + u.Name + " to " + (level + 1));
            GuildServer.Save();
            Reconcile();
            GuildServer.Broadcast(g, GuildServer.By(me) + " raised " + u.Name + " to level " + (level + 1) + ".", me);
            PushState(g);
            return u.Name + " is now level " + (level + 1) + ".";
        }

        // ---------------------------------------------------------------
        // State
        // ---------------------------------------------------------------

        /// <summary>The hall as the guild panel shows it to <paramref name="viewer"/>.</summary>
        public static GuildHallView View(Guild g, string viewer)
        {
            GuildHallData h = g.Hall ?? new GuildHallData();
            HallInfo info = Halls.FirstOrDefault(x => x.Guild == g.Name);
            GuildMember member = viewer != null ? g.Find(viewer) : null;
            bool manage = GuildServer.Can(g, member, GuildPerm.ManageGuild);
            long cooldown = RecallCooldown(h);
            var view = new GuildHallView
            {
                Guild = g.Name,
                Lapsed = h.Lapsed ?? "",
                RegisteredBy = h.RegisteredBy ?? "",
                Has = h.Has,
                Active = info != null && info.Active,
                CanManage = manage,
                X = h.X,
                Y = h.Y,
                Z = h.Z,
                Radius = Rules.Radius,
                Gold = h.Gold,
                Now = Now,
                Registered = h.Registered,
                RecallCooldown = cooldown,
                RecallReadyIn = viewer != null ? ReadyIn(h.LastRecall, viewer, cooldown) : 0L,
                ShardReadyIn = viewer != null ? ReadyIn(h.LastShard, viewer, (long)(Rules.ShardCooldownMinutes * 60f)) : 0L,
                Requirements = GuildHalls.RequiresText(null),
                Coffer = new Dictionary<string, int>(h.Coffer),
                Log = h.Log.Skip(Math.Max(0, h.Log.Count - 20)).ToList(),
                Top = h.Contributed.OrderByDescending(kv => kv.Value).Take(5).ToList(),
                Report = new List<string>(h.Report ?? new List<string>()),
            };
            foreach (GuildHallDefs.Upgrade u in GuildHalls.Defs.Upgrades)
            {
                int level = h.Level(u.Id);
                GuildHallDefs.Level current = GuildHallDefs.At(u.Id, level);
                GuildHallDefs.Level next = level < u.Max ? u.Levels[level] : null;
                string missing = next != null ? Missing(h, u, next) : null;
                view.Upgrades.Add(new GuildHallView.UpgradeView
                {
                    Id = u.Id,
                    Name = u.Name,
                    Description = u.Description,
                    Level = level,
                    Max = u.Max,
                    Current = current?.Describe(),
                    Next = next?.Describe(),
                    Requires = next != null && next.Requires != null && next.Requires.Count > 0 ? GuildHalls.RequiresText(next.Requires) : null,
                    Missing = missing,
                    Gold = next?.Gold ?? 0L,
                    Cost = next != null ? new Dictionary<string, int>(next.Cost ?? new Dictionary<string, int>()) : new Dictionary<string, int>(),
                    CanBuy = next != null && missing == null && manage && h.Has,
                });
            }
            return view;
        }

        private static void SendState(string name, Guild g)
        {
            string json = g == null ? "" : JsonConvert.SerializeObject(View(g, name));
            GuildServer.Send(name, StateRpc, json);
        }

        private static void PushState(Guild g)
        {
            foreach (GuildMember m in g.Members)
            {
                SendState(m.Name, g);
            }
        }

        /// <summary>The guild is disbanding: its hearthstone stops being a hall.</summary>
        public static void OnDisband(Guild g)
        {
            if (g?.Hall == null)
            {
                return;
            }
            ClearStone(g.Hall);
            Halls.RemoveAll(x => x.Guild == g.Name);
            Plugin.Log.LogInfo("Guild halls: <" + g.Name + "> disbanded, its hall is released");
        }

        /// <summary>Admin/test: put items and gold straight into a guild's treasury. Null on success.</summary>
        public static string Fund(string guild, Dictionary<string, int> items, long gold)
        {
            Guild g = GuildServer.All.FirstOrDefault(x => string.Equals(x.Name, guild, StringComparison.OrdinalIgnoreCase));
            if (g == null)
            {
                return "no guild '" + guild + "'";
            }
            if (gold < 0L || (items != null && items.Values.Any(v => v < 0)))
            {
                return "amounts must not be negative";
            }
            if (g.Hall == null)
            {
                g.Hall = new GuildHallData();
            }
            g.Hall.Gold += gold;
            foreach (var kv in items ?? new Dictionary<string, int>())
            {
                g.Hall.Coffer[kv.Key] = (g.Hall.Coffer.TryGetValue(kv.Key, out int had) ? had : 0) + kv.Value;
            }
            Note(g.Hall, "", "funded " + Economy.Format(gold, false) + (items != null && items.Count > 0 ? " and " + items.Count + " materials" : ""));
            GuildServer.Save();
            PushState(g);
            return null;
        }

        /// <summary>Admin/test: every member's recall and shard are ready again.</summary>
        public static void ResetRecall(string guild)
        {
            Guild g = GuildServer.All.FirstOrDefault(x => string.Equals(x.Name, guild, StringComparison.OrdinalIgnoreCase));
            if (g?.Hall == null)
            {
                return;
            }
            g.Hall.LastRecall.Clear();
            g.Hall.LastShard.Clear();
            GuildServer.Save();
            PushState(g);
        }
    }
}
