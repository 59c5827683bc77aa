using System.Collections.Generic;
using ValheimMMO.Core;

namespace ValheimMMO.Npcs.Traders
{
    /// <summary>A slain merchant's revival errand: who killed him, what has
    /// been given, the rite, when it started and who helped.</summary>
    public class TraderEffort
    {
        public string Killer;
        public string KillerLabel;
        public int Kills;
        /// <summary>
        /// Keyed by prefab name, holding how many of it have been given so far.
        /// </summary>
        public Dictionary<string, int> Given = new Dictionary<string, int>(); // prefab -> given
        public List<string> Rite = new List<string>();
        public long Started;
        /// <summary>
        /// A new errand starts with empty lists and maps rather than null.
        /// </summary>
        public List<string> Helpers = new List<string>();       // who put a hand to it
    }

    /// <summary>A thanks discount: points off the markup until a time.</summary>
    public class TraderThanks
    {
        public int Pct;                                   // points off the markup
        /// <summary>
        /// Seconds, on the TraderServer.Now clock.
        /// </summary>
        public long Until;                                // TraderServer.Now
    }

    /// <summary>A merchant's saved state: route, stay, death and revival,
    /// running counts and thanks.</summary>
    public class TraderState
    {
        public string Id;
        public bool Dead;
        public bool Travelling;
        public int Visit;
        public int Leg;
        public int Segment;
        public float Progress;
        public long VisitStart;
        public long StayUntil;
        public long DelayUntil;
        public long HiddenUntil;
        public long DiedAt;
        public long LastAttackNotice;
        public string KilledBy;
        public TraderEffort Revival;
        public int Fights;
        public int HardFights;
        public int RealFights;
        public int Escapes;
        public int Deaths;
        public int Revivals;
        /// <summary>
        /// A new state starts with an empty map rather than null.
        /// </summary>
        public Dictionary<string, TraderThanks> Thanks = new Dictionary<string, TraderThanks>();
    }
}
