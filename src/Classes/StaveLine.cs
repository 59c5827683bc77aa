using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using ValheimMMO.Party;
using ValheimMMO.Progression;

namespace ValheimMMO.Classes
{
    /// <summary>A finished verse: the head stave plus lesser staves of the same
    /// kind ("staves that match the head strengthen it") and strays of others.</summary>
    public struct VerseShape
    {
        public Stave Head;
        public VerseTier Tier;
        public List<Stave> OffKind; // other kinds in the line, in order
        /// <summary>
        /// Shape leaves the head as None only for a null or empty line.
        /// </summary>
        public bool Empty { get { return Head == Stave.None; } }
    }

    /// <summary>The three-stave line.
    /// Every local deed sets one; anyone in your party carving does the same.
    /// Speaking spends the line.</summary>
    public static class StaveLine
    {
        public const int Slots = 3;
        public const float OwnDeedGap = 1f;
        public const float PartyDeedGap = 1.5f;
        public const float PartyRange = 30f;

        /// <summary>PvP Renown is for victories and defence, not duelling spam:
        /// at most this much Renown from hostile-player deeds per 30s window.</summary>
        public const float PvpRenownCap = 24f;
        public const float PvpRenownWindow = 30f;

        // Local renown values; multipliers (negative-Vigor floor, Thul outlawry) apply after.
        public const float RenownCrit = 5f, RenownKill = 8f, RenownBlock = 6f, RenownBigHit = 6f;
        public const float RenownHeal = 5f, RenownSave = 8f, RenownAbility = 8f, RenownParty = 3f;
        public const float BigHitShare = 0.10f; // a hit this fraction of max HP counts as punishing
        public const float SaveBelow = 0.25f;   // heals that rescue a member this far down
        public const float MinorShare = 0.4f;

        private static readonly List<Stave> Line = new List<Stave>();
        private static readonly Dictionary<string, float> LastOwn = new Dictionary<string, float>();
        private static readonly Dictionary<long, float> LastParty = new Dictionary<long, float>();
        private static float _pvpWindowAt = -100f, _pvpGained;

        /// <summary>Clamps PvP-sourced Renown to the window cap; returns the allowed amount.</summary>
        public static float PvpCapped(float renown, float now)
        {
            // The window opens on the first capped deed and runs 30 seconds from there. It does
            // not slide: once more than 30 seconds have passed, the next deed starts a fresh
            // window and the tally goes back to zero.
            if (now - _pvpWindowAt > PvpRenownWindow) { _pvpWindowAt = now; _pvpGained = 0f; }
            // This grants whatever is left under the cap, up to the amount asked for. For example,
            // with 20 already gained this window, an 8-point kill yields 4 and every later deed in
            // the window yields 0.
            float allowed = Mathf.Clamp(PvpRenownCap - _pvpGained, 0f, renown);
            _pvpGained += allowed;
            return allowed;
        }

        /// <summary>Abilities set their stave directly, without banking renown.</summary>
        public static void AbilityStave(Stave kind)
        {
            if (!Active) return;
            Set(kind);
            // This neither touches LastOwn nor banks renown, so ability staves are never
            // deduplicated.
            LastDeedAt = Time.time;
            LastDeed = kind + ":ability";
        }

        public static int Version;
        public static int PartyDeedsSeen;
        public static float LastDeedAt = -100f;
        public static string LastDeed = "";

