using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Loot;
using ValheimMMO.Party;
using ValheimMMO.Territory;
using ValheimMMO.World;

namespace ValheimMMO.Quests
{
    /// <summary>
    /// A creature a party member kills that drops what someone's quest asks them to collect
    /// also gives a copy to nearby party members who still need it.
    /// The killer's client offers the drops to the server, the server forwards them to the
    /// party members in range, and each recipient re-checks what it still needs before the
    /// copy lands in its loot window.
    /// </summary>
    public static class SharedQuestDrops
    {
        public const string OfferRpc = "ValheimMMO_QuestDropOffer";
        public const string GrantRpc = "ValheimMMO_QuestDropGrant";

        /// <summary>One offer carries at most this many drop lines.</summary>
        public const int MaxLines = 8;
        /// <summary>Biggest stack a single copied drop line may carry.</summary>
        public const int MaxStack = 20;

        /// <summary>Extra distance allowed beyond the planned range.</summary>
        private const float RangeSlack = 20f;

        internal static ConfigEntry<bool> Enabled;
        public static int Forwarded;

        public static void Bind(ConfigFile config)
        {
            Enabled = ServerConfig.Bind(config, "Quests", "ShareKillDrops", true,
                "A creature a party member kills that drops what a quest asks to collect (hides, resin, eyes...) also drops a copy into the loot window of every party member near it who has that objective open and not yet full");
        }

        /// <summary>What a recipient still needs of a dropped stack: the objective's remainder,
        /// less what already waits in the loot window, clipped to the stack and to MaxStack.</summary>
        public static int GiveCount(int stack, int objectiveCount, int progress, int waiting)
        {
            // For example, a stack of 5 with objective 10, progress 4 and 3 waiting gives min(5,
            // 3) = 3. An objective already met clamps to 0.
            return Mathf.Clamp(Mathf.Min(stack, objectiveCount - progress - waiting), 0, MaxStack);
        }

        /// <summary>One candidate recipient: a server peer with its character name and position.
        /// Gm peers never receive a copy.</summary>
        public sealed class Candidate
        {
            public long Peer;
            public string Name;
            public Vector3 Position;
            public bool Gm;
        }

        /// <summary>The receiving peers of a kill, in list order: every other peer whose character
        /// is non-empty, not the killer, not a gm, within <paramref name="range"/>+slack of the
        /// kill, and in the killer's party per the predicate.</summary>
        public static List<long> Plan(long killerPeer, string killerName, IEnumerable<Candidate> peers,
                                      Vector3 killPos, float range,
                                      System.Func<string, string, bool> sameParty)
        {
            var list = new List<long>();
            // Without a killer name no one can be matched to the party, so nobody receives.
            if (string.IsNullOrEmpty(killerName)) return list;
            foreach (var c in peers)
            {
                if (c.Peer == killerPeer || c.Gm || string.IsNullOrEmpty(c.Name)) continue;
                // With the 60 m the server passes, this allows 80 m, the same limit Accept checks
                // on the client.
                if (Vector3.Distance(c.Position, killPos) > range + RangeSlack) continue;
                if (!sameParty(killerName, c.Name)) continue;
                list.Add(c.Peer);
            }
            return list;
        }

        /// <summary>Item prefabs some quest's "collect" objective wants.</summary>
        public static HashSet<string> CollectTargets()
        {
            // The set is rebuilt from the quest database on every call.
            var set = new HashSet<string>(System.StringComparer.Ordinal);
            foreach (var q in QuestManager.Db.quests)
                foreach (var o in q.objectives)
                    if (o.type == "collect" && !string.IsNullOrEmpty(o.target)) set.Add(o.target);
            return set;
        }

        /// <summary>Collect items that come from killing creatures, with the creatures that drop them.</summary>
        public static readonly Dictionary<string, string[]> KillSourced =
            new Dictionary<string, string[]>
            {
                ["DeerHide"] = new[] { "Deer" },
                ["TrophyDeer"] = new[] { "Deer" },
                ["RawMeat"] = new[] { "Boar" },
                ["LeatherScraps"] = new[] { "Boar", "Deer" },
                ["Feathers"] = new[] { "Seagull", "Hen", "Chicken" },
                ["Resin"] = new[] { "Greyling", "Greydwarf", "Greydwarf_Shaman", "Greydwarf_Elite" },
                ["GreydwarfEye"] = new[] { "Greydwarf", "Greydwarf_Shaman", "Greydwarf_Elite" },
                ["AncientSeed"] = new[] { "Greydwarf_Elite", "Greydwarf_Shaman" },
                ["TrollHide"] = new[] { "Troll" },
                ["BoneFragments"] = new[] { "Skeleton", "Skeleton_NoArcher" },
                ["SurtlingCore"] = new[] { "Surtling" },
            };

