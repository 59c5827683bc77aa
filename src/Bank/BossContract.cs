using Jotunn.Managers;
using UnityEngine;

namespace ValheimMMO.Bank
{
    public enum BankCell
    {
        /// <summary>
        /// Numbers are set explicitly, so reordering members keeps them.
        /// </summary>
        Closed = 0,
        Base = 1,
        SocketOpen = 2,
        SocketLocked = 3,
        Bag = 4,
    }

    /// <summary>The largest batch of bank positions the server takes in one message.</summary>
    public static class BankServerLimits
    {
        /// <summary>
        /// Larger sets need several messages: 1000 positions take three.
        /// </summary>
        public const int MaxBatch = 400;
    }

}