        /// <summary>Party ability → the stave it turns (wire names, without caster).</summary>
        public static readonly Dictionary<string, Stave> PartyDeeds = new Dictionary<string, Stave>
        {
            // Night
            { "Pommel Strike", Stave.Night }, { "Sharp Shot", Stave.Night }, { "Rune of Silence", Stave.Night },
            { "Counterspell", Stave.Night }, { "Hex of Silence", Stave.Night }, { "Cleansing Galdr", Stave.Night },
            { "Rune of Cleansing", Stave.Night }, { "Concussive Shot", Stave.Night }, { "Frost Nova", Stave.Night },
            { "Shield Bash", Stave.Night }, { "Intimidating Shout", Stave.Night }, { "Hex of Weakness", Stave.Night },
            // Iron: holding the line
            { "Provoke", Stave.Iron }, { "Challenge", Stave.Iron }, { "Stand Firm", Stave.Iron },
            { "Last Stand", Stave.Iron }, { "Rune Armor", Stave.Iron },
            // Mead: keeping others standing
            { "Mend", Stave.Mead }, { "Mending Rune", Stave.Mead }, { "Life Thread", Stave.Mead },
            { "Circle of Mending", Stave.Mead }, { "Chain Mend", Stave.Mead }, { "Hallowed Light", Stave.Mead },
            { "Odin's Gift", Stave.Mead }, { "Spirit Ward", Stave.Mead }, { "Aegis Rune", Stave.Mead },
            { "Call the Soul", Stave.Mead }, { "Valhalla's Call", Stave.Mead },
            // Blood: deeds that turn heads
            { "Deathblow", Stave.Blood }, { "Crushing Blow", Stave.Blood }, { "Aimed Shot", Stave.Blood },
            { "Killing Shot", Stave.Blood }, { "Doom", Stave.Blood }, { "Meteor", Stave.Blood },
            { "Battle Cry", Stave.Blood }, { "Hunter's Focus", Stave.Blood }, { "Raven-Feeder", Stave.Blood },
            { "Iron Words", Stave.Iron }, { "Mead-Word", Stave.Mead }, { "Níð-Word", Stave.Night },
            { "Bloodstaunch", Stave.Mead }, { "Thing-Peace", Stave.Night }, { "Flyting", Stave.Iron },
        };

        private static readonly Dictionary<long, int> SeenBlocks = new Dictionary<long, int>();
        public const string BlockKey = "ValheimMMO_blk";
        private static float _lastPublish, _nextPoll;

        public static bool Active { get { return ClassResource.Type == ResourceType.Renown; } }
        /// <summary>
        /// This is a read-only wrapper over the live list, so it changes as deeds arrive.
        /// </summary>
        public static IList<Stave> Current { get { return Line.AsReadOnly(); } }
        public static bool Full { get { return Line.Count >= Slots; } }

        public static void Clear()
        {
            SeenBlocks.Clear();
            Line.Clear(); LastOwn.Clear(); LastParty.Clear();
            // The PvP window resets with the line, so the cap starts fresh.
            _pvpGained = 0f; _pvpWindowAt = -100f;
            Version++;
        }

        public static void Set(Stave kind)
        {
            if (kind == Stave.None) return;
            Line.Add(kind);
            while (Line.Count > Slots) Line.RemoveAt(0);
            Version++;
        }

        /// <summary>Speaking spends the line and hands back the rite's shape.</summary>
        public static VerseShape Spend()
        {
            var shape = Shape(Line);
            Line.Clear();
            Version++;
            return shape;
        }

        /// <summary>Head = the first stave; staves matching the head strengthen it:
        /// two matches make the verse Full, one Half. Strays of other kinds are listed.</summary>
        public static VerseShape Shape(IList<Stave> line)
        {
            var s = new VerseShape { Head = Stave.None, Tier = VerseTier.Plain, OffKind = new List<Stave>() };
            if (line == null || line.Count == 0) return s;
            s.Head = line[0];
            int match = 0;
            for (int i = 1; i < line.Count; i++)
            {
                if (line[i] == s.Head) match++;
                else if (line[i] != Stave.None) s.OffKind.Add(line[i]);
            }
            // Position does not matter, only the count of head matches. Blood, Blood, Iron and
            // Blood, Iron, Blood are both Half, each with Iron as a stray.
            s.Tier = match >= 2 ? VerseTier.Full : match == 1 ? VerseTier.Half : VerseTier.Plain;
            return s;
        }

        /// <summary>Set the kind's stave and bank (or spend, against something) renown.
        /// Own deeds dedupe per why; PvP gains are subject to the windowed cap.</summary>
        public static bool Deed(Stave kind, float renown, string why = null, Character against = null, bool pvp = false)
        {
            if (!Active) return false;
            float now = Time.time;
            // Each reason may fire once per second. A null reason, as from party deeds, skips this
            // check. A rejected deed sets no stave and banks nothing.
            if (why != null && LastOwn.TryGetValue(why, out float last) && now - last < OwnDeedGap)
                return false;

            // The timestamp moves only on accepted deeds. A reason repeated faster than once a
            // second still lands about once a second.
            if (why != null) LastOwn[why] = now;
            // Thul outlawry: renown doubles against the marked one.
            if (against != null && ThulMarks.IsOutlawedByMe(against)) renown *= 2f;
            // Only deeds against actual people compete for the cap; a mob kill is still renown.
            if (pvp || (against != null && against.IsPlayer())) renown = PvpCapped(renown, now);
            // The gain multiplier applies after the cap, so the cap measures renown before that
            // multiplier.
            ClassResource.Gain(renown * ClassResource.GainMultiplier());
            Set(kind);
            LastDeedAt = now;
            LastDeed = kind + ":" + (why ?? "ability");
            return true;
        }

