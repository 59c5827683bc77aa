namespace ValheimMMO.Party
{
    // One row of the party as the host sees it.
    public class PartyMember
    {
        public long PeerId;
        public string Name;
        public string ClassId;
        public bool Simulated;
        public int Group;
        public PartyRole Role;
        public bool Assistant;

        /// <summary>
        /// Simulated members key by name, prefixed so they never match a numeric peer id.
        /// </summary>
        public string Key => Simulated ? "sim:" + Name : PeerId.ToString();
    }

    // Latest status reading the host has for a member.
    public class MemberStatus
    {
        public float Health, MaxHealth, Resource;
        public int Level, ResourceType;
        public bool Dead, Spirit;
        public UnityEngine.Vector3 Position, Corpse;
        public float ReceivedAt;

        /// <summary>
        /// Stale five seconds after ReceivedAt, measured in scaled game time.
        /// </summary>
        public bool Fresh => UnityEngine.Time.time - ReceivedAt < 5f;
    }
}
