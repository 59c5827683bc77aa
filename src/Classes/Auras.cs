using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Dungeons;
using ValheimMMO.Party;
using ValheimMMO.Server;

namespace ValheimMMO.Classes
{
    /// <summary>
    /// The creature-aura system, kept on the CREATURE (a pool with a priority and a dispel
    /// type). The creature has its own list, the slot cap is ours, and a full list evicts
    /// the least important aura rather than silently refusing the one being applied.
    /// </summary>
    public static class Auras
    {
        public const string ZdoKey   = "ValheimMMO.Auras";
        public const string ApplyRpc = "ValheimMMO_AuraApply";
        public const string GoneRpc  = "ValheimMMO_AuraGone";
        public const string DispelRpc = "ValheimMMO_AuraDispel";

        static ConfigEntry<int>  _maxDebuffs;
        static ConfigEntry<bool> _capOn;

        /// <summary>
        /// When unbound, this is 16. A configured value is clamped to 4 to 40.
        /// </summary>
        public static int MaxDebuffs => Mathf.Clamp(_maxDebuffs?.Value ?? 16, 4, 40);
        /// <summary>
        /// When unbound, the cap is on.
        /// </summary>
        public static bool CapOn => _capOn == null || _capOn.Value;

        public static void Bind(ConfigFile config)
        {
            _capOn = ServerConfig.Bind(config, "Auras", "DebuffCap", true,
                "Creatures carry at most MaxDebuffs debuffs from all players together; a new one " +
                "evicts the lowest priority (the oldest among equals). Off: no cap (each player's " +
                "debuffs only on their own frames, as before 0.39)");
            _maxDebuffs = ServerConfig.Bind(config, "Auras", "MaxDebuffs", 16,
                "Debuff slots on one creature (4 to 40)");
        }

        /// <summary>The roster of known auras. Anything not here still works - it is keyed by
        /// its own id - but it picks up defaults from Def.</summary>
        static readonly Dictionary<string, AuraDef> Defs =
            new Dictionary<string, AuraDef>();

        static AuraDef D(string id, string name, bool debuff, DebuffType type, AuraScope scope,
                         AuraUnique unique, AuraPriority prio, CcCategory cc = CcCategory.None)
        {
            AuraDef def = new AuraDef { Id = id, Name = name, IsDebuff = debuff,
                Type = type, Scope = scope, Unique = unique, Priority = prio, Cc = cc };
            // Registering the same id again replaces the earlier definition.
            Defs[id] = def;
            return def;
        }