        public static void OnOwnCrit(Character target) { if (Active) Deed(Stave.Blood, RenownCrit, "crit", target); }
        public static void OnKill() { if (Active) Deed(Stave.Blood, RenownKill, "kill"); }
        /// <summary>
        /// Both kill paths share the "kill" reason, so a PvP kill and a normal kill within a second
        /// dedupe against each other.
        /// </summary>
        public static void OnPvpKill() { if (Active) Deed(Stave.Blood, RenownKill, "kill", pvp: true); }
        public static void OnBlockOrParry()
        {
            // The block is published before the Active check. Party members who use Renown see it
            // even when this player does not.
            PublishBlock();
            if (Active) Deed(Stave.Iron, RenownBlock, "block");
        }

        public static void OnHitTaken(Player p, float damage)
        {
            // The hit must exceed a tenth of max HP. At 200 max HP, a 20-damage hit does not count
            // and a 21-damage hit does.
            if (!Active || p == null || damage <= p.GetMaxHealth() * BigHitShare) return;
            Deed(Stave.Iron, RenownBigHit, "bighit");
        }

        public static void OnHealLanded(Player target, float healthShareBefore)
        {
            if (!Active || target == null) return;
            // Only rescuing someone else counts as a save. Healing yourself below a quarter of
            // your health earns the plain heal.
            if (healthShareBefore < SaveBelow && target != Player.m_localPlayer)
                Deed(Stave.Mead, RenownSave, "save");
            else
                Deed(Stave.Mead, RenownHeal, "heal");
        }

        /// <summary>A party member's ability cast, read from the replicated effects.
        /// Self casts are the local player's own deed path, not doubles.</summary>
        public static void OnSpellFx(string ability, int kind, ZDOID casterId)
        {
            if (!Active || kind != 2 || ability == null) return;
            if (!PartyDeeds.TryGetValue(ability, out Stave s)) return;
            Player me = Player.m_localPlayer;
            // The local player's own casts already earn their deed locally. Counting them here
            // would set a second stave.
            if (me == null || ZNetScene.instance == null || casterId == me.GetZDOID()) return;
            GameObject go = ZNetScene.instance.FindInstance(casterId);
            PartyDeed(s, go != null ? go.GetComponent<Player>() : null, ability);
        }

        private static bool PartyDeed(Stave stave, Player member, string what)
        {
            Player me = Player.m_localPlayer;
            if (me == null || member == null || member == me ||
                Vector3.Distance(member.transform.position, me.transform.position) > PartyRange)
                return false;
            long peer = OwnerOf(member);
            // The caster's owner must be a real, non-simulated member of the party. A peer id of 0
            // means no valid network view.
            if (peer == 0 || !PartyManager.Members.Any(m => !m.Simulated && m.PeerId == peer)) return false;
            float now = Time.time;
            if (LastParty.TryGetValue(peer, out float last) && now - last < PartyDeedGap) return false;
            LastParty[peer] = now;
            // Past 64 peers the whole map is wiped, which also drops every peer's 1.5-second gap.
            if (LastParty.Count > 64) LastParty.Clear();
            PartyDeedsSeen++;
            // A null reason bypasses the own-deed gap. With no target, the deed is never doubled
            // or capped. The LastDeed text that Deed writes is replaced on the next line.
            Deed(stave, RenownParty, null);
            LastDeed = stave + ":party " + what;
            return true;
        }

