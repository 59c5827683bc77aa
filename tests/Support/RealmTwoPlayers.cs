using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A dedicated realm server with two joined players: the <see cref="RealmServer"/> (its server and
    /// "Astrid", a warrior) and a second host program with its own game folder that joins with
    /// <c>-mmojoin 127.0.0.1:&lt;port&gt; Bob -mmochar Bjorn:runeguard</c>, so the realm's character
    /// picker creates and enters the runeguard "Bjorn" for it. Both players are network peers of the
    /// server, which jobs between two players need (a client-hosted world's own player is none).
    /// Wards cost nothing on this realm ([Territory] WardPriceEnabled = false), so a new character can build one.
    /// </summary>
    public sealed class RealmTwoPlayers : IDisposable
    {
        public const string Second = "Bjorn";

        public RealmServer Realm { get; }
        public GameHost Astrid => Realm.Player;
        public GameHost Bjorn { get; }

        public RealmTwoPlayers()
        {
            Realm = new FreeWardRealm();
            Bjorn = GameHost.Start("", null, "-mmojoin", "127.0.0.1:" + Realm.GamePort, "Bob", "-mmochar", Second + ":runeguard");
            Assert.True(GameHost.Until(() => Bjorn.Poll("status")?["self"]?.Type == JTokenType.Object
                && TwoHosts.Names(Astrid).Contains(Second) && TwoHosts.Names(Bjorn).Contains(RealmServer.Character), 180_000),
                "Bjorn is not in the realm\n" + Bjorn.Log + "\n---- server\n" + Realm.Server.Log);
        }

        public void Dispose()
        {
            Bjorn?.Dispose();
            Realm.Dispose();
        }

        private sealed class FreeWardRealm : RealmServer
        {
            public FreeWardRealm() : base("[Territory]\n\nWardPriceEnabled = false\n") { }
        }
    }
}