        static Auras()
        {
            // ---- buffs: who else may be affected ----
            D("nornsblessing", "Norn's Blessing", false, DebuffType.Magic,
                FromBuffScope(SharedBuffs.ScopeOf("nornsblessing")),
                AuraUnique.Global, AuraPriority.Mid);
            D("runeofmight",   "Rune of Might",   false, DebuffType.Magic,
                FromBuffScope(SharedBuffs.ScopeOf("runeofmight")),
                AuraUnique.Global, AuraPriority.Mid);
            D("warding",       "Warding Rune",    false, DebuffType.Magic,
                FromBuffScope(SharedBuffs.ScopeOf("warding")),
                AuraUnique.Global, AuraPriority.Mid);
            D("rallyingcry",   "Rallying Cry",    false, DebuffType.None, AuraScope.Subgroup, AuraUnique.Global, AuraPriority.Mid);

            // self-cast rolls: your own frame only, unique per caster
            foreach (string id in new[] { "battlecry", "huntersfocus", "evasion", "standfirm",
                "bifrost", "runearmor", "berserkerrage", "avatar", "laststand", "ascendance",
                "guardianspirit", "galdrfocus", "arcaneward" })
            {
                BuffDisplay.Info bi;
                // The name comes from BuffDisplay when it knows the id; otherwise the id itself is
                // the name.
                D(id, BuffDisplay.All.TryGetValue(id, out bi) ? bi.Name : id, false,
                  DebuffType.None, AuraScope.Self, AuraUnique.PerCaster, AuraPriority.Mid);
            }

            // ---- debuffs that land on a target ----
            D("sunder",     "Sunder",          true, DebuffType.Physical, AuraScope.Target, AuraUnique.Global,    AuraPriority.Mid);
            D("huntersmark","Hunter's Mark",   true, DebuffType.Magic,    AuraScope.Target, AuraUnique.Global,    AuraPriority.Mid);
            D("weakness",   "Hex of Weakness", true, DebuffType.Curse,    AuraScope.Target, AuraUnique.Global,    AuraPriority.Mid);
            D("shout",      "Intimidating Shout", true, DebuffType.Physical, AuraScope.Target, AuraUnique.Global, AuraPriority.Low);
            D("dauntingcry","Daunting Cry",    true, DebuffType.Physical, AuraScope.Target, AuraUnique.Global,    AuraPriority.Low);
            D("shieldslam", "Shield Slam",     true, DebuffType.Physical, AuraScope.Target, AuraUnique.PerCaster, AuraPriority.Low);
            D("spiritdread","Spirit Dread",    true, DebuffType.Magic,    AuraScope.Target, AuraUnique.Global,    AuraPriority.Low);
            D("numbingcold","Numbing Cold",    true, DebuffType.Magic,    AuraScope.Target, AuraUnique.Global,    AuraPriority.Low);
            D("hallowedground", "Hallowed Ground", true, DebuffType.Magic, AuraScope.Target, AuraUnique.PerCaster, AuraPriority.Low);
            D("runecharge", "Rune-Charged",    true, DebuffType.Magic,    AuraScope.Target, AuraUnique.PerCaster, AuraPriority.Trivial);
            D("thul_outlawry", "Outlawry",     true, DebuffType.Magic,    AuraScope.Target, AuraUnique.PerCaster, AuraPriority.Low);
            D("thul_night", "Night Verse",     true, DebuffType.Magic,    AuraScope.Target, AuraUnique.Global,    AuraPriority.Mid);
            D("thul_pole",  "Nithing-Pole",    true, DebuffType.Curse,    AuraScope.Target, AuraUnique.Global,    AuraPriority.Mid);
            // Thul's songs sit on the whole group
            D("thul_iron",  "Iron Verse",      false, DebuffType.Magic,   AuraScope.Party, AuraUnique.Global,    AuraPriority.Mid);
            D("thul_blood", "Blood Verse",     false, DebuffType.Magic,   AuraScope.Party, AuraUnique.Global,    AuraPriority.Mid);
            D("thul_mead",  "Mead Verse",      false, DebuffType.Magic,   AuraScope.Party, AuraUnique.Global,    AuraPriority.Mid);
            D("thul_whaleroad", "Whale-Road",  false, DebuffType.Magic,   AuraScope.Party, AuraUnique.Global,    AuraPriority.Mid);
            // Whetting is raid-wide
            D("thul_whetting", "Whetting",     false, DebuffType.Magic,   AuraScope.Raid,  AuraUnique.Global,    AuraPriority.Mid);
            D("thul_whetted",  "Whetted",      true,  DebuffType.None,    AuraScope.Raid,  AuraUnique.Global,    AuraPriority.High);

            // ---- crowd control: the windows a monster gives you to act ----
            D("cc:stun",       "Stunned",        true, DebuffType.Physical, AuraScope.Target, AuraUnique.Global, AuraPriority.High, CcCategory.Stun);
            D("cc:root",       "Rooted",         true, DebuffType.Magic,    AuraScope.Target, AuraUnique.Global, AuraPriority.High, CcCategory.Root);
            D("cc:fear",       "Feared",         true, DebuffType.Magic,    AuraScope.Target, AuraUnique.Global, AuraPriority.High, CcCategory.Fear);
            D("cc:incapacitate","Incapacitated", true, DebuffType.Magic,    AuraScope.Target, AuraUnique.Global, AuraPriority.High, CcCategory.Incapacitate);
            D("cc:silence",    "Silenced",       true, DebuffType.Magic,    AuraScope.Target, AuraUnique.Global, AuraPriority.High, CcCategory.Silence);
        }

