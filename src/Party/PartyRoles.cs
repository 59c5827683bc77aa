using System.Linq;
using ValheimMMO.Classes;

namespace ValheimMMO.Party
{
    /// <summary>
    /// Party roles are picked, not implied. A singer need not heal and a swordsman need not
    /// bleed, so healer and tank belong to whoever is someone's first call, not derived from
    /// the school. One each; anyone may stay out of a role.
    /// </summary>
    public static class PartyRoles
    {
        public const string RoleRpc = "ValheimMMO_PartyRole";

        public static string Name(PartyRole r)
        {
            switch (r)
            {
                case PartyRole.Dps: return "Damage";
                case PartyRole.Healer: return "Healer";
                case PartyRole.Tank: return "Tank";
                default: return "No role";
            }
        }

        public static string Color(PartyRole r)
        {
            switch (r)
            {
                case PartyRole.Dps: return "#ff7a5c";
                case PartyRole.Healer: return "#66e05a";
                case PartyRole.Tank: return "#6fa8ff";
                default: return "#ada18c";
            }
        }

        /// <summary>What the class is willing to play.</summary>
        public static bool Can(string classId, PartyRole r)
        {
            if (r == PartyRole.None) return true;
            string roles = ClassRegistry.Get(classId)?.Roles ?? "";
            return roles.Contains(r == PartyRole.Healer ? "Healer"
                : r == PartyRole.Tank ? "Tank" : "DPS");
        }

        /// <summary>A pure damage class takes that role on joining, since there is no
        /// other choice to make; everyone else starts unassigned and chooses.</summary>
        public static PartyRole Default(string classId)
        {
            // Dps is given only when damage is the class's sole role. With damage and healer it
            // starts as None.
            if (!Can(classId, PartyRole.Dps) || Can(classId, PartyRole.Tank)
                || Can(classId, PartyRole.Healer)) return PartyRole.None;
            return PartyRole.Dps;
        }

        /// <summary>Whoever in the asker's group already holds the role, if anyone.</summary>
        public static PartyMember Holder(PartyRole r, PartyMember asking)
        {
            // Only tank and healer are limited to one per group, so damage and no role never have
            // a holder.
            if (r != PartyRole.Tank && r != PartyRole.Healer) return null;
            // The asker is excluded, so re-picking a role you already hold is not refused. A null
            // asker is checked against group 0.
            return PartyManager.Members.FirstOrDefault(m =>
                !ReferenceEquals(m, asking) && m.Role == r && m.Group == (asking?.Group ?? 0));
        }

        /// <summary>null when the pick is allowed, otherwise why it is refused.</summary>
        public static string Refusal(PartyMember m, PartyRole r)
        {
            if (m == null) return "You are not in a party";
            if (!Can(m.ClassId, r)) return "Your class can't be " + Name(r).ToLowerInvariant();
            PartyMember h = Holder(r, m);
            return h == null ? null : h.Name + " is already the " + Name(r).ToLowerInvariant();
        }

        /// <summary>Ask for a role, over the wire if there is a wire. Returns the message the
        /// chat should show.</summary>
        public static string Pick(PartyRole r)
        {
            if (!PartyManager.InParty) return "Join a party to pick a role";
            PartyMember me = PartyManager.Members.FirstOrDefault(m => PartyManager.Self(m));
            // Fill in an empty ClassId first, so Can checks this player's class and not an empty
            // id.
            if (me != null) me.ClassId = string.IsNullOrEmpty(me.ClassId) ? PartyManager.MyClassId : me.ClassId;
            string why = Refusal(me, r);
            if (why != null) return why;
            if (PartyManager.IsLeader)
            {
                PartyManager.ApplyRole(me, r);
                return "Your role: " + Name(r);
            }
            ZRoutedRpc.instance?.InvokeRoutedRPC(PartyManager.LeaderPeer, RoleRpc, (int)r);
            // A non-leader reports success before the leader has checked. Its own Refusal used the
            // local member list, and RPC_Role checks again.
            return "Your role: " + Name(r);
        }

        public static void RPC_Role(long sender, int role)
        {
            // Only the leader applies roles. The role arrives as a raw int, so anything outside
            // 0..3 is dropped before the cast.
            if (!PartyManager.IsLeader || role < 0 || role > 3) return;
            PartyMember m = PartyManager.Members.FirstOrDefault(x => !x.Simulated && x.PeerId == sender);
            // An unknown sender or a refused pick is not applied. Resend runs instead, since the
            // sender's chat already reported the pick as taken.
            if (m == null || Refusal(m, (PartyRole)role) != null) { PartyManager.Resend(); return; }
            PartyManager.ApplyRole(m, (PartyRole)role);
        }
    }
}
