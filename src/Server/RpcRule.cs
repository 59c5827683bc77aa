namespace ValheimMMO.Server
{
    /// <summary>
    /// <para>Who is allowed to send one of the mod's network messages, and what it is worth in rate and size.</para>
    ///
    /// <para>Unless given, the size limit is 16384 bytes for a message any peer sends and 2048 for one an owner sends, and
    /// the rate is 20 or 30 per second with a burst of four times that; the other kinds have neither limit.</para>
    /// </summary>
    public sealed class RpcRule
    {
        public readonly RpcSender Sender;
        /// <summary>What a packet we dispatch may weigh.</summary>
        public readonly int MaxBytes;
        public readonly float PerSecond;
        public readonly float Burst;

        public RpcRule(RpcSender sender, int maxBytes = 0, float perSecond = -1, float burst = -1)
        {
            Sender = sender;
            bool anyone = sender == RpcSender.Owner || sender == RpcSender.Peer;
            // Zero or below picks the default: 16384 for Peer, 2048 for Owner, and no size limit
            // for the other kinds.
            MaxBytes = maxBytes > 0 ? maxBytes : sender == RpcSender.Peer ? 16384 : sender == RpcSender.Owner ? 2048 : int.MaxValue;
            // Only a negative value picks the default, so passing 0 turns the rate limit off.
            // Owner defaults to 30/s, Peer to 20/s, the others 0.
            PerSecond = perSecond >= 0 ? perSecond : anyone ? (sender == RpcSender.Owner ? 30f : 20f) : 0f;
            // Defaults to four times the rate: a burst of 120 for Owner and 80 for Peer.
            Burst = burst >= 0 ? burst : anyone ? PerSecond * 4 : 0f;
        }

        /// <summary>
        /// Lets the rule table list a bare RpcSender, taking every default.
        /// </summary>
        public static implicit operator RpcRule(RpcSender sender) { return new RpcRule(sender); }
    }
}