        /// <summary>Register an aura the catalog/server only knows by id. Safe to call for an
        /// id that already exists (it replaces).</summary>
        public static AuraDef Register(string id, string name, bool debuff, DebuffType type = DebuffType.Magic,
            AuraScope scope = AuraScope.Target, AuraUnique unique = AuraUnique.PerCaster,
            AuraPriority priority = AuraPriority.Mid, CcCategory cc = CcCategory.None)
        {
            return D(id, name, debuff, type, scope, unique, priority, cc);
        }

        /// <summary>Resolve an id to its definition, making up sensible defaults for ids
        /// nobody registered (so a server older than the catalog still shows something).</summary>
        public static AuraDef Def(string id, bool debuff = true)
        {
            // A null id is looked up as the empty id rather than throwing.
            if (id == null) id = "";
            AuraDef d;
            if (Defs.TryGetValue(id, out d))
            {
                return d;
            }
            // Unregistered dot: ids are not cached; a new definition is built on every call. For
            // example, "dot:SpiderVenom" gets the name "SpiderVenom" and the Poison type.
            if (id.StartsWith("dot:"))
            {
                string dn = id.Substring(4);
                bool poison = dn.IndexOf("venom", StringComparison.OrdinalIgnoreCase) >= 0
                           || dn.IndexOf("poison", StringComparison.OrdinalIgnoreCase) >= 0
                           || dn.IndexOf("blight", StringComparison.OrdinalIgnoreCase) >= 0;
                return new AuraDef { Id = id, Name = dn, IsDebuff = true,
                    Type = poison ? DebuffType.Poison : DebuffType.Magic,
                    Scope = AuraScope.Target, Unique = AuraUnique.PerCaster, Priority = AuraPriority.Mid };
            }
            // Unregistered boss: ids take Boss priority, so eviction weighs them against other
            // entries at that priority.
            if (id.StartsWith("boss:"))
            {
                return new AuraDef { Id = id, Name = id.Substring(5), IsDebuff = true,
                    Type = DebuffType.None, Scope = AuraScope.Target, Unique = AuraUnique.Global,
                    Priority = AuraPriority.Boss };
            }
            // An unknown debuff defaults to Target, Magic and Mid. An unknown buff defaults to
            // Self, None and Low.
            return new AuraDef { Id = id, Name = id, IsDebuff = debuff,
                Type = debuff ? DebuffType.Magic : DebuffType.None,
                Scope = debuff ? AuraScope.Target : AuraScope.Self,
                Unique = AuraUnique.PerCaster, Priority = debuff ? AuraPriority.Mid : AuraPriority.Low };
        }

        public enum Result { Applied, Refreshed, AlreadyStronger, Evicted, Refused }

        /// <summary>How a new copy of an aura meets the one already there: a higher rank (or
        /// nothing left of the old one) applies, an equal rank that lasts longer refreshes,
        /// anything else leaves the existing one in place.</summary>
        public static Result Resolve(float currentRank, float currentLeft, float newRank, float newDuration)
        {
            // A rank of 0 or less, or no time left, counts as nothing there. Stored ranks are at
            // least 1, so only the time can trigger this for a real entry.
            if (currentRank <= 0f || currentLeft <= 0f) return Result.Applied;
            if (newRank > currentRank + 0.001f) return Result.Applied;
            // The 0.001 tolerance treats ranks as equal despite float error. A refresh needs more
            // than 0.5s extra: rank 2 with 10s left against rank 2 for 10.4s stays put, while
            // 10.6s refreshes. A lower rank never replaces a live higher one, however long it
            // lasts.
            if (newRank >= currentRank - 0.001f && newDuration > currentLeft + 0.5f) return Result.Refreshed;
            return Result.AlreadyStronger;
        }

        /// <summary>One aura on a creature's table. Caster is kept so a dispel/expiry can be
        /// shown back to the right player and so two different players each keep their own
        /// PerCaster copy.</summary>
        public sealed class Entry
        {
            public string Id;
            public ZDOID  Caster;
            public int    Rank;
            public AuraPriority Priority;
            public DebuffType Type;
            public double Applied;   // server time
            public double Ends;      // server time