        /// <summary>Every "collect" objective of the quests up to <paramref name="maxLevel"/> whose
        /// item is kill sourced: quest id, objective index, item, count, and the creatures that
        /// drop it.</summary>
        public static List<string[]> Audit(int maxLevel)
        {
            var rows = new List<string[]>();
            foreach (var q in QuestManager.Db.quests.Where(d => d.minLevel <= maxLevel))
                for (int i = 0; i < q.objectives.Count; i++)
                {
                    var o = q.objectives[i];
                    if (o.type != "collect") continue;
                    string[] who;
                    // A null target is looked up as an empty key, which the table never holds.
                    if (KillSourced.TryGetValue(o.target ?? "", out who))
                        rows.Add(new[] { q.id, i.ToString(), o.target, o.count.ToString(), string.Join("/", who) });
                }
            return rows;
        }

        public static void Offer(Character victim, List<KeyValuePair<GameObject, int>> drops,
                                 Vector3 pos, long killerPeer, bool cheated)
        {
            // An unbound config counts as on. Boss kills are never shared.
            if (!(Enabled?.Value ?? true) || cheated || victim == null || victim.IsBoss()
                || drops == null || ZRoutedRpc.instance == null) return;
            if (!PartyManager.InParty) return; // the copy reaches nobody else
            // Raid dungeon kills are not shared.
            if (PartyManager.IsRaid && pos.y > 1000f) return;
            // Simulated members and the local player do not count; at least one real member is
            // needed.
            if (!PartyManager.Members.Any(m => !m.Simulated && !PartyManager.Self(m))) return;
            var wanted = CollectTargets();
            // Only the first MaxLines matching drops go out, in drop order, because the server
            // rejects an offer with more lines.
            var hits = drops.Where(d => d.Key != null && d.Key.GetComponent<ItemDrop>() != null
                && wanted.Contains(d.Key.name)).Take(MaxLines).ToList();
            if (hits.Count == 0) return;
            var pkg = new ZPackage();
            // This write order (position, killer peer, victim, count, then name/stack pairs) must
            // match the reads in RPC_Offer.
            pkg.Write(pos); pkg.Write(killerPeer); pkg.Write(Utils.GetPrefabName(victim.gameObject));
            pkg.Write(hits.Count);
            foreach (var h in hits)
            {
                pkg.Write(h.Key.name);
                // Stacks are clamped to 1..MaxStack so the server's range check keeps them.
                pkg.Write(Mathf.Clamp(h.Value, 1, MaxStack));
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(OfferRpc, pkg);
        }

        private static readonly Dictionary<long, float> LastOffer = new Dictionary<long, float>();

        public static void RegisterServer(ZRoutedRpc rpc)
        {
            rpc.Register<ZPackage>(OfferRpc, RPC_Offer);
        }

        public static void RegisterClient(ZRoutedRpc rpc)
        {
            rpc.Register<ZPackage>(GrantRpc, RPC_Grant);
        }

        private static void RPC_Offer(long sender, ZPackage pkg)
        {
            if (!(ZNet.instance?.IsServer() ?? false) || !(Enabled?.Value ?? true)) return;
            var pos = pkg.ReadVector3();
            long killerPeer = pkg.ReadLong();
            string victim = pkg.ReadString();
            int n = pkg.ReadInt();
            // The count is checked before any line is read, so a bad count never drives the loop.
            if (n < 1 || n > MaxLines) return;
            // One offer per sender within 0.2s.
            if (LastOffer.TryGetValue(sender, out float last) && Time.time - last < 0.2f) return;
            LastOffer[sender] = Time.time;

            var wanted = CollectTargets();
            var items = new List<KeyValuePair<string, int>>();
            for (int i = 0; i < n; i++)
            {
                string prefab = pkg.ReadString();
                int stack = pkg.ReadInt();
                // A rejected line is skipped but its fields were already read, so the package
                // stays aligned for the next line.
                if (stack < 1 || stack > MaxStack || !wanted.Contains(prefab)) continue;
                items.Add(new KeyValuePair<string, int>(prefab, stack));
            }
            if (items.Count == 0) return;

            // Only a connected sender whose position is near the reported kill may start a spread.
            var kp = ZNet.instance.GetPeer(sender);
            // The kill must lie within 150 m of the sender's reference position.
            if (kp == null || !kp.IsReady() || Vector3.Distance(kp.GetRefPos(), pos) > 150f) return;
            string killer = Server.CharacterServer.CharacterOf(sender);
            // The kill may be reported for another peer, whose character is looked up separately.
            string attacker = killerPeer == sender ? killer : Server.CharacterServer.CharacterOf(killerPeer);
            if (killer == null || attacker == null || Server.CharacterServer.IsGmPeer(sender)) return;
            // A kill reported for another peer counts only if that peer is in the sender's party.
            if (killerPeer != sender && !PartyRegistry.SameParty(killer, attacker)) return;

            var candidates = new List<Candidate>();
            foreach (var peer in ZNet.instance.GetPeers())
            {
                if (!peer.IsReady()) continue;
                candidates.Add(new Candidate
                {
                    Peer = peer.m_uid,
                    Name = Server.CharacterServer.CharacterOf(peer.m_uid),
                    Position = peer.GetRefPos(),
                    Gm = Server.CharacterServer.IsGmPeer(peer.m_uid),
                });
            }
            // Plan leaves out the attacker's peer, not the sender, so a sender reporting someone
            // else's kill can receive a copy.
            foreach (long target in Plan(killerPeer, attacker, candidates, pos, 60f, PartyRegistry.SameParty))
            {
                var grant = new ZPackage();
                // This layout (position, victim, count, pairs) must match the reads in RPC_Grant.
                grant.Write(pos);
                grant.Write(victim);
                grant.Write(items.Count);
                foreach (var it in items) { grant.Write(it.Key); grant.Write(it.Value); }
                ZRoutedRpc.instance.InvokeRoutedRPC(target, GrantRpc, grant);
                // The counter goes up once per recipient package, not once per item.
                Forwarded++;
            }
        }

        /// <summary>Client side: read a grant from the server and hand it to <see cref="Accept"/>.</summary>
        private static void RPC_Grant(long sender, ZPackage pkg)
        {
            // Only the server may deliver a copy.
            var sp = ZNet.instance?.GetServerPeer();
            // A host that is itself the server accepts only its own server side.
            if (!(ZNet.instance?.IsServer() ?? false) && (sp == null || sender != sp.m_uid)) return;
            if ((ZNet.instance?.IsServer() ?? false) && sender != ZNet.GetUID()) return;

            var pos = pkg.ReadVector3();
            // The read is still needed to keep the package position for the fields that follow.
            pkg.ReadString(); // victim prefab: informs only
            int n = pkg.ReadInt();
            if (n < 1 || n > MaxLines) return;
            var items = new List<KeyValuePair<string, int>>();
            for (int i = 0; i < n; i++) items.Add(new KeyValuePair<string, int>(pkg.ReadString(), pkg.ReadInt()));
            Accept(Player.m_localPlayer, pos, items, true);
        }

        /// <summary>Client side: build the loot window entries and announce the copy. All
        /// eligibility is re-checked here: range to the offered position, the item stack
        /// still needed, and the item name resolving on this client.</summary>
        public static List<string> Accept(Player me, Vector3 pos, List<KeyValuePair<string, int>> items,
                                          bool checkRange)
        {
            var granted = new List<string>();
            if (me == null || me.IsDead() || DeathSystem.IsSpirit(me) || !(Enabled?.Value ?? true)) return granted;
            if (checkRange)
            {
                // 80 m matches the 60 m range plus the 20 m slack used on the server.
                if (!PartyManager.InParty || Vector3.Distance(me.transform.position, pos) > 80f) return granted;
                if (PartyManager.IsRaid && pos.y > 1000f) return granted;
                // The level gap to the highest party member near the kill must allow quest credit.
                int mine = ProgressionData.Get(me).Level;
                // The level compared is never below the player's own.
                int vic = Mathf.Max(mine, Progression.ProgressionGuard.HighestNearby(me,
                                        PartyManager.MembersNear(pos, 60f)));
                if (!Progression.ProgressionGuard.PartyQuestCredit(mine, vic)) return granted;
            }
            var state = QuestState.Get(me);
            foreach (var it in items)
            {
                // Stacks from the package are clamped again before use.
                int stack = Mathf.Clamp(it.Value, 1, MaxStack);
                int need = Need(me, state, it.Key, stack);
                if (need <= 0) continue;
                var data = ItemCodec.NewItem(it.Key, need, 1);
                if (data == null) continue; // prefab name unknown on this client
                LootWindow.Add(data, pos);
                string shown = Localization.instance != null
                    ? Localization.instance.Localize(data.m_shared.m_name) : data.m_shared.m_name;
                me.Message(MessageHud.MessageType.TopLeft, string.Format("Shared by your party: {0}x {1}", need, shown));
                granted.Add(it.Key + " x" + need);
            }
            return granted;
        }

        private static int Need(Player me, QuestState state, string prefab, int stack)
        {
            int best = 0;
            foreach (var id in state.Active.Keys)
            {
                var q = QuestManager.Get(id);
                if (q == null) continue;
                for (int i = 0; i < q.objectives.Count; i++)
                {
                    var o = q.objectives[i];
                    if (o.type != "collect" || o.target != prefab) continue;
                    // Everything of this prefab already in the loot window counts, including
                    // earlier copies, so repeated grants never overfill the objective.
                    int waiting = LootWindow.Entries.Where(e => e.Item != null && e.Item.m_dropPrefab != null
                        && e.Item.m_dropPrefab.name == prefab).Sum(e => e.Item.m_stack);
                    // Several objectives wanting the same item yield the largest single need, not
                    // the sum.
                    best = Mathf.Max(best, GiveCount(stack, o.count, QuestManager.Progress(me, q, i), waiting));
                }
            }
            return best;
        }
    }
}
