using System;
using System.Security.Cryptography;

namespace ValheimMMO.Loot
{
    /// <summary>
    /// The random state loot rolls run on. Fresh() reseeds Unity's random from the system's
    /// cryptographic source for the length of a roll, so nobody can predict a roll from the
    /// shared sequence, and puts the shared state back afterwards. Keep() marks a roll that
    /// was seeded on purpose (PvP gear: the same key rolls the same stats everywhere): inside
    /// it, Fresh() leaves the seed alone. StampRoll gives a rolled item its roll id.
    /// </summary>
    public static class LootRng
    {
        public const string KeyRollId = "ValheimMMO.RollId";

        private static int _keep;

        private sealed class Scope : IDisposable
        {
            private readonly UnityEngine.Random.State _state;
            private readonly bool _restore;
            private readonly bool _keep;
            private bool _done;

            public Scope(bool reseed, bool keep)
            {
                _keep = keep;
                if (keep) LootRng._keep++;
                if (!reseed) return;
                _state = UnityEngine.Random.state;
                _restore = true;
                UnityEngine.Random.InitState(Seed());
            }

            public void Dispose()
            {
                if (_done) return;
                _done = true;
                if (_restore) UnityEngine.Random.state = _state;
                if (_keep) LootRng._keep--;
            }
        }

        private static int Seed()
        {
            var bytes = new byte[4];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return BitConverter.ToInt32(bytes, 0);
        }

        /// <summary>A roll on a fresh, unpredictable seed (unless a Keep() scope is open).</summary>
        public static IDisposable Fresh() => new Scope(_keep == 0, false);

        /// <summary>A roll on the seed the caller set: Fresh() scopes inside it change nothing.</summary>
        public static IDisposable Keep() => new Scope(false, true);

        /// <summary>Gives a freshly rolled item its own roll id (twin detection tells rolled copies apart by it).</summary>
        public static void StampRoll(ItemDrop.ItemData item)
        {
            if (item == null) return;
            item.m_customData[KeyRollId] = Server.Identity.RealmCrypto.RandomHex(8);
        }
    }
}