            public string Key(AuraDef d)
            {
                return d.Unique == AuraUnique.Global ? Id : Id + "|" + Caster.ToString();
            }
        }

        // creature -> the live table. Cached so a hundred casts on one boss do not
        // each reparse the same package; rebuilt from the ZDO when the cache misses.
        static readonly Dictionary<Character, List<Entry>> Tables = new Dictionary<Character, List<Entry>>();

        /// <summary>Evictions since boot.</summary>
        public static long EvictedCount;
        public static long RefusedCount;
        public static string LastEvicted = "";
        public static string LastResult = "";

        static double Now
        {
            // Times are in server seconds when networked, so Applied and Ends compare the same on
            // every peer. Time.time is only the offline fallback.
            get { return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time; }
        }

        public static List<Entry> Of(Character c)
        {
            if (c == null) return new List<Entry>();
            List<Entry> list;
            if (!Tables.TryGetValue(c, out list))
            {
                Tables[c] = list = Decode(c);
                // Pruning runs only when a new creature is added past 512 entries. Unity's == null
                // is also true for destroyed objects, so their tables are dropped here.
                if (Tables.Count > 512)
                {
                    // Destroyed creatures never send a goodbye; the dictionary only grows.
                    foreach (Character stale in Tables.Keys.Where(k => k == null || k.IsDead()).ToList())
                    {
                        Tables.Remove(stale);
                    }
                }
            }
            double now = Now;
            // Expired entries leave the cache on every read but are not republished. The ZDO keeps
            // them until the next Publish, and Decode drops them anyway.
            list.RemoveAll(e => e.Ends <= now);
            return list;
        }

        /// <summary>Called on the peer that OWNS the creature. An identical aura is replaced
        /// unless the existing one is stronger. A full table evicts the least important entry
        /// unless that entry outranks the new one, in which case the new one is refused.
        /// </summary>
        public static Result ApplyOnOwner(Character target, string id, ZDOID caster, int rank,
                                          float duration, out Entry evicted)
        {
            evicted = null;
            if (target == null || duration <= 0f) return Result.Refused;

            AuraDef d = Def(id, true);
            List<Entry> list = Of(target);
            double now = Now;
            // Rank is raised to at least 1, so Resolve never reads a stored entry as absent
            // because of its rank.
            Entry e = new Entry { Id = id, Caster = caster, Rank = Mathf.Max(1, rank),
                Priority = d.Priority, Type = d.Type, Applied = now, Ends = now + duration };
            string key = e.Key(d);

            // The match key is rebuilt from each entry's current definition. Global auras match by
            // id alone, PerCaster by id plus caster, so two players each keep their own PerCaster
            // copy.
            Entry same = list.FirstOrDefault(x => x.Key(Def(x.Id, true)) == key);
            Result r = Result.Applied;
            if (same != null)
            {
                // Of has already dropped expired entries, so the remaining time here is above
                // zero.
                r = Resolve(same.Rank, (float)(same.Ends - now), e.Rank, duration);
                if (r == Result.AlreadyStronger)
                {
                    LastResult = r.ToString();
                    return r;
                }
                list.Remove(same);
                if (r == Result.Refreshed)
                {
                    // refresh keeps the earlier start: the aura was never absent, and
                    // rebooting Applied would silently reset anything timing off it
                    e.Applied = same.Applied;
                }
            }

            if (CapOn && list.Count >= MaxDebuffs)
            {
                // The victim is the lowest priority by its byte value, and the oldest Applied
                // among equals. The table counts every entry, so a buff stored here takes a slot
                // like any debuff.
                Entry victim = list.OrderBy(x => (byte)x.Priority).ThenBy(x => x.Applied).First();
                // A strictly higher victim priority refuses the newcomer. At equal priority the
                // newcomer wins and the oldest equal is evicted.
                if (victim.Priority > d.Priority)
                {
                    RefusedCount++;
                    LastResult = Result.Refused.ToString();
                    if (same != null) list.Add(same); // put back what we took out for the refresh
                    return Result.Refused;
                }
                list.Remove(victim);
                evicted = victim;
                EvictedCount++;
                LastEvicted = victim.Id;
            }

            list.Add(e);
            Publish(target, list);
            LastResult = (evicted != null ? Result.Evicted : r).ToString();
            // An eviction is reported ahead of Applied or Refreshed, since the caller must tell
            // the evicted caster.
            if (evicted != null) return Result.Evicted;
            return r;
        }

