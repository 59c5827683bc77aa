/*
 * Decides which party members a buff reaches for a given BuffScope: converting scopes to and from
 * text, testing one member, filtering nearby peer ids, and checking a single target. Outside a
 * raid every scope reaches everyone. In a raid only Raid scope reaches all members, and the other
 * scopes are narrowed to the local group through PartyManager.InMyGroup. AllowsTarget applies that
 * narrowing only to Subgroup.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimMMO.Party
{
    // Who a party buff reaches.
    public static class BuffReach
    {
        /// <summary>
        /// Party and any unrecognised value both map to "party", so the result always parses back
        /// through TryParse.
        /// </summary>
        public static string Label(BuffScope s)
        {
            switch (s)
            {
                case BuffScope.Raid:
                    return "raid";
                case BuffScope.Subgroup:
                    return "subgroup";
                default:
                    return "party";
            }
        }

        /// <summary>
        /// Null becomes empty and input is trimmed and lowercased, so " RAID " parses and "group"
        /// is an alias for Subgroup. On failure scope is still set to Party and false is returned.
        /// </summary>
        public static bool TryParse(string text, out BuffScope scope)
        {
            switch ((text ?? "").Trim().ToLowerInvariant())
            {
                case "raid":
                    scope = BuffScope.Raid;
                    return true;
                case "subgroup":
                case "group":
                    scope = BuffScope.Subgroup;
                    return true;
                case "party":
                    scope = BuffScope.Party;
                    return true;
                default:
                    scope = BuffScope.Party;
                    return false;
            }
        }

        public static bool Includes(BuffScope scope, PartyMember m)
        {
            if (m == null)
            {
                return false;
            }

            // Outside a raid every member is a party member, whatever `raid buff-scope` says.
            if (!PartyManager.IsRaid || scope == BuffScope.Raid)
            {
                return true;
            }

            // In a raid both Subgroup and Party scopes reach this line, so both are limited to our
            // own group.
            return PartyManager.InMyGroup(m);
        }

        // The nearby players a buff reaches.
        public static List<long> Peers(BuffScope scope, Vector3 point, float range)
        {
            List<long> near = PartyManager.MembersNear(point, range);
            if (!PartyManager.IsRaid || scope == BuffScope.Raid)
            {
                return near;
            }

            // Holds peer ids of non-simulated members of our group only, so a nearby id is kept
            // only when it matches a real group member; the order of near is preserved.
            HashSet<long> group = new HashSet<long>(
                PartyManager.Members.Where(PartyManager.InMyGroup).Where(m => !m.Simulated).Select(m => m.PeerId));
            return near.Where(group.Contains).ToList();
        }

        // Only a subgroup buff is limited to a target in our own group.
        public static bool AllowsTarget(BuffScope scope, long peer)
        {
            if (scope != BuffScope.Subgroup)
            {
                return true;
            }

            // A peer with no matching non-simulated member is refused; outside a raid a found
            // member always passes, because Includes returns true there.
            PartyMember target = PartyManager.Members.FirstOrDefault(x => !x.Simulated && x.PeerId == peer);
            return target != null && Includes(scope, target);
        }

        public static List<PartyMember> Members(BuffScope scope)
        {
            return PartyManager.Members.Where(m => Includes(scope, m)).ToList();
        }
    }
}