        private static void PublishBlock()
        {
            Player me = Player.m_localPlayer;
            ZNetView nv = me != null ? me.GetComponent<ZNetView>() : null;
            // Only the owner may write its record. Increments are limited to one per half second,
            // so blocks closer together than that go unpublished.
            if (nv == null || !nv.IsValid() || !nv.IsOwner() || Time.time - _lastPublish < 0.5f) return;
            _lastPublish = Time.time;
            ZDO z = nv.GetZDO();
            // The counter only ever climbs. Readers compare it against the last value they saw,
            // not against zero.
            z.Set(BlockKey, z.GetInt(BlockKey) + 1);
        }

        /// <summary>Roll-call: a party member's published counter climbing is a block
        /// or parry nearby. First sight after a join or map swap just records.</summary>
        public static void PollPartyBlocks()
        {
            if (!Active || Time.time < _nextPoll) return;
            _nextPoll = Time.time + 0.2f;
            // Leaving the party drops all baselines, so the first poll after rejoining only
            // records.
            if (!PartyManager.InParty) { SeenBlocks.Clear(); return; }
            foreach (Player p in Player.GetAllPlayers())
            {
                ZNetView nv = p != null && p != Player.m_localPlayer ? p.GetComponent<ZNetView>() : null;
                if (nv == null || !nv.IsValid()) continue;
                int v = nv.GetZDO().GetInt(BlockKey);
                long peer = nv.GetZDO().GetOwner();
                // The first sight of a peer only records its counter, so a value built up before
                // the join or map swap never fires.
                if (!SeenBlocks.TryGetValue(peer, out int seen)) { SeenBlocks[peer] = v; continue; }
                // Any change counts as one block, however far the counter moved. Several blocks
                // between two polls therefore earn a single deed.
                if (v == seen) continue;
                SeenBlocks[peer] = v;
                // PartyDeed still enforces the range, real party membership and the per-peer gap.
                PartyDeed(Stave.Iron, p, "block");
            }
            // Past 64 peers the map is wiped, so the next poll only re-records baselines for
            // everyone.
            if (SeenBlocks.Count > 64) SeenBlocks.Clear();
        }

        private static long OwnerOf(Player p)
        {
            ZNetView nv = p != null ? p.GetComponent<ZNetView>() : null;
            return nv != null && nv.IsValid() ? nv.GetZDO().GetOwner() : 0;
        }

        public static Color ColorOf(Stave s)
        {
            switch (s)
            {
                case Stave.Iron: return new Color(0.66f, 0.70f, 0.74f);
                case Stave.Blood: return new Color(0.78f, 0.16f, 0.14f);
                case Stave.Mead: return new Color(0.89f, 0.66f, 0.22f);
                case Stave.Night: return new Color(0.27f, 0.36f, 0.78f);
                default: return new Color(0.20f, 0.20f, 0.20f, 0.6f);
            }
        }

        public static string KindText(Stave s)
        {
            switch (s)
            {
                case Stave.Iron: return "Iron: your party takes less damage";
                case Stave.Blood: return "Blood: your party deals more damage";
                case Stave.Mead: return "Mead: your party is healed over time";
                case Stave.Night: return "Night: enemies before you are weakened";
                default: return "Empty";
            }
        }

        public static string Tooltip()
        {
            var lines = new List<string> { "Stave line" };
            if (Line.Count == 0)
                lines.Add("Empty. Deeds set staves: yours and your party's.");
            else
            {
                var shape = Shape(Line);
                lines.Add(string.Join(", ", Line.Select(x => x.ToString()).ToArray()));
                lines.Add(string.Format("Verse: {0} {1}", shape.Tier.ToString().ToLowerInvariant(), shape.Head)
                    + (Full ? "" : string.Format(" ({0} more to speak)", Slots - Line.Count)));
                lines.Add(KindText(shape.Head));
            }
            lines.Add("The first stave is the head; staves that match it make the verse stronger.");
            return string.Join("\n", lines.ToArray());
        }

        public static object Status()
        {
            return new
            {
                active = Active, line = Line.Select(x => x.ToString()).ToArray(),
                renown = Active ? ClassResource.Current : 0f, last = LastDeed, seen = PartyDeedsSeen, version = Version,
            };
        }

        public static void TestSet(string staves)
        {
            Line.Clear();
            foreach (string t in (staves ?? "").Split(','))
            {
                Stave s;
                // Unknown names and None are skipped. Set keeps only the last three valid names.
                if (Enum.TryParse(t.Trim(), true, out s) && s != Stave.None) Set(s);
            }
            Version++;
        }
    }
}