        /// <summary>Take debuffs off a creature the caller OWNS. Returns what came off (caller
        /// sends the result back to the player whose debuffs they were).</summary>
        public static List<string> RemoveOnOwner(Character target, DebuffType type, int count = 1, Func<Entry, bool> filter = null)
        {
            List<string> gone = new List<string>();
            if (target == null) return gone;
            List<Entry> list = Of(target);
            // A type value of 0 matches every type.
            foreach (Entry e in list.Where(x => (type == 0 || x.Type == type) && (filter == null || filter(x)))
                                    .OrderByDescending(x => x.Applied).Take(Mathf.Max(1, count)).ToList())
            {
                list.Remove(e);
                gone.Add(e.Id);
                TellCaster(target, e, "dispelled");
            }
            if (gone.Count > 0) Publish(target, list);
            return gone;
        }

        /// <summary>Remove every aura with this id from a creature whose table is cached.</summary>
        public static void RemoveOnOwner(Character target, string id)
        {
            List<Entry> list;
            // This only acts on a cached table. An uncached creature is not decoded, so nothing is
            // removed or published.
            if (target == null || !Tables.TryGetValue(target, out list)) return;
            if (list.RemoveAll(e => e.Id == id) > 0) Publish(target, list);
        }

        public static void Forget(Character c)
        {
            // ReferenceEquals is used because Unity reports a destroyed Character as == null. A
            // plain null check would leave its table in the dictionary for good.
            if (!object.ReferenceEquals(c, null)) Tables.Remove(c);
        }

        public static void Clear()
        {
            Tables.Clear();
        }

        // ---- ZDO round-trip (the list lives on the creature so save/load and peer
        //      migration carry it) ----

        static void Publish(Character c, List<Entry> list)
        {
            ZNetView nv = c != null ? c.GetComponent<ZNetView>() : null;
            // Only the owner writes the ZDO. On any other peer the in-memory change is never
            // published.
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            ZPackage pkg = new ZPackage();
            // Decode expects this exact field order and version 1. Any change to the layout needs
            // a new version number there too.
            pkg.Write(1);            // version
            pkg.Write(list.Count);
            foreach (Entry e in list)
            {
                pkg.Write(e.Id);
                pkg.Write(e.Caster);
                // Only 0 to 255 fits on the wire. A higher rank stays whole in the cache but comes
                // back as 255 after a reload.
                pkg.Write((byte)Mathf.Clamp(e.Rank, 0, 255));
                pkg.Write((byte)e.Priority);
                pkg.Write((byte)e.Type);
                pkg.Write(e.Applied);
                pkg.Write(e.Ends);
            }
            nv.GetZDO().Set(ZdoKey, pkg.GetArray());
        }

        public static List<Entry> Decode(Character c)
        {
            List<Entry> list = new List<Entry>();
            ZNetView nv = c != null ? c.GetComponent<ZNetView>() : null;
            byte[] data = nv != null && nv.IsValid() ? nv.GetZDO().GetByteArray(ZdoKey, null) : null;
            // Eight bytes is the minimum: the version int and the count int.
            if (data == null || data.Length < 8) return list;
            try
            {
                ZPackage pkg = new ZPackage(data);
                if (pkg.ReadInt() != 1) return list;
                // The count is capped at 64 on read, which stays above the 40-slot maximum the cap
                // allows.
                int n = Mathf.Min(pkg.ReadInt(), 64);
                double now = Now;
                for (int i = 0; i < n; i++)
                {
                    Entry e = new Entry { Id = pkg.ReadString(), Caster = pkg.ReadZDOID(),
                        Rank = pkg.ReadByte(), Priority = (AuraPriority)pkg.ReadByte(),
                        Type = (DebuffType)pkg.ReadByte(), Applied = pkg.ReadDouble(), Ends = pkg.ReadDouble() };
                    if (e.Ends > now) list.Add(e);
                }
            }
            catch (Exception)
            {
            }
            return list;
        }

        // ---- cross-player path ----

        /// <summary>Put a debuff aura on a creature, whoever owns it: applied here when this
        /// peer owns the creature, otherwise sent to its owner.</summary>
        public static void Offer(Player caster, Character target, string id, int rank, float duration)
        {
            // Player targets are excluded, and a non-positive duration is dropped before any
            // network work.
            if (caster == null || target == null || target is Player || duration <= 0f) return;
            // Nothing is applied while DamageCapture is active.
            if (DamageCapture.Active) return;
            ZNetView nv = target.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return;
            if (nv.IsOwner())
            {
                Entry ev;
                Result r = ApplyOnOwner(target, id, caster.GetZDOID(), rank, duration, out ev);
                if (ev != null) TellCaster(target, ev, "evicted");
                if (r == Result.Refused || r == Result.AlreadyStronger)
                {
                    // On the owner the caster is this peer's player, so the refusal reaches it
                    // directly.
                    AbilityKit.DropDebuff(target, id, r == Result.Refused ? "no room" : "stronger");
                }
                return;
            }
            ZPackage pkg = new ZPackage();
            // RPC_Apply reads these fields in this order: creature, id, caster, rank, duration.
            pkg.Write(nv.GetZDO().m_uid);
            pkg.Write(id);
            pkg.Write(caster.GetZDOID());
            pkg.Write(rank);
            pkg.Write(duration);
            ZRoutedRpc.instance?.InvokeRoutedRPC(nv.GetZDO().GetOwner(), ApplyRpc, pkg);
        }

        /// <summary>Dispel a creature's debuffs. A player target asks the dungeon afflictions
        /// to dispel it instead.</summary>
        public static void Dispel(Character target, DebuffType type, int count)
        {
            Player p = target as Player;
            if (p != null)
            {
                // AskDispel takes kind strings, not DebuffType values
                DungeonAfflictions.AskDispel(p.GetPlayerName(),
                    type == DebuffType.None ? null : new[] { KindOf(type) });
                return;
            }
            ZNetView nv = target != null ? target.GetComponent<ZNetView>() : null;
            if (nv == null || !nv.IsValid()) return;
            if (nv.IsOwner())
            {
                RemoveOnOwner(target, type, count);
                return;
            }
            ZRoutedRpc.instance?.InvokeRoutedRPC(nv.GetZDO().GetOwner(), DispelRpc,
                nv.GetZDO().m_uid, (int)type, count);
        }

        static void TellCaster(Character target, Entry e, string why)
        {
            if (e.Caster.IsNone()) return;
            ZDOID tid = target.GetZDOID();
            // When the caster is the local player, it hears directly with no RPC. Otherwise the
            // message goes to whichever peer owns the caster's ZDO; owner 0 means nobody is told.
            if (Player.m_localPlayer != null && Player.m_localPlayer.GetZDOID() == e.Caster)
            {
                AbilityKit.DropDebuff(target, e.Id, why);
                return;
            }
            ZDO caster = ZDOMan.instance?.GetZDO(e.Caster);
            long peer = caster != null ? caster.GetOwner() : 0;
            if (peer != 0) ZRoutedRpc.instance?.InvokeRoutedRPC(peer, GoneRpc, tid, e.Id, why);
        }

        // =====================================================================================
        //  RPCs - registered once, handled on the creature's owner
        // =====================================================================================

        public static void RegisterRpcs(ZRoutedRpc rpc)
        {
            rpc.Register<ZPackage>(ApplyRpc, RPC_Apply);
            rpc.Register<ZDOID, string, string>(GoneRpc, (sender, creature, id, why) =>
            {
                if (!RpcGuard.OwnerOf(GoneRpc, sender, creature)) return;
                GameObject go = ZNetScene.instance?.FindInstance(creature);
                Character c = go != null ? go.GetComponent<Character>() : null;
                if (c != null) AbilityKit.DropDebuff(c, id, why);
            });
            rpc.Register<ZDOID, int, int>(DispelRpc, (sender, creature, type, count) =>
            {
                // the sender must be near the creature
                if (!RpcGuard.NearObject(DispelRpc, sender, creature, 80f)) return;
                Character c;
                if (!Route(sender, creature, out c, next =>
                        ZRoutedRpc.instance.InvokeRoutedRPC(next, DispelRpc, creature, type, count)))
                {
                    return;
                }
                RemoveOnOwner(c, (DebuffType)type, count);
            });
        }

        static void RPC_Apply(long sender, ZPackage pkg)
        {
            ZDOID creature = pkg.ReadZDOID();
            string id = pkg.ReadString();
            ZDOID caster = pkg.ReadZDOID();
            int rank = pkg.ReadInt();
            float duration = Mathf.Clamp(pkg.ReadSingle(), 0f, 600f);
            // Mathf.Clamp passes NaN through, because every comparison with NaN is false, so NaN
            // has to be checked after the clamp. A duration clamped to 0 is later refused by
            // ApplyOnOwner.
            if (id == null || id.Length > 64 || float.IsNaN(duration)) return;
            // Only the server may put an aura on a player's creature.
            if (!RpcGuard.FromServer(sender) && RpcGuard.IsPlayer(creature))
            {
                if (RpcGuard.Refuse(ApplyRpc, sender, "a debuff on a player")) return;
            }
            if (!RpcGuard.OwnerRouted(ApplyRpc, sender, caster, creature, 80f))
            {
                return;
            }
            Character c;
            if (!Route(sender, creature, out c, next =>
                    {
                        ZPackage w = new ZPackage();
                        // This re-sends the clamped duration in the same field order as the read
                        // above and as Offer writes.
                        w.Write(creature); w.Write(id); w.Write(caster); w.Write(rank); w.Write(duration);
                        ZRoutedRpc.instance.InvokeRoutedRPC(next, ApplyRpc, w);
                    }))
            {
                return;
            }
            Entry ev;
            Result r = ApplyOnOwner(c, id, caster, rank, duration, out ev);
            if (ev != null) TellCaster(c, ev, "evicted");
            if (r == Result.Refused || r == Result.AlreadyStronger)
            {
                // TellCaster reads only Id and Caster, so this bare Entry is enough to report a
                // refusal back to the caster.
                TellCaster(c, new Entry { Id = id, Caster = caster }, r == Result.Refused ? "no room" : "stronger");
            }
        }

        /// <summary>
        /// Locate a creature this peer owns. When another peer owns it, pass the RPC on (the
        /// server sends it to the owner, a client sends it to the server) and return false;
        /// false too when the creature is unknown.
        /// </summary>
        internal static bool Route(long sender, ZDOID creatureId, out Character c, Action<long> passOn)
        {
            c = null;
            ZDO zdo = ZDOMan.instance?.GetZDO(creatureId);
            if (zdo == null) return false;
            long me = ZDOMan.GetSessionID();
            long owner = zdo.GetOwner();
            // An owner of 0 means nobody owns the ZDO, so this peer looks it up locally. Skipping
            // next == sender and next == me stops the RPC from bouncing back or looping onto
            // itself.
            if (owner != me && owner != 0)
            {
                // The server knows every owner and forwards directly. A client can only hand the
                // RPC to the server.
                long next = ZNet.instance != null && ZNet.instance.IsServer()
                    ? owner
                    : ZNet.instance?.GetServerPeer()?.m_uid ?? 0;
                if (next != 0 && next != sender && next != me) passOn(next);
                return false;
            }
            GameObject go = ZNetScene.instance?.FindInstance(creatureId);
            c = go != null ? go.GetComponent<Character>() : null;
            return c != null;
        }

        /// <summary>Map a dispel kind string onto a DebuffType; unknown or empty kinds give None.</summary>
        public static DebuffType TypeOf(string kind)
        {
            switch ((kind ?? "").Trim().ToLowerInvariant())
            {
                case "magic": return DebuffType.Magic;
                case "curse": return DebuffType.Curse;
                case "poison": return DebuffType.Poison;
                case "disease": return DebuffType.Disease;
                // Bleed folds into Physical. Every KindOf spelling maps back to its own type here.
                case "physical": case "bleed": return DebuffType.Physical;
                default: return DebuffType.None;
            }
        }

        /// <summary>The KindOf strings the dispel paths use are these exact spellings.</summary>
        public static string KindOf(DebuffType t)
        {
            // These lowercased enum names must stay the ones TypeOf accepts.
            return t == DebuffType.None ? "" : t.ToString().ToLowerInvariant();
        }

        /// <summary>The debuff types each class may dispel off players.</summary>
        public static readonly Dictionary<string, DebuffType[]> ClassDispels =
            new Dictionary<string, DebuffType[]>(StringComparer.OrdinalIgnoreCase)
            {
                { "volva",   new[] { DebuffType.Curse, DebuffType.Magic } },
                { "runeguard", new[] { DebuffType.Poison, DebuffType.Disease } },
                { "thul", new[] { DebuffType.Physical } },
            };

        /// <summary>Class-dispel KIND strings, for the client filter that only sees names.</summary>
        public static Dictionary<string, string[]> ClassDispelKinds()
        {
            return ClassDispels.ToDictionary(kv => kv.Key,
                kv => kv.Value.Select(KindOf).ToArray(),
                StringComparer.OrdinalIgnoreCase);
        }

        // ---- world-boss hook ----

        /// <summary>Register a world-boss affliction as a boss-priority debuff, unless an aura
        /// of the same type is already registered under that id.</summary>
        public static AuraDef RegisterAffliction(string id, string name, string kind)
        {
            AuraDef existing;
            // An existing aura is kept only if its type matches the kind. Otherwise it is
            // overwritten as a Boss-priority Global debuff.
            if (Defs.TryGetValue(id ?? "", out existing) &&
                existing.Type == TypeOf(kind))
            {
                return existing;
            }
            // A null id registers under the empty key, and a null name falls back to the id.
            return D(id ?? "", name ?? id, true, TypeOf(kind),
                AuraScope.Target, AuraUnique.Global, AuraPriority.Boss);
        }

        // ---- scope glue ----

        /// <summary>Map a buff's reach onto an aura's reach.</summary>
        public static AuraScope FromBuffScope(BuffScope s)
        {
            switch (s)
            {
                case BuffScope.Subgroup: return AuraScope.Subgroup;
                case BuffScope.Raid: return AuraScope.Raid;
                default: return AuraScope.Party;
            }
        }

        public static BuffScope ToBuffScope(AuraScope s)
        {
            switch (s)
            {
                case AuraScope.Subgroup: return BuffScope.Subgroup;
                case AuraScope.Raid: return BuffScope.Raid;
                default: return BuffScope.Party;
            }
        }

        /// <summary>The peers that may carry this caster's buff at this reach. The list always
        /// starts with 0 for the local player.</summary>
        public static List<long> ScopePeers(Player caster, AuraScope scope, float range)
        {
            // Peer 0 stands for the local player and always comes first. The loop skips 0 and this
            // peer's own id, so neither appears twice.
            List<long> peers = new List<long> { 0L };
            if (caster == null || scope == AuraScope.Self || scope == AuraScope.Target ||
                !PartyManager.InParty)
            {
                return peers;
            }
            long me = PartyManager.MyPeer;
            foreach (long p in BuffReach.Peers(ToBuffScope(scope), caster.transform.position, range))
            {
                if (p != 0 && p != me) peers.Add(p);
            }
            return peers;
        }

        /// <summary>Rank text shared by the bar and the sidebar; empty for rank 1 and below.</summary>
        public static string RankText(int rank)
        {
            // Ranks 1 and below show no text.
            return rank <= 1 ? "" : "Rank " + rank;
        }
    }
}
